/*
 * Runs the national CA, bank root, personal certificate and system check jobs end to end through
 * members inherited from Workstation, then inspects the store folders those jobs wrote. The tests
 * expect empty stores at the start. Each one first sets up the CSP, tokens or machine-store files
 * it needs, so the order of steps inside a test matters.
 */
using System.Security.Cryptography;
using DboCertSetup.Core.Errors;
using DboCertSetup.Core.Policy;
using static DboCertSetup.Tests.PolicyTests;

namespace DboCertSetup.Tests;

/// <summary>The certificate jobs through the stand-in for Windows' crypt32/advapi32 (stubs/winapi).</summary>
public class CertificateJobsTests : Workstation
{
    [Fact]
    public void National_ca_preview_and_install()
    {
        var preview = Mincifry.Preview();
        // The preview lists the three national certificates in a fixed order, root first, and none
        // of them is present yet.
        Assert.Equal(["root", "sub", "sub2024"], preview.Items.Select(i => i.Id));
        Assert.DoesNotContain(preview.Items, i => i.AlreadyInstalled);

        // Refusing without permission happens before any write: the stores folder still does not
        // exist.
        Assert.Equal("NOT_CONFIRMED", Code(() => Mincifry.Install(confirmed: false)));
        Assert.False(Directory.Exists(Path.Combine(Winapi, "stores")));

        var installed = Mincifry.Install(confirmed: true);

        Assert.True(installed.AllInstalled);
        // The root goes to the user ROOT store and both sub CAs go to the user CA store.
        Assert.Equal([EmbeddedCertificates.MincifryRootDer()], StoreContent("CurrentUser", "ROOT"));
        var ca = StoreContent("CurrentUser", "CA");
        Assert.Equal(2, ca.Length);
        Assert.Contains(EmbeddedCertificates.MincifrySubDer(), ca);
        Assert.Contains(EmbeddedCertificates.MincifrySub2024Der(), ca);
        Assert.All(installed.Items, i => Assert.Equal("у текущего пользователя", i.PresentIn));
    }

    [Fact]
    public void National_root_in_the_machine_store_shows_on_the_computer()
    {
        Directory.CreateDirectory(StoreDir("LocalMachine", "ROOT"));
        File.WriteAllBytes(Path.Combine(StoreDir("LocalMachine", "ROOT"), "root.cer"), EmbeddedCertificates.MincifryRootDer());

        var items = Mincifry.Preview().Items;

        // A root found only in the machine store counts as already installed and is reported as on
        // the computer, while the sub CA is still missing.
        Assert.True(items[0].AlreadyInstalled);
        Assert.Equal("на компьютере", items[0].PresentIn);
        Assert.False(items[1].AlreadyInstalled);
    }

    [Fact]
    public async Task Bank_root_installs_only_after_the_system_check()
    {
        Assert.False(Bank.PreviewBankRoot().AlreadyInstalled);
        // With no CSP the system check fails, so even a confirmed install is refused with
        // PRECHECK_FAILED and ROOT stays empty.
        Assert.Equal("PRECHECK_FAILED", (await Assert.ThrowsAsync<AppException>(() => Bank.InstallBankRootAsync(confirmed: true))).Code);
        Assert.Empty(StoreContent("CurrentUser", "ROOT"));

        InstallCsp(licence: true);
        var result = await Bank.InstallBankRootAsync(confirmed: true);

        Assert.False(result.AlreadyPresent);
        Assert.Equal("CurrentUser/Root", result.Store);
        Assert.Equal([EmbeddedCertificates.BankRootDer()], StoreContent("CurrentUser", "ROOT"));
        Assert.True(Bank.PreviewBankRoot().AlreadyInstalled);
    }

    [Fact]
    public async Task Personal_certificate_is_imported_bound_to_its_container()
    {
        InstallCsp(licence: true);
        var der = TestCerts.ClientDer(ECDsa.Create());
        Token("other-a1111", 1, TestCerts.ClientDer(ECDsa.Create()));
        // The only token holds a different key, so the import fails with NO_MATCHING_CONTAINER.
        Assert.Equal("NO_MATCHING_CONTAINER", (await Assert.ThrowsAsync<AppException>(() => Personal.ImportAsync(der, "", true))).Code);

        Token("mine-b2222", 2, der);
        var inspect = Personal.Inspect(der);

        // Labels show only the last four characters of each container name, and only the container
        // holding the certificate's key is marked as a match.
        Assert.Equal(["Контейнер КриптоПро ···2222", "Контейнер КриптоПро ···1111"], inspect.Containers.Select(c => c.Label));
        Assert.Equal([true, false], inspect.Containers.Select(c => c.MatchesPublicKey));

        var result = await Personal.ImportAsync(der, inspect.Containers[0].Id, true);

        Assert.Equal("CurrentUser/My", result.Store);
        Assert.Equal([der], StoreContent("CurrentUser", "MY"));
        // The .keyprov file beside the stored certificate records the binding line by line:
        // container name, a provider name, and the number the token was created with.
        var binding = File.ReadAllLines(Directory.GetFiles(StoreDir("CurrentUser", "MY"), "*.keyprov").Single());
        Assert.Equal("mine-b2222", binding[0]);
        Assert.StartsWith("Crypto-Pro GOST R 34.10-2012", binding[1]);
        Assert.Equal("2", binding[2]);
    }

    [Theory]
    [InlineData(true, "ok", "Лицензия действует.")]
    [InlineData(false, "warn", "Лицензия не действует.")]
    public async Task System_check_reads_the_csp_licence(bool licence, string state, string detail)
    {
        InstallCsp(licence);
        Token("key-0001", 1, TestCerts.ClientDer(ECDsa.Create()));

        var report = await Diagnostics.DiagnoseAsync();

        var csp = report.Components.Single(c => c.Id == "csp");
        Assert.Equal(state, csp.State);
        Assert.Contains(detail, csp.Detail);
        Assert.Equal("ok", report.Components.Single(c => c.Id == "containers").State);
        // Stores may be changed only with a valid licence, while the containers check passes
        // either way.
        Assert.Equal(licence, report.CanChangeStores);
    }
}
