using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DboCertSetup.Tests;

/// <summary>Certificates made in the test; no key is committed.</summary>
internal static class TestCerts
{
    public const string BankCa = "CN=TLS CA DR JSC Minenia, O=JSC Minenia, C=RU";
    public const string ClientAuth = "1.3.6.1.5.5.7.3.2";
    public const string ServerAuth = "1.3.6.1.5.5.7.3.1";

    /// <summary>Self-signed when no issuer is given, otherwise signed by the issuer.</summary>
    public static X509Certificate2 Make(string subject, ECDsa key, X509Certificate2? issuer = null,
        bool ca = false, string? eku = ClientAuth, int toDays = 365)
    {
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
        if (eku is not null)
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(eku)], false));
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        var to = DateTimeOffset.UtcNow.AddDays(toDays);
        return issuer is null
            ? req.CreateSelfSigned(from, to)
            : req.Create(issuer, from, to, RandomNumberGenerator.GetBytes(8));
    }

    public static X509Certificate2 BankIssuer() => Make(BankCa, ECDsa.Create(), ca: true, eku: null, toDays: 3650);

    /// <summary>A client certificate for the key, issued by a CA named like the bank's.</summary>
    public static byte[] ClientDer(ECDsa key, string subject = "CN=Иванов") => Make(subject, key, BankIssuer()).RawData;
}
