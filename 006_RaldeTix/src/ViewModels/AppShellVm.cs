using System.Globalization;
using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Services;

namespace RaldeTix.ViewModels;

internal static class ProcessPriorityDisplay
{
    /// <summary>
    /// Only "1" to "5" get a label. Any other value, including an empty string, is shown unchanged.
    /// </summary>
    internal static string Memory(string value) => value switch
    {
        "1" => "很低", "2" => "低", "3" => "中等", "4" => "低于正常", "5" => "正常（最高可用）", _ => value
    };
    internal static string Memory(int? value) => value is { } level ? Memory(level.ToString(CultureInfo.InvariantCulture)) : "未读取";
    /// <summary>
    /// The raw Win32 priority class, e.g. 0x80 is "高"; an unknown class is shown in hex.
    /// </summary>
    internal static string Priority(int priorityClass) => priorityClass switch
    {
        0x40 => "低", 0x4000 => "低于正常", 0x20 => "正常", 0x8000 => "高于正常", 0x80 => "高", 0x100 => "实时",
        _ => $"0x{priorityClass:X}"
    };
    internal static string Io(string value) => value.Length == 0 ? "未读取" : value;
    /// <summary>
    /// GPU scheduling priority 0 to 4, in the order of the GPU priority combo.
    /// </summary>
    internal static string Gpu(int value) => value switch
    {
        0 => "低", 1 => "低于正常", 2 => "正常", 3 => "高于正常", 4 => "高", _ => "未读取"
    };
}

internal static class AffinityDisplay
{
    /// <summary>
    /// "g0:0xF; g1:0x3" reads as "组 0：CPU 0–3；组 1：CPU 0–1"; a value that is not a group mask
    /// list, such as "(系统默认)", is shown as it is.
    /// </summary>
    internal static string SummarizeActual(string value)
    {
        var groups = new List<string>();
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var halves = part.Split(':', 2);
            if (halves.Length != 2 || !halves[0].StartsWith('g') || !ushort.TryParse(halves[0][1..], out var group)
                || !ulong.TryParse(halves[1].Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, null, out var mask))
                return value.Length == 0 ? "未读取" : value;
            var ranges = new List<string>();
            for (int bit = 0; bit < 64; bit++)
            {
                if ((mask >> bit & 1) == 0) continue;
                int end = bit;
                while (end < 63 && (mask >> (end + 1) & 1) != 0) end++;
                ranges.Add(end == bit ? $"{bit}" : $"{bit}–{end}");
                bit = end;
            }
            groups.Add($"组 {group}：CPU {(ranges.Count == 0 ? "无" : string.Join("、", ranges))}");
        }
        return groups.Count == 0 ? "未读取" : string.Join("；", groups);
    }
}

public sealed class ProcessRowVm : ObservableObject
{
    private double? _working;
    private double? _cpu;
    private int _ownedPropertyCount;
    private bool _backgroundExcluded;
    public required string Name { get; init; }
    public required int Pid { get; init; }
    public required long StartTimeUtcTicks { get; init; }
    public required string ExecutablePath { get; init; }
    /// <summary>
    /// MemoryText joins CPU and working set, so both setters notify it. SetProperty skips
    /// notifications when the value is equal.
    /// </summary>
    public double? WorkingSetMb { get => _working; set { if (SetProperty(ref _working, value)) { OnPropertyChanged(nameof(WorkingSetText)); OnPropertyChanged(nameof(MemoryText)); } } }
    public double? CpuPercent { get => _cpu; set { if (SetProperty(ref _cpu, value)) { OnPropertyChanged(nameof(CpuText)); OnPropertyChanged(nameof(MemoryText)); } } }
    public int OwnedPropertyCount { get => _ownedPropertyCount; set { if (SetProperty(ref _ownedPropertyCount, value)) { OnPropertyChanged(nameof(PidText)); OnPropertyChanged(nameof(HeldText)); } } }
    /// <summary>
    /// Protected and FixedBackgroundProtection are init-only, so only this setter needs to refresh
    /// the visibility.
    /// </summary>
    public bool BackgroundExcluded { get => _backgroundExcluded; set { if (SetProperty(ref _backgroundExcluded, value)) { OnPropertyChanged(nameof(ProtectedVisibility)); OnPropertyChanged(nameof(ProtectionText)); } } }
    public bool Protected { get; init; }
    public bool FixedBackgroundProtection { get; init; }
    /// <summary>
    /// The start time keeps a reused PID distinct, and upper-casing makes path case irrelevant. For
    /// example, 42, 100 and c:\a.exe give "42:100:C:\A.EXE".
    /// </summary>
    public string IdentityKey => $"{Pid}:{StartTimeUtcTicks}:{ExecutablePath.ToUpperInvariant()}";
    public ProcessIdentityArgs Identity => new() { Pid = Pid, StartTimeUtcTicks = StartTimeUtcTicks, ExecutablePath = ExecutablePath };
    /// <summary>
    /// An exclusion outranks the Protected flag.
    /// </summary>
    public string ProtectionText => BackgroundExcluded ? "已排除" : Protected ? "只读" : "已保护";
    /// <summary>
    /// Only the fields that change are copied, so the existing row keeps its identity and updates
    /// its bindings in place.
    /// </summary>
    public void UpdateFrom(ProcessRowVm snapshot)
    {
        WorkingSetMb = snapshot.WorkingSetMb;
        CpuPercent = snapshot.CpuPercent;
        OwnedPropertyCount = snapshot.OwnedPropertyCount;
        BackgroundExcluded = snapshot.BackgroundExcluded;
    }
    public string PidText => $"PID {Pid}" + (OwnedPropertyCount > 0 ? $" · 已调整 {OwnedPropertyCount} 项" : "");
    public string CpuText => CpuPercent.HasValue ? $"{CpuPercent.Value:0.#}%" : "—";
    public string WorkingSetText => WorkingSetMb.HasValue ? $"{WorkingSetMb.Value:0.#} MB" : "—";
    public string MemoryText => $"CPU {(CpuPercent.HasValue ? $"{CpuPercent.Value:0.#}%" : "—")} · {(WorkingSetMb.HasValue ? $"{WorkingSetMb.Value:0.#} MB" : "—")}";
    public string HeldText => OwnedPropertyCount > 0 ? $"持有 {OwnedPropertyCount}" : "";
    public Visibility ProtectedVisibility => Protected || FixedBackgroundProtection || BackgroundExcluded ? Visibility.Visible : Visibility.Collapsed;
}
