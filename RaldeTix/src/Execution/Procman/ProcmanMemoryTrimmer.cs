using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>逐进程工作集回收（EmptyWorkingSet）：打开句柄后先复核身份，再请求回收并回读工作集。</summary>
internal static class ProcmanMemoryTrimmer
{
    /// <summary>
    /// All four rights are requested in one open; if any one is refused, the open fails and the
    /// process is skipped.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000, SetQuota = 0x0100, QueryInformation = 0x0400, VmRead = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryCounters
    {
        public uint Size, PageFaultCount;
        public nuint PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "K32EmptyWorkingSet")] private static extern bool EmptyWorkingSet(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "K32GetProcessMemoryInfo")] private static extern bool GetProcessMemoryInfo(SafeProcessHandle process, out MemoryCounters counters, uint size);

    /// <summary>
    /// The outcome is skipped, failed or completed. Working-set sizes are in bytes, and each is
    /// null when its query fails.
    /// </summary>
    internal static ProcmanMemoryTrimItem Trim(ProcmanProcessIdentity identity, Func<bool> allowed)
    {
        var name = Path.GetFileName(identity.ExecutablePath);
        using var handle = OpenProcess(QueryLimitedInformation | QueryInformation | SetQuota | VmRead, false, identity.Pid);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            // Error 5 is access denied, which is reported as a plain permission skip rather than a
            // failure.
            return new(identity.Pid, name, "skipped", error == 5 ? "权限不足，已跳过。" : "无法打开进程：" + new Win32Exception(error).Message);
        }
        // The identity is checked on the handle that will be trimmed, so a reused PID is skipped.
        if (!ProcmanIdentity.Matches(handle, identity)) return new(identity.Pid, name, "skipped", "进程已退出或身份变化，已跳过。");
        // The caller's condition is checked again right before trimming, after the identity check,
        // so a change in the meantime stops the request.
        if (!allowed()) return new(identity.Pid, name, "skipped", "回收条件已变化，未操作。");
        // Before and after are read on the same handle, so both figures describe one process
        // instance.
        var before = WorkingSet(handle);
        if (!EmptyWorkingSet(handle))
            return new(identity.Pid, name, "failed", "工作集回收请求失败：" + new Win32Exception(Marshal.GetLastWin32Error()).Message, before);
        var after = WorkingSet(handle);
        return new(identity.Pid, name, "completed", "工作集已回收。", before, after);
    }

    /// <summary>
    /// A failed counters query gives null, never zero, so a missing reading is not mistaken for an
    /// empty working set.
    /// </summary>
    private static long? WorkingSet(SafeProcessHandle handle)
        => GetProcessMemoryInfo(handle, out var counters, (uint)Marshal.SizeOf<MemoryCounters>()) ? (long)counters.WorkingSetSize : null;
}
