using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 临时启用当前进程令牌中的特权（默认 SeIncreaseBasePriorityPrivilege），释放时恢复原状态。
/// 令牌没有该特权时抛出，调用方按失败处理。
/// </summary>
internal sealed class FramePriorityPrivilege : IDisposable
{
    /// <summary>
    /// These are the token access rights for adjusting and querying privileges, and the attribute
    /// that enables a privilege.
    /// </summary>
    private const uint AdjustPrivileges = 0x20, Query = 0x8, Enabled = 0x2;

    /// <summary>
    /// Pack 4 keeps the 8-byte LUID at offset 4, so the struct is 16 bytes like a one-entry
    /// TOKEN_PRIVILEGES. Default packing would give 24 bytes with the LUID at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges { public uint Count; public long Luid; public uint Attributes; }

    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges state, int length, out TokenPrivileges previous, out int returned);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();

    private readonly SafeAccessTokenHandle _token;
    /// <summary>
    /// This field is not readonly because Dispose passes it by ref back to AdjustTokenPrivileges.
    /// </summary>
    private TokenPrivileges _previous;
    private bool _disposed;

    private FramePriorityPrivilege(SafeAccessTokenHandle token, TokenPrivileges previous) { _token = token; _previous = previous; }

    internal static FramePriorityPrivilege Acquire(string privilege = "SeIncreaseBasePriorityPrivilege")
    {
        if (!OpenProcessToken(GetCurrentProcess(), AdjustPrivileges | Query, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开进程令牌");
        try
        {
            if (!LookupPrivilegeValue(null, privilege, out var luid)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法查询特权 " + privilege);
            var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = Enabled };
            // AdjustTokenPrivileges succeeds even when the privilege is absent; ERROR_NOT_ALL_ASSIGNED
            // (1300) is what reports that case.
            if (!AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf<TokenPrivileges>(), out var previous, out _)
                || Marshal.GetLastWin32Error() == 1300)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "当前令牌没有特权 " + privilege);
            // The token now belongs to the instance. The catch disposes it only when acquisition
            // fails.
            return new FramePriorityPrivilege(token, previous);
        }
        catch { token.Dispose(); throw; }
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the privilege state is restored at most once.
        if (_disposed) return;
        _disposed = true;
        // Restores exactly the attributes reported before; a previous count of 0 means the
        // privilege was already enabled and nothing needs to change.
        if (_previous.Count > 0) AdjustTokenPrivileges(_token, false, ref _previous, Marshal.SizeOf<TokenPrivileges>(), out _, out _);
        _token.Dispose();
    }
}
