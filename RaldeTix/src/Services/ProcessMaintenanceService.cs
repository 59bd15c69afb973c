using System.Diagnostics;
using System.Runtime.InteropServices;
using RaldeTix.Backends;

namespace RaldeTix.Services;

/// <summary>
/// 后台进程扫描、结束与工作集整理。执行前逐项按 PID、启动时间与映像路径复核身份，
/// 系统目录内的进程、会话 0 进程、ACE 反作弊进程（ProcmanProcessProtection）、本程序及其后端一律拒绝。
/// </summary>
public sealed class ProcessMaintenanceService
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("psapi.dll", SetLastError = true)] private static extern bool EmptyWorkingSet(nint process);

    /// <summary>
    /// The trailing separator stops "C:\WindowsApps\x.exe" from matching "C:\Windows" as a prefix.
    /// </summary>
    private static readonly string WindowsDir = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;

    /// <summary>系统目录、ACE 反作弊、本程序目录与非交互会话的进程不可操作；返回拒绝原因。</summary>
    internal static string? RejectReason(string path, int sessionId, int pid)
    {
        // The first matching check decides the reason, so an ACE process reports the ACE reason
        // even when it is in session 0 or under the Windows folder.
        if (ProcmanProcessProtection.IsAceProtected(path)) return "ACE 反作弊进程";
        // Pids 0 to 4 are the idle and System processes.
        if (pid == Environment.ProcessId || pid <= 4) return "本程序或系统进程";
        if (sessionId == 0) return "系统服务会话进程";
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return "无法确认映像路径";
        if (path.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase)) return "Windows 系统组件";
        if (path.StartsWith(Path.TrimEndingDirectorySeparator(BackendEnvironment.AppRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return "本程序组件";
        return null;
    }

    /// <summary>
    /// Null when reading the module or the start time throws. A null MainModule gives an empty
    /// path, which RejectReason then rejects.
    /// </summary>
    private static (string Path, long StartTicks)? Identity(Process process)
    {
        try { return (process.MainModule?.FileName ?? "", process.StartTime.ToUniversalTime().Ticks); }
        catch { return null; }
    }

    /// <summary>
    /// Lists only processes RejectReason accepts, largest working set first. MB is bytes / 1048576
    /// rounded to one place: 157286400 bytes gives 150.0.
    /// </summary>
    public List<BackgroundProcessDto> Scan(CancellationToken token)
    {
        var list = new List<BackgroundProcessDto>();
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                token.ThrowIfCancellationRequested();
                if (Identity(process) is not { } id || RejectReason(id.Path, process.SessionId, process.Id) is not null) continue;
                list.Add(new BackgroundProcessDto(process.Id, id.StartTicks, id.Path, process.ProcessName,
                    Math.Round(process.WorkingSet64 / 1048576d, 1), process.MainWindowHandle == 0 ? "后台应用" : "窗口应用"));
            }
        return list.OrderByDescending(p => p.MemoryMb).ToList();
    }

    /// <summary>
    /// Yields one item per target. After cancellation the remaining targets are recorded as
    /// Cancelled, not left out. A null list gives an empty report.
    /// </summary>
    public async Task<ProcessMaintenanceReport> ApplyAsync(ProcessMaintenanceArgs args, bool trim, CancellationToken token, Action<string> progress)
    {
        var items = new List<ProcessMaintenanceItem>();
        bool cancelled = false;
        foreach (var target in args.Processes ?? [])
        {
            if (cancelled || token.IsCancellationRequested)
            {
                cancelled = true;
                items.Add(new(target.Pid, BackendItemStatuses.Cancelled, "已取消，未执行。", 0));
                continue;
            }
            progress((trim ? "正在整理：" : "正在结束：") + target.Name);
            items.Add(await ApplyOneAsync(target, trim));
        }
        return new ProcessMaintenanceReport(items, cancelled);
    }

    private static async Task<ProcessMaintenanceItem> ApplyOneAsync(BackgroundProcessDto target, bool trim)
    {
        Process process;
        try { process = Process.GetProcessById(target.Pid); }
        catch (ArgumentException) { return new(target.Pid, BackendItemStatuses.Exited, "进程已退出。", 0); }
        using (process)
        {
            if (Identity(process) is not { } id) return new(target.Pid, BackendItemStatuses.Failed, "无法读取进程身份，未操作。", 0);
            // PID 可能已被复用：启动时间或映像路径不符即视为另一进程。
            if (id.StartTicks != target.StartTimeUtcTicks || !id.Path.Equals(target.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return new(target.Pid, BackendItemStatuses.Conflict, "进程身份已变化，未操作。", 0);
            if (RejectReason(id.Path, process.SessionId, process.Id) is { } reason)
                return new(target.Pid, BackendItemStatuses.Rejected, reason + "，已拒绝。", 0);
            // Read before acting. After a kill, the whole earlier working set is reported as
            // freed.
            double before = process.WorkingSet64 / 1048576d;
            if (!trim)
            {
                try { process.Kill(); }
                catch (Exception ex) { return new(target.Pid, BackendItemStatuses.Failed, "结束失败：" + ex.Message, 0); }
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // A kill that is not confirmed within 5 seconds is reported as Unknown rather than
                // Failed, because the end was already requested.
                try { await process.WaitForExitAsync(wait.Token); }
                catch (OperationCanceledException) { return new(target.Pid, BackendItemStatuses.Unknown, "已请求结束，5 秒内未确认退出。", 0); }
                return new(target.Pid, BackendItemStatuses.Ok, "已结束。", Math.Round(before, 1));
            }
            // PROCESS_SET_QUOTA | PROCESS_QUERY_LIMITED_INFORMATION
            var handle = OpenProcess(0x0100 | 0x1000, false, process.Id);
            if (handle == 0) return new(target.Pid, BackendItemStatuses.Failed, "无法打开进程：" + Marshal.GetLastWin32Error(), 0);
            try
            {
                if (!EmptyWorkingSet(handle)) return new(target.Pid, BackendItemStatuses.Failed, "整理工作集失败：" + Marshal.GetLastWin32Error(), 0);
            }
            finally { CloseHandle(handle); }
            // Process caches WorkingSet64. Without Refresh the second read equals before and freed
            // is always 0.
            process.Refresh();
            // Clamped to 0 when the working set grew during the call.
            double freed = Math.Max(0, before - process.WorkingSet64 / 1048576d);
            return new(target.Pid, BackendItemStatuses.Ok, $"已整理工作集，释放约 {freed:0.0} MB。", Math.Round(freed, 1));
        }
    }
}
