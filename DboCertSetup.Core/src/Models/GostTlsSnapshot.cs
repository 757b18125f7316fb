namespace DboCertSetup.Core.Models;

/// <summary>
/// Состояние ГОСТ TLS из файла Local State Яндекс Браузера (источник истины).
/// </summary>
public sealed class GostTlsSnapshot
{
    /// <summary>
    /// Null means unknown. Do not treat it as off.
    /// </summary>
    public bool? Enabled { get; init; }

    public bool LocalStateFound { get; init; }

    public bool HasSslTlsGost { get; init; }

    public bool? HasProvider { get; init; }
}
