/*
 * Declares certificate store operations keyed by a SHA-256 string: checking whether a store
 * contains a certificate, finding its trust location, verifying by kind, and installing DER bytes,
 * with each install returning an InstallResult.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Services;

public interface ICertificateStoreService
{
    bool Contains(string store, string sha256);
    string? FindTrustLocation(string store, string sha256);
    bool Verify(string kind, string sha256);
    InstallResult InstallRoot(ReadOnlyMemory<byte> der, CertView cert);
    InstallResult InstallCa(ReadOnlyMemory<byte> der, CertView cert);
    InstallResult InstallEncoded(string store, ReadOnlyMemory<byte> der, string sha256);
}
