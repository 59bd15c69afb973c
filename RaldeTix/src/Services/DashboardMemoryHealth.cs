/*
 * Grades one physical memory reading into a dashboard health state plus a one-line status text. It
 * also decides whether that state suggests recovery, and how the state prefixes a component pause
 * reason. The thresholds depend on whether the game is known to be running. While that is unknown,
 * the grade stays at Information.
 */
using RaldeTix.Inspection;
using RaldeTix.ViewModels;

namespace RaldeTix.Services;

/// <summary>控制面板内存的纯评估规则。</summary>
internal static class DashboardMemoryHealth
{
    internal const ulong GB = 1024UL * 1024 * 1024;

    /// <summary>内存提醒或严重不足时建议恢复；待确认与正常不触发。</summary>
    internal static bool SuggestRecovery(DashboardHealthState state)
        => state is DashboardHealthState.Warning or DashboardHealthState.Abnormal;

    /// <summary>评估一次物理内存读取结果；<paramref name="gameRunning"/> 确认 true 前最高警告。</summary>
    internal static DashboardMemoryReading Evaluate(PhysicalMemoryReadResult result, bool? gameRunning)
    {
        // Truncates to two decimals rather than rounding, so 3.999 GB gives floor(399.9)/100 =
        // 3.99 and prints "3.99".
        string Amount(ulong bytes) => (Math.Floor(bytes / (double)GB * 100) / 100).ToString("0.00");
        // A missing or invalid reading becomes Information. The reader's error text is appended
        // only when it is non-empty.
        if (result.Reading is not { } r || !r.IsValid)
        {
            return new(DashboardHealthState.Information,
                "内存信息读取失败，待核对" + (result.Error.Length > 0 ? "：" + result.Error : "。"));
        }
        ulong available = r.AvailableBytes;
        // With null the state is Information whatever the amount. With false it is Warning below 8
        // GB. With true it is Abnormal below 1 GB and Warning below 2 GB. For example, 1.5 GB
        // available is Warning whether or not the game runs, while 5 GB is Warning only when the
        // game is not running.
        var state = gameRunning is null
            ? DashboardHealthState.Information
            : gameRunning == false ? available < 8UL * GB ? DashboardHealthState.Warning : DashboardHealthState.Normal
                : available < GB ? DashboardHealthState.Abnormal
                : available < 2UL * GB ? DashboardHealthState.Warning : DashboardHealthState.Normal;
        // A 16 GB total with 4 GB available gives (16 − 4) / 16 × 100 = 75, printed as "75%".
        double used = (double)(r.TotalBytes - available) / r.TotalBytes * 100;
        string gameState = gameRunning == true ? "三角洲运行中" : gameRunning == false ? "三角洲未运行" : "游戏状态待确认";
        // The suffix names the threshold that set the state. Normal adds nothing.
        string reason = gameRunning switch { null => "；内存等级待确认", false => state switch
        {
            DashboardHealthState.Warning => "；可用内存少于 8 GB",
            _ => "",
        }, _ => state switch
        {
            DashboardHealthState.Abnormal => "；可用内存少于 1 GB",
            DashboardHealthState.Warning => "；可用内存少于 2 GB",
            _ => "",
        } };
        return new(state,
            gameState + " · 可用 " + Amount(available) + " GB / 总计 " + Amount(r.TotalBytes)
            + " GB · 已用 " + used.ToString("0") + "%" + reason);
    }

    /// <summary>合并内存与组件暂停原因，内存提醒或严重不足时以内存为先。</summary>
    internal static string PausedSummary(DashboardHealthState state, string componentPauseReason)
        => state switch
        {
            DashboardHealthState.Abnormal => "可用内存严重不足；" + componentPauseReason,
            DashboardHealthState.Warning => "内存占用提醒；" + componentPauseReason,
            _ => componentPauseReason,
        };
}
