/*
 * Runs one external installer step at a time and keeps a JSON activity record under the root
 * directory, so a later run can tell whether an earlier installer may still be active. RunAsync
 * saves the record as prepared before starting the process. It then updates the record to running
 * with the child's PID and start time, and deletes it only once the outcome is settled.
 * CheckPending and InspectPending read the same record and return a blocking message while it
 * points at a live or unconfirmed installer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services.RuntimeRepair;

sealed class RuntimeRepairProcessRunner
{
    /// <summary>
    /// When supplied, busyProbe replaces RuntimeRepairPreflight.InstallerBusy inside RunAsync;
    /// ReadPending instead receives the busy state from its caller.
    /// </summary>
    private string root; private Func<bool>? busyProbe;
    public RuntimeRepairProcessRunner(string root,Func<bool>? busyProbe=null){this.root=root;this.busyProbe=busyProbe;}
    private string RecordPath=>Path.Combine(root,"runtime-repair-active.json");
    /// <summary>
    /// CheckPending archives a record whose installer has ended, while InspectPending only reports
    /// that case through endedUnknown and leaves the file in place.
    /// </summary>
    internal string? CheckPending(bool installerBusy)=>ReadPending(installerBusy,true,out _);
    internal string? InspectPending(bool installerBusy,out bool endedUnknown)=>ReadPending(installerBusy,false,out endedUnknown);
    /// <summary>
    /// A null return means nothing blocks a new run; any non-null string is the reason to refuse.
    /// Read, parse and validation failures are caught and turned into a blocking message rather
    /// than thrown.
    /// </summary>
    private string? ReadPending(bool installerBusy,bool archiveEnded,out bool endedUnknown)
    {
        endedUnknown=false;
        if(Directory.Exists(RecordPath))return "安装记录路径被目录占用，状态无法确认。";
        if(!File.Exists(RecordPath))return null;
        try
        {
            var record=JsonSerializer.Deserialize<Activity>(File.ReadAllText(RecordPath))??throw new InvalidDataException("安装记录为空");
            bool invalid=!Guid.TryParse(record.Id,out _)||record.OwnerPid<=0||record.OwnerStartTicks<=0||!Path.IsPathFullyQualified(record.Executable)||record.Stage is not ("prepared" or "running");
            if(invalid)throw new InvalidDataException("安装身份记录无效");
            // A prepared record may belong to a process that started before its PID was saved, so
            // it blocks regardless of which processes are running.
            if(record.Stage=="prepared")return "上次安装器启动结果未确认；启动前记录已保留，禁止重复执行。";
            if(record.Pid<=0||record.StartTicks<=0)return "安装器身份缺失，禁止重复执行。";
            using var process=TryFind(record.Pid);
            // Both the PID and the UTC start ticks must match, so an unrelated process that reuses
            // the PID is not mistaken for the old installer.
            if(process!=null&&!process.HasExited&&process.StartTime.ToUniversalTime().Ticks==record.StartTicks)
                return $"上次安装器仍运行（PID {record.Pid}），禁止重复修复。";
            if(installerBusy)return "旧安装器进程已退出，但 Windows Installer 事务仍忙，禁止重复修复。";
            // This point is reached only when the old installer has exited and the caller reports
            // Windows Installer as idle; its result is still unknown.
            endedUnknown=true;
            if(!archiveEnded)return null;
            string done=Path.Combine(root,"runtime-repair-history");Directory.CreateDirectory(done);
            // The record is moved rather than deleted, to keep it as evidence under its Id.
            // File.Move throws if that name already exists, and the catch then turns this into a
            // blocking message.
            File.Move(RecordPath,Path.Combine(done,record.Id+"-ended-unknown.json"));Log.Warn("旧安装器已确认退出，未确认结果的证据已归档；下一次修复必须重新检测，不代表已恢复。");
            return null;
        }catch(Exception ex)
        {
            return "上次安装记录无法确认，禁止重复执行："+ex.Message;
        }
    }
    private static Process? TryFind(int pid){try{return Process.GetProcessById(pid);}catch(ArgumentException){return null;}}
    private void Save(Activity record,bool create){Directory.CreateDirectory(root);RuntimeOperationJournal.Write(RecordPath,record,!create);}
    internal async Task<RuntimeStepResult> RunAsync(ProcessStartInfo info,string label,TimeSpan timeout,IProgress<string>? progress,CancellationToken token,Action<Process>? onStarted=null,Func<string>? waitStatus=null)
    {
        // Waits at most 10 seconds for a busy installer, and returns code 1618 before any record
        // is written if it stays busy.
        token.ThrowIfCancellationRequested();if((busyProbe??RuntimeRepairPreflight.InstallerBusy)())
        {
            Log.Warn($"启动 {label} 前检测到 Windows Installer 互斥锁被占用，尝试等待 10 秒。");
            if(!RuntimeRepairPreflight.WaitForInstallerIdle(TimeSpan.FromSeconds(10)))return new(1618,"Windows Installer 正在处理其他事务，未启动此步骤。",false,false,true);
            Log.Info("Windows Installer 互斥锁已释放，继续启动。");
        }
        // Saving the prepared record before Process.Start means a crash between the two steps
        // still leaves a blocker for ReadPending.
        using var owner=Process.GetCurrentProcess();var record=new Activity(Guid.NewGuid().ToString("D"),"prepared",0,0,info.FileName,owner.Id,owner.StartTime.ToUniversalTime().Ticks,DateTimeOffset.UtcNow);Save(record,true);Process? process=null;bool started=false;
        try
        {
            token.ThrowIfCancellationRequested();process=Process.Start(info);
            if(process==null){File.Delete(RecordPath);return new(null,"安装器未启动",false,false,true);}
            // The PID and UTC start ticks stored here are the identity that ReadPending later
            // compares against the live process.
            started=true;record=record with{Stage="running",Pid=process.Id,StartTicks=process.StartTime.ToUniversalTime().Ticks};Save(record,false);onStarted?.Invoke(process);
            // The linked source adds the per-step timeout to the caller's token, and the loop
            // reports progress about every 5 seconds until the process exits.
            using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);linked.CancelAfter(timeout);
            var watch=Stopwatch.StartNew();var exitWait=process.WaitForExitAsync();
            while(!exitWait.IsCompleted)
            {
                var tick=Task.Delay(TimeSpan.FromSeconds(5),linked.Token);var done=await Task.WhenAny(exitWait,tick).WaitAsync(linked.Token);
                if(!exitWait.IsCompleted)progress?.Report(waitStatus==null?$"{label} · PID {process.Id} · 已等待 {watch.Elapsed:mm\\:ss}，单步上限 {timeout.TotalMinutes:0.0} 分钟":$"{waitStatus()}（PID {process.Id}，单步上限 {timeout.TotalMinutes:0.#} 分钟）");
            }
            await exitWait;var exitCode=process.ExitCode;var installerWatch=Stopwatch.StartNew();
            while((busyProbe??RuntimeRepairPreflight.InstallerBusy)()&&installerWatch.Elapsed<TimeSpan.FromSeconds(3))await Task.Delay(200,token);
            // Exit codes 1605 and 1618 skip this branch, so those results delete the record even
            // while the installer is still busy.
            if((busyProbe??RuntimeRepairPreflight.InstallerBusy)()&&exitCode!=1605&&exitCode!=1618)
            {
                Log.Warn($"安装器退出但 Installer 事务仍忙：PID={process.Id}；退出码={exitCode}；等待时间={installerWatch.Elapsed}");
                return new(exitCode,"启动器已退出，但 Installer 事务仍忙；未启动后续步骤。",true,false,true);
            }
            File.Delete(RecordPath);Log.Info($"受控安装器结束：PID={process.Id}；阶段={label}；退出码={exitCode}；耗时={watch.Elapsed}");
            return new(exitCode,"",false,false,true);
        }
        catch(OperationCanceledException) when(started)
        {
            // Cancellation or timeout after the start leaves the process running and the record on
            // disk, so the next check blocks while that process lives.
            Log.Warn($"受控安装器等待取消/超时：阶段={label}；PID={record.Pid}；没有强杀安装事务，证据保留。");
            return new(null,"已停止等待，但安装事务结束未确认。未强杀安装器；禁止立即重试，等待其结束后核对。",true,false,true);
        }
        catch(Exception ex){if(!started){File.Delete(RecordPath);return new(null,"启动失败："+ex.Message,false,false,true);}Log.Error("安装器启动后结果未确认，证据保留",ex);return new(null,"安装器状态未确认："+ex.Message,true,false,true);}
        finally{process?.Dispose();}
    }
    /// <summary>
    /// OwnerPid and OwnerStartTicks identify the process that wrote the record. Both tick fields
    /// hold UTC DateTime ticks.
    /// </summary>
    private sealed record Activity(string Id,string Stage,int Pid,long StartTicks,string Executable,int OwnerPid,long OwnerStartTicks,DateTimeOffset CreatedUtc);
}
