/*
 * Collects a local bug report, checks it with BugFeedbackService and shows per-field messages plus
 * a summary bar. Every input change reruns RefreshValidation, but until ValidateAndFocus is first
 * called, that only updates the description counter. From then on, error messages refresh live as
 * the user types. On failure, ValidateAndFocus trims the text fields to their limits and moves
 * focus to the first reported field.
 */
using System.Collections.Generic;
using System.Linq;
using RaldeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace RaldeTix.Views;

/// <summary>本地 Bug 反馈表单片段。它只收集并校验输入，不承担任何发送通道。</summary>
public sealed partial class BugFeedbackForm : UserControl
{
    /// <summary>
    /// Starts false so the form shows no errors while first being filled in; once set by
    /// ValidateAndFocus it is never cleared.
    /// </summary>
    private bool _validationRequested;
    /// <summary>
    /// RefreshValidation walks every entry so each field's message is either set or cleared on each
    /// pass; ValidateAndFocus looks up the control for the first issue here.
    /// </summary>
    private readonly Dictionary<BugFeedbackField, (Control Control, TextBlock Message)> _fields;

    public BugFeedbackForm()
    {
        InitializeComponent();
        TitleInput.MaxLength = 100;
        DescriptionInput.MaxLength = 8000;
        AreaInput.ItemsSource = BugFeedbackService.Areas;
        // Length - 1 preselects the last entry of Areas.
        AreaInput.SelectedIndex = BugFeedbackService.Areas.Length - 1;
        _fields = new Dictionary<BugFeedbackField, (Control Control, TextBlock Message)>
        {
            [BugFeedbackField.Title] = (TitleInput, TitleError),
            [BugFeedbackField.Area] = (AreaInput, AreaError),
            [BugFeedbackField.Description] = (DescriptionInput, DescriptionError),
            [BugFeedbackField.Contact] = (ContactInput, ContactError),
        };
        TitleInput.TextChanged += (_, _) => RefreshValidation();
        DescriptionInput.TextChanged += (_, _) => RefreshValidation();
        ContactInput.TextChanged += (_, _) => RefreshValidation();
        AreaInput.SelectionChanged += (_, _) => RefreshValidation();
        IncludeLogsInput.Checked += (_, _) => RefreshValidation();
        IncludeLogsInput.Unchecked += (_, _) => RefreshValidation();
        // Only fills the description counter at this point, because _validationRequested is still
        // false.
        RefreshValidation();
    }

    /// <summary>读取当前输入。这里不做网络或文件系统副作用。</summary>
    public BugFeedbackInput ReadInput() => new(
        TitleInput.Text,
        AreaInput.SelectedItem as string ?? "",
        DescriptionInput.Text,
        ContactInput.Text,
        IncludeLogsInput.IsChecked == true);

    /// <summary>尝试生成预览；若字段无效则定位到第一个字段并保留所有文字。</summary>
    public bool ValidateAndFocus()
    {
        _validationRequested = true;
        var issues = RefreshValidation();
        if (issues.Count == 0) return true;
        // MaxLength 只拦录入，不拦不可见文本、粘贴绕过和自动化写入。
        // 这里强制执行一次，使最终预览内容必然符合已公开的上限。
        TitleInput.Text = BugFeedbackService.Single(TitleInput.Text);
        DescriptionInput.Text = BugFeedbackService.Multi(DescriptionInput.Text);
        ContactInput.Text = BugFeedbackService.Single(ContactInput.Text).Trim();
        // The order of issues returned by ValidateFields decides which field receives focus.
        var target = _fields[issues[0].Field].Control;
        target.Focus(FocusState.Programmatic);
        target.StartBringIntoView();
        return false;
    }

    /// <summary>本地内容虽然有效，但无法读取真实诊断时的显式失败。</summary>
    public void ShowPreparationError(string message)
    {
        ValidationSummary.Title = "反馈预览未生成";
        ValidationSummary.Message = message;
        ValidationSummary.IsOpen = true;
    }

    private IReadOnlyList<BugFeedbackValidationIssue> RefreshValidation()
    {
        DescriptionCounter.Text = BugFeedbackService.DescriptionProgress(DescriptionInput.Text);
        if (!_validationRequested) return System.Array.Empty<BugFeedbackValidationIssue>();
        var issues = BugFeedbackService.ValidateFields(ReadInput());
        foreach (var (field, binding) in _fields)
        {
            // Only the first issue per field is shown; an empty message hides the text block and
            // clears the control's automation help text.
            var message = issues.FirstOrDefault(i => i.Field == field)?.Message ?? "";
            binding.Message.Text = message;
            binding.Message.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            AutomationProperties.SetHelpText(binding.Control, message);
        }
        ValidationSummary.Title = "无法生成预览，请修改以下内容";
        ValidationSummary.Message = string.Join("\n", issues.Select(i => i.Message));
        // Any refresh with no issues closes the bar, including one opened by ShowPreparationError.
        ValidationSummary.IsOpen = issues.Count > 0;
        return issues;
    }
}
