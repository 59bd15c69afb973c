using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Text.Json;
using Windows.System;

namespace RaldeTix.Views;

public sealed partial class LowMemoryRecoveryPage : Page
{
    private LowMemoryStatus? _status;
    private bool _busy, _active, _writing, _syncingPrefetch;
    private bool _prefetchBackupKnown, _hasPrefetchBackup;
    private int _generation;
    private readonly PageBackendLease _owner = PageBackendSessions.Manager.Current;
    private readonly BackendCaller _caller = new("system", PageBackendSessions.Manager.Current);

    public LowMemoryRecoveryPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            _active = true;
            _generation++;
            PageBackendSessions.Manager.Changed += OnGateChanged;
            await RunAsync(RefreshAsync);
        };
        Unloaded += (_, _) =>
        {
            _active = false;
            _generation++;
            PageBackendSessions.Manager.Changed -= OnGateChanged;
        };
    }

    /// <summary>
    /// The gate event may fire off the UI thread, so the button update is moved onto this page's
    /// dispatcher.
    /// </summary>
    private void OnGateChanged()
        => DispatcherQueue.TryEnqueue(() => { if (_active) UpdateButtons(); });

    private void UpdateButtons()
    {
        BackButton.IsEnabled = !_writing;
        RefreshButton.IsEnabled = !_busy;
        ApplyButton.IsEnabled = !_busy && _active && _status is { IsLowCapacity: true, NeedsAttention: true }
            && (_status.Complete || _status.CanRepairSysMain) &&
            PageBackendSessions.SystemWriteBlocker is null;
        // Both Prefetch controls need a known Prefetch state and a successful backup read. An
        // unknown backup state keeps them off even when the status is complete.
        bool prefetch = !_busy && _active && _status is { IsLowCapacity: true, PrefetchDisabled: not null }
            && _prefetchBackupKnown && PageBackendSessions.SystemWriteBlocker is null;
        // Turning Prefetch back on is only offered when a backup exists, since restore needs that
        // backup. Disabling is allowed whenever it is not already fully disabled.
        PrefetchToggle.IsEnabled = prefetch && (_status?.PrefetchDisabled != true || _hasPrefetchBackup);
        PrefetchRestoreButton.IsEnabled = prefetch && _hasPrefetchBackup;
        PrefetchRestoreButton.Visibility = _hasPrefetchBackup ? Visibility.Visible : Visibility.Collapsed;
        // _syncingPrefetch marks the IsOn change below as programmatic. Without it, setting IsOn
        // would raise Toggled and start a write.
        _syncingPrefetch = true;
        try
        {
            PrefetchToggle.OffContent = _status?.PrefetchDisabled is null ? "状态待确认" : "未全部禁用";
            PrefetchToggle.IsOn = _status?.PrefetchDisabled == true;
        }
        finally { _syncingPrefetch = false; }
    }

    /// <summary>
    /// Runs at most one operation at a time; a second call while busy is dropped, not queued. On an
    /// exception, _status is cleared so the write buttons stay off until a new check.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (_busy) return;
        _busy = true; BusyRing.IsActive = true; UpdateButtons();
        try { await work(); }
        catch (Exception ex)
        {
            // Once the page is unloaded its controls are left untouched; the finally block still
            // clears _busy and _writing.
            if (!_active) return;
            _status = null;
            StatusBar.Title = "未完成，请重新核对";
            StatusBar.Message = ex.Message;
            StatusBar.Severity = InfoBarSeverity.Warning;
            ResultText.Text += (ResultText.Text.Length > 0 ? "\n" : "") + "保留已完成步骤和原始备份，未继续后续修改。";
        }
        finally
        {
            // _writing is cleared here for every exit path, including the early returns inside the
            // apply loops.
            _busy = _writing = false;
            if (_active) { BusyRing.IsActive = false; UpdateButtons(); }
        }
    }

    private static string State(LowMemoryStatus status, LowMemoryAction action) =>
        status.Needs(action) switch { true => "需要调整", false => "已符合建议", _ => "状态待确认" };

    private async Task RefreshAsync()
    {
        // _generation goes up on every Loaded and Unloaded. A refresh that finishes after the page
        // left, or after a reload, is thrown away instead of overwriting newer state.
        int generation = _generation;
        // The backup read runs on a worker thread alongside the status read. A failure is turned
        // into a message and a false "known" flag instead of failing the whole refresh.
        var backupTask = Task.Run(() =>
        {
            try
            {
                var backups = new RaldeTix.Inspection.SystemTweakInspection().GetBackedUpTweaks();
                return (true, backups.Contains(SystemTweak.PrelaunchOptimization), "");
            }
            catch (Exception ex)
            {
                return (false, false, "预读取备份未能读取：" + ex.Message);
            }
        });
        LowMemoryStatus status = await LowMemoryHealthCache.ReadAsync(refresh: true);
        var backupStatus = await backupTask;
        if (!_active || generation != _generation) return;
        _status = status;
        _prefetchBackupKnown = backupStatus.Item1;
        _hasPrefetchBackup = backupStatus.Item2;
        // When the status is incomplete but SysMain can be repaired, the button label says only
        // SysMain is handled first. The loop then stops at the first step whose target cannot be
        // confirmed.
        ApplyButton.Content = !status.Complete && status.CanRepairSysMain
            ? "先预览并启用 SysMain" : "预览并按建议修正";
        ServiceText.Text = $"{State(status, LowMemoryAction.SysMain)} · " +
            $"{status.SysMainStart switch { 2 => "自动启动", 3 => "手动启动", 4 => "已禁用", _ => "启动方式待确认" }}；" +
            $"{status.SysMainRunning switch { true => "正在运行", false => "已停止", _ => "运行状态待确认" }}";
        CompressionText.Text = State(status, LowMemoryAction.MemoryCompression);
        CombiningText.Text = State(status, LowMemoryAction.PageCombining);
        PrefetchText.Text = State(status, LowMemoryAction.Prefetch);
        PrefetchHint.Text = backupStatus.Item1 ? status.PrefetchDisabled switch
        {
            null => "该项状态待确认，请重新检测后操作。",
            true when !backupStatus.Item2 => "当前已禁用，但没有本工具保存的原始备份，暂不能在此恢复。",
            _ => backupStatus.Item2 ? "已保存原始备份，可单独恢复预读取配置。" : "禁用前会保存原始配置。"
        } : backupStatus.Item3;
        StatusBar.Title = !status.CapacityKnown ? "物理总内存待确认"
            : !status.IsLowCapacity ? "此电脑物理内存超过 16 GB" : !status.Complete ? "部分配置未能读取"
            : status.NeedsAttention ? "低内存配置需要调整" : "配置已符合低内存建议";
        StatusBar.Severity = status.Ready ? InfoBarSeverity.Success
            : status.IsLowCapacity ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
        // TotalBytes is shown in GiB with up to two decimals, e.g. 17179869184 bytes gives "16
        // GB".
        StatusBar.Message = (status.TotalBytes is { } total ? $"物理总内存：{total / 1024.0 / 1024 / 1024:0.##} GB。 " : "")
            + status.Error + (PageBackendSessions.SystemWriteBlocker is { } blocker ? " " + blocker : "");
        UpdateButtons();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    { if (!_writing) App.MainWindow?.NavigateByTag("dashboard"); }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshAsync);

    private async void Prefetch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncingPrefetch || !_active) return;
        // The requested state is read before UpdateButtons, because UpdateButtons resets IsOn to
        // the current status and would lose the user's choice.
        bool disable = PrefetchToggle.IsOn;
        UpdateButtons();
        await RunAsync(() => ChangePrefetchAsync(disable));
    }

    private async void PrefetchRestore_Click(object sender, RoutedEventArgs e)
        => await RunAsync(() => ChangePrefetchAsync(false));

    /// <summary>
    /// Rechecks capacity, Prefetch state, backup presence and the write blocker before asking, then
    /// again after the dialog. A disable that is already in effect, or a restore with no backup,
    /// ends without a write.
    /// </summary>
    private async Task ChangePrefetchAsync(bool disable)
    {
        int generation = _generation;
        // RefreshAsync replaces _status and the backup flags, so every check below runs on fresh
        // values, not on what the page showed when the toggle moved.
        await RefreshAsync();
        if (!_active || generation != _generation) return;
        if (_status is not { IsLowCapacity: true, PrefetchDisabled: not null } || !_prefetchBackupKnown)
            throw new InvalidOperationException("物理内存、预读取状态或备份尚未确认，请重新检测。");
        if (PageBackendSessions.SystemWriteBlocker is { } blocked)
            throw new InvalidOperationException(blocked);
        if (disable && _status.PrefetchDisabled == true)
        {
            ResultText.Text = "预读取已禁用，无需重复修改。";
            return;
        }
        if (!disable && !_hasPrefetchBackup)
        {
            ResultText.Text = "没有本工具保存的预读取原始备份，未修改。";
            return;
        }
        // The fingerprint is taken from the status read just before the dialog; the backend call
        // uses it, so a write is tied to the state the user saw rather than to any later read.
        string fingerprint = _status.Fingerprint;
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = disable ? "单独禁用预读取？" : "恢复预读取原始配置？",
            Content = disable
                ? "只禁用预读取，修改前保存原始配置并重新检测。SysMain、内存压缩和分页合并保持当前配置。完成后请手动重启。"
                : "只按本工具保存的原始备份恢复预读取。原始配置本来已禁用时，恢复后仍会显示已禁用。完成后请手动重启。",
            PrimaryButtonText = disable ? "禁用预读取" : "按备份恢复",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirm.ShowWithBackendRecoveryAsync(false, _owner) !=ContentDialogResult.Primary)
            return;
        if (!_active || generation != _generation) return;
        if (PageBackendSessions.SystemWriteBlocker is { } became)
            throw new InvalidOperationException(became);
        _writing = true;
        UpdateButtons();
        Progress.Visibility = Visibility.Visible;
        Progress.Maximum = 1; Progress.Value = 0;
        ProgressText.Text = disable ? "正在单独禁用预读取并复检…" : "正在按备份恢复预读取并重新检测…";
        var response = await _caller.InvokeAsync("system.low-memory.apply",
            new LowMemoryApplyArgs(LowMemoryAction.Prefetch, fingerprint, !disable));
        if (!_active || generation != _generation) return;
        var result = response.Data is { } data ? BackendJson.Deserialize<OperationResult>(data)
            : OperationResult.Fail(response.Message);
        OptimizationScan.Invalidate();
        ResultText.Text = result.Message;
        await RefreshAsync();
        if (!_active || generation != _generation) return;
        // Success is only shown after the post-write refresh has been read back; a failed or
        // unknown outcome leaves the bar at zero.
        Progress.Value = result.Success == true ? 1 : 0;
        ProgressText.Text = result.Success ? "已重新检测当前配置，请手动重启后再检测。"
            : result.OutcomeUnknown || response.RequiresReview ? "本项结果待核对，已保留原始备份。" : "本项未完成，请查看原因并重新检测。";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            await RefreshAsync();
            if (_status is not { IsLowCapacity: true, NeedsAttention: true } ||
                !_status.Complete && !_status.CanRepairSysMain)
                return;
            if (PageBackendSessions.SystemWriteBlocker is { } blocker)
                throw new InvalidOperationException(blocker);
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "按低内存建议修正配置？",
                Content = _status.Complete
                    ? "将按需启用 SysMain、内存压缩和分页合并，并禁用预读取。每一步保存原始状态并复检。完成后请保存工作并手动重启电脑。"
                    : "将先启用已确认需要修正的 SysMain，然后重新检测内存功能。其余配置无法确认时会停止后续步骤；保存原始状态并复检，完成后请手动重启。",
                PrimaryButtonText = "确认修正",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowWithBackendRecoveryAsync(false, _owner) !=ContentDialogResult.Primary)
                return;
            // The generation is captured after the dialog, so closing and reopening the page while
            // the dialog is open does not cancel the steps that follow.
            int generation = _generation;
            _writing = true;
            UpdateButtons();
            Progress.Visibility = Visibility.Visible;
            Progress.Maximum = 4; Progress.Value = 0;
            var messages = new List<string>();
            // Steps follow the enum order, and the step label and progress value use (int)action +
            // 1, so the four actions must be numbered 0 to 3 in this order. Each step rereads the
            // status, checks its own target and stops at the first failure. Later steps are never
            // tried on an unconfirmed base.
            foreach (LowMemoryAction action in Enum.GetValues<LowMemoryAction>())
            {
                if (!_active || generation != _generation) return;
                await RefreshAsync();
                if (!_active || generation != _generation) return;
                if (_status is not { IsLowCapacity: true } || !_status.CanCheckTarget(action))
                    throw new InvalidOperationException("该项配置未确认，已停止后续步骤。");
                if (PageBackendSessions.SystemWriteBlocker is { } stepBlocker)
                    throw new InvalidOperationException(stepBlocker);
                ProgressText.Text = $"步骤 {(int)action + 1}/4：" + action switch
                {
                    LowMemoryAction.SysMain => "启用 SysMain",
                    LowMemoryAction.MemoryCompression => "启用内存压缩",
                    LowMemoryAction.PageCombining => "启用分页合并",
                    _ => "禁用预读取",
                };
                // An action that already matches or has an unknown need sends nothing, but still
                // counts as one done step on the bar.
                if (_status.Needs(action) == true)
                {
                    var response = await _caller.InvokeAsync("system.low-memory.apply",
                        new LowMemoryApplyArgs(action, _status.Fingerprint, false));
                    if (!_active || generation != _generation) return;
                    var result = response.Data is { } data ? BackendJson.Deserialize<OperationResult>(data)
                        : OperationResult.Fail(response.Message);
                    OptimizationScan.Invalidate();
                    messages.Add(result.Message);
                    ResultText.Text = string.Join("\n", messages);
                    if (result.Success != true)
                    {
                        ProgressText.Text = result.OutcomeUnknown || response.RequiresReview
                            ? "本步结果待核对，未继续后续步骤。"
                            : "本步未完成，未继续后续步骤；请查看原因并重新检测。";
                        // A failed step still refreshes, so the page shows what is actually set
                        // now instead of what was intended.
                        await RefreshAsync(); return;
                    }
                }
                Progress.Value = (int)action + 1;
            }
            await RefreshAsync();
            if (_active && generation == _generation)
                ProgressText.Text = _status?.Ready == true
                    ? "四项配置均已核对。请保存工作并手动重启电脑，重启后再次检测。"
                    : "复检未全部通过，请重新核对。";
        });
    }
}
