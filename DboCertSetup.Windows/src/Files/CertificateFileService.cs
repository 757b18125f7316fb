/*
 * Loads a certificate file the user dropped or picked. The path is stripped of quotes and file-URI
 * prefixes and must end in .cer in any letter case. The file must be readable and non-empty, and
 * each failure is raised as a coded AppException. The bytes themselves are not parsed here.
 */
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Services;

namespace DboCertSetup.Windows.Files;

/// <summary>
/// Reads a certificate file that was dropped or picked by the user.
/// </summary>
public sealed class CertificateFileService : ICertificateFileService
{
    public byte[] Read(string path)
    {
        var file = NormalizeDroppedPath(path);
        var fileName = file.Name;
        var ext = file.Extension.TrimStart('.').ToLowerInvariant();
        if (ext != "cer")
        {
            throw AppException.Coded("CERT_FORMAT", "Нужен файл сертификата (.cer).");
        }

        byte[] data;
        try
        {
            data = File.ReadAllBytes(file.FullName);
        }
        catch (Exception ex)
        {
            // Any I/O or access error is wrapped as FILE_READ, naming the file and passing on the
            // system message.
            throw AppException.Coded("FILE_READ", $"Не удалось прочитать файл «{fileName}»: {ex.Message}");
        }

        if (data.Length == 0)
        {
            throw AppException.Coded("CERT_FORMAT", "Файл пустой.");
        }

        return data;
    }

    public static FileInfo NormalizeDroppedPath(string path)
    {
        var raw = path.Trim().Trim('"');
        if (raw.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw["file:///".Length..];
        }
        else if (raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw["file://".Length..];
        }

        return new FileInfo(Uri.UnescapeDataString(raw));
    }
}
