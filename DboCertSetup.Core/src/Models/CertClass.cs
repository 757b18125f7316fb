/*
 * The four roles a parsed certificate can be sorted into, including rejection.
 */
namespace DboCertSetup.Core.Models;

public enum CertClass
{
    TrustedRootCandidate,
    ServerEndEntity,
    ClientEndEntity,
    Rejected
}
