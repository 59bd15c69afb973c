/*
 * Builds a WinUI panel of logical-CPU toggle buttons from a processor topology result, and
 * converts between the checked toggles and a rule string of the form "g<group>:0x<hex mask>"
 * joined by semicolons. Build clears and refills both the host panel and the caller's toggle list,
 * tagging each toggle with a one-bit group mask. ToRuleValue and Select work only through those
 * tags, so they expect the list that Build filled. Preset and per-group buttons change the checks,
 * and a label shows the running count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RaldeTix.Services;

namespace RaldeTix.Views;

internal static class CpuSelectionPanel
{
    internal static void Build(StackPanel host, List<ToggleButton> processorToggles, ProcmanTopologyResult? source, bool showDetectionNote)
    {
        // Both are cleared together so the list holds only toggles now in the host; stale toggles
        // would otherwise be counted and serialized.
        host.Children.Clear();
        processorToggles.Clear();
        // A null result or one with no groups adds only a message and no toggles, so ToRuleValue
        // then yields an empty string.
        if (source is not { Groups.Count: > 0 })
        {
            host.Children.Add(new TextBlock { Text = "拓扑不可用，CPU 选择已禁用。", FontSize = 12 });
            return;
        }

        host.Children.Add(new TextBlock
        {
            Text = source.ProcessorName.Length > 0 ? source.ProcessorName : "本机 CPU",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        var selected = new TextBlock { FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        // Reads the list at call time, so it also counts toggles added after this line.
        void UpdateSelected() => selected.Text = $"已选 {processorToggles.Count(t => t.IsChecked == true)} / {processorToggles.Count} 个逻辑 CPU";
        var presets = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        presets.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        presets.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        int position = 0;
        void AddPreset(string label, Action select)
        {
            var button = new Button { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11, Padding = new(6, 5, 6, 5), MinWidth = 0 };
            button.Click += (_, _) => { select(); UpdateSelected(); };
            // Buttons go two per row: positions 0 and 1 fill row 0, and position 2 adds row 1 at
            // column 0.
            if (position % 2 == 0) presets.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(button, position / 2);
            Grid.SetColumn(button, position % 2);
            position++;
            presets.Children.Add(button);
        }
        AddPreset("全选", () => processorToggles.ForEach(t => t.IsChecked = true));
        AddPreset("清空", () => processorToggles.ForEach(t => t.IsChecked = false));
        // A null IsChecked counts as unchecked, so it becomes checked.
        AddPreset("反选", () => processorToggles.ForEach(t => t.IsChecked = !t.IsChecked.GetValueOrDefault()));
        foreach (var preset in ProcmanCpuSelection.Presets(source))
            AddPreset(preset.Label, () =>
            {
                // Replaces rather than extends: a toggle ends checked only if some preset mask for
                // its group shares a bit with its own. A preset g0:0x3 checks CPUs 0 and 1 of
                // group 0 and unchecks all others.
                foreach (var toggle in processorToggles)
                {
                    var cpu = toggle.Tag as ProcmanGroupMask;
                    toggle.IsChecked = cpu is not null && preset.Masks.Any(m => m.Group == cpu.Group && (m.Mask & cpu.Mask) != 0);
                }
            });
        host.Children.Add(presets);
        host.Children.Add(new TextBlock { Text = "快捷选择会替换当前勾选；选择后点击应用或使用所选 CPU 才会生效。C 为物理核，T 为该核线程；悬停查看完整拓扑。", FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        host.Children.Add(selected);

        foreach (var group in source.Groups)
        {
            var groupPanel = new StackPanel { Spacing = 6 };
            var all = new Button { Content = $"选择整组 {group.Group}", FontSize = 11 };
            // Adds this group's CPUs to the current selection without clearing other groups.
            all.Click += (_, _) => { processorToggles.Where(t => t.Tag is ProcmanGroupMask m && m.Group == group.Group).ToList().ForEach(t => t.IsChecked = true); UpdateSelected(); };
            groupPanel.Children.Add(all);
            var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
            for (var column = 0; column < 4; column++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            int index = 0;
            // Only set bits of the group mask make toggles, so the numbers can have gaps: a mask
            // of 0x5 gives CPU 0 and CPU 2.
            for (int bit = 0; bit < 64; bit++)
            {
                var mask = 1UL << bit;
                if ((group.Mask & mask) == 0) continue;
                // If the topology has no entry for this bit, a bare record with just group and
                // index stands in, so every mask bit still gets a toggle.
                var cpu = source.Processors.FirstOrDefault(c => c.Group == group.Group && c.Index == bit) ?? new ProcmanLogicalCpu { Group = group.Group, Index = bit };
                string label = $"CPU {bit}{(cpu.CoreKind.Length > 0 ? $" · {cpu.CoreKind}" : "")}\n{(cpu.Core is { } core ? $"C{core} · T{cpu.Thread}" : "核未知")}";
                // CCD is shown in preference to L3; only one of the two appears.
                if (cpu.Ccd is { } ccd) label += $"\nCCD{ccd}";
                else if (cpu.L3 is { } l3) label += $"\nL3:{l3}";
                // The tag holds this CPU's single bit, for example 0x8 for bit 3.
                var toggle = new ToggleButton { Content = new TextBlock { Text = label, FontSize = 10, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, MinWidth = 0, MinHeight = 48, Padding = new(3), HorizontalAlignment = HorizontalAlignment.Stretch, Tag = new ProcmanGroupMask(group.Group, mask) };
                var tip = ProcmanCpuSelection.Describe(cpu);
                ToolTipService.SetToolTip(toggle, tip);
                // The screen-reader name is the tooltip text on one line.
                AutomationProperties.SetName(toggle, tip.Replace('\n', ' '));
                toggle.Checked += (_, _) => UpdateSelected();
                toggle.Unchecked += (_, _) => UpdateSelected();
                if (index % 4 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(toggle, index % 4);
                Grid.SetRow(toggle, index / 4);
                index++;
                processorToggles.Add(toggle);
                grid.Children.Add(toggle);
            }
            groupPanel.Children.Add(grid);
            host.Children.Add(groupPanel);
        }
        if (showDetectionNote && source.DetectionNote.Length > 0)
            host.Children.Add(new TextBlock { Text = source.DetectionNote, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        // Sets the count once, since building the toggles checks none of them.
        UpdateSelected();
    }

    internal static string ToRuleValue(IEnumerable<ToggleButton> processorToggles)
    {
        // ORs the single-bit tags per group. CPUs 0 and 2 of group 0 plus CPU 1 of group 1 become
        // "g0:0x5;g1:0x2". Groups with nothing checked are left out.
        var selected = processorToggles.Where(t => t.IsChecked == true).Select(t => (ProcmanGroupMask)t.Tag!)
            .GroupBy(m => m.Group).Select(g => new ProcmanGroupMask(g.Key, g.Aggregate(0UL, (value, cpu) => value | cpu.Mask)));
        return string.Join(";", selected.OrderBy(m => m.Group).Select(m => $"g{m.Group}:0x{m.Mask:X}"));
    }

    // Inverse of ToRuleValue; malformed groups are skipped.
    internal static void Select(IEnumerable<ToggleButton> processorToggles, string value)
    {
        var toggles = processorToggles.ToList();
        // Everything is unchecked first, so groups missing from the value stay unchecked.
        foreach (var toggle in toggles) toggle.IsChecked = false;
        foreach (var group in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first colon only, into a "g" part and a mask part.
            var parts = group.Trim().Split(':', 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[0][0] != 'g') continue;
            // The "0x" prefix is removed ignoring case and the rest is read as hex, so "g1:0xC"
            // checks bits 2 and 3 of group 1.
            if (!ushort.TryParse(parts[0][1..], out var groupIndex)
                || !ulong.TryParse(parts[1].Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                    System.Globalization.NumberStyles.HexNumber, null, out var mask)) continue;
            // If a group appears twice, the later entry sets the final state of that group's
            // toggles.
            foreach (var toggle in toggles.Where(t => t.Tag is ProcmanGroupMask m && m.Group == groupIndex))
                toggle.IsChecked = (mask & ((ProcmanGroupMask)toggle.Tag!).Mask) != 0;
        }
    }
}
