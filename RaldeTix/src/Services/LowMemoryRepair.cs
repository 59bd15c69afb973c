using RaldeTix.Inspection;

namespace RaldeTix.Services;

internal static class LowMemoryRepairEngine
{
    internal static async Task<OperationResult> RunAsync(ILowMemoryRepairEnvironment env,
        LowMemoryApplyArgs args, CancellationToken token)
    {
        if (!Enum.IsDefined(args.Action)) return OperationResult.Fail("未知的低内存配置项。");
        if (args.RestorePrefetch && args.Action != LowMemoryAction.Prefetch)
            return OperationResult.Fail("此入口仅支持恢复预读取原始配置。");
        token.ThrowIfCancellationRequested();
        // The blocker is checked here and again just before applying, because the awaited read and
        // the checks in between leave time for elevation or game state to change.
        if (env.Blocker() is { } initialBlocker) return OperationResult.Fail(initialBlocker);
        var status = await env.ReadAsync();
        if (!status.IsLowCapacity || !status.CanCheckTarget(args.Action))
            return OperationResult.Fail("物理内存或该项配置未确认，不执行低内存修正。");
        // The fingerprint must equal the one the user confirmed; any difference means the settings
        // changed since detection, so nothing is applied.
        if (args.Fingerprint != status.Fingerprint) return OperationResult.Fail("配置已变化，请重新检测并确认。");
        if (args.RestorePrefetch && !env.HasPrefetchBackup()) return OperationResult.Fail("没有本工具保存的预读取原始备份，未修改。");
        // Needs is nullable, and only an explicit true leads to a change.
        if (!args.RestorePrefetch && status.Needs(args.Action) is not true)
            return OperationResult.Ok("该项已符合建议，无需修改。");
        token.ThrowIfCancellationRequested();
        if (env.Blocker() is { } finalBlocker) return OperationResult.Fail(finalBlocker);
        try
        {
            var applied = args.RestorePrefetch
                ? await env.RestorePrefetchAsync()
                : await env.ApplyAsync(args.Action);
            // For prefetch, a failed restore or an unknown outcome is reported as unconfirmed,
            // with the backup kept and a reboot required, instead of as a plain failure.
            if (!applied.Success) return args.Action == LowMemoryAction.Prefetch && (args.RestorePrefetch || applied.OutcomeUnknown)
                ? Unconfirmed(applied.Message) : applied;
            var verified = await env.ReadAsync();
            if (!verified.IsLowCapacity || !verified.CanCheckTarget(args.Action) ||
                (!args.RestorePrefetch && verified.Needs(args.Action) is not false))
                return Unconfirmed("已提交设置，但复检未通过。");
            if (args.RestorePrefetch)
                return OperationResult.Ok("已按备份恢复预读取配置；当前检测为" +
                    (verified.PrefetchDisabled is true ? "预读取已禁用" : "预读取未全部禁用") +
                    "。请保存工作并手动重启后再检测。", false, true);
        }
        catch (Exception ex)
        {
            // An exception may come after a partial change, so it is reported as unconfirmed
            // rather than as a clean failure.
            return Unconfirmed("步骤未完成：" + ex.Message);
        }
        return OperationResult.Ok("该项配置已复检通过；全部处理后请保存工作并手动重启电脑。", false, true);
    }

    private static OperationResult Unconfirmed(string message) => new()
    {
        Success = false,
        Message = message + " 原始备份保留，请重新核对；未继续后续步骤。",
        OutcomeUnknown = true, RequiresReboot = true
    };
}

public static class LowMemoryRepair
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<OperationResult> RunAsync(LowMemoryApplyArgs args, CancellationToken token)
    {
        // A zero timeout makes a concurrent call fail at once instead of queueing behind the
        // running one.
        if (!await Gate.WaitAsync(0, token)) return OperationResult.Fail("低内存配置正在处理，请等待结束。");
        try { return await LowMemoryRepairEngine.RunAsync(new WindowsEnvironment(), args, token); }
        finally { Gate.Release(); }
    }

    private sealed class WindowsEnvironment : ILowMemoryRepairEnvironment
    {
        public string? Blocker()
        {
            if (!ElevationHelper.IsElevated) return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
            // If game detection throws, it counts as a blocker, so an unknown state never allows
            // changes.
            try { return DeltaForceLocator.IsGameRunning() ? "请先退出三角洲再调整内存配置。" : null; }
            catch { return "无法确认游戏运行状态，未修改。"; }
        }
        public Task<LowMemoryStatus> ReadAsync() => LowMemoryInspection.ReadAsync();
        public bool HasPrefetchBackup() =>
            new SystemTweakInspection().GetBackedUpTweaks().Contains(SystemTweak.PrelaunchOptimization);
        public Task<OperationResult> RestorePrefetchAsync() =>
            new SystemTweakService().RestoreAsync(SystemTweak.PrelaunchOptimization);
        public Task<OperationResult> ApplyAsync(LowMemoryAction action) => action == LowMemoryAction.Prefetch
            ? new SystemTweakService().DisableAsync(SystemTweak.PrelaunchOptimization)
            : new SystemTweakService().EnableMemorySupportAsync(action);
    }
}

internal sealed record MemoryServiceOriginal(int Start, bool Running, int? Delayed);
