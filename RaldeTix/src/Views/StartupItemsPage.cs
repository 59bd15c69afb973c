/*
 * A WinUI page that reads the startup entries from a backend call, filters them by search text,
 * and sends disable, restore, keep-current or restore-all changes through the same caller. Every
 * action runs through RunAsync, which lets one job run at a time, shows the busy ring and sends
 * failures to the result bar. Loaded and Unloaded flip the active flag, bump a generation counter
 * and cancel pending reads, so results that arrive late from an earlier visit are dropped. After
 * an uncertain write, editing stays blocked until a later list read succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace RaldeTix.Views;

public sealed partial class StartupItemsPage : Page
{
    public ObservableCollection<StartupItemRow> Rows { get; } = [];
    private readonly PageBackendLease _owner = PageBackendSessions.Manager.Current;
    private readonly BackendCaller _caller = new("system", PageBackendSessions.Manager.Current);
    /// <summary>
    /// The full list from the last read; Rows holds only the entries that match the search box.
    /// </summary>
    private readonly System.Collections.Generic.List<StartupItemRow> _all = [];
    /// <summary>
    /// _busy guards RunAsync, _writing is set only from a confirmed change until RunAsync finishes,
    /// and _needsReview blocks edits after an uncertain write.
    /// </summary>
    private bool _active, _busy, _writing, _needsReview;
    /// <summary>
    /// Bumped on every load and unload; RefreshAsync compares it to drop results that started under
    /// an earlier visit.
    /// </summary>
    private int _generation;
    private CancellationTokenSource _queries = new();

    public StartupItemsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            _active = true;
            _generation++;
            // A fresh source is needed because Unloaded cancels the previous one, and a cancelled
            // source stays cancelled.
            _queries = new();
            PageBackendSessions.Manager.Changed += OnGateChanged;
            await RunAsync(RefreshAsync);
        };
        Unloaded += (_, _) =>
        {
            _active = false;
            _generation++;
            // Only list reads use this token; writes pass CancellationToken.None, so leaving the
            // page does not abort a change in progress.
            _queries.Cancel();
            PageBackendSessions.Manager.Changed -= OnGateChanged;
        };
    }

    /// <summary>
    /// The update is queued on the page's dispatcher, and the active check drops updates that
    /// arrive after unload.
    /// </summary>
    private void OnGateChanged() => DispatcherQueue.TryEnqueue(() => { if (_active) UpdateButtons(); });

    private void UpdateButtons()
    {
        var block = PageBackendSessions.SystemWriteBlocker;
        GateNotice.IsOpen = block is not null;
        GateNotice.Message = block ?? "";
        BackButton.IsEnabled = !_writing;
        RefreshButton.IsEnabled = !_busy;
        // Restore-all also needs at least one row with a backup, on top of the same conditions
        // used for per-row editing.
        RestoreAllButton.IsEnabled = _active && !_busy && !_needsReview && block is null && _all.Any(i => i.Info.HasBackup);
        foreach (var row in _all) row.SetEditable(_active && !_busy && !_needsReview && block is null);
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Calls made while a job is running are dropped, not queued.
        if (_busy || !_active) return;
        _busy = true; BusyRing.IsActive = true; UpdateButtons();
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed write keeps the list and forces review; a failed read empties the list so
            // stale rows are not shown as current.
            if (_active) { _needsReview |= _writing; if (!_writing) { _all.Clear(); Rows.Clear(); SummaryText.Text = "列表读取未完成，请重新核对。"; } ResultBar.IsOpen = true; ResultBar.Severity = InfoBarSeverity.Warning; ResultBar.Message = ex.Message; }
        }
        finally { _busy = _writing = false; if (_active) { BusyRing.IsActive = false; UpdateButtons(); } }
    }

    private async Task RefreshAsync()
    {
        var generation = _generation;
        // The read is tied to the page token, so unloading the page cancels it.
        var report = BackendResults.RequireData<StartupItemReport>(await _caller.InvokeAsync("system.startup.list", new StartupItemsListArgs(), cancellationToken: _queries.Token), "读取自启动项目");
        // If the page was unloaded or reloaded while waiting, the generation no longer matches and
        // this result is discarded.
        if (!_active || generation != _generation) return;
        // A successful read clears the review block.
        _needsReview = false;
        _all.Clear();
        _all.AddRange(report.Items.Select(i => new StartupItemRow(i)));
        Filter();
        // The "nothing to manage" note appears only when the report is complete and has zero
        // items.
        SummaryText.Text = $"共 {report.Items.Count} 项登记，其中 {report.BackupCount} 项有原始备份。" + (report.Items.Count == 0 && report.Complete ? " 当前范围没有可管理项目。" : "");
        if (!report.Complete) { ResultBar.IsOpen = true; ResultBar.Severity = InfoBarSeverity.Warning; ResultBar.Message = "部分项目未能读取：" + string.Join("；", report.Errors); }
        UpdateButtons();
    }

    private void Filter()
    {
        var q = SearchBox?.Text.Trim() ?? "";
        Rows.Clear();
        foreach (var row in _all)
            if (q.Length == 0 || (row.Info.Name + " " + row.Info.Source + " " + row.Info.Command).Contains(q, StringComparison.OrdinalIgnoreCase)) Rows.Add(row);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) { if (StartupList is not null) Filter(); }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_writing) return;
        App.MainWindow?.NavigateByTag("system");
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshAsync);
    private async void Disable_Click(object sender, RoutedEventArgs e) => await ChangeAsync(sender, StartupItemAction.Disable);
    private async void Restore_Click(object sender, RoutedEventArgs e) => await ChangeAsync(sender, StartupItemAction.Restore);
    private async void KeepCurrent_Click(object sender, RoutedEventArgs e) => await ChangeAsync(sender, StartupItemAction.KeepCurrent);

    private async Task ChangeAsync(object sender, StartupItemAction action)
    {
        // Clicks are ignored unless the button is bound to a row still in the current list, such
        // as when a refresh has replaced that row.
        if (sender is not Button { DataContext: StartupItemRow row } || !_all.Contains(row)) return;
        await RunAsync(async () =>
        {
            var block = PageBackendSessions.SystemWriteBlocker; if (block is not null) throw new InvalidOperationException(block);
            var title = action == StartupItemAction.Disable ? "停用此自启动登记？" : action == StartupItemAction.Restore ? "按备份恢复启动登记？" : "保留当前并归档旧备份？";
            var text = action == StartupItemAction.Disable
                ? "将保存原始备份后移除此启动登记，不卸载应用，也不结束当前程序。下次登录生效。"
                : action == StartupItemAction.Restore
                    ? "仅恢复本工具保存的原始登记；发现不同的同名登记时停止，Windows自身的其他启动设置不变。"
                    : "保留当前登记，旧备份移入软件数据目录的归档区；该记录将离开本页的直接恢复列表。";
            // For sources containing "Run", disable and restore add a warning to close the app and
            // its updater first.
            if (row.Info.Source.Contains("Run", StringComparison.Ordinal) && action != StartupItemAction.KeepCurrent) text += " 请先退出对应应用及其更新程序，避免它们在操作期间同时改写启动登记。";
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = new ScrollViewer { MaxHeight = 360, Content = new TextBlock { Text = row.Info.Name + "\n" + row.Info.Source + "\n\n" + row.Info.Command + "\n\n" + text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } }, PrimaryButtonText = "确认", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            // If the dialog is cancelled or the page unloads, the method returns before _writing
            // is set, so finally only clears the busy state.
            if (await dialog.ShowWithBackendRecoveryAsync(false, _owner) != ContentDialogResult.Primary || !_active) return;
            // The blocker is checked again because it can change while the dialog is open.
            block = PageBackendSessions.SystemWriteBlocker; if (block is not null) throw new InvalidOperationException(block);
            _writing = true; UpdateButtons();
            var result = await _caller.InvokeAsync("system.startup.change", new StartupItemChangeArgs(row.Info.Id, row.Info.Fingerprint, action), cancellationToken: CancellationToken.None);
            ShowResult(result);
            // The list reloads only when the outcome is known; otherwise the rows stay as they
            // were and editing stays blocked.
            if (_active && !_needsReview) await RefreshAsync();
        });
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var block = PageBackendSessions.SystemWriteBlocker; if (block is not null) throw new InvalidOperationException(block);
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "恢复本工具停用的全部自启动项目？", Content = "将逐项恢复原始备份，发现不同的同名新登记时停止该项，失败项目保留备份。请先退出对应应用及其更新程序，避免同时改写启动登记。不会结束当前程序或立即重启。", PrimaryButtonText = "恢复", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            if (await dialog.ShowWithBackendRecoveryAsync(false, _owner) != ContentDialogResult.Primary || !_active) return;
            _writing = true; UpdateButtons();
            var result = await _caller.InvokeAsync("system.startup.restore-all", new StartupItemsListArgs(), cancellationToken: CancellationToken.None);
            ShowResult(result); if (_active && !_needsReview) await RefreshAsync();
        });
    }

    private void ShowResult(BackendResult response)
    {
        if (!_active) return;
        var result = response.Map("自启动操作");
        // Any pending restore, review request or unknown outcome sets the block, and RunAsync's
        // finally then disables editing through UpdateButtons.
        _needsReview = response.PendingRestore || response.RequiresReview || result.OutcomeUnknown;
        ResultBar.IsOpen = true; ResultBar.Message = result.Message + (_needsReview ? " 请到设置中的未确认操作入口核对，原始备份保留。" : "");
        // Unknown outcomes show as a warning and not as an error, matching the review hint added
        // above.
        ResultBar.Severity = result.Success ? InfoBarSeverity.Success : result.OutcomeUnknown ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
    }

    private async void WindowsSettings_Click(object sender, RoutedEventArgs e)
    {
        // LaunchUriAsync returns false rather than throwing when nothing opens, so that case
        // becomes an exception and uses the same warning path.
        try { if (!await Launcher.LaunchUriAsync(new Uri("ms-settings:startupapps"))) throw new IOException("Windows未打开启动应用设置。"); }
        catch (Exception ex) { if (_active) { ResultBar.IsOpen = true; ResultBar.Severity = InfoBarSeverity.Warning; ResultBar.Message = ex.Message; } }
    }
}
