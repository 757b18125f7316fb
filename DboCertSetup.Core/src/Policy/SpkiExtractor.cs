/*
 * Pulls the encoded SubjectPublicKeyInfo out of a DER certificate by walking the TBSCertificate
 * fields in their fixed order, and compares two certificates by that value. Parser failures are
 * rethrown as a coded CERT_PARSE AppException.
 */
using System.Formats.Asn1;
using DboCertSetup.Core.Errors;

namespace DboCertSetup.Core.Policy;

public static class SpkiExtractor
{
    public static byte[] Extract(ReadOnlyMemory<byte> certificateDer)
    {
        try
        {
            var cert = new AsnReader(certificateDer, AsnEncodingRules.DER);
            // tbs reads the fields of TBSCertificate.
            var tbs = cert.ReadSequence().ReadSequence();
            // The version field is an explicit [0] tag that version 1 certificates omit, so it is
            // skipped only when present.
            if (tbs.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                tbs.ReadEncodedValue();
            // These five reads skip serialNumber, the signature algorithm, issuer, validity and
            // subject, which leaves SubjectPublicKeyInfo as the next element.
            tbs.ReadEncodedValue();
            tbs.ReadEncodedValue();
            tbs.ReadEncodedValue();
            tbs.ReadEncodedValue();
            tbs.ReadEncodedValue();
            // The value is returned with its tag and length, that is, the whole encoded SEQUENCE.
            var spki = tbs.ReadEncodedValue();
            return spki.ToArray();
        }
        catch (Exception ex) when (ex is not AppException)
        {
            throw AppException.Coded("CERT_PARSE", "Не удалось извлечь SubjectPublicKeyInfo.", ex.Message);
        }
    }

    /// <summary>
    /// Two certificates count as equal here when their public key info bytes are identical,
    /// whatever else differs; if either input fails to parse, the method throws.
    /// </summary>
    public static bool Equals(ReadOnlyMemory<byte> leftDer, ReadOnlyMemory<byte> rightDer)
        => Extract(leftDer).AsSpan().SequenceEqual(Extract(rightDer));
}
