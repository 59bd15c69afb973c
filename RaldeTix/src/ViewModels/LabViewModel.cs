using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

public sealed class CcdItemVm
{
    public required string Text { get; init; }
}

/// <summary>
/// One heterogeneous scheduling setting of the active power plan. Ready is cleared while the
/// current value is being shown, and a selection equal to the value read is never written, so the
/// bindings' own selections write nothing.
/// </summary>
public sealed partial class HeteroPolicyVm : ObservableObject
{
    [ObservableProperty] private string currentText = "";
    [ObservableProperty] private int selectedIndex = -1;
    [ObservableProperty] private bool isBusy;
    public required string SettingGuid { get; init; }
    public required string Title { get; init; }
    public required List<string> Options { get; init; }
    /// <summary>The power value each option writes, index for index.</summary>
    public required int[] Values { get; init; }
    public bool Ready { get; set; }
    /// <summary>
    /// The plugged-in and battery values last read, compared by ApplyHeteroPolicyAsync before
    /// writing.
    /// </summary>
    internal int AcValue { get; set; }
    internal int DcValue { get; set; }
}

/// <summary>
/// The lab page: CPU topology, Intel P-core preference, CCD scheduling, the tool's power plan and
/// the heterogeneous policies, through the system backend's power commands and the procman CCD
/// commands.
/// </summary>
public sealed partial class LabViewModel : ObservableObject
{
    private readonly IPowerService _power;
    private readonly IProcmanCcdService _procman;
    private bool _loading;
    private bool _gameAttached;
    private string _toolSchemeGuid = "";
    private bool _toolSchemeActive;

    /// <summary>
    /// Each policy with the choices it offers: the two thread policies take the Windows scheduling
    /// values, the policy in effect its index, the parking floor a percentage.
    /// </summary>
    private static readonly Dictionary<string, (string Label, int Value)[]> HeteroChoices = new(StringComparer.OrdinalIgnoreCase)
    {
        [PowerService.HeteroSettings[0].Setting.ToString()] = ThreadPolicyChoices,
        [PowerService.HeteroSettings[1].Setting.ToString()] = ThreadPolicyChoices,
        [PowerService.HeteroSettings[2].Setting.ToString()] = [("策略 0", 0), ("策略 1", 1), ("策略 2", 2), ("策略 3", 3), ("策略 4", 4)],
        [PowerService.HeteroSettings[3].Setting.ToString()] = [("0%", 0), ("25%", 25), ("50%", 50), ("75%", 75), ("100%（P 核不停靠）", 100)],
    };
    /// <summary>
    /// A property rather than a static field, so HeteroChoices, initialized above it, never reads
    /// it before it is assigned. Each read builds a new array.
    /// </summary>
    private static (string, int)[] ThreadPolicyChoices =>
        [("所有处理器", 0), ("性能核", 1), ("优先性能核", 2), ("能效核", 3), ("优先能效核", 4), ("自动", 5)];

    public LabViewModel() : this(new BackendPowerService(), BackendProcmanService.Instance) { }

    internal LabViewModel(IPowerService power, IProcmanCcdService procman)
    {
        _power = power;
        _procman = procman;
    }

    public ObservableCollection<CcdItemVm> CcdItems { get; } = [];
    public ObservableCollection<string> DualCcdChoices { get; } = [];
    public ObservableCollection<HeteroPolicyVm> HeteroItems { get; } = [];

    [ObservableProperty] private bool normalModeControlsEnabled = true;
    [ObservableProperty] private string cpuNameText = "正在读取处理器…";
    [ObservableProperty] private string topologyText = "";
    [ObservableProperty] private string vendorText = "";
    [ObservableProperty] private bool showIntelPcores;
    [ObservableProperty] private bool showCcdJudge;
    [ObservableProperty] private bool showDualCcd;
    [ObservableProperty] private bool showSingleCcd;
    [ObservableProperty] private string ccdSectionText = "";
    [ObservableProperty] private string ccdAdvice = "";
    [ObservableProperty] private string intelPcoresStatusText = "";
    [ObservableProperty] private string dualCcdStatusText = "";
    [ObservableProperty] private string singleCcdStatusText = "";
    [ObservableProperty] private string gameStatusText = "";
    [ObservableProperty] private string schemeStatusText = "";
    [ObservableProperty] private string heteroStatusText = "";
    [ObservableProperty] private int dualCcdGameCcdIndex;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRefresh))]
    private bool isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IntelPcoreControlsEnabled), nameof(CanPreferIntelPcores))]
    private bool intelPcoresBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DualCcdApplyEnabled), nameof(DualCcdRevertEnabled), nameof(SingleCcdApplyEnabled), nameof(SingleCcdRestoreEnabled))]
    private bool isApplying;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DualCcdApplyEnabled))]
    private int dualCcdApplyModeIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSwitchScheme), nameof(CanImportScheme))]
    private bool schemeBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PowerLockNoticeVisible), nameof(CanPreferIntelPcores), nameof(CanSwitchScheme))]
    private bool powerLocked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImportSchemeButtonText), nameof(CanSwitchScheme))]
    private bool toolSchemeImported;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DualCcdApplyEnabled), nameof(DualCcdRevertEnabled), nameof(SingleCcdApplyEnabled), nameof(SingleCcdRestoreEnabled))]
    private bool dualCcdActive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DualCcdApplyEnabled), nameof(DualCcdRevertEnabled), nameof(SingleCcdApplyEnabled), nameof(SingleCcdRestoreEnabled))]
    private bool singleCcdActive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DualCcdApplyEnabled))]
    private bool frameModeActive;

    public bool CanRefresh => !IsLoading;
    public bool IntelPcoreControlsEnabled => !IntelPcoresBusy;
    /// <summary>
    /// While the frame power lock holds the plan, preferring P-cores is refused; restoring the
    /// defaults stays open, as it corrects the plan.
    /// </summary>
    public bool CanPreferIntelPcores => IntelPcoreControlsEnabled && !PowerLocked;
    /// <summary>
    /// One CCD schedule at a time; registering with the frame mode needs the frame mode running,
    /// whose end reverts it.
    /// </summary>
    public bool DualCcdApplyEnabled => !IsApplying && !DualCcdActive && !SingleCcdActive && (DualCcdApplyModeIndex == 0 || FrameModeActive);
    public bool DualCcdRevertEnabled => !IsApplying && DualCcdActive;
    public bool SingleCcdApplyEnabled => !IsApplying && !SingleCcdActive && !DualCcdActive;
    public bool SingleCcdRestoreEnabled => !IsApplying && SingleCcdActive;
    public bool PowerLockNoticeVisible => PowerLocked;
    public string PowerLockNoticeText => "帧格电源锁定生效中：帧格运行期间电源计划由帧格保持，切换计划或优先大核会被改回。请先关闭帧格或电源锁定。";
    public bool CanSwitchScheme => !SchemeBusy && ToolSchemeImported && !_toolSchemeActive && !PowerLocked;
    public bool CanImportScheme => !SchemeBusy;
    public string ImportSchemeButtonText => ToolSchemeImported ? "修复计划名称" : "导入无省电计划";

    public async Task LoadAsync()
    {
        // A call while a load runs returns at once without waiting for it.
        if (_loading) return;
        _loading = true; IsLoading = true;
        try
        {
            var settings = AppSettingsStore.Read();
            NormalModeControlsEnabled = !OfflineModeGuard.BlocksNormalAutomation;
            FrameModeActive = settings.FrameModeActive;
            // The lock counts only while the frame mode runs; the lock setting alone does not
            // lock.
            PowerLocked = settings.FrameModeActive && settings.FramePowerLockEnabled;
            // The CCD state must be refreshed before ReadCcdState, which reads the shared
            // CpuFrameStatusState flags. The two loaders below catch their own errors. An
            // exception from these procman calls skips them and leaves the finally to clear both
            // loading flags.
            ShowTopology(await _procman.GetTopologyAsync());
            await _procman.RefreshCcdStateAsync();
            ReadCcdState();
            await LoadSchemesAsync(settings.UltimatePowerSchemeGuid);
            await LoadHeteroAsync();
        }
        finally { _loading = false; IsLoading = false; }
    }

    private void ShowTopology(ProcmanTopologyResult? topology)
    {
        CcdItems.Clear(); DualCcdChoices.Clear();
        // A missing topology, or one with no processor groups, hides every CPU scheduling section.
        if (topology is not { Groups.Count: > 0 })
        {
            CpuNameText = "处理器拓扑读取失败";
            TopologyText = "未能确认处理器组与核心，CPU 调度功能已隐藏。";
            VendorText = "";
            ShowIntelPcores = ShowCcdJudge = ShowDualCcd = ShowSingleCcd = false;
            return;
        }
        var cpus = topology.Processors;
        CpuNameText = topology.ProcessorName.Length > 0 ? topology.ProcessorName : "本机 CPU";
        // Physical cores are counted as distinct (group, core) pairs, so threads of one core count
        // once, and the same core number in two groups counts twice. For example, 16 logical
        // processors at two per core give 8.
        int cores = cpus.Where(c => c.Core is not null).Select(c => (c.Group, c.Core)).Distinct().Count();
        int performance = cpus.Count(c => c.CoreKind == "P"), efficient = cpus.Count(c => c.CoreKind == "E");
        TopologyText = $"{cpus.Count} 个逻辑处理器" + (cores > 0 ? $"，{cores} 个物理核心" : "")
            + (performance > 0 && efficient > 0 ? $"（P 核线程 {performance}，E 核线程 {efficient}）" : "")
            + (topology.Groups.Count > 1 ? $"，{topology.Groups.Count} 个处理器组" : "");
        bool intel = CpuNameText.Contains("Intel", StringComparison.OrdinalIgnoreCase);
        bool amd = CpuNameText.Contains("AMD", StringComparison.OrdinalIgnoreCase);
        VendorText = intel ? "Intel 处理器" + (performance > 0 && efficient > 0 ? " · 混合架构" : "") : amd ? "AMD 处理器" : "处理器厂商未识别";
        // The P-core preference needs an Intel name and both P and E threads.
        ShowIntelPcores = intel && performance > 0 && efficient > 0;

        // Processors without a CCD number are left out. CCDs are ordered by number, so index 0 and
        // 1 below match the DualCcdChoices order.
        var ccds = cpus.Where(c => c.Ccd is not null).GroupBy(c => c.Ccd!.Value).OrderBy(g => g.Key).ToList();
        ShowCcdJudge = ccds.Count > 0;
        CcdSectionText = ccds.Count == 0 ? "" : $"CCD 判定：{ccds.Count} 个 CCD（按共享 L3 推定）";
        foreach (var ccd in ccds)
        {
            // The first known L3 size in the CCD, in whole MB by integer division: 100663296 bytes
            // gives 96 MB.
            var l3 = ccd.Select(c => c.L3Bytes).FirstOrDefault(b => b is not null);
            string cpuText = AffinityDisplay.SummarizeActual(string.Join(";", ProcmanCpuSelection.Masks(ccd).Select(m => $"g{m.Group}:0x{m.Mask:X}")));
            CcdItems.Add(new CcdItemVm { Text = $"CCD{ccd.Key}：{cpuText}" + (l3 is { } bytes ? $" · L3 {bytes / 1048576} MB" : "") });
            DualCcdChoices.Add($"CCD{ccd.Key}" + (l3 is { } size ? $"（L3 {size / 1048576} MB）" : ""));
        }
        // Dual-CCD scheduling needs exactly two CCDs, all in one processor group. Anything else
        // shows the single-CCD section, including when no CCD was found.
        ShowDualCcd = ccds.Count == 2 && ccds.SelectMany(g => g).Select(c => c.Group).Distinct().Count() == 1;
        ShowSingleCcd = !ShowDualCcd;
        CcdAdvice = ShowDualCcd
            ? "双 CCD：可让游戏独占一个 CCD、其他进程让到另一个；带大缓存的 CCD 通常更适合游戏。"
            : ccds.Count > 2 ? "多于两个 CCD 或跨处理器组，双 CCD 调度不适用。"
            : "单 CCD：可尝试让所有进程让出 CPU0，给系统中断留出空间。";
        // The larger L3 (the X3D side) is the default game CCD.
        if (ShowDualCcd)
            DualCcdGameCcdIndex = ccds[1].Max(c => c.L3Bytes ?? 0) > ccds[0].Max(c => c.L3Bytes ?? 0) ? 1 : 0;
    }

    private void ReadCcdState()
    {
        DualCcdActive = CpuFrameStatusState.DualCcdSchedulingActive;
        SingleCcdActive = CpuFrameStatusState.SingleCcdExcludeActive;
        DualCcdStatusText = DualCcdActive ? "双 CCD 专属调度生效中。" : "双 CCD 专属调度未生效。";
        SingleCcdStatusText = SingleCcdActive ? "CPU0 让位生效中。" : "CPU0 让位未生效。";
    }

    private async Task LoadSchemesAsync(string toolScheme)
    {
        try
        {
            var schemes = await _power.GetSchemesAsync();
            var active = schemes.FirstOrDefault(s => s.IsActive);
            var tool = schemes.FirstOrDefault(s => toolScheme.Length > 0 && s.Guid.Equals(toolScheme, StringComparison.OrdinalIgnoreCase));
            _toolSchemeGuid = tool?.Guid ?? "";
            _toolSchemeActive = tool?.IsActive == true;
            ToolSchemeImported = tool is not null;
            SchemeStatusText = $"当前电源计划：{active?.Name ?? "未确认"}。"
                + (tool is null ? "尚未导入无省电计划。" : _toolSchemeActive ? "正在使用无省电计划。" : $"已导入“{tool.Name}”，可切换使用。");
        }
        catch (Exception ex) { SchemeStatusText = "电源计划读取失败：" + ex.Message; }
        // CanSwitchScheme depends on _toolSchemeActive, a plain field without change notification,
        // so it is raised here. This also happens after a failed read, which leaves the previous
        // values in place.
        OnPropertyChanged(nameof(CanSwitchScheme));
    }

    private async Task LoadHeteroAsync()
    {
        // Cleared before reading, so a failed read leaves the list empty rather than stale.
        HeteroItems.Clear();
        try
        {
            var policies = await _power.GetHeteroPoliciesAsync();
            foreach (var policy in policies)
            {
                // Only settings listed in HeteroChoices get a row. The empty-plan message below
                // counts every policy returned.
                if (!HeteroChoices.TryGetValue(policy.SettingGuid, out var choices)) continue;
                var item = new HeteroPolicyVm
                {
                    SettingGuid = policy.SettingGuid, Title = policy.Name,
                    Options = [.. choices.Select(c => c.Label)], Values = [.. choices.Select(c => c.Value)],
                };
                ShowHeteroValue(item, policy);
                HeteroItems.Add(item);
            }
            // P-cores count as preferred only when every target setting is present with both its
            // plugged-in and battery values equal to the target.
            bool preferred = PowerService.IntelPcoreTargets.All(t => policies.Any(p =>
                p.SettingGuid.Equals(t.Setting.ToString(), StringComparison.OrdinalIgnoreCase) && p.AcValue == t.Value && p.DcValue == t.Value));
            IntelPcoresStatusText = preferred ? "当前电源计划已优先使用大核（P 核）。" : "当前电源计划按系统默认调度大小核。";
            HeteroStatusText = policies.Count == 0 ? "当前电源计划没有可调整的异构调度策略。" : "";
        }
        catch (Exception ex) { HeteroStatusText = "异构调度策略读取失败：" + ex.Message; }
    }

    /// <summary>
    /// The option for the plugged-in value is selected; a battery value that differs is shown beside
    /// it, and a value outside the options selects nothing.
    /// </summary>
    private static void ShowHeteroValue(HeteroPolicyVm item, HeteroPolicyInfo policy)
    {
        item.Ready = false;
        item.AcValue = policy.AcValue; item.DcValue = policy.DcValue;
        item.SelectedIndex = Array.IndexOf(item.Values, policy.AcValue);
        item.CurrentText = $"当前：接通电源 {policy.AcValue}" + (policy.DcValue != policy.AcValue ? $"，电池 {policy.DcValue}" : "");
        item.Ready = true;
    }

    public async Task ApplyHeteroPolicyAsync(HeteroPolicyVm policy)
    {
        // Nothing is selected (-1) or the index lies past Values.
        if (policy.IsBusy || policy.SelectedIndex < 0 || policy.SelectedIndex >= policy.Values.Length) return;
        int value = policy.Values[policy.SelectedIndex];
        // When only the battery value differs, choosing the plugged-in value is still written. A
        // value matching both is skipped, so a selection made by ShowHeteroValue writes nothing.
        if (value == policy.AcValue && value == policy.DcValue) return;
        policy.IsBusy = true;
        try
        {
            var result = await _power.SetHeteroPolicyAsync(policy.SettingGuid, value);
            HeteroStatusText = result.Message;
            // Re-read so the row shows what the plan now holds. If the setting is no longer
            // returned, the row keeps its selection.
            var current = (await _power.GetHeteroPoliciesAsync()).FirstOrDefault(p => p.SettingGuid.Equals(policy.SettingGuid, StringComparison.OrdinalIgnoreCase));
            if (current is not null) ShowHeteroValue(policy, current);
        }
        catch (Exception ex) { HeteroStatusText = "异构调度策略设置未完成：" + ex.Message; }
        finally { policy.IsBusy = false; }
    }

    public async Task SetIntelPcorePreferenceAsync(bool correctWhenHardwareLocked)
    {
        if (IntelPcoresBusy) return;
        // Only preferring is refused under the power lock; the restore path (true) always runs.
        if (!correctWhenHardwareLocked && PowerLocked) { IntelPcoresStatusText = PowerLockNoticeText; return; }
        IntelPcoresBusy = true;
        try
        {
            var result = correctWhenHardwareLocked ? await _power.RestoreIntelPcoresAsync() : await _power.PreferIntelPcoresAsync();
            // LoadHeteroAsync rewrites IntelPcoresStatusText with the state read now, so the
            // command's message is put above it.
            await LoadHeteroAsync();
            IntelPcoresStatusText = result.Message + "\n" + IntelPcoresStatusText;
        }
        catch (Exception ex) { IntelPcoresStatusText = "大核优先设置未完成：" + ex.Message; }
        finally { IntelPcoresBusy = false; }
    }

    /// <summary>
    /// Imports the no-power-saving plan when it is missing, then gives it the tool's name.
    /// </summary>
    public async Task ImportSchemeAsync()
    {
        if (SchemeBusy) return;
        SchemeBusy = true;
        try
        {
            var import = await _power.ImportNoPowerSaveSchemeAsync();
            // Naming runs only after a successful import. On failure, name is the import result
            // itself, so the reference comparison below shows its message once.
            var name = import.Success ? await _power.EnsureNoPowerSaveSchemeNameAsync() : import;
            await LoadSchemesAsync(AppSettingsStore.Read().UltimatePowerSchemeGuid);
            // LoadSchemesAsync replaced SchemeStatusText, so the operation messages go above the
            // fresh plan state.
            SchemeStatusText = (import == name ? import.Message : import.Message + "\n" + name.Message) + "\n" + SchemeStatusText;
        }
        catch (Exception ex) { SchemeStatusText = "导入电源计划未完成：" + ex.Message; }
        finally { SchemeBusy = false; }
    }

    public async Task SwitchToSchemeAsync()
    {
        // CanSwitchScheme includes SchemeBusy, so this check also blocks re-entry.
        if (!CanSwitchScheme) return;
        SchemeBusy = true;
        try
        {
            var result = await _power.SetSchemeAsync(_toolSchemeGuid);
            await LoadSchemesAsync(AppSettingsStore.Read().UltimatePowerSchemeGuid);
            SchemeStatusText = result.Message + "\n" + SchemeStatusText;
        }
        catch (Exception ex) { SchemeStatusText = "切换电源计划未完成：" + ex.Message; }
        finally { SchemeBusy = false; }
    }

    /// <summary>
    /// A disabled command returns null without calling the service, unlike a failed result.
    /// </summary>
    public Task<OperationResult?> ApplyDualCcdAsync()
        => !DualCcdApplyEnabled ? Task.FromResult<OperationResult?>(null) : CcdAsync(() => _procman.ApplyDualCcdAsync(DualCcdGameCcdIndex));
    public Task<OperationResult?> RevertDualCcdAsync()
        => !DualCcdRevertEnabled ? Task.FromResult<OperationResult?>(null) : CcdAsync(() => _procman.RevertDualCcdAsync());
    public Task<OperationResult?> ExcludeCpu0Async()
        => !SingleCcdApplyEnabled ? Task.FromResult<OperationResult?>(null) : CcdAsync(() => _procman.ApplySingleCcdAsync());
    public Task<OperationResult?> RestoreFullCoresAsync()
        => !SingleCcdRestoreEnabled ? Task.FromResult<OperationResult?>(null) : CcdAsync(() => _procman.RevertSingleCcdAsync());

    /// <summary>
    /// The service re-reads the CCD flags after every command, so the buttons follow what the
    /// module holds even after a failure; the page shows the returned message.
    /// </summary>
    private async Task<OperationResult?> CcdAsync(Func<Task<OperationResult>> command)
    {
        IsApplying = true;
        try
        {
            // On an exception the flags are not re-read, and the failure comes back as a result
            // instead of propagating.
            var result = await command();
            ReadCcdState();
            return result;
        }
        catch (Exception ex) { return OperationResult.Fail("CCD 调度操作未完成：" + ex.Message); }
        finally { IsApplying = false; }
    }

    public void AttachGameState()
    {
        // Attaching twice would subscribe twice, so later calls return.
        if (_gameAttached) return;
        _gameAttached = true;
        var monitor = ServiceLocator.GameMonitor;
        monitor.Tick += OnGameTick;
        // Shows the current game state at once instead of waiting for the next tick.
        OnGameTick(monitor.IsRunning, monitor.ProcessId);
        // Not awaited; LoadAsync's own guard drops it while a load is already running.
        _ = LoadAsync();
    }

    public void DetachGameState()
    {
        if (!_gameAttached) return;
        _gameAttached = false;
        ServiceLocator.GameMonitor.Tick -= OnGameTick;
    }

    private void OnGameTick(bool running, int? pid)
        => GameStatusText = running
            ? "三角洲运行中" + (pid is { } id ? $"（PID {id}）" : "") + "；排除 CPU0 会同时调整游戏。"
            : "三角洲未运行。";
}
