/*
 * Reads the backend's detail record for a selected process row and writes it into the page's
 * detail pane, dropping results that arrive after the selection changed or the page detached. An
 * identity built from PID, start time and path is sent to the procman service, and the reply is
 * checked against the current `_selected` row before any control is touched. Capability and
 * held-change records are mapped to view models and merged into the bound collections through
 * `StableList.Apply`. Protected processes stop after the read-only display. For other processes
 * the editing controls are synced from capability values when asked, or when the loaded identity
 * differs from the last one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RaldeTix.Views;

public sealed partial class ProcessPage : Page
{
    /// <summary>
    /// When `syncControls` is false, the editing controls are still rewritten if this row's
    /// identity differs from the last loaded one.
    /// </summary>
    private async Task LoadDetailsAsync(ProcessRowVm row, bool forceRefresh = false, bool syncControls = true)
    {
        // Start time and path are part of the identity, so a reused PID belonging to a different
        // process does not match this row.
        var identity = new ProcessIdentityArgs { Pid = row.Pid, StartTimeUtcTicks = row.StartTimeUtcTicks, ExecutablePath = row.ExecutablePath };
        // The call cannot be cancelled, so the selection check below is what discards late
        // replies.
        var detail = await BackendProcmanService.Instance.DetailAsync(identity, CancellationToken.None);
        // Refresh/row-tear detaches per-row handlers before replacing ItemsSource.
        // The async procman reads may finish after that invalidation; writing these
        // just-cleared controls would prove identity from a row no longer in the page.
        if (_selected is null || _selected.Pid != row.Pid
            || _selected.StartTimeUtcTicks != row.StartTimeUtcTicks
            || !_selected.ExecutablePath.Equals(row.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            || _detachedFromWindow)
        {
            return;
        }
        // A null reply is reported as an unreachable backend. An identity failure shows the
        // backend's own message, and the pane is then left as it was.
        if (detail is null || !detail.IdentityOk)
        {
            ShowIdentityWarning(detail?.IdentityError ?? "详情读取失败（后端不可达）。");
            return;
        }
        DetailEmptyPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;
        // Closing the bar first clears any warning left from a previous process; it reopens as
        // informational only for processes the protection check flags.
        DetailIdentityWarning.IsOpen = false;
        if (ProcmanProcessProtection.IsAceProtected(detail.Process.ExecutablePath))
        {
            DetailIdentityWarning.Severity = InfoBarSeverity.Informational;
            DetailIdentityWarning.Message = "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。";
            DetailIdentityWarning.IsOpen = true;
        }
        DetailNameText.Text = detail.Process.Name;
        _detailPath = detail.Process.ExecutablePath;
        if (DetailPathText is not null) DetailPathText.Text = _detailPath;
        // For example, a working set of 512.25 shows as "512.3 MB" and 512.0 as "512", because the
        // "0.#" format drops a zero fraction.
        DetailMetaText.Text = $"PID {detail.Process.Pid} · 内存 {(detail.Process.WorkingSetMb is null ? "未知" : $"{detail.Process.WorkingSetMb:0.#} MB")}" + (IsProtectedPath(detail.Process.ExecutablePath) ? " · 受保护（只读）" : "");
        var caps = detail.Capabilities.Select(capability => new CapabilityVm
        {
            Title = CapabilityTitle(capability.Capability),
            Support = capability.Support,
            CurrentValue = capability.CurrentValue,
            Owner = capability.Owner,
            Error = capability.Error
        }).ToArray();
        // The rows are merged into the existing `_capabilities` collection rather than replacing
        // it; the key tuple covers every displayed field, and the update callback does nothing.
        StableList.Apply(_capabilities, caps, c => (c.Title, c.Support, c.CurrentValue, c.Owner, c.Error), (_, _) => { });

        var held = detail.HeldChanges.Select(held => new HeldChangeVm
        {
            Capability = CapabilityTitle(held.Capability),
            OriginalValue = held.OriginalValue,
            AppliedValue = held.AppliedValue,
            Owner = held.Owner,
            AppliedUtc = held.AppliedUtc
        }).ToArray();
        StableList.Apply(_held, held, h => (h.Capability, h.OriginalValue, h.AppliedValue, h.Owner, h.AppliedUtc), (_, _) => { });
        // The held-changes panel is shown only when at least one held change exists.
        HeldPanel.Visibility = _held.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelectedExclusion();
        UpdateSelectedTimerIgnoreList();
        var protectedProcess = IsProtectedPath(detail.Process.ExecutablePath);
        ControlPanel.Visibility = protectedProcess ? Visibility.Collapsed : Visibility.Visible;
        AdditionalControlPanel.Visibility = ControlPanel.Visibility;
        // Returning here leaves `_lastAffinityValue` and `_loadedDetailIdentity` holding values
        // from the previous load.
        if (protectedProcess) return;
        // This stays an empty string when the process reports no affinity capability.
        _lastAffinityValue = detail.Capabilities.FirstOrDefault(c => c.Capability == "affinity")?.CurrentValue ?? "";

        var loadKey = $"{row.Pid}:{row.StartTimeUtcTicks}:{row.ExecutablePath}";
        var selectedIdentityChanged = _loadedDetailIdentity != loadKey;
        _loadedDetailIdentity = loadKey;
        // A periodic reload of the same process with `syncControls` false leaves the user's
        // unsaved control choices alone, while switching processes always resyncs.
        if (syncControls || selectedIdentityChanged)
        {
            var priority = detail.Capabilities.FirstOrDefault(c => c.Capability == "priority");
            if (priority?.Support == "supported" && priority.Error == "")
            {
                // The combo order is Idle, BelowNormal, Normal, AboveNormal, High, so Normal and
                // any unrecognised value both select index 2.
                PriorityCombo.SelectedIndex = priority.CurrentValue switch
                {
                    "Idle" => 0, "BelowNormal" => 1, "AboveNormal" => 3, "High" => 4, _ => 2
                };
            }

            var boost = detail.Capabilities.FirstOrDefault(c => c.Capability == "priorityBoost");
            if (boost is not null && boost.Error.Length == 0)
            {
                // The comparison is exact and case-sensitive; any value other than "True" turns
                // the toggle off.
                PriorityBoostToggle.IsOn = boost.CurrentValue == "True";
            }

            var ecoQos = detail.Capabilities.FirstOrDefault(c => c.Capability == "ecoQos");
            EcoQosToggle.IsEnabled = ecoQos?.Support == "supported" && ecoQos.Error == "";
            PriorityBoostToggle.IsEnabled = boost?.Support == "supported" && boost.Error == "";
            if (ecoQos is not null && ecoQos.Error == "")
            {
                var parts = ecoQos.CurrentValue.Split(':');
                // The value is expected as three colon-separated parts starting with "eco"; bit 0
                // of the third decides the toggle, so "eco:x:3" turns it on and "eco:x:2" turns it
                // off.
                if (parts.Length == 3 && parts[0] == "eco" && uint.TryParse(parts[2], out var state))
                {
                    EcoQosToggle.IsOn = (state & 1) != 0;
                }
            }

            var ioPriority = detail.Capabilities.FirstOrDefault(c => c.Capability == "ioPriority");
            if (ioPriority is not null && ioPriority.Error == "")
            {
                // Index -1 clears the selection for an unrecognised value instead of showing a
                // wrong one.
                IoPriorityCombo.SelectedIndex = ioPriority.CurrentValue switch
                {
                    "VeryLow" => 0,
                    "Low" => 1,
                    "Normal" => 2,
                    "High" => 3,
                    _ => -1
                };
            }

            var gpuPreference = detail.Capabilities.FirstOrDefault(c => c.Capability == "gpuPreference");
            if (gpuPreference is not null && gpuPreference.Error == "")
            {
                // The value is matched against the display strings the backend returns, not
                // against codes.
                GpuPreferenceCombo.SelectedIndex = gpuPreference.CurrentValue switch
                {
                    "Windows 默认" => 0,
                    "省电" => 1,
                    "高性能" => 2,
                    _ => -1
                };
            }

            var memoryPriority = detail.Capabilities.FirstOrDefault(c => c.Capability == "memoryPriority");
            MemoryPriorityCombo.IsEnabled = memoryPriority?.Support == "supported" && memoryPriority.Error == "";
            // Values 1–5 map to indices 0–4, so "5" selects 4; anything else clears the selection.
            // A null capability fails the first test and skips the parse.
            MemoryPriorityCombo.SelectedIndex = memoryPriority?.Error == "" && int.TryParse(memoryPriority.CurrentValue, out var memoryPriorityValue) && memoryPriorityValue is >= 1 and <= 5 ? memoryPriorityValue - 1 : -1;
            var gpuPriority = detail.Capabilities.FirstOrDefault(c => c.Capability == "gpuPriority");
            GpuPriorityCombo.IsEnabled = gpuPriority?.Support == "supported" && gpuPriority.Error == "";
            // Unlike memory priority, a value that fails to parse leaves the current selection
            // untouched; only a parsed value outside 0–4 clears it.
            if (gpuPriority?.Error == "" && int.TryParse(gpuPriority.CurrentValue, out var gpuPriorityValue))
                GpuPriorityCombo.SelectedIndex = gpuPriorityValue is >= 0 and <= 4 ? gpuPriorityValue : -1;

            // Acquire both the toggles and the last full value before ShowAlwaysSettings
            // can evaluate. Otherwise a failed Always apply would resurrect a stale value
            // from a previous selected process.
            var affinity = detail.Capabilities.FirstOrDefault(c => c.Capability == "affinity");
            if (affinity is not null && affinity.Error == "")
            {
                // The affinity toggles are changed only when the affinity read succeeded,
                // otherwise the previous toggles remain.
                SetAffinityToggles(affinity.CurrentValue, true);
            }

            // This runs last so that it reads the controls as just synced for this process.
            ShowAlwaysSettings();
        }
    }
}
