/*
 * Covers rule helpers that need no Windows calls. These read, probe and set the Yandex flag in
 * Local State JSON, deduplicate and mask CryptoPro container ids, sanitize log text, lay out the
 * setup report, and write and export the session log.
 */
using System.Text.Json.Nodes;
using DboCertSetup.Core.Models;
using DboCertSetup.Core.Policy;
using DboCertSetup.Core.Services;

namespace DboCertSetup.Tests;

public class RulesTests
{
    /// <summary>
    /// Only 1 and true count as on, while 0, 2 and false count as off. The same digits inside a
    /// string are accepted, and any other number, a decimal, or a string such as "TRUE" leaves the
    /// state unknown.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    [InlineData("2", false)]
    [InlineData("7", null)]
    [InlineData("1.5", null)]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("\"1\"", true)]
    [InlineData("\"2\"", false)]
    [InlineData("\"TRUE\"", null)]
    public void Gost_flag_forms(string value, bool? expected)
        => Assert.Equal(expected, YandexGostParser.ParseEnabled("{\"ssl\":{\"tlsgost\":{\"enabled\":" + value + "}}}"));

    [Fact]
    public void Gost_probe_prefers_ssl_tlsgost_and_survives_bad_json()
    {
        // ssl.tlsgost decides over a top-level tlsgost, so enabled 0 wins here. The top-level form
        // is still read when there is no ssl object.
        var probe = YandexGostParser.Probe("{\"tlsgost\":{\"enabled\":1},\"ssl\":{\"tlsgost\":{\"enabled\":0,\"has_provider\":true}}}");
        Assert.False(probe.Enabled);
        Assert.True(probe.HasTlsGost);
        Assert.True(probe.HasProvider);
        Assert.True(YandexGostParser.ParseEnabled("{\"tlsgost\":{\"enabled\":1}}"));
        Assert.Null(YandexGostParser.ParseEnabled("{\"ssl\":{}}"));

        // Truncated JSON makes Probe report failure and keep the error text instead of throwing.
        var bad = YandexGostParser.Probe("{\"ssl\":");
        Assert.False(bad.JsonOk);
        Assert.Null(bad.Enabled);
        Assert.NotNull(bad.Error);
    }

    [Fact]
    public void SetEnabledFlag_keeps_the_other_keys()
    {
        var root = JsonNode.Parse("{\"a\":5,\"ssl\":{\"x\":1,\"tlsgost\":{\"enabled\":0,\"has_provider\":true}}}")!;
        // Only the enabled value changes, to 1, and key order is kept. Even when ssl holds a
        // number, the flag afterwards reads as on.
        YandexGostParser.SetEnabledFlag(root);
        Assert.Equal("{\"a\":5,\"ssl\":{\"x\":1,\"tlsgost\":{\"enabled\":1,\"has_provider\":true}}}", root.ToJsonString());

        var empty = JsonNode.Parse("{\"ssl\":5}")!;
        YandexGostParser.SetEnabledFlag(empty);
        Assert.True(YandexGostParser.ParseEnabled(empty.ToJsonString()));
    }

    [Fact]
    public void ContainerDedup_rules()
    {
        // The name is the third |-separated part; an id with fewer parts comes back unchanged.
        Assert.Equal("key01", ContainerDedup.ContainerNameFromId("S|CSP|key01|0"));
        Assert.Equal("S|CSP", ContainerDedup.ContainerNameFromId("S|CSP"));

        var list = ContainerDedup.UniqueByContainerName(
        [
            Info("80|P1|b|0", "b", false),
            Info("80|P1|a|0", "a", false),
            Info("81|P2|b|1", "b2", true),
            Info("81|P2|a|1", "a2", false),
        ]);
        // One entry survives per name, in first-seen order. A matching entry replaces an earlier
        // non-matching one, so b is taken over by b2, while a keeps its place.
        Assert.Equal(["b2", "a"], list.Select(c => c.Label));

        // Masking keeps the last four characters, or the whole name when it is shorter, and an
        // empty name keeps only the prefix. In ids the provider becomes CSP, and a missing fourth
        // part becomes 0.
        Assert.Equal("Контейнер КриптоПро ···ef12", ContainerDedup.MaskContainer("abcdef12"));
        Assert.Equal("Контейнер КриптоПро ···ab", ContainerDedup.MaskContainer("ab"));
        Assert.Equal("Контейнер КриптоПро", ContainerDedup.MaskContainer(""));
        Assert.Equal("S|CSP|···ef12|1", ContainerDedup.MaskContainerId("S|Crypto-Pro|abcdef12|1"));
        Assert.Equal("S|CSP|···ab|0", ContainerDedup.MaskContainerId("S|P|ab"));
    }

    [Fact]
    public void LogSanitizer_masks_pem_and_user_names_and_cuts_long_lines()
    {
        // Each BEGIN marker keeps only its first word. A 4001-character line becomes 4000
        // characters plus an ellipsis, so its length stays 4001.
        Assert.Equal("BEGIN *** x BEGIN ***", LogSanitizer.Sanitize("BEGIN CERTIFICATE x BEGIN PRIVATE KEY"));
        Assert.Equal(@"C:\Users\*\a.txt и /Users/*/b и C:\Users\*", LogSanitizer.Sanitize(@"C:\Users\ivanov\a.txt и /Users/petrov/b и C:\Users\sidorov"));
        var cut = LogSanitizer.Sanitize(new string('x', 4001));
        Assert.Equal(4001, cut.Length);
        Assert.EndsWith("…", cut);
    }

    [Fact]
    public void Report_states_what_is_missing_and_collapses_empty_lines()
    {
        var at = new DateTime(2026, 12, 15, 9, 5, 7);
        // With only the time set, each section says its data is missing and the link line is
        // omitted. The file name carries the time down to the second.
        var text = SetupReportBuilder.Build(new SetupReportInput { At = at });
        Assert.Contains("ОС: не определена\n", text);
        Assert.Contains("Диагностика\n  сведения недоступны\n", text);
        Assert.Contains("  Корневой УЦ: сведения недоступны\n", text);
        Assert.Contains("  Статус: импорт не выполнен\n", text);
        Assert.DoesNotContain("Связь:", text);
        Assert.Contains("  файл журнала недоступен\n", text);
        Assert.DoesNotContain("\n\n\n", text);
        Assert.DoesNotContain("\r", text);
        Assert.EndsWith("\n", text);
        Assert.Equal("dbo_install_2026-12-15_09-05-07.txt", SetupReportBuilder.FileName(at));
    }

    [Fact]
    public void Report_names_the_matching_container_and_each_component()
    {
        var cert = new CertificatePolicy().ParseAndClassify(EmbeddedCertificates.BankRootDer());
        // A component line puts its state after the title and the detail indented below. The
        // matching container is named under the CSP label, and the others are marked as holding
        // another key.
        var text = SetupReportBuilder.Build(new SetupReportInput
        {
            Diagnose = new DiagnoseReport
            {
                Os = "Windows 11", Arch = "x86_64", CanChangeStores = true, GostTlsPath = "", YandexRunning = false,
                Components = [new ComponentStatus { Id = "csp", Title = "КриптоПро CSP", State = "ok", Detail = "Установлен." }],
            },
            Root = new RootPreview { Cert = cert, AlreadyInstalled = true, Store = "CurrentUser/Root" },
            Personal = new PersonalInspect { Cert = cert, Containers = [Info("1", "k1", false), Info("2", "k2", true)] },
            PersonalImported = true,
            ImportNote = "Связан с k2.",
            GostOn = true,
            LogPath = "/tmp/log.txt",
        });
        Assert.Contains("ОС: Windows 11\n", text);
        Assert.Contains("Изменение хранилищ: разрешено\n", text);
        Assert.Contains("  КриптоПро CSP: ok\n    Установлен.\n", text);
        Assert.Contains("  Уже был в хранилище: да\n", text);
        Assert.Contains("  Связь: Связан с k2.\n", text);
        Assert.Contains("  Контейнер КриптоПро: k2\n", text);
        Assert.Contains("  k1: другой ключ\n", text);
        Assert.Contains("  ГОСТ TLS: включён в профиле\n", text);
        Assert.Contains("  /tmp/log.txt\n", text);
    }

    [Fact]
    public void Session_log_writes_sanitized_lines_and_exports_them()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dbo-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            var log = new SessionLog(Path.Combine(dir, "logs", "session.log"));
            Assert.False(log.HasContent);
            log.Info("Файл C:\\Users\\ivanov\\a.cer");
            log.Error("BEGIN CERTIFICATE");
            Assert.True(log.HasContent);

            var copy = Path.Combine(dir, "copy.log");
            // Export copies the lines written so far, one per call, tagged with their level and
            // already sanitized.
            log.Export(copy);
            var lines = File.ReadAllLines(copy);
            Assert.Equal(2, lines.Length);
            Assert.Contains("[INFO] Файл C:\\Users\\*\\a.cer", lines[0]);
            Assert.Contains("[ERROR] BEGIN ***", lines[1]);
        }
        finally
        {
            // The unique temp folder is removed even when an assertion fails.
            Directory.Delete(dir, recursive: true);
        }
    }

    private static ContainerInfo Info(string id, string label, bool match) => new() { Id = id, Label = label, MatchesPublicKey = match };
}
