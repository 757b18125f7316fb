namespace DboCertSetup.Core.Services;

using System.Globalization;
using DboCertSetup.Core.Models;

/// <summary>Текстовый отчёт о подготовке рабочего места.</summary>
public static class SetupReportBuilder
{
	/// <summary>Версия приложения, которая попадает в отчёт.</summary>
	public const string AppVersion = "0.1.0";

	/// <summary>Собирает текст отчёта строка за строкой.</summary>
	public static string Build(SetupReportInput input)
	{
		// First container whose public key matches the file; null when no inspection ran or
		// nothing matched.
		var personalContainer = input.Personal?.Containers.FirstOrDefault(c => c.MatchesPublicKey);
		var lines = new List<string>
		{
			"Банк «Пример»",
			"Подготовка рабочего места ДБО ЮЛ",
			"Дата: " + input.At.ToString("g", new CultureInfo("ru-RU")),
			"Версия мастера: " + AppVersion,
			string.Empty,
			"ОС: " + (input.Os ?? input.Diagnose?.Os ?? "не определена"),
			"Архитектура: " + input.Diagnose?.Arch,
			"Изменение хранилищ: " + (input.Diagnose?.CanChangeStores ?? false ? "разрешено" : "не разрешено"),
			string.Empty,
			"Диагностика",
		};

		// A null or empty component list both produce the single "сведения недоступны" line.
		if (input.Diagnose?.Components is { Count: > 0 } components)
		{
			foreach (var component in input.Diagnose.Components)
			{
				lines.Add("  " + component.Title + ": " + component.State);
				lines.Add("    " + component.Detail);
			}
		}
		else
		{
			lines.Add("  сведения недоступны");
		}

		lines.Add(string.Empty);
		lines.Add("Доверенная цепочка");
		lines.Add(input.Root is null ? "  Корневой УЦ: сведения недоступны" : "  Корневой УЦ: " + input.Root.Cert.Subject);
		if (input.Root is not null)
		{
			lines.Add("  Отпечаток SHA-256: " + input.Root.Cert.Sha256);
			lines.Add("  Хранилище: Доверенные корневые центры сертификации");
			lines.Add("  Уже был в хранилище: " + (input.Root.AlreadyInstalled ? "да" : "нет"));
		}

		lines.Add(string.Empty);
		lines.Add("Личный сертификат");
		lines.Add(input.PersonalImported ? "  Статус: импортирован" : "  Статус: импорт не выполнен");
		// ImportNote defaults to empty, so this line appears only when a note was set.
		if (!string.IsNullOrEmpty(input.ImportNote))
		{
			lines.Add("  Связь: " + input.ImportNote);
		}

		if (input.Personal is not null)
		{
			lines.Add("  Субъект: " + input.Personal.Cert.Subject);
			lines.Add("  Издатель: " + input.Personal.Cert.Issuer);
			lines.Add("  Отпечаток SHA-256: " + input.Personal.Cert.Sha256);
			lines.Add("  Срок: " + input.Personal.Cert.NotBefore + " — " + input.Personal.Cert.NotAfter);
		}

		if (personalContainer is not null)
		{
			lines.Add("  Контейнер КриптоПро: " + personalContainer.Label);
		}

		if (input.Personal is not null)
		{
			foreach (var c in input.Personal.Containers)
			{
				lines.Add("  " + c.Label + ": " + (c.MatchesPublicKey ? "подходит к файлу" : "другой ключ"));
			}
		}

		lines.Add(string.Empty);
		lines.Add("Яндекс Браузер");
		lines.Add(input.GostOn ? "  ГОСТ TLS: включён в профиле" : "  ГОСТ TLS: не подтверждён");
		if (input.Diagnose is not null)
		{
			lines.Add("  Браузер запущен во время проверки: " + (input.Diagnose.YandexRunning ? "да" : "нет"));
		}

		lines.Add("  Сайт ДБО ЮЛ открывается в Яндекс Браузере, не из этого окна.");
		lines.Add(string.Empty);
		lines.Add("Журнал отладки");
		lines.Add(string.IsNullOrEmpty(input.LogPath) ? "  файл журнала недоступен" : "  " + input.LogPath);
		lines.Add(string.Empty);

		// Lines are joined with '\n' only; the trailing empty element makes the text end with a
		// newline.
		return string.Join('\n', CollapseEmpty(lines));
	}

	/// <summary>Схлопывает подряд идущие пустые строки в одну.</summary>
	private static IEnumerable<string> CollapseEmpty(IReadOnlyList<string> lines)
	{
		// Keeps the first line of each run of empty lines: ["a", "", "", "b"] becomes ["a", "",
		// "b"]. A single leading empty line is kept.
		for (var i = 0; i < lines.Count; i++)
		{
			if (lines[i] == string.Empty && i > 0 && lines[i - 1] == string.Empty)
			{
				continue;
			}

			yield return lines[i];
		}
	}

	/// <summary>Имя файла для сохранения отчёта (уникально по времени).</summary>
	public static string FileName(DateTime at) => $"dbo_install_{at:yyyy-MM-dd}_{at:HH-mm-ss}.txt";
}

/// <summary>Входные данные отчёта о подготовке.</summary>
public sealed class SetupReportInput
{
	/// <summary>Строка ОС для отчёта; при пустой — берётся из диагностики.</summary>
	public string? Os
	{
		get;
		init;
	}

	/// <summary>Диагностика среды, если проверка уже проходила.</summary>
	public DiagnoseReport? Diagnose
	{
		get;
		init;
	}

	/// <summary>Корневой сертификат банка, если его предпросмотр был выполнен.</summary>
	public RootPreview? Root
	{
		get;
		init;
	}

	/// <summary>Проверка личного сертификата, если была выполнена.</summary>
	public PersonalInspect? Personal
	{
		get;
		init;
	}

	/// <summary>Импорт личного сертификата выполнен.</summary>
	public bool PersonalImported
	{
		get;
		init;
	}

	/// <summary>Примечание к импорту, выводится в отчёт как связь с контейнером.</summary>
	public string ImportNote
	{
		get;
		init;
	} = "";

	/// <summary>Было ли подтверждено подключение ГОСТ TLS в профиле Яндекс Браузера.</summary>
	public bool GostOn
	{
		get;
		init;
	}

	/// <summary>Время формирования отчёта.</summary>
	public DateTime At
	{
		// Defaults to local time at the moment the input object is created, not when Build runs.
		get;
		init;
	} = DateTime.Now;

	/// <summary>Полный путь к файлу журнала отладки.</summary>
	public string LogPath
	{
		get;
		init;
	} = "";
}
