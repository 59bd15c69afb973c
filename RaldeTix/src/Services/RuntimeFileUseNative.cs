using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;

namespace RaldeTix.Services;

/// <summary>
/// Finds the processes that hold the C++ runtime DLLs of the system folders (Restart Manager) and
/// opens one of them by handle to re-check its identity, ask its windows to close or end it.
/// </summary>
internal sealed class RuntimeFileUseNative : IRuntimeFileUseEnvironment
{
    private static readonly string[] Vc14Patterns = ["msvcp140*.dll", "vcruntime140*.dll", "concrt140.dll", "vccorlib140.dll", "vcomp140.dll", "vcamp140.dll", "mfc140*.dll", "mfcm140*.dll"];
    /// <summary>
    /// "?" stands for one digit, so "msvcr1?0.dll" covers msvcr100.dll and msvcr110.dll.
    /// </summary>
    private static readonly string[] LegacyPatterns = ["msvcr1?0.dll", "msvcp1?0.dll", "mfc1?0*.dll", "mfcm1?0*.dll", "vcomp1?0.dll", "atl1?0.dll"];
    /// <summary>
    /// Restart Manager application type per pid and start time, so a reused pid does not pick up an
    /// earlier process's type.
    /// </summary>
    private readonly ConcurrentDictionary<(int, long), int> _types = new();

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] private static extern int RmStartSession(out uint session, int flags, StringBuilder key);
    [DllImport("rstrtmgr.dll")] private static extern int RmEndSession(uint session);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] private static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, IntPtr processes, uint services, string[]? serviceNames);
    [DllImport("rstrtmgr.dll")] private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[]? info, out uint rebootReasons);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(int pid, out int session);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool IsProcessCritical(IntPtr process, out bool critical);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr window, uint message, IntPtr w, IntPtr l);
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [StructLayout(LayoutKind.Sequential)] private struct RmUniqueProcess { public int ProcessId; public FILETIME StartTime; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int ApplicationType; public uint AppStatus; public uint SessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    /// <summary>
    /// Runs off the caller's thread. Failing to start or finish the session is reported as an
    /// unsuccessful scan, not thrown.
    /// </summary>
    public Task<RuntimeFileUseScan> InspectAsync(CancellationToken token, RuntimeFileUseScope scope) => Task.Run(() =>
    {
        var files = Files(scope);
        if (files.Length == 0) return new RuntimeFileUseScan(true, "未找到所选范围的运行库文件。", []);
        int result = RmStartSession(out var session, 0, new StringBuilder(64));
        if (result != 0) return new RuntimeFileUseScan(false, "文件占用检测无法启动（" + result + "）。", []);
        try
        {
            // A nonzero result skips the loop and is reported below as incomplete.
            result = RmRegisterResources(session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
            uint count = 0; RmProcessInfo[]? list = null;
            // ERROR_MORE_DATA (234) is answered with a larger array until the list fits.
            while (result == 0 && (result = RmGetList(session, out var needed, ref count, list, out _)) == 234) { count = needed + 4; list = new RmProcessInfo[count]; }
            if (result != 0) return new RuntimeFileUseScan(false, "文件占用检测未完成（" + result + "）。", []);
            token.ThrowIfCancellationRequested();
            // RmGetList sets count to the entries it filled. One entry per pid is kept, the first.
            var processes = (list ?? []).Take((int)count).GroupBy(p => p.Process.ProcessId).Select(g => g.First()).Select(p =>
            {
                // The uint casts stop a negative dwLowDateTime from sign-extending. Low -1
                // contributes 0xFFFFFFFF, not 64 set bits.
                long start = (long)((ulong)(uint)p.Process.StartTime.dwHighDateTime << 32 | (uint)p.Process.StartTime.dwLowDateTime);
                _types[(p.Process.ProcessId, start)] = p.ApplicationType;
                // If opening fails the handle is zero, and Describe still builds an entry with an
                // empty image path.
                var handle = OpenProcess(0x1000, false, p.Process.ProcessId);
                try { return Describe(handle, p.Process.ProcessId, start, p.AppName, p.ApplicationType); }
                finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
            }).ToArray();
            return new RuntimeFileUseScan(true, processes.Length == 0 ? $"已检测 {files.Length} 个运行库文件，未发现占用进程。"
                : $"已检测 {files.Length} 个运行库文件，{processes.Length} 个进程正在使用，其中 {processes.Count(p => p.CanClose)} 个可由你确认后结束。", processes);
        }
        finally { RmEndSession(session); }
    }, token);

    public string? Blocker() => RuntimeInstallationReview.InstallerBusy() ? "Windows Installer 仍在执行事务，请等待其结束后再处理占用进程。" : null;

    /// <summary>
    /// Start time is read from this new handle, so it forms the same key as the scan. A pair not
    /// seen by the scan gets type 0.
    /// </summary>
    public IRuntimeFileUseHandle Open(RuntimeFileUseProcess process)
    {
        // QUERY_LIMITED_INFORMATION | SYNCHRONIZE | TERMINATE
        var handle = OpenProcess(0x1000 | 0x00100000 | 0x0001, false, process.Pid);
        if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开进程。");
        try
        {
            GetProcessTimes(handle, out var start, out _, out _, out _);
            int type = _types.TryGetValue((process.Pid, start), out var known) ? known : 0;
            return new Handle(handle, Describe(handle, process.Pid, start, process.Name, type));
        }
        catch { CloseHandle(handle); throw; }
    }

    private static string[] Files(RuntimeFileUseScope scope)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var patterns = scope == RuntimeFileUseScope.Vc14 ? Vc14Patterns : [.. Vc14Patterns, .. LegacyPatterns];
        var files = new[] { Path.Combine(windows, "System32"), Path.Combine(windows, "SysWOW64") }.Where(Directory.Exists)
            .SelectMany(folder => patterns.SelectMany(p => Directory.EnumerateFiles(folder, p, SearchOption.TopDirectoryOnly)));
        // 2005/2008 runtimes live only in WinSxS.
        if (scope != RuntimeFileUseScope.Vc14)
        {
            var sxs = Path.Combine(windows, "WinSxS");
            files = files.Concat(new[] { "*_microsoft.vc80.crt_*", "*_microsoft.vc90.crt_*", "*_microsoft.vc80.mfc_*", "*_microsoft.vc90.mfc_*" }
                .SelectMany(p => Directory.Exists(sxs) ? Directory.EnumerateDirectories(sxs, p) : [])
                .SelectMany(d => Directory.EnumerateFiles(d, "*.dll")));
        }
        // With all scopes, msvcp140.dll matches both "msvcp140*.dll" and "msvcp1?0.dll". Distinct
        // keeps it once.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static RuntimeFileUseProcess Describe(IntPtr handle, int pid, long start, string appName, int applicationType)
    {
        string image = "";
        bool criticalKnown = false, critical = false, sameUser = false;
        if (handle != IntPtr.Zero)
        {
            // size goes in as the buffer capacity and comes back as the number of characters
            // written.
            var name = new StringBuilder(1024); int size = name.Capacity;
            if (QueryFullProcessImageNameW(handle, 0, name, ref size)) image = name.ToString();
            criticalKnown = IsProcessCritical(handle, out critical);
            // 0x0008 is TOKEN_QUERY. sameUser stays false unless the token is readable and its
            // user SID matches ours.
            if (OpenProcessToken(handle, 0x0008, out var token))
                try { using var identity = new WindowsIdentity(token); using var current = WindowsIdentity.GetCurrent(); sameUser = identity.User is not null && identity.User == current.User; }
                finally { CloseHandle(token); }
        }
        // A failed lookup gives 0 for the target and -1 for this process, so a failure never
        // counts as the current session.
        int session = ProcessIdToSessionId(pid, out var s) ? s : 0;
        int currentSession = ProcessIdToSessionId(Environment.ProcessId, out var c) ? c : -1;
        var reason = RuntimeFileUseSafety.Reason(pid, image, session, currentSession, sameUser, criticalKnown, critical, applicationType,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), BackendEnvironment.AppRoot);
        // CanClose is true only when Reason returns an empty string.
        return new(pid, start, image.Length > 0 ? Path.GetFileName(image) : appName, image, reason.Length == 0, reason);
    }

    private sealed class Handle(IntPtr handle, RuntimeFileUseProcess identity) : IRuntimeFileUseHandle
    {
        public RuntimeFileUseProcess Identity { get; } = identity;

        /// <summary>Posts WM_CLOSE to the process's visible top-level windows; false when it has none.</summary>
        public bool RequestClose()
        {
            int posted = 0;
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var owner);
                // Only visible windows with no owner (GetWindow 4 is GW_OWNER) get WM_CLOSE
                // (0x0010). Posting does not wait for the window to handle it.
                if (owner == Identity.Pid && IsWindowVisible(window) && GetWindow(window, 4) == IntPtr.Zero && PostMessageW(window, 0x0010, IntPtr.Zero, IntPtr.Zero)) posted++;
                return true;
            }, IntPtr.Zero);
            return posted > 0;
        }

        public void ForceEnd()
        {
            // The process is ended with exit code 1.
            if (!TerminateProcess(handle, 1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法结束进程。");
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token)
        {
            var deadline = DateTime.UtcNow + timeout;
            // A zero timeout polls. A result of 0 means the process has exited. Cancellation
            // surfaces as an exception from Task.Delay.
            while (WaitForSingleObject(handle, 0) != 0)
            {
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(100, token);
            }
            return true;
        }

        public void Dispose() => CloseHandle(handle);
    }
}
