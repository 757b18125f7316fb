/*
 * A parsed root certificate, its target store, and whether it is already installed.
 */
namespace DboCertSetup.Core.Models;

public sealed class RootPreview
{
    public required CertView Cert { get; init; }

    public required bool AlreadyInstalled { get; init; }

    public required string Store { get; init; }
}
