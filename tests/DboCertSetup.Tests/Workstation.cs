using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.CryptoApi;
using DboCertSetup.Windows.CryptoPro;
using DboCertSetup.Windows.Diagnostics;
using DboCertSetup.Windows.Yandex;

namespace DboCertSetup.Tests;

/// <summary>
/// A fresh user profile (XDG_DATA_HOME, where LocalApplicationData points on Linux) with the
/// services joined as the App joins them.
/// </summary>
[Collection(ProcessState.Name)]
public abstract class Workstation : IDisposable
{
    private readonly List<IDisposable> _undo = [];

    protected Workstation()
    {
        Dir = ProcessState.TempDir(out var cleanup);
        _undo.Add(cleanup);
        Data = Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName;
        _undo.Add(ProcessState.SetEnv("XDG_DATA_HOME", Data));
        Log = new SessionLog(Path.Combine(Data, "DboCertSetup", "logs", "session.log"));
        var policy = new CertificatePolicy();
        Store = new CertificateStoreService(Log);
        CryptoPro = new CryptoProService(Store, policy, Log);
        Yandex = new YandexGostService(Log);
        Diagnostics = new SystemDiagnosticsService(CryptoPro, Yandex, Log);
        Bank = new CertificateWorkflow(policy, Store, Diagnostics, Log);
        Mincifry = new MincifryWorkflow(policy, Store, Log);
        Personal = new PersonalWorkflow(policy, CryptoPro, Diagnostics, Log);
    }

    protected string Dir { get; }
    protected string Data { get; }
    protected SessionLog Log { get; }
    protected CertificateStoreService Store { get; }
    protected CryptoProService CryptoPro { get; }
    protected YandexGostService Yandex { get; }
    protected ISystemDiagnosticsService Diagnostics { get; }
    protected CertificateWorkflow Bank { get; }
    protected MincifryWorkflow Mincifry { get; }
    protected PersonalWorkflow Personal { get; }

    protected string LocalState => Path.Combine(Data, "Yandex", "YandexBrowser", "User Data", "Local State");

    protected void Later(IDisposable undo) => _undo.Add(undo);

    protected void InstallBrowser(string? localState)
    {
        var app = Directory.CreateDirectory(Path.Combine(Data, "Yandex", "YandexBrowser", "Application"));
        File.WriteAllText(Path.Combine(app.FullName, "browser.exe"), "");
        if (localState is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalState)!);
            File.WriteAllText(LocalState, localState);
        }
    }

    public void Dispose()
    {
        for (var i = _undo.Count - 1; i >= 0; i--)
            _undo[i].Dispose();
    }
}
