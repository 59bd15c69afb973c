using System.Runtime.InteropServices;

namespace RaldeTix.Inspection;

/// <summary>物理内存：已安装容量（固件报告）与当前总量/可用量。</summary>
public static class PhysicalMemoryInspection
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);
    /// <summary>
    /// SetLastError is needed so Read can report the code from Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Field order and types follow MEMORYSTATUSEX, and Length must hold the struct size before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>已安装物理内存字节数；无法读取时为 null。</summary>
    public static ulong? InstalledBytes() => GetPhysicallyInstalledSystemMemory(out var kb) ? kb * 1024 : null;

    public static PhysicalMemoryReadResult Read()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status)
            ? new(new PhysicalMemoryReading(status.TotalPhys, status.AvailPhys), "")
            : new(null, "系统内存状态读取失败（" + Marshal.GetLastPInvokeError() + "）。");
    }
}
