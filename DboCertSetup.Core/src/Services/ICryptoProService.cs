/*
 * Declares container listing that optionally takes certificate bytes, import of a personal
 * certificate into a named container, a licence check and CSP detail formatting.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Services;

public interface ICryptoProService
{
    IReadOnlyList<ContainerInfo> ListContainers(ReadOnlyMemory<byte>? cert = null);
    InstallResult ImportPersonal(ReadOnlyMemory<byte> der, string containerId);
    /// <summary>
    /// The nullable bool gives a third result besides valid and invalid.
    /// </summary>
    bool? LicenseIsValid();
    (string Base, string Detail) FormatCspDetail(string? version, bool? licenseOk);
}
