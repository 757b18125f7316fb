/*
 * Gatekeeping checks applied to a parsed CertView before a certificate may be installed or
 * imported. Parsing and classification are delegated to CertificateParser. Each Assert method
 * returns normally when the view is acceptable and otherwise throws a coded AppException at the
 * first failing check, so the order of checks decides which code the user sees. In the root checks
 * the pin comparison comes first, so an unpinned file fails with a pin-mismatch code before its
 * structure is examined.
 */
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Policy;

public sealed class CertificatePolicy : ICertificatePolicy
{
    public CertView ParseAndClassify(ReadOnlyMemory<byte> der) => CertificateParser.ParseDer(der);

    /// <summary>
    /// All five checks must hold. The subject test is a case-sensitive substring match on
    /// ExpectedRootCn, so a subject with extra RDNs still passes.
    /// </summary>
    public void AssertInstallableBankRoot(CertView view)
    {
        if (view.Sha256 != CertificatePins.PinnedRootSha256)
            throw AppException.Coded("ROOT_PIN_MISMATCH", "Отпечаток не совпал с закреплённым в приложении. Файл не установлен.");
        if (!view.Ca)
            throw AppException.Coded("ROOT_NOT_CA", "В «Доверенные корневые центры сертификации» можно добавить только корневой сертификат.");
        if (!view.SelfSigned)
            throw AppException.Coded("ROOT_NOT_SELF_SIGNED", "Корневой сертификат должен быть самоподписанным.");
        if (!view.ValidNow)
            throw AppException.Coded("ROOT_EXPIRED", "Срок действия корневого сертификата недопустим.");
        if (!view.Subject.Contains(CertificatePins.ExpectedRootCn, StringComparison.Ordinal))
            throw AppException.Coded("ROOT_CN_MISMATCH", "Субъект корневого сертификата не совпал с политикой.");
    }

    public void AssertMincifryRoot(CertView view)
    {
        if (view.Sha256 != CertificatePins.MincifryRootSha256)
            throw AppException.Coded("MINCIFRY_PIN_MISMATCH",
                "Отпечаток корневого сертификата Минцифры не совпал с закреплённым в приложении.");
        if (!view.Ca || !view.SelfSigned)
            throw AppException.Coded("MINCIFRY_ROOT_TYPE",
                "Корневой сертификат Минцифры должен быть самоподписанным корневым сертификатом.");
        if (!view.Subject.Contains("Russian Trusted Root CA", StringComparison.Ordinal))
            throw AppException.Coded("MINCIFRY_CN_MISMATCH",
                "Субъект корневого сертификата Минцифры не совпал с политикой.");
        if (!view.ValidNow)
            throw AppException.Coded("MINCIFRY_EXPIRED", "Срок действия корневого сертификата Минцифры недопустим.");
    }

    /// <summary>
    /// expectedSha256 lets one method serve either pinned issuing certificate, such as
    /// MincifrySubSha256 or MincifrySub2024Sha256. The view must be a CA that is not self-signed,
    /// and its issuer text must name the root.
    /// </summary>
    public void AssertMincifrySub(CertView view, string expectedSha256)
    {
        if (view.Sha256 != expectedSha256)
            throw AppException.Coded("MINCIFRY_PIN_MISMATCH",
                "Отпечаток выпускающего сертификата Минцифры не совпал с закреплённым в приложении.");
        if (!view.Ca || view.SelfSigned)
            throw AppException.Coded("MINCIFRY_SUB_TYPE",
                "Выпускающий сертификат Минцифры должен быть промежуточным, а не корневым.");
        if (!view.Subject.Contains("Russian Trusted Sub CA", StringComparison.Ordinal)
            || !view.Issuer.Contains("Russian Trusted Root CA", StringComparison.Ordinal))
            throw AppException.Coded("MINCIFRY_CN_MISMATCH",
                "Субъект или издатель выпускающего сертификата Минцифры не совпал с политикой.");
        if (!view.ValidNow)
            throw AppException.Coded("MINCIFRY_EXPIRED",
                "Срок действия выпускающего сертификата Минцифры недопустим.");
    }

    public void AssertImportablePersonal(CertView view)
    {
        // Checking Class as well as the pin catches any server-only certificate, including expired
        // ones, because Classify assigns ServerEndEntity before it looks at validity.
        if (view.Sha256 == CertificatePins.ForbiddenServerSha256 || view.Class == CertClass.ServerEndEntity)
            throw AppException.Coded("PERSONAL_IS_SERVER",
                "Это серверный сертификат dbo.bank.example. Его нельзя импортировать как личный и нельзя класть в Root.");
        // Testing for TrustedRootCandidate rejects any pinned root or Mincifry fingerprint even
        // when its CA and self-signed flags are both false.
        if (view.Ca || view.SelfSigned || view.Class == CertClass.TrustedRootCandidate)
            throw AppException.Coded("PERSONAL_IS_CA", "Корневой или самоподписанный сертификат не принимается как личный ГОСТ-TLS.");
        if (!view.ValidNow)
            throw AppException.Coded("PERSONAL_EXPIRED", "Срок действия личного сертификата недопустим.");
        // A certificate with no EKU passes this check; only serverAuth without clientAuth is
        // refused.
        if (view.ServerAuth && !view.ClientAuth)
            throw AppException.Coded("PERSONAL_EKU", "У файла назначение serverAuth без clientAuth. Импорт отклонён.");
        // The issuer must contain ExpectedRootCn, the same text the bank root's subject is checked
        // for.
        if (!view.Issuer.Contains(CertificatePins.ExpectedRootCn, StringComparison.Ordinal))
            throw AppException.Coded(
                "PERSONAL_ISSUER",
                "Издатель личного сертификата не TLS CA DR JSC Minenia. Правило — рабочее допущение, см. README_for_develop.md Q2.");
    }
}
