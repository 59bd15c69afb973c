using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RaldeTix.Inspection;

/// <summary>服务登记与运行状态的只读检测。</summary>
public static class SecurityFeatureInspection
{
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus { public uint Type, State, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint; }

    /// <summary>
    /// Exists is false only when the service key is absent and null when the registry read throws.
    /// Start and RuntimeState stay null whenever they could not be read.
    /// </summary>
    public static ServiceReading ReadService(string name)
    {
        int? start = null;
        try
        {
            // The 64-bit registry view is opened explicitly, whatever the bitness of this process.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            if (key is null) return new(false, null, null, "");
            // A Start value that is not a DWORD is reported as null instead of failing the read.
            start = key.GetValue("Start") is int value ? value : null;
        }
        catch (Exception ex) { return new(null, null, null, "服务登记读取失败：" + ex.Message); }
        // Only connect access is asked of the manager, and only status-query access of the
        // service. Each handle is closed in its own finally, the service before the manager.
        var manager = OpenSCManagerW(null, null, 0x0001 /* SC_MANAGER_CONNECT */);
        if (manager == 0) return new(true, start, null, "服务管理器不可访问（" + Marshal.GetLastPInvokeError() + "）。");
        try
        {
            var service = OpenServiceW(manager, name, 0x0004 /* SERVICE_QUERY_STATUS */);
            if (service == 0) return new(true, start, null, "服务状态不可读（" + Marshal.GetLastPInvokeError() + "）。");
            try
            {
                return QueryServiceStatus(service, out var status)
                    ? new(true, start, (int)status.State, "")
                    : new(true, start, null, "服务状态不可读（" + Marshal.GetLastPInvokeError() + "）。");
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
