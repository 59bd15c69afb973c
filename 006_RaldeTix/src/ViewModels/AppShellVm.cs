using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;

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
