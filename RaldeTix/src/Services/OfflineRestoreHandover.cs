/*
 * Runs a restore call after releasing the caller's operation and helper locks, then takes both
 * locks again and rechecks the stored state before handing the locks back. The helper lease is
 * polled every 50 ms until the timeout, and then the execution lock is awaited with the same
 * timeout, so the total wait can reach twice the timeout. Any failed check or exception returns a
 * failure with no leases. The finally block disposes whatever was acquired but not handed over.
 */
using System.Diagnostics;

namespace RaldeTix.Services;

internal static class OfflineRestoreHandover
{
    internal static async Task<(RaldeTix.Models.OperationResult Result, Leases? Leases)> RunAsync(OfflineModeStateStore store, OfflineModeExecutionLock operation, OfflineModeHelperInstanceLease helper, Func<CancellationToken, Task<RaldeTix.Models.OperationResult>> invoke, TimeSpan timeout, CancellationToken token)
    {
        // Both incoming locks are released before invoke runs; fresh leases are acquired
        // afterwards instead of reusing these.
        operation.Dispose(); helper.Dispose();
        OfflineModeHelperInstanceLease? ownedHelper = null; OfflineModeExecutionLock? ownedOperation = null; string? helperError = null;
        try
        {
            var result = await invoke(token);
            if (!result.Success) return (result, null);
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout) { token.ThrowIfCancellationRequested(); ownedHelper = OfflineModeHelperInstanceLease.TryAcquire(store, out helperError); if (ownedHelper is not null) break; await Task.Delay(TimeSpan.FromMilliseconds(50), token); }
            if (ownedHelper is null) return (RaldeTix.Models.OperationResult.Fail("恢复后助手锁未排空，未更新模式状态。"), null);
            ownedOperation = await OfflineModeExecutionLock.WaitAcquireAsync(store, timeout, token);
            if (ownedOperation is null) return (RaldeTix.Models.OperationResult.Fail("恢复后操作锁未排空，未更新模式状态。"), null);
            token.ThrowIfCancellationRequested();
            // The state must have no CPU set changes, a pending cancel request and
            // BackendReceiptPendingOwnerSync status.
            if (!store.TryRead(out var state, out var readError) || state!.CpuSetChanges.Count != 0 || !state.CancelRequested || state.Status != OfflineModeStatus.BackendReceiptPendingOwnerSync) return (RaldeTix.Models.OperationResult.Fail("恢复记录或模式状态复核未通过：" + readError), null);
            // Nulling the locals passes ownership to the returned Leases, so the finally block
            // leaves them held.
            var leases = new Leases(ownedHelper, ownedOperation); ownedHelper = null; ownedOperation = null;
            return (result, leases);
        }
        catch (Exception ex) { return (RaldeTix.Models.OperationResult.Fail("后端恢复交接未确认：" + ex.Message + "；原值记录保留。"), null); }
        finally { ownedOperation?.Dispose(); ownedHelper?.Dispose(); }
    }
    internal sealed record Leases(OfflineModeHelperInstanceLease Helper, OfflineModeExecutionLock Operation) : IDisposable
    { public void Dispose() { Operation.Dispose(); Helper.Dispose(); } }
}
