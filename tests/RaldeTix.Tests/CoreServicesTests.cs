using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using Xunit;

namespace RaldeTix.Tests;

public sealed class CoreServicesTests
{
    private static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldetix-core-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void Stores_keep_and_read_back_what_they_are_given()
    {
        var clock = new ClockEnvironmentStore(TempDir(), "S-1-5-21-1", "machine");
        var backup = new ClockEnvironmentBackup { Kind = "hpet", Machine = "machine", Sid = "S-1-5-21-1", Steps = [new(@"ACPI\PNP0103\0", new string('a', 64), "enabled", "disabled")] };
        clock.Save(backup);
        Assert.Equal(backup.Digest, Assert.Single(clock.Read()).Digest);
        using (clock.Lease(true)) Assert.Throws<IOException>(() => clock.Lease(false));

        var startupDir = TempDir();
        var startup = new StartupItemStore(startupDir, "S-1-5-21-1");
        var original = new StartupItemOriginal(StartupItemScope.CurrentUser, "Tool", 1, "\"C:\\tool.exe\" --tray", 0, 0, 0, null, "");
        var saved = startup.Save(original);
        Assert.Equal(original, startup.Read(original.Id)!.Original);
        Assert.ThrowsAny<IOException>(() => startup.Save(original));
        Assert.Throws<IOException>(() => new StartupItemStore(startupDir, "S-1-5-21-2").Read(original.Id));
        startup.Archive(original.Id, saved.Fingerprint);
        Assert.Empty(startup.ReadAll());

        var asd = new ManualAsdStore(TempDir());
        Assert.Null(asd.Read());
        asd.Save(new ManualAsdSession { Id = "s1", Stage = ManualAsdStage.AwaitingGameWarmup });
        Assert.Equal(ManualAsdStage.AwaitingGameWarmup, asd.Read()!.Stage);

        var offline = new OfflineModeStateStore(TempDir());
        Assert.True(offline.TryRead(out var empty, out _) && empty.Status == OfflineModeStatus.Inactive);
        offline.Save(new OfflineModeState { Status = OfflineModeStatus.RestoreRequired, CpuSetChanges = [new(1, 2, "C:\\game.exe", [256])] });
        Assert.True(offline.TryRead(out var state, out _));
        Assert.Equal([256u], Assert.Single(state.CpuSetChanges).OriginalCpuSetIds);
    }

    private sealed class FakeClock : IClockEnvironment
    {
        public uint Problem;
        public string? Blocker(bool restoring) => null;
        public ClockEnvironmentSystem Read() => new("machine", "AuthenticAMD", "boot-1", new ClockBcdState("{00000000-0000-0000-0000-000000000001}", "", "", "", false),
            [new HpetDeviceState(@"ACPI\PNP0103\0", new string('a', 64), "HPET", 0x2000, Problem)], true, "");
        public void WriteSource(string entryId, string key, string value) => throw new InvalidOperationException();
        public void SetDevice(string id, string identity, bool disabled) => Problem = disabled ? 22u : 0u;
    }

    [Fact]
    public void Clock_environment_disables_hpet_with_a_saved_original_and_refuses_a_stale_fingerprint()
    {
        var store = new ClockEnvironmentStore(TempDir(), "S-1-5-21-1", "machine");
        var environment = new FakeClock();
        var engine = new ClockEnvironmentEngine(store, environment);
        Assert.False(engine.Change(new(ClockEnvironmentAction.DisableHpet, new string('0', 64), true)).Success);
        var result = engine.Change(new(ClockEnvironmentAction.DisableHpet, engine.Read().Fingerprint, true));
        Assert.True(result.Success, result.Message);
        Assert.Equal(22u, environment.Problem);
        var record = Assert.Single(store.Read());
        Assert.Equal("Applied", record.Phase);
        Assert.Equal("enabled", Assert.Single(record.Steps).Original);
    }

    [Fact]
    public async Task Offline_cpu_set_recovery_needs_the_drained_helper_and_a_requested_restore()
    {
        var store = new OfflineModeStateStore(TempDir());
        Func<OperationResult> restore = () => new OfflineCpuSetScheduler().RestoreRecordedAssignments(store, CancellationToken.None);
        store.Save(new OfflineModeState { Status = OfflineModeStatus.RestoreRequired, CpuSetChanges = [new(int.MaxValue, 1, "C:\\gone.exe", [])] });
        Assert.False((await OfflineCpuSetRecovery.RestoreAsync(store, TimeSpan.FromSeconds(1), default, () => true, restore)).Success);
        using (OfflineModeHelperInstanceLease.TryAcquire(store, out _))
            Assert.Contains("脱机助手未排空", (await OfflineCpuSetRecovery.RestoreAsync(store, TimeSpan.FromSeconds(1), default, () => true, restore)).Message);
        store.Save(new OfflineModeState { Status = OfflineModeStatus.RestoreRequired, CancelRequested = true, CpuSetChanges = [new(int.MaxValue, 1, "C:\\gone.exe", [])] });
        Assert.True((await OfflineCpuSetRecovery.RestoreAsync(store, TimeSpan.FromSeconds(1), default, () => true, restore)).Success);
        Assert.True(store.TryRead(out var state, out _));
        Assert.Equal(OfflineModeStatus.BackendReceiptPendingOwnerSync, state.Status);
        Assert.Empty(state.CpuSetChanges);
    }

    private sealed class FakeMouse(bool sticks) : IMouseSettingsApi
    {
        public MouseParameters Current = new(6, 10, 1);
        public MouseParameters Read() => Current;
        public void Write(MouseParameters parameters, bool persist) { if (sticks || parameters == new MouseParameters(6, 10, 1)) Current = parameters; }
    }

    [Fact]
    public void Mouse_writer_backs_up_first_and_rolls_back_an_unconfirmed_write()
    {
        MouseParameters? backedUp = null;
        Assert.True(new MouseSettingsWriter(new FakeMouse(true)).Apply(new(0, 0, 0), p => backedUp = p).Success);
        Assert.Equal(new MouseParameters(6, 10, 1), backedUp);
        var rolledBack = false;
        var failing = new FakeMouse(false);
        Assert.False(new MouseSettingsWriter(failing).Apply(new(0, 0, 0), rollbackRegistry: () => rolledBack = true).Success);
        Assert.True(rolledBack);
        Assert.Equal(new MouseParameters(6, 10, 1), failing.Current);
    }

    [Fact]
    public void Prefetch_counts_as_disabled_when_prelaunch_is_off_or_every_parameter_is_zero()
    {
        Assert.True(PrefetchInspection.Evaluate([3, 3], false));
        Assert.True(PrefetchInspection.Evaluate([0, 0], null));
        Assert.False(PrefetchInspection.Evaluate([0, null], true));
        Assert.Null(PrefetchInspection.Evaluate([3, 3], null));
    }

    [Fact]
    public void Game_roots_and_ace_directories_are_found_by_their_content()
    {
        var root = TempDir();
        var found = "";
        Assert.False(DeltaForceLocator.TryGetValidGameRoot(root, ref found));
        var exe = Path.Combine(root, "DeltaForce", "Binaries", "Win64", "DeltaForceClient-Win64-Shipping.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        Assert.True(DeltaForceLocator.TryGetValidGameRoot(root, ref found));
        Assert.Equal(exe, found);
        var ace = Directory.CreateDirectory(Path.Combine(root, "DeltaForce", "Binaries", "Win64", "AntiCheatExpert")).FullName;
        Assert.Equal([ace], AceGameDiscovery.FindAceDirectories(root, () => false, () => { }, []));
        var list = new List<AceGameCandidate> { new("三角洲行动", root, AceDefaultGameInspection.DeltaSource) };
        AceGameDiscovery.MergeManual(list, [new("Delta", root, "手动检索目录", true, true), new("Other", TempDir(), "手动检索目录", true, true)]);
        Assert.Equal(2, list.Count);
        Assert.True(list[0].ManuallyAssociated);
    }

    [Fact]
    public void Emergency_policy_pauses_a_listed_write_but_never_a_read_or_restore_and_needs_a_valid_signature()
    {
        var decision = new EmergencyPolicyDecision([new("p1", 3, "public", DateTimeOffset.MaxValue, "暂停", ["system.cleanup.run", "cpuframe.restore", "cpuframe.status"])]);
        Assert.Contains("p1", decision.BlockReason("system.cleanup.run"));
        Assert.Null(decision.BlockReason("cpuframe.restore") ?? decision.BlockReason("cpuframe.status"));
        byte[] Envelope(string keyId) => System.Text.Encoding.UTF8.GetBytes(
            $$"""{"keyId":"{{keyId}}","payload":"e30=","signature":"{{Convert.ToBase64String(new byte[64])}}"}""");
        Assert.Contains("不受信任", Assert.Throws<InvalidDataException>(() => EmergencyPolicyVerifier.Verify(Envelope("other"), "public", DateTimeOffset.UtcNow)).Message);
        Assert.Contains("签名无效", Assert.Throws<InvalidDataException>(() => EmergencyPolicyVerifier.Verify(Envelope(EmergencyPolicyTrust.KeyId), "public", DateTimeOffset.UtcNow)).Message);
    }

    [Fact]
    public async Task Game_target_is_not_switched_while_a_restore_failure_is_registered()
    {
        GameTargetService.Default.SetRestoreFailure("测试恢复", true);
        try { Assert.Contains("测试恢复", (await GameTargetService.Default.ChangeAsync(false, null)).Message); }
        finally { GameTargetService.Default.SetRestoreFailure("测试恢复", false); }
    }
}
