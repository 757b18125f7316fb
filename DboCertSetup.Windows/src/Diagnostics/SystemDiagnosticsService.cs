/*
 * Builds a one-shot readiness report for certificate setup on Windows. Diagnose reads the Windows
 * edition from the registry and derives an architecture string. It then checks CryptoPro CSP
 * through its folders, registry version and licence, lists key containers, takes one GOST TLS
 * snapshot and the running state from the Yandex service, and looks for the CAdES plug-in folders.
 * Each check yields a ComponentStatus whose state is "ok", "warn" or "error". The results are
 * logged to the session log and packed into a DiagnoseReport. DiagnoseAsync runs the same
 * synchronous work on the thread pool.
 */
using System.Runtime.InteropServices;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.Yandex;
using Microsoft.Win32;

namespace DboCertSetup.Windows.Diagnostics;

/// <summary>
/// System check of the components the certificate setup depends on:
/// the operating system, CryptoPro CSP, key containers, Yandex Browser
/// with its ГОСТ TLS setting, and the CAdES browser plug-in.
/// </summary>
public sealed class SystemDiagnosticsService(
    ICryptoProService cryptoPro,
    IYandexGostService yandex,
    ISessionLog log)
    : ISystemDiagnosticsService
{
    /// <summary>Where the user turns ГОСТ TLS on by hand — shown verbatim.</summary>
    public const string GostTlsPath =
        "Настройки → Системные → Сеть → «Подключаться к сайтам, использующим шифрование по ГОСТ»";

    /// <summary>
    /// The token only decides whether Task.Run starts the work; Diagnose never checks it, so a
    /// started check runs to the end.
    /// </summary>
    public Task<DiagnoseReport> DiagnoseAsync(CancellationToken ct) =>
        Task.Run(Diagnose, ct);

    public DiagnoseReport Diagnose()
    {
        // Wall-clock start time, used only for the duration logged at the end.
        var startedAt = DateTime.Now;
        log.Debug("Проверка компонентов. Начало.");

        log.Debug(
            "Проверка компонентов. " +
            $"Процесс 64-разрядный: {(Environment.Is64BitProcess ? "да" : "нет")}. " +
            $"Операционная система 64-разрядная: {(Environment.Is64BitOperatingSystem ? "да" : "нет")}. " +
            $"Интерактивный сеанс: {(Environment.UserInteractive ? "да" : "нет")}.");

        var windows = ReadWindowsInfo();
        // Only a 64-bit process on 64-bit x64 Windows is reported as "x86_64". A 32-bit process, or
        // any process on ARM64 Windows, gets the runtime value instead, which blocks store changes.
        var arch = Environment.Is64BitOperatingSystem && Environment.Is64BitProcess
                   && RuntimeInformation.OSArchitecture == Architecture.X64
            ? "x86_64"
            : RuntimeArchitecture();
        log.Debug($"Проверка компонентов. Операционная система: «{windows.Label}». Архитектура: {arch}. {windows.Detail}");

        // The GOST snapshot and running flag are read once and shared by DetectYandex, the debug
        // log and the report, so all three describe the same browser state.
        var csp = DetectCryptopro();
        var keys = DetectKeyContainers();
        var gost = yandex.Inspect();
        var yandexRunning = yandex.IsBrowserRunning();
        var yandexComponent = DetectYandex(gost, yandexRunning);
        var plugin = DetectCadesPlugin();

        // Only the CSP and plug-in states, plus the architecture, decide whether stores may
        // change. Container and Yandex warnings never block. A CSP "warn" from FormatCspDetail
        // blocks as well as an "error". On ARM64 with both components ok, arch is "arm64" and this
        // is false.
        var canChange = csp.State == "ok" && plugin.State == "ok" && arch == "x86_64";
        var components = new[]
        {
            new ComponentStatus
            {
                // The OS entry mirrors the architecture test above. The unsupported-architecture
                // text omits windows.Detail.
                Id = "os",
                Title = windows.Title,
                State = arch == "x86_64" ? "ok" : "error",
                Detail = arch == "x86_64"
                    ? $"Поддерживаемая архитектура x64. {windows.Detail}"
                    : "Нужна Windows 10/11/Server x64. Изменение хранилищ остановлено.",
            },
            csp,
            keys,
            yandexComponent,
            plugin,
        };

        foreach (var component in components)
        {
            // StateLabel gives the Russian label for the three known states; any other state
            // string is logged as it is.
            log.Debug($"Проверка «{component.Title}». Результат: {StateLabel(component.State)}. {component.Detail}");
        }

        log.Debug(
            "Проверка компонентов. " +
            $"ГОСТ TLS: {FormatGost(gost.Enabled)}. " +
            $"Яндекс Браузер запущен: {(yandexRunning ? "да" : "нет")}. " +
            $"Изменение хранилищ разрешено: {(canChange ? "да" : "нет")}. " +
            $"Файл настроек Local State: {(gost.LocalStateFound ? "обнаружен" : "не обнаружен")}. " +
            $"Блок ssl.tlsgost: {(gost.HasSslTlsGost ? "обнаружен" : "не обнаружен")}. " +
            $"Поставщик КриптоПро в браузере: {FormatGostFlag(gost.HasProvider)}.");

        // One summary sentence per component, in the array order os, csp, containers, yandex,
        // plugin.
        log.Info(
            "Проверка компонентов завершена. " +
            string.Join(" ", components.Select(item => $"«{item.Title}» — {StateLabel(item.State)}.")) +
            $" ГОСТ TLS: {FormatGost(gost.Enabled)}.");

        log.Debug($"Проверка компонентов. Длительность: {(DateTime.Now - startedAt).TotalMilliseconds:0} мс.");

        return new DiagnoseReport
        {
            Os = windows.Label,
            Arch = arch,
            CanChangeStores = canChange,
            Components = components,
            GostTlsPath = GostTlsPath,
            GostTlsEnabled = gost.Enabled,
            GostLocalStateFound = gost.LocalStateFound,
            GostHasTlsBlock = gost.HasSslTlsGost,
            GostHasProvider = gost.HasProvider,
            YandexRunning = yandexRunning,
        };
    }

    /// <summary>
    /// When neither folder exists, this returns "error" at once and skips the registry and licence
    /// checks. Otherwise, the version and licence result are handed to cryptoPro.FormatCspDetail,
    /// which picks the state and text.
    /// </summary>
    private ComponentStatus DetectCryptopro()
    {
        // Both install roots are checked: the 64-bit and the x86 program folders.
        string[] roots =
        [
            @"C:\Program Files\Crypto Pro\CSP",
            @"C:\Program Files (x86)\Crypto Pro\CSP",
        ];
        foreach (var root in roots)
        {
            log.Debug($"КриптоПро CSP. Каталог {(Directory.Exists(root) ? "обнаружен" : "не обнаружен")}: {root}.");
        }

        var installed = roots.Any(Directory.Exists);
        if (!installed)
        {
            return new ComponentStatus
            {
                Id = "csp",
                Title = "КриптоПро CSP",
                State = "error",
                Detail = "КриптоПро CSP не найден. Изменение хранилищ остановлено.",
            };
        }

        var version = ReadHkmlSz(@"SOFTWARE\WOW6432Node\Crypto Pro\Settings", "Version");
        var versionAlt = ReadHkmlSz(@"SOFTWARE\Crypto Pro\Settings", "Version");
        log.Debug($"КриптоПро CSP. Версия (WOW6432): {version ?? "не задана"}. Версия (основная): {versionAlt ?? "не задана"}.");
        // The WOW6432Node value wins. When neither key holds a version, ver stays null and is
        // still passed on.
        var ver = version ?? versionAlt;

        // The provider's answer comes first; the installer product id is the
        // fallback when the provider gives no information.
        var licenseValid = cryptoPro.LicenseIsValid();
        log.Debug(
            "КриптоПро CSP. Лицензия по поставщику: " +
            (licenseValid is null ? "сведения отсутствуют" : licenseValid.Value ? "действует" : "не действует") +
            ".");

        if (licenseValid is null)
        {
            // The product-id fallback can itself return null, so an unknown licence can still
            // reach FormatCspDetail.
            licenseValid = CspProductIdPresent();
        }

        log.Debug(
            "КриптоПро CSP. Итог проверки лицензии: " +
            (licenseValid is null ? "не определён" : licenseValid.Value ? "действует" : "не действует") +
            ".");

        var (state, detail) = cryptoPro.FormatCspDetail(ver, licenseValid);
        return new ComponentStatus { Id = "csp", Title = "КриптоПро CSP", State = state, Detail = detail };
    }

    /// <summary>
    /// Every failure here is downgraded to "warn": an exception from ListContainers becomes its
    /// message, and zero containers gives a hint to attach the key carrier. Neither result affects
    /// CanChangeStores.
    /// </summary>
    private ComponentStatus DetectKeyContainers()
    {
        try
        {
            var containers = cryptoPro.ListContainers();
            log.Debug($"Контейнеры ключей. Обнаружено: {containers.Count}.");
            // Only the first 20 containers are logged to bound the log, while the count covers all
            // of them.
            foreach (var container in containers.Take(20))
            {
                log.Debug(
                    $"Контейнер ключа: {container.Label}. " +
                    $"Соответствие открытому ключу выбранного сертификата: {(container.MatchesPublicKey ? "да" : "нет")}.");
            }

            if (containers.Count > 0)
            {
                return new ComponentStatus
                {
                    Id = "containers",
                    Title = "Контейнеры КриптоПро",
                    State = "ok",
                    Detail = $"КриптоПро видит контейнеров ключа: {containers.Count}.",
                };
            }

            return new ComponentStatus
            {
                Id = "containers",
                Title = "Контейнеры КриптоПро",
                State = "warn",
                Detail = "КриптоПро не нашло контейнеры. Подключите носитель ключа, который видит КриптоПро.",
            };
        }
        catch (Exception ex)
        {
            return new ComponentStatus
            {
                Id = "containers",
                Title = "Контейнеры КриптоПро",
                State = "warn",
                Detail = ex.Message,
            };
        }
    }

    /// <summary>
    /// A missing browser is "error". An explicit Enabled value gives "ok" or "warn". When Enabled
    /// is null, one of two "warn" texts points the user to GostTlsPath.
    /// </summary>
    private static ComponentStatus DetectYandex(GostTlsSnapshot gost, bool yandexRunning)
    {
        if (!YandexGostService.IsInstalled())
        {
            return new ComponentStatus
            {
                Id = "yandex",
                Title = "Яндекс Браузер",
                State = "error",
                Detail = "Яндекс Браузер не найден. Для входа в ДБО ЮЛ он нужен.",
            };
        }

        // The hint appears only when the browser is running and GOST is explicitly off. If the
        // browser is running but Enabled is null, the note stays empty.
        var closeNote = yandexRunning && gost.Enabled == false
            ? " Сначала закройте Яндекс Браузер."
            : "";

        // The property pattern matches only a non-null bool? and binds its value.
        if (gost.Enabled is { } enabled)
        {
            return enabled
                ? new ComponentStatus
                {
                    Id = "yandex",
                    Title = "Яндекс Браузер",
                    State = "ok",
                    Detail = "Установлен. Подключение по ГОСТ включено.",
                }
                : new ComponentStatus
                {
                    Id = "yandex",
                    Title = "Яндекс Браузер",
                    State = "warn",
                    Detail = "Установлен. Подключение по ГОСТ выключено. Его можно включить из этой программы." + closeNote,
                };
        }

        // The tlsgost block and the provider are present, but the settings
        // file holds no enabled flag.
        if (gost.HasSslTlsGost && gost.HasProvider == true)
        {
            return new ComponentStatus
            {
                Id = "yandex",
                Title = "Яндекс Браузер",
                State = "warn",
                Detail =
                    "Установлен. Поставщик КриптоПро доступен браузеру, однако признак включения ГОСТ TLS " +
                    $"в файле настроек отсутствует. Проверьте вручную: {GostTlsPath}.",
            };
        }

        // Reached when Enabled is null and the block is missing, or HasProvider is false or null.
        return new ComponentStatus
        {
            Id = "yandex",
            Title = "Яндекс Браузер",
            State = "warn",
            Detail = $"Установлен. Состояние ГОСТ TLS не определено. Включите вручную: {GostTlsPath}.",
        };
    }

    /// <summary>
    /// Either folder is enough for "ok". A missing plug-in is "error", which also turns
    /// CanChangeStores off.
    /// </summary>
    private ComponentStatus DetectCadesPlugin()
    {
        string[] dirs =
        [
            @"C:\Program Files (x86)\Crypto Pro\CAdES Browser Plug-in",
            @"C:\Program Files\Crypto Pro\CAdES Browser Plug-in",
        ];
        foreach (var dir in dirs)
        {
            log.Debug($"КриптоПро ЭЦП Browser plug-in. Каталог {(Directory.Exists(dir) ? "обнаружен" : "не обнаружен")}: {dir}.");
        }

        if (dirs.Any(Directory.Exists))
        {
            return new ComponentStatus
            {
                Id = "plugin",
                Title = "КриптоПро ЭЦП Browser plug-in",
                State = "ok",
                Detail = "Установлен. В Яндекс Браузере расширение должно быть включено.",
            };
        }

        return new ComponentStatus
        {
            Id = "plugin",
            Title = "КриптоПро ЭЦП Browser plug-in",
            State = "error",
            Detail = "Расширение КриптоПро для браузера не найдено. Установка сертификатов остановлена.",
        };
    }

    /// <summary>
    /// Used for the provider flag; null means the snapshot has no information, shown differently
    /// from FormatGost's "не определено".
    /// </summary>
    private static string FormatGostFlag(bool? value) =>
        value switch { true => "да", false => "нет", _ => "сведения отсутствуют" };

    private static string FormatGost(bool? enabled) =>
        enabled switch { true => "включено", false => "выключено", _ => "не определено" };

    private static string StateLabel(string state) =>
        state switch { "ok" => "успешно", "warn" => "предупреждение", "error" => "ошибка", _ => state };

    // ---- registry ----------------------------------------------------------

    /// <summary>
    /// Looks up the CSP installer product id under two product codes; an id
    /// of at least 20 letters and digits counts as a licence.
    /// </summary>
    private bool? CspProductIdPresent()
    {
        string[] subkeys =
        [
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\08F19F05793DC7340B8C2621D83E5BE5\InstallProperties",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\7AB5E7046046FB044ACD63458B5F481C\InstallProperties",
        ];
        // The first subkey that holds a ProductID decides. A short id under the first key returns
        // false without trying the second.
        foreach (var subkey in subkeys)
        {
            var value = ReadHkmlSz(subkey, "ProductID");
            if (value is not null)
            {
                // Separators are dropped before counting. For example,
                // "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" keeps 25 letters and digits, so the result is
                // true.
                var digits = new string(value.Where(char.IsAsciiLetterOrDigit).ToArray());
                log.Debug($"КриптоПро CSP. Идентификатор продукта в «{subkey}». Длина: {digits.Length}.");
                return digits.Length >= 20;
            }
        }

        // Null means neither key has an id, so the licence stays undetermined.
        return null;
    }

    /// <summary>
    /// Reads an HKLM string value. A missing key or value, a non-string type, an empty string or
    /// any exception gives null. The length test runs before Trim, so a whitespace-only value comes
    /// back as "".
    /// </summary>
    private static string? ReadHkmlSz(string subkey, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subkey);
            return key?.GetValue(name) is string value && value.Length > 0 ? value.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Label goes to the report and logs, Title to the OS component, Detail to its text.
    /// </summary>
    private sealed record WindowsInfo(string Label, string Title, string Detail);

    /// <summary>
    /// With ProductName "Windows 10 Pro", DisplayVersion "22H2", CurrentBuild "19045" and
    /// InstallationType "Client", this gives Label "Windows 10 Pro 22H2 (build 19045)", Title
    /// "Windows 10 Pro · Client" and Detail "Тип установки: Client.". ReleaseId is used when
    /// DisplayVersion is absent.
    /// </summary>
    private static WindowsInfo ReadWindowsInfo()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName") as string ?? "Windows";
            var version = key?.GetValue("DisplayVersion") as string
                ?? key?.GetValue("ReleaseId") as string
                ?? "";
            var build = key?.GetValue("CurrentBuild") as string ?? "";
            var installation = key?.GetValue("InstallationType") as string ?? "";
            // Any InstallationType containing "Server", such as "Server Core", counts as Server.
            // Everything else, including an empty value, counts as Client.
            var kind = installation.Contains("Server", StringComparison.OrdinalIgnoreCase) ? "Server" : "Client";
            var label = string.IsNullOrEmpty(version) ? name : $"{name} {version}";
            if (!string.IsNullOrEmpty(build))
            {
                label += $" (build {build})";
            }

            return new WindowsInfo(
                label,
                $"{name} · {kind}",
                string.IsNullOrEmpty(installation) ? kind : $"Тип установки: {installation}.");
        }
        catch
        {
            // If the registry read throws, the label falls back to the runtime's OS version
            // string, and Detail is empty.
            return new WindowsInfo($"Windows {Environment.OSVersion.VersionString}", "Windows", "");
        }
    }

    /// <summary>
    /// A 32-bit process on Windows is "x86" on any OS. Otherwise the process architecture is
    /// lowercased. For example, an x64 process emulated on ARM64 Windows yields "x64", which still
    /// fails the "x86_64" test.
    /// </summary>
    private static string RuntimeArchitecture()
    {
        if (OperatingSystem.IsWindows() && !Environment.Is64BitProcess)
        {
            return "x86";
        }

        return RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    }
}
