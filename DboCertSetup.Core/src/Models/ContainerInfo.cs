/*
 * One key container: its id, its label, and whether it matches a public key.
 */
namespace DboCertSetup.Core.Models;

public sealed class ContainerInfo
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    public required bool MatchesPublicKey { get; init; }
}
