using System.Runtime.InteropServices;

namespace RaldeTix.Native;

/// <summary>系统当前定时器分辨率读取（NtQueryTimerResolution）。</summary>
internal static class ProcessPerf
{
    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint maximum100ns, out uint minimum100ns, out uint current100ns);

    /// <summary>Current resolution in milliseconds, or null when the query fails.</summary>
    internal static double? QueryTimerResolutionMs()
    {
        // The result comes in 100 ns units, so 5000 becomes 0.5 ms. A negative NTSTATUS or a zero
        // current value gives null.
        try { return NtQueryTimerResolution(out _, out _, out var current) >= 0 && current > 0 ? current / 10000.0 : null; }
        catch { return null; }
    }
}
