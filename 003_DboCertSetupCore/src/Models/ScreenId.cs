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
    M3
}
