/*
 * Shows a paged, searchable process list that a timer keeps refreshing from the backend, and keeps
 * the selected process's details and always-rule editors in line with it. RefreshListAsync is the
 * central path: search, paging, the timer, the refresh button and the end of a memory trim all
 * call it. Only one refresh runs at a time; others are queued. A generation counter makes stale
 * results be dropped. A selection survives a refresh only while the same process instance (PID,
 * start time and path) is still present. Memory trimming runs as preview, confirmation dialog,
 * then a trim call tied to the preview id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace RaldeTix.Views;

public sealed partial class ProcessPage : Page
{
    /// <summary>
    /// Ticks every PollInterval, but the timer runs only while the page is loaded and the window is
    /// presented; SetWindowPresented and StopPolling start and stop it.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = PollInterval };
    string _search = "";
    string _lastAffinityValue = "";
    string _loadedDetailIdentity = "";
    /// <summary>
    /// Cached so the path text can be filled in later, when the lazily realized path expander is
    /// opened.
    /// </summary>
    string _detailPath = "";
    readonly ObservableCollection<ProcessRowVm> _rows = new();
    readonly ObservableCollection<CapabilityVm> _capabilities = new();
    readonly ObservableCollection<HeldChangeVm> _held = new();
    readonly List<ToggleButton> _processorToggles = new();
    readonly List<ToggleButton> _ruleProcessorToggles = new();
    string _ruleTargetPath = "";
    List<ProcmanRuleEntry> _savedRules = new();
    /// <summary>
    /// Matched case-insensitively, so a path that differs only in letter case still marks its row
    /// as background-excluded.
    /// </summary>
    readonly HashSet<string> _backgroundExcludedPaths = new(StringComparer.OrdinalIgnoreCase);

    public ProcessPage()
    {
        InitializeComponent();
        // Expander content is filled only on expansion, because DetailPathText and CapabilityList
        // may not exist until then.
        DetailPathExpander.RegisterPropertyChangedCallback(Expander.IsExpandedProperty, (s, _) =>
        {
            if (((Expander)s).IsExpanded) ShowDetailPath();
        });
        CapabilityExpander.RegisterPropertyChangedCallback(Expander.IsExpandedProperty, (s, _) =>
        {
            if (((Expander)s).IsExpanded) ShowCapabilities();
        });
        RebuildRuleValues();
        ProcessList.ItemsSource = _rows;
        HeldList.ItemsSource = _held;
        // A tick refreshes only when the window is presented (or not yet known), auto-refresh is
        // on and the process tab is shown. It keeps the current selection.
        _timer.Tick += (_, _) =>
        {
            if (_timer.IsEnabled && App.MainWindow?.IsUiPresented != false
                                 && AutoRefreshToggle.IsChecked == true && IsProcessTab)
                _ = RefreshListAsync(true);
        };
        // Clears the detached flag set on Unload, so a page that is attached again can refresh.
        // Polling starts only for a presented window, but topology, rules and background data load
        // either way.
        Loaded += (_, _) =>
        {
            _detachedFromWindow = false;
            if (App.MainWindow?.IsUiPresented != false)
            {
                _timer.Start();
                _ = RefreshListAsync(false);
            }
            _ = LoadTopologyAsync();
            _ = LoadRulesAsync();
            _ = LoadBackgroundAsync();
            if (IsBackgroundTab) _ = LoadMemoryPrelaunchAsync();
        };
        Unloaded += (_, _) => StopPolling();
        _lastProcessTab = ProcessTabs.SelectedItem;
        _workspaceReady = true;
    }

    /// <summary>
    /// Ignored before loading or after unloading. Hiding stops the timer. Showing restarts it only
    /// if it was stopped, and refreshes once at once if auto-refresh is on.
    /// </summary>
    internal void SetWindowPresented(bool presented)
    {
        if (!IsLoaded || _detachedFromWindow) return;
        if (!presented)
        {
            _timer.Stop();
            return;
        }
        if (_timer.IsEnabled) return;
        _timer.Start();
        if (AutoRefreshToggle.IsChecked == true) _ = RefreshListAsync(true);
    }

    void StopPolling()
    {
        _timer.Stop();
        _detachedFromWindow = true;
        // Bumping the generation makes any refresh still awaiting the backend discard its result.
        _listGeneration++;
    }

    /// <summary>
    /// A new search term restarts from the first page, drops the selection and reloads without
    /// preserving it. The generation bump discards any older result.
    /// </summary>
    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _search = SearchBox.Text.Trim();
        _offset = 0;
        _listGeneration++;
        _selected = null;
        ShowEmptyDetail();
        _ = RefreshListAsync(false);
    }

    void RefreshButton_Click(object sender, RoutedEventArgs e) => _ = RefreshListAsync(true);

    /// <summary>
    /// Calls that arrive while a refresh is running only set _listQueued. The finally block then
    /// reruns once, using the running call's preserveSelection value.
    /// </summary>
    async Task RefreshListAsync(bool preserveSelection)
    {
        if (_detachedFromWindow || !IsProcessTab) return;
        if (_listBusy) { _listQueued = true; return; }
        _listBusy = true;
        // Captured before the await. If paging, search or unloading bumps the generation
        // meanwhile, the result is treated as stale.
        var generation = _listGeneration;
        try
        {
            RaldeTix.Services.ProcmanListResult result;
            try
            {
                result = await RaldeTix.Services.Backends.BackendProcmanService.Instance.ListAsync(
                    _offset, PageSize, _search.Length == 0 ? null : _search);
            }
            catch (Exception ex)
            {
                // 刷新失败不再撤销已有查看结果，避免页面在下一次回调前出现两套状态。
                ListNoteText.Text = "本次读取失败：" + ex.Message;
                // Only the note text changes on failure; rows, selection and paging stay as they
                // were.
                return;
            }
            if (_detachedFromWindow || generation != _listGeneration)
            {
                // A stale result is not applied; a fresh refresh is queued instead. The finally
                // block skips it if the page has been detached.
                _listQueued = true;
                return;
            }
            var rows = result.Processes.Select(p => new ProcessRowVm
            {
                Name = p.Name,
                Pid = p.Pid,
                StartTimeUtcTicks = p.StartTimeUtcTicks,
                ExecutablePath = p.ExecutablePath,
                WorkingSetMb = p.WorkingSetMb,
                CpuPercent = p.CpuPercent,
                OwnedPropertyCount = p.OwnedPropertyCount,
                Protected = IsProtectedPath(p.ExecutablePath),
                FixedBackgroundProtection = IsFixedBackgroundProtection(p.ExecutablePath),
                BackgroundExcluded = _backgroundExcludedPaths.Contains(p.ExecutablePath)
            }).ToList();
            // Held true while rows and SelectedItem are changed here, and reset in the finally
            // block even if something throws.
            _suppressSelection = true;
            try
            {
                ProcessRowVm? selected = null;
                if (preserveSelection)
                {
                    // Rows are matched by IdentityKey, and matched rows are updated in place
                    // through UpdateFrom, so the collection is not rebuilt on every poll.
                    StableList.Apply(_rows, rows, r => r.IdentityKey, (row, snapshot) => row.UpdateFrom(snapshot));
                    // 身份必须包含 StartTime；相同 PID 换应用时不保留旧详情。
                    var previous = _selected;
                    // Example: PID 1234 was selected with start time T. If PID 1234 now reports
                    // start time T2, nothing matches, so the selection is cleared rather than
                    // moved to the new process.
                    selected = previous is null ? null : _rows.FirstOrDefault(r =>
                        r.Pid == previous.Pid && r.StartTimeUtcTicks == previous.StartTimeUtcTicks &&
                        string.Equals(r.ExecutablePath, previous.ExecutablePath, StringComparison.OrdinalIgnoreCase));
                    if (selected is null && previous is not null)
                    {
                        _selected = null;
                        ShowIdentityWarning("选中的进程已退出或 PID 已被新进程复用，已取消选中（不会误选新进程）。");
                        ShowEmptyDetail();
                    }
                }
                else
                {
                    // Without preservation every row is replaced, and selected stays null, so the
                    // selection is always cleared.
                    _rows.Clear();
                    foreach (var row in rows) _rows.Add(row);
                }
                _selected = selected;
                if (!ReferenceEquals(ProcessList.SelectedItem, _selected)) ProcessList.SelectedItem = _selected;
                if (_selected is null) ShowEmptyDetail();
            }
            finally { _suppressSelection = false; }
            ListNoteText.Text = result.Note;
            // Page number is offset divided by page size plus one: offset 100 with PageSize 50
            // shows page 3.
            ListSummaryText.Text = $"共 {result.TotalCount} 个进程 · 第 {_offset / PageSize + 1} 页";
            PreviousPageButton.IsEnabled = _offset > 0;
            // Enabled only if rows exist past this page: offset 50, PageSize 50 and total 100
            // gives 100 < 100, so it is disabled.
            NextPageButton.IsEnabled = _offset + PageSize < result.TotalCount;
            // Detail reloads only for a selection that survived the refresh.
            if (_selected is { } selectedRow)
                _ = LoadDetailAsync(selectedRow, false);
        }
        finally
        {
            _listBusy = false;
            if (_listQueued && !_detachedFromWindow)
            {
                _listQueued = false;
                _ = RefreshListAsync(preserveSelection);
            }
        }
    }

    void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at zero; NextPage has no upper clamp and relies on the button's IsEnabled from
        // the last refresh.
        _offset = Math.Max(0, _offset - PageSize);
        _listGeneration++;
        _ = RefreshListAsync(false);
    }

    void NextPage_Click(object sender, RoutedEventArgs e)
    {
        _offset += PageSize;
        _listGeneration++;
        _ = RefreshListAsync(false);
    }

    async void ApplyScopePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can fire while the page is still being built, before these controls exist.
        if (ApplyScopeNote is null || ResetSelectedButton is null) return;
        ApplyScopeNote.Text = IsAlways
            ? "总是：按完整应用路径保存规则，作用于当前及以后启动的实例。点击某项应用按钮只保存该项；没有规则的选项先显示当前实际值。"
            : "当前：只调整选中的本次进程，不新增或修改总是规则。已有规则的属性需要确认接管。";
        AlwaysTakeoverCheck.Visibility = IsAlways ? Visibility.Visible : Visibility.Collapsed;
        ResetSelectedButton.Content = IsAlways ? "移除此应用的总是规则" : "还原当前进程修改";
        if (_selected is null) return;
        // Reloading detail fits the editors to the new scope. This is async void, so a failure is
        // caught here and shown instead of escaping.
        try { await LoadDetailAsync(_selected, true); }
        catch (Exception ex) { ShowResult(false, "属性读取未完成：" + ex.Message); }
    }

    void ShowAlwaysSettings()
    {
        if (_selected is null) return;
        // Rules are matched to the selected app by full path, ignoring letter case.
        var mine = _savedRules.Where(r =>
            r.ExecutablePath.Equals(_selected.ExecutablePath, StringComparison.OrdinalIgnoreCase)).ToList();
        SelectedAlwaysSummary.Text = mine.Count == 0
            ? "此应用尚无总是规则。"
            : "已保存：" + string.Join("；", mine.Select(r => CapabilityTitle(r.Capability) + " · " +
                (r.Enabled ? "总是" : "已停用")));
        // In current scope only the summary is shown; the editors are left as they are.
        if (!IsAlways) return;
        // 在保存/覆盖前先把已有值载入，避免只改一个选项时误用控件的默认值覆盖其它项。
        foreach (var entry in mine.Where(r => r.Enabled))
        {
            switch (entry.Capability)
            {
                // An unknown saved value gives index -1, which clears the combo box.
                case "priority": PriorityCombo.SelectedIndex = entry.Value switch
                    { "Idle" => 0, "BelowNormal" => 1, "Normal" => 2, "AboveNormal" => 3, "High" => 4, _ => -1 }; break;
                case "ecoQos": EcoQosToggle.IsOn = entry.Value == "true"; break;
                case "priorityBoost": PriorityBoostToggle.IsOn = entry.Value == "True"; break;
                case "ioPriority": IoPriorityCombo.SelectedIndex = entry.Value switch
                    { "VeryLow" => 0, "Low" => 1, "Normal" => 2, "High" => 3, _ => -1 }; break;
                case "memoryPriority":
                    // Saved memory priority 1 to 5 maps to index 0 to 4, so "3" selects index 2. A
                    // value out of range or not a number clears the selection.
                    MemoryPriorityCombo.SelectedIndex = int.TryParse(entry.Value, out var mp) && mp is >= 1 and <= 5
                        ? mp - 1 : -1; break;
                case "gpuPriority":
                    // GPU priority 0 to 4 is used as the index directly.
                    GpuPriorityCombo.SelectedIndex = int.TryParse(entry.Value, out var gp) && gp is >= 0 and <= 4
                        ? gp : -1; break;
            }
        }
        // An enabled affinity rule wins over a cpuSet rule. An empty value leaves the processor
        // toggles untouched.
        var affinity = mine.FirstOrDefault(r => r.Enabled && r.Capability == "affinity")
                       ?? mine.FirstOrDefault(r => r.Enabled && r.Capability == "cpuSet");
        if (affinity is not null && affinity.Value.Length > 0) SetAffinityToggles(affinity.Value);
    }

    void ProcessWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At 860 pixels wide or more, list and detail sit side by side at 0.8 : 1.2. Narrower,
        // they stack, with the list 320 pixels tall and the detail below.
        bool wide = e.NewSize.Width >= 860;
        // Layout is rebuilt only when crossing the threshold, not on every resize.
        if (_wideWorkspace == wide) return;
        _wideWorkspace = wide;
        ListColumn.Width = new GridLength(wide ? 0.8 : 1, GridUnitType.Star);
        DetailColumn.Width = wide ? new GridLength(1.2, GridUnitType.Star) : new GridLength(0);
        ListRow.Height = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(320);
        DetailRow.Height = wide ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(DetailCard, wide ? 1 : 0);
        Grid.SetRow(DetailCard, wide ? 0 : 1);
    }

    void ShowDetailPath()
    {
        // The named field stays null until the element is realized; FindName realizes it and
        // returns it.
        if (DetailPathText is not null) DetailPathText.Text = _detailPath;
        else if (FindName("DetailPathText") is TextBlock detailPathText) detailPathText.Text = _detailPath;
    }

    void ShowCapabilities()
    {
        if (CapabilityList is null)
        {
            if (FindName("CapabilityList") is not ItemsControl lazyCapabilityList) return;
            // ItemsSource is set only once, on whichever reference to the list is available.
            if (lazyCapabilityList.ItemsSource is null) lazyCapabilityList.ItemsSource = _capabilities;
            return;
        }
        if (CapabilityList.ItemsSource is null) CapabilityList.ItemsSource = _capabilities;
    }

    async void PreviewMemory_Click(object sender, RoutedEventArgs e)
    {
        // Skips when a trim or a property change is already running, so two backend operations do
        // not overlap.
        if (_memoryBusy || _propertyBusy) return;
        _memoryBusy = true;
        MemoryPreviewButton.IsEnabled = false;
        MemoryTrimStatusText.Visibility = Visibility.Visible;
        MemoryTrimStatusText.Text = "正在核对内存回收模式与目标…";
        try
        {
            var backend = BackendProcmanService.Instance;
            var preview = BackendResults.RequireData<ProcmanMemoryPreview>(
                await backend.InvokeAsync("procman.memory.preview", new ProcmanMemoryPreviewArgs()),
                "后台内存预览");
            MemoryTrimStatusText.Text = preview.Message;
            // An empty preview id means the backend offered nothing to trim; its message is
            // already shown.
            if (preview.Id.Length == 0) return;
            // Aggressive mode trims globally, so it goes on even with no candidates.
            bool global = preview.Mode == "aggressive";
            if (preview.Candidates.Count == 0 && !global)
            {
                MemoryTrimStatusText.Text += "\n当前没有符合条件的进程。";
                return;
            }
            if (_detachedFromWindow || XamlRoot is null) return;

            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock
            {
                Text = preview.Message + "\n\n回收后应用可能重新调入页面而短暂卡顿。此操作无法手动撤销，Windows 会按需重建工作集。",
                TextWrapping = TextWrapping.Wrap
            });
            var choices = new List<(CheckBox Box, ProcmanMemoryCandidate Candidate)>();
            foreach (var candidate in preview.Candidates)
            {
                // Boxes can be unchecked only in normal mode; in other modes each candidate is
                // shown checked and fixed.
                var box = new CheckBox { IsChecked = true, IsEnabled = preview.Mode == "normal" };
                // Bytes divided by 1048576 gives MiB: 157286400 bytes shows as 150 MiB.
                box.Content = new TextBlock
                {
                    Text = $"{candidate.Name} · PID {candidate.Identity.Pid}\n工作集 {candidate.WorkingSetBytes / 1048576.0:0.#} MiB",
                    TextWrapping = TextWrapping.Wrap
                };
                ToolTipService.SetToolTip(box, candidate.Identity.ExecutablePath);
                choices.Add((box, candidate));
                content.Children.Add(box);
            }
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = global ? "执行全局内存回收？" : (preview.Mode == "delta-stable" ? "回收稳洲模式的候选进程？" : "回收所选后台应用的工作集？"),
                Content = new ScrollViewer { Content = content, MaxHeight = 420 },
                PrimaryButtonText = global ? "执行全局回收" : "回收已勾选进程",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            // Close is the default button, and any result other than Primary cancels without
            // calling the backend.
            if (await dialog.ShowWithBackendRecoveryAsync(false, null) != ContentDialogResult.Primary) return;
            var processes = choices.Where(c => c.Box.IsChecked == true).Select(c => c.Candidate.Identity).ToList();
            // In a non-global mode with every box cleared, trimming is skipped rather than sent
            // with an empty list.
            if (processes.Count == 0 && !global) { MemoryTrimStatusText.Text = "未选择进程，未执行回收。"; return; }
            // The trim carries the preview id, so it refers to the candidates that were confirmed.
            var args = new ProcmanMemoryTrimArgs { PreviewId = preview.Id, Processes = processes };
            var report = BackendResults.RequireData<ProcmanMemoryTrimReport>(
                await backend.InvokeAsync("procman.memory.trim", args), "后台内存回收");
            MemoryTrimStatusText.Text = report.Message + MemoryTelemetryText(report) + "\n\n" + string.Join(
                "\n", report.Items.Select(item => $"{item.Name} · PID {item.Pid}：{item.Message}" +
                (item.BeforeBytes is not null && item.AfterBytes is not null
                    ? $" 工作集 {item.BeforeBytes.Value / 1048576.0:0.#} → {item.AfterBytes.Value / 1048576.0:0.#} MiB。"
                    : "")));
            // 回收完成后再刷新，使工作集与当前系统一致。
            _ = RefreshListAsync(true);
        }
        catch (Exception ex)
        {
            // 只在页面可用时再以对话提示。
            MemoryTrimStatusText.Text = "回收未完成：" + ex.Message;
            // A dialog is shown only while the page is attached and has a XamlRoot. A failure to
            // show it is logged so it cannot escape this async void handler.
            if (!_detachedFromWindow && XamlRoot is not null)
            {
                try
                {
                    ContentDialog dialog = new()
                    {
                        XamlRoot = XamlRoot,
                        Title = "后台内存回收未完成",
                        Content = ex.Message,
                        CloseButtonText = "知道了"
                    };
                    await dialog.ShowWithBackendRecoveryAsync(false, null);
                }
                catch (Exception dialogEx) { Log.Error("后台内存回收提示未能显示", dialogEx); }
            }
        }
        finally
        {
            // Runs on every exit path, including early returns, so the button is always enabled
            // again.
            _memoryBusy = false;
            MemoryPreviewButton.IsEnabled = true;
        }
    }

    void OpenFrameBackground_Click(object sender, RoutedEventArgs e)
        => App.MainWindow?.NavigateByTag("frame");

    /// <summary>
    /// Index 1 is the always scope; any other index means the current process only.
    /// </summary>
    bool IsAlways => ApplyScopePicker.SelectedIndex == 1;

    void SetStandaloneRuleTarget_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces and quotes are removed, so "C:\Apps\x.exe" typed with quotes becomes
        // C:\Apps\x.exe.
        var path = StandaloneRulePathBox.Text.Trim().Trim('"');
        try
        {
            // Relative paths such as app.exe, or non-.exe files, are rejected, and the message is
            // shown in the rule note.
            if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("请输入完整 EXE 路径。");
            // GetFullPath normalizes segments such as ".." before the path becomes the rule
            // target.
            SetRuleTarget(Path.GetFullPath(path));
            SavedRuleEditor.Visibility = Visibility.Visible;
            RuleNoteText.Text = "已选择应用，保存后作为独立的总是规则应用。";
        }
        catch (Exception ex) { RuleNoteText.Text = ex.Message; }
    }
}
