/*
 * Saves the rule being edited for one executable path. It checks that a target is chosen and is
 * not ACE-protected, reads the capability and value from the editor, builds a ProcmanRuleEntry and
 * sends it to the backend "procman.rules.save" command. It then reloads the rule list.
 */
using RaldeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace RaldeTix.Views;

public sealed partial class ProcessPage
{
    private async void SaveRule_Click(object sender, RoutedEventArgs e)
    {
        // This guards against a second click while the await below is pending. The flag is cleared
        // only in finally, so a failed save does not leave the button locked.
        if (_ruleSaveBusy) return;
        if (_ruleTargetPath.Length == 0) { RuleNoteText.Text = "请先选择应用或编辑已有总是规则。"; return; }
        if (ProcmanProcessProtection.IsAceProtected(_ruleTargetPath))
        {
            RuleNoteText.Text = "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。";
            return;
        }
        string? capability = ProcessRuleChoices.CapabilityAt(RuleCapabilityCombo.SelectedIndex);
        if (capability is null) { RuleNoteText.Text = "请选择能力。"; return; }
        // Mask capabilities take the trimmed free text from RuleValueBox. Every other capability
        // takes the Tag of the selected combo item, and an empty selection or a non-string tag
        // yields "", which the next check rejects.
        string value = ProcessRuleChoices.UsesMask(RuleCapabilityCombo.SelectedIndex)
            ? RuleValueBox.Text.Trim() : (RuleValueCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (value.Length == 0) { RuleNoteText.Text = "请选择规则设置，CPU 规则需至少选择一个处理器。"; return; }
        var rule = new ProcmanRuleEntry
        {
            ExecutablePath = _ruleTargetPath,
            Capability = capability,
            Value = value,
            Enabled = RuleEnabledToggle.IsOn,
            AutoTakeover = RuleAutoTakeoverCheck.IsChecked == true
        };
        // The button, editor and tabs are disabled before the await so the target and fields
        // cannot change mid-save. The finally block re-enables all of them, even after an
        // exception.
        _ruleSaveBusy = true; SaveRuleButton.IsEnabled = RuleEditorHost.IsEnabled = false;
        ProcessTabs.IsEnabled = false;
        SaveRuleButton.Content = "保存中…"; RuleNoteText.Text = "正在保存规则…";
        try
        {
            var result = await RaldeTix.Services.Backends.BackendProcmanService.Instance.InvokeAsync("procman.rules.save", new ProcmanRulesSaveArgs { Rule = rule });
            // Only the status "ok" counts as success. Any other status shows the backend's
            // message.
            RuleNoteText.Text = result.Status == "ok" ? $"规则已保存{(rule.Enabled ? "（引擎会在后台应用到当前与未来实例）" : "（已停用）")}。" : $"规则保存失败：{result.Message}";
            // This reload runs after a failed save as well as a successful one. If it throws, the
            // catch overwrites the status note.
            await LoadRulesAsync();
        }
        catch (Exception ex) { RuleNoteText.Text = $"规则保存未完成：{ex.Message}"; }
        finally { _ruleSaveBusy = false; ProcessTabs.IsEnabled = SaveRuleButton.IsEnabled = RuleEditorHost.IsEnabled = true; SaveRuleButton.Content = "保存规则"; }
    }
}
