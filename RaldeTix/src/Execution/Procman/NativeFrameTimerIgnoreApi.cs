using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Native;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 通过进程电源节流状态（PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION）读写目标进程的
/// 定时器请求忽略位。句柄打开后先复核身份，PID 复用时拒绝写入。
/// </summary>
internal sealed class NativeFrameTimerIgnoreApi(bool ignoreList, bool customTarget) : IFrameTimerIgnoreApi
{
    private const uint QueryLimitedInformation = 0x1000, SetInformation = 0x0200;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    public string IdentityState(ProcmanProcessIdentity identity) => ProcmanIdentity.State(identity);

    public IFrameTimerIgnoreHandle Open(ProcmanProcessIdentity identity)
    {
        var label = ignoreList ? "忽略列表进程" : customTarget ? "自定义游戏进程" : "游戏进程";
        // Query access reads the throttling state and set access writes it. Both are requested
        // here, so a handle that could not write fails at open time.
        var handle = OpenProcess(QueryLimitedInformation | SetInformation, false, identity.Pid);
        if (handle.IsInvalid)
        {
            // The last error is read before Dispose so that no later call can replace it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException($"无法打开{label}：{new Win32Exception(error).Message}");
        }
        // The open handle keeps the instance alive, so checking identity now ensures that writes
        // through this handle reach that instance even if the PID is reused.
        if (!ProcmanIdentity.Matches(handle, identity))
        {
            handle.Dispose();
            throw new IOException($"{label}已退出或身份变化，未写入");
        }
        return new Handle(handle);
    }

    private sealed class Handle(SafeProcessHandle handle) : IFrameTimerIgnoreHandle
    {
        public FrameTimerPowerState Read()
        {
            var state = ProcessPowerThrottling.Read(handle);
            // The same normalisation as FrameTimerPowerState: State bits outside ControlMask are
            // dropped.
            return new(state.ControlMask, state.StateMask & state.ControlMask);
        }

        public void Write(FrameTimerPowerState state) => ProcessPowerThrottling.Write(handle, state.Control, state.State);

        public void Dispose() => handle.Dispose();
    }
}
