using System.Text.Json;
using Microsoft.Win32;
using RaldeTix.Backend.SystemMaintenance;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.TweakDb;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The system backend's input refusals and the rules of its services that run off Windows.</summary>
public sealed class SystemMaintenanceTests
{
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldetix-tests", Guid.NewGuid().ToString("N"))).FullName;

    private static Task<BackendResult> Invoke(string command, object args) =>
        SystemCommands.Options.Handlers[command](new BackendCommandContext(command,
            JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions), Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None, _ => { }));

    private static void WriteCatalog(string root, string items)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, "Assets", "TweakDb")).FullName;
        File.WriteAllText(Path.Combine(dir, "catalog.json"), """
            { "sections": [ { "id": "s", "title": "S", "jsonFile": "s.json" }, { "id": "plain", "title": "P" } ],
              "serviceGroups": [ { "id": "g", "name": "G", "services": [ "Svc", "User_*" ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "s.json"), items);
        BxCatalog.ConfigureAssetRoot(root);
    }

    [Fact]
    public async Task Handlers_refuse_invalid_input_before_any_change()
    {
        _ = SystemCommands.Options;
        WriteCatalog(TempDir(), """[ { "name": "A", "tweaks": [ { "path": "HKCU\\K", "key": "V", "on": "1", "off": "0" } ] } ]""");
        foreach (var (command, args, reason) in new (string, object, string)[]
        {
            ("system.tweaks.apply", new { tweak = 999 }, "优化项缺失或无效"),
            ("system.recover", new { scope = " " }, "未知恢复范围"),
            ("system.pagefile.set", new { driveLetter = "C", minMb = 0, maxMb = 10 }, "虚拟内存大小超出范围"),
            ("system.pagefile.set", new { driveLetter = "CD", minMb = 1024, maxMb = 2048 }, "单个盘符"),
            ("system.advanced.apply", new { groupId = "" }, "分组 ID 缺失"),
            ("system.advanced.apply", new { groupId = "nope" }, "未知的高级优化分组"),
            ("system.bx.status", new { items = Array.Empty<object>() }, "缺少条目列表"),
            ("system.bx.status", new { items = new[] { new { sectionId = "s", name = "A" }, new { sectionId = "s", name = "伪造" } } }, "s/伪造"),
            ("system.bx.apply", new { sectionId = "s", name = "伪造", turnOn = true }, "未知或伪造条目"),
            ("system.bx.gear.apply", new { sectionId = "s", name = "A", gearIndex = 0 }, "档位下标超出范围"),
            ("system.bx.service-group.apply", new { groupId = "nope", turnOn = true }, "未知或伪造服务组"),
            ("system.bx.cache.invalidate", new { what = "disk" }, "未知缓存类型"),
            ("system.defender.preflight", new { items = Array.Empty<object>() }, "缺少批次条目"),
            ("system.power.set-scheme", new { schemeGuid = "" }, "缺少 schemeGuid"),
            ("system.optimize.run", new { }, "未选择任何优化步骤"),
        })
        {
            var result = await Invoke(command, args);
            Assert.Equal((BackendItemStatuses.Failed, command), (result.Status, result.Code));
            Assert.Contains(reason, result.Message);
        }
    }

    [Fact]
    public void Catalogue_is_validated_and_the_shipped_one_parses()
    {
        WriteCatalog(TempDir(), """
            [ { "sectionId": "other", "name": "G", "gears": [ "a", "b" ], "minBuild": 22000, "ssdOnly": true,
                "tweaks": [ { "path": "HKLM\\K", "key": "V", "on": "1", "off": "0", "gears": [ "0", "4294967295" ] } ] } ]
            """);
        var item = BxCatalog.FindItem("s", "G")!;
        Assert.Equal("s", item.SectionId);
        Assert.Null(BxCatalog.FindItem("other", "G"));
        Assert.Null(BxCatalog.Database.GetValueOrDefault("plain"));
        Assert.NotNull(BxCatalog.FindServiceGroup("g"));
        Assert.NotNull(BxCatalog.GetUnavailableReason(item, 19045, false));
        Assert.NotNull(BxCatalog.GetUnavailableReason(item, 22631, null));
        Assert.Null(BxCatalog.GetUnavailableReason(item, 22631, false));
        WriteCatalog(TempDir(), """[ { "name": "Bad", "gears": [ "a" ], "tweaks": [ { "path": "HKLM\\K", "key": "V", "on": "x" } ] } ]""");
        Assert.Throws<InvalidDataException>(() => BxCatalog.Database);
        WriteCatalog(TempDir(), """[ { "name": "Bad", "tweaks": [ { "path": "SOFTWARE\\K", "key": "V", "on": "1" } ] } ]""");
        Assert.Throws<InvalidDataException>(() => BxCatalog.Database);
        BxCatalog.ConfigureAssetRoot(AppContext.BaseDirectory);
        Assert.Contains(BxCatalog.Database["system"], DefenderGuard.IsSecurityItem);
        Assert.NotNull(BxCatalog.FindServiceGroup("xbox"));
    }

    [Fact]
    public void Bx_states_gears_and_service_patterns()
    {
        var tweaks = new List<BxTweak> { new() { On = "1", Off = null }, new() { On = "0", Off = "1" } };
        Assert.Equal(BxState.On, BxService.Evaluate(tweaks, ["1", "0"]));
        Assert.Equal(BxState.Off, BxService.Evaluate(tweaks, [null, "1"]));
        Assert.Equal(BxState.Unknown, BxService.Evaluate(tweaks, ["1", "1"]));
        var group = new BxServiceGroup { Id = "g", Services = ["Svc", "User_*"] };
        Assert.Equal(["Svc", "User_1a2b"], BxService.Match(group, ["User_", "User_1a2b", "svcx", "Svc"]));
    }

    [Fact]
    public async Task Tweak_backups_are_read_back_per_tweak_and_restored_only_from_a_record()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        var store = TweakBackupStore.Default;
        store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "MMAgent", ValueName = "PageCombining", ValueKind = RegistryValueKind.String, Data = "1" });
        store.SaveStrict(new RegistryValueBackup { Hive = "Service", KeyPath = "WSearch", ValueName = "Start", ValueKind = RegistryValueKind.String, Data = "2|1|1" });
        store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "LowMemory", ValueName = "SysMain", ValueKind = RegistryValueKind.String, Data = "{}" });
        Assert.Equal([SystemTweak.PageCombining, SystemTweak.WSearchOff, SystemTweak.LowMemoryLegacyBackup], new SystemTweakService(store).GetBackedUpTweaks().Order());
        // One value has one owner, so restoring one feature never puts back another's original.
        var deep = SystemTweakService.VbsValues.Concat(SystemTweakService.PrefetchValues).Concat(SystemTweakService.HagsValues).Select(v => TweakBackupStore.MakeId(v.Hive, v.KeyPath, v.ValueName));
        Assert.Empty(AdvancedTweakService.Groups.SelectMany(g => g.Values).Select(v => TweakBackupStore.MakeId(v.Hive, v.KeyPath, v.ValueName)).Intersect(deep, StringComparer.OrdinalIgnoreCase));
        Assert.Equal(new ServiceControl.ServiceState(true, 2, true, true), ServiceControl.ParseBackup(store.GetStrict("Service", "WSearch", "Start")!));
        Assert.True((await new SystemTweakService(store).RestoreAsync(SystemTweak.Prefetch)).IsSkipped);
        Assert.False((await new SystemTweakService(store).DisableAsync(SystemTweak.LowMemoryLegacyBackup)).Success);
        var pagefile = new PagefileService(store);
        Assert.False(pagefile.HasOriginalBackup);
        Assert.True((await pagefile.RestoreOriginalAsync()).IsSkipped);
        Assert.Equal("虚拟内存：C: 1024–4096 MB。", PagefileService.Describe([@"c:\pagefile.sys 1024 4096"]).Summary);
        Assert.True(PagefileService.Describe([@"?:\pagefile.sys"]).AutomaticManaged);
    }

    [Fact]
    public void Intel_pcore_record_round_trips_and_an_unfinished_one_needs_review()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        var setting = PowerService.IntelPcoreTargets[0].Setting.ToString();
        PowerService.WriteIntelRecord(PowerService.IntelPcoreRecordPath, new(Guid.NewGuid().ToString(), [new(setting, 5, 4)], false));
        var item = Assert.Single(new PowerService().GetIntelPcoreRecoveryItems());
        Assert.Equal("待核对", item.State);
        Assert.Contains("原交流 5/电池 4", item.Detail);
        PowerService.WriteIntelRecord(PowerService.IntelPcoreRecordPath, new(Guid.NewGuid().ToString(), [new(Guid.NewGuid().ToString(), 5, 4)], true));
        Assert.Throws<InvalidDataException>(() => new PowerService().GetIntelPcoreRecoveryItems());
    }

    [Fact]
    public void Game_recording_component_is_backed_up_replaced_and_restored_byte_for_byte()
    {
        var root = TempDir();
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Binaries", "Win64")).FullName, "GfeSDK.dll");
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        var mod = new GameRecordingModification([root], Path.Combine(TempDir(), "store"));
        var item = Assert.Single(mod.Read().Items);
        Assert.True(item.CanApply);
        Assert.False(mod.Change(new GameRecordingArgs { InstallationRoot = root, ComponentId = item.ComponentId, ExpectedFingerprint = "stale" }).Success);
        Assert.True(mod.Change(new GameRecordingArgs { InstallationRoot = root, ComponentId = item.ComponentId, ExpectedFingerprint = item.Fingerprint }).Success);
        var replaced = mod.Read();
        Assert.Equal(1, replaced.RecordCount);
        Assert.True(replaced.Items[0] is { IsManaged: true, CanRestore: true });
        Assert.Equal(0, new FileInfo(file).Length);
        Assert.True(mod.RestoreAll().Success);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(file));
        Assert.Equal(0, mod.Read().RecordCount);
    }

    [Fact]
    public void Cache_cleanup_keeps_directories_and_skips_links()
    {
        var cache = TempDir();
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(cache, "sub")).FullName, "a.bin"), new byte[2048]);
        var outside = TempDir();
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "x");
        Directory.CreateSymbolicLink(Path.Combine(cache, "link"), outside);
        var result = CleanupService.ClearCaches([cache], null, CancellationToken.None);
        Assert.Equal(1, result.DeletedFiles);
        Assert.Equal(1, result.SkippedLinks);
        Assert.True(result.Partial);
        Assert.Contains(result.Skipped, s => s.Contains("链接"));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        Assert.True(Directory.Exists(cache));
    }

    [Fact]
    public async Task Process_maintenance_reports_exited_and_cancelled_targets()
    {
        var gone = new BackgroundProcessDto(int.MaxValue - 1, 0, "/x", "x", 1, "后台应用");
        var report = await new ProcessMaintenanceService().ApplyAsync(new ProcessMaintenanceArgs { Processes = [gone] }, true, CancellationToken.None, _ => { });
        Assert.Equal(BackendItemStatuses.Exited, Assert.Single(report.Items).Status);
        var cancelled = await new ProcessMaintenanceService().ApplyAsync(new ProcessMaintenanceArgs { Processes = [gone, gone] }, false, new CancellationToken(true), _ => { });
        Assert.True(cancelled.Cancelled);
        Assert.All(cancelled.Items, i => Assert.Equal(BackendItemStatuses.Cancelled, i.Status));
    }

    [Fact]
    public async Task Process_maintenance_refuses_an_ace_process()
    {
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(TempDir(), "AntiCheatExpert")).FullName, "SGuard64");
        File.Copy("/bin/sleep", exe);
        using var process = System.Diagnostics.Process.Start(exe, "30");
        try
        {
            var target = new BackgroundProcessDto(process.Id, process.StartTime.ToUniversalTime().Ticks, process.MainModule!.FileName, "SGuard64", 1, "后台应用");
            var report = await new ProcessMaintenanceService().ApplyAsync(new ProcessMaintenanceArgs { Processes = [target] }, false, CancellationToken.None, _ => { });
            var item = Assert.Single(report.Items);
            Assert.Equal((BackendItemStatuses.Rejected, "ACE 反作弊进程，已拒绝。"), (item.Status, item.Message));
            Assert.False(process.HasExited);
        }
        finally { process.Kill(); }
    }

    [Fact]
    public void Manual_asd_cleanup_uses_the_pso_options_for_the_game_cache_only_and_stops_when_the_game_starts()
    {
        var pso = TempDir();
        var system = TempDir();
        foreach (var root in new[] { pso, system })
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "sub")).FullName, "a.bin"), new byte[16]);
        var result = ShaderCacheCleanup.CleanMixedRoots([pso], [system], () => false, CancellationToken.None);
        Assert.Equal((2, 0, false, true), (result.DeletedFiles, result.RemainingFiles, result.Partial, result.VerificationComplete));
        // The PSO options prune emptied folders; the system root's defaults keep them.
        Assert.False(Directory.Exists(Path.Combine(pso, "sub")));
        Assert.True(Directory.Exists(Path.Combine(system, "sub")));
        File.WriteAllBytes(Path.Combine(pso, "b.bin"), new byte[16]);
        Assert.True(ShaderCacheCleanup.CleanMixedRoots([pso], [system], () => true, CancellationToken.None).GameStarted);
        Assert.True(File.Exists(Path.Combine(pso, "b.bin")));
    }

    [Fact]
    public void Shader_diagnosis_gives_each_level_from_the_cache_folder_and_the_driver()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        var root = TempDir();
        using var scope = GameInstallationScope.Enter(GameInstallationScope.Select([root], null, true), inventory: [root]);
        var cache = Path.Combine(root, "Saved", "PSOCache");
        static List<ShaderService.DisplayAdapter> Nvidia(string raw) => [new("NVIDIA GeForce RTX 4070", @"PCI\VEN_10DE&DEV_2786", raw)];
        // The driver's shader cache size, 1 MB here, bounds the cache.
        ShaderDiagLevel Level(List<ShaderService.DisplayAdapter>? adapters, bool running = false) => ShaderService.Diagnose(adapters, running,
            () => new NvShaderCacheReport { Scopes = [new("全局设置", "custom", 1, "")] }).Level;
        var driver = Nvidia("32.0.15.6205");
        Assert.Equal(ShaderDiagLevel.Missing, Level(driver));
        Directory.CreateDirectory(cache);
        Assert.Equal(ShaderDiagLevel.Cold, Level(driver));
        File.WriteAllBytes(Path.Combine(cache, "a.upipelinecache"), new byte[1024]);
        Assert.Equal(ShaderDiagLevel.Good, Level(driver));
        Assert.Equal(ShaderDiagLevel.B, Level(Nvidia("32.0.16.2105")));
        Assert.Equal(ShaderDiagLevel.OldDriver, Level(Nvidia("32.0.15.9602")));
        Assert.Equal(ShaderDiagLevel.Unverified, Level(driver, running: true));
        Assert.Equal(ShaderDiagLevel.Warning, Level(null));
        Assert.Equal(ShaderDiagLevel.NotApplicable, Level([new("AMD Radeon", @"PCI\VEN_1002&DEV_73BF", "31.0.21001.45002")]));
        File.WriteAllBytes(Path.Combine(cache, "b.upipelinecache"), new byte[2 << 20]);
        Assert.Equal(ShaderDiagLevel.CacheOverGiant, Level(driver));
        File.WriteAllBytes(Path.Combine(cache, "c.upipelinecache"), []);
        Assert.Equal(ShaderDiagLevel.Bad, Level(driver));
    }

    [Fact]
    public void Priority_separation_keeps_one_original_until_the_last_owner_reverts()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        var store = TweakBackupStore.Default;
        var value = AdvancedTweakService.Groups.Single(g => g.Id == "foreground-quantum").Values.Single();
        // What RegistryTweak.Apply records for an owner: the value it found before writing 0x26.
        void Apply(int found, string owner) => store.SaveStrict(new RegistryValueBackup { Hive = value.Hive, KeyPath = value.KeyPath,
            ValueName = value.ValueName, ValueKind = RegistryValueKind.DWord, Data = found.ToString(), Owners = [owner] });
        RegistryValueBackup? Revert(string owner) => store.Release(value.Hive, value.KeyPath, value.ValueName, owner);
        foreach (var (first, second) in new[] { (AdvancedTweakService.Owner, "Frame"), ("Frame", AdvancedTweakService.Owner) })
        {
            Apply(2, first);
            Assert.Null(Revert(second));
            Apply(0x26, second);
            // The advanced group reverts first in both orders: the value stays with the frame tweak.
            Assert.Null(Revert(AdvancedTweakService.Owner));
            Assert.Null(Revert(AdvancedTweakService.Owner));
            Assert.Equal("2", Revert("Frame")?.Data);
            store.RemoveStrict(value.Hive, value.KeyPath, value.ValueName);
        }
    }
}
