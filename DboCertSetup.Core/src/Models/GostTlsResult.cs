/*
 * Outcome of enabling GOST TLS: the resulting state, whether it was already on, and a detail.
 */
namespace DboCertSetup.Core.Models;

public sealed class GostTlsResult
{
    public required bool Enabled { get; init; }

    public required bool AlreadyEnabled { get; init; }

    public required string Detail { get; init; }
}
