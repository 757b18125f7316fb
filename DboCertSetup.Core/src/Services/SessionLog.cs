namespace DboCertSetup.Core.Services;

using System.Globalization;

/// <summary>Журнал сеанса: строки с временем и уровнем, очищенные LogSanitizer, в одном файле.</summary>
public sealed class SessionLog : ISessionLog
{
	private readonly object _gate = new();
	private volatile bool _hasContent;

	/// <summary>Создаёт журнал в файле path; каталог файла создаётся при необходимости.</summary>
	public SessionLog(string path)
	{
		Path = path;
		var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
		if (!string.IsNullOrEmpty(dir))
		{
			Directory.CreateDirectory(dir);
		}
	}

	public string Path { get; }

	public bool HasContent => _hasContent;

	public void Info(string message) => Write("INFO", message);

	public void Debug(string message) => Write("DEBUG", message);

	public void Error(string message) => Write("ERROR", message);

	public void Ui(string message) => Write("UI", message);

	public string Sanitize(string input) => LogSanitizer.Sanitize(input);

	/// <summary>Копия файла журнала по пути, выбранному пользователем.</summary>
	public void Export(string destPath)
	{
		lock (_gate)
		{
			File.Copy(Path, destPath, overwrite: true);
		}
	}

	// The system check logs from a worker thread, so every write holds the same lock.
	private void Write(string level, string message)
	{
		var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {Sanitize(message)}{Environment.NewLine}";
		lock (_gate)
		{
			File.AppendAllText(Path, line);
			_hasContent = true;
		}
	}
}
