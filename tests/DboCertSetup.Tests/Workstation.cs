/*
 * Builds a throwaway test workstation. A temporary directory gets data and winapi subfolders,
 * environment variables point the services at them, and then the same service graph the app uses
 * is constructed. Every change to process state or the disk outside the temp directory registers
 * an undo object, and Dispose runs these in reverse. Helpers lay out the files the services read:
 * CSP containers and licence, token certificates, certificate stores and a browser install.
 */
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
    /// <summary>
    /// Undo actions in the order setup created them: the temp-dir cleanup first, then the
    /// environment variables, then any program folders added later.
    /// </summary>
    private readonly List<IDisposable> _undo = [];

    protected Workstation()
    {
        Dir = ProcessState.TempDir(out var cleanup);
        _undo.Add(cleanup);
        Data = Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName;
        // Both variables are set before any service below is constructed.
        _undo.Add(ProcessState.SetEnv("XDG_DATA_HOME", Data));
        Winapi = Directory.CreateDirectory(Path.Combine(Dir, "winapi")).FullName;
        _undo.Add(ProcessState.SetEnv("DBO_WINAPI_ROOT", Winapi));
        // The log sits inside Data, so it is removed along with the temporary profile.
        Log = new SessionLog(Path.Combine(Data, "DboCertSetup", "logs", "session.log"));
        // A single policy instance is shared by CryptoProService and all three workflows.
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
    /// <summary>The state of the crypt32/advapi32 stand-in (stubs/winapi).</summary>
    protected string Winapi { get; }
    protected SessionLog Log { get; }
    protected CertificateStoreService Store { get; }
    protected CryptoProService CryptoPro { get; }
    protected YandexGostService Yandex { get; }
    protected ISystemDiagnosticsService Diagnostics { get; }
    protected CertificateWorkflow Bank { get; }
    protected MincifryWorkflow Mincifry { get; }
    protected PersonalWorkflow Personal { get; }

    protected string LocalState => Path.Combine(Data, "Yandex", "YandexBrowser", "User Data", "Local State");

    /// <summary>
    /// CryptoPro CSP with or without its licence, and the CAdES plug-in: the program folders the
    /// system check looks for are relative names on Linux, made in the working directory.
    /// </summary>
    protected void InstallCsp(bool licence)
    {
        Directory.CreateDirectory(Path.Combine(Winapi, "csp", "containers"));
        if (licence)
            File.WriteAllText(Path.Combine(Winapi, "csp", "license"), "4040A-00000-00000-00000-00000");
        // Directory.Delete in Folder is not recursive, so these folders must stay empty for
        // cleanup to succeed.
        foreach (var folder in new[] { @"C:\Program Files\Crypto Pro\CSP", @"C:\Program Files (x86)\Crypto Pro\CAdES Browser Plug-in" })
        {
            Directory.CreateDirectory(folder);
            _undo.Add(new Folder(folder));
        }
    }

    /// <summary>A token's key container holding the certificate of its key (1 exchange, 2 signature).</summary>
    protected void Token(string container, int keySpec, byte[] der)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Winapi, "csp", "containers", container));
        // The file name is the key spec, so keySpec 2 writes "2.cer" into the container folder.
        File.WriteAllBytes(Path.Combine(dir.FullName, keySpec + ".cer"), der);
    }

    protected string StoreDir(string location, string store) => Path.Combine(Winapi, "stores", location, store);

    /// <summary>
    /// Files are sorted by name so tests get a stable order. A store folder that was never created
    /// yields an empty array.
    /// </summary>
    protected byte[][] StoreContent(string location, string store)
        => Directory.Exists(StoreDir(location, store))
            ? Directory.GetFiles(StoreDir(location, store), "*.cer").Order().Select(File.ReadAllBytes).ToArray()
            : [];

    protected void InstallBrowser(string? localState)
    {
        var app = Directory.CreateDirectory(Path.Combine(Data, "Yandex", "YandexBrowser", "Application"));
        // An empty file, because the browser only has to be present.
        File.WriteAllText(Path.Combine(app.FullName, "browser.exe"), "");
        // Passing null installs the browser without a Local State file.
        if (localState is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalState)!);
            File.WriteAllText(LocalState, localState);
        }
    }

    private sealed class Folder(string path) : IDisposable
    {
        public void Dispose() => Directory.Delete(path);
    }

    public void Dispose()
    {
        // Reverse order restores the environment variables before the temporary directory's
        // cleanup, which was registered first and so runs last.
        for (var i = _undo.Count - 1; i >= 0; i--)
            _undo[i].Dispose();
    }
}
