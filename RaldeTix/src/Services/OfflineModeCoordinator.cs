using RaldeTix.Services.Backends;

namespace RaldeTix.Services;

/// <summary>
/// 移除旧版脱机模式：排空助手、取得操作锁；需要恢复持久设置时，经 cpuframe 后端恢复登记的
/// CPU Sets 原值，确认交回后删除旧版记录。不恢复时只确认助手已排空，记录保留。
/// </summary>
public sealed class OfflineModeCoordinator
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public async Task<OperationResult> PrepareForRemovalAsync(bool restorePersistentSettings, CancellationToken token = default)
    {
        var store = OfflineModeStateStore.Default;
        // The helper lease is tried once and fails at once, while the operation lock below is
        // waited for up to the timeout.
        var helper = OfflineModeHelperInstanceLease.TryAcquire(store, out var helperError);
        if (helper is null) return OperationResult.Fail("脱机助手未排空：" + helperError);
        OfflineModeExecutionLock? operation = null;
        OfflineRestoreHandover.Leases? leases = null;
        try
        {
            operation = await OfflineModeExecutionLock.WaitAcquireAsync(store, Timeout, token);
            if (operation is null) return OperationResult.Fail("脱机操作锁仍被占用，未移除旧版记录。");
            // The record is read before the Exists check, so an unreadable record fails instead of
            // counting as absent.
            if (!store.TryRead(out var state, out var error)) return OperationResult.Fail(error);
            if (!store.Exists) return OperationResult.Ok("没有旧版脱机记录。");
            if (!restorePersistentSettings) return OperationResult.Ok("脱机助手已排空，旧版脱机记录保留。");
            if (state.CpuSetChanges.Count > 0)
            {
                // The cancel flag and RestoreRequired are saved before the backend call. RunAsync
                // later requires CancelRequested to still be set.
                store.Save(state with { CancelRequested = true, Status = OfflineModeStatus.RestoreRequired });
                var (result, owned) = await OfflineRestoreHandover.RunAsync(store, operation, helper, async t =>
                {
                    await using var caller = new BackendCaller("cpuframe");
                    return BackendResults.Map(await caller.InvokeAsync("cpuframe.offline.restore", null, null, t), "脱机 CPU Sets 恢复");
                }, Timeout, token);
                // RunAsync has released both leases; only the ones it hands back are still held.
                operation = null; helper = null;
                // A null owned means the handover was not confirmed. The record stays and no
                // leases are held.
                if (owned is null) return result;
                leases = owned;
            }
            // The delete runs while the leases are held: the re-acquired ones, or the originals
            // when no CPU Sets needed restoring.
            store.Delete();
            return OperationResult.Ok("旧版脱机记录已恢复并移除。");
        }
        finally
        {
            leases?.Dispose();
            operation?.Dispose();
            helper?.Dispose();
        }
    }
}
