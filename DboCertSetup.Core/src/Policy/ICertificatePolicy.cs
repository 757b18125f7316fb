/*
 * Contract for turning DER bytes into a CertView and for checking a view against each install
 * role. The Assert methods return nothing, so they can report a failed check only by throwing.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Policy;

/// <summary>Правила разбора сертификата и его роли.</summary>
public interface ICertificatePolicy
{
    CertView ParseAndClassify(ReadOnlyMemory<byte> der);

    void AssertInstallableBankRoot(CertView cert);

    void AssertMincifryRoot(CertView cert);

    void AssertMincifrySub(CertView cert, string expectedSha256);

    void AssertImportablePersonal(CertView cert);
}
