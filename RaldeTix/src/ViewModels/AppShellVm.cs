using System.Globalization;
using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// The main window's state: the route table, navigation through PageBackendSessions and the shell's
/// notices. A route is the tag of its menu item and the name a page lease is taken for; the pages
/// that other pages open (shader recovery, startup items, the recovery pages, plugin entries) have no
/// route of their own and stay in their opener's route, lease included.
/// </summary>
public sealed class AppShellVm : ObservableObject
{
    /// <summary>The menu routes in menu order; settings is the footer item.</summary>
    internal static readonly string[] Routes = ["dashboard", "frame", "process", "lab", "pendulum", "system", "runtime", "crash",
        "shader", "gpu", "nvsettings", "spoof", "ace", "gamemods", "plugins", "settings"];
    private readonly IPageBackendSessionManager _sessions;
    private string _resultTitle = "", _resultMessage = "";
    private bool _resultOpen, _frameRecoveryPending, _exiting;
    private int _attentionCount;

    /// <summary>post runs an action on the UI thread: the session manager may report from the pool.</summary>
    internal AppShellVm(IPageBackendSessionManager sessions, Action<Action> post)
    {
        _sessions = sessions;
        sessions.Changed += () => post(SessionChanged);
    }

    /// <summary>The route shown, the tag of the selected menu item; null before the first navigation.</summary>
    public string? Route { get; private set; }

    /// <summary>A Beta build leaves the pendulum and the runtime page out; an unknown tag is no route.</summary>
    internal static bool Enabled(string route) => route switch
    {
        "pendulum" => ReleaseFeaturePolicy.PendulumEnabled,
        "runtime" => ReleaseFeatures.RuntimeUiEnabled,
        _ => Routes.Contains(route)
    };

    /// <summary>
    /// Runs before the page of the route is created, so a restricted page is built inside its new
    /// lease (pages take PageBackendSessions.Manager.Current when constructed). A page without a route
    /// (null) and the route already shown keep the current lease.
    /// </summary>
    internal bool Enter(string? route)
    {
        if (route is null || route == Route) return false;
        Route = route;
        _sessions.Navigate(route);
        SessionChanged();
        return true;
    }

    private void SessionChanged() { OnPropertyChanged(nameof(SessionNotice)); OnPropertyChanged(nameof(SessionHeld)); }

    /// <summary>
    /// The state of the current page's backend session while it admits no work: suspended while the
    /// game runs or its state is unknown, or a stop still unconfirmed. Empty otherwise.
    /// </summary>
    public string SessionNotice => _sessions.Current is { IsAvailable: false } lease ? lease.Status : "";
    public bool SessionHeld => SessionNotice.Length > 0;

    /// <summary>A logon start stays in the tray only while nothing waits for the user: no unconfirmed backend record and no frame startup recovery.</summary>
    internal static bool StartsHidden(IReadOnlyList<string> commandLine, AppSettings settings, IReadOnlyList<string> pendingModules) =>
        StartupPresentation.ShouldStartHidden(commandLine, settings.CloseToTrayEnabled,
            settings.FrameStartupRecoveryPending || pendingModules.Count > 0);

    /// <summary>Where each found installation takes the launch argument: a Steam library install in Steam's launch options, any other in the launcher's command line.</summary>
    internal static string GameVersionGuide(IReadOnlyList<string> roots) =>
        "Steam 版：在 Steam 库中右键三角洲行动 → 属性 → 启动选项，粘贴启动参数。\n" +
        "启动器版：在游戏启动器的设置中找到「启动命令行」，粘贴启动参数。\n\n" +
        (roots.Count == 0 ? "未识别到三角洲安装目录。" : "已识别的安装：\n" + string.Join("\n", roots.Select(root =>
            root + (root.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase) ? "（Steam 版）" : "（启动器版）"))));

    public string ResultTitle { get => _resultTitle; private set => SetProperty(ref _resultTitle, value); }
    public string ResultMessage { get => _resultMessage; private set => SetProperty(ref _resultMessage, value); }
    public bool ResultOpen { get => _resultOpen; set => SetProperty(ref _resultOpen, value); }

    /// <summary>The outcome of a page operation whose page or dialog is gone.</summary>
    internal void Report(string title, string message) { ResultTitle = title; ResultMessage = message; ResultOpen = true; }

    public bool FrameRecoveryPending { get => _frameRecoveryPending; private set => SetProperty(ref _frameRecoveryPending, value); }
    internal void RefreshFrameRecovery(AppSettings settings) => FrameRecoveryPending = settings.FrameStartupRecoveryPending;

    /// <summary>Modules with unconfirmed backend records, shown on the settings item where they are reviewed.</summary>
    public int AttentionCount { get => _attentionCount; private set { if (SetProperty(ref _attentionCount, value)) OnPropertyChanged(nameof(AttentionVisibility)); } }
    public Visibility AttentionVisibility => AttentionCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    internal void RefreshAttention() => AttentionCount = BackendAttention.Snapshot(false).Count;

    /// <summary>True from the exit request on, while the backends are drained.</summary>
    public bool Exiting { get => _exiting; set { if (SetProperty(ref _exiting, value)) OnPropertyChanged(nameof(ExitingVisibility)); } }
    public Visibility ExitingVisibility => Exiting ? Visibility.Visible : Visibility.Collapsed;
}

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
