/*
 * Builds every service by hand at startup and shows the main window with the wizard view model as
 * its data context. One session log, named by the start time, is created first and passed to every
 * service. The same CertificatePolicy and CertificateStoreService instances are shared by the
 * CryptoPro service and the workflows. Diagnostics wraps the CryptoPro and Yandex services, so the
 * workflows and the view model all see one set of objects.
 */
using System.Windows;
using DboCertSetup.App.ViewModels;
using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.CryptoApi;
using DboCertSetup.Windows.CryptoPro;
using DboCertSetup.Windows.Diagnostics;
using DboCertSetup.Windows.Files;
using DboCertSetup.Windows.Yandex;

namespace DboCertSetup.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // One log file per start, under %LOCALAPPDATA%\DboCertSetup\logs.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DboCertSetup",
            "logs",
            $"session-{DateTime.Now:yyyy-MM-dd-HHmmss}.log");
        var log = new SessionLog(logPath);

        var policy = new CertificatePolicy();
        var store = new CertificateStoreService(log);
        var cryptoPro = new CryptoProService(store, policy, log);
        var yandex = new YandexGostService(log);
        var diagnostics = new SystemDiagnosticsService(cryptoPro, yandex, log);

        var vm = new WizardViewModel(
            new CertificateWorkflow(policy, store, diagnostics, log),
            new MincifryWorkflow(policy, store, log),
            new PersonalWorkflow(policy, cryptoPro, diagnostics, log),
            diagnostics,
            yandex,
            new CertificateFileService(),
            new ReportService(),
            log);

        // DataContext is set before Show, because the window's message hook and event handlers
        // cast it to WizardViewModel as soon as they run.
        new MainWindow { DataContext = vm }.Show();
    }
}
