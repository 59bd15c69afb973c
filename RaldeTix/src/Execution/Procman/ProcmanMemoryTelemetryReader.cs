using System.Runtime.InteropServices;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>GlobalMemoryStatusEx 读数：物理内存总量、可用量、负载百分比与提交量。</summary>
internal static class ProcmanMemoryTelemetryReader
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    internal static ProcmanMemoryTelemetry? Read()
    {
        // GlobalMemoryStatusEx requires Length to be set to the struct size first, and the fields
        // must stay in native order.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // A zero physical total is treated as a failed read, so callers get null rather than zero
        // totals.
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return null;
        // Commit in use is page-file total minus available, e.g. 24 GB − 10 GB = 14 GB.
        return new(status.TotalPhys, status.AvailPhys, status.MemoryLoad, status.TotalPageFile - status.AvailPageFile, status.TotalPageFile);
    }

    internal static uint? ReadPressure() => Read()?.LoadPercent;
}
