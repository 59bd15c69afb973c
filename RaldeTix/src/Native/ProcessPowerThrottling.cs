using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Native;

/// <summary>
/// Reads and writes a process's power-throttling (EcoQoS) state. Get/SetProcessInformation is
/// tried first; where Windows does not answer it (GetProcessInformation for this class exists only
/// on Windows 11), NtQuery/NtSetInformationProcess is used instead.
/// </summary>
internal static class ProcessPowerThrottling
{
    private const uint CurrentVersion = 1; // PROCESS_POWER_THROTTLING_CURRENT_VERSION
    internal const uint ExecutionSpeed = 1; // PROCESS_POWER_THROTTLING_EXECUTION_SPEED
    internal const uint IgnoreTimerResolution = 4; // PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION
    private static readonly IProcessPowerThrottlingApi Api = new NativeApi();

    internal static ProcessPowerState Read(SafeProcessHandle process)
    {
        // Version must be set before every call.
        var state = new ProcessPowerState { Version = CurrentVersion };
        if (Api.ReadWin32(process, ref state) == 0) return state;
        // The struct is rebuilt so nothing left by the failed Win32 read carries into the native
        // query.
        state = new ProcessPowerState { Version = CurrentVersion };
        int status = Api.ReadNative(process, ref state, out uint length);
        // A negative NTSTATUS is failure. It is converted to a Win32 error code for the exception.
        if (status < 0) throw new Win32Exception(Api.Win32Error(status));
        // A short answer would leave the masks unfilled, so it is refused rather than read as zero.
        if (length != (uint)Marshal.SizeOf<ProcessPowerState>()) throw new Win32Exception(24);
        return state;
    }

    /// <summary>
    /// control selects which bits are managed, and state sets them. control = state =
    /// ExecutionSpeed turns throttling on. control = ExecutionSpeed with state = 0 turns it off.
    /// </summary>
    internal static void Write(SafeProcessHandle process, uint control, uint state)
    {
        var value = new ProcessPowerState { Version = CurrentVersion, ControlMask = control, StateMask = state };
        // Any nonzero Win32 error falls through to the native call rather than throwing.
        if (Api.WriteWin32(process, ref value) == 0) return;
        int status = Api.WriteNative(process, ref value);
        if (status < 0) throw new Win32Exception(Api.Win32Error(status));
    }

    private sealed class NativeApi : IProcessPowerThrottlingApi
    {
        /// <summary>
        /// The Win32 and native calls number their information classes separately, hence the two
        /// constants.
        /// </summary>
        private const int ProcessPowerThrottling = 4;       // PROCESS_INFORMATION_CLASS
        private const int ProcessPowerThrottlingState = 77; // PROCESSINFOCLASS

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessInformation(SafeProcessHandle process, int infoClass, ref ProcessPowerState info, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(SafeProcessHandle process, int infoClass, ref ProcessPowerState info, int size);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass, ref ProcessPowerState info, int size, out uint returned);

        [DllImport("ntdll.dll")]
        private static extern int NtSetInformationProcess(SafeProcessHandle process, int infoClass, ref ProcessPowerState info, int size);

        [DllImport("ntdll.dll")]
        private static extern int RtlNtStatusToDosError(int status);

        /// <summary>
        /// Both paths pass the same struct size. The native read checks the returned length against
        /// it.
        /// </summary>
        private static int Size => Marshal.SizeOf<ProcessPowerState>();

        public int ReadWin32(SafeProcessHandle process, ref ProcessPowerState state)
            => GetProcessInformation(process, ProcessPowerThrottling, ref state, Size) ? 0 : Marshal.GetLastWin32Error();

        public int WriteWin32(SafeProcessHandle process, ref ProcessPowerState state)
            => SetProcessInformation(process, ProcessPowerThrottling, ref state, Size) ? 0 : Marshal.GetLastWin32Error();

        public int ReadNative(SafeProcessHandle process, ref ProcessPowerState state, out uint length)
            => NtQueryInformationProcess(process, ProcessPowerThrottlingState, ref state, Size, out length);

        public int WriteNative(SafeProcessHandle process, ref ProcessPowerState state)
            => NtSetInformationProcess(process, ProcessPowerThrottlingState, ref state, Size);

        public int Win32Error(int status) => RtlNtStatusToDosError(status);
    }
}
