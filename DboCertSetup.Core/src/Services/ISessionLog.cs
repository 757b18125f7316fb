/*
 * Declares a session log with a file path, a content flag, four message methods, input sanitizing
 * and export to another path.
 */
namespace DboCertSetup.Core.Services;

public interface ISessionLog
{
    string Path { get; }
    bool HasContent { get; }

    void Info(string message);
    void Debug(string message);
    void Error(string message);
    void Ui(string message);

    string Sanitize(string input);
    void Export(string destPath);
}
