/*
 * Manages process restore, reset, reconcile and saved "always" rules for the process page, passing
 * every action to BackendProcmanService, either through dedicated methods or through command
 * strings such as procman.rules.list, procman.rules.save and procman.rules.delete. Resetting the
 * selected process calls ResetAsync, but in "always" mode it instead deletes that executable's
 * saved rules one at a time after a confirmation. LoadRulesAsync rebuilds the rule list from the
 * backend and caches it in _savedRules, and each save or delete reloads it afterwards. The rule
 * editor's target comes from SetRuleTarget, and RebuildRuleValues refills the value controls for
 * each capability.
 */
using RaldeTix.Backends;
using RaldeTix.ViewModels;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using System.Text.Json;
namespace RaldeTix.Views;

public sealed partial class ProcessPage : Page
{
    /// <summary>
    /// Does nothing while a property operation holds _propertyBusy or no process identity is
    /// available.
    /// </summary>
    private async void ResetAll_Click(object s, RoutedEventArgs e)
    {
        if (_propertyBusy) return;
        var identityArgs = CurrentIdentity();
        if (identityArgs == null) return;
        // In "always" mode, resetting means removing the executable's saved rules instead of
        // resetting its current settings.
        if (IsAlways)
        {
            await RemoveAlwaysSettingsAsync(identityArgs.ExecutablePath);
            return;
        }
        try
        {
            var result = await BackendProcmanService.Instance.ResetAsync(new() { Identity = identityArgs });
            if (result is null || !result.IdentityOk)
            {
                ShowResult(false, "还原未完成：" + (result?.IdentityError ?? "无响应")); return;
            }
            // An empty outcome list counts as success. The detail view is still reloaded so it
            // matches the backend.
            if (result.Outcomes.Count == 0) { ShowResult(true, "没有需要还原的修改。"); if (_selected != null) await LoadDetailAsync(_selected, true); return; }
            var restored = result.Outcomes.Count(o => o.Status == "restored");
            var conflicts = result.Outcomes.Count(o => o.Status == "conflict");
            var failed = result.Outcomes.Count(o => o.Status == "failed");
            // Success needs at least one restore and no conflicts or failures. For example, 2
            // restored and 1 conflict is reported as not successful and adds the note about kept
            // conflict records.
            ShowResult(restored > 0 && conflicts == 0 && failed == 0, $"还原：成功 {restored}，冲突 {conflicts}，失败 {failed}。" + (conflicts > 0 ? "冲突记录已保留，请人工核对（不盲目覆盖）。" : ""));
            if (_selected != null) await LoadDetailAsync(_selected, true);
            RefreshListAsync(true);
        }
        catch (Exception ex) { ShowResult(false, "还原未完成：" + ex.Message); }
    }

    /// <summary>
    /// Lists all rules, keeps those whose path matches, asks for confirmation, then deletes each
    /// one by its path and capability.
    /// </summary>
    private async Task RemoveAlwaysSettingsAsync(string path)
    {
        // Disables both the detail controls and the process list so the selection cannot change
        // mid-deletion. The finally block re-enables them on every exit path, including early
        // returns.
        _propertyBusy = true; DetailControlsHost.IsEnabled = ProcessList.IsEnabled = false;
        try
        {
            var listResult = await BackendProcmanService.Instance.InvokeAsync("procman.rules.list", new { });
            if (listResult.Status != "ok" || listResult.Data is not { } data)
            { ShowResult(false, "无法读取总是规则：" + listResult.Message); return; }
            // Paths are compared case-insensitively, so the same executable written with different
            // casing still matches.
            ProcmanRuleEntry[] rules = BackendJson.Deserialize<ProcmanRulesListResult>(data).Rules
                .Where(r => r.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (rules.Length == 0) { ShowResult(true, "此应用没有总是规则，无需移除。"); return; }
            // Close is the default button, so pressing Enter cancels instead of removing rules.
            if (await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "移除此应用的总是规则？",
                Content = Path.GetFileName(path) + "\n" + path + "\n\n" + string.Join("\n", rules.Select(r => CapabilityTitle(r.Capability))) + "\n\n将移除以上规则并恢复规则持有的修改。单独的当前设置和其他应用规则保留；恢复冲突时保留记录。",
                PrimaryButtonText = "移除总是规则",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            }.ShowWithBackendRecoveryAsync() is not ContentDialogResult.Primary) return;
            // Deletion stops at the first failure, and rules already removed stay removed. With 3
            // rules where the second fails, the message reports 1 removed, and the list is
            // reloaded to show what remains.
            int removed = 0;
            foreach (var r in rules)
            {
                var result = await BackendProcmanService.Instance.InvokeAsync("procman.rules.delete", new ProcmanRulesDeleteArgs { ExecutablePath = path, Capability = r.Capability });
                if (result.Status != "ok") { ShowResult(false, $"已移除 {removed} 条，剩余规则未全部移除：" + result.Message); await LoadRulesAsync(); return; }
                removed++;
            }
            await LoadRulesAsync(); if (_selected != null) await LoadDetailAsync(_selected, true); ShowResult(true, $"已移除此应用的 {removed} 条总是规则。独立的当前设置保持原样。");
        }
        catch (Exception ex) { ShowResult(false, "移除总是规则未完成：" + ex.Message); }
        finally { _propertyBusy = false; DetailControlsHost.IsEnabled = ProcessList.IsEnabled = true; }
    }

    /// <summary>
    /// Shows the deserialized summary when the reply carries data, otherwise the reply message.
    /// </summary>
    private async void Reconcile_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var r = await BackendProcmanService.Instance.ReconcileAsync();
            ReconcileText.Text = r.Data is {} d ? BackendJson.Deserialize<ProcmanReconcileResult>(d).Summary : r.Message;
        }
        catch (Exception ex) { ReconcileText.Text = "核对未完成：" + ex.Message; }
    }
    /// <summary>
    /// Success is judged only by the reply status being "ok".
    /// </summary>
    private async void RestoreAll_Click(object s, RoutedEventArgs e)
    {
        try { var r = await BackendProcmanService.Instance.RestoreAllAsync(); ShowResult(r.Status == "ok", r.Message); }
        catch (Exception ex) { ShowResult(false, "全部还原未完成：" + ex.Message); }
    }

    /// <summary>
    /// Switching to a different path (compared case-insensitively) resets auto-takeover to
    /// unchecked and enabled to on. Re-targeting the same path keeps them. _ruleTargetPath must be
    /// non-null here because Equals is called on it.
    /// </summary>
    private void SetRuleTarget(string path)
    {
        if (!_ruleTargetPath.Equals(path, StringComparison.OrdinalIgnoreCase)) { RuleAutoTakeoverCheck.IsChecked = false; RuleEnabledToggle.IsOn = true; }
        _ruleTargetPath = path;
        StandaloneRulePathBox.Text = path;
        RuleTargetNameText.Text = path.Length == 0 ? "尚未选择目标进程" : Path.GetFileName(path);
        RuleTargetPathText.Text = path.Length == 0 ? "选择进程后即可创建规则。" : path;
    }

    /// <summary>
    /// Guards against the event firing before RuleValueCombo exists.
    /// </summary>
    private void RuleCapabilityCombo_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (RuleValueCombo is null) return;
        RebuildRuleValues();
    }

    /// <summary>
    /// Mask capabilities show the text box and hide the combo, and other capabilities do the
    /// reverse. The combo is refilled either way, with each choice's display text as Content and
    /// its stored value as Tag.
    /// </summary>
    private void RebuildRuleValues(string? selectedValue = null)
    {
        bool cpuMask = ProcessRuleChoices.UsesMask(RuleCapabilityCombo.SelectedIndex);
        RuleMaskPanel.Visibility = cpuMask ? Visibility.Visible : Visibility.Collapsed;
        RuleValueCombo.Visibility = cpuMask ? Visibility.Collapsed : Visibility.Visible;
        RuleValueCombo.Items.Clear();
        var values = ProcessRuleChoices.ValuesFor(RuleCapabilityCombo.SelectedIndex);
        foreach (var choice in values) RuleValueCombo.Items.Add(new ComboBoxItem { Content = choice.Item1, Tag = choice.Item2 });
        if (cpuMask)
        {
            // A null selectedValue keeps whatever mask text is already in the box.
            if (selectedValue != null) RuleValueBox.Text = selectedValue;
            SetRuleCpuSelection(RuleValueBox.Text);
            return;
        }
        // selectedValue is matched against the Tags case-insensitively. If nothing matches, or
        // selectedValue is null, the capability's default index is used.
        int index = Array.FindIndex(values, c => c.Item2.Equals(selectedValue, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = ProcessRuleChoices.DefaultValueIndex(RuleCapabilityCombo.SelectedIndex);
        // With no choices the combo is left with no selection.
        RuleValueCombo.SelectedIndex = values.Length == 0 ? -1 : index;
    }

    /// <summary>
    /// The load task is discarded, and LoadRulesAsync reports its own errors in RuleNoteText.
    /// </summary>
    private void LoadRules_Click(object s, RoutedEventArgs e) => _ = LoadRulesAsync();

    private async Task LoadRulesAsync()
    {
        try
        {
            var r = await BackendProcmanService.Instance.InvokeAsync("procman.rules.list", new { });
            // A reply without data leaves both _savedRules and the displayed list unchanged.
            if (r.Data is not { } d) { RuleNoteText.Text = "规则读取失败：" + r.Message; return; }
            var list = BackendJson.Deserialize<ProcmanRulesListResult>(d);
            _savedRules = list.Rules;
            RuleListPanel.Children.Clear();
            foreach (var rule in list.Rules)
            {
                var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0,8,0,8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // memoryPriority values are converted for display. The ACE-protected note takes
                // precedence over the enabled or disabled marker.
                var text = new TextBlock { Text = $"{Path.GetFileName(rule.ExecutablePath)} · {CapabilityTitle(rule.Capability)} = {(rule.Capability == "memoryPriority" ? ProcessPriorityDisplay.Memory(rule.Value) : rule.Value)}" + (ProcmanProcessProtection.IsAceProtected(rule.ExecutablePath) ? "（ACE 已保护，旧规则不执行）" : rule.Enabled ? "（总是）" : "（已停用）"), FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                ToolTipService.SetToolTip(text, rule.ExecutablePath);
                var edit = new Button { Content = "编辑", Tag = rule, MinWidth = 56 };
                var del = new Button { Content = "删除", Tag = rule, MinWidth = 56 };
                // Only editing is blocked for ACE-protected paths, and the delete button stays
                // enabled.
                edit.IsEnabled = !ProcmanProcessProtection.IsAceProtected(rule.ExecutablePath);
                if (!edit.IsEnabled) ToolTipService.SetToolTip(edit, "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。");
                // The order matters. SetRuleTarget may reset the toggles, and setting the
                // capability index triggers a rebuild. RebuildRuleValues then applies the saved
                // value, and the toggles are set last so the rule's own flags win.
                edit.Click += (_, _) =>
                {
                    ProcessTabs.SelectedItem = RulesTab; SavedRuleEditor.Visibility = Visibility.Visible;
                    SetRuleTarget(rule.ExecutablePath);
                    RuleCapabilityCombo.SelectedIndex = ProcessRuleChoices.IndexOf(rule.Capability);
                    RebuildRuleValues(rule.Value);
                    RuleEnabledToggle.IsOn = rule.Enabled; RuleAutoTakeoverCheck.IsChecked = rule.AutoTakeover;
                    RuleNoteText.Text = "已载入该规则，调整后点击保存。";
                };
                Grid.SetColumn(edit, 1); Grid.SetColumn(del, 2);
                del.Click += RuleDelete_Click;
                row.Children.Add(text); row.Children.Add(edit); row.Children.Add(del);
                RuleListPanel.Children.Add(row);
            }
            RuleCountText.Text = list.Rules.Count > 0 ? $"已保存 {list.Rules.Count} 条规则" : "暂无规则";
            // The summary is built from the freshly cached _savedRules, so it lists the selected
            // process's rules only.
            if (_selected is { } selected)
            {
                var forSelected = _savedRules.Where(r => r.ExecutablePath.Equals(selected.ExecutablePath, StringComparison.OrdinalIgnoreCase));
                SelectedAlwaysSummary.Text = string.Join("；", forSelected.Select(r => CapabilityTitle(r.Capability) + (r.Enabled ? " · 总是" : " · 已停用")));
            }
        }
        catch (Exception ex) { RuleNoteText.Text = "规则读取失败：" + ex.Message; }
    }

    private async void SaveRuleWithConfirmation_Click(object s, RoutedEventArgs e)
    {
        string path = _ruleTargetPath ?? "";
        int capabilityIndex = RuleCapabilityCombo.SelectedIndex;
        if (capabilityIndex < 0) { RuleNoteText.Text = "请先选择要设置的能力。"; return; }
        string value;
        // Mask capabilities take the trimmed box text. Others take the Tag value of the selected
        // choice, after the index is range-checked against the current choice list.
        if (ProcessRuleChoices.UsesMask(capabilityIndex)) value = RuleValueBox.Text.Trim();
        else
        {
            var choices = ProcessRuleChoices.ValuesFor(capabilityIndex);
            int valueIndex = RuleValueCombo.SelectedIndex;
            if (valueIndex < 0 || valueIndex >= choices.Length) { RuleNoteText.Text = "请先选择一个已校验的取值。"; return; }
            value = choices[valueIndex].Item2;
        }
        // Whitespace-only paths and values are rejected here, before any dialog is shown.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(value)) { RuleNoteText.Text = "请填写进程路径和目标值中的1-64位权限码三进制。"; return; }
        var args = new ProcmanRulesSaveArgs { Rule = new ProcmanRuleEntry { ExecutablePath = path, Capability = ProcessRuleChoices.Capabilities[capabilityIndex], Value = value, Enabled = RuleEnabledToggle.IsOn, AutoTakeover = RuleAutoTakeoverCheck.IsChecked == true } };
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "保存并立即执行规则？",
            Content = $"将立即把「{Path.GetFileName(path)}」的「{CapabilityTitle(args.Rule.Capability)}」设为：{value}。\n\n{path}\n\n即时执行会在所做的更改等待确认时（15 秒）临时生效，期间可能影响该进程。",
            PrimaryButtonText = "保存并执行",
            CloseButtonText = "返回修改",
            DefaultButton = ContentDialogButton.Close
        };
        // Unless Save is confirmed, nothing is sent to the backend.
        if (await confirm.ShowWithBackendRecoveryAsync() is not ContentDialogResult.Primary) return;
        try
        {
            var r = await BackendProcmanService.Instance.InvokeAsync("procman.rules.save", args);
            // "reviewRequired" is not treated as a failure, and the backend's message is shown as
            // is.
            RuleNoteText.Text = r.Status is "ok" or "reviewRequired" ? r.Message : "规则保存失败：" + r.Message;
            // The list is reloaded after any reply, so it reflects the backend even when the save
            // failed.
            await LoadRulesAsync();
        }
        catch (Exception ex) { RuleNoteText.Text = "规则保存未完成：" + ex.Message; }
    }

    private async void RuleDelete_Click(object s, RoutedEventArgs e)
    {
        // The rule comes from the Tag that LoadRulesAsync set on the button, and any other sender
        // is ignored.
        if ((s as Button)?.Tag is not ProcmanRuleEntry rule) return;
        try
        {
            var r = await BackendProcmanService.Instance.InvokeAsync("procman.rules.delete", new ProcmanRulesDeleteArgs { ExecutablePath = rule.ExecutablePath, Capability = rule.Capability });
            RuleNoteText.Text = r.Status == "ok" ? "规则已删除，其拥有的修改已还原。" : "删除失败：" + r.Message;
            await LoadRulesAsync();
        }
        catch (Exception ex) { RuleNoteText.Text = "删除未完成：" + ex.Message; }
    }
}
