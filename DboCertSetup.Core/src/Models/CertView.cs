/*
 * Immutable summary of one certificate: its class, identity strings, validity bounds as text,
 * SHA-256 string and role flags. Every property is required, so an object initializer must set all
 * twelve.
 */
namespace DboCertSetup.Core.Models;

public sealed class CertView
{
    public required CertClass Class { get; init; }

    public required string Subject { get; init; }

    public required string Issuer { get; init; }

    public required string Serial { get; init; }

    public required string NotBefore { get; init; }

    public required string NotAfter { get; init; }

    public required string Sha256 { get; init; }

    public required bool Ca { get; init; }

    public required bool SelfSigned { get; init; }

    public required bool ServerAuth { get; init; }

    public required bool ClientAuth { get; init; }

    public required bool ValidNow { get; init; }
}
