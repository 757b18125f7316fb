/*
 * Reads the GOST TLS flag in the Yandex Browser Local State JSON and turns it on. Inspect and
 * ReadEnabled pass the file text to YandexGostParser and only log what it found. Enable runs a
 * fixed chain of checks before it edits anything: permission, browser not running, file present,
 * flag not already on, and JSON that parses. Only then does the parser set the flag, and the whole
 * file is written back. Every refusal is a coded AppException that is logged here and rethrown.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;

namespace DboCertSetup.Windows.Yandex;

/// <summary>
/// ГОСТ TLS в профиле Яндекс Браузера: чтение и включение признака ssl.tlsgost.enabled в файле
/// «Local State» пользователя.
/// </summary>
public sealed class YandexGostService(ISessionLog log) : IYandexGostService
{
    /// <summary>
    /// Per-user install folder; both the settings path and the installed-browser check derive from
    /// it.
    /// </summary>
    private static string BrowserFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Yandex", "YandexBrowser");

    private static string LocalStatePath => Path.Combine(BrowserFolder, "User Data", "Local State");

    /// <summary>Установлен ли браузер: есть ли его программа browser.exe в профиле пользователя.</summary>
    public static bool IsInstalled() => File.Exists(Path.Combine(BrowserFolder, "Application", "browser.exe"));

    /// <summary>
    /// Null when the file is missing or the parser cannot read a known form of the flag.
    /// </summary>
    public bool? ReadEnabled() => Inspect().Enabled;

    public GostTlsSnapshot Inspect()
    {
        if (!File.Exists(LocalStatePath))
        {
            log.Debug("Яндекс Браузер. Файл настроек Local State не обнаружен.");
            // A missing file is not an error here; the snapshot records it and leaves the flag
            // state unknown.
            return new GostTlsSnapshot { LocalStateFound = false, Enabled = null };
        }

        var probe = YandexGostParser.Probe(File.ReadAllText(LocalStatePath));
        log.Debug(
            "Яндекс Браузер. Файл настроек Local State. " +
            $"ssl.tlsgost: {probe.Fields}. Ключи ssl: {probe.SslKeys}. Тип признака: {probe.EnabledKind}. " +
            $"Ключей верхнего уровня: {probe.RootKeyCount} ({probe.InterestingRootKeys}). " +
            $"Связанные значения: {string.Join("; ", probe.Related)}. Ошибка разбора: {probe.Error ?? "нет"}.");
        return new GostTlsSnapshot
        {
            Enabled = probe.Enabled,
            LocalStateFound = true,
            HasSslTlsGost = probe.HasTlsGost,
            HasProvider = probe.HasProvider,
        };
    }

    /// <summary>True while a process named browser runs.</summary>
    public bool IsBrowserRunning()
    {
        // Only the count matters, so each Process object is disposed at once; the array length
        // stays usable afterwards.
        var processes = Process.GetProcessesByName("browser");
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>
    /// Sets ssl.tlsgost.enabled only with the user's permission and the browser closed: a running
    /// browser rewrites Local State as it exits. The result comes from reading the file again.
    /// </summary>
    public GostTlsResult Enable(bool confirmed)
    {
        log.Info($"Яндекс Браузер. Включение ГОСТ TLS. Начало. Подтверждение пользователя: {(confirmed ? "получено" : "не получено")}.");
        try
        {
            if (!confirmed)
            {
                throw AppException.Coded("NOT_CONFIRMED", "Включить ГОСТ TLS можно только после явного разрешения.");
            }

            if (IsBrowserRunning())
            {
                throw AppException.Coded("YANDEX_RUNNING", "Закройте Яндекс Браузер и повторите: при закрытии он перезаписывает свои настройки.");
            }

            if (!File.Exists(LocalStatePath))
            {
                throw AppException.Coded("YANDEX_LOCAL_STATE", "Файл настроек Яндекс Браузера не найден. Запустите браузер один раз и закройте его.");
            }

            var text = File.ReadAllText(LocalStatePath);
            // ParseEnabled also accepts forms such as true or "1", so a profile that is already on
            // is left untouched on disk.
            if (YandexGostParser.ParseEnabled(text) == true)
            {
                log.Info("Яндекс Браузер. ГОСТ TLS уже включён. Файл настроек не изменялся.");
                return new GostTlsResult { Enabled = true, AlreadyEnabled = true, Detail = "Подключение по ГОСТ уже было включено." };
            }

            JsonNode? root = null;
            try
            {
                // A parse failure is not passed on as is; root stays null and the coded error
                // below reports it.
                root = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                // Handled below together with a file that holds only null.
            }

            if (root is null)
            {
                throw AppException.Coded("YANDEX_LOCAL_STATE", "Файл настроек Яндекс Браузера повреждён. ГОСТ TLS не включён.");
            }

            // SetEnabledFlag edits the parsed tree in place and keeps the other keys. ToJsonString
            // then writes the whole document back in compact form.
            YandexGostParser.SetEnabledFlag(root);
            File.WriteAllText(LocalStatePath, root.ToJsonString());

            // The result comes from reading the file again, so a write that did not take effect
            // returns Enabled false together with the manual settings path.
            var enabled = ReadEnabled() == true;
            log.Info($"Яндекс Браузер. Включение ГОСТ TLS выполнено. Признак после записи: {(enabled ? "включён" : "не включён")}.");
            return new GostTlsResult
            {
                Enabled = enabled,
                AlreadyEnabled = false,
                Detail = enabled
                    ? "Подключение по ГОСТ включено в профиле Яндекс Браузера."
                    : "Признак ГОСТ TLS записать не удалось. Включите вручную: " + Diagnostics.SystemDiagnosticsService.GostTlsPath + ".",
            };
        }
        catch (AppException ex)
        {
            log.Error($"Яндекс Браузер. Включение ГОСТ TLS не выполнено. Код: {ex.Code}. {log.Sanitize(ex.UserMessage)}");
            throw;
        }
    }
}
