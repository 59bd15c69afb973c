using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RaldeTix.Services;

/// <summary>
/// 按旧版脱机记录把进程默认 CPU Sets 恢复为原值；已退出或 PID 被复用的进程不再触碰。
/// 全部处理后清空原值列表，并把记录交回主程序同步（BackendReceiptPendingOwnerSync）。
/// </summary>
internal sealed class OfflineCpuSetScheduler
{
    /// <summary>
    /// Only the limited set-information access right is requested, which is what
    /// SetProcessDefaultCpuSets is given.
    /// </summary>
    private const uint ProcessSetLimitedInformation = 0x2000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(nint process, uint[]? cpuSetIds, uint count);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public OperationResult RestoreRecordedAssignments(CancellationToken token) =>
        RestoreRecordedAssignments(OfflineModeStateStore.Default, token);

    internal OperationResult RestoreRecordedAssignments(OfflineModeStateStore store, CancellationToken token)
    {
        if (!store.TryRead(out var state, out var error)) return OperationResult.Fail(error);
        var remaining = new List<OfflineCpuSetChange>();
        var restored = 0;
        foreach (var change in state.CpuSetChanges)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var process = Process.GetProcessById(change.Pid);
                // Comparing start times in UTC ticks skips a process whose PID was reused. Such an
                // entry, like an exited one, is dropped from the record.
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != change.StartTimeUtcTicks) continue;
                var handle = OpenProcess(ProcessSetLimitedInformation, false, change.Pid);
                // If the process cannot be opened, the entry is kept for a later attempt.
                if (handle == 0) { remaining.Add(change); continue; }
                try
                {
                    // An empty original means no default CPU Sets were set, so null with a count
                    // of 0 clears the assignment.
                    var ids = change.OriginalCpuSetIds.Length == 0 ? null : change.OriginalCpuSetIds;
                    if (SetProcessDefaultCpuSets(handle, ids, (uint)change.OriginalCpuSetIds.Length)) restored++;
                    else remaining.Add(change);
                }
                finally { CloseHandle(handle); }
            }
            catch (ArgumentException) { }
            catch (Exception) { remaining.Add(change); }
        }
        // Any kept entry leaves the status unchanged, so the handover check cannot pass until
        // every entry is restored.
        if (remaining.Count > 0)
        {
            store.Save(state with { CpuSetChanges = remaining });
            return OperationResult.Fail($"仍有 {remaining.Count} 个进程的 CPU Sets 未恢复，记录保留。");
        }
        store.Save(state with { CpuSetChanges = [], Status = OfflineModeStatus.BackendReceiptPendingOwnerSync });
        return OperationResult.Ok($"已恢复 {restored} 个进程的 CPU Sets 原值；已退出的进程无需恢复。");
    }
}
