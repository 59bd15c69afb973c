using System.Runtime.InteropServices;

namespace RaldeTix.Services;

/// <summary>本次系统启动的标识（内核启动环境信息中的 BootIdentifier GUID）。</summary>
internal static class WindowsBootIdentity
{
    private const int SystemBootEnvironmentInformation = 90;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int kind, out BootEnvironment info, int length, out int returned);

    /// <summary>
    /// Field order and sequential layout must match the native structure. Its marshalled size is
    /// the length passed to the query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BootEnvironment
    {
        public Guid BootIdentifier;
        public int FirmwareType;
        public ulong BootFlags;
    }

    /// <summary>读取失败时返回 null。</summary>
    public static string? Read()
    {
        var status = NtQuerySystemInformation(SystemBootEnvironmentInformation, out var info, Marshal.SizeOf<BootEnvironment>(), out _);
        // A non-zero status and an empty GUID both give null. "D" gives the hyphenated form
        // without braces.
        return status == 0 && info.BootIdentifier != Guid.Empty ? info.BootIdentifier.ToString("D") : null;
    }
}
