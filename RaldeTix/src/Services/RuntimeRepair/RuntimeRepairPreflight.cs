/*
 * Reads the state of the Windows Installer environment before a repair and can repair the
 * installer services through the Win32 service control manager. Read combines several inputs into
 * one RuntimePreflightSnapshot: the msiserver and TrustedInstaller service states, whether the
 * _MSIExecute mutex is held, reboot-pending registry markers and a WinSxS access probe.
 * TryRepairInstallerService reuses ReadService to decide, per service, whether to re-enable or
 * start it. Each native helper opens the manager, then the service, and closes both in nested
 * finally blocks, so a failure at either step still releases what was opened.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace RaldeTix.Services.RuntimeRepair;

internal static class RuntimeRepairPreflight
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceConfigW(IntPtr service, IntPtr config, uint size, out uint required);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        IntPtr service,
        int level,
        out ServiceStatus status,
        uint size,
        out uint required);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfigW(
        IntPtr service,
        uint type,
        uint startType,
        uint errorControl,
        string? binaryPath,
        string? group,
        IntPtr tag,
        string? dependencies,
        string? account,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(IntPtr service, uint argc, string[]? argv);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Any exception in the try becomes a snapshot with no services, both flags false and the
    /// exception message in the fourth argument, which is empty on success.
    /// </summary>
    internal static RuntimePreflightSnapshot Read()
    {
        try
        {
            var services = new[] { ReadService("msiserver"), ReadService("TrustedInstaller") };
            var installerBusy = InstallerBusy();

            // Registry64 reads the 64-bit view even from a 32-bit process, so the servicing keys
            // are not redirected.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var component = hklm.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            using var update = hklm.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            using var session = hklm.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");
            // A missing key or value, or a value that is not a string array, leaves this null,
            // which the check below treats as no pending renames.
            var pendingFileRenames = session?.GetValue("PendingFileRenameOperations") as string[];
            var winSxsPermissions = CheckWinSxSPermissions();

            // The third argument counts any reboot signal, including a non-empty rename entry,
            // while the sixth counts only the two servicing keys; queued renames with neither key
            // present give true, then false.
            return new RuntimePreflightSnapshot(
                services,
                installerBusy,
                component is not null || update is not null ||
                    (pendingFileRenames?.Any(s => s.Length > 0) == true),
                "",
                winSxsPermissions,
                component is not null || update is not null);
        }
        catch (Exception ex)
        {
            return new RuntimePreflightSnapshot(Array.Empty<RuntimeServiceState>(), false, false, ex.Message, "", false);
        }
    }

    /// <summary>
    /// Each service's state is read once, up front, so the start decision below uses the state from
    /// before any start type change. A read error skips that service and is recorded. The result
    /// succeeds only when no step failed; otherwise it lists every failure.
    /// </summary>
    internal static OperationResult TryRepairInstallerService()
    {
        if (!ElevationHelper.IsElevated)
            return OperationResult.Fail("需要管理员权限才能修复安装服务状态。");

        var failures = new List<string>();
        foreach (var name in new[] { "msiserver", "TrustedInstaller" })
        {
            var state = ReadService(name);
            if (state.Error.Length > 0)
            {
                failures.Add($"{name}：{state.Error}");
                continue;
            }

            // A start type of 4 (disabled) is reset to 3 (manual), as the log line states.
            if (state.StartType == 4)
            {
                if (!TrySetServiceStartType(name, 3, out var error))
                {
                    failures.Add($"{name} 启动类型修复失败：{error}");
                    continue;
                }

                Log.Info($"已将服务 {name} 启动类型从禁用恢复为手动。");
            }

            // A start is tried only for msiserver, and only when its recorded state lies outside 1
            // through 4.
            if (state.State is < 1 or > 4 && name == "msiserver")
            {
                if (!TryStartService(name, out var error))
                    failures.Add($"{name} 启动失败：{error}");
                else
                    Log.Info($"已启动服务 {name}。");
            }
        }

        return failures.Count == 0
            ? new OperationResult { Success = true, Message = "Windows Installer 服务状态已修复。" }
            : OperationResult.Fail("部分服务修复失败：\n" + string.Join("\n", failures));
    }

    /// <summary>
    /// The out error is empty on success and otherwise holds the Win32 message of the first call
    /// that failed.
    /// </summary>
    private static bool TrySetServiceStartType(string name, uint startType, out string error)
    {
        var manager = OpenSCManagerW(null, null, 0xF003F);
        if (manager == IntPtr.Zero)
        {
            error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        try
        {
            var service = OpenServiceW(manager, name, 0x0002);
            if (service == IntPtr.Zero)
            {
                error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            try
            {
                // Passing -1 for type and error control, and null for the strings, leaves those
                // settings unchanged, so only startType is written.
                if (!ChangeServiceConfigW(
                        service,
                        unchecked((uint)-1),
                        startType,
                        unchecked((uint)-1),
                        null,
                        null,
                        IntPtr.Zero,
                        null,
                        null,
                        null,
                        null))
                {
                    error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }

                error = "";
                return true;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static bool TryStartService(string name, out string error)
    {
        var manager = OpenSCManagerW(null, null, 0xF003F);
        if (manager == IntPtr.Zero)
        {
            error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        try
        {
            var service = OpenServiceW(manager, name, 0x0010);
            if (service == IntPtr.Zero)
            {
                error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            try
            {
                if (!StartServiceW(service, 0, null))
                {
                    // The error is read right after the failed call, before CloseServiceHandle in
                    // the finally block can overwrite the last error.
                    var windowsError = Marshal.GetLastWin32Error();
                    if (windowsError == 1056) // 服务已经在运行。
                    {
                        error = "";
                        return true;
                    }

                    error = new System.ComponentModel.Win32Exception(windowsError).Message;
                    return false;
                }

                error = "";
                return true;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Reports busy when the _MSIExecute mutex exists under either name and cannot be taken without
    /// waiting; it returns false if neither mutex exists or both can be taken.
    /// </summary>
    internal static bool InstallerBusy()
    {
        foreach (var name in new[] { @"Global\_MSIExecute", "_MSIExecute" })
        {
            if (!Mutex.TryOpenExisting(name, out var mutex)) continue;
            using (mutex)
            {
                var acquired = false;
                try
                {
                    // An abandoned mutex still counts as acquired, so it is treated as not busy.
                    // Any mutex taken here is released in the finally block, so the probe never
                    // keeps it.
                    try { acquired = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) return true;
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
        return false;
    }

    /// <summary>
    /// Polls every two seconds until the deadline, then checks once more. A 5 s timeout checks near
    /// 0, 2 and 4 s, then again at about 6 s; a zero timeout checks only once.
    /// </summary>
    internal static bool WaitForInstallerIdle(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!InstallerBusy()) return true;
            Thread.Sleep(TimeSpan.FromSeconds(2));
        }
        return !InstallerBusy();
    }

    /// <summary>
    /// Returns an empty string when nothing is found and a message otherwise; other exceptions also
    /// become a message instead of propagating.
    /// </summary>
    internal static string CheckWinSxSPermissions()
    {
        try
        {
            var winsxsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
            if (!System.IO.Directory.Exists(winsxsPath))
                return "WinSxS 目录不存在";

            // Fetching just the first entry is enough to test listing access without walking the
            // whole directory.
            try { _ = System.IO.Directory.EnumerateDirectories(winsxsPath).Take(1).ToList(); }
            catch (UnauthorizedAccessException) { return "WinSxS 目录访问被拒绝，可能存在权限异常"; }

            var pendingPath = System.IO.Path.Combine(winsxsPath, "Pending.xml");
            if (System.IO.File.Exists(pendingPath))
            {
                // The stream is opened only to test read access and is disposed at once.
                try { using var _ = System.IO.File.OpenRead(pendingPath); }
                catch (UnauthorizedAccessException) { return @"WinSxS\Pending.xml 访问被拒绝，可能导致 1935 错误"; }
            }
            return "";
        }
        catch (Exception ex)
        {
            return $"WinSxS 权限检查失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Advice is given only for targets starting with 2005 or 2008 on major version 10 or higher
    /// with build 22000 or later; otherwise the result is empty. Builds 22000–22620, 22621–26039
    /// and 26040 and up each get their own message, so build 22631 gets the restricted-support one.
    /// </summary>
    internal static string CheckLegacyRuntimeCompatibility(string[] targets)
    {
        var hasLegacy = targets.Any(t => t.StartsWith("2005") || t.StartsWith("2008"));
        if (!hasLegacy) return "";

        var v = Environment.OSVersion.Version;
        var build = v.Build;

        if (v.Major >= 10 && build >= 22000)
        {
            var legacyTargets = targets.Where(t => t.StartsWith("2005") || t.StartsWith("2008")).ToArray();
            if (build >= 26040)
                return $"Windows 11 24H2/25H2 对 VC++ 2005/2008 兼容性较好，但仍建议游戏开发者迁移到 2015-2022 版本。受影响分支：{string.Join(", ", legacyTargets)}。";
            if (build >= 22621)
                return $"Windows 11 22H2/23H2 对 VC++ 2005/2008 支持受限，安装可能失败（退出码 1603/1633）。受影响分支：{string.Join(", ", legacyTargets)}。如失败，建议联系游戏开发者更新运行库依赖。";
            return $"Windows 11 21H2 对 VC++ 2005/2008 有基础支持，但可能出现兼容性问题。受影响分支：{string.Join(", ", legacyTargets)}。";
        }
        return "";
    }

    /// <summary>
    /// Every failure returns a state with -1 for start type and state plus the error text. The
    /// config is queried twice: first with no buffer to learn the size, which is rejected when 0 or
    /// above 64 KiB, then into a buffer of that size.
    /// </summary>
    private static RuntimeServiceState ReadService(string name)
    {
        var manager = OpenSCManagerW(null, null, 0x0001);
        if (manager == IntPtr.Zero)
        {
            return new RuntimeServiceState(name, -1, -1,
                new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
        }

        try
        {
            var service = OpenServiceW(manager, name, 0x0005);
            if (service == IntPtr.Zero)
            {
                return new RuntimeServiceState(name, -1, -1,
                    new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            }

            try
            {
                QueryServiceConfigW(service, IntPtr.Zero, 0, out var requiredConfigSize);
                if (requiredConfigSize == 0 || requiredConfigSize > 64 * 1024)
                    return new RuntimeServiceState(name, -1, -1, "服务配置大小无效");

                var configPointer = Marshal.AllocHGlobal(checked((int)requiredConfigSize));
                try
                {
                    if (!QueryServiceConfigW(service, configPointer, requiredConfigSize, out _))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    // Only the numeric start type is read; the struct's string pointers refer into
                    // this buffer and are invalid once it is freed.
                    var config = Marshal.PtrToStructure<ServiceConfig>(configPointer);
                    if (!QueryServiceStatusEx(
                            service,
                            0,
                            out var status,
                            (uint)Marshal.SizeOf<ServiceStatus>(),
                            out _))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    return new RuntimeServiceState(name, (int)config.StartType, (int)status.State, "");
                }
                finally
                {
                    Marshal.FreeHGlobal(configPointer);
                }
            }
            catch (Exception ex)
            {
                return new RuntimeServiceState(name, -1, -1, ex.Message);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Mirrors the native service configuration record field for field; sequential layout and field
    /// order must match it for PtrToStructure to read StartType at the right offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceConfig
    {
        public uint Type;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPath;
        public IntPtr Group;
        public uint Tag;
        public IntPtr Dependencies;
        public IntPtr Account;
        public IntPtr DisplayName;
    }

    /// <summary>
    /// Mirrors the native extended service status record; its size is passed to
    /// QueryServiceStatusEx, and only State is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint Type;
        public uint State;
        public uint Accepted;
        public uint Win32Exit;
        public uint ServiceExit;
        public uint Checkpoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint Flags;
    }
}
