/*
 * Returns the ID of the process that owns the foreground window, or -1 when there is no foreground
 * window, the owner lookup returns zero, or a call throws.
 */
using System.Runtime.InteropServices;

namespace RaldeTix.Execution.Procman;

internal static class NativeProcman
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", SetLastError=true)] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    public static int ForegroundPid()
    {
        try
        {
            var window = GetForegroundWindow();
            if (window == 0) return -1; var tid = GetWindowThreadProcessId(window, out var pid);
            return tid == 0 ? -1 : (int)pid;
        }
        catch { return -1; }
    }
}
