/*
 * Finds CryptoPro key containers, checks the CSP licence and installs a personal certificate bound
 * to a container key. Each operation walks the GostProviders list through NativeMethods.
 * ListContainers and ImportPersonal enumerate containers per provider, and MarkMatches compares
 * the public key of each container's stored certificate with the given certificate. ImportPersonal
 * then attaches key-provider info to a certificate context and adds it to the current user's MY
 * store. Containers travel as pipe-separated ids of the form provType|provider|container|keySpec,
 * written by EnumProviderContainers and FormatId and read back by ParseId.
 */
using System.Runtime.InteropServices;
using System.Text;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;

namespace DboCertSetup.Windows.CryptoPro;

/// <summary>
/// Holds no state beyond the three injected services; every CSP context and key handle is acquired
/// and released within a single call.
/// </summary>
public sealed class CryptoProService : ICryptoProService
{
    private readonly ICertificateStoreService _store;
    private readonly ICertificatePolicy _policy;
    private readonly ISessionLog _log;

    public CryptoProService(ICertificateStoreService store, ICertificatePolicy policy, ISessionLog log)
    {
        _store = store;
        _policy = policy;
        _log = log;
    }

    /// <summary>
    /// Gathers containers from every GOST provider. When a non-empty certificate is given, matching
    /// entries get an id carrying the found key spec and MatchesPublicKey set before deduplication
    /// by container name. A null or zero-length cert leaves every entry unmatched with key spec 0.
    /// </summary>
    public IReadOnlyList<ContainerInfo> ListContainers(ReadOnlyMemory<byte>? cert)
    {
        var all = EnumAllContainers();
        if (cert is { Length: > 0 } c) all = MarkMatches(all, c);
        var unique = ContainerDedup.UniqueByContainerName(all);
        _log.Info($"КриптоПро CSP. Уникальных контейнеров ключей: {unique.Count}.");
        _log.Debug($"КриптоПро CSP. Контейнеры ключей. Всего: {all.Count}. Уникальных: {unique.Count}.");
        return unique;
    }

    /// <summary>
    /// Asks providers in GostProviders order and returns the first non-null answer. A provider that
    /// gives a context but fails the licence query yields false and ends the search, so later
    /// providers are never asked. Null comes back only when no provider gives a context at all.
    /// </summary>
    public bool? LicenseIsValid()
    {
        foreach (var (provider, provType) in GostProviders)
        {
            bool? result = LicenseFromProvider(provider, provType);
            _log.Debug($"КриптоПро CSP. Поставщик «{provider}», тип {provType}. Результат: {(result is null ? "контекст не получен" : result.Value ? "серийный номер обнаружен" : "серийный номер отсутствует")}.");
            if (result is not null)
            {
                _log.Info("КриптоПро CSP. Лицензия действует: " + (result.Value ? "да" : "нет") + ".");
                return result;
            }
        }
        _log.Debug("КриптоПро CSP. Ни один ГОСТ-поставщик не вернул сведения о лицензии.");
        return null;
    }

    /// <summary>
    /// Both false and null map to "warn" and only true to "ok". A blank or whitespace-only version
    /// drops the version text; otherwise the trimmed version is appended.
    /// </summary>
    public (string Base, string Detail) FormatCspDetail(string? version, bool? licenseOk)
    {
        var prefix = string.IsNullOrWhiteSpace(version) ? "Установлен" : "Установлен, версия " + version.Trim();
        return licenseOk switch
        {
            true => ("ok", prefix + ". Лицензия действует."),
            false => ("warn", prefix + ". Лицензия не действует. Введите серийный номер в «Инструменты КриптоПро»."),
            null => ("warn", prefix + ". Состояние лицензии проверить не удалось.")
        };
    }

    /// <summary>
    /// The policy checks throw before any CSP work happens. Presence in MY is recorded first so the
    /// result can report AlreadyPresent, and the thumbprint is reused for the check after writing.
    /// </summary>
    public InstallResult ImportPersonal(ReadOnlyMemory<byte> der, string containerId)
    {
        var view = _policy.ParseAndClassify(der);
        _policy.AssertImportablePersonal(view);
        var thumb = view.Sha256;
        var present = _store.Contains("MY", thumb);

        // The entered container name is a hint, not an order, so confirm against
        // CryptoPro's own container list (public-key match).
        var spki = CertificateParser.PublicKeyDer(der);
        var container = ParseId(containerId);
        // A supplied id is kept only if it parses and one of its keys really carries this public
        // key. Otherwise the first matching container from a full enumeration is used.
        if (container is null || MatchingKeySpec(container, spki) is null)
        {
            container = MarkMatches(EnumAllContainers(), der)
                .Where(c => c.MatchesPublicKey)
                .Select(c => ParseId(c.Id))
                .FirstOrDefault(x => x is not null);
        }
        if (container is null)
        {
            throw AppException.Coded("NO_MATCHING_CONTAINER",
                "КриптоПро не нашло контейнер с тем же открытым ключом. Подключите носитель, который видит КриптоПро.");
        }
        // An id ending in key spec 0 is resolved by probing both keys, and if probing finds
        // nothing, 1 is used. Ids from MarkMatches already carry a non-zero spec and skip this
        // step.
        if (container.KeySpec == 0) container.KeySpec = MatchingKeySpec(container, spki) ?? 1;

        // Bind the exact certificate object to that container key via CryptoPro CSP.
        const uint encoding = NativeMethods.X509AsnEncoding | NativeMethods.Pkcs7AsnEncoding;
        var raw = der.ToArray();
        var ctx = NativeMethods.CertCreateCertificateContext(encoding, raw, raw.Length);
        if (ctx == nint.Zero) throw AppException.Coded("CERT_PARSE", "Не удалось создать контекст личного сертификата.");
        try
        {
            var info = new NativeMethods.CryptKeyProvInfo
            {
                pwszContainerName = container.Container,
                pwszProvName = container.Provider,
                dwProvType = container.ProvType,
                dwFlags = 0,
                cProvParam = 0,
                rgProvParam = 0,
                dwKeySpec = container.KeySpec
            };
            // This property tells CryptoAPI which container and key spec hold the private key. It
            // is set before the store add so the link is stored together with the certificate.
            if (!NativeMethods.CertSetCertificateContextProperty(
                    ctx, NativeMethods.CertKeyProvInfoPropId, 0, ref info))
            {
                // The error is read immediately, before any other P/Invoke can overwrite the last
                // error value.
                var win = Marshal.GetLastWin32Error();
                _log.Error($"Личный сертификат. Не удалось связать с контейнером. Код ошибки Windows: {win}.");
                throw AppException.Coded("KEY_BIND", "Не удалось связать сертификат с контейнером КриптоПро.");
            }
            var store = NativeMethods.CertOpenSystemStore(nint.Zero, "MY");
            if (store == nint.Zero) throw AppException.Coded("STORE_OPEN", "Не удалось открыть «Личное».");
            try
            {
                // With the replace-existing disposition, importing the same certificate again
                // overwrites the stored copy and refreshes its key link instead of failing.
                if (!NativeMethods.CertAddCertificateContextToStore(
                        store, ctx, NativeMethods.CertStoreAddReplaceExisting, nint.Zero))
                {
                    throw AppException.Coded("STORE_ADD", "Импорт в «Личное» отклонён ОС.");
                }
            }
            finally
            {
                NativeMethods.CertCloseStore(store, 0);
            }
        }
        finally
        {
            // The store is closed before the context is freed, and both handles are released on
            // every path, including thrown exceptions.
            NativeMethods.CertFreeCertificateContext(ctx);
        }

        // The store is read again through the store service, so success means the certificate is
        // really visible there, not only that the OS call returned true.
        if (!_store.Contains("MY", thumb))
        {
            throw AppException.Coded("PERSONAL_VERIFY_FAIL", "Сертификат записан, но повторное чтение хранилища «Личное» его не нашло.");
        }
        return new InstallResult { AlreadyPresent = present, Store = "CurrentUser/My" };
    }

    // ---------- enumeration ----------

    private List<ContainerInfo> EnumAllContainers()
    {
        // Concatenates per-provider results in GostProviders order without deduplication, so a
        // container seen by two providers appears twice.
        var list = new List<ContainerInfo>();
        foreach (var (provider, provType) in GostProviders)
        {
            var per = EnumProviderContainers(provider, provType).ToList();
            _log.Debug($"КриптоПро CSP. Перечисление контейнеров поставщика «{provider}» (тип {provType}). Обнаружено: {per.Count}.");
            list.AddRange(per);
        }
        return list;
    }

    /// <summary>
    /// An iterator that reads names through PP_ENUMCONTAINERS under a verify-only context, so no
    /// container is opened. The context is acquired on the first MoveNext and released when
    /// enumeration ends or is disposed. If the context cannot be acquired, the sequence is empty.
    /// </summary>
    private IEnumerable<ContainerInfo> EnumProviderContainers(string provider, uint provType)
    {
        if (!NativeMethods.CryptAcquireContext(
                out var hprov, null, provider, provType,
                NativeMethods.CryptVerifyContext))
        {
            var win = Marshal.GetLastWin32Error();
            _log.Debug($"КриптоПро CSP. Не удалось получить контекст поставщика «{provider}». Тип: {provType}. Код ошибки Windows: {win}.");
            yield break;
        }
        try
        {
            var flags = NativeMethods.CryptFirst;
            var buf = new byte[1024];
            while (true)
            {
                uint len = (uint)buf.Length;
                // The first call passes CryptFirst and later calls pass CryptNext. Any false
                // return ends the loop, whether it means the end of the list or another error.
                if (!NativeMethods.CryptGetProvParam(hprov, NativeMethods.PpEnumContainers, buf, ref len, flags))
                    break;
                flags = NativeMethods.CryptNext;
                // The name ends at the first zero byte within the returned length; for example,
                // len 9 for "cont_001" plus its terminator gives end 8. With no terminator the
                // whole returned length is used, and an empty name is skipped.
                var end = Array.IndexOf<byte>(buf, 0, 0, (int)Math.Min(len, buf.Length));
                if (end < 0) end = (int)len;
                if (end == 0) continue;
                // The name comes in the system ANSI code page; where that has no code page (not
                // Windows) it is UTF-8.
                var name = (CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.UTF8).GetString(buf, 0, end);
                // The id ends in key spec 0, meaning the keys have not been probed yet; the label
                // is masked for display.
                yield return new ContainerInfo
                {
                    Id = $"{provType}|{provider}|{name}|0",
                    Label = ContainerDedup.MaskContainer(name),
                    MatchesPublicKey = false
                };
            }
        }
        finally
        {
            NativeMethods.CryptReleaseContext(hprov, 0);
        }
    }

    /// <summary>
    /// If the target public key cannot be extracted, the list is returned as it is. Otherwise each
    /// entry whose id parses and whose key certificate carries that key is replaced by a copy whose
    /// id holds the found spec; for example, "80|P|C|0" becomes "80|P|C|2" when key spec 2 matches.
    /// </summary>
    private static List<ContainerInfo> MarkMatches(IEnumerable<ContainerInfo> list, ReadOnlyMemory<byte> der)
    {
        byte[] target;
        try { target = CertificateParser.PublicKeyDer(der); }
        catch { return list.ToList(); }

        var result = new List<ContainerInfo>();
        foreach (var c in list)
        {
            var r = ParseId(c.Id);
            if (r is not null)
            {
                var keyKind = MatchingKeySpec(r, target);
                if (keyKind is not null)
                {
                    r.KeySpec = keyKind.Value;
                    result.Add(new ContainerInfo { Id = FormatId(r), Label = c.Label, MatchesPublicKey = true });
                    continue;
                }
            }
            result.Add(c);
        }
        return result;
    }

    // Key spec (key exchange vs signature) of the container key whose certificate has
    // this exact SubjectPublicKeyInfo, or null.
    private static uint? MatchingKeySpec(ContainerRef r, byte[] wantSpki)
    {
        // Spec 1 is tried before 2, so a container holding the certificate under both keys reports
        // 1.
        foreach (uint spec in new uint[] { 1u, 2u })
        {
            var der = ContainerCert(r, spec, silent: true);
            if (der is null) continue;
            try
            {
                // The match is a byte-exact comparison of the SubjectPublicKeyInfo encodings.
                if (CertificateParser.PublicKeyDer(der).AsSpan().SequenceEqual(wantSpki)) return spec;
            }
            catch { /* undecodable certificate, not a match */ }
        }
        return null;
    }

    // DER of the container key's certificate (KP_CERTIFICATE), or null when CryptoPro
    // has no certificate for it.
    private static byte[]? ContainerCert(ContainerRef r, uint keySpec, bool silent)
    {
        // CRYPT_SILENT stops the CSP from showing UI such as media or PIN prompts; any failure to
        // open then simply yields null.
        uint flags = silent ? NativeMethods.CryptSilent : 0u;
        if (!NativeMethods.CryptAcquireContext(out var hprov, r.Container, r.Provider, r.ProvType, flags))
            return null;
        try
        {
            if (!NativeMethods.CryptGetUserKey(hprov, keySpec, out var hkey)) return null;
            try
            {
                uint len = 0;
                // This is the two-call pattern: a null buffer first returns the needed size, then
                // a second call fills the buffer. A reported size of zero counts as no
                // certificate.
                if (!NativeMethods.CryptGetKeyParam(hkey, NativeMethods.KpCertificate, null, ref len, 0) || len == 0)
                    return null;
                var data = new byte[(int)len];
                if (!NativeMethods.CryptGetKeyParam(hkey, NativeMethods.KpCertificate, data, ref len, 0)) return null;
                // The array is trimmed if the second call wrote fewer bytes than the first call
                // reported.
                if (len < data.Length) Array.Resize(ref data, (int)len);
                return data;
            }
            finally
            {
                NativeMethods.CryptDestroyKey(hkey);
            }
        }
        finally
        {
            NativeMethods.CryptReleaseContext(hprov, 0);
        }
    }

    /// <summary>
    /// Returns null when the provider gives no verify context, false when the licence query fails,
    /// and otherwise whether any text remains after stripping trailing nulls and whitespace.
    /// </summary>
    private static bool? LicenseFromProvider(string provider, uint provType)
    {
        if (!NativeMethods.CryptAcquireContext(
                out var hprov, null, provider, provType,
                NativeMethods.CryptVerifyContext))
            return null;
        try
        {
            var buf = new byte[128];
            uint len = (uint)buf.Length;
            if (!NativeMethods.CryptGetProvParam(hprov, NativeMethods.PpLicense, buf, ref len, 0))
                return false; // Provider exists but reports no serial number.
            var end = (int)Math.Min(len, buf.Length);
            var text = Encoding.UTF8.GetString(buf, 0, end).TrimEnd('\0').Trim();
            return text.Length > 0;
        }
        finally
        {
            NativeMethods.CryptReleaseContext(hprov, 0);
        }
    }

    // ---------- id helpers ----------

    // Order matters: the first provider that answers decides the licence state.
    private static readonly (string Provider, uint Type)[] GostProviders =
    [
        ("Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", 80u),
        ("Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider", 81u),
        ("Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", 75u),
        ("Crypto-Pro GOST R 34.10-2012 KC1 CSP", 80u),
        ("Crypto-Pro GOST R 34.10-2001 KC1 CSP", 75u)
    ];

    /// <summary>
    /// Only KeySpec is mutable, so probing can fill in the spec on a parsed id while provider type
    /// and names stay fixed.
    /// </summary>
    private sealed class ContainerRef
    {
        public required uint ProvType { get; init; }
        public required string Provider { get; init; }
        public required string Container { get; init; }
        public uint KeySpec { get; set; }
    }

    /// <summary>
    /// Needs at least provType|provider|container with a numeric type and non-empty names. A
    /// missing or non-numeric fourth part gives KeySpec 0; for example, "80|P|C" parses with
    /// KeySpec 0, while "x|P|C|1" returns null.
    /// </summary>
    private static ContainerRef? ParseId(string id)
    {
        var parts = id.Split('|', 4);
        if (parts.Length < 3) return null;
        if (!uint.TryParse(parts[0], out var provType)) return null;
        if (parts[1].Length is 0 || parts[2].Length is 0) return null;
        uint keySpec = parts.Length > 3 && uint.TryParse(parts[3], out var ks) ? ks : 0;
        return new ContainerRef { ProvType = provType, Provider = parts[1], Container = parts[2], KeySpec = keySpec };
    }

    /// <summary>
    /// Writes all four parts, so ParseId reads the result back with the same key spec.
    /// </summary>
    private static string FormatId(ContainerRef r) => $"{r.ProvType}|{r.Provider}|{r.Container}|{r.KeySpec}";
}
