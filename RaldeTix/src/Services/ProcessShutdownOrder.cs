using System.Runtime.InteropServices;

namespace RaldeTix.Services;

/// <summary>
/// 系统关机/注销时的进程结束顺序：主程序先于官方后端收到结束通知，
/// 以便主程序在后端退出前完成停止与恢复交接。
/// </summary>
public static class ProcessShutdownOrder
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessShutdownParameters(uint level, uint flags);

    /// <summary>
    /// The host uses 0x300 and the backend 0x200, so the host is notified first. Failure is only
    /// logged and startup continues.
    /// </summary>
    public static void Configure(bool host)
    {
        // 级别越高越早收到结束通知；应用程序范围为 0x100-0x3FF，默认 0x280。
        if (!SetProcessShutdownParameters(host ? 0x300u : 0x200u, 0))
            Log.Warn("进程关机顺序设置失败：" + Marshal.GetLastPInvokeError());
    }
}
