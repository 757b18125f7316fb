using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Policy;

/// <summary>Правила параметра/роли из плана §3.2 и §10.3.</summary>
public interface ICertificatePolicy
{
    /// <summary>
    /// Takes raw DER bytes. The Assert methods return nothing, so a mismatch can only be signalled
    /// by an exception.
    /// </summary>
    CertView ParseAndClassify(ReadOnlyMemory<byte> der);

    void AssertInstallableBankRoot(CertView cert);

    void AssertMincifryRoot(CertView cert);

    void AssertMincifrySub(CertView cert, string expectedSha256);

    void AssertImportablePersonal(CertView cert);
}
