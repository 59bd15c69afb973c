/*
 * Immutable records hold the result of a VC 14.x runtime scan and its MSI state diagnostics, plus
 * extension helpers that map baseline enum values to version strings and UI text, and settable
 * argument classes for repair and force-replace requests. Vc14Scan derives all of its status flags
 * from its Products, Notices and Issues lists at read time. When both Products and Issues are
 * empty, GetAbnormalNotices adds a synthetic missing-runtime notice ahead of the abnormal notices
 * from the list. The baseline text helpers throw for enum values they do not map, and IsSupported
 * accepts only V144 and V152.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldeTix.Services;

public sealed record Vc14MsiContextDiagnostic(
    string Scope,
    uint ContextMask,
    uint? ReturnCode,
    string Result,
    bool Complete,
    IReadOnlyList<Vc14MsiInstanceDiagnostic> Instances,
    string Detail);

public sealed record Vc14MsiStateDiagnostic(
    string ProductCode,
    int StateCode,
    string StateName,
    string StateMeaning,
    DateTimeOffset CapturedUtc,
    IReadOnlyList<Vc14MsiContextDiagnostic> Contexts,
    string Summary,
    string Limitations)
{
    /// <summary>
    /// Init-only with an empty default, so a record built without these lists still reads as empty,
    /// never null.
    /// </summary>
    public IReadOnlyList<string> Sources { get; init; } = [];
    public IReadOnlyList<int> ObservedStateCodes { get; init; } = [];
}

public sealed record Vc14Scan(
    IReadOnlyList<Vc14Entry> Products,
    IReadOnlyList<Vc14Notice> Notices,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Defaults to an empty list, so a scan built without MSI diagnostics still enumerates safely.
    /// </summary>
    public IReadOnlyList<Vc14MsiStateDiagnostic> MsiStateDiagnostics { get; init; } = [];
    public bool MsiStateDiagnosticsTruncated { get; init; }

    /// <summary>
    /// Counts only Abnormal notices; a missing runtime is folded in separately by HasAbnormal.
    /// </summary>
    public bool HasVerificationFailure =>
        Notices.Any(n => n.Severity == Vc14Severity.Abnormal);

    /// <summary>
    /// Issues must also be empty, so a scan that found no products but reported problems is not
    /// treated as missing. For example, 0 products and 1 issue gives IsMissing false and HasWarning
    /// true.
    /// </summary>
    public bool IsMissing => Products.Count == 0 && Issues.Count == 0;
    public string AbnormalTitle => IsMissing ? "缺少 C++ 14.x 运行库" : "14.x 兼容性异常";

    public bool HasAbnormal => HasVerificationFailure || IsMissing;
    public bool HasWarning => Issues.Count > 0 || Notices.Any(n => n.Severity == Vc14Severity.Warning);
    public bool HasEvaluation => Notices.Any(n => n.Severity == Vc14Severity.Evaluation);

    /// <summary>
    /// Lazy iterator that yields the synthesized missing-runtime notice first, then each Abnormal
    /// notice in list order.
    /// </summary>
    public IEnumerable<Vc14Notice> GetAbnormalNotices()
    {
        if (IsMissing)
        {
            yield return new Vc14Notice("未检测到已安装的 C++ 14.x 运行库", "未安装", "x64/x86", Vc14Severity.Abnormal,
                "缺少运行库可能导致三角洲无法启动。请手动关闭运行库防护后，在下方预览并安装 14.44 双架构原包，也可使用完整重装 C++ 运行库。卸载列表残留和 Appx 系统组件包不能替代该运行库。");
        }

        foreach (var notice in Notices.Where(n => n.Severity == Vc14Severity.Abnormal))
            yield return notice;
    }
}

public static class Vc14BaselineOption
{
    public const Vc14Baseline Default = Vc14Baseline.V144;

    /// <summary>
    /// V142 and V151 are still mapped by the text helpers below but are rejected here.
    /// </summary>
    public static bool IsSupported(this Vc14Baseline baseline) =>
        baseline is Vc14Baseline.V144 or Vc14Baseline.V152;

    /// <summary>
    /// Returns the same text whatever baseline is passed.
    /// </summary>
    public static string UnsupportedMessage(this Vc14Baseline baseline) =>
        "14.42 / 14.51 已停止作为安装基线；当前支持 14.44 / 14.52，请重新预览。";

    public static string ShortVersion(this Vc14Baseline baseline) => baseline switch
    {
        Vc14Baseline.V142 => "14.42.34433",
        Vc14Baseline.V144 => "14.44.35211",
        Vc14Baseline.V151 => "14.51.36247",
        Vc14Baseline.V152 => "14.52.37029",
        _ => throw new ArgumentOutOfRangeException(nameof(baseline))
    };

    /// <summary>
    /// Appends a fourth component to the short version, e.g. V144 gives "14.44.35211.0".
    /// </summary>
    public static string FullVersion(this Vc14Baseline baseline) => baseline.ShortVersion() + ".0";

    public static string Display(this Vc14Baseline baseline) => baseline switch
    {
        Vc14Baseline.V142 => "14.42",
        Vc14Baseline.V144 => "14.44",
        Vc14Baseline.V151 => "14.51",
        Vc14Baseline.V152 => "14.52",
        _ => throw new ArgumentOutOfRangeException(nameof(baseline))
    };

    public static string Label(this Vc14Baseline baseline) => baseline switch
    {
        Vc14Baseline.V142 => "14.42（历史记录）",
        Vc14Baseline.V144 => "14.44（适合 AMD 处理器）",
        Vc14Baseline.V151 => "14.51（历史记录）",
        Vc14Baseline.V152 => "14.52（适合 Intel 处理器）",
        _ => throw new ArgumentOutOfRangeException(nameof(baseline))
    };

    public static string Description(this Vc14Baseline baseline) => baseline switch
    {
        Vc14Baseline.V142 => "已移除的安装基线，仅保留历史记录。",
        Vc14Baseline.V144 => "14.44.35211 · 适合 AMD 处理器 · x86 / x64 微软原包。",
        Vc14Baseline.V151 => "已移除的安装基线，仅保留历史记录。",
        Vc14Baseline.V152 => "14.52.37029 · 适合 Intel 处理器 · x86 / x64 微软原包。",
        _ => throw new ArgumentOutOfRangeException(nameof(baseline))
    };
}

public sealed class Vc14RepairArgs
{
    public Vc14RepairMode Mode { get; set; }
    public string Fingerprint { get; set; } = "";
    public bool AllowTemporaryInstaller { get; set; }
    /// <summary>
    /// Matches Vc14BaselineOption.Default, which is also V144.
    /// </summary>
    public Vc14Baseline Baseline { get; set; } = Vc14Baseline.V144;
}

public sealed class Vc14ForceReplaceArgs
{
    public string Fingerprint { get; set; } = "";
    public Vc14Baseline Baseline { get; set; } = Vc14Baseline.V144;
}
