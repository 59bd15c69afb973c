using RaldeTix.Services;
using RaldeTix.Services.RuntimeRepair;
using Xunit;

namespace RaldeTix.Tests;

public class RuntimeTests
{
    private const string MinimumX64 = "{36F68A90-239C-34DF-B58C-64B30153CE35}";
    private const string Bundle144X64 = "{d8bbe9f9-7c5b-42c6-b715-9ee898a2e515}";

    [Fact]
    public void BaselineWithoutShippedHashesIsRefused()
    {
        Assert.NotEmpty(Vc14BaselineInfo.Default.ExeHashes);
        // V152 ships no exe hashes, so reading them throws.
        Assert.Throws<IOException>(() => Vc14BaselineInfo.For(Vc14Baseline.V152).ExeHashes);
    }

    [Fact]
    public void UninstallScopeAndCommandRules()
    {
        Assert.True(Vc14UninstallRules.InScope("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.44.35211", "14.44.35211.0", "x64"));
        // The architecture must match as well as the 14.x version.
        Assert.False(Vc14UninstallRules.InScope("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.44.35211", "14.44.35211.0", "x86"));
        Assert.False(Vc14UninstallRules.InScope("Microsoft Visual C++ 2013 Redistributable (x64) - 12.0.40664", "12.0.40664.0", "x64"));
        Assert.True(Vc14UninstallRules.IsMsiCommand("MsiExec.exe /X" + MinimumX64));
        Assert.True(Vc14UninstallRules.IsUnsupportedScript("cmd.exe /c del x"));
        string? asked = null;
        // The code is passed on upper-cased, as asked shows; a lookup that finds nothing gives no
        // target.
        Assert.Null(Vc14UninstallRules.MsiTarget("MsiExec.exe /X" + MinimumX64.ToLowerInvariant() + " /qn", code => { asked = code; return null; }));
        Assert.Equal(MinimumX64, asked);
        // A command without a product code is refused.
        Assert.Throws<IOException>(() => Vc14UninstallRules.MsiTarget("MsiExec.exe /qn", _ => null));
        // Exit code 1605 is reported as 0.
        Assert.Equal(0, Vc14UninstallRules.MsiResult(new Vc14StepResult(1605)).ExitCode);
    }

    [Fact]
    public void DependencyApprovalOnlyIgnoresVerifiedOwnRedistributable()
    {
        var product = new Vc14Entry(MinimumX64, "Microsoft Visual C++ 2022 X64 Minimum Runtime - 14.44.35211", "14.44.35211", "x64", "Minimum", "{C146EF48-4D31-3C3D-A2C5-1E91AF8A0A9B}");
        var proof = new Vc14BundleProof(@"C:\cache\vc_redist.x64.exe", new string('A', 64), Bundle144X64, "14.44.35211.0", "x64", true, "", "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.44.35211");
        var owner = new Vc14DependencyOwner("HKLM", proof.Name, "14.44.35211.0", "Microsoft Corporation", true, true, "{}", proof);
        var provider = new Vc14DependencyProvider("HKLM", "Microsoft.VS.VC_RuntimeMinimumVSU_amd64,v14", MinimumX64, "[]", [Bundle144X64, "{00000000-0000-0000-0000-000000000001}"]);
        Vc14DependencyReport? report = null;
        // One client is the verified bundle and one is unknown; the unknown one throws, and the
        // report shows only the first approved.
        Assert.Throws<IOException>(() => Vc14DependencyPolicy.Evaluate(product, [provider], c => c == Bundle144X64 ? [owner] : [], (_, _) => false, r => report = r));
        Assert.Equal([true, false], report!.References.Select(r => r.Approved));
        // With the verified bundle as the only client, its code becomes the dependency-ignore
        // argument.
        var approval = Vc14DependencyPolicy.Evaluate(product, [provider with { Clients = [Bundle144X64] }], _ => [owner], (_, _) => false, _ => { });
        Assert.Equal("IGNOREDEPENDENCIES=" + Bundle144X64, approval.Argument);
    }

    [Fact]
    public async Task BulkUninstallStopsAtTheFirstUnconfirmedStep()
    {
        VcRedistEntry Entry(string key, string year) => new() { DisplayName = $"Microsoft Visual C++ {year} Redistributable (x64)", Architecture = "x64", KeyName = key, UninstallKind = "Msi", DisplayVersion = "1.0" };
        var scan = new VcRedistScanReport { All = [Entry("{A}", "2010"), Entry("{B}", "2013")], Abnormal = [], Suboptimal = [], Advice = "" };
        var ran = new List<string>();
        // The first step returns 0; the second returns no code and an unknown outcome, which stops
        // the run with one step completed.
        var result = await RuntimePreUninstall.RunAsync(scan, (entries, _) => Task.FromResult(entries),
            (entry, _, _, _) => { ran.Add(entry.KeyName); return Task.FromResult(new RuntimeStepResult(ran.Count == 1 ? 0 : null, "", OutcomeUnknown: ran.Count > 1)); },
            _ => Task.FromResult(scan), limit => limit, new RuntimeRepairDiagnostics(Path.GetTempPath()), null, CancellationToken.None);
        Assert.Equal(["{A}", "{B}"], ran);
        Assert.Equal(1, result.Completed);
        Assert.True(result.Stopped!.OutcomeUnknown);
    }

    [Fact]
    public void ContinuationStoreKeepsTheRecordUntilCompleted()
    {
        var root = Path.Combine(Path.GetTempPath(), "rt-" + Guid.NewGuid().ToString("N"));
        var store = new Vc14ContinuationStore(root);
        var record = new Vc14Continuation("id-1", DateTimeOffset.UnixEpoch) { UninstallVerified = true, Baseline = Vc14Baseline.V152 };
        store.Save(record);
        Assert.Equal(record, store.Read());
        store.Complete();
        Assert.Null(store.Read());
    }

    [Fact]
    public void RepairResultFailsWhileAbnormalRegistrationsRemain()
    {
        var clean = new VcRedistScanReport { All = [], Abnormal = [], Suboptimal = [], Advice = "" };
        var left = new VcRedistScanReport { All = [], Abnormal = [new() { DisplayName = "x", Architecture = "x64", KeyName = "{A}", UninstallKind = "Msi" }], Suboptimal = [], Advice = "" };
        Assert.True(RuntimeRepairDiagnostics.BuildResult(0, [], [], clean, false, "d", []).Success);
        // Exit 3010 asks for a reboot, and the abnormal entry still left makes the repair fail.
        var failed = RuntimeRepairDiagnostics.BuildResult(0, [new("2013-x64", 3010, "", null)], [], left, false, "d", []);
        Assert.False(failed.Success);
        Assert.True(failed.RequiresReboot);
    }

    [Fact]
    public void GuardRecoveryIsVerifiedOnlyWhenNothingIsLeft()
    {
        var closed = new RuntimeGuardStatus { IfeoTotal = 3 };
        Assert.True(RuntimeGuardRecoveryReport.BuildOutcome(OperationResult.Ok("ok"), closed).Verified);
        // An entry of another program still blocks the scope, so recovery can't be offered or
        // verified.
        var external = new RuntimeGuardStatus { IfeoTotal = 3, IfeoCount = 1, IfeoExternalCount = 1, ScopeBlockedCount = 1 };
        var snapshot = RuntimeGuardRecoveryReport.Build(external);
        Assert.False(snapshot.RecoveryScopes.Single().Available);
        Assert.False(RuntimeGuardRecoveryReport.BuildOutcome(OperationResult.Ok("ok"), external).Verified);
    }
}
