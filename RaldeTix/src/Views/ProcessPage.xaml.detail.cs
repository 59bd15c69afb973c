using System;
using System.Threading.Tasks;
using RaldeTix.Services;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RaldeTix.Views;

/// <summary>
/// The read-only half of the detail card: the "当前值" texts that LoadDetailAsync fills from the
/// property view, and the state that decides which controls a refresh may overwrite.
/// </summary>
public sealed partial class ProcessPage
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A read text beside the editing controls keeps to this width; protected processes pass null
    /// and use the whole card, as they show no controls.
    /// </summary>
    private const double ReadTextWidth = 480;
    /// <summary>
    /// Set once the user picks a priority; polling then leaves the combo as the user set it, and
    /// only an explicit load refills it.
    /// </summary>
    private bool _priorityDirty;
    /// <summary>
    /// When the user last picked a value; a load within 200 ms of it leaves the controls alone.
    /// </summary>
    private DateTimeOffset _lastUserControlEditUtc;

    private TextBlock[] ReadTexts =>
        [PriorityReadText, AffinityReadText, DetailCpuSetReadText, DetailIoReadText, DetailMemoryReadText, DetailGpuPriorityReadText, DetailGpuReadText];

    private void PriorityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The detail loads set the index while the combo has no focus; only the user's pick counts.
        if (PriorityCombo.FocusState == FocusState.Unfocused) return;
        _priorityDirty = true;
        _lastUserControlEditUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Clears the read texts before a load fills them, so nothing of the previous process stays,
    /// and keeps the rule actions off until the load has read the process.
    /// </summary>
    private void ApplyReadOnly(double? width = ReadTextWidth)
    {
        foreach (var text in ReadTexts)
        {
            text.Text = "";
            text.MaxWidth = width ?? double.PositiveInfinity;
        }
        SetRuleActionsAvailability(false);
    }

    /// <summary>
    /// The "总是" scope and its takeover choice save rules, so they follow whether the process could
    /// be read.
    /// </summary>
    private void SetRuleActionsAvailability(bool available)
        => ApplyScopePicker.IsEnabled = AlwaysTakeoverCheck.IsEnabled = available;

    /// <summary>
    /// The reset button undoes what the tool holds for this instance, or removes the app's rules in
    /// the "总是" scope; with nothing held in the current scope there is nothing to undo.
    /// </summary>
    private void ResetRollbackChip()
        => ResetSelectedButton.IsEnabled = IsAlways || _selected?.OwnedPropertyCount > 0;

    /// <summary>
    /// The held changes with their original values, the capabilities and the process header come
    /// from the procman detail; a refresh keeps the controls the user may be editing.
    /// </summary>
    private Task LoadBaselineFileAsync(ProcessRowVm row) => LoadDetailsAsync(row, syncControls: false);

    private static string GetCpuSetSummaryForMask(string mask)
        => mask.Length == 0 ? "未设置（系统默认）" : "当前值：" + AffinityDisplay.SummarizeActual(mask);
}
