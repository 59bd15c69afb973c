using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Services.Backends;

/// <summary>ToolHelp 进程快照：名称、PID、父 PID 与创建时间（UTC ticks；无法打开的进程记 0）。</summary>
internal static class BackendNativeProcessSnapshot
{
    private const uint Th32csSnapProcess = 0x2;
    /// <summary>
    /// The limited query right is enough for GetProcessTimes.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// Field order and sizes must match PROCESSENTRY32W; the Unicode 260-char buffer holds the
    /// executable name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(SafeFileHandle snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(SafeFileHandle snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited,
        out long kernel, out long user);

    internal static IReadOnlyList<BackendProcessTree.Entry> Read()
    {
        using var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "进程快照创建失败。");
        var entries = new List<BackendProcessTree.Entry>();
        // dwSize must be set before the first call, or Process32FirstW fails.
        var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
        if (!Process32FirstW(snapshot, ref entry))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "进程快照读取失败。");
        // Process32FirstW already filled the first entry; a false from Process32NextW ends the
        // list, errors included.
        do
        {
            var pid = (int)entry.th32ProcessID;
            // The start time is stored beside the PID because PIDs can be reused after a process
            // exits.
            entries.Add(new BackendProcessTree.Entry(entry.szExeFile, pid, (int)entry.th32ParentProcessID, StartTicks(pid)));
        } while (Process32NextW(snapshot, ref entry));
        return entries;
    }

    private static long StartTicks(int pid)
    {
        if (pid <= 0) return 0;
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // Any open or query failure, or a zero creation time, gives 0 rather than an exception.
        return !process.IsInvalid && GetProcessTimes(process, out var created, out _, out _, out _) && created > 0
            ? DateTime.FromFileTimeUtc(created).Ticks : 0;
    }
}
