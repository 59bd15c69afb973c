using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Native;

namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// Windows 11 起，被遮挡或最小化的进程的定时器请求可能被系统忽略。持有进程在申请前明确声明
/// “不忽略定时器请求”（IGNORE_TIMER_RESOLUTION 控制位置 1、状态位置 0）并回读确认。
/// Windows 10 没有这一语义，不写入（required=false 时直接通过）。
/// </summary>
internal static class OptimalClockTimerPolicy
{
    internal static bool TryHonorRequests(out string error, IOptimalClockTimerPolicyApi? api, bool required)
    {
        error = "";
        // When the Windows 11 semantics are not required, nothing is read or written and the call
        // reports success with an empty error.
        if (!required) return true;
        try
        {
            // Creating the default API inside the try means a failure to reach the current process
            // is also reported through error.
            api ??= new CurrentProcessApi();
            var current = api.Read();
            var bit = ProcessPowerThrottling.IgnoreTimerResolution;
            // Only the one bit changes: it is set in the control mask and cleared in the state
            // mask, and every other throttling bit is written back as read.
            api.Write(new OptimalClockPowerState(current.Control | bit, current.State & ~bit));
            var back = api.Read();
            // Success rests on the read-back, not on the write: the control bit must be set and
            // the state bit clear.
            if ((back.Control & bit) != 0 && (back.State & bit) == 0) return true;
            error = "定时器请求忽略策略回读未确认";
            return false;
        }
        catch (Exception ex)
        {
            error = "定时器请求策略设置失败：" + ex.Message;
            return false;
        }
    }

    private sealed class CurrentProcessApi : IOptimalClockTimerPolicyApi
    {
        public OptimalClockPowerState Read()
        {
            using var process = Process.GetCurrentProcess();
            // ownsHandle is false because the handle belongs to the Process object that the using
            // statement disposes.
            using var handle = new SafeProcessHandle(process.Handle, false);
            var state = ProcessPowerThrottling.Read(handle);
            // State bits outside the control mask are dropped, so the read-back check only sees
            // bits the control mask governs.
            return new(state.ControlMask, state.StateMask & state.ControlMask);
        }

        public void Write(OptimalClockPowerState state)
        {
            using var process = Process.GetCurrentProcess();
            using var handle = new SafeProcessHandle(process.Handle, false);
            ProcessPowerThrottling.Write(handle, state.Control, state.State);
        }
    }
}
