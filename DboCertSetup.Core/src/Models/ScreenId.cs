namespace DboCertSetup.Core.Models;

/// <summary>
/// Values follow declaration order, so S8 is 7. Never derive a value from the name.
/// </summary>
public enum ScreenId
{
    Home,
    S1,
    S2,
    S3,
    S4,
    S5,
    S6,
    S8,
    M1,
    M2,
    M3,
    CbTracks = S1,
    SystemDiag = S2,
    CbRootCert = S3,
    CbRootInstalled = S4,
    PersonalCertNoFile = S5,
    PersonalCertOnToken = S6,
    CbPersonalFinish = S8,
    MincifryInfo = M1,
    MincifryInstall = M2,
    MincifryFinish = M3
}
