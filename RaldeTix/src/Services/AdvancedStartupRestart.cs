/*
 * Makes a single request for Windows to restart into advanced startup through shutdown.exe and
 * decides whether the app should exit. RunAsync takes a confirmation, a prepare callback that
 * returns a handoff lease, and a request callback. It stops before prepare if the action is
 * unconfirmed or cancelled, and again after prepare if the handoff is not ready or a cancel has
 * arrived. The lease is disposed on every path except a request whose state is not Rejected; in
 * that case it goes back to the caller. ShouldExit is true for every state other than Rejected,
 * including Unconfirmed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace RaldeTix.Services;

/// <summary>单次重启请求的保留结果。Confirmed 与 Accepted 都不能被当作已完成的修复。</summary>
internal enum StartupRequestState
{
    Rejected,
    Confirmed,
    Accepted,
    Unconfirmed
}

/// <summary>shutdown、系统弹窗或预检确认后续之前的单次状态；Confirmed/Accepted 不代表修复完成。</summary>
internal sealed record StartupRequest(StartupRequestState State, string Message);

/// <summary>交接完成后交给外壳管理生命周期的结果。</summary>
internal sealed record StartupPreparation(IDisposable? Lease, bool Ready, string Message);

/// <summary>重启出口状态；只有实际发出/确认请求的成功路径持有 Lease。</summary>
internal sealed record StartupRestartResult(StartupRequest Request, IDisposable? RetainedLease)
{
    public bool ShouldExit => Request.State != StartupRequestState.Rejected;
}

/// <summary>新系统位置版高级启动入口；不提供只管理当前任务的 Shell Restart 回退。</summary>
internal static partial class AdvancedStartupRestart
{
    /// <summary>
    /// GetSystemMetrics is called with this clean-boot index. IsSafeMode treats any nonzero result
    /// as safe mode.
    /// </summary>
    private const int SmCleanBoot = 67;

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    public static bool IsSafeMode => GetSystemMetrics(SmCleanBoot) != 0;

    /// <summary>构造 shutdown /r /o /t 0 请求；参数逐项传入，不拼接命令行。</summary>
    internal static ProcessStartInfo CreateStartInfo(string systemDirectory)
    {
        // The executable is resolved from the given system directory rather than from PATH. It is
        // started directly, without a window.
        var info = new ProcessStartInfo(Path.Combine(systemDirectory, "shutdown.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // The flags are: /r restarts, /o opens the advanced boot options, and "/t 0" removes the
        // delay.
        foreach (var argument in new[] { "/r", "/o", "/t", "0" })
        {
            info.ArgumentList.Add(argument);
        }
        return info;
    }

    /// <summary>只发起一次 shutdown；启动失败或被拒绝都不会重试。</summary>
    internal static async Task<StartupRequest> RequestWindowsAsync()
    {
        Process? process;
        try
        {
            // A start failure is reported as Rejected, and no process remains to wait on.
            process = Process.Start(CreateStartInfo(Environment.SystemDirectory));
        }
        catch (Exception ex)
        {
            return new StartupRequest(StartupRequestState.Rejected, $"无法启动 Windows 高级启动请求：{ex.Message}");
        }
        if (process is null)
        {
            return new StartupRequest(StartupRequestState.Rejected, "Windows 高级启动请求未启动。");
        }

        using (process)
        {
            try
            {
                // The wait is limited to 15 seconds. A timeout throws, and the catch below handles
                // it.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                return process.ExitCode == 0
                    ? new StartupRequest(StartupRequestState.Accepted,
                    "Windows 已接受高级启动请求。工具将退出；不会自动继续运行库修复。")
                    : new StartupRequest(StartupRequestState.Rejected,
                    $"Windows 拒绝高级启动请求，退出码 {process.ExitCode}。可打开系统恢复设置手动操作。");
            }
            catch (Exception ex)
            {
                // This is Unconfirmed rather than Rejected, because the request may already be in
                // effect. The caller therefore still exits and keeps the lease.
                return new StartupRequest(StartupRequestState.Unconfirmed,
                    $"高级启动请求已发出，但结果尚未确认：{ex.Message}。工具将退出，不自动重试；若电脑未重启，请手动打开 Windows 恢复设置。");
            }
        }
    }

    /// <summary>确认 -> 关闭 -> 发起一次请求；请求未被拒绝时继续持有交接锁直到进程退出。</summary>
    internal static async Task<StartupRestartResult> RunAsync(bool confirmed,
        Func<Task<StartupPreparation>> prepare,
        Func<Task<StartupRequest>> request,
        CancellationToken token)
    {
        // No lease exists yet, so there is nothing to dispose.
        if (!confirmed || token.IsCancellationRequested)
        {
            return new StartupRestartResult(new StartupRequest(StartupRequestState.Rejected, "已取消，未请求重启，也未执行修复。"), null);
        }

        StartupPreparation? prepared = null;
        var retain = false;
        try
        {
            prepared = await prepare();
            if (!prepared.Ready)
            {
                return new StartupRestartResult(new StartupRequest(StartupRequestState.Rejected, $"交接未完成，未请求重启：\n{prepared.Message}"), null);
            }
            // This is a second cancellation check, after the handoff. The finally block releases
            // the lease.
            if (token.IsCancellationRequested)
            {
                return new StartupRestartResult(new StartupRequest(
                    StartupRequestState.Rejected, "已取消，未请求重启。已停止的后台功能需按需重新开启。"), null);
            }
            var native = await request();
            // Confirmed, Accepted and Unconfirmed all keep the lease; only Rejected releases it.
            retain = native.State != StartupRequestState.Rejected;
            return new StartupRestartResult(native, retain ? prepared.Lease : null);
        }
        finally
        {
            if (!retain)
            {
                // This block also runs if the request callback throws. The lease is released and
                // the exception propagates. If prepare throws, prepared is still null and nothing
                // is disposed.
                prepared?.Lease?.Dispose();
            }
        }
    }
}
