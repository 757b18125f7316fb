/*
 * Checks CertificatePolicy and its helpers without any Windows store. The tests cover the order in
 * which Classify picks a class, the order in which each Assert method reports its codes, the
 * embedded certificates against their own asserts, PEM and DER input, and key comparison. Most
 * cases build a CertView through View and change only the properties that must fail, so each code
 * is reached only after the earlier checks pass.
 */
using System.Security.Cryptography;
using System.Text;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;

namespace DboCertSetup.Tests;

public class PolicyTests
{
    /// <summary>
    /// A hash that matches none of the pins, used wherever a case must not be decided by a pin.
    /// </summary>
    private const string Other = "00";
    private readonly CertificatePolicy _policy = new();

    /// <summary>
    /// Columns are ca, selfSigned, serverAuth, clientAuth, validNow and hash. Once pins and
    /// serverAuth-only are ruled out, a CA, a self-signed certificate or one not valid now is
    /// rejected. For example, (false, true, false, true, true) is rejected for being self-signed
    /// alone, while serverAuth together with clientAuth still ends as a client certificate.
    /// </summary>
    [Theory]
    // A pin wins over everything, even an expired CA.
    [InlineData(true, true, false, false, false, CertificatePins.PinnedRootSha256, CertClass.TrustedRootCandidate)]
    [InlineData(false, false, true, true, false, CertificatePins.MincifrySubSha256, CertClass.TrustedRootCandidate)]
    // The forbidden server pin and serverAuth-only come before the CA and validity checks.
    [InlineData(false, false, false, true, true, CertificatePins.ForbiddenServerSha256, CertClass.ServerEndEntity)]
    [InlineData(false, true, true, false, false, Other, CertClass.ServerEndEntity)]
    [InlineData(true, false, false, true, true, Other, CertClass.Rejected)]
    [InlineData(false, true, false, true, true, Other, CertClass.Rejected)]
    [InlineData(false, false, false, true, false, Other, CertClass.Rejected)]
    [InlineData(false, false, true, true, true, Other, CertClass.ClientEndEntity)]
    // No EKU at all ends as a client certificate.
    [InlineData(false, false, false, false, true, Other, CertClass.ClientEndEntity)]
    public void Classify_follows_its_order(bool ca, bool selfSigned, bool serverAuth, bool clientAuth, bool validNow, string sha, CertClass expected)
        => Assert.Equal(expected, CertificateParser.Classify(ca, selfSigned, serverAuth, clientAuth, validNow, sha));

    [Fact]
    public void Embedded_files_pass_their_own_asserts()
    {
        // Each sub CA assert takes its expected pin as an argument, so one method checks both
        // national sub CAs.
        _policy.AssertInstallableBankRoot(_policy.ParseAndClassify(EmbeddedCertificates.BankRootDer()));
        _policy.AssertMincifryRoot(_policy.ParseAndClassify(EmbeddedCertificates.MincifryRootDer()));
        _policy.AssertMincifrySub(_policy.ParseAndClassify(EmbeddedCertificates.MincifrySubDer()), CertificatePins.MincifrySubSha256);
        _policy.AssertMincifrySub(_policy.ParseAndClassify(EmbeddedCertificates.MincifrySub2024Der()), CertificatePins.MincifrySub2024Sha256);

        var server = _policy.ParseAndClassify(EmbeddedCertificates.ForbiddenServerDer());
        Assert.Equal(CertClass.ServerEndEntity, server.Class);
        // The forbidden server certificate parses and classifies normally; only the personal
        // import check refuses it.
        Assert.Equal("PERSONAL_IS_SERVER", Code(() => _policy.AssertImportablePersonal(server)));
    }

    [Fact]
    public void Bank_root_codes_come_in_order()
    {
        const string pin = CertificatePins.PinnedRootSha256;
        // Bank root order: pin, CA, self-signed, validity, then subject name. The expired case
        // with a wrong name still reports ROOT_EXPIRED.
        Assert.Equal("ROOT_PIN_MISMATCH", Code(() => _policy.AssertInstallableBankRoot(View(Other, ca: false, selfSigned: false, valid: false))));
        Assert.Equal("ROOT_NOT_CA", Code(() => _policy.AssertInstallableBankRoot(View(pin, ca: false, selfSigned: false, valid: false))));
        Assert.Equal("ROOT_NOT_SELF_SIGNED", Code(() => _policy.AssertInstallableBankRoot(View(pin, selfSigned: false, valid: false))));
        Assert.Equal("ROOT_EXPIRED", Code(() => _policy.AssertInstallableBankRoot(View(pin, valid: false, subject: "CN=X"))));
        Assert.Equal("ROOT_CN_MISMATCH", Code(() => _policy.AssertInstallableBankRoot(View(pin, subject: "CN=X"))));
    }

    [Fact]
    public void Mincifry_codes_come_in_order()
    {
        const string root = CertificatePins.MincifryRootSha256, sub = CertificatePins.MincifrySubSha256;
        Assert.Equal("MINCIFRY_PIN_MISMATCH", Code(() => _policy.AssertMincifryRoot(View(sub))));
        // For the national root, the name is checked before expiry, the reverse of the bank root
        // order.
        Assert.Equal("MINCIFRY_ROOT_TYPE", Code(() => _policy.AssertMincifryRoot(View(root, selfSigned: false, valid: false))));
        Assert.Equal("MINCIFRY_CN_MISMATCH", Code(() => _policy.AssertMincifryRoot(View(root, valid: false, subject: "CN=X"))));
        Assert.Equal("MINCIFRY_EXPIRED", Code(() => _policy.AssertMincifryRoot(View(root, valid: false, subject: "CN=Russian Trusted Root CA"))));

        Assert.Equal("MINCIFRY_PIN_MISMATCH", Code(() => _policy.AssertMincifrySub(View(root), sub)));
        // A sub CA left self-signed by View's defaults fails the type check; the name check then
        // covers the issuer as well as the subject.
        Assert.Equal("MINCIFRY_SUB_TYPE", Code(() => _policy.AssertMincifrySub(View(sub), sub)));
        Assert.Equal("MINCIFRY_CN_MISMATCH", Code(() => _policy.AssertMincifrySub(View(sub, selfSigned: false, subject: "CN=Russian Trusted Sub CA", issuer: "CN=X"), sub)));
        Assert.Equal("MINCIFRY_EXPIRED", Code(() => _policy.AssertMincifrySub(
            View(sub, selfSigned: false, valid: false, subject: "CN=Russian Trusted Sub CA", issuer: "CN=Russian Trusted Root CA"), sub)));
    }

    [Fact]
    public void Personal_codes_come_in_order()
    {
        // The forbidden pin is refused even for a view classified as a client, before the CA and
        // expiry checks.
        Assert.Equal("PERSONAL_IS_SERVER", Code(() => _policy.AssertImportablePersonal(View(CertificatePins.ForbiddenServerSha256, valid: false))));
        Assert.Equal("PERSONAL_IS_SERVER", Code(() => _policy.AssertImportablePersonal(View(Other, cls: CertClass.ServerEndEntity))));
        // With a CA flag of false, the self-signed default alone gives PERSONAL_IS_CA. After that
        // come expiry, then a serverAuth EKU, then an issuer other than the bank CA.
        Assert.Equal("PERSONAL_IS_CA", Code(() => _policy.AssertImportablePersonal(View(Other, ca: false, valid: false))));
        Assert.Equal("PERSONAL_EXPIRED", Code(() => _policy.AssertImportablePersonal(View(Other, ca: false, selfSigned: false, valid: false, serverAuth: true))));
        Assert.Equal("PERSONAL_EKU", Code(() => _policy.AssertImportablePersonal(View(Other, ca: false, selfSigned: false, serverAuth: true, issuer: "CN=X"))));
        Assert.Equal("PERSONAL_ISSUER", Code(() => _policy.AssertImportablePersonal(View(Other, ca: false, selfSigned: false, issuer: "CN=X"))));
        // A certificate without EKU from the bank's CA is accepted.
        _policy.AssertImportablePersonal(View(Other, ca: false, selfSigned: false, issuer: TestCerts.BankCa));
    }

    [Fact]
    public void PemConverter_takes_pem_and_der_and_refuses_the_rest()
    {
        var der = TestCerts.ClientDer(ECDsa.Create());
        var pem = "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";

        Assert.Equal(der, PemConverter.ToDer(Encoding.ASCII.GetBytes(pem)));
        Assert.Equal(der, PemConverter.ToDer(der));
        Assert.Equal("CERT_FORMAT", Code(() => PemConverter.ToDer(Encoding.ASCII.GetBytes("hello"))));
        // A PEM block whose body is not valid Base64 fails with the same code as text that is
        // neither PEM nor DER.
        Assert.Equal("CERT_FORMAT", Code(() => PemConverter.ToDer(Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\nMII_-\n-----END CERTIFICATE-----"))));
    }

    [Fact]
    public void Spki_equal_for_two_certificates_of_one_key()
    {
        var key = ECDsa.Create();
        var a = TestCerts.ClientDer(key, "CN=A");
        Assert.True(SpkiExtractor.Equals(a, TestCerts.ClientDer(key, "CN=B")));
        Assert.False(SpkiExtractor.Equals(a, TestCerts.ClientDer(ECDsa.Create(), "CN=A")));
        // A two-byte input fails with CERT_PARSE.
        Assert.Equal("CERT_PARSE", Code(() => SpkiExtractor.Extract(new byte[] { 0x30, 0x01 })));
    }

    /// <summary>
    /// Shared with other test classes through using static; the test fails unless the action throws
    /// an AppException, whose code is returned.
    /// </summary>
    internal static string Code(Action action) => Assert.Throws<AppException>(action).Code;

    /// <summary>
    /// Defaults describe a valid self-signed CA with the expected root name as subject and issuer,
    /// no serverAuth, and class ClientEndEntity. Dates stay empty because the expiry codes follow
    /// ValidNow alone.
    /// </summary>
    private static CertView View(string sha, bool ca = true, bool selfSigned = true, bool valid = true, bool serverAuth = false,
        string subject = "CN=" + CertificatePins.ExpectedRootCn, string issuer = "CN=" + CertificatePins.ExpectedRootCn,
        CertClass cls = CertClass.ClientEndEntity) => new()
    {
        Class = cls,
        Subject = subject,
        Issuer = issuer,
        Serial = "01",
        NotBefore = "",
        NotAfter = "",
        Sha256 = sha,
        Ca = ca,
        SelfSigned = selfSigned,
        ServerAuth = serverAuth,
        ClientAuth = false,
        ValidNow = valid,
    };
}
