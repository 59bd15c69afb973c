using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using RaldeTix.Backends;
using RaldeTix.Services.Backends;
using RaldeTix.Services;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

/// <summary>
/// 进程属性页：当前属性与控制方、应用/回退、自动回收基线、规则管理、关键进程保护。
/// </summary>
public sealed partial class ProcessPage : Page
{
    // ACE 保护名单与路径判定已统一为共享服务
    // RaldeTix.Services.ProcmanProcessProtection（GUI 展示 + 规则/回收双后端口判定共用）。
    // 本窗口再叠加一层系统关键进程规则，避免误把系统进程提权/写规则。
    private static bool IsProtectedPath(string path)
    {
        try
        {
            // An empty path cannot be checked, so it is treated as protected.
            if (path.Length == 0) return true;
            if (ProcmanProcessProtection.IsAceProtected(path)) return true;
            string name = Path.GetFileNameWithoutExtension(path);
            if (name.StartsWith("RaldeTix", StringComparison.OrdinalIgnoreCase)) return true;
            // Matches by file name alone, so an executable with one of these names is blocked
            // wherever it lives.
            if (new[] { "system", "lsass", "services", "winlogon", "smss", "csrss", "svchost",
                    "dwm", "explorer", "wininit", "Memory Compression" }
                .Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
            // Trims any trailing separator before adding exactly one, so the prefix test matches
            // only paths inside the Windows folder, not a sibling folder starting with the same
            // name.
            string windows = Path.TrimEndingDirectorySeparator(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;
            return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>加载处理器组拓扑与已保存规则；结果只展示，亲和性交互完全依赖拓扑（
    /// 多组系统不再只显示第 0 组）。</summary>
    private async Task LoadTopologyAsync()
    {
        _topology = await BackendProcmanService.Instance.GetTopologyAsync();
        TopologyNoteText.Text = _topology is { Groups.Count: > 0 }
            ? _topology.DetectionNote
            : "处理器组拓扑读取失败：亲和性只能整组设置，不做猜测。";
        ApplyCpuSetSupportUi();
        RebuildAffinityPanel();
        BuildCpuSelectionPanel(RuleCpuGroupPanel, _ruleProcessorToggles);
        SetRuleCpuSelection(RuleValueBox.Text);
        // Restores the affinity selection captured before the topology arrived; only the first
        // group is applied.
        if (_lastAffinityValue.Length > 0) SetAffinityToggles(_lastAffinityValue, primaryOnly: true);
        if (IsAlways) ShowAlwaysSettings();
    }

    private void RebuildAffinityPanel() => BuildCpuSelectionPanel(AffinityGroupPanel, _processorToggles);

    /// <summary>CPU 集合（SetProcessDefaultCpuSets / SetThreadSelectedCpuSets）需要 Windows 11
    /// （22000+）系列。不支持时禁用按钮并说明原因。</summary>
    private void ApplyCpuSetSupportUi()
    {
        bool supported = _topology?.CpuSetMasksSupported == true;
        ApplyCpuSetButton.IsEnabled = supported;
        ClearCpuSetButton.IsEnabled = supported;
        ApplyCpuSetButton.Content = supported ? "应用 CPU 集合" : "应用 CPU 集合（本系统不支持）";
        ClearCpuSetButton.Content = supported ? "清除 CPU 集合" : "清除 CPU 集合（本系统不支持）";
        // Appends the unsupported note once; the Contains check stops it from being added again on
        // each reload.
        if (!supported && _topology is { Groups.Count: > 0 } &&
            !_topology.DetectionNote.Contains("CPU 集合组掩码", StringComparison.Ordinal))
            TopologyNoteText.Text = _topology.DetectionNote + "\n本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）；请使用 CPU 亲和性。";
        // Index 4 of the rule capability combo is the CPU-set entry; it is disabled together with
        // the CPU-set buttons.
        if (RuleCapabilityCombo.Items.Count > 4 && RuleCapabilityCombo.Items[4] is ComboBoxItem ruleItem)
            ruleItem.IsEnabled = supported;
    }

    private bool RequireCpuSetSupport()
    {
        if (_topology?.CpuSetMasksSupported == true) return true;
        ShowResult(false, "当前系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）；请改用 CPU 亲和性。");
        return false;
    }

    private void ProcessList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection) return;
        _selected = ProcessList.SelectedItem as ProcessRowVm;
        UpdateSelectedExclusion();
        UpdateSelectedTimerIgnoreList();
        if (_selected is null)
        {
            ShowEmptyDetail();
            return;
        }
        // Clears the remembered affinity so a value from the previous process is not reapplied to
        // this one.
        _lastAffinityValue = "";
        AlwaysTakeoverCheck.IsChecked = false;
        SavedRuleEditor.Visibility = Visibility.Collapsed;
        SetRuleTarget(_selected.ExecutablePath);
        ShowAlwaysSettings();
        // Fire-and-forget: the load is not awaited, so exceptions inside it are not surfaced here.
        _ = LoadDetailAsync(_selected, syncControls: true);
    }

    private bool IsStaleDetail(ProcessRowVm row) =>
        _selected is null || _selected.Pid != row.Pid || _selected.StartTimeUtcTicks != row.StartTimeUtcTicks;

    private void ShowEmptyDetail()
    {
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailEmptyPanel.Visibility = Visibility.Visible;
    }

    /// <summary>用属性/控制方读视图回填明细与只读/开关状态。syncControls=false（轮询刷新当前
    /// 进程）时只覆盖显示区，绝不重置用户正在编辑的下拉框/滑块。</summary>
    private async Task LoadDetailAsync(ProcessRowVm row, bool syncControls = false)
    {
        DetailPanel.Visibility = Visibility.Visible;
        DetailEmptyPanel.Visibility = Visibility.Collapsed;
        DetailIdentityWarning.IsOpen = false;
        ResetRollbackChip();
        LastRefreshText.Text = $"详情刷新于 {DateTime.Now:HH:mm:ss}。若进程刚退出，会显示权限不足，但不会误报上一只进程。";

        // Protected processes never reach the backend: the page stays read-only and shows why
        // writes are disabled.
        if (IsProtectedPath(row.ExecutablePath))
        {
            ApplyReadOnly(width: null);
            string writeDisabledReason = ProcmanProcessProtection.IsAceProtected(row.ExecutablePath)
                ? ProcmanProcessProtection.ProtectedOperationMessage
                : "系统或 RaldeTix 关键进程。";
            PriorityReadText.Text = "系统或 RaldeTix 关键进程，已禁止修改。";
            AffinityReadText.Text = writeDisabledReason;
            DetailIoReadText.Text = writeDisabledReason;
            DetailMemoryReadText.Text = writeDisabledReason;
            DetailGpuPriorityReadText.Text = writeDisabledReason;
            DetailGpuReadText.Text = writeDisabledReason;
            DetailCpuSetReadText.Text = writeDisabledReason;
            await LoadBaselineFileAsync(row);
            OwnerPathText.Text = row.ExecutablePath;
            return;
        }

        ProcmanPropertyView? view;
        try
        {
            view = await BackendProcmanService.Instance.PropertiesAsync(row.Identity);
        }
        catch (Exception ex)
        {
            if (IsStaleDetail(row)) return;
            ApplyReadOnly();
            PriorityReadText.Text = AffinityReadText.Text = DetailIoReadText.Text =
                DetailMemoryReadText.Text = DetailGpuPriorityReadText.Text =
                DetailGpuReadText.Text = DetailCpuSetReadText.Text = "读取失败：" + ex.Message;
            return;
        }
        if (IsStaleDetail(row)) return;
        // A null view means no backend response; only the priority line reports it.
        if (view == null) { ApplyReadOnly(); PriorityReadText.Text = "后端没有响应。"; return; }
        // Identity mismatch means the PID no longer matches the selected instance, so the detail
        // is hidden instead of showing another process's values.
        if (!view.IdentityOk)
        {
            ShowIdentityWarning(view.IdentityError);
            return;
        }
        // The baseline file is loaded only when properties could be read without a permission
        // denial.
        if (!view.Access.PermissionDenied)
        {
            await LoadBaselineFileAsync(row);
            if (IsStaleDetail(row)) return;
        }

        // 核心控制项固定占位：主应用没有可用 UI 后端时也显示未启用，不直接写注册表。
        ApplyReadOnly();
        MemoryPriorityCombo.Visibility = Visibility.Collapsed;
        DetailMemoryReadText.Visibility = Visibility.Visible;
        SetRuleActionsAvailability(true);

        // 用户未在 200ms 选择节流窗口内手动操作的控件才允许回填事件派发的 view；否则该次
        // UI Harness 派发会覆盖当前 UI 状态（而不是阻止派发），表现为“用户刚选择，又被刷新旧快照”。
        bool syncFresh = syncControls && (DateTimeOffset.UtcNow - _lastUserControlEditUtc) >= TimeSpan.FromMilliseconds(200);
        // A polling refresh (syncControls=false) still refills the priority combo unless the user
        // has marked it dirty; an explicit sync refills it only when fresh.
        if ((!syncControls && !_priorityDirty) || syncFresh)
        {
            // Raw Win32 priority-class values map to combo positions Idle, BelowNormal, Normal,
            // AboveNormal, High; any other value clears the selection with -1.
            PriorityCombo.SelectedIndex = view.PriorityClass switch
            {
                0x00000040 => 0, 0x00004000 => 1, 0x00000020 => 2,
                0x00008000 => 3, 0x00000080 => 4, _ => -1
            };
        }
        PriorityReadText.Text = view.PriorityClass == 0 ? ""
            : "当前值：" + ProcessPriorityDisplay.Priority(view.PriorityClass);

        if (!syncControls || syncFresh)
        {
            SetAffinityToggles(view.Affinity, primaryOnly: false);
            _lastAffinityValue = view.Affinity;
        }
        AffinityReadText.Text = "当前值：" + AffinityDisplay.SummarizeActual(view.Affinity);

        // Stale explicit sync: update only the read-only texts and the two toggles, leaving the
        // combos the user may be editing untouched.
        if (syncControls && !syncFresh)
        {
            DetailIoReadText.Text = ProcessPriorityDisplay.Io(view.IoPriority);
            DetailMemoryReadText.Text = ProcessPriorityDisplay.Memory(view.MemoryPriority);
            DetailGpuPriorityReadText.Text = ProcessPriorityDisplay.Gpu(view.GpuPriority);
            DetailGpuReadText.Text = view.GpuPreference;
            // On means the boost is enabled, as ApplyToggles sends it.
            PriorityBoostToggle.IsOn = view.PriorityBoost == "开启";
            EcoQosToggle.IsOn = view.EcoQos == "开启";
            return;
        }

        if (view.CpuSetState == "已设置") MemoryPriorityCombo.Visibility = Visibility.Visible;
        else DetailMemoryReadText.Text = ProcessPriorityDisplay.Memory(view.MemoryPriority);
        IoPriorityCombo.SelectedIndex = view.IoPriority switch
        { "非常低" => 0, "低" => 1, "普通" => 2, "高" => 3, _ => -1 };
        GpuPreferenceCombo.SelectedIndex = view.GpuPreference switch
        { "Windows 默认" => 0, "省电" => 1, "高性能" => 2, _ => -1 };
        GpuPriorityCombo.SelectedIndex = view.GpuPriority;
        PriorityBoostToggle.IsOn = view.PriorityBoost == "开启";
        EcoQosToggle.IsOn = view.EcoQos == "开启";
        DetailIoReadText.Text = ProcessPriorityDisplay.Io(view.IoPriority);
        DetailMemoryReadText.Text = ProcessPriorityDisplay.Memory(view.MemoryPriority);
        DetailGpuPriorityReadText.Text = ProcessPriorityDisplay.Gpu(view.GpuPriority);
        DetailGpuReadText.Text = view.GpuPreference;
        DetailCpuSetReadText.Text = GetCpuSetSummaryForMask(view.CpuSetMask);
        if (view.CpuSetState == "已设置")
        {
            // Memory priority 1..5 maps to combo index 0..4; anything else, including null, clears
            // the selection.
            MemoryPriorityCombo.SelectedIndex = view.MemoryPriority is >= 1 and <= 5
                ? view.MemoryPriority.Value - 1 : -1;
        }
    }

    private void SetAffinityToggles(string value, bool primaryOnly = false)
    {
        // 显式切换依 Tag（分组掩码），不依赖可视化顺序。
        foreach (var t in _processorToggles) t.IsChecked = false;
        // Only the text before the first full-width '（' is parsed, so a trailing display note such
        // as a summary in parentheses is ignored; entries are ';'-separated, e.g.
        // "group0:0xF;group1:0x3".
        foreach (var part in value.Split('（', StringSplitOptions.None)[0].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string p = part.Trim();
            // 兼容规则配置里输入的 "g0" 快捷形式（规则保存侧也做了同样归一化）。
            if (p.StartsWith("g", StringComparison.OrdinalIgnoreCase) &&
                !p.StartsWith("group", StringComparison.OrdinalIgnoreCase))
                p = "group" + p[1..];
            if (!p.StartsWith("group", StringComparison.OrdinalIgnoreCase) || !p.Contains(':')) continue;
            string[] halves = p.Split(':', 2);
            // Entries with a non-numeric or out-of-range group number are skipped instead of
            // failing the whole value.
            if (!ushort.TryParse(halves[0]["group".Length..], out ushort group)) continue;
            if (!ulong.TryParse(halves[1].Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                   System.Globalization.NumberStyles.HexNumber, null, out ulong mask)) continue;
            foreach (var t in EnumerateAffinityToggles(group))
                t.IsChecked = (mask & ((ProcmanGroupMask)t.Tag!).Mask) != 0;
            // With primaryOnly, only the first parsed group is applied to the toggles; later
            // groups are ignored.
            if (primaryOnly) break;
        }
    }

    private IEnumerable<ToggleButton> EnumerateAffinityToggles(ushort group) =>
        _processorToggles.Where(t => t.Tag is ProcmanGroupMask m && m.Group == group);

    /// <summary><paramref name="capability"/> 是后端原始能力名（affinity/priorityClass/ioPriority/
    /// memoryPriority/gpuPreference/ecoQos/priorityBoost），用于看板的"控制方"列（commit 73）。</summary>
    private static string CapabilityTitle(string capability) => ProcessRuleChoices.Title(capability);

    private void ShowIdentityWarning(string message)
    {
        ShowEmptyDetail();
        DetailIdentityWarning.Severity = InfoBarSeverity.Warning;
        DetailIdentityWarning.Message = message;
        DetailIdentityWarning.IsOpen = true;
    }

    private void ShowResult(bool success, string message)
    {
        OperationResultBar.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        OperationResultBar.Message = message;
        OperationResultBar.IsOpen = true;
    }

    /// <summary>用当前进程（身份校验经 Admin → Backend 实时执行）。受保护路径已由调用方拦截。</summary>
    private ProcessIdentityArgs? CurrentIdentity()
    {
        if (_selected is null) { ShowResult(false, "请先选择进程。"); return null; }
        if (ProcmanProcessProtection.IsAceProtected(_selected.ExecutablePath))
        {
            ShowResult(false, "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。");
            return null;
        }
        return new ProcessIdentityArgs
        {
            Pid = _selected.Pid,
            StartTimeUtcTicks = _selected.StartTimeUtcTicks,
            ExecutablePath = _selected.ExecutablePath
        };
    }

    private async void ApplyPriority_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        string? priority = PriorityCombo.SelectedIndex switch
        {
            0 => "Idle", 1 => "BelowNormal", 2 => "Normal", 3 => "AboveNormal", 4 => "High", _ => null
        };
        if (priority is null) { ShowResult(false, "未知优先级档位。"); return; }
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, CpuPriority = priority }, "CPU 优先级");
    }

    private async void ApplyAffinity_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        var masks = CollectAffinityMasks();
        if (masks.Count == 0) { ShowResult(false, "请至少勾选一个核心（或使用解除限制）。"); return; }
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, AffinityMasks = masks }, "CPU 亲和性");
    }

    /// <summary>解除亲和性限制：清空掩码（SetProcessAffinityMask 全掩码视为清除）。</summary>
    private async void ClearAffinity_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        if (_topology is not { Groups.Count: > 0 }) { ShowResult(false, "处理器组拓扑不可用。"); return; }
        // An empty mask list is the signal to remove the affinity restriction, which is why an
        // empty selection is rejected in ApplyAffinity_Click.
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, AffinityMasks = new() }, "解除亲和性限制");
    }

    private List<ProcmanGroupMask> CollectAffinityMasks()
    {
        // Per-toggle single-bit masks are OR-ed per group, e.g. bits 0x1 and 0x4 in group 0 become
        // one entry (0, 0x5).
        var byGroup = new Dictionary<ushort, ulong>();
        foreach (var t in _processorToggles)
        {
            if (t.Tag is not ProcmanGroupMask mask) continue;
            if (t.IsChecked == true)
                byGroup[mask.Group] = byGroup.TryGetValue(mask.Group, out ulong orig) ? orig | mask.Mask : mask.Mask;
        }
        return byGroup.Select(kv => new ProcmanGroupMask(kv.Key, kv.Value)).ToList();
    }

    private async void ApplyToggles_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        ProcmanSetArgs args = new()
        {
            Identity = identity,
            PriorityBoost = PriorityBoostToggle.IsEnabled ? PriorityBoostToggle.IsOn : null,
            EcoQosEnabled = EcoQosToggle.IsEnabled ? EcoQosToggle.IsOn : null
        };
        await ApplySetAsync(args, "开关设置");
    }

    private async void ApplyIoPriority_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        string? ioPriority = IoPriorityCombo.SelectedIndex switch
        {
            0 => "VeryLow", 1 => "Low", 2 => "Normal", 3 => "High", _ => null
        };
        if (ioPriority is null) { ShowResult(false, "未知 I/O 优先级档位。"); return; }
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, IoPriority = ioPriority }, "I/O 优先级");
    }

    private async void ApplyCpuSet_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireCpuSetSupport()) return;
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        var cpuSet = CollectAffinityMasks();
        if (cpuSet.Count == 0) { ShowResult(false, "请至少选择一个 CPU；解除设置请使用“清除 CPU 集合”。"); return; }
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, CpuSetMasks = cpuSet }, "CPU 集合");
    }

    private async void ClearCpuSet_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireCpuSetSupport()) return;
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is not null)
            await ApplySetAsync(new ProcmanSetArgs { Identity = identity, CpuSetMasks = new() }, "清除 CPU 集合");
    }

    private async void ApplyMemoryPriority_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null || !MemoryPriorityCombo.IsEnabled) return;
        int index = MemoryPriorityCombo.SelectedIndex;
        // Only indices 0..4 are valid; they are sent as memory priority 1..5.
        if (index is < 0 or > 4) return;
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, MemoryPriority = MemoryPriorityCombo.SelectedIndex + 1 }, "内存优先级");
    }

    private async void ApplyGpuPriority_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null || !GpuPriorityCombo.IsEnabled || GpuPriorityCombo.SelectedIndex < 0) return;
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, GpuPriority = GpuPriorityCombo.SelectedIndex }, "GPU 调度优先级");
    }

    private async void ApplyGpuPreference_Click(object sender, RoutedEventArgs e)
    {
        ProcessIdentityArgs? identity = CurrentIdentity();
        if (identity is null) return;
        string? preference = GpuPreferenceCombo.SelectedIndex switch
        {
            0 => "Windows 默认", 1 => "省电", 2 => "高性能", _ => null
        };
        if (preference is null) { ShowResult(false, "未知 GPU 首选项。"); return; }
        await ApplySetAsync(new ProcmanSetArgs { Identity = identity, GpuPreference = preference }, "GPU 首选项");
    }

    private async Task ApplySetAsync(ProcmanSetArgs args, string what)
    {
        // Checked again here because callers can reach this without CurrentIdentity, and ACE
        // processes must never be written.
        if (ProcmanProcessProtection.IsAceProtected(args.Identity.ExecutablePath))
        {
            ShowResult(false, "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。");
            return;
        }
        // Reentrancy guard: a second click while a request runs is silently dropped; controls stay
        // disabled until the finally block.
        if (_propertyBusy) return;
        _propertyBusy = true;
        // GPU preference is never saved as an always-rule; it is always applied once to the
        // current instance.
        bool always = IsAlways && args.GpuPreference is null;
        bool autoRecover = AlwaysTakeoverCheck.IsChecked==true;
        DetailControlsHost.IsEnabled = ProcessList.IsEnabled = false;
        try
        {
            if (always) await SaveAlwaysSettingsAsync(args, what, autoRecover);
            else await ApplyCurrentSetAsync(args, what);
        }
        catch (Exception ex) { ShowResult(false, $"{what}未完成：{ex.Message}"); }
        finally { _propertyBusy = false; DetailControlsHost.IsEnabled = ProcessList.IsEnabled = true; }
    }

    private async Task SaveAlwaysSettingsAsync(ProcmanSetArgs args, string what, bool autoTakeover)
    {
        // One args object can yield several rules, one per capability; they are saved one at a
        // time.
        var rules = ProcmanRuleProjection.Create(args, autoTakeover);
        var saved = new List<string>();
        foreach (var rule in rules)
        {
            BackendResult result = await BackendProcmanService.Instance.InvokeAsync(
                "procman.rules.save", new ProcmanRulesSaveArgs { Rule = rule });
            // Stops at the first failure; rules already saved stay saved and are listed in the
            // message.
            if (result.Status != "ok")
            {
                ShowResult(false, $"总是设置未全部保存：{result.Message}{(saved.Count > 0 ? "\n已保存：" + string.Join("、", saved) : "")}");
                await LoadRulesAsync(); // 已保存的规则立即呈现在看板中
                return;
            }
            saved.Add(CapabilityTitle(rule.Capability));
        }
        await LoadRulesAsync(); // 保存的总是规则立刻出现在看板（之前只刷新明细，看板要等手动刷新）
        if (_selected is not null) await LoadDetailAsync(_selected, syncControls: true);
        ShowResult(true, $"{what}已保存为总是规则。后台会应用到当前及未来实例，实际生效状态请查看“当前属性与控制方”。");
    }

    /// <summary>手动应用改由 admin 拿 Session0 owner 立即应用（不写规则），经
    /// BackendProcmanService.SetAsync。</summary>
    private async Task ApplyCurrentSetAsync(ProcmanSetArgs args, string what)
    {
        OperationResultBar.Message = $"正在应用{what}…";
        OperationResultBar.Severity = InfoBarSeverity.Informational;
        OperationResultBar.IsOpen = true;
        try
        {
            ProcmanSetResult result = await BackendProcmanService.Instance.SetAsync(args);
            if (result == null) { ShowResult(false, $"{what}未完成：后端无响应。"); return; }
            if (!result.IdentityOk) { ShowResult(false, $"{what}被拒绝：{result.IdentityError}"); return; }
            // On the first attempt a rejection mentioning control ownership triggers a takeover
            // prompt; after confirmation the call retries once with ConfirmedTakeover set, so the
            // prompt cannot repeat.
            if (args.ConfirmedTakeover != true)
            {
                bool conflict = result.Outcomes.Any(o => o.Status == "rejected" && o.Message.Contains("控制"));
                if (conflict)
                {
                    ContentDialog prompt = new()
                    {
                        XamlRoot = XamlRoot, Title = "接管当前进程的属性？",
                        Content = $"{string.Join("\n", result.Outcomes.Where(o=>o.Status=="rejected").Select(o=>o.Message))}\n只暂停冲突属性；还原后归还原控制方。仅授权当前进程实例。",
                        PrimaryButtonText = "接管当前实例", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
                    };
                    if (await prompt.ShowWithBackendRecoveryAsync() == ContentDialogResult.Primary)
                    { args.ConfirmedTakeover = true; await ApplyCurrentSetAsync(args, what); }
                    return;
                }
            }
            var applied = result.Outcomes.Where(o => o.Status == "applied").ToList();
            var rejected = result.Outcomes.Where(o => o.Status == "rejected").ToList();
            var failed = result.Outcomes.Where(o => o.Status == "failed").ToList();
            // Reported as success only when at least one item applied and none were rejected or
            // failed; mixed results show every message plus the applied count.
            if (applied.Count > 0 && rejected.Count == 0 && failed.Count == 0)
                ShowResult(true, $"{what}已生效（回读一致）：" + string.Join("；", applied.Select(o =>
                    o.Capability == "memoryPriority" ? ProcessPriorityDisplay.Memory(o.ActualValue) : o.ActualValue)));
            else ShowResult(false, string.Join("；", result.Outcomes.Select(o => o.Message).Where(m => m.Length > 0))
                                    + (applied.Count > 0 ? $"（已生效 {applied.Count} 项）" : ""));
            if (_selected is not null) await LoadDetailAsync(_selected, syncControls: true);
            // Not awaited, so the list refresh runs after this method returns.
            RefreshListAsync(true); // 立即回读当前态
        }
        catch (Exception ex) { ShowResult(false, $"{what}未完成：{ex.Message}"); }
    }
}
