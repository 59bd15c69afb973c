using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Plugins;
using RaldeTix.Services.TweakDb;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The rules of the dashboard, system optimization and plugin view models.</summary>
public sealed class NewPageViewModelTests
{
    private const ulong GB = 1024UL * 1024 * 1024;

    private static DashboardViewModel Dashboard(ulong available, Func<bool?> game, Func<bool, Task<TimerRecoveryStatus>>? timer = null,
        LowMemoryStatus? lowMemory = null, Func<Func<bool>, Task<DashboardShaderHealthResult>>? shader = null) =>
        new(() => new PhysicalMemoryReadResult(new PhysicalMemoryReading(16 * GB, available), ""), game, action => { action(); return true; },
            timer ?? (_ => Task.FromResult(new TimerRecoveryStatus { BcdReadable = true })),
            _ => Task.FromResult(lowMemory ?? new LowMemoryStatus(32 * GB)),
            shader ?? (_ => Task.FromResult(new DashboardShaderHealthResult(DashboardHealthState.Normal, "正常", false))));

    [Fact]
    public void Dashboard_offers_the_low_memory_page_when_memory_runs_short_or_a_low_memory_setting_needs_work()
    {
        var running = Dashboard(GB * 3 / 2, () => true);
        running.Start();
        Assert.Equal(DashboardHealthState.Warning, running.MemoryState);
        Assert.True(running.ShowMemoryRecovery);
        Assert.Equal("", running.LowMemoryText);
        running.Stop();

        var ready = new LowMemoryStatus(16 * GB, 3, true, true, true, true);
        var idle = Dashboard(10 * GB, () => false, lowMemory: ready);
        idle.Start();
        Assert.Equal(DashboardHealthState.Normal, idle.MemoryState);
        Assert.False(idle.ShowMemoryRecovery);
        Assert.Equal("低内存配置已就绪。", idle.LowMemoryText);
        idle.Stop();

        var sysMainOff = Dashboard(10 * GB, () => false, lowMemory: ready with { SysMainStart = 4, CompressionEnabled = false });
        sysMainOff.Start();
        Assert.True(sysMainOff.ShowMemoryRecovery);
        Assert.Equal("低内存配置待调整：SysMain、内存压缩", sysMainOff.LowMemoryText);
        sysMainOff.Stop();
    }

    [Fact]
    public void Dashboard_timer_card_follows_the_boot_configuration_and_keeps_recovery_open_after_a_failed_read()
    {
        var overridden = Dashboard(10 * GB, () => false, _ => Task.FromResult(new TimerRecoveryStatus { BcdReadable = true, PlatformTick = "Yes" }));
        overridden.Start();
        Assert.Equal(DashboardHealthState.Abnormal, overridden.TimerState);
        Assert.True(overridden.ShowTimerRecovery);

        var unreadable = Dashboard(10 * GB, () => false, _ => Task.FromResult(new TimerRecoveryStatus { BcdReadable = false }));
        unreadable.Start();
        Assert.Equal(DashboardHealthState.Warning, unreadable.TimerState);

        var clean = Dashboard(10 * GB, () => false);
        clean.Start();
        Assert.Equal(DashboardHealthState.Normal, clean.TimerState);
        Assert.False(clean.ShowTimerRecovery);

        var failed = Dashboard(10 * GB, () => false, _ => Task.FromException<TimerRecoveryStatus>(new IOException("bcdedit 不可用")));
        failed.Start();
        Assert.Equal(DashboardHealthState.CheckFailed, failed.TimerState);
        Assert.Equal("bcdedit 不可用", failed.TimerText);
        Assert.True(failed.ShowTimerRecovery);
        foreach (var vm in new[] { overridden, unreadable, clean, failed }) vm.Stop();
    }

    [Fact]
    public void Dashboard_shader_check_paused_by_the_game_runs_again_once_the_game_is_closed()
    {
        bool? running = true;
        int calls = 0;
        var vm = Dashboard(GB / 2, () => running, shader: canContinue =>
        {
            calls++;
            if (running != false) throw new OperationCanceledException();
            Assert.True(canContinue());
            return Task.FromResult(new DashboardShaderHealthResult(DashboardHealthState.Abnormal, "着色器缓存大小非默认", true));
        });
        vm.Start();
        Assert.True(vm.ShaderPaused);
        Assert.False(vm.ShowShaderRecovery);
        // Memory is abnormal (under 1 GB while running), so it leads the pause notice.
        Assert.StartsWith("可用内存严重不足；", vm.PausedText);

        running = null;
        vm.OnGameChanged();
        Assert.Equal(1, calls);

        running = false;
        vm.OnGameChanged();
        Assert.Equal(2, calls);
        Assert.False(vm.ShaderPaused);
        Assert.Equal("", vm.PausedText);
        Assert.Equal(DashboardHealthState.Abnormal, vm.ShaderState);
        Assert.True(vm.ShowShaderRecovery);
        vm.Stop();
    }

    private sealed class Backend
    {
        internal readonly List<(string Command, JsonElement Args)> Sent = [];
        internal Func<string, BackendResult> Answer = command => BackendResult.Ok(command, "完成", OperationResult.Ok("完成"));

        internal Task<BackendResult> Invoke(string command, object args, IProgress<string>? progress)
        {
            Sent.Add((command, JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions)));
            return Task.FromResult(Answer(command));
        }

        internal string[] Commands => [.. Sent.Select(s => s.Command)];
    }

    private static readonly BxItem Defender = new() { SectionId = "system", Name = "关闭 Defender 实时保护（组策略）" };
    private static readonly BxItem Throttling = new() { SectionId = "system", Name = "网络节流", Gears = ["系统默认", "关闭节流"] };

    private static SystemOptimizeState State(IReadOnlyList<char>? drives = null) => new(
        [Tweak(SystemTweak.MemoryCompression, true, false), Tweak(SystemTweak.MouseAccelerationOff, true, true),
            Tweak(SystemTweak.Prefetch, false, false), Tweak(SystemTweak.HardwareGpuScheduling, true, false),
            Tweak(SystemTweak.LowMemoryLegacyBackup, true, false)],
        [SystemTweak.MouseAccelerationOff], 8 * GB, "VBS 未启用。", [],
        [new(Defender, "系统与游戏", BxState.Off, null, null), new(Throttling, "系统与游戏", BxState.On, null, new BxGearInfo { Gears = ["系统默认", "关闭节流"], CurrentIndex = 1 }),
            new(new BxItem { SectionId = "system", Name = "SSD" }, "系统与游戏", BxState.Off, "系统盘类型未确认。", null),
            new(new BxItem { SectionId = "system", Name = "混合" }, "系统与游戏", BxState.Mixed, null, null)],
        [new(new BxServiceGroup { Id = "xbox", Name = "Xbox 服务", Services = ["XblAuthManager"] }, BxState.On, [])],
        new BxBackupStatus { Readable = true, Count = 2 }, new PagefileInfo { Summary = "虚拟内存：自动管理所有驱动器。" }, drives ?? ['C', 'D'], "");

    private static TweakStatus Tweak(SystemTweak tweak, bool known, bool optimized) =>
        new() { Tweak = tweak, DisplayName = tweak.ToString(), Description = "", StateKnown = known, IsOptimized = optimized, Detail = "" };

    private static SystemOptimizeViewModel System(Backend backend, Func<string?>? blocker = null, Func<SystemOptimizeState>? read = null)
    {
        var vm = new SystemOptimizeViewModel(null!, null!, null!, null!, backend.Invoke,
            () => Task.FromResult((read ?? (() => State()))()), blocker ?? (() => null));
        vm.Apply(State());
        return vm;
    }

    [Fact]
    public void System_rows_offer_only_the_changes_their_state_allows()
    {
        var vm = System(new Backend());
        // 8 GB hides memory compression, hardware GPU scheduling is never listed, and the low-memory
        // originals show only while backed up.
        Assert.Equal([SystemTweak.MouseAccelerationOff, SystemTweak.Prefetch], vm.Tweaks.Select(t => t.Tweak));
        Assert.False(vm.Tweaks[0].CanApply);
        Assert.True(vm.Tweaks[0].CanRestore);
        Assert.False(vm.Tweaks[1].CanApply);
        Assert.StartsWith("状态待确认", vm.Tweaks[1].StateText);

        var (off, gear, unavailable, mixed) = (vm.Items[0], vm.Items[1], vm.Items[2], vm.Items[3]);
        Assert.True(off.CanTurnOn && !off.CanTurnOff && off.IsToggle);
        Assert.True(gear.IsGear && !gear.IsToggle && gear.CanChangeGear && !gear.CanTurnOn && !gear.CanTurnOff);
        Assert.Equal(1, gear.GearIndex);
        Assert.False(unavailable.CanTurnOn || unavailable.CanTurnOff);
        Assert.Equal("不适用：系统盘类型未确认。", unavailable.StateText);
        Assert.True(mixed.CanTurnOn && mixed.CanTurnOff);
        Assert.True(vm.ServiceGroups[0].CanTurnOff && !vm.ServiceGroups[0].CanTurnOn);
        Assert.Equal("XblAuthManager", vm.ServiceGroups[0].ServicesText);
        Assert.True(vm.HasBackups);

        // The chosen drive survives a reload while it is still listed.
        vm.DriveIndex = 1;
        vm.Apply(State(['D', 'E']));
        Assert.Equal("D:", vm.Drives[vm.DriveIndex]);
        vm.Apply(State(['E']));
        Assert.Equal(0, vm.DriveIndex);
    }

    [Fact]
    public async Task System_security_item_runs_as_a_defender_batch_around_the_write()
    {
        var report = new DefenderPreflightReport { DefenderPresent = true, InitialRealTimeProtectionOn = true, DefenderOffTweakInBatch = true, SecurityItemNames = [Defender.Name] };
        var backend = new Backend();
        backend.Answer = command => command == "system.defender.preflight" ? BackendResult.Ok(command, "", report)
            : BackendResult.Ok(command, "完成", OperationResult.Ok("完成"));
        var vm = System(backend);
        string guidance = "";
        await vm.ApplyItemAsync(vm.Items[0], true, text => { guidance = text; return Task.FromResult(true); });
        Assert.Equal(["system.defender.preflight", "system.defender.exclusions.add", "system.bx.apply", "system.defender.post-apply"], backend.Commands);
        var batch = backend.Sent[0].Args.GetProperty("items")[0];
        Assert.Equal(Defender.Name, batch.GetProperty("name").GetString());
        Assert.True(batch.GetProperty("turnOn").GetBoolean());
        var apply = backend.Sent[2].Args;
        Assert.Equal(("system", Defender.Name, true), (apply.GetProperty("sectionId").GetString(), apply.GetProperty("name").GetString(), apply.GetProperty("turnOn").GetBoolean()));
        Assert.False(backend.Sent[3].Args.GetProperty("batchNotStarted").GetBoolean());
        Assert.Contains("实时保护当前开启", guidance);

        // Declined guidance writes nothing and releases the batch as not started.
        backend.Sent.Clear();
        await vm.ApplyItemAsync(vm.Items[0], true, _ => Task.FromResult(false));
        Assert.Equal(["system.defender.preflight", "system.defender.post-apply"], backend.Commands);
        Assert.True(backend.Sent[1].Args.GetProperty("batchNotStarted").GetBoolean());

        // A batch without security items is written alone.
        backend.Answer = command => BackendResult.Ok(command, "完成", command == "system.defender.preflight" ? null : OperationResult.Ok("已关闭"));
        backend.Sent.Clear();
        await vm.ApplyItemAsync(vm.Items[3], false, _ => throw new InvalidOperationException("不应询问"));
        Assert.Equal(["system.defender.preflight", "system.bx.apply"], backend.Commands);
        Assert.False(backend.Sent[1].Args.GetProperty("turnOn").GetBoolean());
        Assert.Equal("已关闭", vm.StatusText);
    }

    [Fact]
    public async Task System_choices_send_their_command_and_arguments_and_invalid_or_blocked_choices_send_nothing()
    {
        var backend = new Backend();
        string? blocker = "三角洲正在运行，系统优化仅供查看；请退出游戏后执行修改、还原或清理。";
        var vm = System(backend, () => blocker);
        await vm.RestoreAllAsync();
        Assert.Empty(backend.Sent);
        Assert.Equal(blocker, vm.StatusText);
        Assert.False(vm.CanWrite);

        blocker = null;
        await vm.ApplyGearAsync(vm.Items[1], 1);
        Assert.Empty(backend.Sent);
        await vm.ApplyGearAsync(vm.Items[1], 0);
        Assert.Equal(0, backend.Sent.Single(s => s.Command == "system.bx.gear.apply").Args.GetProperty("gearIndex").GetInt32());

        await vm.ApplyServiceGroupAsync(vm.ServiceGroups[0], false);
        var group = backend.Sent.Last().Args;
        Assert.Equal(("xbox", false), (group.GetProperty("groupId").GetString(), group.GetProperty("turnOn").GetBoolean()));

        vm.DriveIndex = 1;
        (vm.PagefileMinMb, vm.PagefileMaxMb) = (8192, 4096);
        await vm.SetPagefileAsync();
        Assert.DoesNotContain(backend.Commands, c => c == "system.pagefile.set");
        (vm.PagefileMinMb, vm.PagefileMaxMb) = (4096, 8192);
        await vm.SetPagefileAsync();
        var pagefile = backend.Sent.Last().Args;
        Assert.Equal(("D", 4096, 8192), (pagefile.GetProperty("driveLetter").GetString(), pagefile.GetProperty("minMb").GetInt32(), pagefile.GetProperty("maxMb").GetInt32()));
        await vm.RestorePagefileAsync(original: true);
        await vm.RestorePagefileAsync(original: false);
        Assert.Equal(["system.pagefile.restore-original", "system.pagefile.restore-auto"], backend.Commands[^2..]);

        vm.OptimizeUltimatePower = vm.OptimizeMouse = vm.OptimizePurge = false;
        await vm.RunOptimizeAsync();
        Assert.DoesNotContain(backend.Commands, c => c == "system.optimize.run");
        vm.OptimizeMouse = true;
        await vm.RunOptimizeAsync();
        var optimize = backend.Sent.Single(s => s.Command == "system.optimize.run").Args;
        Assert.Equal((false, true, false), (optimize.GetProperty("ultimatePower").GetBoolean(),
            optimize.GetProperty("disableMouseAcceleration").GetBoolean(), optimize.GetProperty("purgeStandbyList").GetBoolean()));
    }

    [Fact]
    public async Task System_reads_results_that_carry_no_operation_result()
    {
        var backend = new Backend
        {
            Answer = command => command switch
            {
                "system.bx.restore-all" => new BackendResult("partial", command, "已恢复 1 项，失败 1 项。", [], true, null),
                "system.processes.scan" => BackendResult.Ok(command, "", new List<BackgroundProcessDto>
                    { new(10, 1, @"C:\A\a.exe", "a", 100, "后台应用"), new(11, 1, @"C:\B\b.exe", "b", 50, "窗口应用") }),
                "system.processes.kill" => new BackendResult("partial", command, "完成 1/1 项。", [new("10", "ok", "")], false, null),
                _ => BackendResult.Failed(command, "拒绝"),
            }
        };
        var vm = System(backend);
        await vm.RestoreAllAsync();
        Assert.Equal("已恢复 1 项，失败 1 项。 结果待核对，请到设置中的未确认操作入口核对，原始备份保留。", vm.StatusText);

        await vm.ScanProcessesAsync();
        Assert.Equal(2, vm.Processes.Count);
        await vm.ProcessSelectedAsync(trim: false);
        Assert.Equal("请先选择进程。", vm.ProcessText);
        Assert.DoesNotContain(backend.Commands, c => c == "system.processes.kill");
        vm.Processes[0].IsSelected = true;
        await vm.ProcessSelectedAsync(trim: false);
        var killed = backend.Sent.Last().Args.GetProperty("processes");
        Assert.Equal(10, Assert.Single(killed.EnumerateArray()).GetProperty("pid").GetInt32());
        Assert.Equal("b", Assert.Single(vm.Processes).Process.Name);

        await vm.PurgeMemoryAsync();
        Assert.StartsWith("清空待备内存未完成：拒绝", vm.StatusText);
    }

    [Fact]
    public void Plugins_list_what_the_host_holds_and_describe_a_run_status()
    {
        Assert.Equal("没有已安装的插件。", new PluginViewModel([]).EmptyText);
        var pending = new PluginViewModel(["sample.plugin"]);
        var item = Assert.Single(pending.Items);
        Assert.True(item.IsPendingRestore);
        Assert.Equal("", pending.EmptyText);

        Assert.Equal("插件未运行。", PluginViewModel.RunStatusText(null));
        Assert.Equal("已与插件进程失去联系：超时", PluginViewModel.RunStatusText(new(true, false, true, true, true, "超时")));
        Assert.Equal("插件进程已退出。", PluginViewModel.RunStatusText(new(true, false, false, false, false, "")));
        Assert.Equal("常驻运行中。", PluginViewModel.RunStatusText(new(true, true, true, false, true, "")));
        Assert.Equal("正在连接插件会话。", PluginViewModel.RunStatusText(new(true, false, true, false, false, "")));
    }
}
