/*
 * A WinUI page that shows and changes two kinds of game-file state: the fullscreen-optimization
 * flag of each resolved game executable, and per-component recording file entries from the
 * recording service. Every user action follows one path: check the _busy guard and set it through
 * SetBusy, ask GameInstallationPicker for a selection, enter a GameInstallationScope for it, do
 * the work, report through ShowResult, then reread state with ReadStatesAsync before busy is
 * cleared in finally. _suppressFso keeps toggle changes made by code from re-entering Fso_Toggled,
 * and _loaded decides whether results also go to the main window.
 */
using RaldeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RaldeTix.Views;

public sealed partial class GameModificationsPage : Page
{
    private readonly IGameRecordingService _recording = ServiceLocator.GameRecording;
    /// <summary>
    /// Set only through SetBusy; each entry point returns early while it is true, so only one
    /// operation runs at a time.
    /// </summary>
    private bool _busy;
    private bool _loaded;
    private bool _fsoAvailable;
    private bool _recordingAvailable;
    /// <summary>
    /// Starts true so that any toggle change before the first read is ignored; ReadStatesAsync
    /// clears it after it sets IsOn.
    /// </summary>
    private bool _suppressFso = true;

    public GameModificationsPage()
    {
        InitializeComponent();
        // _loaded is set before the refresh so that Fso_Toggled accepts user input and ShowResult
        // treats the page as visible; Unloaded clears it so that results finishing after
        // navigation also go to the main window.
        Loaded += async (_, _) => { _loaded = true; await RefreshAsync(); };
        Unloaded += (_, _) => _loaded = false;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshButton.IsEnabled = !busy;
        // The availability flags are cleared at the start of ReadStatesAsync, so a read that
        // throws leaves the list and the toggle disabled.
        RecordingItems.IsEnabled = !busy && _recordingAvailable;
        FsoDisableToggle.IsEnabled = !busy && _fsoAvailable;
    }

    private async Task ReadStatesAsync()
    {
        // Clearing availability and the list first means that, if a later step throws, stale items
        // and an enabled toggle are not left behind.
        _fsoAvailable = false;
        _recordingAvailable = false;
        RecordingItems.ItemsSource = null;
        // The executable lookup and flag checks run on a thread-pool thread; each entry is a
        // (path, disabled) tuple.
        var fso = await Task.Run(() => GameCompatibilityService.ResolveGameExePaths()
            .Select(p => (p, GameCompatibilityService.IsFullscreenOptimizationsDisabled(p)))
            .ToArray());
        // The toggle is set under suppression so that setting IsOn here does not start an
        // operation.
        _suppressFso = true;
        // The toggle shows on only when every install is disabled; with 1 of 2 disabled it shows
        // off.
        FsoDisableToggle.IsOn = fso.Length > 0 && fso.All(i => i.Item2);
        // Even when executables are found, the toggle stays unavailable while the custom target
        // mode is active.
        _fsoAvailable = fso.Length > 0 && !ServiceLocator.GameTarget.IsCustom;
        _suppressFso = false;
        int disabled = fso.Count(i => i.Item2);
        // With 3 installs and 1 disabled, the text reads 1/3 plus the partial hint, then one line
        // per path with its state.
        FsoStatusText.Text = fso.Length == 0 ? "未找到游戏主程序，请在设置中登记安装目录。"
            : $"{disabled}/{fso.Length} 个安装已禁用全屏优化。" + (disabled > 0 && disabled < fso.Length ? "开启可补全禁用；关闭可全部恢复。" : "") + "\n" + string.Join("\n", fso.Select(i => (i.Item2 ? "已禁用 · " : "未禁用 · ") + i.Item1));
        var snapshot = await _recording.GetStatusAsync();
        RecordingItems.ItemsSource = snapshot.Items;
        // The list becomes usable only after the status fetch has succeeded.
        _recordingAvailable = true;
        StatusBar.Title = "文件状态";
        StatusBar.Message = snapshot.Message;
        // Shows a warning when the snapshot is incomplete or any item needs review.
        StatusBar.Severity = !snapshot.Complete || snapshot.Items.Any(i => i.NeedsReview) ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
    }

    private async Task RefreshAsync()
    {
        // Read errors are shown in StatusBar, not in OperationBar, and busy is always released.
        if (_busy) return;
        SetBusy(true);
        try
        {
            await ReadStatesAsync();
        }
        catch (Exception ex)
        {
            StatusBar.Title = "读取未完成";
            StatusBar.Message = ex.Message;
            StatusBar.Severity = InfoBarSeverity.Warning;
        }
        finally { SetBusy(false); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await GameInstallationPicker.RunAsync(XamlRoot, RefreshSelectedAsync);
    }

    private async Task RefreshSelectedAsync()
    {
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "刷新游戏改动");
        if (selection == null) return;
        // The scope lives until the method ends, so the whole refresh runs under the chosen
        // selection.
        using var scope = GameInstallationScope.Enter(selection);
        await RefreshAsync();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(SettingsPage));

    private async void Replace_Click(object sender, RoutedEventArgs e)
        => await ChangeRecordingAsync(sender, false);

    private async void Restore_Click(object sender, RoutedEventArgs e)
        => await ChangeRecordingAsync(sender, true);

    private async void ReviewRecording_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on a Button bound to an item that needs review.
        if (_busy || sender is not Button { DataContext: GameRecordingItem item } || !item.NeedsReview) return;
        SetBusy(true);
        try
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, "核对录制组件");
            // A return inside try still runs finally, so busy is cleared on cancel.
            if (selection == null) return;
            using var scope = GameInstallationScope.Enter(selection);
            var targets = await RecordingTargetsAsync(item.ComponentId, selection);
            // Archiving is offered only if every target allows it; otherwise the primary button
            // text is empty, which hides that button and leaves only the close button.
            bool allArchivable = targets.All(i => i.CanArchiveRecord);
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "核对录制组件记录",
                Content = new ScrollViewer
                {
                    MaxHeight = 420,
                    Content = new TextBlock
                    {
                        Text = GameInstallationPicker.Describe(selection) + string.Join("\n\n", targets.Select(i => i.FilePath + "\n" + i.Detail)) + "\n\n" +
                            (allArchivable
                                ? "将再次核对当前文件与原件记录的内容哈希和长度，只把旧记录逐字归档到软件数据目录。当前游戏文件、属性和现存备份均不修改；归档后可以重新备份并替换，不会自动替换。"
                                : item.CanRestore
                                    ? "原件或备份可按原恢复记录处理。关闭此窗口后点击“恢复原文件”，完成后再重新替换。"
                                    : "请完全退出游戏及录制组件，通过游戏启动器检查/修复游戏完整性，然后在本页刷新状态。当前文件缺失、为空、内容不符或仍有中断临时文件时，不会清除旧记录；请保留备份与记录继续核对。"),
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true
                    }
                },
                PrimaryButtonText = allArchivable ? "核对并归档旧记录" : "",
                CloseButtonText = allArchivable ? "取消" : "知道了"
            };
            // Close is the default button, so pressing Enter does not confirm.
            dlg.DefaultButton = ContentDialogButton.Close;
            if (await dlg.ShowWithBackendRecoveryAsync() != ContentDialogResult.Primary) return;
            OperationBar.Title = "正在核对旧记录";
            OperationBar.Message = "正在重新读取当前文件并核对原件内容，请稍候。";
            OperationBar.Severity = InfoBarSeverity.Informational;
            OperationBar.IsOpen = true;
            // Roots are handled in order with the fingerprint read before the dialog; the loop
            // stops at the first failure, and the bar shows the latest result.
            foreach (var root in targets)
            {
                var result = await _recording.ChangeAsync(new GameRecordingArgs
                {
                    Selection = selection,
                    InstallationRoot = root.InstallationRoot,
                    ComponentId = root.ComponentId,
                    ExpectedFingerprint = root.Fingerprint,
                    ArchiveRecord = true
                });
                ShowResult(result);
                if (!result.Success) break;
            }
            // State is reread even after a failed root.
            await ReadStatesAsync();
        }
        catch (Exception ex)
        {
            ShowResult(OperationResult.Fail("旧记录核对未完成，未修改游戏文件：" + ex.Message));
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// A restore is already done when the item has no record, is not managed and can be applied; a
    /// replace is done when the item is managed and can be restored. Items needing review never
    /// count as done.
    /// </summary>
    private static bool IsAlreadyInTarget(GameRecordingItem i, bool restore)
        => !i.NeedsReview && (restore ? !i.HasRecord && !i.IsManaged && i.CanApply : i.IsManaged && i.CanRestore);

    private async Task ChangeRecordingAsync(object sender, bool restore)
    {
        // The clicked item must itself be actionable before the picker is shown.
        if (_busy || sender is not Button { DataContext: GameRecordingItem item } ||
            (restore ? !item.CanRestore : !item.CanApply)) return;
        SetBusy(true);
        try
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, restore ? "恢复录制组件" : "替换录制组件");
            if (selection == null) return;
            using var scope = GameInstallationScope.Enter(selection);
            var targets = await RecordingTargetsAsync(item.ComponentId, selection);
            // The whole selection is refused if any target can't be acted on and isn't already
            // done. For example, when restoring two roots where one is managed but can't restore,
            // nothing changes and every state is listed.
            if (targets.Any(i => (restore ? !i.CanRestore : !i.CanApply) && !IsAlreadyInTarget(i, restore)))
                throw new InvalidOperationException("所选安装中存在暂不可操作的组件，请先刷新并核对各目录状态。\n" +
                    string.Join("\n", targets.Select(i => i.FilePath + "：" + i.State)));
            // Only actionable targets are processed; targets already in the target state are
            // skipped.
            var work = targets.Where(i => restore ? i.CanRestore : i.CanApply).ToArray();
            if (work.Length == 0)
            {
                ShowResult(OperationResult.Skip("所选安装的组件均已处于目标状态，无需重复操作。"));
                return;
            }
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = restore ? "恢复录制组件原文件？" : "替换录制组件为只读空文件？",
                Content = new TextBlock
                {
                    Text = GameInstallationPicker.Describe(selection) +
                        string.Join("\n", targets.Select(i => i.FilePath + "：" + i.State)) +
                        "\n\n已处于目标状态的组件会跳过；其余所选组件依次处理，失败时停止后续目录。\n\n" +
                        (restore ? "将核对原件备份和当前文件身份，再恢复原字节及原属性。文件已被更新或替换时会停止，保留证据。"
                                 : "会将原件备份到软件数据目录，再创建只读空文件，使此组件无法启动。对应录制/精彩时刻功能会受影响，帧率收益尚未实测。可在本页恢复；更新游戏前建议先恢复原件。"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = restore ? "恢复原文件" : "备份并替换",
                CloseButtonText = "取消"
            };
            dlg.DefaultButton = ContentDialogButton.Close;
            if (await dlg.ShowWithBackendRecoveryAsync() != ContentDialogResult.Primary) return;
            var messages = new System.Collections.Generic.List<string>();
            bool allSucceeded = true;
            // Sequential; the first failure stops the remaining roots, and earlier changes are
            // kept.
            foreach (var root in work)
            {
                var r = await _recording.ChangeAsync(new GameRecordingArgs
                {
                    Selection = selection,
                    InstallationRoot = root.InstallationRoot,
                    ComponentId = root.ComponentId,
                    ExpectedFingerprint = root.Fingerprint,
                    Restore = restore
                });
                messages.Add(root.InstallationRoot + "：" + r.Message);
                if (!r.Success) { allSucceeded = false; break; }
            }
            // IsPartial means an earlier root succeeded: with 3 roots where the second fails, 2
            // messages give true; if the first fails, 1 message gives false.
            ShowResult(allSucceeded ? OperationResult.Ok(string.Join("\n", messages))
                : new OperationResult { Success = false, IsPartial = messages.Count > 1,
                    Message = "已停止后续目录操作，已完成项保留。\n" + string.Join("\n", messages) });
            await ReadStatesAsync();
        }
        catch (Exception ex)
        {
            // An exception leaves the outcome unconfirmed, so the message points to refreshing or
            // checking in settings.
            ShowResult(OperationResult.Fail("未确认改动完成，请刷新或在设置中核对未确认操作：" + ex.Message));
        }
        finally { SetBusy(false); }
    }

    private async void Fso_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles made by code, toggles while busy, and toggles before the page has
        // loaded.
        if (_suppressFso || _busy || !_loaded) return;
        // The requested state is captured before the picker dialog appears.
        bool disable = FsoDisableToggle.IsOn;
        SetBusy(true);
        try
        {
            var selection = await GameInstallationPicker.PickAsync(XamlRoot, disable ? "禁用全屏优化" : "恢复全屏优化");
            if (selection == null)
            {
                _suppressFso = true;
                // A cancelled pick flips the toggle back under suppression, so no second operation
                // starts.
                FsoDisableToggle.IsOn = !disable;
                _suppressFso = false;
                return;
            }
            using var scope = GameInstallationScope.Enter(selection);
            // The operation handle is held until the method ends, which covers the background work
            // and the reread.
            using var operation = ServiceLocator.GameTarget.BeginOperation();
            var result = await Task.Run(() =>
            {
                // The scope is entered again on the worker thread, alongside the outer scope on
                // the calling thread.
                using var threadScope = GameInstallationScope.Enter(selection);
                // The custom-mode check is repeated here because the toggle state could have been
                // read earlier.
                if (ServiceLocator.GameTarget.IsCustom)
                    return OperationResult.Fail("此功能仅适用于三角洲，当前已开启“不玩三角洲辣”模式。");
                var exePaths = GameCompatibilityService.ResolveGameExePaths();
                if (exePaths.Count == 0) return OperationResult.Fail("未找到游戏主程序，请先登记安装目录。");
                var messages = new System.Collections.Generic.List<string>();
                foreach (var exePath in exePaths)
                {
                    // A DeltaRunning value of null (unknown) also stops the loop, as does a
                    // running game found by the locator; executables that were not yet reached are
                    // left unchanged.
                    if (Services.Backends.PageBackendSessions.Manager.DeltaRunning != false || DeltaForceLocator.IsGameRunning())
                    { messages.Add("游戏运行或状态待确认，请退出游戏后重试。"); break; }
                    var r = disable ? GameCompatibilityService.DisableFullscreenOptimizations(exePath)
                                    : GameCompatibilityService.RestoreFullscreenOptimizations(exePath);
                    // Failures for each executable are collected, but the loop goes on to the
                    // remaining paths.
                    if (!r.Success) messages.Add(exePath + "：" + r.Message);
                }
                // Any collected message, including the stop for a running game, turns the result
                // into a failure.
                return messages.Count == 0
                    ? OperationResult.Ok(disable ? "已为所选安装禁用全屏优化，下次启动游戏生效。" : "已恢复所选安装的全屏优化原设置。")
                    : OperationResult.Fail("部分操作未完成，请核对各安装状态。" + string.Join("；", messages));
            });
            ShowResult(result);
            // State is reread whether the change succeeded or not.
            await ReadStatesAsync();
        }
        catch (Exception ex)
        {
            ShowResult(OperationResult.Fail("全屏优化设置未完成：" + ex.Message));
        }
        finally { SetBusy(false); }
    }

    private void ShowResult(OperationResult result)
    {
        OperationBar.Title = result.Success ? "操作完成" : "操作未完成";
        OperationBar.Message = result.Message;
        OperationBar.Severity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        OperationBar.IsOpen = true;
        // When the page is no longer loaded, the result is also passed to the main window, if one
        // exists.
        if (!_loaded) App.MainWindow?.ReportPageOperationResult("游戏改动", result.Message);
    }

    /// <summary>
    /// Fetches a fresh snapshot instead of trusting the list on screen, so changes act on current
    /// fingerprints.
    /// </summary>
    private async Task<GameRecordingItem[]> RecordingTargetsAsync(string componentId, GameInstallationSelection selection)
    {
        var snapshot = await _recording.GetStatusAsync();
        if (!snapshot.Complete)
            throw new InvalidOperationException("组件状态尚未完整读取，请刷新后重试。" + snapshot.Message);
        var targets = snapshot.Items.Where(i => i.ComponentId == componentId).ToArray();
        // Matches by count only: with 2 roots selected but 1 item found, the method throws before
        // any change, as it does for zero items.
        if (targets.Length != selection.Roots.Length || targets.Length == 0)
            throw new InvalidOperationException("所选目录的组件状态不完整，未开始改动。请刷新并核对安装目录。");
        return targets;
    }
}
