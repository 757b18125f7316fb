/*
 * Declares reading and inspecting the GOST TLS state, checking whether the browser is running, and
 * enabling it given a confirmation flag.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Services;

public interface IYandexGostService
{
    bool? ReadEnabled();
    GostTlsSnapshot Inspect();
    bool IsBrowserRunning();
    GostTlsResult Enable(bool confirmed);
}
