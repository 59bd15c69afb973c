/*
 * Finds processes that hold files open through an injected environment and keeps each successful
 * scan as a short-lived, single-use snapshot. Later it ends processes the user picked, but only if
 * they still match that snapshot. A close request must present the scan id within five minutes.
 * Before acting, it inspects again, checks blockers again and reopens each process to confirm its
 * identity and protection state, recording what happened to each process it reaches. A static
 * wrapper runs both operations on the thread pool, and a separate helper decides from process
 * facts whether a process must be refused.
 */
using System.Buffers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

internal sealed class RuntimeFileUseEngine(IRuntimeFileUseEnvironment environment,Func<DateTimeOffset>? clock=null)
{
    private IRuntimeFileUseEnvironment _environment=environment;
    private Func<DateTimeOffset>? _clock=clock;
    /// <summary>
    /// Maps snapshot id to creation time and scan. It is guarded by _snapshotsGate, holds at most
    /// four entries and treats entries older than five minutes as expired.
    /// </summary>
    private readonly Dictionary<string,(DateTimeOffset Created,RuntimeFileUseScan Value)> _snapshots=new();
    private readonly object _snapshotsGate=new();
    /// <summary>
    /// Lets only one close call run at a time, so two confirmed requests never end processes
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _closing=new(1,1);

    /// <summary>
    /// An injected clock makes expiry testable; without one, UTC now is used.
    /// </summary>
    private DateTimeOffset Now=>_clock?.Invoke()??DateTimeOffset.UtcNow;

    internal async Task<RuntimeFileUseScan> ScanAsync(CancellationToken token,RuntimeFileUseScope scope=RuntimeFileUseScope.Runtime)
    {
        // An undefined scope, such as a cast integer, fails with an empty snapshot id, so nothing
        // can later be closed against it.
        if(!Enum.IsDefined(scope))return new(false,"占用检测范围无效，未检测或结束进程。",Array.Empty<RuntimeFileUseProcess>(),"");
        // Stamps the requested scope so that CloseAsync inspects again over the same scope.
        var scan=await _environment.InspectAsync(token,scope).ConfigureAwait(false) with{Scope=scope};
        Log.Info($"运行库占用检测：范围={scope}，完成={scan.Success}，进程数={scan.Processes.Count}；{scan.Message}");
        if(!scan.Success)return scan with{SnapshotId=""};
        // CloseAsync matches processes by PID with FirstOrDefault, so a duplicate or non-positive
        // PID would make the match ambiguous. Such lists, and lists over 256 entries, are rejected
        // without a snapshot.
        if(scan.Processes.Count>256||scan.Processes.Any(p=>p.Pid<=0)||scan.Processes.Select(p=>p.Pid).Distinct().Count()!=scan.Processes.Count)
            return new(false,"占用进程列表不完整或身份冲突，请重新检测。",Array.Empty<RuntimeFileUseProcess>(),"");
        var snapshot=scan with{SnapshotId=Guid.NewGuid().ToString("N")};
        lock(_snapshotsGate)
        {
            // Expired entries are dropped first, then the oldest are evicted until there is room.
            // With four live entries, a fifth scan evicts the earliest.
            foreach(var key in _snapshots.Where(p=>Now-p.Value.Created>TimeSpan.FromMinutes(5)).Select(p=>p.Key).ToArray())_snapshots.Remove(key);
            while(_snapshots.Count>=4)_snapshots.Remove(_snapshots.OrderBy(p=>p.Value.Created).First().Key);
            _snapshots[snapshot.SnapshotId]=(Now,snapshot);
        }
        return snapshot;
    }

    /// <summary>
    /// PID, a nonzero start time and a non-empty image path must all match. A reused PID with a
    /// different start time fails, and a zero start time or empty path never matches, not even
    /// itself.
    /// </summary>
    internal static bool SameIdentity(RuntimeFileUseProcess a,RuntimeFileUseProcess b)=>a.Pid==b.Pid&&a.StartFileTime>0&&a.StartFileTime==b.StartFileTime&&a.ImagePath.Length>0&&a.ImagePath.Equals(b.ImagePath,StringComparison.OrdinalIgnoreCase);

    internal async Task<RuntimeFileUseCloseResult> CloseAsync(RuntimeFileUseCloseArgs args,CancellationToken token)
    {
        // A forced end needs ForceConfirmed in addition to Confirmed.
        if(!args.Confirmed||args.Force&&!args.ForceConfirmed)return Fail("尚未确认结束这些进程，未操作。强制结束需要单独确认。");
        if(args.ProcessIds is not {Count:>0 and <=16}||args.ProcessIds.Any(p=>p<=0)||args.ProcessIds.Distinct().Count()!=args.ProcessIds.Count)
            return Fail("每次只能选择 1–16 个不重复的已核验进程。");
        await _closing.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RuntimeFileUseScan approved;
            lock(_snapshotsGate)
            {
                // Remove rather than a lookup makes each snapshot single-use. Even an attempt that
                // fails later has already consumed it, so a retry needs a fresh scan.
                if(!_snapshots.Remove(args.SnapshotId??"",out var stored)||Now-stored.Created>TimeSpan.FromMinutes(5))
                    return Fail("占用列表已过期或已使用，请重新检测并确认。");
                approved=stored.Value;
            }
            // A PID that is not in the approved snapshot becomes null here and is rejected on the
            // next line.
            var selected=args.ProcessIds.Select(pid=>approved.Processes.FirstOrDefault(p=>p.Pid==pid)).ToArray();
            if(selected.Any(p=>p is null||!p.CanClose))return Fail("选择包含未确认或受保护进程，未操作。");
            var blocker=_environment.Blocker();
            if(blocker is not null)return Fail(blocker);
            // The approved list only authorises; this fresh inspection decides whether each
            // process is still present and unchanged.
            var current=await _environment.InspectAsync(token,approved.Scope).ConfigureAwait(false);
            if(!current.Success)return Fail("无法重新确认文件占用，未结束进程："+current.Message);
            var actions=new List<RuntimeFileUseAction>();
            void Record(RuntimeFileUseAction action){actions.Add(action);Log.Info($"运行库占用处理：PID={action.Pid}，强制={args.Force}，状态={action.Status}，{action.Message}");}
            // The loop stops at cancellation or a new blocker but skips past processes that
            // changed, so later entries are still handled.
            foreach(var expected in selected.Cast<RuntimeFileUseProcess>())
            {
                if(token.IsCancellationRequested){Record(new(expected.Pid,"cancelled","已停止后续进程操作；已完成的退出无法撤销。"));break;}
                var lateBlocker=_environment.Blocker();
                if(lateBlocker is not null){Record(new(expected.Pid,"blocked",lateBlocker));break;}
                var fresh=current.Processes.FirstOrDefault(p=>p.Pid==expected.Pid);
                if(fresh is null||!SameIdentity(expected,fresh)){Record(new(expected.Pid,"skipped","原进程已退出、不再占用或身份已变化，未操作。"));continue;}
                if(!fresh.CanClose){Record(new(expected.Pid,"blocked",fresh.ProtectionReason));continue;}
                try
                {
                    using var process=_environment.Open(fresh);
                    // Identity is checked again on the opened process to narrow the gap between
                    // inspection and acting.
                    if(!SameIdentity(expected,process.Identity)||!process.Identity.CanClose)
                    {
                        Record(new(expected.Pid,"blocked","进程身份或保护状态已变化，未操作。"));
                        continue;
                    }
                    token.ThrowIfCancellationRequested();
                    Log.Info($"运行库占用处理开始：PID={expected.Pid}，启动时间={expected.StartFileTime}，强制={args.Force}，路径={expected.ImagePath}");
                    // A failed normal close request is reported and never escalates to a forced
                    // end.
                    if(args.Force)process.ForceEnd();else if(!process.RequestClose()){Record(new(expected.Pid,"still-running","无法请求正常退出，可手动退出或另行确认强制结束。"));continue;}
                    // Waits 2 seconds after a forced end and 4 seconds after a normal close
                    // request.
                    var exited=await process.WaitAsync(TimeSpan.FromSeconds(args.Force?2:4),token).ConfigureAwait(false);
                    Record(new(expected.Pid,exited?"exited":"still-running",exited?"进程已退出。":"进程尚未退出，未自动升级为强制结束。"));
                }
                catch(OperationCanceledException)when(token.IsCancellationRequested)
                {Record(new(expected.Pid,"unconfirmed","已停止等待，退出结果尚未确认，请重新检测。"));break;}
                catch(Exception ex){Record(new(expected.Pid,"failed","未能结束进程："+ex.Message));}
            }
            // Success needs one action per selected process, each exited or skipped. With 3
            // selected and cancellation at the second, only 2 actions exist, so the result is
            // false.
            return new(actions.Count==selected.Length&&actions.All(a=>a.Status is "exited" or "skipped"),
                string.Join("\n",actions.Select(a=>$"PID {a.Pid}：{a.Message}")),actions);
        }
        finally{_closing.Release();}
    }

    internal static RuntimeFileUseCloseResult Fail(string text)=>new(false,text,Array.Empty<RuntimeFileUseAction>());
}

public static class RuntimeFileUseMaintenance
{
    /// <summary>
    /// One shared engine keeps snapshots alive between the scan and close calls.
    /// </summary>
    private static readonly RuntimeFileUseEngine Engine=new(new RuntimeFileUseNative());
    public static Task<RuntimeFileUseScan> ScanAsync(CancellationToken token,RuntimeFileUseScope scope=RuntimeFileUseScope.Runtime)
        =>Task.Run(() => Engine.ScanAsync(token,scope),token);
    public static Task<RuntimeFileUseCloseResult> CloseAsync(RuntimeFileUseCloseArgs args,CancellationToken token)
        =>Task.Run(() =>
        {
            RuntimeFileUseCloseResult? result=null;
            // Closing runs synchronously inside Exclusive. If the delegate never runs, result
            // stays null and Exclusive's message becomes the failure.
            var ans=RuntimeGuardProtection.Exclusive(()=>
            {
                result=Engine.CloseAsync(args,token).GetAwaiter().GetResult();
                return result.Success?OperationResult.Ok(result.Message,false,false,false,false):OperationResult.Fail(result.Message);
            });
            return result??RuntimeFileUseEngine.Fail(ans.Message);
        },token);
}

internal static class RuntimeFileUseSafety
{
    /// <summary>
    /// Returns the first matching refusal reason, or an empty string when the process may be
    /// closed.
    /// </summary>
    internal static string Reason(int pid,string image,int session,int currentSession,bool sameUser,bool criticalKnown,bool critical,int applicationType,string windowsRoot,string appRoot)
    {
        if(pid<=4||pid==Environment.ProcessId)return "系统或当前工具进程，不能在此结束。";
        // An unknown critical state is treated the same as critical.
        if(!criticalKnown||critical)return "关键进程或无法确认关键状态，不能在此结束。";
        if(session==0||session!=currentSession||!sameUser)return "服务、其他会话或其他用户进程，不能在此结束。";
        if(applicationType is not (1 or 2 or 5))return "系统、服务或应用类型未确认，不能在此结束。";
        if(!Path.IsPathFullyQualified(image))return "无法确认进程路径，不能在此结束。";
        var path=Path.GetFullPath(image);
        // Adding a trailing separator stops a root like C:\Win from matching C:\Windows2\x.exe. An
        // empty root matches nothing.
        bool Under(string root)=>root.Length>0&&path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
        if(Under(windowsRoot))return "Windows 组件，不能在此结束。";
        var name=Path.GetFileNameWithoutExtension(path);
        if(Under(appRoot)||name.StartsWith("RaldeTix",StringComparison.OrdinalIgnoreCase)||name.Equals("DeltaOptimizer",StringComparison.OrdinalIgnoreCase))return "本工具或官方后端，不能在此结束。";
        if(name.StartsWith("setup",StringComparison.OrdinalIgnoreCase)||name.StartsWith("install",StringComparison.OrdinalIgnoreCase)||name.StartsWith("vc_redist",StringComparison.OrdinalIgnoreCase)||name.StartsWith("vcredist",StringComparison.OrdinalIgnoreCase)
           ||new[] {"msiexec","dism","sfc","TiWorker","TrustedInstaller"}.Contains(name,StringComparer.OrdinalIgnoreCase))return "安装器或系统维护进程，不能在此结束。";
        if(path.Contains("\\Package Cache\\",StringComparison.OrdinalIgnoreCase)||path.Contains("\\PackageCache\\",StringComparison.OrdinalIgnoreCase))return "安装包缓存中的执行进程，不能在此结束。";
        return "";
    }

    /// <summary>
    /// Case-insensitive; "setup" counts only as a whole word, so "setups" does not match that
    /// alternative.
    /// </summary>
    internal static bool InstallerMetadata(string text)
        =>Regex.IsMatch(text,"installer|\\bsetup\\b|redistributable|安装程序|安装器|安装包",RegexOptions.IgnoreCase);
}
