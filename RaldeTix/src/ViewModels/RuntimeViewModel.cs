using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// How a runtime result reads on the page: the backend message with what it leaves to do, and the
/// manual guidance placed under it in the result dialog.
/// </summary>
internal static class RuntimeRepairGuidance
{
    /// <summary>
    /// Each flag appends its own line. For example, Message "完成" with RequiresReboot set gives
    /// "完成\n需要重启电脑后生效。".
    /// </summary>
    internal static string OriginalText(OperationResult result) => result.Message
        + (result.RequiresReboot ? "\n需要重启电脑后生效。" : "")
        + (result.OutcomeUnknown ? "\n结果未确认：部分步骤可能已执行。" : "")
        + (result.DiagnosticsDirectory is { Length: > 0 } directory ? "\n诊断记录：" + directory : "");

    internal static string DialogText(string message, string guidance)
        => guidance.Length == 0 ? message : message + "\n\n需要手动处理：\n" + guidance;

    /// <summary>What the user must do after a result; empty when the result needs nothing more.</summary>
    internal static string For(OperationResult result, bool cancelled)
    {
        var lines = new List<string>();
        // A cancellation takes precedence over an unknown outcome. The plain failure line is added
        // only when neither applies, so at most one of the three appears.
        if (cancelled) lines.Add("已请求停止后续步骤，已完成的步骤不会撤销；请点击“核对操作记录”，确认安装器已退出后再继续。");
        else if (result.OutcomeUnknown) lines.Add("请点击“核对操作记录”，核对安装器是否退出及恢复证据，再决定是否重试。");
        if (result.RequiresReboot) lines.Add("请重启电脑，回到本页重新预览后再继续。");
        if (!result.Success && !result.OutcomeUnknown && !cancelled)
            lines.Add("请按结果说明处理后重新预览；异常登记可在“打开已安装的应用”中手动卸载。");
        // This is empty for a success that needs no reboot, and DialogText then returns the
        // backend message alone.
        return string.Join("\n", lines);
    }
}

/// <summary>
/// The runtime page: the guard switch and scope, the installed runtime registrations, and the
/// preview-then-run repairs of BackendRuntimeGuardService (runtime.vc14.*, runtime.high-fps.*,
/// runtime.non-cpp.*, runtime.safe-uninstall*, runtime.file-use.*, runtime.guard.*,
/// runtime.recover). One instance serves every visit to the page, so a repair started on one visit
/// is still shown on the next.
/// </summary>
public sealed partial class RuntimeViewModel : ObservableObject
{
    private static readonly Lazy<IRuntimeGuardService> SharedService = new(() => new BackendRuntimeGuardService());
    /// <summary>
    /// The service is resolved through PageBackendSessions on every call, given the shared lazy
    /// instance and a factory for new ones. The legacy entries are probed again on each cleanup.
    /// </summary>
    private static readonly Lazy<RuntimeViewModel> Instance = new(() => new RuntimeViewModel(
        () => PageBackendSessions.Service(SharedService, () => new BackendRuntimeGuardService(), "runtime"),
        () => new GuardProtectionInspection().Probe(null).LegacyIfeo));
    /// <summary>The write commands an emergency policy can pause for this page.</summary>
    private static readonly string[] RepairCommands =
        ["runtime.vc14.repair", "runtime.vc14.force-replace", "runtime.high-fps.repair", "runtime.non-cpp.repair", "runtime.safe-uninstall"];
    /// <summary>
    /// BaselineIndex is a position in this array, so reordering it changes which baseline an index
    /// selects.
    /// </summary>
    private static readonly Vc14Baseline[] Baselines = [Vc14Baseline.V144, Vc14Baseline.V152];
    private readonly Func<IRuntimeGuardService> _service;
    private readonly Func<IReadOnlyList<RuntimeGuardLegacyEntry>> _legacyEntries;
    private RuntimeGuardStatus? _status;
    /// <summary>
    /// This starts true, so the repairs stay closed until CompleteBaselineDriverCheck has run at
    /// least once.
    /// </summary>
    private bool _baselineChecking = true;
    private bool _has596;

    public static RuntimeViewModel Current => Instance.Value;

    internal RuntimeViewModel(Func<IRuntimeGuardService> service, Func<IReadOnlyList<RuntimeGuardLegacyEntry>> legacyEntries)
    {
        _service = service;
        _legacyEntries = legacyEntries;
    }

    [ObservableProperty] private string installedText = "正在读取已安装的运行库…";
    [ObservableProperty] private string runtimeVersionText = "";
    [ObservableProperty] private string guardStatusText = "";
    [ObservableProperty] private bool guardIsEnabled;
    [ObservableProperty] private int guardModeIndex;
    [ObservableProperty] private string repairStatusText = "";
    [ObservableProperty] private bool runtimeDriverUnknown;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasManualRepairGuidance))]
    private string manualRepairGuidanceText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedBaselineDescription), nameof(ContinueInstallLabel))]
    private int baselineIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseBaselineActions), nameof(GuardToggleEnabled), nameof(GuardModeEnabled),
        nameof(GuardCleanupEnabled), nameof(CanReviewRuntimeRecovery))]
    private bool repairIsBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseBaselineActions), nameof(GuardToggleEnabled), nameof(GuardModeEnabled),
        nameof(GuardCleanupEnabled), nameof(CanReviewRuntimeRecovery), nameof(GuardToggleText))]
    private bool guardIsBusy;

    public string RuntimeDriverUnknownText => "未能确认显卡驱动系列（读取不完整），运行库基线说明可能不准确；可刷新后重试。";
    /// <summary>The first runtime write an emergency policy pauses, or null.</summary>
    private static string? PolicyReason => RepairCommands.Select(EmergencyPolicies.BlockReason).FirstOrDefault(r => r is not null);
    public bool RuntimePolicyBlocked => PolicyReason is not null;
    public string RuntimePolicyReason => PolicyReason ?? "";
    public bool HasManualRepairGuidance => ManualRepairGuidanceText.Length > 0;
    /// <summary>
    /// An out-of-range index is clamped to the nearest end: -1 selects V144 and 5 selects V152.
    /// </summary>
    public Vc14Baseline SelectedBaseline => Baselines[Math.Clamp(BaselineIndex, 0, Baselines.Length - 1)];
    public string SelectedBaselineDescription => SelectedBaseline.Label() + "：" + SelectedBaseline.Description();
    public string ContinueInstallLabel => "继续安装 " + SelectedBaseline.Display();
    /// <summary>
    /// The repairs wait for the driver check of this visit, and stay closed while anything runs or
    /// a policy pauses them.
    /// </summary>
    public bool CanUseBaselineActions => !RepairIsBusy && !GuardIsBusy && !_baselineChecking && !RuntimePolicyBlocked;
    /// <summary>
    /// The toggle needs a status that was read and has no pending interception restore. A failed
    /// read sets _status to null, which closes the toggle.
    /// </summary>
    public bool GuardToggleEnabled => !RepairIsBusy && !GuardIsBusy && _status is { IfeoRestorePending: false };
    public bool GuardModeEnabled => !RepairIsBusy && !GuardIsBusy && _status is not null;
    public bool GuardCleanupEnabled => !RepairIsBusy && !GuardIsBusy;
    public bool CanReviewRuntimeRecovery => !RepairIsBusy && !GuardIsBusy;
    public string GuardToggleText => GuardIsBusy ? "正在处理运行库拦截…" : GuardIsEnabled ? "运行库安装器拦截已开启" : "运行库安装器拦截已关闭";
    public string BaselineDriverNotice => _baselineChecking ? "正在检查显卡驱动系列…"
        : _has596 ? "检测到 NVIDIA 596 系列驱动（已知问题分支）；更换运行库基线不能解决该驱动的问题，建议先更换其他系列驱动。" : "";

    public async Task LoadGuardAsync()
    {
        try
        {
            var status = await _service().GetStatusAsync();
            _status = status;
            GuardIsEnabled = status.IfeoApplied;
            // The full scope covers every installer name, the basic one the vc_redist names only.
            GuardModeIndex = status.IfeoTotal == GuardProtectionInspection.Scope(RuntimeGuardMode.Full).Length ? 1 : 0;
            GuardStatusText = $"已拦截 {status.ScopeManagedCount}/{status.IfeoTotal} 个安装器名"
                + (status.IfeoExternalCount > 0 ? $"；另有 {status.IfeoExternalCount} 项由其他程序设置" : "")
                + (status.IfeoRestorePending ? "；有待恢复的拦截记录，请先核对操作记录" : "")
                + (status.Ue4PrereqDenied ? "；UE4 前置包仍被拒绝执行" : "")
                + (status.GuardIssue.Length > 0 ? "\n" + status.GuardIssue : "");
            InstalledText = status.InstalledRedists.Count == 0 ? "未检测到 C++ 2015–2022 / 14.x 运行库登记。"
                : string.Join("\n", status.InstalledRedists.Select(r => $"{r.DisplayName} · {r.Architecture} · {r.Version}"));
            // For each architecture this shows the highest registered version that parses.
            // Unparsable versions are skipped, and the architecture matches as a case-insensitive
            // substring. For example, x64 entries 14.38.2 and 14.40.1 give "x64 14.40.1", and no
            // x86 entry gives "x86 未安装".
            RuntimeVersionText = "已登记的 14.x：" + string.Join(" / ", new[] { "x64", "x86" }.Select(arch =>
                arch + " " + (status.InstalledRedists.Where(r => r.Architecture.Contains(arch, StringComparison.OrdinalIgnoreCase))
                    .Select(r => Version.TryParse(r.Version, out var v) ? v : null).OfType<Version>().Max()?.ToString() ?? "未安装")));
        }
        catch (Exception ex)
        {
            _status = null;
            GuardStatusText = "运行库状态读取失败：" + ex.Message;
        }
        // These properties read _status or the static emergency policy, which raise no change of
        // their own. They are raised here after every load, whether it succeeded or failed, so the
        // page also picks up a policy that changed since the last visit.
        OnPropertyChanged(nameof(GuardToggleEnabled));
        OnPropertyChanged(nameof(GuardModeEnabled));
        OnPropertyChanged(nameof(GuardToggleText));
        OnPropertyChanged(nameof(RuntimePolicyBlocked));
        OnPropertyChanged(nameof(RuntimePolicyReason));
        OnPropertyChanged(nameof(CanUseBaselineActions));
    }

    public void BeginBaselineDriverCheck()
    {
        _baselineChecking = true;
        OnPropertyChanged(nameof(BaselineDriverNotice));
        OnPropertyChanged(nameof(CanUseBaselineActions));
    }

    public void CompleteBaselineDriverCheck(bool has596Series, bool driverUnknown)
    {
        _baselineChecking = false;
        _has596 = has596Series;
        RuntimeDriverUnknown = driverUnknown;
        OnPropertyChanged(nameof(BaselineDriverNotice));
        OnPropertyChanged(nameof(CanUseBaselineActions));
    }

    public void RecordRepairBlocker(string blocker)
    {
        RepairStatusText = blocker;
        // A blocked preview changed nothing, so the guidance asks only for a new preview.
        ManualRepairGuidanceText = "预览未通过，未执行任何更改；请按上方原因处理后重新预览。";
    }

    /// <summary>Keeps the guidance for the page and returns the dialog text.</summary>
    public string RecordRepairResult(OperationResult result, bool cancelled)
    {
        ManualRepairGuidanceText = RuntimeRepairGuidance.For(result, cancelled);
        return RuntimeRepairGuidance.DialogText(RuntimeRepairGuidance.OriginalText(result), ManualRepairGuidanceText);
    }

    /// <summary>
    /// Each run gets its own Progress. Progress&lt;T&gt; posts to the synchronization context
    /// current when it is created, so the status text is written on the thread that started the
    /// run.
    /// </summary>
    private Progress<string> StatusProgress() => new(text => RepairStatusText = text);

    public Task<RuntimeFileUseScan> ScanFileUseAsync(CancellationToken token, RuntimeFileUseScope scope) => _service().ScanFileUseAsync(token, scope);
    public Task<RuntimeFileUseCloseResult> CloseFileUseAsync(RuntimeFileUseCloseArgs args, CancellationToken token) => _service().CloseFileUseAsync(args, token);
    /// <summary>
    /// Both the previews and the runs read SelectedBaseline at the moment of the call.
    /// </summary>
    public Task<Vc14ReinstallPreview> PreviewRepairAsync(Vc14RepairMode mode, bool allowTemporaryInstaller)
        => _service().Preview14RepairAsync(mode, allowTemporaryInstaller, SelectedBaseline);
    public Task<OperationResult> RepairAsync(string fingerprint, CancellationToken token, Vc14RepairMode mode, bool allowTemporaryInstaller)
        => _service().Repair14Async(fingerprint, StatusProgress(), token, mode, allowTemporaryInstaller, SelectedBaseline);
    public Task<Vc14ForceReplacePreview> PreviewForceReplaceAsync(CancellationToken token) => _service().PreviewForceReplace14Async(token, SelectedBaseline);
    public Task<OperationResult> ForceReplaceAsync(string fingerprint, CancellationToken token)
        => _service().ForceReplace14Async(fingerprint, StatusProgress(), token, SelectedBaseline);
    public Task<RuntimeHighFpsPreview> PreviewHighFpsAsync(bool strongMode) => _service().PreviewHighFpsAsync(strongMode, SelectedBaseline);
    public Task<OperationResult> RepairHighFpsAsync(string fingerprint, bool strongMode, CancellationToken token)
        => _service().RepairHighFpsAsync(fingerprint, strongMode, StatusProgress(), token, SelectedBaseline);
    public Task<RuntimeSafeUninstallPreview> PreviewSafeUninstallAsync(CancellationToken token) => _service().PreviewSafeUninstallAsync(token);
    public Task<OperationResult> SafeUninstallAllCppAsync(string fingerprint, bool allowTemporaryInstaller, CancellationToken token)
        => _service().SafeUninstallAllCppAsync(fingerprint, allowTemporaryInstaller, StatusProgress(), token);
    public Task<NonCppRuntimePreview> PreviewNonCppAsync(CancellationToken token) => _service().PreviewNonCppAsync(token);
    public Task<OperationResult> RepairNonCppAsync(string fingerprint, IProgress<string> progress, CancellationToken token)
        => _service().RepairNonCppAsync(fingerprint, progress, token);
    public Task<OperationResult> RestoreNonCppAsync(IProgress<string> progress, CancellationToken token) => _service().RestoreNonCppAsync(progress, token);
    public Task<OperationResult> RestoreTemporaryInstallerAsync() => _service().RestoreTemporaryInstallerAsync();

    public Task<OperationResult> SetGuardAsync(bool enabled) => GuardAsync(service => enabled ? service.EnableAsync() : service.DisableAsync());
    /// <summary>
    /// Index 1 selects Full and any other index selects BasicV14, which matches how LoadGuardAsync
    /// sets GuardModeIndex.
    /// </summary>
    public Task<OperationResult> ChangeGuardModeAsync(int index)
        => GuardAsync(service => service.SelectModeAsync(index == 1 ? RuntimeGuardMode.Full : RuntimeGuardMode.BasicV14));
    /// <summary>
    /// Removes the tool-owned legacy interceptions the inspection lists by fingerprint, the set the
    /// user confirmed in the dialog.
    /// </summary>
    public Task<OperationResult> ForceCleanupGuardAsync() => GuardAsync(service => service.CleanupLegacyIfeoAsync(_legacyEntries()));

    /// <summary>The state is re-read after every guard command, whatever its result.</summary>
    private async Task<OperationResult> GuardAsync(Func<IRuntimeGuardService, Task<OperationResult>> command)
    {
        // Guard and repair commands share this one check. A refused call returns a failure without
        // touching the busy flags and without re-reading the state.
        if (GuardIsBusy || RepairIsBusy) return OperationResult.Fail("另一项运行库操作仍在进行，请稍候。");
        GuardIsBusy = true;
        try { return await command(_service()); }
        finally
        {
            // The busy flag drops before the re-read, so the notifications LoadGuardAsync raises
            // see the final state. An exception from the command still reaches the caller, but
            // only after the reload. LoadGuardAsync catches every exception itself.
            GuardIsBusy = false;
            await LoadGuardAsync();
        }
    }
}
