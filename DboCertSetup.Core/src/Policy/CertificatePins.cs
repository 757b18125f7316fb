/*
 * Holds the compile-time pins the policy compares against: SHA-256 fingerprints of the bank root,
 * of a server certificate that must never be imported, and of three Mincifry certificates. It also
 * holds the expected root subject text and the two permitted download URLs. Fingerprints are
 * uppercase hex with no separators, the same form DerSha256Hex produces, so plain string equality
 * is enough to compare them.
 */
using System.Security.Cryptography;

namespace DboCertSetup.Core.Policy;

public static class CertificatePins
{
    public const string PinnedRootSha256 = "753366C31DE3A91DF747D47E0C99915B59EBB6A19C7C8C6E1D9C13A7AE67DBA5";
    public const string ForbiddenServerSha256 = "895337F75D0E65660DB442EEAE04F1B21738A773B85C3119BC22FDC32E94A138";
    public const string ExpectedRootCn = "TLS CA DR JSC Minenia";
    public const string AiaUrl = "http://cdp.bank.example/DRtls/aia/3410RAPK7A01.cer";
    public const string CrlUrl = "http://cdp.bank.example/DRtls/cdp/3410RAPK7A01.crl";
    public const string AllowedHttpHost = "cdp.bank.example";
    public const bool CrlRequiredForInstall = false;

    // Минцифры / НУЦ РФ — закреплённые SHA-256
    public const string MincifryRootSha256 = "D26D2D0231B7C39F92CC738512BA54103519E4405D68B5BD703E9788CA8ECF31";
    public const string MincifrySubSha256 = "BBBDE2103E790B999EC62BD03CF625A5A2E7C316E10AFE6A490EEDEAD8B3FD9B";
    public const string MincifrySub2024Sha256 = "2155785036C900DBB5F1BB2A1569C80C55595BD6BF94867A29BBDDBC7D88A3F2";

    /// <summary>
    /// Hashes exactly the bytes given, with no parsing, and forces uppercase so the result compares
    /// ordinally against the pin constants.
    /// </summary>
    public static string DerSha256Hex(ReadOnlySpan<byte> der)
        => Convert.ToHexString(SHA256.HashData(der)).ToUpperInvariant();

    public static bool IsPinnedRoot(ReadOnlySpan<byte> der) => DerSha256Hex(der) == PinnedRootSha256;

    public static bool IsMincifryPin(string sha256)
        => sha256 == MincifryRootSha256 || sha256 == MincifrySubSha256 || sha256 == MincifrySub2024Sha256;

    public static bool IsForbiddenServer(ReadOnlySpan<byte> der) => DerSha256Hex(der) == ForbiddenServerSha256;

    /// <summary>
    /// Only the two constant URLs pass; the scheme and host checks are applied on top of that exact
    /// match, and every comparison is ordinal, so case differences fail.
    /// </summary>
    public static bool UrlAllowed(string url)
        => url is AiaUrl or CrlUrl
           && url.StartsWith("http://", StringComparison.Ordinal)
           && url.Contains(AllowedHttpHost, StringComparison.Ordinal);
}
