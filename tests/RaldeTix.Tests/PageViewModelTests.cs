using System.Buffers.Binary;
using System.Text;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.Services.CrashDiagnostics;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The existing pages' view models and the types their code-behind uses, through fakes of the services they call.</summary>
public sealed class PageViewModelTests
{
    /// <summary>
    /// Records call names. Hibernate and the AC/DC policy setter throw, so any use of them by the
    /// lab fails the test.
    /// </summary>
    private sealed class Power : IPowerService
    {
        public List<string> Calls { get; } = [];
        public List<PowerSchemeInfo> Schemes { get; set; } = [];
        public List<HeteroPolicyInfo> Policies { get; set; } = [];
        public Task<List<PowerSchemeInfo>> GetSchemesAsync() => Task.FromResult(Schemes);
        public Task<OperationResult> SetSchemeAsync(string schemeGuid) => Call("scheme:" + schemeGuid);
        public Task<OperationResult> ImportNoPowerSaveSchemeAsync() => Call("import");
        public Task<OperationResult> EnsureNoPowerSaveSchemeNameAsync() => Call("name");
        public Task<bool> IsHibernateEnabledAsync() => throw new NotSupportedException();
        public Task<OperationResult> SetHibernateAsync(bool enable) => throw new NotSupportedException();
        public Task<List<HeteroPolicyInfo>> GetHeteroPoliciesAsync() => Task.FromResult(Policies);
        public Task<OperationResult> SetHeteroPolicyAsync(string settingGuid, int value) => Call($"hetero:{settingGuid}={value}");
        public Task<OperationResult> SetHeteroPolicyValuesAsync(string settingGuid, int acValue, int dcValue) => throw new NotSupportedException();
        public Task<OperationResult> PreferIntelPcoresAsync() => Call("prefer");
        public Task<OperationResult> RestoreIntelPcoresAsync() => Call("restore");
        private Task<OperationResult> Call(string call) { Calls.Add(call); return Task.FromResult(OperationResult.Ok(call)); }
    }

    /// <summary>Like the procman service, the CCD flags follow each command.</summary>
    private sealed class Ccd(ProcmanTopologyResult? topology) : IProcmanCcdService
    {
        public List<string> Calls { get; } = [];
        public Task<ProcmanTopologyResult?> GetTopologyAsync(CancellationToken ct = default) => Task.FromResult(topology);
        /// <summary>
        /// The static flag is set before the call is recorded, so the view model sees the new state
        /// right after the command returns.
        /// </summary>
        public Task<OperationResult> ApplyDualCcdAsync(int gameCcdIndex, CancellationToken ct = default) { CpuFrameStatusState.DualCcdSchedulingActive = true; return Call("dual:" + gameCcdIndex); }
        public Task<OperationResult> RevertDualCcdAsync(CancellationToken ct = default) { CpuFrameStatusState.DualCcdSchedulingActive = false; return Call("dual-revert"); }
        public Task<OperationResult> ApplySingleCcdAsync(CancellationToken ct = default) { CpuFrameStatusState.SingleCcdExcludeActive = true; return Call("single"); }
        public Task<OperationResult> RevertSingleCcdAsync(CancellationToken ct = default) { CpuFrameStatusState.SingleCcdExcludeActive = false; return Call("single-revert"); }
        public Task RefreshCcdStateAsync(CancellationToken ct = default) => Task.CompletedTask;
        private Task<OperationResult> Call(string call) { Calls.Add(call); return Task.FromResult(OperationResult.Ok(call)); }
    }

    private sealed class Shader : IShaderService
    {
        /// <summary>
        /// The default status is an NVIDIA driver in the Ok state.
        /// </summary>
        public ShaderStatus Status { get; set; } = new() { IsNvidia = true, DriverVersion = "621.05", DriverState = ShaderDriverState.Ok };
        public ShaderDiagnosis Diagnosis { get; set; } = new() { Level = ShaderDiagLevel.Good, Summary = "缓存正常", Details = [], Advice = "" };
        public List<ManualAsdStartArgs> Started { get; } = [];
        public Task<ShaderStatus> GetStatusAsync() => Task.FromResult(Status);
        public Task<OperationResult> ClearPsoCacheAsync() => Task.FromResult(OperationResult.Ok("已清理"));
        public Task<ShaderDiagnosis> DiagnoseAsync() => Task.FromResult(Diagnosis);
        public Task<ManualAsdSession> StartManualAsdAsync(ManualAsdStartArgs args)
        {
            Started.Add(args);
            return Task.FromResult(new ManualAsdSession { Id = "new", Stage = ManualAsdStage.Warmup, Message = "清理完成，请进入游戏预热。" });
        }
    }

    /// <summary>
    /// Answers only the shader cache clean. Scan and general clean throw if they are ever reached.
    /// </summary>
    private sealed class Cleanup(ShaderCacheCleanupResult result) : ICleanupService
    {
        public Task<List<CleanupTarget>> ScanAsync() => throw new NotSupportedException();
        public Task<(double FreedMb, List<string> Skipped)> CleanAsync(IProgress<string>? progress = null) => throw new NotSupportedException();
        public Task<ShaderCacheCleanupResult> CleanShaderCachesAsync(IProgress<string>? progress = null, CancellationToken token = default) => Task.FromResult(result);
    }

    private sealed class Runtime : IRuntimeGuardService
    {
        public List<string> Calls { get; } = [];
        public RuntimeGuardStatus Status { get; set; } = new();
        /// <summary>
        /// Counts status reads. The guard test expects one read for the load and one after each
        /// command.
        /// </summary>
        public int Reads { get; private set; }
        public Task<RuntimeGuardStatus> GetStatusAsync() { Reads++; return Task.FromResult(Status); }
        public Task<OperationResult> EnableAsync() => Call("enable");
        public Task<OperationResult> DisableAsync() => Call("disable");
        public Task<OperationResult> SelectModeAsync(RuntimeGuardMode mode) => Call("mode:" + mode);
        public Task<OperationResult> CleanupLegacyIfeoAsync(IReadOnlyList<RuntimeGuardLegacyEntry> confirmedEntries) => Call("cleanup:" + string.Join(",", confirmedEntries.Select(e => e.Name)));
        public Task<OperationResult> RepairLegacyUe4AclAsync(string expectedPath) => Call("ue4");
        /// <summary>
        /// Returns null. The test checks only the mode and baseline recorded.
        /// </summary>
        public Task<Vc14ReinstallPreview> Preview14RepairAsync(Vc14RepairMode mode, bool allowTemporaryInstaller, Vc14Baseline baseline)
        { Calls.Add($"preview:{mode}:{baseline}"); return Task.FromResult<Vc14ReinstallPreview>(null!); }
        private Task<OperationResult> Call(string call) { Calls.Add(call); return Task.FromResult(OperationResult.Ok(call)); }
    }

    /// <summary>
    /// Two threads per core: index 5 is core 2, thread 1. Every CPU is in group 0.
    /// </summary>
    private static ProcmanLogicalCpu Cpu(int index, int? ccd = null, uint? l3 = null, string kind = "")
        => new() { Group = 0, Index = index, Core = index / 2, Thread = index % 2, ThreadCount = 2, Ccd = ccd, L3Bytes = l3, CoreKind = kind };

    private static ProcmanTopologyResult Topology(string name, IEnumerable<ProcmanLogicalCpu> cpus)
    {
        var list = cpus.ToList();
        // The group mask ORs in 1 << Index. Sixteen CPUs give 0xFFFF. An index of 64 or more would
        // wrap, since a ulong shift uses only the low six bits of its count.
        return new() { ProcessorName = name, Processors = list, Groups = [new(0, list.Aggregate(0UL, (m, c) => m | 1UL << c.Index))] };
    }

    [Fact]
    public async Task Lab_topology_decides_the_cards_and_the_larger_cache_is_the_default_game_ccd()
    {
        // CPUs 0–7 form CCD0 with 32 MB of L3 (32 << 20 bytes) and CPUs 8–15 form CCD1 with 96 MB.
        // The larger cache makes CCD1 the default.
        var amd = new LabViewModel(new Power(), new Ccd(Topology("AMD Ryzen 9 7950X3D",
            Enumerable.Range(0, 16).Select(i => Cpu(i, i / 8, i < 8 ? 32u << 20 : 96u << 20)))));
        await amd.LoadAsync();
        Assert.True(amd.ShowDualCcd && amd.ShowCcdJudge);
        Assert.False(amd.ShowSingleCcd || amd.ShowIntelPcores);
        Assert.Equal(["CCD0（L3 32 MB）", "CCD1（L3 96 MB）"], amd.DualCcdChoices);
        Assert.Equal(1, amd.DualCcdGameCcdIndex);
        Assert.Equal("CCD1：组 0：CPU 8–15 · L3 96 MB", amd.CcdItems[1].Text);

        // P and E core kinds select the Intel cards instead of the CCD ones.
        var intel = new LabViewModel(new Power(), new Ccd(Topology("Intel Core i7-13700K",
            Enumerable.Range(0, 8).Select(i => Cpu(i, kind: i < 4 ? "P" : "E")))));
        await intel.LoadAsync();
        Assert.True(intel.ShowIntelPcores && intel.ShowSingleCcd);
        Assert.False(intel.ShowDualCcd || intel.ShowCcdJudge);

        // A null topology shows none of the cards.
        var unknown = new LabViewModel(new Power(), new Ccd(null));
        await unknown.LoadAsync();
        Assert.False(unknown.ShowDualCcd || unknown.ShowSingleCcd || unknown.ShowIntelPcores);
    }

    [Fact]
    public async Task Lab_ccd_commands_follow_the_schedule_the_module_holds()
    {
        // These flags are static and the Ccd fake sets them, so each test must start from a known
        // state.
        CpuFrameStatusState.DualCcdSchedulingActive = CpuFrameStatusState.SingleCcdExcludeActive = false;
        // Both CCDs have the same L3, so the game CCD is chosen by hand below.
        var ccd = new Ccd(Topology("AMD Ryzen 9 7950X", Enumerable.Range(0, 16).Select(i => Cpu(i, i / 8, 32u << 20))));
        var lab = new LabViewModel(new Power(), ccd);
        await lab.LoadAsync();
        lab.FrameModeActive = false;
        // Apply mode 1 registers with the frame mode, and the frame mode is off here.
        lab.DualCcdApplyModeIndex = 1;
        // Registering with the frame mode waits for the frame mode.
        Assert.False(lab.DualCcdApplyEnabled);
        lab.DualCcdApplyModeIndex = 0;
        lab.DualCcdGameCcdIndex = 1;

        Assert.Equal("dual:1", (await lab.ApplyDualCcdAsync())!.Message);
        Assert.True(lab.DualCcdRevertEnabled);
        Assert.False(lab.DualCcdApplyEnabled || lab.SingleCcdApplyEnabled);
        // While dual-CCD scheduling is active, excluding CPU0 returns null and sends nothing. The
        // call list confirms this.
        Assert.Null(await lab.ExcludeCpu0Async());
        Assert.NotNull(await lab.RevertDualCcdAsync());
        Assert.NotNull(await lab.ExcludeCpu0Async());
        Assert.True(lab.SingleCcdRestoreEnabled && !lab.DualCcdApplyEnabled);
        Assert.Equal(["dual:1", "dual-revert", "single"], ccd.Calls);
    }

    [Fact]
    public async Task Lab_power_plan_and_policies_send_only_what_the_user_chose()
    {
        string setting = PowerService.HeteroSettings[0].Setting.ToString();
        // Only the policy whose GUID is in HeteroSettings becomes an item, so the one named
        // "other" is dropped.
        var power = new Power
        {
            Policies = [new() { SettingGuid = setting, Name = "长线程", AcValue = 2, DcValue = 2 }, new() { SettingGuid = "other", Name = "?", AcValue = 1 }]
        };
        var lab = new LabViewModel(power, new Ccd(null));
        await lab.LoadAsync();
        var policy = Assert.Single(lab.HeteroItems);
        // AcValue 2 selects index 2.
        Assert.Equal(2, policy.SelectedIndex);
        // The binding's own selection of the value read writes nothing.
        await lab.ApplyHeteroPolicyAsync(policy);
        policy.SelectedIndex = 5;
        await lab.ApplyHeteroPolicyAsync(policy);
        // Importing also sends the name step right after it.
        await lab.ImportSchemeAsync();
        // With correctWhenHardwareLocked the call ends in the restore command, not the prefer one.
        await lab.SetIntelPcorePreferenceAsync(correctWhenHardwareLocked: true);
        Assert.Equal([$"hetero:{setting}=5", "import", "name", "restore"], power.Calls);
    }

    [Fact]
    public async Task Shader_load_reads_the_cache_sizes_and_the_driver()
    {
        var shader = new Shader { Status = new() { IsNvidia = true, DriverVersion = "596.02", DriverState = ShaderDriverState.ProblemSeries, DriverAdvice = "请换驱动", IsGameRunning = true } };
        // A custom global size of 10240 marks the cache as non-default. The inherited game scope
        // shows its display text.
        var report = new NvShaderCacheReport { Scopes = [new("全局设置", "custom", 10240, "10 GB"), new("三角洲程序设置", "inherited", null, "沿用全局")] };
        var gpu = new NvGpuEnvironmentInfo { IsNvidia = true, GpuName = "RTX", NvApiAvailable = true, DrsFilesExist = true, DrsFilesLocked = false, ShaderCache = report };
        // The context factory throws, so manual ASD cannot start and the exception text is shown.
        var vm = new ShaderViewModel(() => shader, () => new Cleanup(new()), () => Task.FromResult(gpu),
            new ManualAsdStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), _ => throw new IOException("无驱动"));
        await vm.LoadAsync();
        Assert.True(vm.ShaderCacheNonDefault);
        Assert.False(vm.ShaderCacheCheckFailed);
        Assert.Equal("全局设置：10 GB", vm.ShaderCacheGlobalText);
        Assert.Equal("三角洲程序设置：沿用全局", vm.ShaderCacheGameText);
        Assert.Equal(InfoBarSeverity.Error, vm.DriverAdviceSeverity);
        Assert.False(vm.ClearEnabled || vm.CanCleanSystem || vm.CanStartManualAsd);
        Assert.Contains("无驱动", vm.ManualAsdText);

        // A card that is not NVIDIA has no cache report, which reads as neither non-default nor a
        // failed check.
        var amd = new NvGpuEnvironmentInfo { IsNvidia = false, GpuName = "", NvApiAvailable = false, DrsFilesExist = false, DrsFilesLocked = false };
        var plain = new ShaderViewModel(() => new Shader(), () => new Cleanup(new()), () => Task.FromResult(amd),
            new ManualAsdStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), _ => throw new IOException());
        await plain.LoadAsync();
        Assert.False(plain.ShaderCacheNonDefault || plain.ShaderCacheCheckFailed);
        Assert.True(plain.ClearEnabled);
    }

    [Fact]
    public async Task Shader_manual_asd_enables_by_stage_and_starts_with_the_confirmed_context()
    {
        // A fresh directory for each run, so no session saved earlier leaks in.
        var root = Directory.CreateTempSubdirectory().FullName;
        var selection = GameInstallationScope.Select([Path.Combine(root, "game")], null, all: true, sharedConfirmed: true);
        var context = new ManualAsdContext(true, "driver", "owner", selection, [], Path.Combine(root, "D3DSCache"));
        var store = new ManualAsdStore(Path.Combine(root, "ManualAsd"));
        var shader = new Shader();
        var gpu = new NvGpuEnvironmentInfo { IsNvidia = false, GpuName = "", NvApiAvailable = false, DrsFilesExist = false, DrsFilesLocked = false };
        var vm = new ShaderViewModel(() => shader, () => new Cleanup(new()), () => Task.FromResult(gpu), store, _ => context);

        await vm.LoadAsync();
        Assert.True(vm.CanStartManualAsd);
        Assert.False(vm.CanFinishManualAsd || vm.CanCancelManualAsd);

        // A session still cleaning offers only cancel.
        store.Save(new ManualAsdSession { Id = "s", Owner = "owner", DriverKey = "driver", Selection = selection, SystemRoot = context.SystemRoot,
            Stage = ManualAsdStage.CleaningCache, Message = "正在清理" });
        await vm.LoadAsync();
        Assert.False(vm.CanStartManualAsd || vm.CanFinishManualAsd);
        Assert.True(vm.CanCancelManualAsd);

        store.Save(new ManualAsdSession { Id = "s", Owner = "other", DriverKey = "driver", Selection = selection, SystemRoot = context.SystemRoot, Stage = ManualAsdStage.Warmup });
        await vm.LoadAsync();
        // A session of another owner reads as expired, so only a new start is offered.
        Assert.True(vm.CanStartManualAsd && !vm.CanFinishManualAsd);

        await vm.StartManualAsdAsync(selection);
        var sent = Assert.Single(shader.Started);
        // The start carries the id of the confirmed context together with the very selection
        // passed in.
        Assert.Equal(ManualAsdStore.ContextId(context), sent.ExpectedContextId);
        Assert.Same(selection, sent.Selection);
        Assert.True(vm.CanFinishManualAsd);
        Assert.Equal("清理完成，请进入游戏预热。", vm.ManualAsdText);
    }

    [Fact]
    public async Task Shader_results_read_the_diagnosis_levels_and_the_clean_outcome()
    {
        var shader = new Shader { Diagnosis = new() { Level = ShaderDiagLevel.Cold, Summary = "未预热", Details = ["PSOCache 0 个文件"], Advice = "进入游戏预热" } };
        ShaderViewModel With(ShaderCacheCleanupResult clean) => new(() => shader, () => new Cleanup(clean),
            () => throw new IOException(), new ManualAsdStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), _ => throw new IOException());
        var vm = With(new());
        await vm.DiagnoseAsync();
        Assert.Equal(ShaderDiagLevel.Cold, vm.DiagLevel);
        // The text joins the level prefix, the summary, each detail and the advice with newlines.
        Assert.Equal("缓存尚未预热：未预热\nPSOCache 0 个文件\n进入游戏预热", vm.DiagText);

        // One failed item out of three deleted makes the result partial. The skipped names follow
        // the message line by line.
        var partial = await With(new() { DeletedFiles = 3, FailedItems = 1, VerificationComplete = true, Message = "部分占用", Skipped = ["a.bin"] }).CleanSystemShadersAsync();
        Assert.True(partial!.IsPartial && !partial.Success);
        Assert.Equal("部分占用\na.bin", partial.Message);
        var complete = await With(new() { DeletedFiles = 3, VerificationComplete = true }).CleanSystemShadersAsync();
        Assert.True(complete!.Success && !complete.IsPartial);
        // A cancelled clean is neither success nor partial.
        var failed = await With(new() { Cancelled = true }).CleanSystemShadersAsync();
        Assert.False(failed!.Success || failed.IsPartial);
    }

    [Fact]
    public async Task Runtime_guard_reads_its_state_and_sends_the_chosen_command()
    {
        // An IFEO total equal to the Full scope's length reads as mode index 1.
        var service = new Runtime { Status = new() { IfeoApplied = true, IfeoTotal = GuardProtectionInspection.Scope(RuntimeGuardMode.Full).Length, ScopeManagedCount = 11 } };
        var vm = new RuntimeViewModel(() => service, () => [new("vc_redist.x64.exe", "f")]);
        await vm.LoadGuardAsync();
        Assert.True(vm.GuardIsEnabled && vm.GuardToggleEnabled);
        Assert.Equal(1, vm.GuardModeIndex);

        await vm.SetGuardAsync(false);
        await vm.ChangeGuardModeAsync(0);
        await vm.ForceCleanupGuardAsync();
        Assert.Equal(["disable", "mode:BasicV14", "cleanup:vc_redist.x64.exe"], service.Calls);
        Assert.Equal(4, service.Reads);

        // A pending restore disables the toggle and reads as off.
        service.Status = new() { IfeoTotal = GuardProtectionInspection.Scope(RuntimeGuardMode.BasicV14).Length, IfeoRestorePending = true };
        await vm.LoadGuardAsync();
        Assert.Equal(0, vm.GuardModeIndex);
        Assert.False(vm.GuardToggleEnabled || vm.GuardIsEnabled);
        // While a repair is busy, enabling fails without sending a command.
        vm.RepairIsBusy = true;
        Assert.False((await vm.SetGuardAsync(true)).Success);
        Assert.DoesNotContain("enable", service.Calls);
    }

    [Fact]
    public async Task Runtime_repairs_wait_for_the_driver_check_and_use_the_chosen_baseline()
    {
        var service = new Runtime();
        var vm = new RuntimeViewModel(() => service, () => []);
        // Baseline actions stay off until the driver check completes, and again while a repair
        // runs.
        vm.BeginBaselineDriverCheck();
        Assert.False(vm.CanUseBaselineActions);
        vm.CompleteBaselineDriverCheck(has596Series: true, driverUnknown: false);
        Assert.True(vm.CanUseBaselineActions);
        Assert.Contains("596", vm.BaselineDriverNotice);
        vm.RepairIsBusy = true;
        Assert.False(vm.CanUseBaselineActions);

        // Index 1 selects the V152 baseline, labelled 14.52.
        vm.BaselineIndex = 1;
        Assert.Equal("继续安装 14.52", vm.ContinueInstallLabel);
        await vm.PreviewRepairAsync(Vc14RepairMode.Install, false);
        Assert.Equal([$"preview:{Vc14RepairMode.Install}:{Vc14Baseline.V152}"], service.Calls);
    }

    [Fact]
    public void Runtime_results_leave_guidance_only_when_something_remains_to_do()
    {
        var vm = new RuntimeViewModel(() => new Runtime(), () => []);
        Assert.Equal("完成", vm.RecordRepairResult(OperationResult.Ok("完成"), cancelled: false));
        Assert.False(vm.HasManualRepairGuidance);

        // The reboot and unconfirmed lines follow the message in that order, and the guidance text
        // ends the returned text.
        var unknown = vm.RecordRepairResult(new OperationResult { Message = "超时", OutcomeUnknown = true, RequiresReboot = true }, cancelled: false);
        Assert.StartsWith("超时\n需要重启电脑后生效。\n结果未确认", unknown);
        Assert.Contains("核对操作记录", vm.ManualRepairGuidanceText);
        Assert.Contains("重启电脑", vm.ManualRepairGuidanceText);
        Assert.EndsWith(vm.ManualRepairGuidanceText, unknown);

        // A plain failure asks for a new preview, and a cancelled one reports that a stop was
        // requested.
        vm.RecordRepairResult(OperationResult.Fail("依赖阻止"), cancelled: false);
        Assert.Contains("重新预览", vm.ManualRepairGuidanceText);
        vm.RecordRepairResult(OperationResult.Fail("已停止"), cancelled: true);
        Assert.StartsWith("已请求停止", vm.ManualRepairGuidanceText);
        // A blocker becomes the status text and leaves guidance in place.
        vm.RecordRepairBlocker("安装器忙");
        Assert.Equal("安装器忙", vm.RepairStatusText);
        Assert.True(vm.HasManualRepairGuidance);
    }

    [Fact]
    public void ProcmanPropertyView_reads_the_detail_as_the_process_page_shows_it()
    {
        ProcmanCapabilityInfo Cap(string name, string value, string support = "supported", string error = "")
            => new() { Capability = name, CurrentValue = value, Support = support, Error = error };
        var view = ProcmanPropertyView.From(new ProcmanDetailResult
        {
            IdentityOk = true,
            Capabilities =
            [
                Cap("priority", "High"), Cap("affinity", "g0:0xF"), Cap("cpuSet", "(系统默认)"), Cap("ioPriority", "VeryLow"),
                Cap("memoryPriority", "3"), Cap("gpuPriority", "", "access_denied", "拒绝访问"), Cap("gpuPreference", "高性能"),
                Cap("priorityBoost", "False"), Cap("ecoQos", "eco:1:1")
            ]
        });
        // "High" maps to 0x80, the Windows HIGH_PRIORITY_CLASS value.
        Assert.Equal(0x80, view.PriorityClass);
        Assert.Equal("非常低", view.IoPriority);
        Assert.Equal(3, view.MemoryPriority);
        // A denied read gives -1 and marks the view as permission denied.
        Assert.Equal(-1, view.GpuPriority);
        Assert.Equal(("关闭", "开启"), (view.PriorityBoost, view.EcoQos));
        // The system default reads as unset, with an empty mask.
        Assert.Equal(("未设置", ""), (view.CpuSetState, view.CpuSetMask));
        Assert.True(view.Access.PermissionDenied);

        var set = ProcmanPropertyView.From(new ProcmanDetailResult { IdentityOk = true, Capabilities = [Cap("cpuSet", "g0:0x3"), Cap("ecoQos", "eco:1:0")] });
        // Without a priority capability the class stays 0.
        Assert.Equal(("已设置", "g0:0x3", "关闭", 0, false), (set.CpuSetState, set.CpuSetMask, set.EcoQos, set.PriorityClass, set.Access.PermissionDenied));
        var gone = ProcmanPropertyView.From(new ProcmanDetailResult { IdentityOk = false, IdentityError = "已退出" });
        Assert.Equal((false, "已退出"), (gone.IdentityOk, gone.IdentityError));
    }

    [Fact]
    public void Process_displays_summarize_masks_and_priority_values()
    {
        // 0xF3 sets bits 0, 1 and 4–7, giving CPU 0–1, 4–7. The top bit of a 64-bit mask is CPU
        // 63.
        Assert.Equal("组 0：CPU 0–1、4–7；组 1：CPU 63", AffinityDisplay.SummarizeActual("g0:0xF3; g1:0x8000000000000000"));
        Assert.Equal("(系统默认)", AffinityDisplay.SummarizeActual("(系统默认)"));
        Assert.Equal("未读取", AffinityDisplay.SummarizeActual(""));
        // 0x8000 is ABOVE_NORMAL_PRIORITY_CLASS. Unknown values are shown in hex.
        Assert.Equal(("高于正常", "0x1234"), (ProcessPriorityDisplay.Priority(0x8000), ProcessPriorityDisplay.Priority(0x1234)));
        Assert.Equal(("中等", "未读取"), (ProcessPriorityDisplay.Memory(3), ProcessPriorityDisplay.Memory((int?)null)));
    }

    [Fact]
    public void KernelDumpReader_reads_the_fixed_header_of_both_layouts()
    {
        var time = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        // 64-bit layout: machine 0x8664 (x64) at 0x30, code at 0x38, four 8-byte arguments from
        // 0x40, dump type at 0xF98 and FILETIME at 0xFA8.
        var wide = new byte[0x2000];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(wide, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(wide.AsSpan(0x30), 0x8664);
        BinaryPrimitives.WriteUInt32LittleEndian(wide.AsSpan(0x38), 0x133);
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt64LittleEndian(wide.AsSpan(0x40 + 8 * i), 0xFFFF_F800_0000_0000UL + (ulong)i);
        BinaryPrimitives.WriteUInt32LittleEndian(wide.AsSpan(0xF98), 4);
        BinaryPrimitives.WriteInt64LittleEndian(wide.AsSpan(0xFA8), time.ToFileTime());
        var dump = KernelDumpReader.Parse("a.dmp", wide);
        Assert.Equal((0x133u, "x64", "PAGEDU64 · 小型内存转储", (DateTimeOffset?)time), (dump.Code, dump.Architecture, dump.Format, dump.CrashTime));
        Assert.Equal(0xFFFF_F800_0000_0003UL, dump.Args[3]);

        // 32-bit layout: machine 0x14C at 0x20, code at 0x28, and 4-byte arguments from 0x2C, so
        // the 7 at 0x34 is Args[2].
        var narrow = new byte[0x1000];
        Encoding.ASCII.GetBytes("PAGEDUMP").CopyTo(narrow, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(narrow.AsSpan(0x20), 0x14C);
        BinaryPrimitives.WriteUInt32LittleEndian(narrow.AsSpan(0x28), 0xD1);
        BinaryPrimitives.WriteUInt32LittleEndian(narrow.AsSpan(0x34), 7);
        BinaryPrimitives.WriteUInt32LittleEndian(narrow.AsSpan(0xF88), 1);
        dump = KernelDumpReader.Parse("b.dmp", narrow);
        Assert.Equal((0xD1u, "x86", "PAGEDUMP · 完整内存转储", (DateTimeOffset?)null), (dump.Code, dump.Architecture, dump.Format, dump.CrashTime));
        Assert.Equal([0UL, 0UL, 7UL, 0UL], dump.Args);

        // An MDMP signature is rejected, and so is a 64-bit header cut to 0x800 bytes.
        Assert.Throws<InvalidDataException>(() => KernelDumpReader.Parse("c.dmp", Encoding.ASCII.GetBytes("MDMP").Concat(new byte[0x1000]).ToArray()));
        Assert.Throws<InvalidDataException>(() => KernelDumpReader.Parse("d.dmp", wide[..0x800]));
    }

    [Fact]
    public void ClockValueInput_accepts_milliseconds_within_the_paths_range()
    {
        // Milliseconds become 100 ns units: 0.5 gives 5000 and 15.625 gives 156250. Spaces are
        // trimmed.
        Assert.True(ClockValueInput.TryParse(" 0.5 ", experimental: true, out var half));
        Assert.Equal(5000u, half);
        Assert.True(ClockValueInput.TryParse("15.6250", experimental: false, out var top));
        Assert.Equal(156250u, top);
        // Experimental input stops at 1.0 ms, the other path rejects 0.4999, and a fifth decimal,
        // a comma or a sign is refused.
        Assert.False(ClockValueInput.TryParse("1.0001", experimental: true, out _));
        Assert.False(ClockValueInput.TryParse("0.4999", experimental: false, out _));
        Assert.False(ClockValueInput.TryParse("1.00001", experimental: false, out _));
        Assert.False(ClockValueInput.TryParse("1,5", experimental: false, out _));
        Assert.False(ClockValueInput.TryParse("-1", experimental: false, out _));
    }

    [Fact]
    public void BugFeedbackService_single_and_multi_keep_only_visible_text()
    {
        // Single turns the line break into a space and drops zero-width and control characters.
        Assert.Equal("标题 下一行", BugFeedbackService.Single("标题\r\n下一行\u200B\u0007"));
        // Multi keeps newlines, tabs and the emoji but drops the bidi override.
        Assert.Equal("第一行\n\t第二行😀", BugFeedbackService.Multi("第一行\r\n\t第二行\u202E😀"));
    }

    [Fact]
    public void GpuShaderGuidanceSession_dismisses_only_the_revision_shown()
    {
        // Dismissing an old revision is ignored. The count of three is two publishes plus the one
        // dismiss that took effect.
        var session = new GpuShaderGuidanceSession();
        int changes = 0;
        session.Changed += () => changes++;
        session.Publish("驱动已更换");
        var shown = session.Current!.Revision;
        session.Publish("显卡已更换");
        session.Dismiss(shown);
        Assert.Equal("显卡已更换", session.Current!.Message);
        session.Dismiss(session.Current.Revision);
        Assert.Null(session.Current);
        Assert.Equal(3, changes);
    }
}
