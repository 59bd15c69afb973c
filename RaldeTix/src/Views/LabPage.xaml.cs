using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace RaldeTix.Views;

public sealed partial class LabPage : Page
{
    private readonly List<ToggleButton> _gameRuleProcessorToggles = [];
    private ProcmanTopologyResult? _gameRuleTopology;
    private IReadOnlyList<ProcmanRuleEntry> _gameRules = [];
    private string _gameRulePath = "";
    private bool _gameRulesLoading;
    private bool _gameRuleSaveBusy;
    private bool _detachedFromWindow;

    public LabViewModel ViewModel { get; } = new();
    public string TargetLabel => "当前主进程："
        + Services.GameTargetService.Default.Current.DisplayName;

    public LabPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _detachedFromWindow = false;
            // Attach and detach are paired with Loaded and Unloaded, so the view model follows
            // game state only while the page is shown.
            ViewModel.AttachGameState();
            _ = InitializeGameRulesAsync();
        };
        Unloaded += (_, _) =>
        {
            // Pending rule loads read this flag after each await and stop once the page is
            // unloaded.
            _detachedFromWindow = true;
            ViewModel.DetachGameState();
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.LoadAsync();

    private async void PreferIntelPcores_Click(object sender, RoutedEventArgs e)
        => await ViewModel.SetIntelPcorePreferenceAsync(correctWhenHardwareLocked: false);

    private async void RestoreIntelPcores_Click(object sender, RoutedEventArgs e)
        => await ViewModel.SetIntelPcorePreferenceAsync(correctWhenHardwareLocked: true);

    private async void ImportSchemeButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.ImportSchemeAsync();

    private async void SwitchSchemeButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.SwitchToSchemeAsync();

    private async void HeteroPolicyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A SelectionChanged event also comes from the binding that sets the initial index. Only a
        // policy marked Ready is applied, so loading the list does not write a policy.
        if (sender is ComboBox { DataContext: HeteroPolicyVm policy } && policy.Ready)
            await ViewModel.ApplyHeteroPolicyAsync(policy);
    }

    private async void ApplyDualCcdButton_Click(object sender, RoutedEventArgs e)
    {
        // 双CCD专属调度会批量改所有进程的亲和性，风险较高，必须确认
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "应用双CCD专属调度？",
            Content = ViewModel.DualCcdApplyModeIndex == 1
                ? "将登记到帧格模式：\n"
                  + $"· 开启帧格时自动把游戏独占到 {(ViewModel.DualCcdGameCcdIndex == 0 ? "CCD0" : "CCD1")}\n"
                  + $"· 其他进程推到 {(ViewModel.DualCcdGameCcdIndex == 0 ? "CCD1" : "CCD0")}\n"
                  + "· 关闭帧格时自动撤销\n\n确定继续？"
                : "将立即调整所有进程的 CPU 亲和性：\n"
                  + $"· 游戏独占 {(ViewModel.DualCcdGameCcdIndex == 0 ? "CCD0" : "CCD1")}\n"
                  + $"· 其他进程推到 {(ViewModel.DualCcdGameCcdIndex == 0 ? "CCD1" : "CCD0")}\n"
                  + "· CPU0 留给系统中断\n\n正在运行的应用可能会短暂卡顿。确定继续？",
            PrimaryButtonText = "应用",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // Only an explicit click on the primary button goes on; closing or cancelling the dialog
        // changes nothing.
        if (await dialog.ShowWithBackendRecoveryAsync() is not ContentDialogResult.Primary) return;
        var message = await ViewModel.ApplyDualCcdAsync();
        // A null result leaves the previous status text in place.
        if (message is not null) ViewModel.DualCcdStatusText = message.Message;
    }

    private async void RevertDualCcdButton_Click(object sender, RoutedEventArgs e)
    {
        var message = await ViewModel.RevertDualCcdAsync();
        if (message is not null) ViewModel.DualCcdStatusText = message.Message;
    }

    private async void ExcludeCpu0Button_Click(object sender, RoutedEventArgs e)
    {
        var message = await ViewModel.ExcludeCpu0Async();
        if (message is not null) ViewModel.SingleCcdStatusText = message.Message;
    }

    private async void RestoreCpu0Button_Click(object sender, RoutedEventArgs e)
    {
        var message = await ViewModel.RestoreFullCoresAsync();
        if (message is not null) ViewModel.SingleCcdStatusText = message.Message;
    }

    private async Task InitializeGameRulesAsync()
    {
        // Loaded can fire again each time the page is re-attached, and this guard keeps two
        // initialisations from running at once. The flag is cleared in finally, even after a
        // failure.
        if (_gameRulesLoading) return;
        _gameRulesLoading = true;
        // The editor stays disabled until UseGameRulePath has accepted a target, so a rule is
        // never edited without a path.
        GameRuleEditor.IsEnabled = false;
        GameRuleStatusText.Text = "正在查找三角洲主进程…";
        try
        {
            // The topology is fetched once per page instance and reused on every later Loaded, so
            // CPU changes are only picked up by a new page.
            _gameRuleTopology ??= await BackendProcmanService.Instance.GetTopologyAsync();
            // The page may have been unloaded while the topology request was pending, so stop here
            // rather than build controls for a page that has left the window.
            if (_detachedFromWindow) return;
            CpuSelectionPanel.Build(GameRuleCpuGroupPanel, _gameRuleProcessorToggles, _gameRuleTopology, showDetectionNote: true);
            await LoadGameRulesAsync();
            // This is the same unload check, repeated after the rule list request.
            if (_detachedFromWindow) return;
            var existingTarget = DeltaProcessRules.FindTarget(DeltaForceLocator.FindRoots(), _gameRules);
            if (existingTarget.Length > 0) UseGameRulePath(existingTarget);
            else GameRuleStatusText.Text = "未找到三角洲主进程，请手动选择 DeltaForceClient-Win64-Shipping.exe。";
        }
        catch (Exception exception)
        {
            GameRuleStatusText.Text = "三角洲规则读取未完成：" + exception.Message;
        }
        finally { _gameRulesLoading = false; }
    }

    private void UseGameRulePath(string path)
    {
        _gameRulePath = DeltaProcessRules.NormalizeTarget(path);
        GameRulePathBox.Text = _gameRulePath;
        GameRuleStatusText.Text = "规则目标：" + _gameRulePath;
        GameRuleEditor.IsEnabled = true;
        LoadGameCapabilityRule();
    }

    private void LoadGameCapabilityRule()
    {
        var capability = ProcessRuleChoices.CapabilityAt(GameRuleCapabilityCombo.SelectedIndex);
        var existing = _gameRules.FirstOrDefault(r =>
            r.Capability == capability && r.ExecutablePath.Equals(_gameRulePath, StringComparison.OrdinalIgnoreCase));
        // When no rule exists for this path and capability, the form shows the new-rule defaults:
        // enabled, and no auto takeover.
        GameRuleEnabledToggle.IsOn = existing?.Enabled ?? true;
        GameRuleAutoTakeoverCheck.IsChecked = existing?.AutoTakeover ?? false;
        RebuildGameRuleValues(existing?.Value);
    }

    private void RebuildGameRuleValues(string? selectedValue = null)
    {
        var index = GameRuleCapabilityCombo.SelectedIndex;
        var usesCpus = ProcessRuleChoices.UsesMask(index);
        GameRuleValueCombo.Visibility = usesCpus ? Visibility.Collapsed : Visibility.Visible;
        GameRuleMaskPanel.Visibility = usesCpus ? Visibility.Visible : Visibility.Collapsed;
        if (usesCpus)
        {
            // A null value becomes an empty list, which leaves every CPU unticked.
            CpuSelectionPanel.Select(_gameRuleProcessorToggles, selectedValue ?? "");
            GameRuleValueBox.Text = CpuSelectionPanel.ToRuleValue(_gameRuleProcessorToggles);
            return;
        }
        var values = ProcessRuleChoices.ValuesFor(index);
        GameRuleValueCombo.Items.Clear();
        foreach (var value in values)
            GameRuleValueCombo.Items.Add(new ComboBoxItem { Content = value.Title, Tag = value.Value });
        var selected = Array.FindIndex(values, value => value.Value.Equals(selectedValue,
            StringComparison.OrdinalIgnoreCase));
        // A saved value that is not among the choices falls back to the capability's default entry
        // instead of showing nothing.
        if (selected < 0) selected = ProcessRuleChoices.DefaultValueIndex(index);
        // When a capability has no choices, the index is -1, so no item is selected.
        GameRuleValueCombo.SelectedIndex = values.Length == 0 ? -1 : selected;
    }

    private async Task LoadGameRulesAsync()
    {
        var response = await BackendProcmanService.Instance.InvokeAsync("procman.rules.list", new { });
        if (_detachedFromWindow) return;
        if (response.Data is not JsonElement data) { GameRuleNoteText.Text = "规则读取失败：" + response.Message; return; }
        var all = BackendJson.Deserialize<ProcmanRulesListResult>(data).Rules;
        // Rules are matched by file name only, so rules saved for the game under any install
        // folder appear here.
        _gameRules = all.Where(r => Path.GetFileName(r.ExecutablePath).Equals("DeltaForceClient-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase)).ToList();
        GameRuleListPanel.Children.Clear();
        GameRuleCountText.Text = _gameRules.Count == 0 ? "暂无三角洲规则" : $"共 {_gameRules.Count} 条三角洲规则";
        foreach (var rule in _gameRules)
        {
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var valueLabel = rule.Capability == "memoryPriority" ? ProcessPriorityDisplay.Memory(rule.Value) : rule.Value;
            row.Children.Add(new TextBlock
            {
                Text = ProcessRuleChoices.Title(rule.Capability) + " = " + valueLabel + (rule.Enabled ? "（总是）" : "（已停用）"),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            });
            var edit = new Button { Content = "编辑", Tag = rule };
            // The path is set first because UseGameRulePath reloads the form for the old
            // capability. Changing SelectedIndex raises SelectionChanged only when the index
            // really changes, so LoadGameCapabilityRule is called again to cover the case where it
            // stays the same.
            edit.Click += (_, _) => { UseGameRulePath(rule.ExecutablePath); GameRuleCapabilityCombo.SelectedIndex = ProcessRuleChoices.IndexOf(rule.Capability); LoadGameCapabilityRule(); };
            Grid.SetColumn(edit, 1); row.Children.Add(edit);
            var remove = new Button { Content = "删除", Tag = rule };
            remove.Click += GameRuleDelete_Click;
            Grid.SetColumn(remove, 2); row.Children.Add(remove);
            GameRuleListPanel.Children.Add(row);
        }
    }

    private async void LoadGameRules_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadGameRulesAsync(); }
        catch (Exception exception) { GameRuleNoteText.Text = "规则读取未完成：" + exception.Message; }
    }

    private void UseGameRulePath_Click(object sender, RoutedEventArgs e)
    {
        // A path rejected by UseGameRulePath is reported in the status line and keeps the previous
        // target.
        try { UseGameRulePath(GameRulePathBox.Text); }
        catch (ArgumentException exception) { GameRuleStatusText.Text = exception.Message; }
    }

    private void DetectGameRulePath_Click(object sender, RoutedEventArgs e)
    {
        var path = DeltaProcessRules.FindTarget(DeltaForceLocator.FindRoots(), _gameRules);
        if (path.Length > 0) UseGameRulePath(path);
        else GameRuleStatusText.Text = "未找到三角洲主进程，请手动选择 DeltaForceClient-Win64-Shipping.exe。";
    }

    private void GameRuleCapabilityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // XAML sets SelectedIndex="0" on the capability combo, so this handler runs during
        // InitializeComponent before GameRuleValueCombo exists. Skip that first call.
        if (GameRuleValueCombo is null) return;
        LoadGameCapabilityRule();
    }

    private void UseGameRuleCpus_Click(object sender, RoutedEventArgs e)
    {
        GameRuleValueBox.Text = CpuSelectionPanel.ToRuleValue(_gameRuleProcessorToggles);
        if (GameRuleValueBox.Text.Length == 0) GameRuleNoteText.Text = "请至少选择一个逻辑 CPU。";
    }

    private void OpenFrameBackground_Click(object sender, RoutedEventArgs e)
        => App.MainWindow?.NavigateByTag("frame");

    private async void SaveGameRule_Click(object sender, RoutedEventArgs e)
    {
        // This flag, together with disabling the editor, stops a second click from sending a
        // duplicate save while one is still pending.
        if (_gameRuleSaveBusy) return;
        if (_gameRulePath.Length == 0) { GameRuleNoteText.Text = "请先确定三角洲主进程路径。"; return; }
        var rawCapabilityIndex = GameRuleCapabilityCombo.SelectedIndex;
        var capability = ProcessRuleChoices.CapabilityAt(rawCapabilityIndex);
        if (capability is null) { GameRuleNoteText.Text = "请选择能力。"; return; }
        // Mask capabilities take their value from the CPU list text box. The others take it from
        // the Tag of the selected combo item, and with no selection the value is empty.
        var rawValue = ProcessRuleChoices.UsesMask(rawCapabilityIndex)
            ? GameRuleValueBox.Text.Trim()
            : (GameRuleValueCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var value = rawValue;
        // An empty value is refused before anything is sent to the backend, including a CPU rule
        // with no processor ticked.
        if (value.Length == 0) { GameRuleNoteText.Text = "请选择规则设置，CPU 规则需至少选择一个处理器。"; return; }
        var rule = new ProcmanRuleEntry
        {
            ExecutablePath = _gameRulePath,
            Capability = capability,
            Value = value,
            Enabled = GameRuleEnabledToggle.IsOn,
            AutoTakeover = GameRuleAutoTakeoverCheck.IsChecked == true
        };
        _gameRuleSaveBusy = true;
        GameRuleEditor.IsEnabled = false;
        GameRuleNoteText.Text = "正在保存规则…";
        try
        {
            var response = await BackendProcmanService.Instance.InvokeAsync("procman.rules.save", new ProcmanRulesSaveArgs { Rule = rule });
            // The list is reloaded whether the save succeeded or failed, so it always shows the
            // backend's current state.
            GameRuleNoteText.Text = response.Status == "ok" ? $"规则已保存{(rule.Enabled ? "（帧格后台功能运行时应用）" : "（已停用）")}。" : "规则保存失败：" + response.Message;
            await LoadGameRulesAsync();
        }
        catch (Exception exception) { GameRuleNoteText.Text = "规则保存未完成：" + exception.Message; }
        finally { _gameRuleSaveBusy = false; GameRuleEditor.IsEnabled = true; }
    }

    private async void GameRuleDelete_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the rule entry captured when the list was built. Only its path and
        // capability identify the rule to delete.
        if (sender is not Button { Tag: ProcmanRuleEntry entry }) return;
        try
        {
            var response = await BackendProcmanService.Instance.InvokeAsync("procman.rules.delete", new ProcmanRulesDeleteArgs { ExecutablePath = entry.ExecutablePath, Capability = entry.Capability });
            GameRuleNoteText.Text = response.Status == "ok" ? "规则已删除，其拥有的修改已还原。" : "删除失败：" + response.Message;
            await LoadGameRulesAsync();
        }
        catch (Exception exception) { GameRuleNoteText.Text = "删除未完成：" + exception.Message; }
    }

}
