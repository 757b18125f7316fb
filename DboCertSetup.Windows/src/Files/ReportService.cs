using System.Text;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Services;

namespace DboCertSetup.Windows.Files;

/// <summary>
/// Report save: only .txt and .html are accepted, the body is limited to
/// 200 000 characters and is written as UTF-8 with a BOM.
/// </summary>
public sealed class ReportService : IReportService
{
    public void Save(string path, string body)
    {
        var file = new FileInfo(path);
        var ext = file.Extension.TrimStart('.').ToLowerInvariant();
        // A name with no extension gets ".txt" appended, so "report" is saved as "report.txt".
        if (string.IsNullOrEmpty(ext))
        {
            file = new FileInfo(file.FullName + ".txt");
        }
        else if (ext != "txt" && ext != "html")
        {
            throw AppException.Coded("REPORT_FORMAT", "Отчёт сохраняется как файл .txt или .html.");
        }

        // The limit counts UTF-16 characters, not bytes; the written file can be up to three times
        // larger, plus the BOM.
        if (body.Length > 200_000)
        {
            throw AppException.Coded("REPORT_FORMAT", "Отчёт слишком большой.");
        }

        var data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(body)).ToArray();
        try
        {
            File.WriteAllBytes(file.FullName, data);
        }
        catch (Exception ex)
        {
            throw AppException.Coded("FILE_WRITE", $"Не удалось сохранить отчёт: {ex.Message}");
        }
    }
}
