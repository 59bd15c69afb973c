using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Native;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 逐进程调度属性的原生读写（优先级、亲和性、CPU 集合、动态提升、I/O、内存、GPU 调度、效率模式、
/// 按应用 GPU 首选项）。每次写入后回读，回读值作为结果返回；失败只返回原因，不抛出。
/// </summary>
public static class ProcmanCapabilities
{
    private const uint QueryLimitedInformation = 0x1000, QueryInformation = 0x0400, SetInformation = 0x0200, Synchronize = 0x00100000;
    private const int ProcessIoPriorityClass = 33; // PROCESSINFOCLASS.ProcessIoPriority
    private const int ProcessMemoryPriorityClass = 0; // PROCESS_INFORMATION_CLASS.ProcessMemoryPriority
    /// <summary>
    /// The index equals the native I/O priority value 0..3, so IoNames[value] and
    /// IoPriorityFromName convert in both directions.
    /// </summary>
    private static readonly string[] IoNames = ["VeryLow", "Low", "Normal", "High"];

    /// <summary>
    /// Mirrors the native GROUP_AFFINITY layout: the mask, the group, then three reserved words.
    /// The field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GroupAffinity { public nuint Mask; public ushort Group; public ushort Reserved0, Reserved1, Reserved2; }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetPriorityClass(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetPriorityClass(SafeProcessHandle process, uint priority);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessAffinityMask(SafeProcessHandle process, out nuint processMask, out nuint systemMask);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessAffinityMask(SafeProcessHandle process, nuint mask);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessGroupAffinity(SafeProcessHandle process, ref ushort count, [Out] ushort[] groups);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessDefaultCpuSetMasks(SafeProcessHandle process, [Out] GroupAffinity[]? masks, ushort count, out ushort required);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessDefaultCpuSetMasks(SafeProcessHandle process, GroupAffinity[]? masks, ushort count);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessPriorityBoost(SafeProcessHandle process, out bool disabled);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessPriorityBoost(SafeProcessHandle process, bool disable);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessInformation(SafeProcessHandle process, int infoClass, ref uint info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessInformation(SafeProcessHandle process, int infoClass, ref uint info, int size);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass, ref int info, int size, out uint length);
    [DllImport("ntdll.dll")] private static extern int NtSetInformationProcess(SafeProcessHandle process, int infoClass, ref int info, int size);
    [DllImport("gdi32.dll")] private static extern int D3DKMTGetProcessSchedulingPriorityClass(SafeProcessHandle process, out int priority);
    [DllImport("gdi32.dll")] private static extern int D3DKMTSetProcessSchedulingPriorityClass(SafeProcessHandle process, int priority);

    /// <summary>CPU 集合组掩码需要 Windows 11 / Server 2022（build 20348）及以上。</summary>
    internal static bool CpuSetMasksSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    /// <summary>
    /// Holds an open handle to the verified instance for the duration of an operation, so its PID
    /// cannot be reused meanwhile. A writable pin also proves set-information access up front.
    /// </summary>
    internal static IDisposable Pin(ProcmanProcessIdentity identity, bool writable = false, bool takeover = false)
    {
        // A writable or takeover pin also requests set access, so a missing right fails here and
        // not at the first write. Synchronize lets the handle be waited on.
        var handle = OpenProcess(QueryLimitedInformation | Synchronize | (writable || takeover ? SetInformation : 0), false, identity.Pid);
        if (handle.IsInvalid)
        {
            // The error is captured before Dispose so that it still describes the failed open.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException("无法打开目标进程：" + new Win32Exception(error).Message);
        }
        if (!ProcmanIdentity.Matches(handle, identity))
        {
            handle.Dispose();
            throw new IOException("进程已退出或 PID 已复用，未操作新进程。");
        }
        // The process handle itself is the pin. Disposing the returned object releases it.
        return handle;
    }

    // ---------- CPU 优先级 ----------
    internal static ProcmanCapabilityResult ReadPriority(int pid) => With(pid, false, h =>
    {
        var value = GetPriorityClass(h);
        // GetPriorityClass returns 0 on failure. On success the text is the enum name, for example
        // "High", which SetPriority compares with priority.ToString().
        return value == 0 ? Win32Failure("读取优先级") : ProcmanCapabilityResult.Success(((ProcessPriorityClass)(int)value).ToString());
    });

    internal static ProcmanCapabilityResult SetPriority(int pid, ProcessPriorityClass priority) => With(pid, true, h =>
        !SetPriorityClass(h, (uint)priority) ? Win32Failure("设置优先级") : ReadBack(ReadPriority(pid), priority.ToString()));

    // ---------- 亲和性 ----------
    internal static ProcmanCapabilityResult ReadAffinity(int pid) => With(pid, false, h =>
    {
        // Null means the call failed or the threads span more than one group.
        var group = ProcessGroup(h);
        if (group is null) return ProcmanCapabilityResult.Failure("进程线程分布在多个处理器组，无法以单组掩码确认亲和性。");
        if (!GetProcessAffinityMask(h, out var mask, out _)) return Win32Failure("读取亲和性");
        // The mask is only meaningful together with its group, so the text carries both.
        return ProcmanCapabilityResult.Success(ProcmanTopology.Describe([new(group.Value, (ulong)mask)]));
    });

    internal static ProcmanCapabilityResult SetAffinity(int pid, IReadOnlyList<ProcmanGroupMaskValue> masks) => With(pid, true, h =>
    {
        var group = ProcessGroup(h);
        // A process affinity mask addresses only the process's own group; multi-group selections
        // must use CPU sets instead.
        if (group is null || masks.Count != 1 || masks[0].Group != group.Value || masks[0].Mask == 0)
            return ProcmanCapabilityResult.Failure("亲和性只能设置进程所在处理器组的一个非空掩码；跨组请使用 CPU 集合。");
        // Both sides of the readback pass through ProcmanTopology.Describe, so the texts match
        // only when group and mask are identical.
        return !SetProcessAffinityMask(h, (nuint)masks[0].Mask) ? Win32Failure("设置亲和性") : ReadBack(ReadAffinity(pid), ProcmanTopology.Describe(masks));
    });

    /// <summary>Restores the full system mask of the process's group.</summary>
    internal static ProcmanCapabilityResult ClearAffinity(int pid) => With(pid, true, h =>
    {
        var group = ProcessGroup(h);
        // The system mask is every processor of the group. The result is the new reading, which is
        // not compared with an expected value.
        if (group is null || !GetProcessAffinityMask(h, out _, out var system)) return Win32Failure("读取系统亲和性");
        return !SetProcessAffinityMask(h, system) ? Win32Failure("解除亲和性") : ReadAffinity(pid);
    });

    private static ushort? ProcessGroup(SafeProcessHandle handle)
    {
        // There is room for four groups, and count returns the real number. A process in more
        // groups makes the call fail and also yields null.
        ushort count = 4;
        var groups = new ushort[count];
        if (!GetProcessGroupAffinity(handle, ref count, groups) || count != 1) return null;
        return groups[0];
    }

    // ---------- CPU 集合 ----------
    internal static ProcmanCapabilityResult ReadCpuSet(int pid)
    {
        if (!CpuSetMasksSupported) return ProcmanCapabilityResult.Failure("本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）。");
        return With(pid, false, h =>
        {
            // The first call passes no buffer and only asks for the required count. Error 122
            // (insufficient buffer) is the expected outcome when masks exist.
            if (!GetProcessDefaultCpuSetMasks(h, null, 0, out var required))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 122) return ProcmanCapabilityResult.Failure("读取 CPU 集合失败：" + new Win32Exception(error).Message);
            }
            // A required count of 0 means the process has no default CPU set.
            if (required == 0) return ProcmanCapabilityResult.Success("(系统默认)");
            var masks = new GroupAffinity[required];
            if (!GetProcessDefaultCpuSetMasks(h, masks, required, out required)) return Win32Failure("读取 CPU 集合");
            // Only the count the second call reports is used, and empty masks are skipped.
            return ProcmanCapabilityResult.Success(ProcmanTopology.Describe(masks.Take(required).Where(m => m.Mask != 0).Select(m => new ProcmanGroupMaskValue(m.Group, (ulong)m.Mask))));
        });
    }

    /// <summary>An empty list clears the default CPU set, which returns the process to the system default.</summary>
    internal static ProcmanCapabilityResult SetCpuSet(int pid, IReadOnlyList<ProcmanGroupMaskValue> masks)
    {
        if (!CpuSetMasksSupported) return ProcmanCapabilityResult.Failure("本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）。");
        return With(pid, true, h =>
        {
            var native = masks.Select(m => new GroupAffinity { Group = m.Group, Mask = (nuint)m.Mask }).ToArray();
            // An empty selection is passed as null with count 0, which clears the default set.
            if (!SetProcessDefaultCpuSetMasks(h, native.Length == 0 ? null : native, (ushort)native.Length)) return Win32Failure("设置 CPU 集合");
            return ReadBack(ReadCpuSet(pid), masks.Count == 0 ? "(系统默认)" : ProcmanTopology.Describe(masks));
        });
    }

    // ---------- 动态提升 ----------
    /// <summary>Value is "True" when dynamic boost is enabled.</summary>
    internal static ProcmanCapabilityResult ReadPriorityBoost(int pid) => With(pid, false, h =>
        GetProcessPriorityBoost(h, out var disabled) ? ProcmanCapabilityResult.Success((!disabled).ToString()) : Win32Failure("读取动态提升"));

    internal static ProcmanCapabilityResult SetPriorityBoost(int pid, bool enableBoost) => With(pid, true, h =>
        !SetProcessPriorityBoost(h, !enableBoost) ? Win32Failure("设置动态提升") : ReadBack(ReadPriorityBoost(pid), enableBoost.ToString()));

    // ---------- I/O 优先级 ----------
    /// <summary>Returns 0..3 for VeryLow/Low/Normal/High (case-insensitive) and -1 for anything else.</summary>
    internal static int IoPriorityFromName(string name) => Array.FindIndex(IoNames, n => n.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static ProcmanCapabilityResult ReadIoPriority(int pid) => With(pid, false, h =>
    {
        int value = 0;
        // NTSTATUS 0 is success; any other status is reported in hexadecimal.
        var status = NtQueryInformationProcess(h, ProcessIoPriorityClass, ref value, sizeof(int), out _);
        if (status != 0) return ProcmanCapabilityResult.Failure($"读取 I/O 优先级失败：NTSTATUS 0x{status:X8}");
        // Values outside 0..3 fail and are not clamped, because SetIoPriority could not write them
        // back.
        return value is >= 0 and <= 3 ? ProcmanCapabilityResult.Success(IoNames[value]) : ProcmanCapabilityResult.Failure($"I/O 优先级值 {value} 超出可恢复范围。");
    });

    internal static ProcmanCapabilityResult SetIoPriority(int pid, int value)
    {
        // This is checked before any handle is opened, which also keeps IoNames[value] in range.
        if (value is < 0 or > 3) return ProcmanCapabilityResult.Failure("I/O 优先级档位不合法。");
        return With(pid, true, h =>
        {
            var status = NtSetInformationProcess(h, ProcessIoPriorityClass, ref value, sizeof(int));
            return status != 0 ? ProcmanCapabilityResult.Failure($"设置 I/O 优先级失败：NTSTATUS 0x{status:X8}") : ReadBack(ReadIoPriority(pid), IoNames[value]);
        });
    }

    // ---------- 内存优先级 ----------
    internal static ProcmanCapabilityResult ReadMemoryPriority(int pid) => With(pid, false, h =>
    {
        uint value = 0;
        return GetProcessInformation(h, ProcessMemoryPriorityClass, ref value, sizeof(uint)) ? ProcmanCapabilityResult.Success(value.ToString()) : Win32Failure("读取内存优先级");
    });

    internal static ProcmanCapabilityResult SetMemoryPriority(int pid, int value)
    {
        // Only levels 1..5 are written; anything else fails before the process is opened.
        if (value is < 1 or > 5) return ProcmanCapabilityResult.Failure("内存优先级档位不合法。");
        return With(pid, true, h =>
        {
            // A copy is made because the native call takes the value by reference.
            uint native = (uint)value;
            return !SetProcessInformation(h, ProcessMemoryPriorityClass, ref native, sizeof(uint)) ? Win32Failure("设置内存优先级") : ReadBack(ReadMemoryPriority(pid), value.ToString());
        });
    }

    // ---------- GPU 调度优先级（D3DKMT） ----------
    public static ProcmanCapabilityResult ReadGpuPriority(int pid) => With(pid, false, h =>
    {
        try
        {
            // If gdi32 lacks the export, EntryPointNotFoundException is thrown on this first call
            // and turned into a failure.
            var status = D3DKMTGetProcessSchedulingPriorityClass(h, out var value);
            return status != 0 ? ProcmanCapabilityResult.Failure($"读取 GPU 调度优先级失败：NTSTATUS 0x{status:X8}") : ProcmanCapabilityResult.Success(value.ToString());
        }
        catch (EntryPointNotFoundException) { return ProcmanCapabilityResult.Failure("系统未提供 D3DKMT GPU 调度接口。"); }
    });

    internal static ProcmanCapabilityResult SetGpuPriority(int pid, int value)
    {
        // The realtime class (5) is never written.
        if (value is < 0 or > 4) return ProcmanCapabilityResult.Failure("GPU 调度档位不合法（实时档位不开放）。");
        return With(pid, true, h =>
        {
            try
            {
                var status = D3DKMTSetProcessSchedulingPriorityClass(h, value);
                return status != 0 ? ProcmanCapabilityResult.Failure($"设置 GPU 调度优先级失败：NTSTATUS 0x{status:X8}") : ReadBack(ReadGpuPriority(pid), value.ToString());
            }
            catch (EntryPointNotFoundException) { return ProcmanCapabilityResult.Failure("系统未提供 D3DKMT GPU 调度接口。"); }
        });
    }

    // ---------- 效率模式（EcoQoS，电源节流 EXECUTION_SPEED 位） ----------
    /// <summary>Value is "eco:{control bit}:{state bit}".</summary>
    internal static ProcmanCapabilityResult ReadEcoQos(int pid) => With(pid, false, h =>
    {
        var state = ProcessPowerThrottling.Read(h);
        // This text is what RestoreEcoQos later parses, and that parser accepts only 0 or 1 in
        // each number field.
        return ProcmanCapabilityResult.Success($"eco:{state.ControlMask & ProcessPowerThrottling.ExecutionSpeed}:{state.StateMask & ProcessPowerThrottling.ExecutionSpeed}");
    });

    /// <summary>
    /// Disabling keeps the bit controlled but off, so the process is explicitly out of efficiency
    /// mode and not left to the system's choice.
    /// </summary>
    internal static ProcmanCapabilityResult SetEcoQos(int pid, bool enabled) => WriteEco(pid, 1, enabled ? 1u : 0u);

    internal static ProcmanCapabilityResult RestoreEcoQos(int pid, string original)
    {
        var parts = original.Split(':');
        // A malformed record or any field above 1 fails and nothing is written; no default is
        // guessed.
        if (parts.Length != 3 || parts[0] != "eco" || !uint.TryParse(parts[1], out var control) || !uint.TryParse(parts[2], out var state) || control > 1 || state > 1)
            return ProcmanCapabilityResult.Failure("原效率模式记录无法解析，未猜默认值。");
        return WriteEco(pid, control, state);
    }

    private static ProcmanCapabilityResult WriteEco(int pid, uint control, uint state) => With(pid, true, h =>
    {
        var current = ProcessPowerThrottling.Read(h);
        // Only the execution-speed bit is changed; the other throttling bits keep their values.
        var bit = ProcessPowerThrottling.ExecutionSpeed;
        // Multiplying by the bit yields either the bit or 0 for each mask.
        ProcessPowerThrottling.Write(h, (current.ControlMask & ~bit) | (control * bit), (current.StateMask & ~bit) | (state * bit));
        // The expected state is masked by control, so restoring "eco:0:1" expects "eco:0:0".
        return ReadBack(ReadEcoQos(pid), $"eco:{control}:{state & control}");
    });

    // ---------- GPU 首选项（按应用，注册表） ----------
    internal static int GpuPreferenceFromName(string name) => name?.Trim() switch
    {
        "Windows 默认" or "默认" or "Default" => 0,
        "省电" or "PowerSaving" => 1,
        "高性能" or "HighPerformance" => 2,
        _ => -1,
    };

    /// <summary>
    /// Inverse of GpuPreferenceFromName for 0..2; any other value reads as "未知".
    /// </summary>
    internal static string GpuPreferenceName(int value) => value switch { 0 => "Windows 默认", 1 => "省电", 2 => "高性能", _ => "未知" };

    internal static ProcmanCapabilityResult ReadGpuPreference(string executablePath)
    {
        // Registry failures come back as a failed result and are never thrown.
        try { return ProcmanCapabilityResult.Success(GpuPreferenceName(ProcmanGpuPreference.Read(executablePath).Preference)); }
        catch (Exception ex) { return ProcmanCapabilityResult.Failure("读取 GPU 首选项失败：" + ex.Message); }
    }

    // ---------- 公共 ----------
    private static ProcmanCapabilityResult With(int pid, bool write, Func<SafeProcessHandle, ProcmanCapabilityResult> action)
    {
        try
        {
            // Write access adds set and full query rights. Each call opens its own handle, so a
            // readback inside a write opens a second one.
            using var handle = OpenProcess((write ? SetInformation | QueryInformation : 0) | QueryLimitedInformation, false, pid);
            // Win32Failure reads the last error, so nothing may run between OpenProcess and this
            // call.
            if (handle.IsInvalid) return Win32Failure("打开进程");
            return action(handle);
        }
        catch (Exception ex) { return ProcmanCapabilityResult.Failure(ex.Message); }
    }

    private static ProcmanCapabilityResult Win32Failure(string what)
    {
        // Error 5 is access denied and gets its own message.
        var error = Marshal.GetLastWin32Error();
        return ProcmanCapabilityResult.Failure(error == 5 ? $"{what}：权限不足（拒绝访问）" : $"{what}失败：{new Win32Exception(error).Message}");
    }

    private static ProcmanCapabilityResult ReadBack(ProcmanCapabilityResult read, string expected)
        => !read.Ok ? ProcmanCapabilityResult.Failure("写入后回读失败：" + read.Error)
            : read.Value == expected ? read : ProcmanCapabilityResult.Failure($"写入后回读不一致（期望 {expected}，实际 {read.Value}）。");
}
