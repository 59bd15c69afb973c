using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Backends;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Execution.Procman;
using RaldeTix.Services;

namespace RaldeTix.Backend.Procman;

internal static class ProcmanCommands
{
    private static readonly Lazy<ProcmanEngine> EngineLazy =
        new(() => new ProcmanEngine());

    private static readonly Lazy<ProcmanCcdScheduler> CcdLazy =
        new(() => new ProcmanCcdScheduler());

    private static bool _sessionModified;

    private static ProcmanEngine Engine => EngineLazy.Value;

    private static ProcmanCcdScheduler Ccd => CcdLazy.Value;

    /// <summary>
    /// The host runs at BelowNormal priority. The detail and capability commands share one handler.
    /// </summary>
    public static readonly BackendHostOptions Options = new()
    {
        ClockValueVersion = 1,
        Module = BackendModules.Require("procman"),
        InitialPriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal,
        OnStopping = StopAsync,
        StatusSource = BuildStatus,
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["procman.status"] = StatusAsync,
            ["procman.activate"] = ActivateAsync,
            ["procman.process.list"] = ListAsync,
            ["procman.process.detail"] = DetailAsync,
            ["procman.process.capability"] = DetailAsync,
            ["procman.cpu.topology"] = TopologyAsync,
            ["procman.reconcile"] = ReconcileAsync,
            ["procman.process.set"] = SetAsync,
            ["procman.process.reset"] = ResetAsync,
            ["procman.process.release"] = ReleaseAsync,
            ["procman.restore-all"] = RestoreAllAsync,
            ["procman.recover"] = RecoverAsync,
            ["procman.rules.list"] = RulesListAsync,
            ["procman.rules.save"] = RulesSaveAsync,
            ["procman.rules.delete"] = RulesDeleteAsync,
            ["procman.memory.preview"] = MemoryPreviewAsync,
            ["procman.memory.trim"] = MemoryTrimAsync,
            // ---- 后台管理 / 帧优先级 ----
            ["procman.background.get"] = ctx => Task.FromResult(
                BackendResult.Ok(ctx.Command, "后台管理设置。", Engine.BackgroundStatus(), false)),
            ["procman.background.save"] = ctx =>
            {
                OperationResult result = Engine.SaveBackgroundConfig(ctx.ArgsAs<ProcmanBackgroundConfig>());
                return Task.FromResult(result.Success
                    ? BackendResult.Ok(ctx.Command, result.Message, Engine.BackgroundStatus(), false)
                    : BackendResult.Failed(ctx.Command, result.Message));
            },
            ["procman.background.frame.sync"] = ctx =>
            {
                OperationResult result = Engine.SyncFrameBackground();
                return Task.FromResult(result.Success
                    ? BackendResult.Ok(ctx.Command, result.Message, result, false)
                    : BackendResult.Failed(ctx.Command, result.Message));
            },
            // ---- 备用/探针 ----
            ["procman.native.probe"] = NativeProbeAsync,
            // ---- CCD 调度 ----
            ["procman.ccd.apply"] = CcdApplyAsync,
            ["procman.ccd.revert"] = async ctx => Wrap(ctx.Command, await Ccd.RevertDualAsync()),
            ["procman.single-ccd.apply"] = async ctx => Wrap(ctx.Command, await Ccd.ApplySingleAsync()),
            ["procman.single-ccd.revert"] = async ctx => Wrap(ctx.Command, await Ccd.RevertSingleAsync()),
            ["procman.clock.apply"] = ctx => Task.FromResult(
                Wrap(ctx.Command, Engine.ApplyOptimalClock(ctx.ArgsAs<OptimalClockArgs>().Resolution100ns))),
            ["procman.clock.release"] = ctx => Task.FromResult(
                Wrap(ctx.Command, Engine.ReleaseOptimalClock())),
            ["procman.clock.dpc.configure"] = ctx => Task.FromResult(
                Wrap(ctx.Command, Engine.ConfigureDpcPendulum(ctx.ArgsAs<DpcPendulumConfigureArgs>()))),
            ["procman.clock.compare.v1"] = async ctx =>
                Wrap(ctx.Command, await Engine.CompareWakeAsync(
                    ctx.ArgsAs<OptimalClockArgs>().Quick,
                    ctx.CancellationToken)),
            ["procman.clock.scan"] = async ctx =>
            {
                // The same OptimalClockArgs type supplies the quick, compatibility and DPC scan
                // flags.
                OptimalClockArgs args = ctx.ArgsAs<OptimalClockArgs>();
                // Only the Sbt4MinimumProduct mode maps to the read-only Sbt2 scan. Every other
                // mode, including the default, uses the simple scan.
                OptimalClockScanKind kind =
                    args.ScanMode == OptimalClockScanMode.Sbt4MinimumProduct
                        ? OptimalClockScanKind.Sbt2ReadOnly
                        : OptimalClockScanKind.Simple;
                return Wrap(ctx.Command, await Engine.ScanOptimalClockAsync(
                    args.Quick, kind, ctx.CancellationToken,
                    args.CompatibilityOnly, args.DpcAlgorithmScan));
            },
            ["procman.clock.value"] = async ctx =>
                Wrap(ctx.Command, await Engine.ClockValueAsync(
                    ctx.ArgsAs<ClockValueArgs>(),
                    ctx.CancellationToken)),
        },
    };

    static ProcmanCommands()
    {
        // The cast only works while Handlers is the Dictionary built in the Options initializer.
        // Static field initializers run before this constructor body, so Options is already filled
        // in here.
        Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>> handlers =
            (Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>)Options.Handlers;
        // The keys are copied to an array first, because replacing values while enumerating the
        // live key collection would invalidate the enumerator.
        foreach (string command in handlers.Keys.ToArray())
        {
            if (!BackendModules.IsMutating("procman", command))
            {
                continue;
            }

            Func<BackendCommandContext, Task<BackendResult>> handler = handlers[command];
            // This wrapper is applied only to commands that BackendModules reports as mutating for
            // "procman". Each wrapper captures its own original handler.
            handlers[command] = async context =>
            {
                // Recover and memory trim do not mark the session as modified, so running them
                // alone leaves a read-only session read-only at stop time.
                if (context.Command is not ("procman.recover" or "procman.memory.trim"))
                {
                    _sessionModified = true;
                }

                BackendResult result = await handler(context);
                // The modified flag is cleared only after a restore-all that returns "ok". A
                // failed or partial restore keeps it set, so StopAsync will still try to restore.
                if (context.Command == "procman.restore-all" && result.Status == "ok")
                {
                    _sessionModified = false;
                }

                return result;
            };
        }
    }

    /// <summary>
    /// On shutdown this undoes CCD scheduling and engine changes. It avoids creating the engine or
    /// scheduler just to stop a session that never used them.
    /// </summary>
    private static async Task<OperationResult> StopAsync()
    {
        // The check covers the static Active flag as well as IsValueCreated, so a scheduler that
        // is still marked active gets reverted even if it was never touched through this class in
        // this run.
        OperationResult ccd = CcdLazy.IsValueCreated || ProcmanCcdScheduler.Active
            ? await Ccd.RevertAllAsync()
            : OperationResult.Ok(string.Empty, stateChanged: false);
        // The engine is restored only if it exists and either this session changed something or
        // the rules engine is running. Otherwise the existing journal is left as it is.
        OperationResult result = EngineLazy.IsValueCreated && (_sessionModified || Engine.Snapshot().RulesEngineRunning)
            ? await Engine.RestoreAllAsync()
            : OperationResult.Ok("只读会话已停止；遗留日志保持不变。", stateChanged: false);
        // Both steps always run. If either fails, only the failure messages are joined with "；",
        // so a successful CCD revert adds nothing to the error text.
        return ccd.Success && result.Success
            ? result
            : OperationResult.Fail(string.Join("；", new[] { ccd, result }.Where(r => !r.Success).Select(r => r.Message)));
    }

    private static async Task<BackendResult> CcdApplyAsync(BackendCommandContext context)
    {
        ProcmanCcdArgs args = context.ArgsAs<ProcmanCcdArgs>();
        // Only CCD indexes 0 and 1 are accepted. Anything else is rejected before the scheduler is
        // created or called.
        return args.GameCcdIndex is < 0 or > 1
            ? BackendResult.Failed(context.Command, "gameCcdIndex 必须是 0 或 1。")
            : Wrap(context.Command, await Ccd.ApplyDualAsync(args.GameCcdIndex));
    }

    /// <summary>
    /// An empty message is replaced with a generic text, so callers always receive a non-empty
    /// message.
    /// </summary>
    private static BackendResult Wrap(string command, OperationResult result)
        => result.Success
            ? BackendResult.Ok(command, result.Message.Length > 0 ? result.Message : "操作已完成。", result)
            : BackendResult.Failed(command, result.Message.Length > 0 ? result.Message : "操作失败。");

    /// <summary>
    /// Any exception while taking the snapshot yields a null status instead of a failing status
    /// source.
    /// </summary>
    private static BackendStatus? BuildStatus()
    {
        try
        {
            ProcmanStatusSnapshot snapshot = Engine.Snapshot();
            return new BackendStatus(
                "idle",
                null,
                JsonSerializer.SerializeToElement(snapshot, BackendJson.SerializerOptions));
        }
        catch
        {
            return null;
        }
    }

    private static Task<BackendResult> StatusAsync(BackendCommandContext context)
        => Task.FromResult(BackendResult.Ok(context.Command, "进程管理后端就绪。", Engine.Snapshot()));

    private static async Task<BackendResult> MemoryPreviewAsync(BackendCommandContext context)
    {
        ProcmanMemoryPreview preview = await Engine.PreviewMemoryAsync(context.CancellationToken);
        return BackendResult.Ok(context.Command, preview.Message, preview);
    }

    private static Task<BackendResult> MemoryTrimAsync(BackendCommandContext context)
    {
        ProcmanMemoryTrimReport report = Engine.TrimMemory(context.ArgsAs<ProcmanMemoryTrimArgs>(), context.CancellationToken);
        return Task.FromResult(BackendResult.Ok(context.Command, report.Message, report));
    }

    /// <summary>
    /// Before a new session starts, this insists on a verified restore of the previous one. If that
    /// restore fails, no rules are started.
    /// </summary>
    private static async Task<BackendResult> ActivateAsync(BackendCommandContext context)
    {
        if (OfflineModeGuard.BlocksNormalAutomation)
        {
            return BackendResult.Failed(context.Command, "旧版设置恢复完成前不启动通用进程规则。");
        }

        // 新会话开始前先确认账本恢复已验证，不能靠残留计数猜测上轮结果。
        OperationResult restore = await Engine.RestoreAllAsync();
        if (!restore.Success)
        {
            return BackendResult.Failed(context.Command, $"上轮恢复未完成，未启动规则：{restore.Message}");
        }

        OperationResult result = Engine.ActivateBackground();
        // CCD scheduling is resumed only after the previous session has been restored, so a
        // resumed schedule is not undone by that restore.
        Ccd.ResumeIfWanted();
        // This recomputes the flag from the actual state after activation. If this command is
        // wrapped as mutating, this assignment runs after the wrapper sets the flag to true and
        // overrides it.
        _sessionModified = Engine.Snapshot().RulesEngineRunning || ProcmanCcdScheduler.Active;
        return result.Success
            ? BackendResult.Ok(context.Command, result.Message)
            : BackendResult.Failed(context.Command, result.Message);
    }

    private static Task<BackendResult> ListAsync(BackendCommandContext context)
    {
        ProcmanListArgs args = context.ArgsAs<ProcmanListArgs>();
        ProcmanListResult result = Engine.List(args);
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            $"枚举到 {result.TotalCount} 个进程（本页 {result.Processes.Count} 个）。{result.Note}",
            result));
    }

    private static Task<BackendResult> DetailAsync(BackendCommandContext context)
    {
        ProcmanDetailArgs args = context.ArgsAs<ProcmanDetailArgs>();
        ProcmanDetailResult result = Engine.Detail(args);
        return Task.FromResult(result.IdentityOk
            ? BackendResult.Ok(context.Command, $"PID {result.Process.Pid} 详情读取完成。", result)
            : BackendResult.Failed(context.Command, result.IdentityError));
    }

    private static Task<BackendResult> TopologyAsync(BackendCommandContext context)
    {
        ProcmanTopologyResult topology = ProcmanCpuTopologyReader.Read();
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            $"本机 {topology.Groups.Count} 个处理器组，{topology.Processors.Count} 个逻辑 CPU。",
            topology));
    }

    private static Task<BackendResult> ReconcileAsync(BackendCommandContext context)
    {
        ProcmanReconcileResult snapshot = Engine.Reconcile();
        ReconcileSnapshot recovery = BuildRecoverySnapshot(snapshot);
        return Task.FromResult(BackendResult.Ok(
            context.Command, snapshot.Summary, new
            {
                snapshot.Entries,
                snapshot.Summary,
                recovery.Module,
                recovery.Complete,
                recovery.Items,
                recovery.RecoveryScopes,
            }));
    }

    /// <summary>
    /// This builds the recovery view shared by reconcile and recover. Complete is false if any
    /// entry message says it could not be read or the identity is unknown, if frame priority
    /// reports an error, if the DPC journal is unreadable, or if the optimal clock reports an
    /// error. A null clock state does not block Complete.
    /// </summary>
    private static ReconcileSnapshot BuildRecoverySnapshot(ProcmanReconcileResult snapshot)
        => new()
        {
            Module = "procman",
            Summary = snapshot.Summary,
            Complete = !snapshot.Entries.Any(e => e.Message.Contains("无法读取") || e.Message.Contains("身份未知"))
                       && !Engine.Snapshot().FramePriority.HasError && Engine.DpcJournalReadable
                       && Engine.Snapshot().OptimalClock?.HasError != true,
            Items = snapshot.Entries.Select(e => new ReconcileItem
            {
                Id = $"{e.Pid}:{e.Capability}",
                Kind = "procman",
                State = e.Status,
                HasBackup = true,
                Detail = e.Message,
            })
                .Append(new ReconcileItem
                {
                    Id = "frame-priority",
                    Kind = "procman",
                    State = Engine.Snapshot().FramePriority.Message,
                    HasBackup = Engine.Snapshot().FramePriority.BackupCount > 0,
                }).ToArray(),
            RecoveryScopes =
            [
                new RecoveryScope
                {
                    // AffectedCount counts held changes, plus one for active CCD scheduling, plus
                    // one for pending DPC cleanup. For example, 3 held changes with CCD active and
                    // DPC pending gives 5.
                    Id = "all",
                    Description = "停止规则、撤销 CCD 调度并按日志恢复全部进程和应用设置",
                    Available = Engine.Snapshot().HeldChangeCount > 0 || ProcmanCcdScheduler.Active || Engine.DpcCleanupPending,
                    AffectedCount = Engine.Snapshot().HeldChangeCount + (ProcmanCcdScheduler.Active ? 1 : 0) + (Engine.DpcCleanupPending ? 1 : 0),
                },
            ],
        };

    private static Task<BackendResult> SetAsync(BackendCommandContext context)
    {
        ProcmanSetArgs args = context.ArgsAs<ProcmanSetArgs>();
        ProcmanSetResult result = Engine.Set(args);
        if (!result.IdentityOk)
        {
            return Task.FromResult(BackendResult.Failed(context.Command, result.IdentityError));
        }

        // An identity that checks out but produces no outcomes is still a failure. The identity
        // error text is used when one is present.
        if (result.Outcomes.Count == 0)
        {
            return Task.FromResult(BackendResult.Failed(
                context.Command,
                string.IsNullOrEmpty(result.IdentityError) ? "没有可执行的属性修改。" : result.IdentityError));
        }

        int applied = result.Outcomes.Count(o => o.Status == "applied");
        int rejected = result.Outcomes.Count(o => o.Status == "rejected");
        int failed = result.Outcomes.Count(o => o.Status == "failed");
        string message = $"修改完成：生效 {applied}，拒绝 {rejected}，失败 {failed}。";
        // This is Ok only when every outcome was applied. Any rejected or failed outcome turns the
        // result into a partial result with per-capability items.
        return Task.FromResult(applied == result.Outcomes.Count
            ? BackendResult.Ok(context.Command, message, result)
            : BackendResult.PartialResult(
                context.Command,
                message,
                result.Outcomes.Select(o => new BackendResultItem(o.Capability, o.Status, o.Message)).ToArray(),
                result,
                false,
                result.RequiresReview));
    }

    private static Task<BackendResult> ResetAsync(BackendCommandContext context)
    {
        ProcmanResetArgs args = context.ArgsAs<ProcmanResetArgs>();
        ProcmanSetResult result = Engine.Reset(args);
        return result.IdentityOk
            ? Task.FromResult(WrapOutcomes(context.Command, "还原", result))
            : Task.FromResult(BackendResult.Failed(context.Command, result.IdentityError));
    }

    private static Task<BackendResult> ReleaseAsync(BackendCommandContext context)
    {
        ProcmanReleaseArgs args = context.ArgsAs<ProcmanReleaseArgs>();
        ProcmanSetResult result = Engine.Release(args);
        return result.IdentityOk
            ? Task.FromResult(WrapOutcomes(context.Command, "释放接管", result))
            : Task.FromResult(BackendResult.Failed(context.Command, result.IdentityError));
    }

    private static async Task<BackendResult> RestoreAllAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在还原通用进程控制…", stage: "procman.restore-all");
        OperationResult result = await RestoreEverythingAsync();
        return result.Success
            ? BackendResult.Ok(context.Command, result.Message, result)
            : BackendResult.Failed(context.Command, result.Message);
    }

    private static async Task<OperationResult> RestoreEverythingAsync()
    {
        // This uses the same order as RecoverAsync: CCD first, then the engine journal.
        OperationResult ccd = await Ccd.RevertAllAsync();
        OperationResult result = await Engine.RestoreAllAsync();
        // The CCD message is appended only when scheduling is no longer active after the revert.
        return ccd.Success && result.Success
            ? OperationResult.Ok(result.Message + (ProcmanCcdScheduler.Active ? "" : " " + ccd.Message), stateChanged: false)
            : OperationResult.Fail(string.Join("；", new[] { ccd, result }.Where(r => !r.Success).Select(r => r.Message)));
    }

    private static async Task<BackendResult> RecoverAsync(BackendCommandContext context)
    {
        ProcmanRecoverArgs args = context.ArgsAs<ProcmanRecoverArgs>();
        context.ReportProgress("正在按记录还原通用进程控制…", stage: "procman.recover");
        // CCD is reverted first, and engine recovery still runs even if the CCD revert failed. An
        // empty or null scope is reported back as "all".
        OperationResult ccd = await Ccd.RevertAllAsync();
        OperationResult engine = await Engine.RecoverAsync(args.Scope ?? string.Empty);
        OperationResult result = ccd.Success
            ? engine
            : OperationResult.Fail(string.Join("；", new[] { ccd, engine }.Where(r => !r.Success).Select(r => r.Message)));
        // The snapshot is taken after both steps so that Verified reflects the state after
        // recovery. Verified also requires no held changes, no active CCD and no pending DPC
        // cleanup.
        ReconcileSnapshot snapshot = BuildRecoverySnapshot(Engine.Reconcile());
        RecoverOutcome outcome = new()
        {
            Scope = string.IsNullOrEmpty(args.Scope) ? "all" : args.Scope,
            Success = result.Success,
            Verified = result.Success && snapshot.Complete
                       && Engine.Snapshot().HeldChangeCount == 0
                       && !ProcmanCcdScheduler.Active && !Engine.DpcCleanupPending,
            Message = result.Message,
            VerifiedSnapshot = snapshot,
        };
        // A failed recovery is returned as a partial result flagged for review, with the outcome
        // still attached.
        return result.Success
            ? BackendResult.Ok(context.Command, result.Message, outcome)
            : BackendResult.PartialResult(context.Command, result.Message, Array.Empty<BackendResultItem>(), outcome, false, true);
    }

    private static BackendResult WrapOutcomes(string command, string what, ProcmanSetResult result)
    {
        // When there is nothing to restore or release, the result is success rather than failure,
        // unlike SetAsync.
        if (result.Outcomes.Count == 0)
        {
            return BackendResult.Ok(command, $"{what}：没有需要处理的修改记录。", result);
        }

        int restored = result.Outcomes.Count(o => o.Status == "restored");
        int conflict = result.Outcomes.Count(o => o.Status == "conflict");
        int failed = result.Outcomes.Count(o => o.Status == "failed");
        string message = $"{what}完成：成功 {restored}，冲突 {conflict}，失败 {failed}。";
        // This is Ok only when every outcome is "restored". Conflicts and failures produce a
        // partial result.
        return restored == result.Outcomes.Count
            ? BackendResult.Ok(command, message, result)
            : BackendResult.PartialResult(
                command,
                message,
                result.Outcomes.Select(o => new BackendResultItem(o.Capability, o.Status, o.Message)).ToArray(),
                result,
                false,
                result.RequiresReview);
    }

    private static Task<BackendResult> RulesListAsync(BackendCommandContext context)
    {
        ProcmanRulesListResult result = Engine.ListRules();
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            $"读取到 {result.Rules.Count} 条进程规则。",
            result));
    }

    private static Task<BackendResult> RulesSaveAsync(BackendCommandContext context)
    {
        ProcmanRulesSaveArgs args = context.ArgsAs<ProcmanRulesSaveArgs>();
        OperationResult result = Engine.SaveRule(args.Rule);
        return Task.FromResult(result.Success
            ? BackendResult.Ok(context.Command, result.Message, result)
            : BackendResult.Failed(context.Command, result.Message));
    }

    private static async Task<BackendResult> RulesDeleteAsync(BackendCommandContext context)
    {
        ProcmanRulesDeleteArgs args = context.ArgsAs<ProcmanRulesDeleteArgs>();
        OperationResult result = await Engine.DeleteRuleAsync(args.ExecutablePath, args.Capability);
        return result.Success
            ? BackendResult.Ok(context.Command, result.Message, result)
            : BackendResult.Failed(context.Command, result.Message);
    }

    /// <summary>
    /// This probe is read-only and checks this service's own process ID, so it never touches other
    /// processes.
    /// </summary>
    private static Task<BackendResult> NativeProbeAsync(BackendCommandContext context)
    {
        IReadOnlyList<ProcmanGroupMaskValue> masks = ProcmanTopology.SystemGroupMasks();
        ProcmanCapabilityResult io = ProcmanCapabilities.ReadIoPriority(Environment.ProcessId);
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            "Native 能力探针（只读）完成。",
            new ProcmanNativeProbeResult
            {
                ProcessorGroups = masks.Count,
                GroupMasks = masks.Select(m => new ProcmanGroupMask(m.Group, m.Mask)).ToList(),
                IoPrioritySupported = io.Ok,
                GpuPrioritySupported = ProcmanCapabilities.ReadGpuPriority(Environment.ProcessId).Ok,
                Notes = (io.Ok ? "I/O 优先级（ntdll 兼容层）读取正常。" : $"I/O 优先级读取失败：{io.Error}。")
                        + " GPU 调度通过公开 D3DKMT 接口探测；目标驱动或权限不支持时拒绝写入，实时档位不开放。",
            }));
    }
}
