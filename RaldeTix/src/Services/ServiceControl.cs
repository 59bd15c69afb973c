using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 经服务控制管理器读写服务启动类型与运行状态（advapi32），供系统优化与扩展库服务组共用。
/// Start：2 自动，3 手动，4 禁用；Delayed 为延迟自动启动。
/// </summary>
internal static class ServiceControl
{
    internal sealed record ServiceState(bool Exists, int Start, bool Delayed, bool Running);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatus(nint service, out Status status);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool ControlService(nint service, uint control, out Status status);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool StartService(nint service, uint count, nint args);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(nint service, uint type, uint start, uint error, string? path, string? group, nint tag, string? deps, string? account, string? password, string? display);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool ChangeServiceConfig2(nint service, uint level, ref int info);

    private struct Status { public uint Type, Current, Controls, Exit, Specific, Checkpoint, Hint; }

    private const uint NoChange = 0xFFFFFFFF;

    internal static ServiceState Read(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        // A service counts as present only if its registry key has a DWORD Start value. No service
        // manager call is made otherwise.
        if (key?.GetValue("Start") is not int start) return new(false, 0, false, false);
        bool delayed = key.GetValue("DelayedAutostart") is int d && d != 0;
        return new(true, start, delayed, Query(name, 4 /* SERVICE_QUERY_STATUS */, h =>
        {
            if (!QueryServiceStatus(h, out var status)) throw new Win32Exception();
            // Only state 4, running, counts. Start-pending or stop-pending states count as not
            // running.
            return status.Current == 4;
        }));
    }

    private static T Query<T>(string name, uint access, Func<nint, T> action)
    {
        var manager = OpenSCManager(null, null, 1);
        if (manager == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法访问服务管理器");
        try
        {
            var service = OpenService(manager, name, access);
            if (service == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开服务 " + name);
            try { return action(service); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>设置启动类型；自动启动时同时设置是否延迟。</summary>
    internal static void SetStart(string name, int start, bool delayed)
    {
        // SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_STOP | SERVICE_START
        Query(name, 0x0002 | 0x0004 | 0x0020 | 0x0010, h =>
        {
            // NoChange and the null strings keep the type, error control, path, account and other
            // settings unchanged.
            if (!ChangeServiceConfig(h, NoChange, (uint)start, NoChange, null, null, 0, null, null, null, null)) throw new Win32Exception();
            int flag = delayed && start == 2 ? 1 : 0;
            // SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3
            if (start == 2 && !ChangeServiceConfig2(h, 3, ref flag)) throw new Win32Exception();
            return 0;
        });
    }

    internal static void Stop(string name) => Query(name, 0x0020 | 0x0004, h =>
    {
        // 已停止（1062 未启动）不算失败。
        if (!ControlService(h, 1, out _) && Marshal.GetLastWin32Error() is not (1062 or 1061)) throw new Win32Exception();
        // Waits up to 30 × 500 ms = 15 s for the stopped state. A timeout is not an error here,
        // and 1061 (control not accepted) is also tolerated.
        for (int i = 0; i < 30 && QueryServiceStatus(h, out var s) && s.Current != 1; i++) Thread.Sleep(500);
        return 0;
    });

    internal static void Start(string name) => Query(name, 0x0010 | 0x0004, h =>
    {
        // 1056：已在运行。
        if (!StartService(h, 0, 0) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception();
        for (int i = 0; i < 30 && QueryServiceStatus(h, out var s) && s.Current != 4; i++) Thread.Sleep(500);
        return 0;
    });

    /// <summary>服务原状态在 TweakBackupStore 中的记录：Hive "Service"，Data 为 "start|delayed|running"。</summary>
    internal static RegistryValueBackup Backup(string name, ServiceState state) => new()
    {
        Hive = "Service", KeyPath = name, ValueName = "Start", ValueKind = RegistryValueKind.String,
        Data = $"{state.Start}|{(state.Delayed ? 1 : 0)}|{(state.Running ? 1 : 0)}", CreatedAt = DateTimeOffset.Now,
    };

    internal static ServiceState ParseBackup(RegistryValueBackup backup)
    {
        var parts = backup.Data.Split('|');
        // Only start types 2 to 4 are accepted, and anything else is treated as corrupt.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var start) || start is < 2 or > 4)
            throw new InvalidDataException("服务原状态备份损坏：" + backup.KeyPath);
        return new(true, start, parts[1] == "1", parts[2] == "1");
    }

    /// <summary>按备份写回启动类型与运行状态，复核后删除备份。</summary>
    internal static bool Restore(string name, TweakBackupStore store)
    {
        if (store.GetStrict("Service", name, "Start") is not { } backup) return false;
        var original = ParseBackup(backup);
        // Start type goes first, then the running state, then a re-read. The backup is removed
        // only when start type and running state both match.
        SetStart(name, original.Start, original.Delayed);
        if (original.Running) Start(name); else Stop(name);
        var now = Read(name);
        if (now.Start != original.Start || now.Running != original.Running) throw new IOException(name + " 服务恢复后复核不一致，备份保留。");
        store.RemoveStrict("Service", name, "Start");
        return true;
    }

    /// <summary>记录原状态后禁用并停止服务。</summary>
    internal static void Disable(string name, TweakBackupStore store)
    {
        var state = Read(name);
        if (!state.Exists) return;
        // The backup is saved before any change, so an interrupted disable can still be restored.
        store.SaveStrict(Backup(name, state));
        SetStart(name, 4, false);
        Stop(name);
        // Only the start type is rechecked. A service still running after the stop wait does not
        // fail here.
        if (Read(name).Start != 4) throw new IOException(name + " 服务禁用后复核不一致。");
    }
}
