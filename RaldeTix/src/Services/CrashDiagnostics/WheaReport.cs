using System.Text;

namespace RaldeTix.Services.CrashDiagnostics;

/// <summary>WHEA-Logger 硬件错误记录的只读摘要（System 日志）。</summary>
internal static class WheaReport
{
    private const string Filter = "(Provider[@Name='Microsoft-Windows-WHEA-Logger'] and " +
        "(EventID=1 or EventID=17 or EventID=18 or EventID=19 or EventID=20 or EventID=46 or EventID=47))";
    /// <summary>
    /// At most this many events are requested, so the reported total cannot exceed it.
    /// </summary>
    private const int Limit = 64;

    /// <summary>近 30 天的 WHEA 记录。</summary>
    public static string Recent(CancellationToken token, CrashReport.ReadBatch? read = null, DateTimeOffset? clock = null)
    {
        // Both the clock and the reader can be supplied. Otherwise the current UTC time and
        // CrashLogReader.Read are used.
        var now = clock ?? DateTimeOffset.UtcNow;
        return Window(now.AddDays(-30), now, "近 30 天", token, read);
    }

    /// <summary>指定时间窗内的 WHEA 记录，最新在前，最多列出 12 条。</summary>
    public static string Window(DateTimeOffset from, DateTimeOffset to, string label, CancellationToken token,
        CrashReport.ReadBatch? read = null)
    {
        read ??= CrashLogReader.Read;
        token.ThrowIfCancellationRequested();
        var batch = read("System", Filter, from, to, Limit, token);
        // Record number breaks ties between equal timestamps, keeping newest-first order stable.
        var events = batch.Events.OrderByDescending(e => e.Time).ThenByDescending(e => e.Record).ToList();
        var report = new StringBuilder($"WHEA 硬件错误记录（{label}）").AppendLine();
        if (events.Count == 0)
            report.AppendLine(batch.Notice == null ? "未找到 WHEA 硬件错误记录。" : "日志读取不完整，无法确认是否存在 WHEA 记录。");
        foreach (var e in events.Take(12))
            report.AppendLine($"• {CrashReport.When(e)}  WHEA-Logger / {e.Id}：{CrashAnalysis.Context(e) ?? "硬件错误报告"}");
        // The total is stated only when more than the listed twelve were found.
        if (events.Count > 12) report.AppendLine($"共 {events.Count} 条，仅列最近的 12 条。");
        if (batch.Notice != null) report.AppendLine("读取限制：" + batch.Notice);
        return report.ToString();
    }
}
