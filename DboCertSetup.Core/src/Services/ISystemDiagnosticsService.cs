/*
 * Declares one asynchronous diagnosis that can be cancelled and produces a DiagnoseReport.
 */
using DboCertSetup.Core.Models;

namespace DboCertSetup.Core.Services;

public interface ISystemDiagnosticsService
{
    Task<DiagnoseReport> DiagnoseAsync(CancellationToken ct = default);
}
