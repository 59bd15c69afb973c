using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Native;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// Win10 实验路径的策略能力自检：只在本后端进程自身上施加并撤回定时器忽略位，确认系统接受该位、
/// 回读生效且能恢复原值，不触碰任何游戏进程。
/// </summary>
internal static class FrameTimerPolicyProbeHost
{
    /// <summary>Windows 10 1809 (build 17763) and later are candidates for the ignore bit.</summary>
    internal static bool Candidate(Version version) => version.Major == 10 && version.Build >= 17763;

    internal static FrameTimerPolicyResult RunIsolated()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // The handle is not owned here. Disposing this wrapper leaves closing it to the
            // Process object.
            using var handle = new SafeProcessHandle(process.Handle, false);
            var raw = ProcessPowerThrottling.Read(handle);
            var original = new FrameTimerPowerState(raw.ControlMask, raw.StateMask & raw.ControlMask);
            var applied = original.Apply();
            ProcessPowerThrottling.Write(handle, applied.Control, applied.State);
            var back = ProcessPowerThrottling.Read(handle);
            // The ignore bit is read back before restoring, since the restore write clears it.
            var forced = new FrameTimerPowerState(back.ControlMask, back.StateMask & back.ControlMask).Forced;
            var restore = applied.Restore(original);
            ProcessPowerThrottling.Write(handle, restore.Control, restore.State);
            back = ProcessPowerThrottling.Read(handle);
            // An unconfirmed restore makes the result false even when the bit was observed,
            // because the original value takes precedence.
            if (!new FrameTimerPowerState(back.ControlMask, back.StateMask & back.ControlMask).SameTimerBit(original))
                return new(false, "自检后本进程原值恢复未确认。");
            return forced ? new(true, "") : new(false, "系统接受了写入但回读未见忽略位。");
        }
        catch (Exception ex) { return new(false, ex.Message); }
    }
}
