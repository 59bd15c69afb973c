namespace RaldeTix.Services;

/// <summary>
/// ACE 反作弊进程保护名单：界面展示、规则保存与逐进程回收共用同一判定。
/// 名称以 SGuard / ACE- 开头，或位于 AntiCheatExpert 目录下的可执行文件视为受保护。
/// </summary>
public static class ProcmanProcessProtection
{
    public const string ProtectedOperationMessage = "ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或逐进程回收。";

    public static bool IsAceProtected(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        var name = Path.GetFileName(executablePath.Trim());
        return name.StartsWith("SGuard", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ACE-", StringComparison.OrdinalIgnoreCase)
            || executablePath.Replace('/', '\\').Contains(@"\AntiCheatExpert\", StringComparison.OrdinalIgnoreCase);
    }
}
