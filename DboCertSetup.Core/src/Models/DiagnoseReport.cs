namespace DboCertSetup.Core.Models;

/// <summary>
/// Read-only snapshot. The Gost* members mirror the fields of GostTlsSnapshot.
/// </summary>
public sealed class DiagnoseReport
{
    public required string Os { get; init; }

    public required string Arch { get; init; }

    public required bool CanChangeStores { get; init; }

    public required IReadOnlyList<ComponentStatus> Components { get; init; }

    /// <summary>Где в настройках Яндекс Браузера ГОСТ TLS включается вручную.</summary>
    public required string GostTlsPath { get; init; }

    /// <summary>Включён ли ГОСТ TLS v1.2 (<c>ssl.tlsgost</c>). Источник: файл <c>Local State</c> профиля.</summary>
    public bool? GostTlsEnabled { get; init; }

    /// <summary>Файл состояния Yandex найден.</summary>
    public bool GostLocalStateFound { get; init; }

    /// <summary>В <c>Local State</c> есть блок <c>ssl.tlsgost</c>.</summary>
    public bool GostHasTlsBlock { get; init; }

    /// <summary>
    /// Three-state: null means unknown, which is not the same as false.
    /// </summary>
    public bool? GostHasProvider { get; init; }

    public required bool YandexRunning { get; init; }
}
