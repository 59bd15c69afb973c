using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 安全模式下 Windows Installer 的系统状态：SafeBoot 选项、SafeBoot\{Minimal|Network}\MSIServer 登记与
/// msiserver 服务。只由 SafeInstallerEngine 调用。
/// </summary>
internal sealed class SafeInstallerWindowsPlatform
{
    internal const string OwnerValue = "RaldeTix_SafeInstaller_Owner";
    private const string SafeBoot = @"SYSTEM\CurrentControlSet\Control\SafeBoot";

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceConfigW(IntPtr service, IntPtr config, uint size, out uint required);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatus status, uint size, out uint required);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool StartServiceW(IntPtr service, uint argc, string[]? argv);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatus { public uint Type, State, Accepted, Win32Exit, ServiceExit, Checkpoint, WaitHint, ProcessId, Flags; }

    /// <summary>
    /// Mode 2 selects Network. Every other mode, including 0, selects Minimal.
    /// </summary>
    private static string Leaf(int mode) => SafeBoot + (mode == 2 ? @"\Network\MSIServer" : @"\Minimal\MSIServer");

    /// <summary>Mode is the SafeBoot option: 0 normal boot, 1 minimal, 2 with networking.</summary>
    internal SafeInstallerState Read()
    {
        // The 64-bit view makes a 32-bit process read the same SafeBoot and service keys the
        // system uses.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var option = hklm.OpenSubKey(SafeBoot + @"\Option");
        // A missing key or a non-DWORD OptionValue counts as normal boot.
        int mode = option?.GetValue("OptionValue") is int value ? value : 0;
        var entry = ReadEntry(hklm, Leaf(mode == 0 ? 1 : mode));
        var (exists, startType, state, pid) = QueryService();
        long ticks = 0;
        // A PID can be reused, so its start time is recorded with it. If the process exits before
        // the lookup, the PID becomes 0.
        if (pid > 0) try { using var process = Process.GetProcessById(pid); ticks = process.StartTime.ToUniversalTime().Ticks; } catch (ArgumentException) { pid = 0; }
        // Start type 4 means disabled.
        return new(mode, ElevationHelper.IsElevated, exists, startType == 4, state, entry, pid, ticks);
    }

    private static SafeInstallerEntry ReadEntry(RegistryKey hklm, string path)
    {
        using var key = hklm.OpenSubKey(path);
        // A missing leaf reads as Exists false with every field empty or zero.
        if (key is null) return new(false, false, "", 0, "", 0, "");
        var names = key.GetValueNames();
        bool hasDefault = names.Contains("");
        // Values other than the default and the owner marker are hashed, so any foreign change to the key shows up.
        var others = names.Where(n => n.Length > 0 && n != OwnerValue).Order(StringComparer.Ordinal)
            .Select(n => new { n, k = key.GetValueKind(n).ToString(), v = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) }).ToArray();
        // Kind keeps the default value's registry type as an int, so RestoreEntry writes it back
        // with the same type.
        return new(true, hasDefault, hasDefault ? key.GetValue("") as string ?? "" : "", hasDefault ? (int)key.GetValueKind("") : 0,
            others.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(others))), key.SubKeyCount, key.GetValue(OwnerValue) as string ?? "");
    }

    internal void WriteEntry(int mode, string owner)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey also opens an existing empty leaf. The owner marker is written before the
        // default value.
        using var key = hklm.CreateSubKey(Leaf(mode), true);
        key.SetValue(OwnerValue, owner, RegistryValueKind.String);
        key.SetValue("", "Service", RegistryValueKind.String);
    }

    /// <summary>Puts the MSIServer leaf back as recorded: deleted when it did not exist, otherwise only the default value restored.</summary>
    internal void RestoreEntry(int mode, SafeInstallerEntry before)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (!before.Exists) { hklm.DeleteSubKey(Leaf(mode), false); return; }
        using var key = hklm.OpenSubKey(Leaf(mode), true) ?? throw new IOException("MSIServer 安全模式登记已不存在。");
        // Only the default value and the owner marker are touched. Preview refuses a leaf that
        // holds anything else.
        if (before.HasDefault) key.SetValue("", before.Default, (RegistryValueKind)before.Kind); else key.DeleteValue("", false);
        key.DeleteValue(OwnerValue, false);
    }

    internal SafeInstallerEntry ReadEntry(int mode)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return ReadEntry(hklm, Leaf(mode));
    }

    /// <summary>
    /// 0x0014 is start plus query-status access.
    /// </summary>
    internal void StartService() => WithService(0x0014, service =>
    {
        // 1056: already running.
        if (!StartServiceW(service, 0, null) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows Installer 服务无法启动。");
    });

    /// <summary>
    /// 0x0024 is stop plus query-status access. Control code 1 is the stop request.
    /// </summary>
    internal void StopService() => WithService(0x0024, service =>
    {
        // 1062: not running.
        if (!ControlService(service, 1, out _) && Marshal.GetLastWin32Error() != 1062) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows Installer 服务无法停止。");
    });

    internal bool InstallerBusy() => RuntimeInstallationReview.InstallerBusy();

    private static (bool Exists, int StartType, uint State, int Pid) QueryService()
    {
        (bool, int, uint, int) result = (false, 0, 0, 0);
        try
        {
            // 0x0005 is query-config plus query-status access.
            WithService(0x0005, service =>
            {
                // The first call has no buffer and only reports the size needed. The buffer is at
                // least 64 bytes.
                QueryServiceConfigW(service, IntPtr.Zero, 0, out var size);
                var buffer = Marshal.AllocHGlobal((int)Math.Max(size, 64));
                try
                {
                    if (!QueryServiceConfigW(service, buffer, Math.Max(size, 64), out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The start type is the second DWORD of the configuration, after the service
                    // type.
                    int start = Marshal.ReadInt32(buffer, 4);
                    // Level 0 returns the status together with the service process ID.
                    if (!QueryServiceStatusEx(service, 0, out var status, (uint)Marshal.SizeOf<ServiceStatus>(), out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    result = (true, start, status.State, (int)status.ProcessId);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1060) { }
        return result;
    }

    private static void WithService(uint access, Action<IntPtr> action)
    {
        // Access 1 only connects to the service manager.
        var manager = OpenSCManagerW(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service = OpenServiceW(manager, "msiserver", access);
            if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try { action(service); } finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
