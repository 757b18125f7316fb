namespace DboCertSetup.Core.Models;

/// <summary>
/// Values follow declaration order, so CbPersonalFinish is 7. Never derive a value from the name.
/// </summary>
public enum ScreenId
{
    Home,
    CbTracks,
    SystemDiag,
    CbRootCert,
    CbRootInstalled,
    PersonalCertNoFile,
    PersonalCertOnToken,
    CbPersonalFinish,
    MincifryInfo,
    MincifryInstall,
    MincifryFinish
}
