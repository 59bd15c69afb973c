/*
 * Builds Chinese-language text reports on Windows crashes from event-log records fetched through a
 * ReadBatch delegate. Analyze searches the System log over the last 30 days for crash-related
 * records, picks the newest one CrashAnalysis.Identify can resolve, then adds driver hints from
 * Application error reports and pasted WinDbg text, System events within ten minutes of it, and a
 * WHEA section. AnalyzeDump builds the same kind of report around a parsed KernelDump's time, but
 * only cites driver names when exactly one System record matches the dump. Notices returned by
 * every read are collected and appended once each under a closing "读取限制" section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RaldeTix.Services.CrashDiagnostics;
internal static class CrashReport
{
    public static string Analyze(string debugger, CancellationToken token, ReadBatch? read = null, DateTimeOffset? clock = null)
    {
        read ??= CrashLogReader.Read;
        // The current time is captured once, so the 30-day search and the clamp on the later
        // ten-minute window use the same instant.
        DateTimeOffset now = clock ?? DateTimeOffset.UtcNow; var notes = new List<string>();
        // Newest records come first, with the record number breaking ties between equal
        // timestamps. At most 192 records are requested.
        var events = Read("System", """
((Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001) or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='EventLog'] and EventID=6008))
""", now.AddDays(-30), now, 192).OrderByDescending(e => e.Time).ThenByDescending(e => e.Record).ToList();
        // Identify yields null for records it cannot resolve, so this picks the newest record that
        // has a resolvable case, not simply the newest record.
        var selected = events.Select(CrashAnalysis.Identify).FirstOrDefault(c => c != null);
        if (events.Any(e => e != null && e.Provider == "Microsoft-Windows-WER-SystemErrorReporting" && e.Id == 1001 && CrashAnalysis.Identify(e) == null)) notes.Add("存在错误检查报告，但部分停止代码未能解析。");
        // Without a selected case, the text depends on what was read. If any record exists, the
        // newest one is named. If nothing was read and no notices were raised, the result is "no
        // records". If notices exist, the read is reported as incomplete. This relies on Read
        // having already filled notes.
        if (selected == null) return Final((events.Count > 0 ? $"最近记录：{When(events[0])} · {events[0].Provider} / {events[0].Id}。没有可核对的非零停止代码，不能据此确认蓝屏原因或驱动。" : notes.Count == 0 ? "近 30 天未找到蓝屏或异常重启记录。日志可能已轮转或清空。" : "日志读取不完整，无法判断是否发生过蓝屏。") + "\n若曾看到蓝屏，可核对 Windows\\Minidump 中对应时间的转储。\n\n" + WheaReport.Recent(token, read, now));
        // The anchor can be older than unresolved records. The note keeps the report from treating
        // both as one failure.
        var anchor = selected.Event; if (events.Any(r => r.Time > anchor.Time && CrashAnalysis.Identify(r) == null)) notes.Add("另有更新的记录未提供可解析的停止代码；本报告不将两次记录视为同一故障。");
        var report = new StringBuilder($"最近可确认的蓝屏 · 0x{selected.Code:X8}").AppendLine().AppendLine($"记录时间：{When(anchor)} · System / {anchor.Provider} / {anchor.Id}（#{anchor.Record}）").AppendLine(CrashAnalysis.Meaning(selected.Code));
        if (selected.Args.Length == 4) report.AppendLine("参数：" + string.Join("，", selected.Args.Select(a => $"0x{a:X}")));
        // The dump name is printed only when it is a bare file name of 1 to 120 word characters,
        // dots or hyphens ending in .dmp, in any letter case.
        if (anchor["param2"] is { Length: > 0 } dump && Path.GetFileName(dump) is { } name && System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[\w.-]{1,120}\.[dD][mM][pP]\z")) report.AppendLine($"事件记录的转储：{name}（未打开或验证文件）");
        report.AppendLine().AppendLine("驱动线索");
        // Case-insensitive, so the same image named by the error reports and by the debugger text
        // counts once. The final count (0, 1, or more) picks the closing sentence.
        var buckets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Application reports are read only when the selected case has a nonzero report ID for
        // BucketDriver to match against.
        if (selected.ReportId != Guid.Empty) foreach (var dw in Read("Application", "(Provider[@Name='Windows Error Reporting'] and EventID=1001)", now.AddDays(-30), now, 128)) { var b = CrashAnalysis.BucketDriver(selected, dw); if (b != null && buckets.Add(b)) report.AppendLine($"• {b} — 同一报告 ID 的 Windows 错误报告点名了该映像。"); }
        var (debugDriver, debugNotice) = CrashAnalysis.DebuggerDriver(selected, debugger); if (debugDriver != null) { buckets.Add(debugDriver); report.AppendLine($"• {debugDriver} — 所粘贴 WinDbg 文本的 IMAGE_NAME，停止代码和四参数一致。请确认使用的是本次转储。"); } if (debugNotice != null) report.AppendLine(debugNotice);
        report.AppendLine(buckets.Count == 0 ? "现有证据没有指向具体驱动。若要继续，可查看所选转储中是否包含可用的驱动模块和调用栈；本页不会猜测。" : buckets.Count == 1 ? "这是排查对象，不是根因定论。系统框架或被其他驱动破坏的模块也可能被点名；请结合调用栈核对。" : "报告点名了不同的模块，不能确定责任驱动；请核对原始转储与调用栈。").AppendLine().AppendLine("相关系统事件 · 记录时间前后 10 分钟");
        var start = anchor.Time.AddMinutes(-10); var end = anchor.Time.AddMinutes(10);
        // The query end is clamped to now, and Where re-checks the unclamped window. The anchor
        // itself is excluded by record number. Events are ordered by distance from the anchor, so
        // one 3 minutes before ranks ahead of one 5 minutes after.
        var nearby = Read("System", "(EventID=1 or EventID=7 or EventID=17 or EventID=18 or EventID=19 or EventID=20 or EventID=41 or EventID=46 or EventID=47 or EventID=51 or EventID=129 or EventID=153 or EventID=161 or EventID=1001 or EventID=4101 or EventID=6008)", start, end > now ? now : end, 256).Where(e => e.Time >= start && e.Time <= end && e.Record != anchor.Record && CrashAnalysis.Context(e) != null).OrderBy(e => (e.Time - anchor.Time).Duration()).ThenBy(e => e.Record).ToList();
        var corroboration = CrashAnalysis.Corroboration(selected.Code, nearby); if (corroboration != null) report.AppendLine("交叉核对：" + corroboration);
        if (nearby.Count == 0) report.AppendLine("在已读取的记录中未见其他匹配事件。");
        // Takes the 12 nearest by distance, then lists those 12 in time order.
        foreach (var e in nearby.Take(12).OrderBy(e => e.Time)) report.AppendLine($"• {When(e)}  {e.Provider} / {e.Id}：{CrashAnalysis.Context(e)}");
        if (nearby.Count > 12) report.AppendLine($"共匹配 {nearby.Count} 条，仅列距记录时间最近的 12 条。");
        report.Append("记录时间可能是重启后的补记时间，不一定是蓝屏时刻。相邻事件仅供对照，不作为驱动归因依据。").AppendLine().AppendLine().Append(WheaReport.Window(start, end > now ? now : end, "蓝屏记录时间前后 10 分钟", token, read));
        return Final(report.ToString());

        // Captures read, token and notes, so every query in Analyze records its notice before the
        // result is used.
        List<CrashEvent> Read(string channel, string filter, DateTimeOffset from, DateTimeOffset to, int limit) { var r = read(channel, filter, from, to, limit, token); if (r.Notice != null) notes.Add(r.Notice); return r.Events; }
        // Distinct drops repeated notices, for example when several queries report the same limit.
        string Final(string text) => notes.Count == 0 ? text : text + "\n\n读取限制\n" + string.Join("\n", notes.Distinct());
    }
    public static string AnalyzeDump(KernelDump dump, CancellationToken token, ReadBatch? read = null)
    {
        read ??= CrashLogReader.Read;
        // Without a crash time in the header, the file's last write time (UTC) stands in as the
        // reference time.
        token.ThrowIfCancellationRequested(); var when = dump.CrashTime ?? new DateTimeOffset(File.GetLastWriteTimeUtc(dump.Path));
        var notes = new List<string>(); var basename = Path.GetFileName(dump.Path);
        // Every query in AnalyzeDump uses a window from 10 minutes before to 10 minutes after that
        // reference time.
        var log = new Func<string, string, int, CrashBatch>((channel, filter, limit) => { var b = read(channel, filter, when.AddMinutes(-10), when.AddMinutes(10), limit, token); if (b.Notice != null) notes.Add(b.Notice); return b; });
        // Take(2) is enough to tell a unique match from an ambiguous one. Two or more matching
        // records leave matching null below.
        var exact = log("System", "((Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001) or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='EventLog'] and EventID=6008))", 192).Events.Select(CrashAnalysis.Identify).OfType<CrashCase>().Where(c => c.Code == dump.Code && c.Args.Length == 4 && c.Args.SequenceEqual(dump.Args) && string.Equals(Path.GetFileName(c.Event["param2"]), basename, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        var matching = exact.Length == 1 ? exact[0] : null;
        var report = new StringBuilder().AppendLine($"转储分析 · 0x{dump.Code:X8}").AppendLine($"文件：{basename}（仅分析固定文件头；未加载转储内存页）").AppendLine($"格式：{dump.Format} · {dump.Architecture}")
            .AppendLine(dump.CrashTime is { } crash ? "转储时间：" + When(crash) + "（文件头）" : "转储时间：" + When(when) + "（文件修改时间，仅作近似）").AppendLine(CrashAnalysis.Meaning(dump.Code))
            .AppendLine("参数：" + string.Join("，", dump.Args.Select(a => $"0x{a:X}"))).AppendLine().AppendLine("驱动线索")
            .AppendLine("此轻量本地解析器不含符号引擎，也不从内存/调用栈反推责任模块；转储头只证明停止代码及参数，不能单独证明某个驱动有责。");
        var buckets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (matching != null)
        {
            report.AppendLine("系统日志交叉核对：转储文件名、停止代码及四个参数均匹配系统错误报告。此匹配仍是佐证，不替代转储内存和调用栈分析。");
            if (matching.ReportId != Guid.Empty)
            {
                var related = log("Application", "(Provider[@Name='Windows Error Reporting'] and EventID=1001)", 128);
                foreach (var e in related.Events) { var b = CrashAnalysis.BucketDriver(matching, e); if (b != null && buckets.Add(b)) report.AppendLine($"• {b} — 与本次错误检查报告 ID 匹配的 Windows 错误报告映像；是线索，不是根因定论。"); }
            }
        }
        else report.AppendLine("本机附近日志中没有唯一匹配转储文件名、停止代码和四个参数的记录；不引用其他报告的驱动名。");
        if (buckets.Count == 0) report.AppendLine("没有可确认的责任驱动。要深入分析调用栈通常需要符号支持；本报告不会猜测。");
        var start = when.AddMinutes(-10); var end = when.AddMinutes(10);
        // Unlike Analyze, no record is excluded here and the window end is not clamped to the
        // current time.
        var nearby = log("System", "(EventID=1 or EventID=7 or EventID=17 or EventID=18 or EventID=19 or EventID=20 or EventID=41 or EventID=46 or EventID=47 or EventID=51 or EventID=129 or EventID=153 or EventID=161 or EventID=1001 or EventID=4101 or EventID=6008)", 256).Events
            .Where(e => e.Time >= start && e.Time <= end && CrashAnalysis.Context(e) != null)
            .OrderBy(e => (e.Time - when).Duration()).ThenBy(e => e.Record).ToList();
        var corroboration = CrashAnalysis.Corroboration(dump.Code, nearby);
        if (corroboration != null) report.AppendLine("交叉核对：" + corroboration);
        report.AppendLine().AppendLine("相关系统事件 · 转储时间前后 10 分钟");
        if (nearby.Count == 0) report.AppendLine("在已读取的记录中未见其他匹配事件。");
        // Same selection as in Analyze: the nearest 12 events, shown in chronological order.
        foreach (var e in nearby.Take(12).OrderBy(e => e.Time)) report.AppendLine($"• {When(e.Time).ToString()}  {e.Provider} / {e.Id}：{CrashAnalysis.Context(e)}");
        if (nearby.Count > 12) report.AppendLine($"共匹配 {nearby.Count} 条，仅列距转储时间最近的 12 条。");
        report.Append("时间线来自当前电脑。如果文件来自另一台电脑，这些事件与转储可能无关；时间相近不能证明因果。");
        report.AppendLine().AppendLine().Append(WheaReport.Window(start, end, "转储参考时间前后 10 分钟", token, read));
        report.Append("\n这些 WHEA 记录取自本机日志，不是从 .dmp 内部解码的硬件错误记录。外来转储不能据此关联本机硬件。");
        // Same notice handling as Final in Analyze.
        return notes.Count == 0 ? report.ToString() : report + "\n\n读取限制\n" + string.Join("\n", notes.Distinct());
    }
    /// <summary>
    /// Renders in local time with its UTC offset, for example 2024-05-01 13:45:00 +08:00.
    /// </summary>
    internal static string When(CrashEvent e) => e.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
    internal static string When(DateTimeOffset e) => e.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
    /// <summary>
    /// The shape of a log query. Both entry points accept any method of this shape and fall back to
    /// CrashLogReader.Read when none is given.
    /// </summary>
    internal delegate CrashBatch ReadBatch(string channel, string filter, DateTimeOffset from, DateTimeOffset to, int limit, CancellationToken token);
}
/// <summary>
/// A stop code, its argument array and optional crash time, as consumed by AnalyzeDump.
/// </summary>
internal sealed record KernelDump(string Path, string Format, uint Code, ulong[] Args, DateTimeOffset? CrashTime, string Architecture);
