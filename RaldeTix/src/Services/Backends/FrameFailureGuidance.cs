namespace RaldeTix.Services.Backends;

/// <summary>帧格（cpuframe）记录的补充说明：按原命令说明可能残留的状态。其他模块无补充。</summary>
internal static class FrameFailureGuidance
{
    internal static IReadOnlyList<BackendRecoveryAdvice> ForReview(BackendUnconfirmedStore.Review review)
    {
        // Only cpuframe records get guidance. Other modules, and cpuframe commands not listed
        // below, yield an empty list.
        if (review.Module != "cpuframe") return [];
        // Commands are matched by exact, case-sensitive string, so a renamed command silently
        // falls through to the empty default.
        return review.Command switch
        {
            "cpuframe.power.lock" or "cpuframe.power.unlock" or "cpuframe.gamepower.apply" or "cpuframe.power.preserve" =>
            [
                new("电源计划可能仍被锁定",
                    "原操作涉及帧格电源计划锁定或游戏电源设置，结束前可能未恢复原电源计划。",
                    "1. 完整恢复会按备份还原电源计划并解除锁定。\n2. 恢复后可在 Windows “电源选项”中确认当前计划。")
            ],
            "cpuframe.tweaks.apply" or "cpuframe.tweaks.revert" =>
            [
                new("帧格系统调整可能未还原",
                    "原操作修改了帧格相关的系统设置，结束前可能只完成了一部分。",
                    "1. 完整恢复会按原值备份逐项还原。\n2. 部分项目需要重启后才完全生效。")
            ],
            "cpuframe.monitor.start" or "cpuframe.priority.apply" or "cpuframe.affinity.apply" or "cpuframe.restore" =>
            [
                new("游戏进程设置只在运行期间有效",
                    "优先级、亲和性和 EcoQoS 只作用于当时运行的游戏进程，游戏退出后即失效。",
                    "1. 先完全退出游戏。\n2. 再执行完整恢复，复核其余帧格状态。")
            ],
            _ => []
        };
    }
}
