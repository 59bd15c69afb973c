/*
 * Turns a runtime guard status (IFEO interception entries, UE4 permission leftovers and installed
 * VC++ redistributables) into a reconcile snapshot, and after a recovery into a checked outcome.
 * Complete checks that the counts agree with each other, NeedsOrdinaryRecovery decides whether the
 * "guard" recovery scope is offered, and VerifiedClosed is the stricter test that lets
 * BuildOutcome mark a recovery as verified. BuildOutcome calls Build on the status read after the
 * operation, so its message ends with that fresh summary.
 */
namespace RaldeTix.Services;

public static class RuntimeGuardRecoveryReport
{
    /// <summary>
    /// Only entries owned by this tool or pending restores count here, so a status whose IFEO
    /// entries are all external leaves the recovery scope unavailable.
    /// </summary>
    private static bool NeedsOrdinaryRecovery(RuntimeGuardStatus status) =>
        status.IfeoApplied || status.IfeoManagedCount > 0 || status.IfeoRestorePending ||
        status.Ue4PrereqDenied || status.Ue4RestorePending;

    /// <summary>
    /// The counts must add up: with IfeoCount 3, managed 2 plus external 1 passes, while managed 2
    /// plus external 2 fails. A non-empty GuardIssue or an IfeoTotal of zero also fails, and when
    /// IfeoApplied is set every target in scope must be managed.
    /// </summary>
    private static bool Complete(RuntimeGuardStatus status) =>
        status.GuardIssue.Length == 0 &&
        status.IfeoTotal > 0 &&
        status.IfeoCount >= 0 && status.IfeoManagedCount >= 0 && status.IfeoExternalCount >= 0 &&
        status.ScopeManagedCount >= 0 && status.ScopeBlockedCount >= 0 &&
        status.IfeoManagedCount + status.IfeoExternalCount == status.IfeoCount &&
        status.ScopeManagedCount <= status.IfeoManagedCount &&
        status.ScopeBlockedCount <= status.IfeoCount &&
        status.ScopeManagedCount <= status.ScopeBlockedCount &&
        status.ScopeBlockedCount <= status.IfeoTotal &&
        (!status.IfeoApplied || status.ScopeManagedCount == status.IfeoTotal);

    /// <summary>
    /// External and scope-blocked entries also block this, so leftovers from other programs keep a
    /// recovery from being reported as closed.
    /// </summary>
    internal static bool VerifiedClosed(RuntimeGuardStatus status) =>
        Complete(status) && !NeedsOrdinaryRecovery(status) &&
        status.IfeoCount == 0 && status.IfeoExternalCount == 0 && status.ScopeBlockedCount == 0;

    public static ReconcileSnapshot Build(RuntimeGuardStatus status)
    {
        bool complete = Complete(status);
        bool needsCleanup = NeedsOrdinaryRecovery(status);
        string guardState = status.IfeoCount > 0
            ? $"IFEO 拦截：本工具 {status.IfeoManagedCount} 项、外部 {status.IfeoExternalCount} 项；当前范围 {status.ScopeManagedCount}/{status.IfeoTotal}"
            : status.IfeoRestorePending ? "IFEO 有待处理记录或归属标记残留" : "未发现 IFEO 拦截";
        // IfeoApplied is tested before needsCleanup because it always makes needsCleanup true and
        // should get the stronger message; an incomplete status overrides both.
        string summary = !complete
            ? "运行库防护状态核对不完整，不能确认已关闭。"
            : status.IfeoApplied
                ? "运行库防护全部生效，可关闭并复核。"
                : needsCleanup
                    ? "运行库防护部分生效或有旧残留，可关闭并复核；不是无需恢复。"
                    : status.IfeoCount > 0
                        ? "仍有其他程序的安装器拦截；普通关闭不会强制移除，请在运行库页确认清理。"
                        : "未检测到运行库拦截或待恢复残留。";
        // The reason is left empty whenever the scope is available, even when the status is
        // incomplete.
        string reason = needsCleanup ? "" :
            !complete ? "状态不完整，请在运行库页重新核对或重试关闭。" :
            status.IfeoCount > 0 ? "仅有外部拦截，需在运行库页明确确认「强制清理拦截」。" :
            "没有本工具拦截或待恢复残留。";
        return new ReconcileSnapshot
        {
            Module = "runtime",
            Summary = summary,
            Complete = complete,
            Items = new[]
            {
                new ReconcileItem { Id = "ifeo", Kind = "guard", State = guardState, Detail = status.GuardIssue },
                new ReconcileItem { Id = "ue4", Kind = "guard", State = status.Ue4PrereqDenied ? "UE4 旧版拒绝执行权限仍存在" : status.Ue4RestorePending ? "UE4 权限仍有待处理记录" : "未发现 UE4 旧权限残留" },
                new ReconcileItem { Id = "redist", Kind = "redist", State = $"已安装 VC++ 2015-2022 运行库 {status.InstalledRedists.Count} 项" }
            },
            RecoveryScopes = new[]
            {
                new RecoveryScope
                {
                    Id = "guard",
                    Description = "关闭本工具运行库拦截并处理旧残留，完成后再次核对",
                    Available = needsCleanup,
                    Reason = reason,
                    AffectedCount = status.IfeoManagedCount + (status.IfeoRestorePending ? 1 : 0) + (status.Ue4PrereqDenied || status.Ue4RestorePending ? 1 : 0)
                }
            }
        };
    }

    public static RecoverOutcome BuildOutcome(OperationResult operation, RuntimeGuardStatus after)
    {
        ReconcileSnapshot snapshot = Build(after);
        // A failed operation is never verified, even when the status read afterwards is clean.
        bool verified = operation.Success && VerifiedClosed(after);
        return new RecoverOutcome
        {
            Scope = "guard",
            Success = operation.Success,
            Verified = verified,
            VerifiedSnapshot = snapshot,
            Message = operation.Message + (verified
                ? "\n复核通过：未检测到安装器拦截、旧权限残留或待恢复记录。"
                : "\n复核未通过，保留阻塞与原始证据。" + snapshot.Summary)
        };
    }
}
