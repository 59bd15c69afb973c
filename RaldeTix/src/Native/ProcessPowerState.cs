/*
 * Sequential version, control-mask and state-mask fields, passed by reference to
 * IProcessPowerThrottlingApi calls.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct ProcessPowerState
{
    internal uint Version;
    internal uint ControlMask;
    internal uint StateMask;
}
