using System.Runtime.InteropServices;

namespace RaldeTix.Native;

/// <summary>
/// 物理内存读数与待备列表清空（NtSetSystemInformation，需 SeProfileSingleProcessPrivilege）。
/// </summary>
public static class MemoryPurge
{
    /// <summary>
    /// LoadPercent is MemoryLoad exactly as the OS reports it.
    /// </summary>
    public sealed record MemorySnapshot(ulong TotalPhys, ulong AvailPhys, uint LoadPercent)
    {
        /// <summary>可用占总量的比例（0–1）；总量未知时为 0。</summary>
        public double AvailRatio => TotalPhys == 0 ? 0 : (double)AvailPhys / TotalPhys;
    }

    public sealed record PurgeResult(bool Success, string Message, long FreedBytes);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryListInformation
    {
        public nuint ZeroPageCount, FreePageCount, ModifiedPageCount, ModifiedNoWritePageCount, BadPageCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public nuint[] PageCountByPriority;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public nuint[] RepurposedPagesByPriority;
        public nuint ModifiedPageCountPageFile;
    }

    /// <summary>
    /// Pack = 4 puts Luid at offset 4 and Attributes at 12, giving the 16-byte one-entry
    /// TOKEN_PRIVILEGES layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int kind, ref int command, int length);
    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int kind, ref MemoryListInformation info, int length, out int returned);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returned);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();

    /// <summary>读取失败时返回全 0 的快照，调用方以 TotalPhys == 0 判定失败。</summary>
    public static MemorySnapshot QueryMemory()
    {
        // Length must hold the struct size before the call, or the call fails.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? new(status.TotalPhys, status.AvailPhys, status.MemoryLoad) : new(0, 0, 0);
    }

    /// <summary>
    /// Each unit is used from its own size upward. 1610612736 gives "1.5 GB", and 512 gives "0.5
    /// KB".
    /// </summary>
    public static string FormatBytes(ulong bytes) => bytes switch
    {
        >= 1UL << 30 => $"{bytes / (double)(1UL << 30):0.0} GB",
        >= 1UL << 20 => $"{bytes / (double)(1UL << 20):0.0} MB",
        _ => $"{bytes / 1024d:0.0} KB",
    };

    /// <summary>空闲与零页合计字节数；作为清空前后的差值基准。</summary>
    private static long FreeBytes()
    {
        var info = new MemoryListInformation { PageCountByPriority = new nuint[8], RepurposedPagesByPriority = new nuint[8] };
        int status = NtQuerySystemInformation(SystemMemoryListInformation, ref info, Marshal.SizeOf<MemoryListInformation>(), out _);
        if (status != 0) throw new InvalidOperationException($"读取内存列表失败（NTSTATUS 0x{status:x8}）。");
        // Pages times page size. For example, 100000 pages × 4096 gives 409600000 bytes.
        return (long)(info.ZeroPageCount + info.FreePageCount) * Environment.SystemPageSize;
    }

    private static void EnableProfilePrivilege()
    {
        // The token is opened with adjust-privileges and query access, which AdjustTokenPrivileges
        // needs.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out var token)) throw new System.ComponentModel.Win32Exception();
        try
        {
            if (!LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out var luid)) throw new System.ComponentModel.Win32Exception();
            // Attributes = 2 enables the privilege.
            var state = new TokenPrivilege { Count = 1, Luid = luid, Attributes = 2 };
            // AdjustTokenPrivileges 成功但未分配全部特权时 LastError 为 1300。
            if (!AdjustTokenPrivileges(token, false, ref state, 0, 0, 0) || Marshal.GetLastWin32Error() == 1300)
                throw new UnauthorizedAccessException("缺少 SeProfileSingleProcessPrivilege，请以管理员身份运行。");
        }
        finally { CloseHandle(token); }
    }

    public static PurgeResult PurgeStandbyList()
    {
        try
        {
            // Privilege errors throw here, and the catch below turns them into a failed result.
            EnableProfilePrivilege();
            // The baseline is taken right before the purge so the difference covers only this
            // call.
            long before = FreeBytes();
            int command = MemoryPurgeStandbyList;
            int status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
            // Any nonzero NTSTATUS is treated as failure and shown in hex.
            if (status != 0) return new(false, $"清空待备内存列表失败（NTSTATUS 0x{status:x8}）。", 0);
            // Other processes can allocate in between, so freed may be negative. The message
            // clamps it to 0, but FreedBytes keeps the raw difference.
            long freed = FreeBytes() - before;
            return new(true, $"已清空待备内存列表，空闲内存增加 {FormatBytes((ulong)Math.Max(0L, freed))}。", freed);
        }
        catch (Exception ex) { return new(false, "清空待备内存列表失败：" + ex.Message, 0); }
    }
}
