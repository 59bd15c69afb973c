/*
 * Wraps Service Control Manager access to one named service. The constructor connects with
 * connect-only rights and opens the service with query rights, adding change-config, start and
 * stop only when writable; Dispose releases both handles. Read rejects configurations this tool
 * will not switch, then adds the delayed-auto-start flag and the current state and process id.
 * SetMode, RequestStop and RequestStart only submit a request, so callers must poll with WaitFor
 * to confirm the outcome.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Services;

// 仅限“显示驱动程序容器”这一独立服务；不提供任何启动/停止/枚举依赖的其他能力。
internal sealed class NvContainerScm : INvContainerScm
{
    internal const string ServiceName = "NVDisplay.ContainerLocalSystem";

    /// <summary>
    /// Mirrors QUERY_SERVICE_CONFIGW; its string fields point into the same buffer, so Read decodes
    /// them before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Config
    {
        internal uint Type;
        internal uint Mode;
        internal uint Error;
        internal IntPtr Image;
        internal IntPtr Group;
        internal uint Tag;
        internal IntPtr Dependencies;
        internal IntPtr Account;
        internal IntPtr DisplayName;
    }

    /// <summary>
    /// SERVICE_STATUS, filled by ControlService; only StatusEx, with the process id, is read back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Status
    {
        internal uint Type;
        internal uint State;
        internal uint Controls;
        internal uint Win32Exit;
        internal uint ServiceExit;
        internal uint Checkpoint;
        internal uint WaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StatusEx
    {
        internal uint Type;
        internal uint State;
        internal uint Controls;
        internal uint Win32Exit;
        internal uint ServiceExit;
        internal uint Checkpoint;
        internal uint WaitHint;
        internal uint Pid;
        internal uint Flags;
    }

    /// <summary>
    /// Closes SCM and service handles with CloseServiceHandle; the private constructor is what
    /// P/Invoke uses to create instances for returned handles.
    /// </summary>
    private sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private ServiceHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    private const uint ReadAccess = 0x0005;      // 查询配置+查询状态
    /// <summary>
    /// Requested only when the instance is writable, so a read-only instance cannot reconfigure,
    /// start or stop the service.
    /// </summary>
    private const uint ChangeConfig = 0x0002;
    private const uint Start = 0x0010;
    private const uint Stop = 0x0020;
    private const int InsufficientBuffer = 122;
    // 文档约定：目标已经处于所请求的状态时会返回这些错误。它们只说明
    // “请求发给了服务控制器”；调用方随后仍必须完整轮询并确认最终状态。
    private const int AlreadyRunning = 1056;
    private const int NotActive = 1062;
    private readonly ServiceHandle manager;
    private readonly ServiceHandle service;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern ServiceHandle OpenSCManagerW(
        string machine, string database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern ServiceHandle OpenServiceW(
        ServiceHandle scm, string name, uint access);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool QueryServiceConfigW(
        ServiceHandle svc, IntPtr cfg, uint size, out uint needed);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool QueryServiceConfig2W(
        ServiceHandle svc, uint level, out int info, uint size, out uint needed);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        ServiceHandle svc, uint level, out StatusEx status, uint size,
        out uint needed);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool ChangeServiceConfigW(
        ServiceHandle svc, uint type, uint mode, uint error, string binary,
        string group, IntPtr tag, string deps, string user, string password,
        string display);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool ControlService(
        ServiceHandle svc, uint code, out Status status);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", ExactSpelling = true, SetLastError = true)]
    private static extern bool StartServiceW(
        ServiceHandle svc, uint argc, IntPtr argv);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    internal NvContainerScm(bool writable)
    {
        manager = OpenSCManagerW(null, null, 0x00000001); // SC_MANAGER_CONNECT
        if (manager.IsInvalid)
        {
            // The last error is captured before Dispose, which could overwrite it.
            Win32Exception error = LastError("连接 Windows 服务管理器");
            manager.Dispose();
            throw error;
        }
        try
        {
            service = OpenServiceW(
                manager, ServiceName,
                ReadAccess | (writable ? ChangeConfig | Start | Stop : 0));
            if (service.IsInvalid)
            {
                Win32Exception error = LastError("打开目标服务");
                service.Dispose();
                throw error;
            }
        }
        catch
        {
            manager.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        service.Dispose();
        manager.Dispose();
    }

    /// <summary>
    /// A zero-size call must fail with ERROR_INSUFFICIENT_BUFFER; the reported size is bounded
    /// between the struct size and 8192 bytes before allocating. The configuration is rejected
    /// unless it is SERVICE_WIN32_OWN_PROCESS (0x10), runs as LocalSystem, has no dependencies, has
    /// an image that parses, and has a start type of Automatic, Manual or Disabled.
    /// </summary>
    public NvContainerState Read()
    {
        uint needed;
        if (QueryServiceConfigW(service, IntPtr.Zero, 0, out needed)
            || Marshal.GetLastWin32Error() != InsufficientBuffer
            || needed < (ulong)Marshal.SizeOf(typeof(Config))
            || needed > 8192)
        {
            throw LastError("读取服务配置长度");
        }
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        string image;
        NvContainerMode mode;
        int delayed;
        StatusEx raw;
        try
        {
            if (!QueryServiceConfigW(service, buffer, needed, out needed))
            {
                throw LastError("读取服务配置");
            }
            Config cfg = Marshal.PtrToStructure<Config>(buffer);
            image = Marshal.PtrToStringUni(cfg.Image);
            if (cfg.Type != 0x10)
            {
                throw new InvalidOperationException(
                    "服务类型不是独立 Win32 服务（0x" + cfg.Type.ToString("X") + "）。");
            }
            if (!NvDisplayContainerService.IsLocalSystem(
                Marshal.PtrToStringUni(cfg.Account)))
            {
                throw new InvalidOperationException("服务登录账号不是 LocalSystem。");
            }
            // Dependencies is a double-null-terminated list, so a zero first character means it is
            // empty.
            if (cfg.Dependencies != IntPtr.Zero
                && Marshal.ReadInt16(cfg.Dependencies) != 0)
            {
                throw new InvalidOperationException(
                    "此安装为显示容器声明了依赖项；为避免停启其他服务，不提供切换。");
            }
            string problem;
            if (NvDisplayContainerService.ParseImage(image, out problem) == null)
            {
                throw new InvalidOperationException(problem);
            }
            mode = (NvContainerMode)cfg.Mode;
            if (mode != NvContainerMode.Automatic
                && mode != NvContainerMode.Manual
                && mode != NvContainerMode.Disabled)
            {
                throw new InvalidOperationException("服务的启动类型不受支持。");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        // Level 3 returns a single BOOL, read into an int.
        if (!QueryServiceConfig2W(service, 3 /* SERVICE_CONFIG_DELAYED_AUTO_START_INFO */,
            out delayed, (uint)Marshal.SizeOf(typeof(int)), out needed))
        {
            throw LastError("读取延迟自动启动标记");
        }
        raw = ReadStatus();
        return new NvContainerState(
            image, mode, delayed != 0, (NvContainerRun)raw.State, raw.Pid);
    }

    /// <summary>
    /// uint.MaxValue is SERVICE_NO_CHANGE and the null strings leave their fields alone, so only
    /// the start type changes; the delayed-auto-start flag is not touched.
    /// </summary>
    public void SetMode(NvContainerMode mode)
    {
        if (!ChangeServiceConfigW(
            service, uint.MaxValue, (uint)mode, uint.MaxValue, null, null,
            IntPtr.Zero, null, null, null, null))
        {
            throw LastError("修改服务启动类型");
        }
    }

    /// <summary>
    /// ERROR_SERVICE_NOT_ACTIVE (1062) counts as a sent request; any other failure throws.
    /// </summary>
    public void RequestStop()
    {
        Status status;
        if (!ControlService(service, 1 /* SERVICE_CONTROL_STOP */, out status))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != NotActive)
            {
                throw Error("正常停止服务", error);
            }
        }
    }

    /// <summary>
    /// ERROR_SERVICE_ALREADY_RUNNING (1056) counts as a sent request; any other failure throws.
    /// </summary>
    public void RequestStart()
    {
        if (!StartServiceW(service, 0, IntPtr.Zero))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != AlreadyRunning)
            {
                throw Error("重新启动服务", error);
            }
        }
    }

    /// <summary>
    /// Checks before sleeping, so a service already in the expected state returns at once. Any
    /// state other than expected or pending throws immediately. Example: WaitFor(Stopped,
    /// StopPending) on a service seen as Running fails without waiting. Polls every 200 ms and
    /// gives up after about 25 s.
    /// </summary>
    public void WaitFor(NvContainerRun expected, NvContainerRun pending)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do
        {
            StatusEx status = ReadStatus();
            if (status.State == (uint)expected) return;
            if (status.State != (uint)pending)
            {
                throw new InvalidOperationException(
                    "服务未到达目标状态。状态码："
                    + status.State + "；服务退出码：" + status.Win32Exit);
            }
            Thread.Sleep(200);
        } while (clock.ElapsedMilliseconds < 25000);
        throw new TimeoutException("等待服务切换超时，请稍后再打开工具核对。");
    }

    /// <summary>
    /// Level 0 fills StatusEx, including the process id that Read reports.
    /// </summary>
    private StatusEx ReadStatus()
    {
        StatusEx data;
        uint needed;
        if (!QueryServiceStatusEx(
            service, 0 /* SC_STATUS_PROCESS_INFO */, out data,
            (uint)Marshal.SizeOf(typeof(StatusEx)), out needed))
        {
            throw LastError("读取服务状态");
        }
        return data;
    }

    /// <summary>
    /// Must run directly after the failing call marked SetLastError, before another call can
    /// replace the error.
    /// </summary>
    private static Win32Exception LastError(string step)
    {
        return Error(step, Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Builds the message from the step and the system text for the code; it is internal so
    /// registry code can pass its returned status codes directly.
    /// </summary>
    internal static Win32Exception Error(string step, int code)
    {
        return new Win32Exception(
            code, step + "失败（Windows 错误 " + code + "：" + new Win32Exception(code).Message + "）。");
    }
}
