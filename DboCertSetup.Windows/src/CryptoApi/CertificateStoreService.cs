/*
 * Finds and installs certificates in the Windows system certificate stores by calling the
 * CryptoAPI functions in NativeMethods. A certificate is matched by the SHA-256 hex of its DER
 * bytes from CertificatePins, which is recomputed for every certificate in a store. Installs first
 * look for an existing copy and return early if one is found. Otherwise they write into a
 * CurrentUser store, falling back to X509Store if the registry store will not open, and then read
 * the store again to confirm the write. Failures are raised as coded AppException values, and the
 * optional session log records each step.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.CryptoPro;

namespace DboCertSetup.Windows.CryptoApi;

/// <summary>
/// Служба хранилищ сертификатов Windows (реестровые CertStore, физические «CurrentUser/ИМЯ»).
/// </summary>
public sealed class CertificateStoreService : ICertificateStoreService
{
    /// <summary>
    /// Combined encoding type passed to CertCreateCertificateContext, so the DER bytes are parsed
    /// as an X.509 certificate.
    /// </summary>
    private const uint X509AndPkcs7Encoding = NativeMethods.X509AsnEncoding | NativeMethods.Pkcs7AsnEncoding;

    /// <summary>
    /// May be null, so every log call is null-conditional and logging never affects the result.
    /// </summary>
    private readonly ISessionLog? _log;

    public CertificateStoreService(ISessionLog? log = null)
    {
        _log = log;
    }

    /// <summary>Сверка установки по виду хранилища; «ca» принимает и «Промежуточные центры сертификации», и «Доверенные корневые центры сертификации».</summary>
    public bool Verify(string kind, string sha256) => kind.ToLowerInvariant() switch
    {
        "root" => Contains("ROOT", sha256),
        "personal" or "my" => Contains("MY", sha256),
        "ca" => Contains("CA", sha256) || Contains("ROOT", sha256),
        _ => throw AppException.Coded("VERIFY_KIND", "Неизвестный тип проверки."),
    };

    /// <summary>
    /// Looks only under CurrentUser, unlike FindTrustLocation, which also checks LocalMachine.
    /// </summary>
    public bool Contains(string store, string sha256) => ContainsIn(NativeMethods.CertSystemStoreCurrentUser, store, sha256);

    /// <summary>Возвращает физическое хранилище ("CurrentUser/ROOT" или "LocalMachine/..."), в котором сертификат уже есть.</summary>
    public string? FindTrustLocation(string store, string sha256)
    {
        // Search order is CurrentUser, then LocalMachine, then the ROOT fallback for CA. For
        // example, a CA certificate present only in LocalMachine/ROOT yields "LocalMachine/ROOT".
        var s = store.ToUpperInvariant();
        if (ContainsIn(NativeMethods.CertSystemStoreCurrentUser, s, sha256))
            return "CurrentUser/" + s;
        if (ContainsIn(NativeMethods.CertSystemStoreLocalMachine, s, sha256))
            return "LocalMachine/" + s;

        // Для «CA» достаточно и наличия в «Доверенных корневых центрах сертификации».
        if (s == "CA")
        {
            if (ContainsIn(NativeMethods.CertSystemStoreCurrentUser, "ROOT", sha256))
                return "CurrentUser/ROOT";
            if (ContainsIn(NativeMethods.CertSystemStoreLocalMachine, "ROOT", sha256))
                return "LocalMachine/ROOT";
        }
        return null;
    }

    /// <summary>
    /// Opens the store read-only and walks every certificate, hashing each DER blob. The match is
    /// an ordinal string comparison with DerSha256Hex, so sha256 must use the same hex format and
    /// casing as that method.
    /// </summary>
    private bool ContainsIn(uint location, string store, string sha256)
    {
        var caption = LocationCaption(location);
        var h = OpenRegistryStore(store, location, readOnly: true);
        // A store that cannot be opened counts as "not found" rather than as an error.
        if (h == IntPtr.Zero)
        {
            _log?.Debug($"Хранилище сертификатов. Не удалось открыть «{caption}/{store.ToUpperInvariant()}».");
            return false;
        }
        try
        {
            IntPtr prev = IntPtr.Zero;
            while (true)
            {
                // Passing prev lets CryptoAPI release the previous context on each step, so only a
                // context kept after leaving the loop must be freed by hand.
                var next = NativeMethods.CertEnumCertificatesInStore(h, prev);
                if (next == IntPtr.Zero) break;
                prev = next;
                var ctx = Marshal.PtrToStructure<NativeMethods.CertContext>(next);
                // Entries without encoded bytes cannot be hashed and are skipped.
                if (ctx.cbCertEncoded <= 0 || ctx.pbCertEncoded == IntPtr.Zero) continue;
                var der = new byte[ctx.cbCertEncoded];
                Marshal.Copy(ctx.pbCertEncoded, der, 0, der.Length);
                if (CertificatePins.DerSha256Hex(der) == sha256)
                {
                    _log?.Debug($"Хранилище сертификатов. В «{caption}/{store.ToUpperInvariant()}» обнаружен сертификат. SHA-256: {sha256}.");
                    // The loop stops early here, so the context it still holds must be released.
                    NativeMethods.CertFreeCertificateContext(next);
                    return true;
                }
            }

            _log?.Debug($"Хранилище сертификатов. В «{caption}/{store.ToUpperInvariant()}» сертификат не обнаружен. SHA-256: {sha256}.");
            return false;
        }
        finally { NativeMethods.CertCloseStore(h, 0); }
    }

    public InstallResult InstallRoot(ReadOnlyMemory<byte> der, CertView cert)
    {
        // Rejects certificates that CertificatePins flags as forbidden server certificates, and
        // any certificate that is not a CA, before touching the store.
        if (CertificatePins.IsForbiddenServer(der.Span) || !cert.Ca)
            throw AppException.Coded("SERVER_CERT_FORBIDDEN_IN_ROOT",
                "Этот сертификат нельзя добавить в «Доверенные корневые центры сертификации».");
        // The duplicate check covers CurrentUser/ROOT only, so a copy held only in
        // LocalMachine/ROOT is still written for the user.
        if (Contains("ROOT", cert.Sha256))
            return new InstallResult { AlreadyPresent = true, Store = "CurrentUser/Root" };

        Add("ROOT", der.Span);
        _log?.Debug("Хранилище сертификатов. Выполнена запись в ROOT. SHA-256: " + cert.Sha256 + '.');
        // Re-reads the store because a write that returns without error is not treated as proof
        // that the certificate is present.
        if (!Contains("ROOT", cert.Sha256))
            throw AppException.Coded("ROOT_VERIFY_FAIL",
                "Сертификат не удалось добавить в «Доверенные корневые центры сертификации». Повторите установку.");
        return new InstallResult { AlreadyPresent = false, Store = "CurrentUser/Root" };
    }

    /// <summary>
    /// Routes CA installs through the shared path, which accepts an existing copy in ROOT as well.
    /// </summary>
    public InstallResult InstallCa(ReadOnlyMemory<byte> der, CertView cert)
        => InstallEncoded("CA", der, cert.Sha256);

    public InstallResult InstallEncoded(string store, ReadOnlyMemory<byte> der, string sha256)
    {
        var s = store.ToUpperInvariant();
        // Also rejects "MY", even though the lower-level helpers support it.
        if (s is not ("ROOT" or "CA"))
            throw AppException.Coded("STORE_UNSUPPORTED",
                "Можно установить только в «Доверенные корневые центры сертификации» или «Промежуточные центры сертификации».");

        // A copy in any searched location counts as installed, so a CA certificate already in
        // LocalMachine/ROOT causes no write to CurrentUser/CA.
        var existing = FindTrustLocation(s, sha256);
        if (existing is not null)
        {
            _log?.Debug($"Хранилище сертификатов. Запись в {s} не требуется: сертификат уже обнаружен в {existing}.");
            return new InstallResult { AlreadyPresent = true, Store = existing };
        }

        Add(s, der.Span);
        _log?.Debug($"Хранилище сертификатов. Выполнена запись в {s}. SHA-256: {sha256}.");
        // Checks CurrentUser only, which is where both Add paths write.
        if (!Contains(s, sha256))
            throw AppException.Coded("STORE_VERIFY_FAIL",
                "Сертификат не удалось добавить в «" + StoreCaption(s) + "». Повторите установку.");
        return new InstallResult { AlreadyPresent = false, Store = "CurrentUser/" + s };
    }

    private void Add(string store, ReadOnlySpan<byte> der)
    {
        // Writes always target CurrentUser, opened writable and without the open-existing flag.
        var h = OpenRegistryStore(store, NativeMethods.CertSystemStoreCurrentUser, readOnly: false);
        if (h == IntPtr.Zero)
        {
            // Запасной путь: реестровое хранилище не открылось — запись через .NET-хранилище.
            AddViaDotNetStore(store, der);
            return;
        }
        var bytes = der.ToArray();
        var ctx = NativeMethods.CertCreateCertificateContext(X509AndPkcs7Encoding, bytes, bytes.Length);
        if (ctx == IntPtr.Zero)
        {
            // Closes the store here because the try/finally that normally closes it has not been
            // entered yet.
            NativeMethods.CertCloseStore(h, 0);
            throw AppException.Coded("CERT_PARSE", "Не удалось прочитать сертификат для записи в хранилище.");
        }
        try
        {
            // If the same certificate is already in the store, the replace-existing disposition
            // overwrites it instead of failing.
            if (!NativeMethods.CertAddCertificateContextToStore(h, ctx, NativeMethods.CertStoreAddReplaceExisting, IntPtr.Zero))
            {
                // Read immediately after the failing call, before other native calls can overwrite
                // the thread's last error.
                var error = Marshal.GetLastWin32Error();
                _log?.Error($"Хранилище сертификатов. Добавление в CurrentUser/{store} отклонено. Код ошибки Windows: {error}.");
                throw AppException.Coded("STORE_ADD",
                    "Операция установки сертификата в «" + StoreCaption(store) + "» была отклонена.");
            }
        }
        finally
        {
            NativeMethods.CertFreeCertificateContext(ctx);
            NativeMethods.CertCloseStore(h, 0);
        }
    }

    /// <summary>
    /// Used only when the registry store handle could not be opened, and always writes to
    /// CurrentUser.
    /// </summary>
    private static void AddViaDotNetStore(string store, ReadOnlySpan<byte> der)
    {
        try
        {
            var name = store.ToUpperInvariant() switch
            {
                "ROOT" => StoreName.Root,
                "CA" => StoreName.CertificateAuthority,
                "MY" => StoreName.My,
                _ => throw AppException.Coded("STORE_UNSUPPORTED", "Неизвестное хранилище сертификатов."),
            };
            using var st = new X509Store(name, StoreLocation.CurrentUser);
            st.Open(OpenFlags.ReadWrite);
            using var cert = X509CertificateLoader.LoadCertificate(der);
            st.Add(cert);
        }
        catch (AppException)
        {
            // Coded errors, such as an unsupported store name, pass through unchanged.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, from opening the store or loading the DER, is wrapped as
            // STORE_OPEN, and the original message is kept as the detail.
            throw AppException.Coded("STORE_OPEN", "Операция установки сертификата в «" + StoreCaption(store) + "» была отклонена.", ex.Message);
        }
    }

    /// <summary>Открывает реестровое физическое хранилище; при отказе записи для пользователя — повторная попытка.</summary>
    private static IntPtr OpenRegistryStore(string store, uint location, bool readOnly)
    {
        // Unknown store names throw here, before any native call is made.
        var name = MapCryptStore(store);
        uint flags = location;
        // Read-only opens add open-existing, so probing a store never creates it.
        if (readOnly)
            flags |= NativeMethods.CertStoreOpenExistingFlag | NativeMethods.CertStoreReadonlyFlag;
        var h = NativeMethods.CertOpenStore(NativeMethods.CertStoreProvSystemRegistry,
            0, IntPtr.Zero, flags, name);
        // A failed writable CurrentUser open is attempted once more with location-only flags. Any
        // other failure returns the zero handle to the caller.
        if (h == IntPtr.Zero && !readOnly && location == NativeMethods.CertSystemStoreCurrentUser)
            h = NativeMethods.CertOpenStore(NativeMethods.CertStoreProvSystemRegistry,
                0, IntPtr.Zero, NativeMethods.CertSystemStoreCurrentUser, name);
        return h;
    }

    /// <summary>
    /// Any location other than LocalMachine is labelled CurrentUser.
    /// </summary>
    private static string LocationCaption(uint location)
        => location == NativeMethods.CertSystemStoreLocalMachine ? "LocalMachine" : "CurrentUser";

    /// <summary>
    /// Accepts "CERTIFICATEAUTHORITY" as an alias, and returns the short system store name that
    /// CertOpenStore expects.
    /// </summary>
    private static string MapCryptStore(string store) => store.ToUpperInvariant() switch
    {
        "ROOT" => "ROOT",
        "CA" or "CERTIFICATEAUTHORITY" => "CA",
        "MY" => "MY",
        _ => throw AppException.Coded("STORE_UNSUPPORTED", "Неизвестное хранилище сертификатов."),
    };

    /// <summary>
    /// Unknown names get a generic caption instead of throwing, so building an error message never
    /// fails.
    /// </summary>
    private static string StoreCaption(string store) => store.ToUpperInvariant() switch
    {
        "ROOT" => "Доверенные корневые центры сертификации",
        "CA" or "CERTIFICATEAUTHORITY" => "Промежуточные центры сертификации",
        "MY" => "Личное",
        _ => "хранилище сертификатов",
    };
}
