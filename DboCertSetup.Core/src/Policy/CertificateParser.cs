/*
 * Turns a certificate's DER bytes into a CertView. ParseDer loads the certificate, reads its
 * basic-constraints and extended-key-usage extensions, and checks the validity window against the
 * current UTC clock. It hashes the raw input with CertificatePins.DerSha256Hex and passes these
 * flags to Classify, which picks a CertClass. Classify looks at the pins before any flag, so a
 * pinned fingerprint decides the class whatever the extensions say. Dates are converted to UTC
 * before comparison and rendered in a fixed invariant-culture text form.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Policy;

public static class CertificateParser
{
    public static CertView ParseDer(ReadOnlyMemory<byte> der)
    {
        X509Certificate2 cert;
        try
        {
            // Any loader failure, whatever its type, is rethrown as a CERT_PARSE AppException
            // carrying the loader's message, so callers see one error code for unreadable input.
            cert = X509CertificateLoader.LoadCertificate(der.Span);
        }
        catch (Exception ex)
        {
            throw AppException.Coded("CERT_PARSE", "Не удалось разобрать X.509: " + ex.Message);
        }

        // The certificate is disposed when this block ends, so everything the view needs is read
        // into strings and booleans inside it.
        using (cert)
        {
            var subject = cert.Subject;
            var issuer = cert.Issuer;
            // Self-signed here means only that the encoded subject and issuer names are
            // byte-identical; no signature is checked.
            var selfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData.AsSpan());
            bool ca = false, serverAuth = false, clientAuth = false;
            foreach (var ext in cert.Extensions)
            {
                // If an extension kind appears more than once, the last basic-constraints
                // extension sets ca, while the EKU flags accumulate across all EKU extensions.
                if (ext is X509BasicConstraintsExtension bc)
                    ca = bc.CertificateAuthority;
                else if (ext is X509EnhancedKeyUsageExtension eku)
                {
                    foreach (var oid in eku.EnhancedKeyUsages)
                    {
                        // These are the standard serverAuth and clientAuth key-purpose OIDs; a
                        // certificate without an EKU extension leaves both flags false.
                        if (oid.Value == "1.3.6.1.5.5.7.3.1")
                            serverAuth = true;
                        if (oid.Value == "1.3.6.1.5.5.7.3.2")
                            clientAuth = true;
                    }
                }
            }

            var now = DateTimeOffset.UtcNow;
            var nb = ToUtc(cert.NotBefore);
            var na = ToUtc(cert.NotAfter);
            // Both ends of the validity window are inclusive.
            var validNow = nb <= now && now <= na;
            // The fingerprint is taken over the caller's exact bytes rather than a re-encoding, so
            // it matches a pin only when the input is byte-for-byte the pinned DER.
            var sha = CertificatePins.DerSha256Hex(der.Span);
            var cls = Classify(ca, selfSigned, serverAuth, clientAuth, validNow, sha);

            return new CertView
            {
                Class = cls,
                Subject = subject,
                Issuer = issuer,
                Serial = cert.SerialNumber.ToUpperInvariant(),
                NotBefore = FormatAsn1Time(nb),
                NotAfter = FormatAsn1Time(na),
                Sha256 = sha,
                Ca = ca,
                SelfSigned = selfSigned,
                ServerAuth = serverAuth,
                ClientAuth = clientAuth,
                ValidNow = validNow,
            };
        }
    }

    /// <summary>
    /// Rules are tried in order and the first match wins. Example: a valid certificate that is
    /// neither a CA nor self-signed, carries only serverAuth and has an unpinned hash hits the
    /// second rule and becomes ServerEndEntity. With both EKUs, or with no EKU at all, the same
    /// certificate passes rules three and four and becomes ClientEndEntity. The server rule runs
    /// before the validity check, so an expired server-only certificate is still ServerEndEntity,
    /// not Rejected.
    /// </summary>
    public static CertClass Classify(bool ca, bool selfSigned, bool serverAuth, bool clientAuth, bool validNow, string sha256)
    {
        if (sha256 == CertificatePins.PinnedRootSha256 || CertificatePins.IsMincifryPin(sha256))
            return CertClass.TrustedRootCandidate;
        if (sha256 == CertificatePins.ForbiddenServerSha256 || (serverAuth && !clientAuth && !ca))
            return CertClass.ServerEndEntity;
        if (ca || selfSigned)
            return CertClass.Rejected;
        if (!validNow)
            return CertClass.Rejected;
        if (clientAuth || !serverAuth)
            return CertClass.ClientEndEntity;
        return CertClass.Rejected;
    }

    public static byte[] PublicKeyDer(ReadOnlyMemory<byte> der) => SpkiExtractor.Extract(der);

    /// <summary>
    /// NotBefore and NotAfter come back as local-kind DateTime values. A value of Unspecified kind
    /// is taken as already UTC, and the result is converted to a zero offset.
    /// </summary>
    private static DateTimeOffset ToUtc(DateTime value)
    {
        var kind = value.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : value.Kind;
        return new DateTimeOffset(DateTime.SpecifyKind(value, kind)).ToUniversalTime();
    }

    /// <summary>
    /// Produces an English month abbreviation, a two-digit day, 24-hour time and a four-digit year
    /// followed by GMT, whatever the current culture is.
    /// </summary>
    private static string FormatAsn1Time(DateTimeOffset value)
        => value.ToUniversalTime().ToString("MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture) + " GMT";
}
