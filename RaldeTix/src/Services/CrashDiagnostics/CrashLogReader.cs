/*
 * Reads Windows event-log records within a time window and parses them into CrashEvent objects.
 * Anchors, AppReports and Timeline select the provider/ID pairs that CrashAnalysis recognizes;
 * Query wraps one of them in a UTC range, and Read runs it newest-first against one channel up to
 * a count limit. Access denial, query errors, unparsable records and a reached limit become notice
 * text in the CrashBatch instead of exceptions, while cancellation still throws.
 */
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace RaldeTix.Services.CrashDiagnostics;

/// <summary>
/// Notice is null when there is nothing to report; several notices are joined with newlines.
/// </summary>
internal sealed record CrashBatch(List<CrashEvent> Events, string Notice = null);

internal static class CrashLogReader
{
    internal const string Anchors =
        "((Provider[@Name='" + CrashAnalysis.Wer + "'] and EventID=1001) or " +
        "(Provider[@Name='" + CrashAnalysis.Power + "'] and EventID=41) or " +
        "(Provider[@Name='EventLog'] and EventID=6008))";

    internal const string AppReports =
        "(Provider[@Name='Windows Error Reporting'] and EventID=1001)";

    /// <summary>
    /// Filters by EventID only, so other providers using these IDs also pass; Context returns null
    /// for them.
    /// </summary>
    internal const string Timeline =
        "(EventID=1 or EventID=7 or EventID=17 or EventID=18 or EventID=19 or EventID=20 or " +
        "EventID=41 or EventID=46 or EventID=47 or EventID=51 or EventID=129 or EventID=153 or " +
        "EventID=161 or EventID=1001 or EventID=4101 or EventID=6008)";

    internal static string Query(
        string filter,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // Seven fractional digits in UTC; both bounds are inclusive.
        static string Utc(DateTimeOffset t) => t.UtcDateTime.ToString(
            "yyyy-MM-ddTHH:mm:ss.fffffffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Only AppReports is narrowed to BlueScreen reports. The condition sits outside
        // System[...] because EventData is its sibling.
        var scope = filter == AppReports ? " and EventData[Data[@Name='EventName']='BlueScreen']" : "";
        return $"*[System[{filter} and TimeCreated[@SystemTime >= '{Utc(from)}' and @SystemTime <= '{Utc(to)}']]{scope}]";
    }

    public static CrashBatch Read(
        string channel,
        string filter,
        DateTimeOffset from,
        DateTimeOffset to,
        int limit,
        CancellationToken token)
    {
        // 只读取崩溃归因所需的有限候选窗口，并在完成后立即释放查询句柄
        var events = new List<CrashEvent>();
        var notices = new List<string>();
        try
        {
            token.ThrowIfCancellationRequested();
            var query = new EventLogQuery(channel, PathType.LogName, Query(filter, from, to))
                { ReverseDirection = true };
            using var reader = new EventLogReader(query);

            // Declared after the reader, so it is disposed first and the callback cannot reach a
            // disposed reader.
            using var registration = token.Register(() =>
            {
                try { reader.CancelReading(); }
                catch (EventLogException) { }
            });

            var read = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent();
                if (record is null) break;
                // The notice appears only when a record beyond the limit actually exists. A
                // negative limit is never reached.
                if (read == limit)
                {
                    notices.Add(channel + " 达到 " + limit + " 条读取上限，较早记录可能未显示。");
                    break;
                }
                try { events.Add(CrashEvent.Parse(record.ToXml())); }
                catch (Exception ex) when (ex is FormatException or OverflowException or XmlException)
                {
                    // Only one parse notice is added, and only while no other notice exists;
                    // failed records still count toward the limit.
                    if (notices.Count == 0) notices.Add(channel + " 有记录格式无法解析。");
                }
                read++;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                     or EventLogException)
        {
            // 某个系统日志受策略限制时，仅提示该通道；不用整体失败掩盖其余证据
            notices.Add(ex is UnauthorizedAccessException or System.Security.SecurityException
                ? "没有读取 " + channel + " 日志的权限。"
                : channel + " 日志查询未完成（" + ex.GetType().Name + "）。");
        }
        // A cancellation that surfaced as a caught EventLogException still ends in
        // OperationCanceledException instead of a partial batch.
        token.ThrowIfCancellationRequested();
        return new CrashBatch(events, notices.Count == 0 ? null : string.Join("\n", notices));
    }
}
