/*
 * Backs the background-management tab of the process page. Memory-recovery settings and the
 * exclusion list are saved by reading the current configuration from the backend process service,
 * applying an edit and sending it back, with one shared busy flag blocking overlapping saves. The
 * timer-ignore list is kept in local app settings and then pushed to the backend, and its effect
 * is judged only from a fresh backend status sample. The prelaunch tweak has its own status, busy
 * and sync flags. Tab changes decide which of these loads run, and a detached-window flag stops
 * late callbacks from touching the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;

namespace RaldeTix.Views;

public sealed partial class ProcessPage : Page
{
    /// <summary>
    /// Builds a suffix for a memory-trim message. If either snapshot is missing it returns a fixed
    /// warning instead of the before and after figures.
    /// </summary>
    private static string MemoryTelemetryText(ProcmanMemoryTrimReport report)
    {
        if (report.Before is not { } before || report.After is not { } after)
        {
            return "\n系统内存快照不完整，无法确认可用内存变化。";
        }

        // Bytes divided by 1,048,576 give whole MiB. For example, 4,294,967,296 bytes shows as
        // 4096.
        string text = $"\n系统可用内存 {before.AvailablePhysicalBytes / 1_048_576d:0} → {after.AvailablePhysicalBytes / 1_048_576d:0} MiB（同期变化，不归因于单一操作）。";
        // The commit line is added only when both commit values exist and the limit is positive,
        // so a zero limit never becomes the divisor.
        if (after.CommitBytes is { } commit &&
            after.CommitLimitBytes is { } limit &&
            limit > 0)
        {
            // Dividing by 1,073,741,824 gives GiB with up to two decimals. For example,
            // 12,884,901,888 bytes shows as 12.
            text += $"\n系统提交量 {commit / 1_073_741_824d:0.##}/{limit / 1_073_741_824d:0.##} GiB；工作集回收不会等量减少提交量。";
        }
        return text;
    }

    /// <summary>
    /// Read failures are written to the note text instead of being rethrown, so fire-and-forget
    /// callers never see a faulted task.
    /// </summary>
    private async System.Threading.Tasks.Task LoadBackgroundAsync(bool syncControls = true)
    {
        try
        {
            DisplayBackground(await ReadBackgroundAsync(), syncControls);
        }
        catch (Exception ex)
        {
            BackgroundConfigNoteText.Text = "后台设置读取失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Passes syncControls false, unlike the default. The two loads run in sequence, prelaunch
    /// after background.
    /// </summary>
    private async void RefreshBackground_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await LoadBackgroundAsync(false);
        await LoadMemoryPrelaunchAsync();
    }

    /// <summary>
    /// Reads the latest configuration from the backend before applying the edit, so the edit works
    /// on current data and not on what the page last showed. Returns false without doing anything
    /// while another save is running. Returns true only after the saved status has been shown.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveBackgroundAsync(
        Func<ProcmanBackgroundConfig, ProcmanBackgroundConfig> edit)
    {
        if (_backgroundBusy)
        {
            return false;
        }
        // The flag must be set before UpdateSelectedExclusion runs, so that the exclude button
        // reads it and turns itself off.
        _backgroundBusy = true;
        BackgroundSettingsPanel.IsEnabled = false;
        UpdateSelectedExclusion();
        BackgroundConfigNoteText.Text = "正在保存后台管理设置…";
        try
        {
            var current = await ReadBackgroundAsync();
            // The edit delegate receives the freshly read configuration and returns the modified
            // copy that gets sent.
            var result = await BackendProcmanService.Instance.InvokeAsync(
                "procman.background.save",
                edit(current.Config));
            var saved = BackendResults.RequireData<ProcmanBackgroundStatus>(result, "保存后台管理设置");
            DisplayBackground(saved, syncControls: true);
            // The backend's own message replaces the "saving" note on success.
            BackgroundConfigNoteText.Text = result.Message;
            return true;
        }
        catch (Exception ex)
        {
            BackgroundConfigNoteText.Text = "后台设置保存未完成：" + ex.Message;
            return false;
        }
        finally
        {
            // Runs on success and on failure, so a thrown exception can never leave the panel
            // disabled or block later saves. Both selection buttons are re-evaluated afterwards.
            _backgroundBusy = false;
            BackgroundSettingsPanel.IsEnabled = true;
            UpdateSelectedExclusion();
            UpdateSelectedTimerIgnoreList();
        }
    }

    /// <summary>
    /// Trims the path, strips surrounding quotes and removes duplicates without regard to case. For
    /// example, ` "C:\A\x.exe" ` is stored as C:\A\x.exe, and adding c:\a\X.EXE afterwards changes
    /// nothing.
    /// </summary>
    private Task<bool> AddExclusionAsync(string path) => SaveBackgroundAsync(c => c with
    {
        ExcludedExecutablePaths = c.ExcludedExecutablePaths
            .Append(path.Trim().Trim('"'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
    });

    /// <summary>
    /// Accepts only a finite whole number inside the inclusive range. An empty NumberBox gives NaN,
    /// which fails IsFinite. For the 30–95 range, 30.5 and 96 throw and 95 passes. The
    /// ArgumentException carries the label for the caller to show.
    /// </summary>
    private static int BackgroundInteger(NumberBox box, int minimum, int maximum, string label)
    {
        if (!double.IsFinite(box.Value) || box.Value < minimum || box.Value > maximum || box.Value != Math.Truncate(box.Value))
        {
            throw new ArgumentException($"{label}请输入 {minimum}–{maximum} 之间的整数。");
        }
        return (int)box.Value;
    }

    private async void SaveBackgroundParameters_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // All three values are validated before any save starts, so one bad field means
            // nothing is saved.
            var memory = BackgroundInteger(MemoryPressureBox, 30, 95, "内存回收阈值：");
            var memoryBatch = BackgroundInteger(MemoryBatchLimitBox, 1, 256, "单次内存回收进程数：");
            var memoryCooldown = BackgroundInteger(MemoryCooldownBox, 1, 1440, "内存回收间隔（分钟）：");
            // Saving these parameters also switches automatic memory recovery on.
            await SaveBackgroundAsync(c => c with
            {
                AutomaticMemoryEnabled = true,
                MemoryPressurePercent = memory,
                MemoryMode = (MemoryModeCombo.SelectedIndex) switch
                {
                    1 => ProcmanMemoryModes.Aggressive,
                    2 => ProcmanMemoryModes.DeltaStable,
                    _ => ProcmanMemoryModes.Normal
                },
                MemoryBatchLimit = memoryBatch,
                MemoryCooldownSeconds = memoryCooldown * 60
            });
        }
        catch (Exception ex)
        {
            // This only catches validation errors, because SaveBackgroundAsync reports its own
            // failures in the note text.
            BackgroundConfigNoteText.Text = "参数未保存：" + ex.Message;
        }
    }

    private void MemoryMode_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        => UpdateMemoryModeDescription();

    private void UpdateMemoryModeDescription()
    {
        // Selection events can fire before these named elements are assigned, so the method exits
        // quietly in that case.
        if (MemoryModeHelpTitle is null || MemoryBatchLimitBox is null)
        {
            return;
        }
        // The batch limit box is enabled only for index 0, the mode whose help text says it uses
        // the per-run count.
        MemoryBatchLimitBox.IsEnabled = MemoryModeCombo.SelectedIndex == 0;
        Controls.HelpTip.SetText(
            MemoryModeHelpTitle,
            MemoryModeCombo.SelectedIndex == 1
                ? "激进：不统计进程，直接回收全局工作集和低优先级待备缓存，忽略逐进程保护和排除名单，可能影响 ACE、游戏、前台和系统。保留其他待备缓存，不强制写回修改页列表；需要管理员权限，仍可能出现换页或卡顿。"
                : MemoryModeCombo.SelectedIndex == 2
                    ? "稳洲：跳过当前所选游戏、三角洲主进程、系统进程、ACE 保护进程和有规则的进程（含停用规则）；其余进程包含前台和工具自身，不使用普通排除名单或数量上限。不清空全局待备缓存、不强制写回修改页列表；不可访问或冷却中的目标跳过。"
                    : "普通：保护当前所选游戏和三角洲，沿用后台进程保护和排除名单，不检测 CPU 占用，不设工作集大小门槛；按工作集排序，使用单次数量设置。");
    }

    public void ShowBackgroundSettings()
        => ProcessTabs.SelectedItem = BackgroundTab;

    /// <summary>
    /// Toggles the selected executable in the exclusion list. It refuses entries with no path and
    /// processes flagged by IsAceProtected.
    /// </summary>
    private async void ExcludeSelected_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_selected is null || string.IsNullOrWhiteSpace(_selected.ExecutablePath))
        {
            ShowResult(false, "请先选择路径可确认的进程。");
            return;
        }
        if (ProcmanProcessProtection.IsAceProtected(_selected.ExecutablePath))
        {
            ShowResult(false, "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。");
            return;
        }
        // The path is copied into a local before the await, so the edit uses the process that was
        // selected at click time even if the selection changes.
        var path = _selected.ExecutablePath;
        // When a save is already running, SaveBackgroundAsync returns false and leaves the note
        // unchanged, so the old note is shown with a failure result.
        ShowResult(
            await SaveBackgroundAsync(c => c with
            {
                ExcludedExecutablePaths = c.ExcludedExecutablePaths.Contains(path, StringComparer.OrdinalIgnoreCase)
                    ? c.ExcludedExecutablePaths.Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList()
                    : c.ExcludedExecutablePaths.Append(path).ToList()
            }),
            BackgroundConfigNoteText.Text);
    }

    /// <summary>
    /// Toggles the selected image name in the locally stored timer-ignore list, then syncs it to
    /// the backend. Success is reported only when the sync worked and a fresh backend sample
    /// confirms the list is supported, error-free and not waiting to restore.
    /// </summary>
    private async void TimerIgnoreList_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_timerIgnoreBusy)
        {
            return;
        }
        if (_selected is null || string.IsNullOrWhiteSpace(_selected.ExecutablePath))
        {
            ShowResult(false, "请先选择路径可确认的进程。");
            return;
        }
        // GetFileName returns an empty string for a path ending in a separator, and the next check
        // catches that.
        var name = System.IO.Path.GetFileName(_selected.ExecutablePath);
        if (name.Length == 0)
        {
            ShowResult(false, "无法确认该进程的映像名。");
            return;
        }
        // A null stored list is treated as empty. ToList gives a copy that can be changed before
        // it is written back.
        var list = (AppSettingsStore.Read().TimerIgnoreExtraProcesses ?? []).ToList();
        var inList = list.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (inList)
        {
            // Removes every case-insensitive match, so duplicates that differ only in case all go
            // at once.
            list.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            list.Add(name);
        }
        // The busy flag is set only after the early returns, so those exits cannot leave it stuck.
        _timerIgnoreBusy = true;
        try
        {
            // The local setting is written before the backend sync. If the sync fails, the setting
            // still stays changed, and only the message reports the sync failure.
            AppSettingsStore.Update(s => s.TimerIgnoreExtraProcesses = list);
            UpdateSelectedTimerIgnoreList();
            var filterPatch = await BackendProcmanService.Instance.SyncFrameBackgroundAsync();
            var backend = BackendProcmanService.Instance;
            var timerIgnore = backend.LatestStatus?.TimerIgnoreList;
            var effective = backend.HasCurrentStatus &&
                timerIgnore is not null &&
                BackendProcmanService.IsFresh(timerIgnore.UpdatedUtc) &&
                !timerIgnore.HasError &&
                !timerIgnore.RestorePending &&
                timerIgnore.Supported;
            ShowResult(
                filterPatch.Success && effective,
                (inList ? "移出配置已保存：" : "加入配置已保存：") + name + "\n" +
                TimerIgnoreBackendText() +
                (filterPatch.Success ? "" : "\n后端同步未完成：" + filterPatch.Message));
        }
        catch (Exception ex)
        {
            ShowResult(false, "忽略列表操作未完成：" + ex.Message);
        }
        finally
        {
            // Clears the busy flag before refreshing the button, so the button can be enabled
            // again.
            _timerIgnoreBusy = false;
            UpdateSelectedTimerIgnoreList();
        }
    }

    private async void AddExclusion_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => await AddExclusionAsync(BackgroundExcludePathBox.Text);

    /// <summary>
    /// Takes the path to remove from the clicked button's Tag. Any other sender is ignored.
    /// </summary>
    private async void RemoveExclusion_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Button { Tag: string path })
        {
            await SaveBackgroundAsync(c => c with
            {
                ExcludedExecutablePaths = c.ExcludedExecutablePaths
                    .Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList()
            });
        }
    }

    /// <summary>
    /// The last argument is true only when the host is the rule editor's CPU panel.
    /// </summary>
    private void BuildCpuSelectionPanel(StackPanel host, List<ToggleButton> processorToggles)
        => CpuSelectionPanel.Build(host, processorToggles, _topology, ReferenceEquals(host, RuleCpuGroupPanel));

    /// <summary>
    /// Single throws if the tweak has no status or more than one. Callers catch that and treat it
    /// as a failed check.
    /// </summary>
    private async Task<TweakStatus> ReadMemoryPrelaunchAsync()
        => (await ServiceLocator.SystemTweaks.GetStatusesAsync()).Single(static s => s.Tweak == SystemTweak.PrelaunchOptimization);

    /// <summary>
    /// Once a status that is not optimized has been seen, _memoryPrelaunchShown stays true and the
    /// panel stays visible even after later optimized results.
    /// </summary>
    private void DisplayMemoryPrelaunch(TweakStatus status)
    {
        _memoryPrelaunchStatus = status;
        _memoryPrelaunchShown |= !status.IsOptimized;
        MemoryPrelaunchPanel.Visibility = _memoryPrelaunchShown ? Visibility.Visible : Visibility.Collapsed;
        // Setting IsOn from code raises Toggled. This flag makes the handler ignore that event so
        // it does not start a disable or restore.
        _syncMemoryPrelaunch = true;
        try
        {
            MemoryPrelaunchToggle.OnContent = "已关闭";
            MemoryPrelaunchToggle.OffContent = "尚未全部关闭";
            MemoryPrelaunchToggle.IsOn = status.IsOptimized;
        }
        finally
        {
            _syncMemoryPrelaunch = false;
        }
        MemoryPrelaunchStatusText.Text = status.Detail;
    }

    /// <summary>
    /// Clears the known status, so the finally blocks of callers leave the toggle disabled until a
    /// later check succeeds.
    /// </summary>
    private void MemoryPrelaunchUnknown(string message)
    {
        _memoryPrelaunchStatus = null;
        _memoryPrelaunchShown = true;
        MemoryPrelaunchPanel.Visibility = Visibility.Visible;
        MemoryPrelaunchToggle.OnContent = MemoryPrelaunchToggle.OffContent = "状态待确认";
        MemoryPrelaunchStatusText.Text = message + "\n请重新检测；未将未知状态视为已关闭。";
    }

    private async System.Threading.Tasks.Task LoadMemoryPrelaunchAsync()
    {
        // Skips the check while another prelaunch operation runs or after the page has left its
        // window.
        if (_memoryPrelaunchBusy || _detachedFromWindow)
        {
            return;
        }
        _memoryPrelaunchBusy = true;
        MemoryPrelaunchToggle.IsEnabled = MemoryPrelaunchRefreshButton.IsEnabled = false;
        MemoryPrelaunchStatusText.Text = "正在检测预启动…";
        try
        {
            DisplayMemoryPrelaunch(await ReadMemoryPrelaunchAsync());
        }
        catch (Exception ex)
        {
            Log.Error("内存回收页预启动检测失败", ex);
            MemoryPrelaunchUnknown("预启动检测失败：" + ex.Message);
        }
        finally
        {
            _memoryPrelaunchBusy = false;
            MemoryPrelaunchRefreshButton.IsEnabled = true;
            // The toggle is enabled only when a status was read successfully. The refresh button
            // is always re-enabled so the user can retry.
            MemoryPrelaunchToggle.IsEnabled = _memoryPrelaunchStatus is not null;
        }
    }

    private async void MemoryPrelaunchRefresh_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await LoadMemoryPrelaunchAsync();
    }

    private async void MemoryPrelaunchToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Ignores toggles raised from code, toggles during another operation, toggles after the
        // page is detached and toggles while the state is unknown.
        if (_syncMemoryPrelaunch || _memoryPrelaunchBusy || _detachedFromWindow || _memoryPrelaunchStatus is null)
        {
            return;
        }
        // On means the user asked for prelaunch to be disabled. Off means restore it from the
        // backup.
        var disable = MemoryPrelaunchToggle.IsOn;
        _memoryPrelaunchBusy = true;
        MemoryPrelaunchToggle.IsEnabled = MemoryPrelaunchRefreshButton.IsEnabled = false;
        MemoryPrelaunchStatusText.Text = disable ? "正在备份并关闭预启动…" : "正在按备份还原预启动…";
        try
        {
            var result = disable
                ? await ServiceLocator.SystemTweaks.DisableAsync(SystemTweak.PrelaunchOptimization)
                : await ServiceLocator.SystemTweaks.RestoreAsync(SystemTweak.PrelaunchOptimization);
            // The optimization scan cache is invalidated after any attempt, because system state
            // may have changed.
            OptimizationScan.Invalidate();
            DisplayMemoryPrelaunch(await ReadMemoryPrelaunchAsync());
            // _memoryPrelaunchStatus was just set by DisplayMemoryPrelaunch. The result message is
            // put in front of the refreshed detail.
            MemoryPrelaunchStatusText.Text = result.Message + "\n" + _memoryPrelaunchStatus.Detail +
                (result.RequiresReboot ? "\n部分配置需重启后生效。" : "");
            // The failure dialog is shown only while the page is still attached and has a
            // XamlRoot.
            if (!result.Success && !_detachedFromWindow && XamlRoot is not null)
            {
                var failure = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "预启动设置未完成",
                    Content = MemoryPrelaunchStatusText.Text,
                    CloseButtonText = "知道了"
                };
                await failure.ShowWithBackendRecoveryAsync(false, null);
            }
        }
        catch (Exception ex)
        {
            // Also invalidated on exceptions, since a change may have been partly applied before
            // the throw.
            OptimizationScan.Invalidate();
            Log.Error("内存回收页预启动设置未完成", ex);
            MemoryPrelaunchUnknown("预启动设置未完成：" + ex.Message);
            if (!_detachedFromWindow && XamlRoot is not null)
            {
                // The dialog is wrapped in its own try so a display error is only logged and
                // cannot escape this async void handler.
                try
                {
                    var failure = new ContentDialog
                    {
                        XamlRoot = XamlRoot,
                        Title = "预启动设置未完成",
                        Content = MemoryPrelaunchStatusText.Text,
                        CloseButtonText = "知道了"
                    };
                    await failure.ShowWithBackendRecoveryAsync(false, null);
                }
                catch (Exception dialogEx)
                {
                    Log.Error("预启动设置错误提示未能显示", dialogEx);
                }
            }
        }
        finally
        {
            _memoryPrelaunchBusy = false;
            MemoryPrelaunchRefreshButton.IsEnabled = true;
            MemoryPrelaunchToggle.IsEnabled = _memoryPrelaunchStatus is not null;
        }
    }

    private void UseRuleCpus_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // CpuSelectionPanel.ToRuleValue yields an empty string when no processor toggle is
        // checked, and that case gets a hint.
        RuleValueBox.Text = CpuSelectionPanel.ToRuleValue(_ruleProcessorToggles);
        if (RuleValueBox.Text.Length == 0)
        {
            RuleNoteText.Text = "请至少选择一个逻辑 CPU。";
        }
    }

    private void SetRuleCpuSelection(string value)
    {
        CpuSelectionPanel.Select(_ruleProcessorToggles, value);
    }

    private bool IsProcessTab => ProcessTabs.SelectedItem is TabViewItem item && item == GeneralTab;
    private bool IsBackgroundTab => ProcessTabs.SelectedItem is TabViewItem item && item == BackgroundTab;

    /// <summary>
    /// Does nothing until the workspace is ready. Repeated events for the tab already handled are
    /// skipped, so each real switch starts only one fire-and-forget load.
    /// </summary>
    private void ProcessTabs_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (!_workspaceReady)
        {
            return;
        }
        if (_lastProcessTab == ProcessTabs.SelectedItem)
        {
            return;
        }
        _lastProcessTab = ProcessTabs.SelectedItem;

        if (IsBackgroundTab)
        {
            _ = LoadMemoryPrelaunchAsync();
        }
        else if (ProcessTabs.SelectedItem is TabViewItem tab && tab == RulesTab)
        {
            _ = LoadRulesAsync();
        }
        else if (IsProcessTab)
        {
            _ = RefreshListAsync(true);
        }
    }

    /// <summary>
    /// A path is fixed-protected when IsProtectedPath says so, when its file name matches one of
    /// the listed names or prefixes, or when it lies under the application's base directory. Any
    /// exception, such as a malformed path in GetFullPath, counts as protected.
    /// </summary>
    private static bool IsFixedBackgroundProtection(string path)
    {
        if (IsProtectedPath(path))
        {
            return true;
        }
        try
        {
            var name = Path.GetFileNameWithoutExtension(path);
            return name.Equals("DeltaForceClient-Win64-Shipping", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("DeltaOptimizer", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("三角帧不掉洲", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFullPath(path).StartsWith(
                    Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Checks in a fixed order: no selection, configuration not loaded yet, IsAceProtected, then
    /// fixed and custom exclusion. The first case that applies sets the text and the button state.
    /// </summary>
    private void UpdateSelectedExclusion()
    {
        if (SelectedExclusionStatusText is null || ExcludeSelectedButton is null)
        {
            return;
        }
        if (_selected is null)
        {
            ExcludeSelectedButton.IsEnabled = false;
            SelectedExclusionStatusText.Text = "请选择应用。";
            return;
        }
        if (!_backgroundConfigLoaded)
        {
            ExcludeSelectedButton.IsEnabled = false;
            SelectedExclusionStatusText.Text = "正在读取排除状态…";
            return;
        }
        var custom = _backgroundExcludedPaths.Contains(_selected.ExecutablePath);
        if (ProcmanProcessProtection.IsAceProtected(_selected.ExecutablePath))
        {
            SelectedExclusionStatusText.Text = "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。";
            ExcludeSelectedButton.Content = "ACE 进程已保护";
            ExcludeSelectedButton.IsEnabled = false;
            return;
        }
        var fixedProtection = IsFixedBackgroundProtection(_selected.ExecutablePath);
        SelectedExclusionStatusText.Text = fixedProtection
            ? "此应用固定受保护，不参与普通模式的内存回收。" + (custom ? "另有自定义排除项，可移除；固定保护仍会保留。" : "")
            : custom
                ? "已排除：此应用不参与普通模式的内存回收，重启后保留。"
                : "未加入自定义排除名单。前台、系统及已有属性设置或规则的自动保护仍然生效。";
        // Custom exclusion is checked first, so a fixed-protected app that also has a custom entry
        // offers removal of that entry.
        ExcludeSelectedButton.Content = custom
            ? "取消此应用的排除"
            : fixedProtection
                ? "此应用固定受保护"
                : "排除内存回收";
        // Disabled while a save runs. A fixed-protected app can be clicked only to remove its
        // custom entry.
        ExcludeSelectedButton.IsEnabled = !_backgroundBusy && (custom || !fixedProtection) && !string.IsNullOrWhiteSpace(_selected.ExecutablePath);
    }

    /// <summary>
    /// Asks the backend for a fresh status. The reply is not used here;
    /// UpdateSelectedTimerIgnoreList reads the service's latest status afterwards. It runs only on
    /// the process tab, and only when no refresh is already running.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTimerIgnoreStatusAsync()
    {
        if (_timerIgnoreRefreshing || _detachedFromWindow || !IsProcessTab)
        {
            return;
        }
        _timerIgnoreRefreshing = true;
        try
        {
            await BackendProcmanService.Instance.InvokeAsync("procman.status", new{},default);
        }
        catch (Exception ex)
        {
            Log.Warn("定时器忽略列表状态读取未完成：" + ex.Message);
        }
        finally
        {
            _timerIgnoreRefreshing = false;
            if (!_detachedFromWindow)
            {
                UpdateSelectedTimerIgnoreList();
            }
        }
    }

    /// <summary>
    /// Each check returns on its own, in this order: current status, sample freshness, pending
    /// restore, error, support. Only when all pass does it report counts. For example, 3 confirmed
    /// out of 5 instances shows as 3/5.
    /// </summary>
    private string TimerIgnoreBackendText()
    {
        var backend = BackendProcmanService.Instance;
        if (!backend.HasCurrentStatus)
        {
            return "后端状态未确认：" + (backend.StatusError.Length > 0
                ? backend.StatusError
                : "采样已过期，请刷新");
        }

        var ignore = backend.LatestStatus!.TimerIgnoreList;
        if (!BackendProcmanService.IsFresh(ignore.UpdatedUtc))
        {
            return "忽略列表采样已过期，实际效果未确认。";
        }
        if (ignore.RestorePending)
        {
            return "列表有恢复待处理记录：" + ignore.Message;
        }
        if (ignore.HasError)
        {
            return "列表施加被拒绝或未完成：" + ignore.Message;
        }
        if (!ignore.Supported)
        {
            return "当前系统不支持定时器忽略列表。";
        }
        return $"列表整体：已确认 {ignore.AppliedCount}/{ignore.InstanceCount} 个实例；{ignore.Message}（整体计数不代表当前选中进程已生效）";
    }

    private void UpdateSelectedTimerIgnoreList()
    {
        if (TimerIgnoreListStatusText is null || TimerIgnoreListButton is null)
        {
            return;
        }

        // The first call subscribes to the shared timer once, with the flag preventing duplicate
        // handlers, and starts an initial backend refresh.
        if (!_timerIgnoreRefreshAttached)
        {
            _timerIgnoreRefreshAttached = true;
            // On each tick the text is redrawn on the process tab. The backend is queried again
            // only when auto refresh is checked.
            _timer.Tick += async (_, _) =>
            {
                if (_detachedFromWindow || !IsProcessTab)
                {
                    return;
                }
                UpdateSelectedTimerIgnoreList();
                if (AutoRefreshToggle.IsChecked == true)
                {
                    await RefreshTimerIgnoreStatusAsync();
                }
            };
            _ = RefreshTimerIgnoreStatusAsync();
        }

        if (_selected is null || string.IsNullOrWhiteSpace(_selected.ExecutablePath))
        {
            TimerIgnoreListButton.IsEnabled = false;
            TimerIgnoreListStatusText.Text = "请选择路径可确认的进程。";
            return;
        }

        var name = System.IO.Path.GetFileName(_selected.ExecutablePath);
        var list = AppSettingsStore.Read().TimerIgnoreExtraProcesses ?? [];
        // An empty image name never counts as listed, and it also keeps the button disabled below.
        var inList = name.Length > 0 && list.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        TimerIgnoreListStatusText.Text = (inList
                                             ? "配置已加入：" + name + "；是否生效由后端核验身份、权限与时钟门禁。"
                                             : "配置未加入：" + name + "；移除配置后的原值恢复仍须后端确认。")
                                         + "\n"
                                         + TimerIgnoreBackendText();
        TimerIgnoreListButton.Content = inList ? "从定时器忽略列表移除" : "加入定时器忽略列表";
        // Disabled during a status refresh or a toggle, so the list cannot change while its
        // backend state is being read or synced.
        TimerIgnoreListButton.IsEnabled = !_timerIgnoreRefreshing && !_timerIgnoreBusy && name.Length > 0;
    }

    /// <summary>
    /// Prefills the rule editor with the selected path and shows it. Switching to the rules tab
    /// makes ProcessTabs_SelectionChanged load the rules.
    /// </summary>
    private void OpenSelectedRules_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }
        SetRuleTarget(_selected.ExecutablePath);
        StandaloneRulePathBox.Text = _selected.ExecutablePath;
        SavedRuleEditor.Visibility = Visibility.Visible;
        ProcessTabs.SelectedItem = RulesTab;
    }
}
