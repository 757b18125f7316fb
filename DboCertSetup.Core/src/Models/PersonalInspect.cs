/*
 * Pairs a parsed personal certificate with the key containers listed for it.
 */
namespace DboCertSetup.Core.Models;

public sealed class PersonalInspect
{
    public required CertView Cert { get; init; }

    public required IReadOnlyList<ContainerInfo> Containers { get; init; }
}
