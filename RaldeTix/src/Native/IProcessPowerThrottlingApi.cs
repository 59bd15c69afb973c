/*
 * Reads and writes ProcessPowerState on a process handle through Win32 or native calls that return
 * int statuses; Win32Error maps a status.
 */
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Native;

internal interface IProcessPowerThrottlingApi
{
    int ReadWin32(SafeProcessHandle process, ref ProcessPowerState state);
    int WriteWin32(SafeProcessHandle process, ref ProcessPowerState state);
    int ReadNative(SafeProcessHandle process, ref ProcessPowerState state, out uint length);
    int WriteNative(SafeProcessHandle process, ref ProcessPowerState state);
    int Win32Error(int status);
}
