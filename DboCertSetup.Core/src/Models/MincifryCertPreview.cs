/*
 * Preview row for one certificate. It holds an id and title, the target store with its display
 * label, the parsed CertView, and whether the certificate is already installed. PresentIn is
 * optional and may be null.
 */
namespace DboCertSetup.Core.Models;

/// <summary>Один сертификат НУЦ для preview.</summary>
public sealed class MincifryCertPreview
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Store { get; init; }

    public required string StoreLabel { get; init; }

    public required CertView Cert { get; init; }

    public required bool AlreadyInstalled { get; init; }

    public string? PresentIn { get; init; }
}
