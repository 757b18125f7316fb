namespace DboCertSetup.Core.Services;

/// <summary>
/// Returns bytes only. Parsing and classification belong to ICertificatePolicy.
/// </summary>
public interface ICertificateFileService
{
    /// <summary>Читает файл целиком; лимиты/унификация между диалогом и drag&amp;drop.</summary>
    byte[] Read(string path);
}
