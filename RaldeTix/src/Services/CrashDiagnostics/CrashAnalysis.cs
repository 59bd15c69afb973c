/*
 * Turns parsed event-log records into crash cases, then checks other evidence against them.
 * Identify accepts two kinds of record: a WER system-error-reporting event 1001, whose param1
 * holds a stop code and optionally four parameters, and a Kernel-Power 41 event with BugcheckCode
 * fields; any other record yields null. The resulting case's code, arguments and report id are the
 * reference that BucketDriver and DebuggerDriver match before naming a .sys driver. Meaning,
 * Context and Corroboration map stop codes and provider/ID pairs to fixed text, and Corroboration
 * reuses Context to decide which WHEA or storage events count.
 */
using System.Text.RegularExpressions;

namespace RaldeTix.Services.CrashDiagnostics;

internal static class CrashAnalysis
{
    /// <summary>
    /// Accepts "0x" plus 1–8 hex digits, optionally followed by exactly four parenthesized 0x
    /// values of up to 16 digits. For example, "0x9f (0x3, 0x1, 0x2, 0x4)" fills groups 1–5, while
    /// "0x9f" alone leaves groups 2–5 unsuccessful.
    /// </summary>
    static readonly Regex Signature = new(
        @"^0x([0-9a-fA-F]{1,8})(?:\s*\(\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*,\s*0x([0-9a-fA-F]{1,16})\s*\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// These names are compared with CrashEvent.Provider here and also spliced into
    /// CrashLogReader's XPath filters, so editing one changes both matching and querying.
    /// </summary>
    internal const string Wer = "Microsoft-Windows-WER-SystemErrorReporting";
    internal const string Power = "Microsoft-Windows-Kernel-Power";
    internal const string AppWer = "Windows Error Reporting";

    /// <summary>
    /// An optional 0x prefix is stripped, then AllowHexSpecifier allows no sign or whitespace. So
    /// "0x1A" gives 26, while " 1A" and a bare "0x" fail.
    /// </summary>
    static bool Hex(string text, out ulong value) =>
        ulong.TryParse(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.AsSpan(2) : text.AsSpan(),
            System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture,
            out value);

    public static CrashCase Identify(CrashEvent e)
    {
        if (e is { Provider: Wer, Id: 1001 })
        {
            var m = Signature.Match(e["param1"]);
            // A zero stop code is rejected, so every returned case carries a non-zero code that
            // fits in uint.
            if (!m.Success || !Hex(m.Groups[1].Value, out var code) || code is 0 or > uint.MaxValue) return null;
            // If param3 is not a GUID, id stays Guid.Empty, and BucketDriver then refuses to match
            // this case.
            Guid.TryParse(e["param3"], out var id);
            // The four parameters form one optional regex unit, so Args is either four values or
            // empty.
            return new CrashCase(e, (uint)code,
                m.Groups[2].Success ? Enumerable.Range(2, 4).Select(i => Convert.ToUInt64(m.Groups[i].Value, 16)).ToArray() : [], id);
        }
        // BugcheckCode is decimal with digits only (NumberStyles.None), so "278" gives 0x116. Zero
        // means no bugcheck, and the record yields null.
        if (e is { Provider: Power, Id: 41 } &&
            uint.TryParse(e["BugcheckCode"], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var reported) && reported is not 0)
        {
            var args = new ulong[4];
            for (var i = 0; i < 4; i++)
                if (!Hex(e[$"BugcheckParameter{i + 1}"], out args[i])) return new CrashCase(e, reported, [], Guid.Empty);
            return new CrashCase(e, reported, args, Guid.Empty);
        }
        return null;
    }

    public static string Meaning(uint code) => code switch
    {
        0x116 => "VIDEO_TDR_FAILURE：显示驱动超时后，Windows 尝试恢复图形设备失败。可先核对显卡驱动版本及近期变更。",
        0x119 => "VIDEO_SCHEDULER_INTERNAL_ERROR：图形调度程序报告严重错误，不能据此锁定显卡驱动。",
        0x9F => "DRIVER_POWER_STATE_FAILURE：设备或驱动的电源状态转换异常。核对是否发生在睡眠、唤醒或关机时。",
        0xD1 => "DRIVER_IRQL_NOT_LESS_OR_EQUAL：驱动在不允许的中断级别访问了内存。需用转储确认访问位置。",
        0x0A => "IRQL_NOT_LESS_OR_EQUAL：内核或驱动在较高的中断级别访问了无效或可分页内存。",
        0x50 => "PAGE_FAULT_IN_NONPAGED_AREA：内核访问了无效内存；驱动或内存问题都值得排查。",
        0x1A => "MEMORY_MANAGEMENT：内存管理器检测到严重错误，不等于内存条已损坏。",
        0x124 => "WHEA_UNCORRECTABLE_ERROR：Windows 收到不可纠正的硬件错误报告，优先核对 WHEA 记录。",
        0x133 => "DPC_WATCHDOG_VIOLATION：系统在较高中断级别停留过久，需结合转储区分单次超时与累计超时。",
        0x7A => "KERNEL_DATA_INPAGE_ERROR：内核数据未能从分页文件读入，可核对磁盘与控制器事件。",
        0xEF => "CRITICAL_PROCESS_DIED：关键系统进程终止。停止代码本身不能说明哪个驱动引发。",
        0x3B => "SYSTEM_SERVICE_EXCEPTION：执行系统服务时发生异常，需要转储中的异常上下文。",
        _ => "此停止代码尚无内置释义。请保留代码与对应转储，不能仅凭代码判断原因。"
    };

    /// <summary>
    /// Returns a driver only when the application WER record is a BlueScreen report with the same
    /// report id and P1 equal to the stop code.
    /// </summary>
    public static string BucketDriver(CrashCase crash, CrashEvent app)
    {
        if (app is not
            {
                Provider: AppWer,
                Id: 1001
            } ||
            app["EventName"] != "BlueScreen" ||
            crash.ReportId == Guid.Empty ||
            !Guid.TryParse(app["ReportId"], out var id) || id != crash.ReportId ||
            !Hex(app["P1"], out var p1) || p1 != crash.Code) return null;
        for (var i = 0; i < crash.Args.Length; i++)
        {
            // P2–P5 correspond to Args[0]–Args[3]. An empty field is skipped, but a present one
            // that is unparsable or different rejects the match; with empty Args only the code and
            // id are checked.
            var raw = app[$"P{i + 2}"];
            if (raw is not null && raw.Length > 0 &&
                (!Hex(raw, out var value) || value != crash.Args[i])) return null;
        }
        // The bucket must end in IMAGE_<name>.sys, either at its start or after an underscore. For
        // example, "X_IMAGE_foo.sys" yields "foo.sys".
        var match = Regex.Match(app["Bucket"], @"(?:^|_)IMAGE_([a-z0-9][a-z0-9_.-]{0,95}\.sys)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static (string Driver, string Reason) DebuggerDriver(CrashCase crash, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        // Caps pasted text at 65,536 characters.
        if (text.Length > 64 * 1024) return (null, "调试文本过长；请只粘贴一次分析的字段。");
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n'))
        {
            var index = line.IndexOf(':');
            if (index < 0) continue;
            // Only the first colon splits the line, and Trim also removes the '\r' left by
            // splitting on '\n'.
            var key = line[..index].Trim().ToUpperInvariant();
            if (key is "BUGCHECK_CODE" or "BUGCHECK_P1" or "BUGCHECK_P2" or "BUGCHECK_P3" or "BUGCHECK_P4" or "IMAGE_NAME")
                if (!fields.TryAdd(key, line[(index + 1)..].Trim())) return (null, "调试字段重复；请仅粘贴同一份转储的一次分析。");
        }
        // The code and all four parameters must match, so a case with empty Args always fails.
        // Backticks are removed so that "fffff801`00001000" parses as one 64-bit value.
        if (!Hex(fields.GetValueOrDefault("BUGCHECK_CODE", ""), out var code) || code != crash.Code ||
            crash.Args.Length != 4 ||
            !crash.Args.Select((arg, i) =>
                Hex(fields.GetValueOrDefault($"BUGCHECK_P{i + 1}", "").Replace("`", ""), out var value) && arg == value)
             .All(x => x))
            return (null, "调试文本与事件的停止代码及四个参数未能全部核对，不引用模块。");
        var driver = fields.GetValueOrDefault("IMAGE_NAME", "");
        // Anchoring with \A and \z requires a bare .sys file name, so .exe names or trailing text
        // are refused.
        return Regex.IsMatch(driver, @"\A[a-zA-Z0-9][a-zA-Z0-9_.-]{0,95}\.[sS][yY][sS]\z")
            ? (driver, null)
            : (null, "调试结果未点名 .sys 驱动；内核映像或堆栈中的文件名不能单独归因。");
    }

    /// <summary>
    /// Only three stop-code families get corroboration. WHEA and storage events count only when
    /// Context recognizes their ID.
    /// </summary>
    public static string Corroboration(uint code, IEnumerable<CrashEvent> events) => code switch
    {
        0x116 or 0x119 when events.Any(e => e is { Provider: "Display", Id: 4101 })
            => "停止代码和显示驱动超时记录都指向图形子系统；可优先核对显卡驱动的版本与近期变更。",
        0x124 when events.Any(e => e.Provider == "Microsoft-Windows-WHEA-Logger" && Context(e) is not null)
            => "窗口内同时有 WHEA 硬件报告；可在事件查看器中核对错误源和设备。已纠正的错误不等于本次致命错误。",
        0x7A when events.Any(e => e.Provider is "disk" or "storahci" or "stornvme" or "storport" &&
                                  Context(e) is not null)
            => "分页读入失败与存储事件指向同一排查方向；可核对事件所指的磁盘或控制器是否承载分页文件。",
        _ => null,
    };

    /// <summary>
    /// Arms are tried in order, so the Display 4101 arm that names a module must come before the
    /// plain one.
    /// </summary>
    public static string Context(CrashEvent e) => (e.Provider, e.Id) switch
    {
        (Power, 41) => "上次关机不正常",
        ("EventLog", 6008) => "上次关机异常（重启后补记）",
        (Wer, 1001) => "系统记录了错误检查报告",
        ("Display", 4101) when e["DisplayModule"] is { Length: > 0 } m => $"显示驱动 {m} 曾超时并恢复（不是蓝屏归因）",
        ("Display", 4101) => "显示驱动曾超时并恢复",
        ("Microsoft-Windows-WHEA-Logger", 17 or 19) => "已纠正的硬件错误",
        ("Microsoft-Windows-WHEA-Logger", 1 or 18 or 20 or 46 or 47) => "硬件错误报告",
        ("disk", 7 or 51 or 153) => "磁盘 I/O 异常或重试",
        ("storahci" or "stornvme" or "storport", 129) => "存储设备重置",
        ("volmgr", 46 or 161) => "崩溃转储初始化或写入失败",
        _ => null,
    };
}
