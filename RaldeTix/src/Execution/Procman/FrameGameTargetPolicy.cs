using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 帧格功能可写入的游戏目标：内置目标为三角洲主进程；自定义目标须与所选可执行文件完全同一路径，
/// 且不是 ACE、系统或本工具进程。两者都要求完整身份（PID、启动时间、绝对路径）。
/// </summary>
internal static class FrameGameTargetPolicy
{
    internal const string DeltaExecutable = "DeltaForceClient-Win64-Shipping.exe";

    internal static bool LegacyDelta(ProcmanProcessIdentity identity)
        => Complete(identity) && Path.GetFileName(identity.ExecutablePath).Equals(DeltaExecutable, StringComparison.OrdinalIgnoreCase);

    internal static bool CustomBackup(ProcmanProcessIdentity identity, string targetPath)
    {
        if (!Complete(identity) || string.IsNullOrWhiteSpace(targetPath) || !Path.IsPathFullyQualified(targetPath)) return false;
        // Protection is checked on the running process's own path, not on the target path passed
        // in.
        if (ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath) || ProcmanIdentity.IsProtectedPath(identity.ExecutablePath)) return false;
        // Both paths are normalized before a case-insensitive compare. A path that GetFullPath
        // rejects counts as no match.
        try { return string.Equals(Path.GetFullPath(identity.ExecutablePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// A PID or start time of zero or less, or a relative path, makes the identity incomplete.
    /// </summary>
    private static bool Complete(ProcmanProcessIdentity identity)
        => identity.Pid > 0 && identity.StartTimeUtcTicks > 0 && Path.IsPathFullyQualified(identity.ExecutablePath);
}
