using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The NVIDIA settings and GPU pages' view models: what they enable, what they send for a choice and how they read the answers.</summary>
public sealed class NvSettingsGpuOptimizeTests
{
    /// <summary>
    /// Setting ids the tests pick rows by. Row throws unless exactly one row carries the id, so
    /// each must be in the catalog the fake returns.
    /// </summary>
    private const uint SrPreset = 283385331, SrScale = 283385333, AnisoLevel = 270426537, RebarV1 = 983226, RebarV2 = 784929;

    /// <summary>The gpu client as the pages see it, answering from fields and recording what is sent.</summary>
    private sealed class FakeNv : INvProfileService
    {
        /// <summary>
        /// By default this is an NVIDIA card with NVAPI, present and unlocked DRS files and driver
        /// 62101. A test replaces only the field it varies.
        /// </summary>
        public NvGpuEnvironmentInfo Environment = Env();
        public Dictionary<uint, (bool HasOverride, uint Value)> Values = [];
        public List<(IReadOnlyList<(uint Id, uint? Value)> Changes, bool Accepted)> Applied = [];
        public List<bool> Locks = [];
        /// <summary>
        /// This default detail is what the container test expects DlssText to show after the
        /// container read has failed.
        /// </summary>
        public NvDlssIndicatorStatus Dlss = new(false, true, "当前：已关闭。", 0);
        public List<bool> DlssSets = [];
        /// <summary>
        /// A delegate rather than a value, so a test can swap in a read that throws.
        /// </summary>
        public Func<NvDisplayContainerStatus> Container = () => new("当前：自动 · 运行中。", "F1", false);
        public List<NvDisplayContainerChange> ContainerChanges = [];

        public Task<NvGpuEnvironmentInfo> GetEnvironmentAsync() => Task.FromResult(Environment);
        public IReadOnlyList<NvSettingDef> GetSettingCatalog() => NvSettingsCatalog.Definitions;
        public Task<Dictionary<uint, (bool HasOverride, uint Value)>> GetGameSettingValuesAsync() => Task.FromResult(Values);
        public Task<OperationResult> ApplyGameSettingsAsync(IReadOnlyList<(uint Id, uint? Value)> changes, bool rebarWarningAccepted = false)
        {
            // Records every write with its warning flag and always succeeds. The page's status
            // text is then this message.
            Applied.Add((changes, rebarWarningAccepted));
            return Task.FromResult(OperationResult.Ok("已写入。"));
        }
        public Task<OperationResult> SetDrsFilesReadOnlyAsync(bool readOnly)
        {
            Locks.Add(readOnly);
            return Task.FromResult(OperationResult.Ok("已设置。"));
        }
        public Task<NvDlssIndicatorStatus> ReadDlssIndicatorAsync() => Task.FromResult(Dlss);
        public Task<OperationResult> SetDlssIndicatorAsync(bool enabled)
        {
            DlssSets.Add(enabled);
            return Task.FromResult(OperationResult.Ok("已保存并核验 DLSS 指示器。"));
        }
        public Task<NvDisplayContainerStatus> ReadDisplayContainerAsync() => Task.FromResult(Container());
        public Task<OperationResult> ChangeDisplayContainerAsync(NvDisplayContainerChange args)
        {
            ContainerChanges.Add(args);
            return Task.FromResult(OperationResult.Ok("显示容器已禁用并停止。"));
        }
    }

    /// <summary>
    /// The rebar test passes driver 61656, below this default, to make the page ask for the driver
    /// warning.
    /// </summary>
    private static NvGpuEnvironmentInfo Env(bool nvidia = true, bool nvApi = true, bool files = true, bool locked = false, uint? driver = 62101) => new()
    {
        IsNvidia = nvidia, GpuName = "NVIDIA GeForce RTX 4070", NvApiAvailable = nvApi, DrsFilesExist = files, DrsFilesLocked = locked, DriverVersion = driver,
    };

    /// <summary>
    /// The backend delegate records each command and always answers with the same restore message.
    /// The restore test checks both.
    /// </summary>
    private static async Task<(NvSettingsViewModel Vm, FakeNv Nv, List<string> Sent)> LoadAsync(FakeNv nv)
    {
        var sent = new List<string>();
        var vm = new NvSettingsViewModel(nv, (command, _) =>
        {
            sent.Add(command);
            return Task.FromResult(BackendResult.Ok(command, "已恢复", OperationResult.Ok("已恢复 2 项 N 卡设置原值。")));
        });
        await vm.LoadAsync();
        return (vm, nv, sent);
    }

    private static NvSettingRowVm Row(NvSettingsViewModel vm, uint id) => vm.Rows.Single(r => r.Def.Id == id);

    [Fact]
    public async Task NvSettings_load_enables_by_driver_state()
    {
        // Each row holds an environment and the expected flags. canWrite stands for reset,
        // restore, edit and apply together. A locked database offers only unlock, and a missing
        // NVAPI still offers lock.
        foreach (var (env, noNvidia, settings, canLock, canUnlock, canWrite) in new (NvGpuEnvironmentInfo, bool, bool, bool, bool, bool)[]
        {
            (Env(), false, true, true, false, true),
            (Env(nvidia: false, nvApi: false, files: false), true, false, false, false, false),
            (Env(nvApi: false), false, false, true, false, false),
            (Env(locked: true), false, true, false, true, false),
        })
        {
            // SrPreset is seeded without an override, so picking index 1 is a real change and
            // CanApply depends only on the environment.
            var (vm, nv, _) = await LoadAsync(new FakeNv { Environment = env, Values = { [SrPreset] = (false, 0) } });
            Assert.Equal((noNvidia, settings, canLock, canUnlock, canWrite, canWrite, canWrite),
                (vm.ShowNoNvidia, vm.ShowSettings, vm.CanLock, vm.CanUnlock, vm.CanReset, vm.CanRestore, vm.CanEdit));
            // A change is never offered for writing while the database is locked or NVAPI is missing.
            Row(vm, SrPreset).SelectedIndex = 1;
            Assert.Equal(canWrite, vm.CanApply);
        }
    }

    [Fact]
    public async Task NvSettings_rows_show_what_the_profile_holds_and_offer_only_real_changes()
    {
        var (vm, _, _) = await LoadAsync(new FakeNv
        {
            Values = { [SrPreset] = (true, 11), [SrScale] = (true, 60), [AnisoLevel] = (true, NvDriverSettingPolicy.RebarV1NotSpecified), [RebarV1] = (true, 7) },
        });
        // An override of 11 maps to the fourth option.
        Assert.Equal(3, Row(vm, SrPreset).SelectedIndex);
        // A percentage between the presets is kept as the scale's own value.
        Assert.Equal((-1, 60d), (Row(vm, SrScale).SelectedIndex, Row(vm, SrScale).ScaleValue));
        // A mismatched pair and a value off the list select nothing and offer nothing to write.
        Assert.Equal(-1, Row(vm, AnisoLevel).SelectedIndex);
        Assert.Contains("不一致", Row(vm, AnisoLevel).CurrentText);
        Assert.Equal(-1, Row(vm, RebarV1).SelectedIndex);
        // Nothing is written from rows that select nothing, so reading the profile alone yields no
        // changes.
        Assert.Empty(vm.Changes());
        Assert.False(vm.CanApply);

        Row(vm, SrPreset).SelectedIndex = 0;
        Row(vm, SrScale).ScaleValue = 72;
        Row(vm, AnisoLevel).SelectedIndex = 4;
        // Index 0 sends null, which drops the override. A typed 72 goes out as 72, and index 4
        // sends 8.
        Assert.Equal([(SrPreset, null), (SrScale, 72u), (AnisoLevel, 8u)], vm.Changes());
        Assert.True(vm.CanApply);
        // Choosing the value read again withdraws the change; a scale preset fills the percentage.
        Row(vm, SrPreset).SelectedIndex = 3;
        Row(vm, SrScale).SelectedIndex = 3;
        Assert.Equal(66d, Row(vm, SrScale).ScaleValue);
        Assert.Equal([(SrScale, 66u), (AnisoLevel, 8u)], vm.Changes());
    }

    [Fact]
    public async Task NvSettings_apply_switches_the_rebar_companion_validates_and_asks_for_the_driver_warning()
    {
        // Driver 61656 sits below the 621.01 that the warning names.
        var (vm, nv, _) = await LoadAsync(new FakeNv { Environment = Env(driver: 61656) });
        // V2 on puts V1 off; V1 on leaves V2 alone, since V2 without an override already stands on auto.
        Row(vm, RebarV2).SelectedIndex = 3;
        // The companion change comes before the chosen one in the list.
        Assert.Equal([(RebarV1, 0u), (RebarV2, 2u)], vm.Changes());
        // Putting V2 back to its read value withdraws both V2 and its companion.
        Row(vm, RebarV2).SelectedIndex = 0;
        Row(vm, RebarV1).SelectedIndex = 0;
        Row(vm, RebarV1).SelectedIndex = 2;
        Assert.Equal([(RebarV1, 1u)], vm.Changes());

        // Below the recommended driver the warning is asked first; declining sends nothing.
        var asked = new List<string>();
        await vm.ApplyAsync(warning => { asked.Add(warning); return Task.FromResult(false); });
        Assert.Contains("621.01", Assert.Single(asked));
        Assert.Empty(nv.Applied);
        await vm.ApplyAsync(_ => Task.FromResult(true));
        var (changes, accepted) = Assert.Single(nv.Applied);
        Assert.Equal([(RebarV1, 1u)], changes);
        Assert.True(accepted);
        Assert.Equal("已写入。", vm.StatusText);
        // The guidance session is shared static state, so a write here is visible to any later
        // reader.
        Assert.Contains("着色器缓存", GpuShaderGuidanceSession.Shared.Current?.Message);

        // A set the policy refuses is neither confirmed nor sent.
        Row(vm, RebarV1).SelectedIndex = 2;
        Row(vm, RebarV2).SelectedIndex = 1;
        // The confirm callback throws, so the test fails if a refused set ever reaches the
        // question.
        await vm.ApplyAsync(_ => throw new InvalidOperationException("asked"));
        Assert.Single(nv.Applied);
        Assert.Contains("V2 显式关闭会覆盖 V1", vm.StatusText);
    }

    [Fact]
    public async Task NvSettings_restore_and_lock_send_their_commands_and_read_again()
    {
        var (vm, nv, sent) = await LoadAsync(new FakeNv());
        await vm.RestoreAsync();
        Assert.Equal(["gpu.driver.restore"], sent);
        Assert.Equal("已恢复 2 项 N 卡设置原值。", vm.StatusText);

        // The environment changes before the lock, because the page reads it again afterwards.
        nv.Environment = Env(locked: true);
        await vm.SetLockAsync(true);
        Assert.Equal([true], nv.Locks);
        // The state read after the lock decides what the page offers next.
        Assert.Equal((false, true, false), (vm.CanLock, vm.CanUnlock, vm.CanRestore));
        Assert.Equal("已设置。", vm.StatusText);
    }

    [Fact]
    public async Task GpuOptimize_dlss_indicator_offers_the_other_state_and_sets_it()
    {
        // Each row holds a status, then CanEnable and CanDisable. A null state offers both
        // directions. When the second field is false, neither is offered.
        foreach (var (status, on, off) in new (NvDlssIndicatorStatus, bool, bool)[]
        {
            (new(false, true, "关闭"), true, false),
            (new(true, true, "开启", 0x400), false, true),
            (new(null, true, "非标准值", 5), true, true),
            (new(null, false, "未找到 NGXCore"), false, false),
        })
        {
            var nv = new FakeNv { Dlss = status };
            var vm = new GpuOptimizeViewModel(nv);
            await vm.LoadAsync();
            Assert.Equal((on, off, status.Detail), (vm.CanEnableDlss, vm.CanDisableDlss, vm.DlssText));
        }
        var set = new FakeNv();
        var page = new GpuOptimizeViewModel(set);
        await page.LoadAsync();
        await page.SetDlssIndicatorAsync(true);
        Assert.Equal([true], set.DlssSets);
        Assert.StartsWith("已保存并核验", page.StatusText);
    }

    [Fact]
    public async Task GpuOptimize_display_container_switches_only_the_way_its_status_allows()
    {
        // The status carries a fingerprint and a restorable backup, so the action restores with
        // that fingerprint.
        var nv = new FakeNv { Container = () => new("当前：禁用 · 已停止。已找到原设置备份，可恢复。", "F2", true) };
        var vm = new GpuOptimizeViewModel(nv);
        await vm.LoadAsync();
        Assert.True(vm.CanChangeContainer);
        Assert.Equal("恢复显示容器原设置", vm.ContainerActionText);
        await vm.ChangeDisplayContainerAsync();
        Assert.Equal([new NvDisplayContainerChange(true, "F2")], nv.ContainerChanges);

        // No fingerprint, nothing to switch; a failed read still leaves the indicator shown.
        nv.Container = () => new("当前：禁用 · 已停止。没有恢复备份，不猜测原设置。");
        await vm.LoadAsync();
        Assert.False(vm.CanChangeContainer);
        await vm.ChangeDisplayContainerAsync();
        Assert.Single(nv.ContainerChanges);
        // A failing container read puts its message in ContainerText but leaves the DLSS text from
        // its own read.
        nv.Container = () => throw new InvalidOperationException("读取显示容器状态失败：后端未启动");
        await vm.LoadAsync();
        Assert.Contains("后端未启动", vm.ContainerText);
        Assert.Equal((false, "当前：已关闭。"), (vm.CanChangeContainer, vm.DlssText));
    }
}
