/*
 * Result types for a virtualization compatibility check: service and path details, single check
 * items split into a hardware list and a system list, and an aggregate that derives status flags
 * and an overall summary from those items. Nothing is computed when the result is built; every
 * flag and the summary are re-evaluated from the lists on each read.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using RaldeTix.Backends;

namespace RaldeTix.Services;

public sealed class AceServiceInfo
{
    public required string Name { get; init; }
    public required bool Exists { get; init; }
    /// <summary>
    /// The default text means "not installed", so a record that never sets a mode reads as absent.
    /// </summary>
    public string StartMode { get; init; } = "未安装";
}

public sealed class AcePathInfo
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required bool Exists { get; init; }
    public double SizeMb { get; init; }
}

public sealed class AceVirtCheckItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required AceVirtStatus Status { get; init; }
    public required string Detail { get; init; }
    public required string Advice { get; init; }
}

public sealed class AceVirtualizationCheckResult
{
    public required List<AceVirtCheckItem> Hardware { get; init; }
    public required List<AceVirtCheckItem> System { get; init; }
    public bool HasFailure => Hardware.Concat(System).Any(i => i.Status == AceVirtStatus.Fail);
    /// <summary>
    /// An empty hardware or system list counts as unknown, so a result missing either group can
    /// never report AllPass.
    /// </summary>
    public bool HasUnknown => Hardware.Count == 0 || System.Count == 0
                              || Hardware.Concat(System).Any(i => i.Status == AceVirtStatus.Unknown);
    public bool HasWarnings => Hardware.Concat(System).Any(i => i.Status == AceVirtStatus.Warn);

    /// <summary>
    /// Only failing items with one of these three ids count as fixable; a Fail with any other id,
    /// or a Warn on one of these ids, does not.
    /// </summary>
    public bool HasFixableConflict => System.Any(i =>
        i.Status == AceVirtStatus.Fail
        && i.Id is "system.hypervisor-runtime"
            or "system.vbs"
            or "system.hvci");

    public bool AllPass => !HasFailure && !HasUnknown && !HasWarnings;
    /// <summary>
    /// Precedence is failure, then unknown, then warning, then all pass; a result with both a Fail
    /// and an Unknown shows only the failure text.
    /// </summary>
    public string OverallSummary => HasFailure
        ? "存在已确认未达标项：请查看具体状态与处理指引。"
        : HasUnknown
            ? "部分项目无法确认；读取失败不代表环境不合格，请按单项提示核对。"
            : HasWarnings
                ? "未发现已确认的冲突或未达标项；存在配置提醒，请查看详情。"
                : "本次检测项目均满足本工具的虚拟化兼容性标准；不代表 ACE 通过保证。";

    public string BoardInfo { get; init; } = "";
}
