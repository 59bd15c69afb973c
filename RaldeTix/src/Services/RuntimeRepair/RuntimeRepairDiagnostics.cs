using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// 一次运行库修复的诊断目录：各阶段 JSON、事件流水、安装器输出与日志摘要，以及修复结果的汇总。
/// 每个实例在 root 下新建独立目录，不覆盖其他次的证据。
/// </summary>
internal sealed class RuntimeRepairDiagnostics
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly DateTime _started = DateTime.UtcNow;

    public RuntimeRepairDiagnostics(string root)
    {
        DirectoryPath = Path.Combine(root, "runtime-repair-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(DirectoryPath);
    }

    internal string DirectoryPath { get; }

    /// <summary>Writes one named JSON document, replacing an earlier one of the same name; a failed write is logged, never thrown.</summary>
    internal void Save(string name, object? value)
    {
        try { lock (_gate) File.WriteAllText(Path.Combine(DirectoryPath, Path.GetFileName(name)), JsonSerializer.Serialize(value, Indented)); }
        catch (Exception ex) { Log.Warn("运行库诊断保存失败：" + name + "：" + ex.Message); }
    }

    /// <summary>Appends one timestamped line to events.jsonl.</summary>
    internal void Event(string name, object? value)
    {
        try { lock (_gate) File.AppendAllText(Path.Combine(DirectoryPath, "events.jsonl"), JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, name, value }) + "\n"); }
        catch (Exception ex) { Log.Warn("运行库诊断事件写入失败：" + name + "：" + ex.Message); }
    }

    /// <summary>Copies a tool's output into the directory as it arrives and hands each chunk to observe.</summary>
    internal async Task CaptureOutputAsync(StreamReader reader, string name, CancellationToken token, Action<string>? observe = null)
    {
        await using var output = new StreamWriter(Path.Combine(DirectoryPath, Path.GetFileName(name)), false, new UTF8Encoding(false));
        var buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            var text = new string(buffer, 0, count);
            await output.WriteAsync(text);
            await output.FlushAsync(token);
            observe?.Invoke(text);
        }
    }

    /// <summary>
    /// The error lines of an MSI or Burn log: failed actions (return value 3), numbered installer
    /// errors and HRESULTs, at most 20 distinct lines.
    /// </summary>
    internal string ReadErrorDetails(string logPath)
    {
        var lines = Vc14DependencyPolicy.ReadInstallerLog(logPath).Split('\n')
            .Where(l => Regex.IsMatch(l, @"Return value 3|\bError \d{4}\b|0x8[0-9A-Fa-f]{7}|returned actual error code|Error 0x", RegexOptions.IgnoreCase))
            .Select(l => l.Trim()).Distinct().Take(20).ToArray();
        return lines.Length == 0 ? "日志中未发现明确的错误行：" + logPath : "日志错误摘要（" + Path.GetFileName(logPath) + "）：\n" + string.Join("\n", lines);
    }

    /// <summary>Package results written by the repair package script, if it ran; none otherwise.</summary>
    internal List<RuntimePackageResult> ReadPackageResults()
    {
        var path = Path.Combine(DirectoryPath, "package-results.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<List<RuntimePackageResult>>(File.ReadAllText(path)) ?? [] : [];
    }

    /// <summary>Windows Installer events of the Application log since this repair started, newest first (wevtutil).</summary>
    internal IReadOnlyList<string> CollectInstallerEvents()
    {
        try
        {
            var since = _started.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "wevtutil.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            foreach (var argument in new[] { "qe", "Application", $"/q:*[System[Provider[@Name='MsiInstaller'] and TimeCreated[@SystemTime>='{since}']]]", "/c:50", "/rd:true", "/f:text" })
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new IOException("wevtutil 未启动。");
            var text = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(15000)) { process.Kill(); throw new IOException("事件查询超时。"); }
            var events = Regex.Split(text, @"\r?\n(?=Event\[\d+\])").Select(e => e.Trim()).Where(e => e.Length > 0).ToArray();
            File.WriteAllText(Path.Combine(DirectoryPath, "installer-events.txt"), text);
            return events;
        }
        catch (Exception ex) { return ["安装器事件无法读取：" + ex.Message]; }
    }

    /// <summary>
    /// Success needs no failed package, no recorded issue and a final scan without abnormal
    /// registrations; a reboot request from any step is carried through.
    /// </summary>
    internal static OperationResult BuildResult(int exitCode, IReadOnlyList<RuntimePackageResult> packages, IReadOnlyList<string> issues,
        VcRedistScanReport after, bool reboot, string directory, IReadOnlyList<string> installerEvents)
    {
        var failed = packages.Where(p => !p.Success).ToArray();
        var problems = issues.Concat(failed.Select(p => p.Package + "：退出码 " + p.ExitCode + (p.ErrorDetails is { Length: > 0 } d ? "；" + d : "")))
            .Concat(after.Abnormal.Select(e => "异常登记：" + e.DisplayName)).ToArray();
        bool success = exitCode == 0 && problems.Length == 0;
        return new OperationResult
        {
            Success = success,
            IsPartial = !success,
            RequiresReboot = reboot || packages.Any(p => p.RequiresReboot),
            DiagnosticsDirectory = directory,
            Message = (success ? "C++ 运行库修复及复检完成。" : "C++ 运行库修复未全部确认：\n" + string.Join("\n", problems))
                + (after.HasSuboptimal ? "\n" + after.Advice : "")
                + (installerEvents.Count > 0 ? $"\n本次记录 Windows Installer 事件 {installerEvents.Count} 条。" : "")
                + "\n诊断目录：" + directory
        };
    }
}
