/*
 * Result of one certificate install: the target store and whether the certificate was already
 * present.
 */
namespace DboCertSetup.Core.Models;

public sealed class InstallResult
{
    public required bool AlreadyPresent { get; init; }

    public required string Store { get; init; }
}
