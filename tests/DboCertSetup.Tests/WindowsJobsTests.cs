/*
 * Exercises the Windows-side services through members inherited from Workstation. It covers the
 * system check with and without Yandex Browser, turning GOST TLS on in Local State, reading a
 * certificate file and saving the report. InstallBrowser writes the Local State text each case
 * needs, and the tests then read the file back directly.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DboCertSetup.Core.Services;
using DboCertSetup.Windows.Files;
using static DboCertSetup.Tests.PolicyTests;

namespace DboCertSetup.Tests;

public class WindowsJobsTests : Workstation
{
    private const string GostOn = "{\"ssl\":{\"tlsgost\":{\"enabled\":1}}}";

    [Theory]
    [InlineData(GostOn, true, "ok", "Подключение по ГОСТ включено.")]
    [InlineData("{\"ssl\":{\"tlsgost\":{\"enabled\":0}}}", true, "warn", "Подключение по ГОСТ выключено.")]
    [InlineData("{\"ssl\":{}}", true, "warn", "Состояние ГОСТ TLS не определено.")]
    [InlineData(GostOn, false, "error", "Яндекс Браузер не найден.")]
    public async Task System_check_reports_five_components_and_follows_local_state(string localState, bool installed, string state, string detail)
    {
        if (installed)
            InstallBrowser(localState);

        var report = await Diagnostics.DiagnoseAsync();

        // Five components always come in this order. With no CSP set up, csp is an error and the
        // stores may not be changed.
        Assert.Equal(["os", "csp", "containers", "yandex", "plugin"], report.Components.Select(c => c.Id));
        Assert.False(report.CanChangeStores);
        Assert.Equal("error", report.Components.Single(c => c.Id == "csp").State);
        var yandex = report.Components.Single(c => c.Id == "yandex");
        Assert.Equal(state, yandex.State);
        // When the browser is not installed, the component is an error whatever Local State says.
        Assert.Contains(detail, yandex.Detail);
        Assert.True(Log.HasContent);
    }

    [Fact]
    public void Gost_tls_is_turned_on_keeping_the_other_keys()
    {
        InstallBrowser("{\"browser\":{\"x\":\"y\"},\"ssl\":{\"tlsgost\":{\"enabled\":0,\"has_provider\":true}}}");

        var result = Yandex.Enable(confirmed: true);

        Assert.True(result.Enabled);
        Assert.False(result.AlreadyEnabled);
        var root = JsonNode.Parse(File.ReadAllText(LocalState))!;
        // The flag is written as the number 1, and has_provider and the unrelated key keep their
        // values; a second call reports AlreadyEnabled.
        Assert.Equal(1, (int)root["ssl"]!["tlsgost"]!["enabled"]!);
        Assert.True((bool)root["ssl"]!["tlsgost"]!["has_provider"]!);
        Assert.Equal("y", (string)root["browser"]!["x"]!);
        Assert.True(Yandex.Inspect().Enabled);
        Assert.True(Yandex.Enable(confirmed: true).AlreadyEnabled);
    }

    [Fact]
    public void Gost_tls_is_refused_without_permission_a_readable_file_or_with_the_browser_running()
    {
        Assert.Equal("NOT_CONFIRMED", Code(() => Yandex.Enable(confirmed: false)));
        // Permission is checked first, then the file. No browser is installed yet here, so Local
        // State is missing. A broken file then fails with the same code and is left unchanged.
        Assert.Equal("YANDEX_LOCAL_STATE", Code(() => Yandex.Enable(confirmed: true)));
        InstallBrowser("{\"ssl\":");
        Assert.Equal("YANDEX_LOCAL_STATE", Code(() => Yandex.Enable(confirmed: true)));
        Assert.Equal("{\"ssl\":", File.ReadAllText(LocalState));

        // A process named browser stands for the running Yandex Browser.
        var exe = Path.Combine(Dir, "browser");
        // The copied program runs for 30 seconds; finally kills it and waits, so it does not
        // outlive the test.
        File.Copy("/bin/sleep", exe);
        using var running = Process.Start(exe, "30");
        try
        {
            Assert.True(Yandex.IsBrowserRunning());
            Assert.Equal("YANDEX_RUNNING", Code(() => Yandex.Enable(confirmed: true)));
        }
        finally
        {
            running.Kill();
            running.WaitForExit();
        }
    }

    [Fact]
    public void Certificate_file_is_read_from_a_cer_only()
    {
        var files = new CertificateFileService();
        var der = TestCerts.ClientDer(ECDsa.Create());
        var cer = Path.Combine(Dir, "my cert.cer");
        File.WriteAllBytes(cer, der);
        File.WriteAllBytes(Path.Combine(Dir, "cert.pem"), der);
        File.WriteAllBytes(Path.Combine(Dir, "empty.cer"), []);

        Assert.Equal(der, files.Read(cer));
        Assert.Equal(der, files.Read("file:///" + Path.GetRelativePath(Environment.CurrentDirectory, cer).Replace(" ", "%20")));
        Assert.Equal("CERT_FORMAT", Code(() => files.Read(Path.Combine(Dir, "cert.pem"))));
        Assert.Equal("CERT_FORMAT", Code(() => files.Read(Path.Combine(Dir, "empty.cer"))));
        Assert.Equal("FILE_READ", Code(() => files.Read(Path.Combine(Dir, "missing.cer"))));
    }

    [Fact]
    public void Report_is_saved_as_txt_with_a_bom()
    {
        var reports = new ReportService();
        var body = SetupReportBuilder.Build(new SetupReportInput { LogPath = Log.Path });

        reports.Save(Path.Combine(Dir, "report.txt"), body);
        reports.Save(Path.Combine(Dir, "plain"), body);

        var bytes = File.ReadAllBytes(Path.Combine(Dir, "report.txt"));
        // The saved bytes are the UTF-8 BOM followed by the report text. A name without an
        // extension gets .txt, and any other extension is refused with REPORT_FORMAT.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        Assert.Equal(body, Encoding.UTF8.GetString(bytes[3..]));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Dir, "plain.txt")));
        Assert.Equal("REPORT_FORMAT", Code(() => reports.Save(Path.Combine(Dir, "report.pdf"), body)));
    }
}
