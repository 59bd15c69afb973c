/*
 * Restores recorded offline CPU Sets assignments only after a chain of guards passes: elevation, a
 * helper-instance lease, the offline execution lock, a stored state that is cancelled and awaiting
 * restore, proof that the registered helper has exited, and all automatic scheduling settings
 * switched off. Apart from cancellation, each failed guard returns a failed OperationResult with a
 * message rather than throwing. The public overload supplies defaults, while the internal one
 * accepts substitute elevation and restore delegates.
 */
using System.Diagnostics;

namespace RaldeTix.Services;

public static class OfflineCpuSetRecovery
{
    public static Task<OperationResult> RestoreAsync(CancellationToken token = default)
        => RestoreAsync(
            OfflineModeStateStore.Default,
            TimeSpan.FromSeconds(5),
            token,
            null,
            null);

    internal static async Task<OperationResult> RestoreAsync(
        OfflineModeStateStore store,
        TimeSpan timeout,
        CancellationToken token,
        Func<bool>? elevated = null,
        Func<OperationResult>? restore = null)
    {
        if (!(elevated ?? (() => ElevationHelper.IsElevated))())
        {
            return OperationResult.Fail("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        }

        string helperError = "";
        using var helperLease = OfflineModeHelperInstanceLease.TryAcquire(store, out helperError);
        if (helperLease is null)
        {
            return OperationResult.Fail("脱机助手未排空：" + helperError);
        }
        // A null lock after waiting up to the timeout is treated as the lock still being held.
        using var @lock = await OfflineModeExecutionLock.WaitAcquireAsync(store, timeout, token);
        if (@lock is null)
        {
            return OperationResult.Fail("脱机操作锁仍被占用，未执行恢复。");
        }
        token.ThrowIfCancellationRequested();
        if (!store.TryRead(out var state, out string error))
        {
            return OperationResult.Fail(error);
        }
        if (!state.CancelRequested || state.Status != OfflineModeStatus.RestoreRequired)
        {
            return OperationResult.Fail("未进入取消并待恢复状态，拒绝脱机 CPU Sets 恢复。");
        }
        int? helperId = state.HelperProcessId;
        // Checking both the PID and the start time avoids mistaking a process that reused the ID
        // for the helper, while an ArgumentException from GetProcessById means no such process
        // exists, so the helper counts as exited.
        if (helperId is not null && state.HelperStartTimeUtcTicks is { } helperTicks)
        {
            try
            {
                using var helper = Process.GetProcessById(helperId.Value);
                if (!helper.HasExited &&
                    helper.StartTime.ToUniversalTime().Ticks == helperTicks)
                {
                    return OperationResult.Fail("登记的脱机助手仍在运行，未执行恢复。");
                }
            }
            catch (ArgumentException) { }
            catch (Exception ex)
            {
                return OperationResult.Fail("无法确认登记助手已退出：" + ex.Message);
            }
        }
        var settings = AppSettingsStore.Read();
        if (settings.FrameModeActive ||
            settings.GamePriorityEnabled ||
            settings.GameAffinityRuleEnabled ||
            settings.SingleCcdExcludeCpu0Enabled ||
            settings.DualCcdImmediateEnabled)
        {
            return OperationResult.Fail("普通帧格或 CPU 自动调度未停用，拒绝并发恢复。");
        }
        var result = (restore ?? (() => new OfflineCpuSetScheduler()
            .RestoreRecordedAssignments(token)))();
        // The result is logged whether it succeeded or failed, then returned unchanged.
        Log.Info("后端脱机 CPU Sets 恢复：success=" + result.Success + ", message=" + result.Message);
        return result;
    }
}
