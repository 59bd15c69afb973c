/*
 * Starts an external DPC executable as a child process so that it holds the system timer at one
 * millisecond, and shuts it down again. Ensure takes a session input lock and saves a journal
 * record before and after launch. It then polls the driver service and the timer readback until
 * both confirm. Stop uses that record, the boot id and the controller identity to decide whether
 * it may close the child, then waits for the service to disappear before archiving. Holding
 * re-checks the child, the record phase and the service on every read.
 */
namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// Service snapshot; readiness needs Exists, Running and Verified together, and Holding also
/// matches ImagePath against the saved ServicePath.
/// </summary>
internal sealed record DpcServiceObservation(bool Exists, bool Running, bool Verified, string ImagePath)
{
    public uint State { get; init; }
    public uint Type { get; init; }
    public uint Start { get; init; }
    public string RawImagePath { get; init; } = "";
    public long? DriverBytes { get; init; }
    public string DriverSha256 { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// <summary>
/// Pid plus StartTicks identify the child in the journal; Stop stops if CloseNormally returns
/// false.
/// </summary>
internal interface IDpcOwnedProcess : IDisposable
{
    int Pid { get; }
    long StartTicks { get; }
    bool Alive { get; }
    bool CloseNormally(int timeoutMs);
    void BeginWindowMaintenance() { }
}

internal sealed class DpcProcessHolder : IOptimalClockHolderApi
{
    private readonly IDpcSessionApi _api;
    private readonly Func<string> _selectedPath;
    private readonly Action<string, object?>? _diagnostics;
    private IDpcOwnedProcess? _owned;
    private IDisposable? _inputLock;
    private RaldeTix.Services.DpcPendulumJournal? _record;
    private bool _launchAttempted;
    public DpcProcessHolder(IDpcSessionApi api, Func<string> selectedPath, Action<string, object?>? diagnostics = null)
    { _api = api; _selectedPath = selectedPath; _diagnostics = diagnostics; Error = ""; }
    public bool DpcProcess => true;
    public bool KernelRequest => false;
    public uint Resolution100ns => OptimalClockNative.OneMillisecond100ns;
    public uint Granted100ns => 0;
    public uint Current100ns => _api.Current();
    public string Error { get; private set; }
    /// <summary>
    /// Every read queries the service again, so an external stop or a changed image path ends
    /// Holding even while the child lives.
    /// </summary>
    public bool Holding => _owned is not null && _record?.Phase == "running" && _owned.Alive
        && (_api.Service() is { Exists: true, Running: true, Verified: true } svc &&
            svc.ImagePath == _record.ServicePath);
    public bool Ensure(uint requested)
    {
        DpcServiceObservation? service = null; uint? current = null;
        try
        {
            // Only the one-millisecond request is served; any other value fails before state is
            // touched.
            if (requested != OptimalClockNative.OneMillisecond100ns) throw new IOException("原版 DPC EXE 固定申请 1.0000ms，不支持在此路径设置 0.5ms 或其他值。");
            // An already verified hold returns early, before the start check and the record checks
            // below.
            if (Holding) return true;
            _api.CheckStartAllowed();
            if (_api.Read() is not null) throw new IOException("存在上次 DPC 常驻记录，请先释放并核对；未重复启动。");
            if (_api.Service().Exists) throw new IOException("已存在 dpclat_driver，可能属于外部 DPC 或研究插件。请先关闭对应程序；未接管或删除服务。");
            string exe = _selectedPath(); _inputLock = _api.LockInput(exe);
            // Re-checked after the lock because another controller may have started between the
            // first check and taking the lock.
            if (_api.Read() is not null || _api.Service().Exists) throw new IOException("取得会话锁后发现其他DPC状态，未启动第二份。");
            string boot = _api.BootId;
            // Stop compares this boot id later to detect a reboot, so an id that is not a GUID
            // blocks the launch.
            if (!Guid.TryParse(boot, out _)) throw new IOException("无法确认本次启动身份，未运行 DPC。");
            _record = new RaldeTix.Services.DpcPendulumJournal{BootId = boot, ExePath = exe, ControllerPid = _api.ControllerPid, ControllerStartTicks = _api.ControllerStartTicks};
            // The record is saved before Launch and the flag set first, so a crash or throw during
            // launch leaves the record in place for Stop.
            _api.Save(_record); _launchAttempted = true; _owned = _api.Launch(exe);
            // Second save adds the child identity; a record still at Pid 0 makes Stop refuse to
            // guess a process.
            _record.Pid = _owned.Pid; _record.StartTicks = _owned.StartTicks; _api.Save(_record); PendulumDiagnosticLog.Emit(_diagnostics, "dpc-process-started", new {_record.Id,_record.Pid,_record.StartTicks,_record.ExePath});
            // 60 attempts with 250 ms delays give the 15-second limit in the timeout message.
            for (int i=0;i<60;i++)
            {
                if (!_owned.Alive) throw new IOException("DPC 提前退出，可能是系统拒绝驱动；请查看原程序提示。未修改系统安全策略。");
                // Logs attempts 1, 5, 9 and so on, plus the last.
                var svc = _api.Service(); service=svc; uint cur = _api.Current(); current=cur; if(i%4==0||i==59) PendulumDiagnosticLog.Emit(_diagnostics, "dpc-process-readiness", new{Attempt=i+1,ServiceObserved=true,svc,Current=cur,Requested=10000u});
                if (svc.Exists && svc.Running && svc.Verified && DpcReadbackAccepted(cur))
                {
                    _record.ServicePath = svc.ImagePath; _record.Phase = "running"; _api.Save(_record);
                    // Failure here is only logged; the hold already counts as established.
                    try { _owned.BeginWindowMaintenance(); }
                    catch (Exception diagnosticError) { PendulumDiagnosticLog.Emit(_diagnostics, "dpc-window-maintenance-error", new { Message = diagnosticError.ToString() }); }
                    Error = ""; return true;
                }
                _api.Delay(250);
            }
            throw new IOException("15 秒核验超时：" + DescribeReadiness(service, current) + "。请查看 DPC 窗口或系统错误。");
        }
        catch(Exception ex)
        {
            string message = ex.Message; PendulumDiagnosticLog.Emit(_diagnostics, "dpc-process-start-failed", new{Message=ex.ToString(),Service=service,Current=current,Requested=10000u});
            // Before launch, the in-memory record is dropped only if none was persisted, so a
            // saved record is never forgotten.
            if(!_launchAttempted&&_record is not null)
            {
                // No child/service operation has become distinguishable yet.
                try { if(_api.Read() is null) _record = null; } catch { }
            }
            if (_owned is not null)
            { try { Stop(); } catch (Exception cleanupError) { message += "；释放待核对：" + cleanupError.Message; } }
            Error=message;
            // The input lock stays held while a record remains, leaving later starts blocked until
            // Stop resolves it.
            if(_record is null) { _inputLock?.Dispose(); _inputLock = null; }
            return false;
        }
    }
    /// <summary>
    /// Accepts 1 to OneMillisecond100ns; 0 means no readback and fails, a finer value such as 5000
    /// passes.
    /// </summary>
    internal static bool DpcReadbackAccepted(uint current) => current > 0 && current <= OptimalClockNative.OneMillisecond100ns;
    /// <summary>
    /// Example: current 5000 prints "0.5000ms（5000 ×100ns）"; a null service or current prints the
    /// not-read text instead.
    /// </summary>
    internal static string DescribeReadiness(DpcServiceObservation? service, uint? current)
        => $"{(service is null ? "服务状态未读到" : $"服务{(service.Exists?"存在":"不存在")}、{(service.Running?"运行中":"未运行")}、驱动身份{(service.Verified?"匹配":"未通过")}")}；{(current is null ? "分辨率未读到" : $"当前分辨率 {current.Value/10000.0:0.0000}ms（{current.Value} ×100ns）")}{(service?.Detail is {Length:>0} detail ? "；"+detail : "")}";
    public void Stop()
    {
        // Without an in-memory record the persisted one is used, so a new instance can release a
        // hold left by an earlier run.
        var record=_record??_api.Read(); if(record is null){DisposeLocal();return;}
        // After a reboot the child is gone; the record is archived only if no service remains.
        if(record.BootId!=_api.BootId)
        { if(_api.Service().Exists) throw new IOException("重启后仍有 DPC 服务；不删除身份不明的遗留服务，请人工核对。"); _api.Archive(record); _record=null; DisposeLocal(); return; }
        // A live foreign controller keeps the DPC; with nothing held locally this is a quiet
        // no-op, otherwise it throws.
        if(record.ControllerPid!=_api.ControllerPid&&_api.ControllerAlive(record.ControllerPid,record.ControllerStartTicks)) { if(_record is null&&_owned is null){DisposeLocal();return;} throw new IOException("另一钟摆后端仍拥有此 DPC，未代它关闭。"); }
        if(record.Pid<=0) throw new IOException("上次启动在进程身份落盘前中断，不能猜测进程。请关闭 DPC 并重启 Windows 后再核对；记录已保留。");
        // A process found from the record is disposed here; the owned one is left for
        // DisposeLocal.
        using var found=_owned is null?_api.Find(record.Pid,record.StartTicks,record.ExePath):null; var owned=_owned??found;
        if(owned is not null&&owned.Alive&&!owned.CloseNormally(10000)) throw new IOException("本工具启动的 DPC 未正常退出；没有强制结束，请手动关闭其窗口后再核对。");
        // Polls up to 40 times at 250 ms, about ten seconds, for the service to disappear before
        // archiving.
        for(int i=0;i<40;i++) if(!_api.Service().Exists){_api.Archive(record);_record=null;DisposeLocal();Error="";return;} else _api.Delay(250);
        throw new IOException("DPC 退出后的服务清理尚未确认；未直接停止/删除服务，常驻记录已保留。");
    }
    /// <summary>
    /// Clearing the launch flag lets a later Ensure failure drop an unsaved record again.
    /// </summary>
    private void DisposeLocal(){ _owned?.Dispose(); _owned=null; _inputLock?.Dispose(); _inputLock=null; _launchAttempted=false; }
}
