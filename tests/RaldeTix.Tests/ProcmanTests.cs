using System.Text.Json;
using RaldeTix.Backend.Procman;
using RaldeTix.Backends;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Execution.Procman;
using RaldeTix.Services;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>
/// Handler, topology, CCD-mask and clock-scan checks for the process manager, run against a data
/// root private to this class.
/// </summary>
public sealed class ProcmanTests
{
    // The engine binds its journal paths when its type is first used, so the data root is isolated
    // before any test of this class touches it.
    private static readonly Guid Isolated = Guid.NewGuid();

    static ProcmanTests() => AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Isolated);

    /// <summary>
    /// Calls the registered handler directly with fresh ids, no cancellation and a progress
    /// callback that drops every update.
    /// </summary>
    private static Task<BackendResult> Invoke(string command, object args) =>
        ProcmanCommands.Options.Handlers[command](new BackendCommandContext(command,
            JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions), Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None, _ => { }));

    /// <summary>
    /// Pid 0, start time 0 and a missing executable, so this identity matches no running process
    /// and every per-process command below must refuse it.
    /// </summary>
    private static readonly ProcessIdentityArgs Unverifiable = new() { Pid = 0, StartTimeUtcTicks = 0, ExecutablePath = "C:\\gone.exe" };

    [Fact]
    public async Task Rules_are_saved_listed_and_deleted()
    {
        var path = Path.Combine(Path.GetTempPath(), "game.exe");
        // Saved disabled and with a lower-case value; the list must still return it, with the
        // value normalised to "High".
        var rule = new ProcmanRuleEntry { ExecutablePath = path, Capability = "priority", Value = "high", Enabled = false };
        Assert.Equal(BackendItemStatuses.Ok, (await Invoke("procman.rules.save", new ProcmanRulesSaveArgs { Rule = rule })).Status);
        // The rules file lands under the isolated root, in a folder named by the class Guid in "N"
        // form.
        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), Isolated.ToString("N"), "procman-rules.json")));
        var saved = Assert.Single(BackendJson.Deserialize<ProcmanRulesListResult>((await Invoke("procman.rules.list", new { })).Data!.Value).Rules);
        Assert.Equal("High", saved.Value);
        // The path is upper-cased on purpose: the delete must still match, so rule paths compare
        // without regard to case.
        var delete = new ProcmanRulesDeleteArgs { ExecutablePath = path.ToUpperInvariant(), Capability = "priority" };
        Assert.Equal(BackendItemStatuses.Ok, (await Invoke("procman.rules.delete", delete)).Status);
        // A failed delete leaves the engine running for the rules that still need it.
        var other = new ProcmanRuleEntry { ExecutablePath = Path.Combine(Path.GetTempPath(), "other.exe"), Capability = "priority", Value = "high", Enabled = true };
        Assert.Equal(BackendItemStatuses.Ok, (await Invoke("procman.rules.save", new ProcmanRulesSaveArgs { Rule = other })).Status);
        // The first delete already removed this rule, so deleting it again fails.
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.rules.delete", delete)).Status);
        Assert.True(BackendJson.Deserialize<ProcmanStatusSnapshot>((await Invoke("procman.status", new { })).Data!.Value).RulesEngineRunning);
        Assert.Equal(BackendItemStatuses.Ok, (await Invoke("procman.rules.delete", new ProcmanRulesDeleteArgs { ExecutablePath = other.ExecutablePath, Capability = "priority" })).Status);
        Assert.Empty(BackendJson.Deserialize<ProcmanRulesListResult>((await Invoke("procman.rules.list", new { })).Data!.Value).Rules);
    }

    [Fact]
    public async Task Handlers_refuse_invalid_input()
    {
        // Index 2 must be refused on any machine this test runs on.
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.ccd.apply", new ProcmanCcdArgs { GameCcdIndex = 2 })).Status);
        var realtime = new ProcmanRuleEntry { ExecutablePath = "C:\\game.exe", Capability = "priority", Value = "RealTime" };
        // RealTime is not an accepted rule priority.
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.rules.save", new ProcmanRulesSaveArgs { Rule = realtime })).Status);
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.process.detail", new ProcmanDetailArgs { Identity = Unverifiable })).Status);
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.process.set", new ProcmanSetArgs { Identity = Unverifiable, CpuPriority = "High" })).Status);
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.process.reset", new ProcmanResetArgs { Identity = Unverifiable })).Status);
        Assert.Equal(BackendItemStatuses.Failed, (await Invoke("procman.process.release", new ProcmanReleaseArgs { Identity = Unverifiable })).Status);
        // A stale preview id is answered with an empty report and a message asking for a new
        // preview, not with an exception.
        var trim = BackendJson.Deserialize<ProcmanMemoryTrimReport>((await Invoke("procman.memory.trim", new ProcmanMemoryTrimArgs { PreviewId = "stale", Processes = [] })).Data!.Value);
        Assert.Empty(trim.Items);
        Assert.Contains("重新预览", trim.Message);
        Assert.NotEqual(BackendItemStatuses.Ok, (await Invoke("procman.recover", new ProcmanRecoverArgs { Scope = "C:\\game.exe" })).Status);
    }

    [Fact]
    public void Topology_assigns_ccds_threads_and_core_kinds_from_the_domains()
    {
        // Core i owns processors 2i and 2i+1 (3 << 2i), and only cores 0 and 1 carry efficiency
        // class 1. Example: core 4 is 0x300, processors 8 and 9.
        var cores = Enumerable.Range(0, 8).Select(i => new ProcmanCpuTopologyReader.Domain(0, 3UL << (2 * i), (byte)(i < 2 ? 1 : 0))).ToList();
        ProcmanCpuTopologyReader.Domain[] dies = [new(0, 0x00FF), new(0, 0xFF00)];
        // Two L3 domains with the same split as the dies are what make two CCDs.
        ProcmanCpuTopologyReader.Domain[] l3 = [new(0, 0x00FF, CacheBytes: 32 << 20), new(0, 0xFF00, CacheBytes: 32 << 20)];
        // The CPU set map gives group 0, processor 9 the id 265.
        var topology = ProcmanCpuTopologyReader.Build("Test CPU", [new ProcmanGroupMaskValue(0, 0xFFFF)], cores, [new(0, 0xFFFF)], dies,
            [new(0, 0xFFFF, Number: 0)], l3, new Dictionary<(int, int), uint> { [(0, 9)] = 265 }, true);
        Assert.Equal(16, topology.Processors.Count);
        var cpu = topology.Processors[9];
        // Processor 9 is the second thread of core 4, in the upper die and L3, so it is CCD 1 and
        // die 1.
        Assert.Equal<(int?, int?, int?, int, int?, uint?)>((1, 4, 1, 2, 1, 265u), (cpu.Ccd, cpu.Core, cpu.Thread, cpu.ThreadCount, cpu.Die, cpu.CpuSetId));
        // Class 1 reads as "P" and class 0 as "E".
        Assert.Equal("P", topology.Processors[3].CoreKind);
        Assert.Equal("E", cpu.CoreKind);
        Assert.Contains("2 个 CCD", topology.DetectionNote);
    }

    [Fact]
    public void Ccd_rules_leave_cpu0_to_the_system_and_need_two_ccds()
    {
        CcdInfo[] ccds = [new() { Index = 0, Group = 0, Mask = 0x00FF }, new() { Index = 1, Group = 0, Mask = 0xFF00 }];
        // The game CCD gets its whole mask; the other CCD loses CPU0: 0x00FF becomes 0x00FE.
        Assert.Equal(((ushort)0, 0xFF00UL, 0x00FEUL), ProcmanCcdScheduler.DualMasks(ccds, 1)!.Value);
        Assert.Equal(((ushort)0, 0x00FEUL, 0xFF00UL), ProcmanCcdScheduler.DualMasks(ccds, 0)!.Value);
        // With one CCD there is nothing to split, so no masks.
        Assert.Null(ProcmanCcdScheduler.DualMasks(ccds[..1], 0));
        Assert.Equal(0xFEUL, ProcmanCcdScheduler.ExcludeCpu0(0, 0xFF)!.Value);
        // A mask holding only CPU0 is empty once CPU0 is taken out.
        Assert.Null(ProcmanCcdScheduler.ExcludeCpu0(0, 0x1));
        // A group 1 mask also gives null.
        Assert.Null(ProcmanCcdScheduler.ExcludeCpu0(1, 0xFF));
    }

    /// <summary>Sleep(1) wakes on the first tick at or after 1 ms: 0.51 ms takes two ticks, 0.49 ms three.</summary>
    private sealed class TickModel : IOptimalClockMeasurementApi
    {
        private sealed class Load(int threads) : IOptimalClockLoad { public int Threads => threads; public void Dispose() { } }
        public OptimalClockSample MeasureGlobal(uint resolution100ns, int samples, int spinMs)
        {
            var period = resolution100ns / 10000.0;
            // Period in ms times the ticks needed to reach 1 ms. 5000 gives 0.5 × 2 = 1.0; 5100
            // gives 0.51 × 2 = 1.02; 4900 gives 0.49 × 3 = 1.47. The 1e-9 stops an exact divisor
            // such as 0.5 from adding a tick.
            var wait = Math.Round(period * Math.Ceiling(1.0 / period - 1e-9), 4);
            // Every statistic is the same value, so the spread is zero, and only three-tick waits
            // reach 1.3 ms.
            return new() { Requested100ns = resolution100ns, Median = wait, Mean = wait, P95 = wait, Min = wait, Max = wait, Over130Pct = wait >= 1.3 ? 100 : 0, Samples = samples, Granted100ns = resolution100ns, Current100ns = resolution100ns };
        }
        public OptimalClockSample MeasureSelf(uint resolution100ns, int samples, int spinMs) => MeasureGlobal(resolution100ns, samples, spinMs);
        public double? MeasureRequestlessMs(int samples) => 15.6;
        public IOptimalClockLoad? StartLoad(int threads) => new Load(threads);
    }

    [Fact]
    public void Clock_scan_modes_choose_their_own_lock_on_the_same_samples()
    {
        var scanner = new OptimalClockScanner(new TickModel());
        // procman.clock.scan maps the default mode to Simple (algorithm 1) and Sbt4MinimumProduct
        // to Sbt2ReadOnly (algorithm 2).
        var lowest = scanner.Scan(OptimalClockScanOptions.Quick, OptimalClockScanKind.Simple);
        Assert.True(lowest.Success, lowest.Message);
        // The lowest typical wait is at 5000, and the lock sits one 100 ns step above it.
        Assert.Equal((5000u, 5100u), (lowest.BestTypical!.Resolution100ns, lowest.BestLock!.Resolution100ns));
        var stable = scanner.Scan(OptimalClockScanOptions.Quick, OptimalClockScanKind.Sbt2ReadOnly);
        Assert.True(stable.Success, stable.Message);
        // The read-only variant reports itself as the stable-latency scan.
        Assert.Equal(OptimalClockScanKind.StableLatency, stable.ScanKind);
        // A zero spread still keeps the 0.03 ms cliff margin: the lock starts at 0.5150 ms.
        Assert.Equal(5150u, stable.BestLock!.Resolution100ns);
    }
}
