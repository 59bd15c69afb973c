/*
 * Decides which recovery actions an unconfirmed backend-operation record may offer, reads
 * read-only reconcile snapshots, and runs backup-based restores that count as done only after
 * their own checks pass. RecoveryChoices and CanKeepCurrentState filter the options shown for a
 * record against a snapshot from ReconcileAsync. RestoreAsync checks the record against
 * BackendUnconfirmedStore again, calls the module's recover command, and archives the record only
 * when the returned snapshot meets per-module conditions. Every BackendCaller created here is
 * reset before a result or exception leaves its method, and a reset that is not confirmed throws
 * so the record stays. TryRecoverStartupFrameAsync runs the cpuframe restore at startup under the
 * operation gates.
 */
using RaldeTix.Backends;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;

namespace RaldeTix.Services.Backends;

static class BackendRecovery
{
    /// <summary>
    /// Only these two system commands count as startup operations; RecoveryChoices and RestoreAsync
    /// limit them to the "startup" scope.
    /// </summary>
    internal static bool IsStartupOperation(BackendUnconfirmedStore.Review review)
    {
        return review.Module=="system" && (review.Command=="system.startup.change"
            || review.Command=="system.startup.restore-all");
    }

    /// <summary>
    /// Records for this command may only be offered or restored through the "clock-environment"
    /// scope.
    /// </summary>
    internal static bool IsClockEnvironmentOperation(BackendUnconfirmedStore.Review review)
    {
        return review.Module=="system"
            && review.Command=="system.clock-environment.change";
    }

    /// <summary>
    /// RecoveryChoices offers nothing for this command and RestoreAsync refuses it.
    /// </summary>
    internal static bool IsRuntimeFileReplacement(BackendUnconfirmedStore.Review review)
    {
        return review.Module=="runtime"
            && review.Command=="runtime.vc14.force-replace";
    }

    /// <summary>
    /// Maps a gpu command to the reconcile scope of its settings. The result is null for non-gpu
    /// modules and unlisted commands, e.g. "gpu.driver.restore" gives "driver-settings" and
    /// "gpu.driver.lock" gives null.
    /// </summary>
    internal static string? NvSettingsReviewScope(BackendUnconfirmedStore.Review review) => review.Module!="gpu"
        ? null
        : review.Command switch
        {
            "gpu.dlss-indicator.set" => "dlss-indicator",
            "gpu.nv-display-container.change" => "nv-display-container",
            "gpu.driver.apply" or "gpu.driver.restore" => "driver-settings",
            _ => null
        };

    /// <summary>
    /// True for every gpu command that has a settings scope, plus three more; these records get no
    /// recovery choices and RestoreAsync rejects them.
    /// </summary>
    static bool IsNonSpoofGpuOperation(BackendUnconfirmedStore.Review review)
    {
        if(review.Module!="gpu") return false;
        if(NvSettingsReviewScope(review)!=null) return true;
        return review.Command is "gpu.driver.profile-reset" or "gpu.driver.lock"
            or "gpu.shader-cache.apply";
    }

    /// <summary>
    /// Keeping the current state needs an acknowledgeable record that is not a runtime
    /// installation. Display-container records also need a complete snapshot of exactly that
    /// service. "ace" records need a complete snapshot from the same module, while other modules
    /// pass without any snapshot.
    /// </summary>
    internal static bool CanKeepCurrentState(
        BackendUnconfirmedStore.Review review,
        ReconcileSnapshot? snapshot)
    {
        if(!review.CanAcknowledge || IsRuntimeInstallation(review)) return false;
        if(NvSettingsReviewScope(review)=="nv-display-container")
            return snapshot?.Complete==true && IsDisplayContainerSnapshot(snapshot);
        return review.Module!="ace"
            || (snapshot?.Complete==true && snapshot.Module==review.Module);
    }

    /// <summary>
    /// Passes only for a gpu snapshot whose item list has exactly one entry, with id
    /// "nv-display-container" and kind "service"; a list of two items fails.
    /// </summary>
    static bool IsDisplayContainerSnapshot(ReconcileSnapshot snapshot)
    {
        return snapshot.Module=="gpu"
            && snapshot.Items is { Count: 1 } items
            && items[0] is { Id: "nv-display-container" } item
            && item.Kind=="service";
    }

    /// <summary>
    /// Runtime records from these commands may only use the installation scopes below; other
    /// runtime records use "guard".
    /// </summary>
    internal static bool IsRuntimeInstallation(BackendUnconfirmedStore.Review review)
    {
        return review.Module=="runtime" && review.Command is "runtime.repair"
            or "runtime.compatibility.repair"
            or "runtime.redist.uninstall-all"
            or "runtime.redist.uninstall" or "runtime.vc14.repair"
            or "runtime.vc14.legacy-clean" or "runtime.high-fps.repair"
            or "runtime.safe-uninstall";
    }

    internal static bool IsRuntimeInstallationScope(string scope)
    {
        return scope is "repair-review" or "repair-restart-checkpoint";
    }

    /// <summary>
    /// Cpuframe commands whose record may be cleared through the full "all" restore. Commands the
    /// module registry reports as read-only also qualify.
    /// </summary>
    static bool CanRestoreCpuRecord(string command)
    {
        return BackendModules.IsReadOnly("cpuframe", command) || command is
            "cpuframe.monitor.start" or "cpuframe.tweaks.revert"
            or "cpuframe.timer.restore" or "cpuframe.monitor.stop"
            or "cpuframe.power.unlock" or "cpuframe.tweaks.apply"
            or "cpuframe.priority.apply"
            or "cpuframe.affinity.apply" or "cpuframe.ccd.apply"
            or "cpuframe.ccd.revert" or "cpuframe.power.lock"
            or "cpuframe.single-ccd.apply" or "cpuframe.single-ccd.revert"
            or "cpuframe.restore" or "cpuframe.recover"
            or "cpuframe.gamepower.apply"
            or "cpuframe.boost.apply" or "cpuframe.timer.apply";
    }

    /// <summary>
    /// Command-specific exclusions run first, so those records get an empty list even with a good
    /// snapshot. Any other record needs a complete snapshot from its own module; otherwise no scope
    /// is offered.
    /// </summary>
    internal static IReadOnlyList<RecoveryScope> RecoveryChoices(
        BackendUnconfirmedStore.Review review,
        ReconcileSnapshot? snapshot)
    {
        string moduleId=review.Module;
        if(IsRuntimeFileReplacement(review)) return Array.Empty<RecoveryScope>();
        if(moduleId=="runtime" && review.Command=="runtime.file-use.close")
            return Array.Empty<RecoveryScope>();
        if(moduleId=="procman" && review.Command=="procman.memory.trim")
            return Array.Empty<RecoveryScope>();
        if(IsNonSpoofGpuOperation(review))
            return Array.Empty<RecoveryScope>();
        if(snapshot?.Complete!=true || snapshot.Module!=moduleId)
            return Array.Empty<RecoveryScope>();
        if(IsStartupOperation(review))
            return [.. snapshot.RecoveryScopes
                .Where(s=>s.Available && s.Id=="startup")];
        if(BackendUnconfirmedStore.IsRetiredDriverPriorityOperation(review))
            return Array.Empty<RecoveryScope>();
        if(IsClockEnvironmentOperation(review))
            return [.. snapshot.RecoveryScopes
                .Where(s=>s.Available && s.Id=="clock-environment")];
        if(review.Module=="system" && review.Command=="system.pendulum.driver.prepare")
            return Array.Empty<RecoveryScope>();
        // Installation commands see only installation scopes and all other runtime commands only
        // "guard". E.g. "runtime.repair" with available "guard" and "repair-review" gets just
        // "repair-review".
        if(moduleId=="runtime")
            return [.. snapshot.RecoveryScopes
                .Where(s =>s.Available
                    && (IsRuntimeInstallation(review)
                        ?IsRuntimeInstallationScope(s.Id) :s.Id=="guard"))];
        // All available cpuframe scopes collapse into one synthetic "all" scope, offered only when
        // at least one scope is available; RestoreAsync accepts no other cpuframe scope.
        if(moduleId=="cpuframe")
        {
            return CanRestoreCpuRecord(review.Command)
                && snapshot.RecoveryScopes.Any(s=>s.Available)
                ? [new RecoveryScope{ Id="all",
                    Description="完整恢复 CPU/帧格状态并复核",Available=true }]
                : Array.Empty<RecoveryScope>();
        }
        // Any other module is offered every scope the snapshot marks available.
        return [.. snapshot.RecoveryScopes.Where(s=>s.Available)];
    }

    /// <summary>
    /// Returns null when the module has no reconcile command. For the gpu display-container scope
    /// it asks the system module's standalone reconcile first and falls back to the gpu module with
    /// the same scope. Both answers must pass the display-container shape check. The exception
    /// filters skip the fallback once the token is cancelled.
    /// </summary>
    public static async Task<ReconcileSnapshot?> ReconcileAsync(
        string moduleId,CancellationToken cancellationToken=default,
        string? scope=null)
    {
        string? command=BackendModules.ReconcileCommand(moduleId);
        if(command is null) return null;
        if(moduleId=="gpu" && scope=="nv-display-container")
        {
            try
            {
                ReconcileSnapshot panel=await ReadSnapshotAsync(
                    "system","system.nv-display-container.reconcile",
                    new { },cancellationToken);
                ValidateDisplayContainerSnapshot(panel);
                Log.Info("显示容器已通过系统维护后端完成独立只读读取；"
                    +$"状态已确认={panel.Complete}。");
                return panel;
            }
            catch(Exception panelException) when(!cancellationToken.IsCancellationRequested)
            {
                Log.Warn("显示容器独立核对不可用，尝试显卡后端只读核对："
                    +panelException.Message);
                try
                {
                    ReconcileSnapshot snapshot=await ReadSnapshotAsync(
                        moduleId,command,new RecoverArgs { Scope=scope },
                        cancellationToken);
                    ValidateDisplayContainerSnapshot(snapshot);
                    return snapshot;
                }
                catch(Exception gpuException) when(!cancellationToken.IsCancellationRequested)
                {
                    // The combined message keeps both causes, and the gpu exception becomes the
                    // inner exception.
                    throw new InvalidOperationException(
                        "两条显示容器只读核对路径均失败。"
                        +"系统维护："+panelException.Message+"；"
                        +"显卡："+gpuException.Message,gpuException);
                }
            }
        }
        // Every other read passes the scope as given, with null sent as an empty string.
        return await ReadSnapshotAsync(
            moduleId,command,new RecoverArgs { Scope=scope??"" },
            cancellationToken);
    }

    /// <summary>
    /// Throws so that a mismatched shape is treated like a failed read and triggers the fallback in
    /// ReconcileAsync.
    /// </summary>
    static void ValidateDisplayContainerSnapshot(ReconcileSnapshot snapshot)
    {
        if(!IsDisplayContainerSnapshot(snapshot))
            throw new InvalidDataException("后端返回了不匹配的显示容器核对范围。");
    }

    static async Task<ReconcileSnapshot> ReadSnapshotAsync(
        string moduleId,string command,object arguments,
        CancellationToken cancellationToken)
    {
        // Each read uses a fresh caller. If the reset in finally is not confirmed, its exception
        // replaces any result or earlier exception.
        BackendCaller caller=new(moduleId);
        try
        {
            BackendResult result=await caller.InvokeReconcileAsync(
                command,arguments,cancellationToken: cancellationToken);
            return BackendResults.RequireData<ReconcileSnapshot>(
                result,"只读状态核对");
        }
        finally
        {
            if(!await caller.ResetAsync())
                throw new InvalidOperationException(
                    "核对后端未确认安全停止，恢复证据保留。");
        }
    }

    public static async Task<RecoverOutcome> RestoreAsync(
        BackendUnconfirmedStore.Review review,string scope,
        CancellationToken cancellationToken=default,
        IReadOnlyList<FrameIncompletePowerBackup>? confirmedPower=null)
    {
        // All refusals here happen before any backend is started.
        if(IsNonSpoofGpuOperation(review))
            throw new InvalidOperationException("此 NVIDIA 设置操作不能通过显卡型号备份恢复，请核对实际状态。");
        if(IsRuntimeFileReplacement(review))
            throw new InvalidOperationException("系统 DLL 替换不能使用运行库防护恢复。请按强制替换备份目录中的 restore.ps1/README 手动恢复并核对文件，再确认保留当前状态；旧记录保留。");
        if(review.Module=="system" && review.Command=="system.pendulum.driver.prepare")
            throw new InvalidOperationException(
                "驱动准备涉及证书与启动配置，不能通过无关系统优化范围解除记录。"
                +"请核对准备子进程、专用记录与BCD备份；确认保留当前状态后可按原授权继续准备。");
        if(IsStartupOperation(review) && scope!="startup")
            throw new InvalidOperationException("自启动操作只能按自启动原始备份核对恢复，不能通过其他系统优化范围解除阻塞。");
        if(BackendUnconfirmedStore.IsRetiredDriverPriorityOperation(review))
            throw new InvalidOperationException("本版本已移除驱动优先级恢复。请用原版本与原始备份恢复设备中断设置。");
        if(IsClockEnvironmentOperation(review) && scope!="clock-environment")
            throw new InvalidOperationException("计时源操作只能按计时源与 HPET 原始备份核对恢复。");
        // The store is read again so an outdated review is refused. SingleOrDefault also throws if
        // the module has more than one record.
        var current=BackendUnconfirmedStore.ReviewAll()
            .SingleOrDefault(r=>r.Module==review.Module);
        if(current is null || current.Fingerprint!=review.Fingerprint
            || !current.CanRestore)
            throw new InvalidOperationException(
                "记录已变化或原后端、子进程尚未确认退出，请重新核对。");
        // Repeats the gpu check on the stored record, since it may differ from the one passed in.
        if(IsNonSpoofGpuOperation(current))
            throw new InvalidOperationException("此 NVIDIA 设置操作不能通过显卡型号备份恢复，请核对实际状态。");
        if(review.Module=="cpuframe")
        {
            if(scope!="all" || !CanRestoreCpuRecord(review.Command))
                throw new InvalidOperationException(
                    "该 CPU/帧格记录需要对应的可信完整恢复路径。"
                    +"单个子范围、不可回滚操作或缺少命令的旧记录不能自动解除阻塞，请人工核对。");
        }
        if(review.Module=="runtime" && !(IsRuntimeInstallation(review)
            ?IsRuntimeInstallationScope(scope):scope=="guard"))
            throw new InvalidOperationException(
                "运行库安装记录必须核对事务结束；防护记录必须按备份恢复，不能混用解除路径。");
        string command=BackendModules.RecoverCommand(review.Module)
            ?? throw new InvalidOperationException(
                $"模块 {review.Module} 没有可信备份恢复路径。");
        // Confirmed power backups are accepted only for the cpuframe "all" restore and only in
        // counts from 1 to 3. They replace the scope with a "power-preserve" request.
        bool consumePower=confirmedPower is not null;
        if(consumePower && (review.Module!="cpuframe" || scope!="all"
            || confirmedPower!.Count is < 1 or > 3))
            throw new InvalidOperationException("电源记录确认范围无效，未处理。");
        BackendCaller caller=new(review.Module);
        Exception? actionException=null;
        RecoverOutcome? actionOutcome=null;
        bool checkpointCleanupNeeded=false;
        try
        {
            object withheldArguments=confirmedPower is null
                ? new RecoverArgs { Scope=scope }
                : new
                {
                    mode="power-preserve",
                    powerBackups=confirmedPower
                };
            BackendResult result=await caller.InvokeReconcileAsync(
                command,withheldArguments,cancellationToken: cancellationToken);
            actionOutcome=BackendResults.RequireData<RecoverOutcome>(
                result,"按可信备份恢复");
        }
        catch(Exception ex)
        {
            // Catching here lets ResetAsync run first. A failed reset throws its own error, and
            // otherwise the action's exception is rethrown with its original stack.
            actionException=ex;
        }
        if(!await caller.ResetAsync())
            throw new InvalidOperationException(
                "恢复后端未确认安全停止或收尾失败，原始证据保留。");
        if(actionException is not null)
            ExceptionDispatchInfo.Capture(actionException).Throw();
        // A restart-checkpoint restore never counts as verified here. It also gets no warning
        // appended to its message.
        checkpointCleanupNeeded=review.Module=="runtime"
            && scope=="repair-restart-checkpoint";
        // Verification needs the backend's success and verified flags, the same scope echoed back,
        // and a complete snapshot of this module. Startup and clock-environment records also need
        // their scope present, unavailable and with zero affected items. Cpuframe needs no scope
        // left available. E.g. a cpuframe outcome flagged verified whose snapshot still shows an
        // available scope yields false, and the record stays.
        bool verified=actionOutcome is { Success:true, Verified:true } &&!checkpointCleanupNeeded
            && actionOutcome.Scope==scope
            && actionOutcome.VerifiedSnapshot is { Complete:true } verifiedSnapshot
            && verifiedSnapshot.Module==review.Module
            && (!IsStartupOperation(review)
                || verifiedSnapshot.RecoveryScopes.Any(s=>s.Id=="startup"
                    && !s.Available && s.AffectedCount==0))
            && (!IsClockEnvironmentOperation(review)
                || verifiedSnapshot.RecoveryScopes.Any(
                    s=>s.Id=="clock-environment" && !s.Available
                        && s.AffectedCount==0))
            && (review.Module!="cpuframe"
                || !verifiedSnapshot.RecoveryScopes.Any(s=>s.Available));
        if(verified)
        {
            // Only a verified restore archives the record and releases the module's recovered
            // sessions.
            BackendUnconfirmedStore.ArchiveAfterRecovery(
                review,scope,true,actionOutcome!.Message,
                actionOutcome.VerifiedSnapshot);
            await BackendLifecycle.ReleaseRecoveredSessionsAsync(review.Module);
            Log.Warn($"恢复闭环：模块 {review.Module} 范围 {scope} 复核通过并已归档；原值备份未删除。");
        }
        else
        {
            Log.Warn($"恢复闭环：模块 {review.Module} 范围 {scope} 未通过复核，保留阻塞与原始证据。");
        }
        // Verified carries the local verdict above, not the backend's own flag.
        return new RecoverOutcome
        {
            Scope=actionOutcome!.Scope,
            Success=actionOutcome.Success,
            Verified=verified,
            Message=actionOutcome.Message
                +(verified || checkpointCleanupNeeded
                    ?"":"\n恢复结果或完整状态未通过复核，旧记录仍保留。"),
            VerifiedSnapshot=actionOutcome.VerifiedSnapshot
        };
    }

    /// <summary>
    /// Automatic startup restore needs a restorable cpuframe record with no live or unknown child
    /// processes and one of these six commands.
    /// </summary>
    internal static bool CanAutoRestoreFrame(
        BackendUnconfirmedStore.Review review)
    {
        return review.Module=="cpuframe" && review.CanRestore
            && !review.ChildrenAlive && !review.ChildrenUnknown
            && review.Command is "cpuframe.restore" or "cpuframe.recover"
                or "cpuframe.power.lock" or "cpuframe.power.unlock"
                or "cpuframe.tweaks.apply" or "cpuframe.tweaks.revert";
    }

    /// <summary>
    /// New operations stay blocked while control operations are allowed. The cpuframe review is
    /// prepared before the Handover semaphore is taken, and the semaphore is released before the
    /// gates are disposed.
    /// </summary>
    internal static async Task<bool> TryRecoverStartupFrameAsync()
    {
        using IDisposable pauseGate=BackendOperationGate.BlockNewOperations();
        using IDisposable control=BackendOperationGate.AllowControlOperations();
        var reviews=await BackendLifecycle.PrepareReviewAsync(new[] { "cpuframe" });
        await BackendOperationGate.Handover.WaitAsync();
        try { return await RecoverStoppedFrameAsync(reviews.SingleOrDefault()); }
        finally { BackendOperationGate.Handover.Release(); }
    }

    static async Task<bool> RecoverStoppedFrameAsync(
        BackendUnconfirmedStore.Review? review)
    {
        // A null review means there is no record, so the backend is asked to recover directly. An
        // existing record must meet the auto-restore conditions.
        if(review is not null && !CanAutoRestoreFrame(review))
            return false;
        // Gives up while any cpuframe session has not confirmed exit or a process with the
        // backend's executable name is still running.
        if(BackendSessions.Snapshot().Any(c=>c.ModuleId=="cpuframe"
            && !c.ExitConfirmed) || HasUntrackedFrameBackend())
            return false;
        BackendCaller caller=new("cpuframe");
        object? actionFailure=null;
        bool pendingPower=false,success=false;
        try
        {
            // Pending power backups stop the automatic path and need the confirmed-power restore.
            // Without a record, recovery runs on this caller. With a record, RestoreAsync is
            // called after this caller is reset and opens its own.
            BackendResult powerResult=await caller.InvokeReconcileAsync(
                "cpuframe.power.incomplete",new { },cancellationToken:default);
            var powerBackups=BackendResults.RequireData<List<FrameIncompletePowerBackup>>(
                powerResult,"检查电源恢复记录");
            if(powerBackups.Count!=0) pendingPower=true;
            else if(review is null)
            {
                BackendResult result=await caller.InvokeReconcileAsync(
                    "cpuframe.recover",new RecoverArgs { Scope="all" },
                    cancellationToken:default);
                var outcome=BackendResults.RequireData<RecoverOutcome>(
                    result,"恢复上次帧格状态");
                // Uses the same conditions as RestoreAsync's cpuframe check: scope "all",
                // verified, a complete cpuframe snapshot and no scope left available.
                success=outcome is { Scope:"all", Success:true,Verified:true }
                    && outcome.VerifiedSnapshot is { Complete:true }
                        verified && verified.Module=="cpuframe"
                    && !verified.RecoveryScopes.Any(s=>s.Available);
            }
        }
        catch(Exception ex) { actionFailure=ex; }
        if(!await caller.ResetAsync())
            throw new InvalidOperationException("帧格恢复后端未确认退出，保留记录。");
        if(actionFailure is Exception failure) ExceptionDispatchInfo.Capture(failure).Throw();
        if(pendingPower) return false;
        if(review is null) return success;
        return (await RestoreAsync(review,"all")).Verified;
    }

    static bool HasUntrackedFrameBackend()
    {
        // If a process's exit state cannot be read, the backend counts as still running. Every
        // process handle is disposed either way.
        var processes=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(
            BackendModules.Require("cpuframe").ExecutableName));
        try { return processes.Any(p=>!p.HasExited); }
        catch(Exception ex) { Log.Warn("无法确认旧帧格后端已经退出："+ex.Message); return true; }
        finally { foreach(var p in processes) p.Dispose(); }
    }

    /// <summary>
    /// Lists the cpuframe power backups still incomplete, but only for the stored record with a
    /// matching fingerprint. The read cannot be cancelled.
    /// </summary>
    internal static async Task<IReadOnlyList<FrameIncompletePowerBackup>> ReadPowerReviewAsync(
        BackendUnconfirmedStore.Review review)
    {
        var current=BackendUnconfirmedStore.ReviewAll()
            .SingleOrDefault(r=>r.Module=="cpuframe");
        if(review.Module!="cpuframe" || current is null
            || !current.CanRestore || current.Fingerprint!=review.Fingerprint)
            throw new InvalidOperationException("原执行者或记录尚未确认，不能读取处理范围。");
        BackendCaller caller=new("cpuframe");
        try
        {
            BackendResult result=await caller.InvokeReconcileAsync(
                "cpuframe.power.incomplete",new { },cancellationToken:CancellationToken.None);
            return BackendResults.RequireData<List<FrameIncompletePowerBackup>>(
                result,"读取旧电源备份");
        }
        finally
        {
            if(!await caller.ResetAsync())
                throw new InvalidOperationException("电源核对后端尚未安全退出。");
        }
    }
}
