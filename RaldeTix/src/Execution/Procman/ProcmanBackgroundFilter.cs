using System.Runtime.InteropServices;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>后台内存回收的进程过滤：系统进程（会话 0 或 Windows 目录）、本工具进程与受保护路径。</summary>
internal static class ProcmanBackgroundFilter
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    /// <summary>A session that cannot be read counts as a system process.</summary>
    internal static bool IsSystemProcess(ProcmanProcessIdentity identity)
    {
        // Session 0 hosts services, so it counts as a system process.
        if (!ProcessIdToSessionId((uint)identity.Pid, out var session) || session == 0) return true;
        // The trailing separator keeps a sibling folder that shares the prefix, such as
        // "C:\WindowsApps\...", from matching "C:\Windows".
        var windows = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;
        return identity.ExecutablePath.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsToolProcess(string executablePath)
    {
        // The trailing separator stops sibling folders from matching. The file-name test also
        // catches tool copies that run from other folders.
        var own = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar;
        return Path.GetFileName(executablePath).StartsWith("RaldeTix", StringComparison.OrdinalIgnoreCase)
            || executablePath.StartsWith(own, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsExcluded(ProcmanProcessIdentity identity)
        => IsSystemProcess(identity) || ProcmanIdentity.IsProtectedPath(identity.ExecutablePath)
           || ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath);
}
