using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 进程身份核验：PID、创建时间（UTC）与映像路径三者一致才视为同一进程实例。
/// State 返回 "same"（同一实例仍在运行）、"missing"（已退出或 PID 复用）、"unknown"（无法读取）。
/// </summary>
internal static class ProcmanIdentity
{
    private const uint QueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;
    private const int ErrorInvalidParameter = 87;
    private const uint StillActive = 259;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);

    internal static ProcmanProcessIdentity? TryIdentify(int pid)
    {
        // Non-positive PIDs are rejected without opening anything.
        if (pid <= 0) return null;
        using var handle = OpenProcess(QueryLimitedInformation | Synchronize, false, pid);
        if (handle.IsInvalid) return null;
        return Read(handle, pid);
    }

    internal static bool Verify(int pid, long startTimeUtcTicks, string executablePath)
        => State(new ProcmanProcessIdentity(pid, new DateTime(startTimeUtcTicks, DateTimeKind.Utc), executablePath)) == "same";

    internal static string State(ProcmanProcessIdentity identity)
    {
        // An identity with no PID or start time can never be proven either way.
        if (identity.Pid <= 0 || identity.StartTimeUtcTicks <= 0) return "unknown";
        using var handle = OpenProcess(QueryLimitedInformation | Synchronize, false, identity.Pid);
        if (handle.IsInvalid)
            // Only "no such process" proves the instance is gone; access denied and other errors
            // leave the identity undecided.
            return Marshal.GetLastWin32Error() == ErrorInvalidParameter ? "missing" : "unknown";
        if (!GetExitCodeProcess(handle, out var code)) return "unknown";
        // An exited process still reachable through its PID counts as gone.
        if (code != StillActive) return "missing";
        var current = Read(handle, identity.Pid);
        if (current is null) return "unknown";
        // A live process with another start time or path is a different instance on a reused PID,
        // so it counts as missing.
        return current.StartTimeUtcTicks == identity.StartTimeUtcTicks && SamePath(current.ExecutablePath, identity.ExecutablePath)
            ? "same" : "missing";
    }

    /// <summary>Rechecks an already opened handle against the identity, so the handle that will be written to is the one verified.</summary>
    internal static bool Matches(SafeProcessHandle handle, ProcmanProcessIdentity identity)
    {
        if (!GetExitCodeProcess(handle, out var code) || code != StillActive) return false;
        var current = Read(handle, identity.Pid);
        return current is not null && current.StartTimeUtcTicks == identity.StartTimeUtcTicks
            && SamePath(current.ExecutablePath, identity.ExecutablePath);
    }

    /// <summary>Returns the full Win32 image path of the handle, or an empty string when it cannot be read.</summary>
    internal static string ReadPath(SafeProcessHandle handle)
    {
        // The size is in characters; on success the call overwrites it with the length written,
        // which then bounds the string taken from the buffer.
        var size = 32768u;
        var buffer = new StringBuilder((int)size);
        return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : "";
    }

    /// <summary>系统目录与本工具自身的进程不接受进程管理写入。</summary>
    internal static bool IsProtectedPath(string path)
    {
        try
        {
            // Anything that cannot be checked, such as an empty or relative path or a throw,
            // counts as protected.
            if (path.Length == 0 || !Path.IsPathFullyQualified(path)) return true;
            if (Path.GetFileNameWithoutExtension(path).StartsWith("RaldeTix", StringComparison.OrdinalIgnoreCase)) return true;
            // A separator is appended so a folder whose name merely begins with the Windows
            // directory's name does not match the prefix.
            var windows = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;
            var own = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar;
            return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase) || path.StartsWith(own, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    private static ProcmanProcessIdentity? Read(SafeProcessHandle handle, int pid)
    {
        // A failed time query or a non-positive creation time gives no identity, so nothing is
        // compared against it later.
        if (!GetProcessTimes(handle, out var creation, out _, out _, out _) || creation <= 0) return null;
        var path = ReadPath(handle);
        if (path.Length == 0) return null;
        // The creation time is a FILETIME and is converted to UTC for comparison.
        return new ProcmanProcessIdentity(pid, DateTime.FromFileTimeUtc(creation), path);
    }

    private static bool SamePath(string left, string right)
    {
        // Both paths are normalized before a case-insensitive compare; one that cannot be
        // normalized never matches.
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
