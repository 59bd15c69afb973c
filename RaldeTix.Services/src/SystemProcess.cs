using System.Diagnostics;

namespace RaldeTix.Services;

/// <summary>
/// 以隐藏窗口运行系统工具（powercfg、bcdedit、PowerShell 等）并收集退出码与输出；超时即结束整个进程树。
/// </summary>
public static class SystemProcess
{
    public static async Task<(int Code, string StandardOutput, string StandardError)> RunAsync(string fileName, string arguments)
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("无法启动 " + fileName);
        // Both pipes are drained before the wait, so a tool that fills one cannot stall while the
        // wait runs.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Each run is capped at two minutes; on expiry the whole tree is killed and a
        // TimeoutException replaces the cancellation.
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            // Kill errors are ignored, for example when the process exits between the timeout and
            // the kill.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException(Path.GetFileName(fileName) + " 未在限定时间内结束。");
        }
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// 运行一段 PowerShell 脚本；脚本经 -EncodedCommand 传入，避免引号转义问题。输出按 UTF-8 读取。
    /// </summary>
    public static Task<(int Code, string StandardOutput, string StandardError)> PowerShellAsync(string script)
        => RunAsync(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(
                System.Text.Encoding.Unicode.GetBytes("[Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script)));
}
