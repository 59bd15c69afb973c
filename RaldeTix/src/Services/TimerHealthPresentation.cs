/*
 * Maps a timer recovery status to a banner notice. It first collects the boot timer overrides that
 * are reported as enabled, and only does so when the boot configuration could be read. Those
 * overrides and the other status flags then set the ordered detail lines, the open and error
 * flags, and a title picked by priority.
 */
namespace RaldeTix.Services;


/// <summary>计时器状态到可见横幅文案与样式的纯映射。</summary>
internal static class TimerHealthPresentation
{
    public static Notice Create(TimerRecoveryStatus status)
    {
        // This list stays empty when the boot configuration is unreadable, so an unreadable store
        // never shows an option as on. Its count drives the title, the restart line and both
        // flags.
        var openOptions = new List<string>();
        if (status.BcdReadable)
        {
            if (TimerRecoveryStatus.IsEnabled(status.PlatformTick)) openOptions.Add("useplatformtick（强制平台计时）");
            if (TimerRecoveryStatus.IsEnabled(status.DynamicTick)) openOptions.Add("disabledynamictick（禁用动态计时）");
        }

        var detail = new List<string>();
        if (openOptions.Count > 0)
        {
            detail.Add("检测到已开启：" + string.Join("、", openOptions) +
                       "。这些启动覆盖可能影响游戏帧率与流畅度；请进入恢复页关闭（移除覆盖，恢复 Windows 默认）。");
        }
        if (!status.BcdReadable) detail.Add("useplatformtick 和 disabledynamictick 的状态尚未确认，不能判定为开启或关闭。");
        if (status.RecoveryIncomplete) detail.Add("上次恢复记录未完成，请进入恢复页核对。");
        if (status.PendingRestart) detail.Add("恢复记录提示仍需手动重启电脑；当前检测结果以上述配置为准。");
        if (status.Error.Length > 0) detail.Add("检测说明：" + status.Error);
        if (openOptions.Count > 0) detail.Add("恢复完成后需要手动重启电脑；工具不会自动重启。");

        // IsOpen is wider than IsError. For example, an unreadable store alone gives IsOpen true,
        // IsError false and the title "计时器状态待核对". The title is picked in this order: open options,
        // then incomplete recovery, then unreadable state, then pending restart.
        bool risky = openOptions.Count > 0 || !status.BcdReadable || status.RecoveryIncomplete || status.PendingRestart;
        bool error = openOptions.Count > 0 || status.RecoveryIncomplete;
        string title = openOptions.Count > 0 ? "启动计时器选项已开启"
            : status.RecoveryIncomplete ? "计时器恢复记录待核对"
            : !status.BcdReadable ? "计时器状态待核对"
            : status.PendingRestart ? "恢复后请重启电脑"
            : "计时器配置检测正常";
        // The fallback text appears only when the store is readable, no option is on, no flag is
        // set and Error is empty.
        return new Notice(risky, error, title, detail.Count > 0 ? string.Join("\n", detail) : "两项启动计时器选项均未开启。");
    }

    internal sealed record Notice(bool IsOpen, bool IsError, string Title, string Message);
}
