using System.Text.Encodings.Web;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// 钟摆计划诊断日志：每行一个 JSON 事件，写入日志目录下 pendulum_yyyyMMdd.log。
/// 单文件上限 2 MiB，最多保留 8 个文件；写入失败只记录在 Error 中，从不打断调用方。
/// </summary>
internal sealed class PendulumDiagnosticLog
{
    private const long MaxFileBytes = 2 * 1024 * 1024;
    private const int MaxFiles = 8;
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _gate = new();
    private readonly string _directory;

    internal PendulumDiagnosticLog(string? directory = null) => _directory = directory ?? Log.LogDirectory;

    internal string CurrentPath { get; private set; } = "";
    internal string Error { get; private set; } = "";

    internal void Write(string eventName, object? data)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // The file name takes the local date, while each line's utc field is in UTC.
                var path = Path.Combine(_directory, $"pendulum_{DateTime.Now:yyyyMMdd}.log");
                // Each full file moves the write to the next numbered name,
                // pendulum_yyyyMMdd_1.log, then _2, until a name is absent or under 2 MiB.
                for (var index = 1; File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes; index++)
                    path = Path.Combine(_directory, $"pendulum_{DateTime.Now:yyyyMMdd}_{index}.log");
                string line;
                // If data cannot be serialized, the event is still written, with the error text in
                // place of data.
                try { line = JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, pid = Environment.ProcessId, eventName, data }, JsonOptions); }
                catch (Exception ex) { line = JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, pid = Environment.ProcessId, eventName, data = "无法序列化：" + ex.Message }, JsonOptions); }
                File.AppendAllText(path, line + Environment.NewLine);
                // Pruning runs only when the path changes, which includes the first write of each
                // instance, not on every line.
                if (CurrentPath != path)
                {
                    CurrentPath = path;
                    // Oldest files beyond the cap are removed whenever a new file is started.
                    foreach (var old in new DirectoryInfo(_directory).GetFiles("pendulum_*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxFiles))
                        old.Delete();
                }
                // A successful write clears any earlier error.
                Error = "";
            }
            catch (Exception ex) { Error = "钟摆日志写入失败：" + ex.Message; }
        }
    }

    /// <summary>Forwards one event to an optional sink; a failing sink never breaks the caller.</summary>
    internal static void Emit(Action<string, object?>? diagnostics, string eventName, object? data)
    {
        try { diagnostics?.Invoke(eventName, data); }
        catch { }
    }
}
