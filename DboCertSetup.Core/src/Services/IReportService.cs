namespace DboCertSetup.Core.Services;

/// <summary>
/// Сохранение отчёта на диск.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Takes the destination path and the whole report text in one call.
    /// </summary>
    void Save(string path, string body);
}
