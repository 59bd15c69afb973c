using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.TweakDb;
using Native = RaldeTix.Native;

namespace RaldeTix.Backend.SystemMaintenance;

internal static class SystemCommands
{
    /// <summary>
    /// Set by Defender preflight, exclusion or post-apply commands. While true, OnStopping runs
    /// DefenderGuard.RestoreSessionAsync instead of reporting that this session has nothing of
    /// Defender's to restore.
    /// </summary>
    private static bool _ownsDefenderCleanup;

    /// <summary>批次的首批条目尚未写入。</summary>
    private static bool _awaitingFirstBatchWrite;

    /// <summary>
    /// The same limit applies to BX status reads and Defender preflight batches. Both reject an
    /// empty list or one longer than this before doing any work.
    /// </summary>
    private const int MaxBxBatch = 2000; // 批次条目上限

    public static readonly BackendHostOptions Options = new()
    {
        Module = BackendModules.Require("system"),
        GameInstallationScopeVersion = 1,
        ManualAsdVersion = 1,
        ClockEnvironmentVersion = 4,
        OnStopping = () => _ownsDefenderCleanup
            ? DefenderGuard.RestoreSessionAsync(_awaitingFirstBatchWrite)
            : Task.FromResult(OperationResult.Ok("本会话无 Defender 恢复责任。")),
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["system.cleanup.scan"] = CleanupScanAsync,
            ["system.tweaks.status"] = async c => BackendResult.Ok("system.tweaks.status", "", await new SystemTweakService().GetStatusesAsync()),
            ["system.tweaks.backups"] = c => Task.FromResult(
                BackendResult.Ok("system.tweaks.backups", "", new SystemTweakService().GetBackedUpTweaks())),
            ["system.tweaks.hyperv"] = async c =>
                BackendResult.Ok("system.tweaks.hyperv", "", new SystemTweakState(await new SystemTweakService().IsHyperVFullyDisabledAsync())),
            ["system.tweaks.vbs"] = async c =>
                BackendResult.Ok("system.tweaks.vbs", "", await new SystemTweakService().GetVbsRuntimeSummaryAsync()),
            ["system.tweaks.apply"] = c => TweakAsync(c, restore: false),
            ["system.tweaks.restore"] = c => TweakAsync(c, restore: true),
            ["system.advanced.status"] = async c => BackendResult.Ok("system.advanced.status", "", await new AdvancedTweakService().GetGroupsAsync()),
            ["system.advanced.apply"] = c => AdvancedAsync(c, restore: false),
            ["system.advanced.restore"] = c => AdvancedAsync(c, restore: true),
            ["system.cleanup.run"] = CleanupRunAsync,
            ["system.cleanup.shader-cache"] = CleanupShaderCacheAsync,
            ["system.power.schemes"] = PowerSchemesAsync,
            ["system.power.set-scheme"] = PowerSetSchemeAsync,
            ["system.power.import-nopowersave"] = PowerImportNoPowerSaveAsync,
            ["system.power.ensure-name"] = PowerEnsureNameAsync,
            ["system.power.hibernate.get"] = PowerHibernateGetAsync,
            ["system.power.hibernate.set"] = PowerHibernateSetAsync,
            ["system.power.hetero.list"] = PowerHeteroListAsync,
            ["system.power.hetero.set"] = PowerHeteroSetAsync,
            ["system.power.intel-pcores.apply"] = async c =>
            {
                var result = await new PowerService().PreferIntelPcoresAsync();
                // Only an unknown outcome leaves Wrap's path. It is reported as partial with the
                // cleanup-required flag off and the outcome-unknown flag on, unlike Wrap, which
                // sets both.
                if (!result.OutcomeUnknown) return Wrap(c.Command, result);
                return BackendResult.PartialResult(c.Command, result.Message, Array.Empty<BackendResultItem>(), result, false, true);
            },
            ["system.pendulum.global.configure"] = async c =>
            {
                var command = c.Command;
                var result = await PendulumGlobalSettings.ConfigureAsync(
                    c.ArgsAs<PendulumGlobalArgs>(), c.CancellationToken);
                return Wrap(command, result);
            },
            ["system.pendulum.driver.prepare"] = c =>
                Task.FromResult(BackendResult.Failed(c.Command, "Win10 已改用玩家自备 DPC EXE；旧测试签名/证书自动准备入口已停用，原备份保留。")),
            ["system.timer.recover"] = async c =>
            {
                var command = c.Command;
                var result = await TimerConfigurationRecovery.RunAsync(
                    c.ArgsAs<TimerRecoveryArgs>(), c.CancellationToken);
                return Wrap(command, result);
            },
            ["system.clock-environment.read"] = c => Task.FromResult(BackendResult.Ok(c.Command, "", Inspection.ClockEnvironmentInspection.Read(false))),
            ["system.clock-environment.change"] = c =>
            {
                var result = ClockEnvironmentService.Change(
                    c.ArgsAs<ClockEnvironmentArgs>(), c.CancellationToken);
                return Task.FromResult(Wrap(c.Command, result));
            },
            ["system.low-memory.apply"] = async c =>
            {
                var result = await LowMemoryRepair.RunAsync(
                    c.ArgsAs<LowMemoryApplyArgs>(), c.CancellationToken);
                return Wrap(c.Command, result);
            },
            ["system.startup.list"] = c => Task.FromResult(
                BackendResult.Ok(c.Command, "", Inspection.StartupItemInspection.Read())),
            ["system.startup.change"] = c => Task.FromResult(Wrap(c.Command,
                StartupItemService.Change(c.ArgsAs<StartupItemChangeArgs>(), c.CancellationToken))),
            ["system.startup.restore-all"] = c => Task.FromResult(Wrap(c.Command,
                StartupItemService.RestoreAll(c.CancellationToken))),
            ["system.shader.status"] = ShaderStatusAsync,
            ["system.shader.diagnose"] = ShaderDiagnoseAsync,
            ["system.shader.clear-cache"] = ShaderClearAsync,
            ["system.shader.manual-asd.start"] = async c =>
            {
                var session = await ManualAsdStart.RunAsync(
                    c.ArgsAs<ManualAsdStartArgs>(), c.CancellationToken);
                return BackendResult.Ok(c.Command, session.Message, session);
            },
            ["system.game-recording.status"] = c =>
            {
                var args = c.ArgsAs<GameInstallationArgs>();
                // Read-only scope. It is disposed when the lambda returns, after Read has
                // finished.
                using var _ = GameInstallationScope.Enter(args.Selection, writable: false);
                var copy = GameRecordingModification.CreateDefault();
                return Task.FromResult(BackendResult.Ok(c.Command, "", copy.Read()));
            },
            ["system.game-recording.change"] = c =>
            {
                // Cancellation is checked before the game-target operation and the writable scope
                // are opened, so a cancelled request takes neither.
                c.CancellationToken.ThrowIfCancellationRequested();
                // The operation stays open for the whole change. The writable installation scope
                // is nested inside it and is disposed first.
                using var operation = GameTargetService.Default.BeginOperation();
                var args = c.ArgsAs<GameRecordingArgs>();
                using var scope = GameInstallationScope.Enter(args.Selection, writable: true);
                var copy = GameRecordingModification.CreateDefault();
                return Task.FromResult(Wrap(c.Command, copy.Change(args)));
            },
            ["system.shader.recovery-clean"] = async c =>
            {
                var args = c.ArgsAs<ShaderRecoveryCleanArgs>();
                using var scope = GameInstallationScope.Enter(args.Selection, writable: true);
                // Checked after entering the scope, because AllowsSharedCleanup reflects the
                // selection just entered. A request for game cache only does not need
                // shared-cleanup permission.
                if (args.NvidiaCache && !GameInstallationScope.AllowsSharedCleanup)
                    return BackendResult.Failed(c.Command, "系统/驱动缓存由所有游戏共享，请选择全部目录并确认共享清理。");
                var result = await ShaderRecoveryCleanup.RunAsync(
                    args.GameCache, args.NvidiaCache, c.CancellationToken);
                // The status comes only from result.Success. The full result is serialized into
                // Data with the backend's JSON options.
                return new BackendResult(result.Success ? "ok" : "failed", c.Command, result.Message, [], false, JsonSerializer.SerializeToElement(result, BackendJson.SerializerOptions));
            },
            ["system.pagefile.status"] = PagefileStatusAsync,
            ["system.pagefile.set"] = PagefileSetAsync,
            ["system.pagefile.restore-auto"] = PagefileRestoreAutoAsync,
            ["system.pagefile.restore-original"] = PagefileRestoreOriginalAsync,
            ["system.reconcile"] = ReconcileAsync,
            ["system.nv-display-container.reconcile"] = c => Task.Run(() =>
            {
                var snapshot = NvDisplayContainerService.Reconcile();
                return BackendResult.Ok(c.Command, snapshot.Summary, snapshot);
            }),
            ["system.recover"] = RecoverAsync,
            // 扩展库（TweakDB 条目）：一律经白名单解析，伪造条目直接拒绝。
            ["system.bx.status"] = BxStatusAsync,
            ["system.bx.gear.info"] = BxGearInfoAsync,
            ["system.bx.apply"] = BxApplyAsync,
            ["system.bx.gear.apply"] = BxGearApplyAsync,
            ["system.bx.service-group.resolve"] = BxServiceGroupResolveAsync,
            ["system.bx.service-group.status"] = BxServiceGroupStatusAsync,
            ["system.bx.service-group.apply"] = BxServiceGroupApplyAsync,
            ["system.bx.backups"] = BxBackupsAsync,
            ["system.bx.restore-all"] = BxRestoreAllAsync,
            ["system.bx.cache.invalidate"] = BxCacheInvalidateAsync,
            // 安全设置：预检 + 防护查询 + 会话排除 + 恢复。
            ["system.defender.preflight"] = DefenderPreflightAsync,
            ["system.defender.protection-state"] = DefenderProtectionStateAsync,
            ["system.defender.exclusions.add"] = DefenderExclusionsAddAsync,
            ["system.defender.post-apply"] = DefenderPostApplyAsync,
            ["system.memory.status"] = MemoryStatusAsync,
            ["system.memory.purge"] = MemoryPurgeAsync,
            ["system.optimize.run"] = OptimizeRunAsync,
            ["system.processes.scan"] = c => Task.FromResult(
                BackendResult.Ok(c.Command, "已扫描后台进程。", new ProcessMaintenanceService().Scan(c.CancellationToken))),
            ["system.processes.kill"] = c => ProcessesAsync(c, trim: false),
            ["system.processes.trim"] = c => ProcessesAsync(c, trim: true),
        },
    };

    static SystemCommands()
    {
        // The asset root must be configured before any BxCatalog lookup. The static constructor
        // runs before the first access to Options or to any handler.
        BxCatalog.ConfigureAssetRoot(BackendEnvironment.AppRoot);
    }

    // ---- 一键修复 ----

    private static async Task<BackendResult> ReconcileAsync(BackendCommandContext context)
    {
        // Read-only: the snapshot does not change system state.
        context.ReportProgress("正在只读核对系统维护状态…", stage: "reconcile");
        var snapshot = await BuildSnapshotAsync();
        return BackendResult.Ok("system.reconcile", snapshot.Summary, snapshot);
    }

    private static async Task<BackendResult> RecoverAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<RecoverArgs>();
        // A null scope becomes empty, and case and surrounding whitespace are ignored. For
        // example, " Tweaks " matches "tweaks".
        var scope = (args.Scope ?? "").Trim().ToLowerInvariant();
        // Unknown scopes are rejected before any progress is reported or any restore runs.
        if (scope is not ("tweaks" or "advanced" or "pagefile" or "defender" or "intel-pcore" or "game-recording" or "startup" or "clock-environment"))
            return BackendResult.Failed("system.recover", $"未知恢复范围“{args.Scope}”，已拒绝执行。");

        context.ReportProgress("正在按可信备份恢复…", stage: "recover");
        var messages = new List<string>();
        bool ok = true;
        switch (scope)
        {
            case "clock-environment":
                var clock = ClockEnvironmentService.RestoreAll(context.CancellationToken);
                // For single-result scopes, ok reflects only that one result.
                messages.Add(clock.Message); ok = clock.Success; break;
            case "startup":
                var startup = StartupItemService.RestoreAll(context.CancellationToken);
                messages.Add(startup.Message); ok = startup.Success; break;
            case "game-recording":
                // Restoring game recording runs inside a game-target operation, the same one the
                // change command uses.
                using (GameTargetService.Default.BeginOperation())
                {
                    var gameRecording = GameRecordingModification.CreateDefault().RestoreAll();
                    messages.Add(gameRecording.Message);
                    ok = gameRecording.Success;
                }
                break;
            case "intel-pcore":
                var intel = await new PowerService().RestoreIntelPcoresAsync();
                messages.Add(intel.Message); ok = intel.Success; break;
            case "defender":
                var defender = await DefenderGuard.RestoreSessionAsync(false);
                messages.Add(defender.Message); ok = defender.Success; break;
            case "tweaks":
                var tweaks = new SystemTweakService();
                // Each backed-up tweak is restored in turn. One failure makes ok false but does
                // not stop the rest.
                foreach (var tweak in tweaks.GetBackedUpTweaks())
                {
                    var r = await tweaks.RestoreAsync(tweak);
                    messages.Add($"{tweak}：{r.Message}");
                    if (!r.Success) ok = false;
                }
                break;
            case "advanced":
                var advanced = new AdvancedTweakService();
                // Only groups currently reported as applied are reverted. With none applied, the
                // loop adds no message.
                foreach (var group in (await advanced.GetGroupsAsync()).Where(g => g.IsApplied))
                {
                    var r = await advanced.RevertAsync(group.Id);
                    messages.Add(group.DisplayName + "：" + r.Message);
                    if (!r.Success) ok = false;
                }
                break;
            case "pagefile":
                var pagefile = await new PagefileService().RestoreOriginalAsync();
                messages.Add("虚拟内存：" + pagefile.Message);
                if (!pagefile.Success) ok = false;
                break;
        }
        // When nothing was restored, a single explanatory message keeps the summary from being
        // empty.
        if (messages.Count == 0) messages.Add("没有需要恢复的项目（无可信备份）。");

        // 重新核对：恢复须经只读复核才算成功。
        var verified = await BuildSnapshotAsync();
        // The snapshot always lists all eight scope ids, so this lookup finds the scope validated
        // above.
        var scopeState = verified.RecoveryScopes.FirstOrDefault(s => s.Id == scope);
        // Recovery counts as verified only when every restore call succeeded and the fresh
        // snapshot shows no recoverable items left for that scope. For startup and
        // clock-environment, the whole snapshot must also be complete.
        var reverified = ok && (scope is not ("startup" or "clock-environment") || verified.Complete)
                                                && (scopeState is null || !scopeState.Available);
        var summary = string.Join("；", messages) + (reverified
            ? "复核通过：恢复范围已无可恢复项。"
            : "复核未通过，保留阻塞与原始证据。");
        // The command status is always "ok". Success and Verified inside RecoverOutcome carry the
        // real result.
        return BackendResult.Ok("system.recover", summary, new RecoverOutcome
        {
            Scope = scope, Success = ok, Verified = reverified, Message = summary, VerifiedSnapshot = verified,
        });
    }

    /// <summary>
    /// Builds a read-only status of everything this tool can restore. A failure in one source is
    /// recorded in problems and sets complete to false, but the other sources are still read.
    /// </summary>
    private static async Task<ReconcileSnapshot> BuildSnapshotAsync()
    {
        var items = new List<ReconcileItem>();
        var problems = new List<string>();
        bool complete = true;

        // 深度优化：本程序创建的备份集合。
        var tweaks = new SystemTweakService();
        IReadOnlyList<SystemTweak> backedUp = Array.Empty<SystemTweak>();
        try { backedUp = tweaks.GetBackedUpTweaks(); }
        catch (Exception ex) { complete = false; problems.Add("读取深度优化备份失败：" + ex.Message); }

        // 当前状态：逐项标注是否有本工具的备份。
        var statuses = new List<TweakStatus>();
        // If reading statuses fails, the list stays empty, so no tweak items appear, although
        // backedUp may still be counted.
        try { statuses = await tweaks.GetStatusesAsync(); }
        catch (Exception ex) { complete = false; problems.Add("读取系统优化状态失败：" + ex.Message); }
        foreach (var status in statuses)
            items.Add(new ReconcileItem
            {
                Id = status.Tweak.ToString(), Kind = "tweak", State = status.IsOptimized ? "已优化" : "默认",
                HasBackup = backedUp.Contains(status.Tweak), Detail = status.Detail,
            });

        // 高级优化分组状态。
        var groups = new List<AdvancedTweakGroup>();
        try { groups = await new AdvancedTweakService().GetGroupsAsync(); }
        catch (Exception ex) { complete = false; problems.Add("读取高级优化状态失败：" + ex.Message); }
        foreach (var group in groups)
            items.Add(new ReconcileItem { Id = group.Id, Kind = "advanced", State = group.IsApplied ? "已应用" : "默认", Detail = group.Detail });
        // This count drives both the summary and whether the "advanced" scope is available.
        int appliedAdvancedCount = groups.Count(g => g.IsApplied);

        // 虚拟内存。
        PagefileInfo? pagefileInfo = null; bool pagefileRecorded = false;
        try
        {
            var pagefile = new PagefileService();
            pagefileInfo = await pagefile.GetInfoAsync();
            // HasOriginalBackup is read after GetInfoAsync on the same instance. If GetInfoAsync
            // throws, pagefileRecorded stays false.
            pagefileRecorded = pagefile.HasOriginalBackup;
        }
        catch (Exception ex) { complete = false; problems.Add("读取虚拟内存状态失败：" + ex.Message); }
        if (pagefileInfo is not null)
            items.Add(new ReconcileItem { Id = "pagefile", Kind = "pagefile", State = pagefileInfo.Summary, HasBackup = pagefileRecorded });

        // P 核优先恢复记录。
        IReadOnlyList<ReconcileItem> intelItems = Array.Empty<ReconcileItem>();
        try
        {
            intelItems = new Services.PowerService().GetIntelPcoreRecoveryItems();
            // Items are added even when some are pending review. Such items only make the snapshot
            // incomplete.
            items.AddRange(intelItems);
            if (intelItems.Any(i => i.State == "待核对"))
            {
                complete = false;
                problems.Add("P 核策略存在待核对记录。");
            }
        }
        catch (Exception ex) { complete = false; problems.Add("P 核策略备份无法读取：" + ex.Message); }

        var recording = GameRecordingModification.CreateDefault().Read();
        // && binds tighter than ||. A failed recovery read always marks the snapshot incomplete.
        // Otherwise it is incomplete only when records exist and either the read is incomplete or
        // a recorded item needs review.
        if (recording.RecoveryReadFailed || recording.RecordCount > 0 &&
            (!recording.Complete || recording.Items.Any(i => i.HasRecord && i.NeedsReview)))
        {
            complete = false; problems.Add(recording.Message);
        }
        foreach (var item in recording.Items.Where(i => i.HasRecord))
            items.Add(new ReconcileItem
            {
                Id = item.FilePath, Kind = "game-recording", State = item.State,
                HasBackup = item.HasRecord, Detail = item.Detail,
            });
        // RecordCount, not the number of listed items, decides whether game-recording recovery is
        // available.
        int appliedGameRecordingCount = recording.RecordCount;

        var startupBackups = Inspection.StartupItemInspection.ReadBackups();
        // Every startup backup item is listed with HasBackup set, even when the backup set is
        // incomplete.
        if (!startupBackups.Complete) { complete = false; problems.AddRange(startupBackups.Errors); }
        foreach (var item in startupBackups.Items)
            items.Add(new ReconcileItem { Id = item.Id, Kind = "startup", State = item.State, HasBackup = true, Detail = item.Detail });

        var clock = ClockEnvironmentInspection.Read(backupsOnly: true);
        // Ranges from 0 to 2, one for each of the source backup and the HPET backup.
        int clockRecoveryCount = (clock.SourceBackup ? 1 : 0) + (clock.HpetBackup ? 1 : 0);
        // Incomplete when the records cannot be read, or when a backup exists that cannot be
        // restored.
        if (!clock.RecordsReadable || clock.SourceBackup && !clock.CanRestoreSource || clock.HpetBackup && !clock.CanRestoreHpet)
        { complete = false; problems.Add(clock.Message); }
        if (clockRecoveryCount > 0)
            items.Add(new ReconcileItem
            {
                Id = "clock-environment", Kind = "clock-environment",
                State = clock.Incomplete ? "待核对" : "modified", HasBackup = true, Detail = clock.Message,
            });

        // Problems come first in the summary, with a trailing separator so the counts follow them
        // directly. Without problems, the prefix is empty.
        string problemText = problems.Count > 0 ? string.Join("；", problems) + "；" : "";
        return new ReconcileSnapshot
        {
            Module = "system",
            Summary = problemText
                + $"深度优化备份 {backedUp.Count} 项；高级优化已应用 {appliedAdvancedCount} 组；虚拟内存原配置备份 {(pagefileRecorded ? "有" : "无")}；自启动原始备份 {startupBackups.BackupCount} 项。",
            Complete = complete,
            Items = items,
            RecoveryScopes =
            [
                new RecoveryScope
                {
                    // Every scope below is always present. Available and AffectedCount tell the
                    // caller whether RecoverAsync has anything to do.
                    Id = "clock-environment",
                    Description = "按原始备份恢复平台计时源与 HPET 设备（动态节拍保持原样）",
                    Available = clockRecoveryCount > 0,
                    AffectedCount = clockRecoveryCount,
                    Reason = clock.RecordsReadable ? "" : clock.Message,
                },
                new RecoveryScope
                {
                    Id = "startup", Description = "按原始备份恢复本工具停用的自启动登记",
                    Available = startupBackups.BackupCount > 0, AffectedCount = startupBackups.BackupCount,
                    Reason = startupBackups.Complete ? "" : "部分自启动备份或当前登记无法核对。",
                },
                new RecoveryScope
                {
                    Id = "game-recording", Description = "按原件备份恢复游戏录制组件（仅恢复本工具确认归属的文件）",
                    Available = appliedGameRecordingCount > 0, AffectedCount = appliedGameRecordingCount,
                    Reason = appliedGameRecordingCount > 0 ? "" : "没有游戏录制组件恢复记录。",
                },
                new RecoveryScope
                {
                    Id = "intel-pcore", Description = "按备份还原 P 核优先前的三项策略（保留交流/电池差异）",
                    Available = intelItems.Count > 0, AffectedCount = intelItems.Count,
                },
                new RecoveryScope
                {
                    Id = "defender", Description = "清理本程序的 Defender 临时排除项并恢复会话防护",
                    Available = DefenderGuard.HasPendingSession, AffectedCount = DefenderGuard.HasPendingSession ? 1 : 0,
                },
                new RecoveryScope
                {
                    Id = "tweaks", Description = "按备份还原系统深度优化",
                    Available = backedUp.Count > 0,
                    Reason = backedUp.Count > 0 ? "" : "没有可恢复的深度优化备份。",
                    AffectedCount = backedUp.Count,
                },
                new RecoveryScope
                {
                    Id = "advanced", Description = "按备份还原高级（高危）优化",
                    Available = appliedAdvancedCount > 0,
                    Reason = appliedAdvancedCount > 0 ? "" : "没有已应用的高级优化。",
                    AffectedCount = appliedAdvancedCount,
                },
                new RecoveryScope
                {
                    Id = "pagefile", Description = "按备份还原虚拟内存原配置",
                    Available = pagefileRecorded,
                    Reason = pagefileRecorded ? "" : "没有虚拟内存原配置备份。",
                    AffectedCount = pagefileRecorded ? 1 : 0,
                },
            ],
        };
    }

    // ---- 电脑清理 ----

    private static async Task<BackendResult> CleanupScanAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在扫描可清理项…", stage: "cleanup-scan");
        var targets = await new CleanupService().ScanAsync();
        return BackendResult.Ok("system.cleanup.scan", $"发现 {targets.Count} 个清理目标。", targets);
    }

    private static async Task<BackendResult> CleanupRunAsync(BackendCommandContext context)
    {
        var progress = new RelayProgress(context, "cleanup");
        // Progress lines from the service are forwarded under the "cleanup" stage.
        var (freedMb, skipped) = await new CleanupService().CleanAsync(progress);
        string message = $"清理完成：释放 {freedMb:0.0} MB" + (skipped.Count > 0 ? $"，跳过 {skipped.Count} 项" : "") + "。";
        return BackendResult.Ok("system.cleanup.run", message,
            new CleanupResultDto { FreedMb = freedMb, Skipped = skipped });
    }

    private static async Task<BackendResult> CleanupShaderCacheAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<GameInstallationArgs>();
        using var scope = GameInstallationScope.Enter(
            args.Selection, writable: true);
        // Shader cache cleanup is refused unless the selected scope allows shared cleanup, because
        // these caches are not tied to one installation.
        if (!GameInstallationScope.AllowsSharedCleanup)
            return BackendResult.Failed(context.Command,
                "系统缓存无法按单个游戏安装隔离，请选择全部目录并确认共享清理。");
        var progress = new RelayProgress(context, "shader-cache");
        var result = await new CleanupService().CleanShaderCachesAsync(
            progress, context.CancellationToken);
        // A skipped detail containing "链接" is reported as skipped. Any other detail is reported as
        // failed. Ids are positional, for example skip-0 and skip-1.
        var items = result.Skipped.Select((detail, index) => new BackendResultItem(
            "skip-" + index,
            detail.Contains("链接", StringComparison.Ordinal) ? "skipped" : "failed",
            detail)).ToList();
        // The order matters. Cancellation wins, then the game-started check, then the case of
        // everything failing, then partial.
        if (result.Cancelled)
            return BackendResult.Cancelled(context.Command, result.Message);
        // If a game started mid-run, the result is partial when some files were already deleted
        // and failed when none were.
        if (result.GameStarted)
            return result.DeletedFiles > 0
                ? BackendResult.PartialResult(
                    context.Command, result.Message, items, result)
                : BackendResult.Failed(context.Command, result.Message);
        // Failures with zero deletions count as a failure. Failures with some deletions fall
        // through to the Partial check.
        if (result.FailedItems > 0 && result.DeletedFiles == 0)
            return BackendResult.Failed(context.Command, result.Message);
        if (result.Partial)
            return BackendResult.PartialResult(
                context.Command, result.Message, items, result);
        return BackendResult.Ok(context.Command, result.Message, result);
    }

    // ---- 电源计划 ----

    private static async Task<BackendResult> PowerSchemesAsync(BackendCommandContext context)
    {
        var schemes = await new PowerService().GetSchemesAsync();
        return BackendResult.Ok("system.power.schemes", $"读取到 {schemes.Count} 个电源计划。", schemes);
    }

    private static async Task<BackendResult> PowerSetSchemeAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<PowerSetSchemeArgs>();
        if (string.IsNullOrWhiteSpace(args.SchemeGuid))
            return BackendResult.Failed("system.power.set-scheme", "缺少 schemeGuid。");
        return Wrap("system.power.set-scheme", await new PowerService().SetSchemeAsync(args.SchemeGuid));
    }

    private static async Task<BackendResult> PowerImportNoPowerSaveAsync(BackendCommandContext context)
    {
        var power = new PowerService();
        var import = await power.ImportNoPowerSaveSchemeAsync();
        // The rename runs only after a successful import. Its message is appended, but its outcome
        // does not affect the status.
        var rename = import.Success ? await power.EnsureNoPowerSaveSchemeNameAsync() : null;
        // Without a rename, the message is the import message alone.
        string message = import.Message + (rename == null ? "" : " " + rename.Message);
        return import.Success
            ? BackendResult.Ok("system.power.import-nopowersave", message, import)
            : BackendResult.Failed("system.power.import-nopowersave", message);
    }

    private static async Task<BackendResult> PowerEnsureNameAsync(BackendCommandContext context)
        => Wrap("system.power.ensure-name", await new PowerService().EnsureNoPowerSaveSchemeNameAsync());

    private static async Task<BackendResult> PowerHibernateGetAsync(BackendCommandContext context)
    {
        bool enabled = await new PowerService().IsHibernateEnabledAsync();
        return BackendResult.Ok("system.power.hibernate.get",
            enabled ? "休眠已启用。" : "休眠已关闭。", new { enabled });
    }

    private static async Task<BackendResult> PowerHibernateSetAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<PowerHibernateSetArgs>();
        // Enable is passed as-is. Missing args are not rejected here.
        return Wrap("system.power.hibernate.set", await new PowerService().SetHibernateAsync(args.Enable));
    }

    private static async Task<BackendResult> PowerHeteroListAsync(BackendCommandContext context)
    {
        var policies = await new PowerService().GetHeteroPoliciesReadOnlyAsync();
        return BackendResult.Ok("system.power.hetero.list", $"读取到 {policies.Count} 项异构策略。", policies);
    }

    private static async Task<BackendResult> PowerHeteroSetAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<PowerHeteroSetArgs>();
        // Only the setting GUID is required here. The AC and DC values are forwarded unchecked.
        if (string.IsNullOrWhiteSpace(args.SettingGuid))
            return BackendResult.Failed("system.power.hetero.set", "缺少 settingGuid。");
        return Wrap("system.power.hetero.set",
            await new PowerService().SetHeteroPolicyValuesAsync(args.SettingGuid, args.AcValue, args.DcValue));
    }

    // ---- 着色器 ----

    private static async Task<BackendResult> ShaderStatusAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<GameInstallationArgs>();
        using var scope = GameInstallationScope.Enter(
            args.Selection, writable: false);
        var status = await new ShaderService().GetStatusAsync();
        return BackendResult.Ok("system.shader.status", status.DriverAdvice, status);
    }

    private static async Task<BackendResult> ShaderDiagnoseAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<GameInstallationArgs>();
        using var scope = GameInstallationScope.Enter(
            args.Selection, writable: false);
        var diagnosis = await new ShaderService().DiagnoseAsync();
        return BackendResult.Ok("system.shader.diagnose", diagnosis.Summary, diagnosis);
    }

    private static async Task<BackendResult> ShaderClearAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<GameInstallationArgs>();
        using var scope = GameInstallationScope.Enter(
            args.Selection, writable: true);
        return Wrap("system.shader.clear-cache", await new ShaderService().ClearPsoCacheAsync(context.CancellationToken));
    }

    // ---- 虚拟内存 ----

    private static async Task<BackendResult> PagefileStatusAsync(BackendCommandContext context)
    {
        var service = new PagefileService();
        var info = await service.GetInfoAsync();
        return BackendResult.Ok("system.pagefile.status", info.Summary,
            new PagefileStatusDto { Info = info, HasOriginalBackup = service.HasOriginalBackup });
    }

    private static async Task<BackendResult> PagefileSetAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<PagefileSetArgs>();
        // Exactly one character is required. It is upper-cased before the call, so "c" and "C" are
        // the same. The sizes are not checked here.
        if (string.IsNullOrWhiteSpace(args.DriveLetter) || args.DriveLetter.Length != 1)
            return BackendResult.Failed("system.pagefile.set", "driveLetter 必须是单个盘符。");
        return Wrap("system.pagefile.set",
            await new PagefileService().SetCustomAsync(args.MinMb, args.MaxMb, char.ToUpperInvariant(args.DriveLetter[0])));
    }

    private static async Task<BackendResult> PagefileRestoreAutoAsync(BackendCommandContext context)
        => Wrap("system.pagefile.restore-auto", await new PagefileService().RestoreAutomaticAsync());

    private static async Task<BackendResult> PagefileRestoreOriginalAsync(BackendCommandContext context)
        => Wrap("system.pagefile.restore-original", await new PagefileService().RestoreOriginalAsync());

    // ---- 深度优化 ----

    private sealed record TweakArgs(SystemTweak? Tweak);

    /// <summary>
    /// Maps an OperationResult to a backend result. OutcomeUnknown is checked before Success, so an
    /// unknown outcome is always partial with cleanup required, whatever Success says.
    /// </summary>
    private static BackendResult Wrap(string code, OperationResult result)
    {
        if (result.OutcomeUnknown) return BackendResult.PartialResult(code, result.Message, [], result, requiresReview: true, pendingRestore: true);
        return result.Success ? BackendResult.Ok(code, result.Message, result) : BackendResult.Failed(code, result.Message);
    }

    private static async Task<BackendResult> TweakAsync(BackendCommandContext context, bool restore)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var args = context.ArgsAs<TweakArgs>();
        // Enum.IsDefined also rejects numeric values that fit the enum type but name no member.
        if (args.Tweak is null || !Enum.IsDefined(args.Tweak.Value))
            return BackendResult.Failed(context.Command, "优化项缺失或无效，未执行。");
        // A write is about to happen, so the Defender batch is no longer treated as not yet
        // started.
        _awaitingFirstBatchWrite = false;
        var service = new SystemTweakService();
        var result = restore ? await service.RestoreAsync(args.Tweak.Value) : await service.DisableAsync(args.Tweak.Value);
        return Wrap(context.Command, result);
    }

    // ---- 高级优化 ----

    private static async Task<BackendResult> AdvancedAsync(BackendCommandContext context, bool restore)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Only a blank id is rejected here. Whether the id is known is left to the service.
        string groupId = context.ArgString("groupId");
        if (string.IsNullOrWhiteSpace(groupId))
            return BackendResult.Failed(context.Command, "分组 ID 缺失，未执行。");
        var service = new AdvancedTweakService();
        var result = restore ? await service.RevertAsync(groupId) : await service.ApplyAsync(groupId);
        return Wrap(context.Command, result);
    }

    // ---- 扩展库（TweakDB 条目）----

    private static async Task<BackendResult> BxStatusAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<BxStatusArgs>();
        // An empty list, a null list, or one over the limit is rejected before any catalog lookup.
        if (args.Items is null || args.Items.Count == 0)
            return BackendResult.Failed(context.Command, "缺少条目列表，已拒绝。");
        if (args.Items.Count > MaxBxBatch)
            return BackendResult.Failed(context.Command, $"一次最多读取 {MaxBxBatch} 个条目。");

        var resolved = new List<BxItem>(args.Items.Count);
        var unknown = new List<string>();
        foreach (var reference in args.Items)
        {
            // Null or blank references are collected as unknown rather than skipped, so they also
            // cause the whole batch to be rejected.
            if (reference is null || string.IsNullOrWhiteSpace(reference.SectionId) || string.IsNullOrWhiteSpace(reference.Name)) { unknown.Add("(空引用)"); continue; }
            var item = BxCatalog.FindItem(reference.SectionId, reference.Name);
            if (item is null) unknown.Add(reference.SectionId + "/" + reference.Name);
            else resolved.Add(item);
        }
        // A single unresolved reference rejects the whole batch, and no states are read. Only the
        // first five are named in the message.
        if (unknown.Count > 0)
            return BackendResult.Failed(context.Command, "包含未知或伪造条目（" + string.Join("、", unknown.Take(5)) + "），已拒绝执行。");

        var states = await new BxService().GetItemStatesAsync(resolved);
        // The order follows the request. The lookup by item expects GetItemStatesAsync to return
        // an entry for every resolved item.
        var dtos = resolved.Select(i => new BxItemStateDto { SectionId = i.SectionId, Name = i.Name, State = states[i] }).ToList();
        return BackendResult.Ok(context.Command, $"读取 {dtos.Count} 个条目状态。", dtos);
    }

    private static async Task<BackendResult> BxGearInfoAsync(BackendCommandContext context)
    {
        var item = ResolveBxItem(context, out var error);
        // ResolveBxItem always sets error when it returns null.
        if (item is null) return error!;
        var info = await new BxService().GetGearInfoAsync(item);
        return BackendResult.Ok(context.Command, info is null ? "非多档位条目。" : "已读取档位信息。", info);
    }

    private static async Task<BackendResult> BxApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<BxApplyArgs>();
        var item = BxCatalog.FindItem(args.SectionId, args.Name);
        // Only items found through the catalog are applied. Raw section and name values are never
        // passed to the service.
        if (item is null) return BackendResult.Failed(context.Command, $"未知或伪造条目「{args.SectionId}/{args.Name}」，已拒绝执行。");
        context.ReportProgress("正在应用：" + item.Name + "…", stage: "bx.apply");
        // The same rule as in TweakAsync: a write is about to happen, so the batch has started.
        _awaitingFirstBatchWrite = false;
        var result = await new BxService().ApplyItemAsync(item, args.TurnOn);
        return MapBxResult(context.Command, result);
    }

    private static async Task<BackendResult> BxGearApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<BxGearApplyArgs>();
        var item = BxCatalog.FindItem(args.SectionId, args.Name);
        if (item is null) return BackendResult.Failed(context.Command, $"未知或伪造条目「{args.SectionId}/{args.Name}」，已拒绝执行。");
        // Only negative indexes are rejected here. The upper bound is left to ApplyGearAsync.
        if (args.GearIndex < 0) return BackendResult.Failed(context.Command, "档位下标无效，已拒绝执行。");
        _awaitingFirstBatchWrite = false;
        var result = await new BxService().ApplyGearAsync(item, args.GearIndex);
        return MapBxResult(context.Command, result);
    }

    private static async Task<BackendResult> BxServiceGroupResolveAsync(BackendCommandContext context)
    {
        var group = ResolveBxGroup(context, out var error);
        if (group is null) return error!;
        var present = await new BxService().ResolveServiceGroupAsync(group);
        return BackendResult.Ok(context.Command, $"服务组 {group.Id} 含 {present.Count} 个本机存在的服务。", present);
    }

    private static async Task<BackendResult> BxServiceGroupStatusAsync(BackendCommandContext context)
    {
        var group = ResolveBxGroup(context, out var error);
        if (group is null) return error!;
        var state = await new BxService().GetServiceGroupStateAsync(group);
        return BackendResult.Ok(context.Command, $"服务组 {group.Id} 状态：{state}。", state);
    }

    private static async Task<BackendResult> BxServiceGroupApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<BxServiceGroupApplyArgs>();
        var group = BxCatalog.FindServiceGroup(args.GroupId);
        if (group is null) return BackendResult.Failed(context.Command, $"未知或伪造服务组「{args.GroupId}」，已拒绝执行。");
        context.ReportProgress("正在应用服务组：" + group.Id + "…", stage: "bx.service-group");
        _awaitingFirstBatchWrite = false;
        var detailed = await new BxService().ApplyServiceGroupDetailedAsync(group, args.TurnOn);
        // When the detailed run carries no OperationResult, one is built from its Success and
        // Message.
        var final = detailed.Result ?? (detailed.Success ? OperationResult.Ok(detailed.Message) : OperationResult.Fail(detailed.Message));
        var items = detailed.Items.Select(i => new BackendResultItem(i.Id, i.Status, i.Message)).ToList();
        // A run with no successes and no partial progress fails outright. Any partial progress is
        // reported as partial, with both cleanup and unknown-outcome flags set.
        if (!detailed.Success && !detailed.HasPartial)
            return BackendResult.Failed(context.Command, detailed.Message);
        return detailed.HasPartial
            ? BackendResult.PartialResult(context.Command, detailed.Message, items, final, true, true)
            : BackendResult.Ok(context.Command, detailed.Message, final);
    }

    private static async Task<BackendResult> BxBackupsAsync(BackendCommandContext context)
    {
        var status = await new BxService().GetBackupStatusAsync();
        return BackendResult.Ok(context.Command,
            status.Readable ? $"已读取 {status.Count} 条扩展库备份。" : "扩展库备份读取失败：" + status.Error, status);
    }

    private static async Task<BackendResult> BxRestoreAllAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在一键恢复扩展库备份…", stage: "bx.restore-all");
        var summary = await new BxService().RestoreAllAsync();
        // No failures means ok, even when nothing was restored. Failures with some restores mean
        // partial. Failures with no restores mean failed, and only the first three errors appear
        // in the message.
        if (summary.Failed == 0)
            return BackendResult.Ok(context.Command, $"已恢复 {summary.Restored} 项。", summary);
        var items = summary.Errors.Select((e, index) => new BackendResultItem("error-" + index, "failed", e)).ToList();
        if (summary.Restored > 0)
            return BackendResult.PartialResult(context.Command,
                $"已恢复 {summary.Restored} 项，失败 {summary.Failed} 项。", items, summary, false, true);
        return BackendResult.Failed(context.Command, "一键恢复失败：" + string.Join("；", summary.Errors.Take(3)));
    }

    private static async Task<BackendResult> BxCacheInvalidateAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<BxCacheInvalidateArgs>();
        // Matching is case-insensitive and ignores surrounding whitespace. "all" runs both
        // invalidations, appx first.
        string what = (args.What ?? "").Trim().ToLowerInvariant();
        if (what is not ("appx" or "task" or "all"))
            return BackendResult.Failed(context.Command, "未知缓存类型「" + args.What + "」，已拒绝。");
        var service = new BxService();
        if (what is "appx" or "all") await service.InvalidateAppxCacheAsync();
        if (what is "task" or "all") await service.InvalidateTaskCacheAsync();
        return BackendResult.Ok(context.Command, "扩展库缓存已作废。", new { invalidated = what });
    }

    private static BxItem? ResolveBxItem(BackendCommandContext context, out BackendResult? error)
    {
        var args = context.ArgsAs<BxItemArgs>();
        var item = BxCatalog.FindItem(args.SectionId, args.Name);
        if (item is null)
        {
            error = BackendResult.Failed(context.Command, $"未知或伪造条目「{args.SectionId}/{args.Name}」，已拒绝执行。");
            return null;
        }
        error = null;
        return item;
    }

    private static BxServiceGroup? ResolveBxGroup(BackendCommandContext context, out BackendResult? error)
    {
        var args = context.ArgsAs<BxServiceGroupArgs>();
        var group = BxCatalog.FindServiceGroup(args.GroupId);
        if (group is null)
        {
            error = BackendResult.Failed(context.Command, "未知或伪造服务组「" + args.GroupId + "」，已拒绝执行。");
            return null;
        }
        error = null;
        return group;
    }

    /// <summary>
    /// BX results use exactly the same mapping as Wrap.
    /// </summary>
    private static BackendResult MapBxResult(string code, OperationResult result) => Wrap(code, result);

    // ---- 安全设置 ----

    private static async Task<BackendResult> DefenderPreflightAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<DefenderPreflightArgs>();
        if (args.Items is null || args.Items.Count == 0)
            return BackendResult.Failed(context.Command, "缺少批次条目，已拒绝。");
        if (args.Items.Count > MaxBxBatch)
            return BackendResult.Failed(context.Command, $"批次条目过多（>{MaxBxBatch}）。");
        // A null report means the batch has no security items. Ownership of cleanup is then left
        // as it was.
        var report = await DefenderGuard.PreflightAsync(args.Items);
        // |= keeps ownership once it has been taken. A later batch without security items cannot
        // clear it.
        _ownsDefenderCleanup |= report is not null;
        // A fresh preflight resets the flag: true only when a report exists, so the batch's first
        // write is still pending.
        _awaitingFirstBatchWrite = report is not null;
        return BackendResult.Ok(context.Command,
            report is null ? "批次不含安全类条目，无需引导。" : "已生成 Defender 预检报告。", report);
    }

    private static async Task<BackendResult> DefenderProtectionStateAsync(BackendCommandContext context)
    {
        var (rt, tamper) = await DefenderGuard.RefreshProtectionStateAsync();
        return BackendResult.Ok(context.Command, "已查询防护状态。",
            new DefenderProtectionState { RealTimeOn = rt, TamperOn = tamper });
    }

    private static async Task<BackendResult> DefenderExclusionsAddAsync(BackendCommandContext context)
    {
        // Ownership is taken before the attempt, so a partial failure still gets cleaned up on
        // stop.
        _ownsDefenderCleanup = true;
        try
        {
            await DefenderGuard.AddSessionExclusionsAsync();
            return BackendResult.Ok(context.Command, "Defender 会话排除项已复核，恢复记录已持久化。", new { ok = true });
        }
        catch (Exception ex)
        {
            // Failure is reported as partial with both the unknown-outcome and cleanup flags set,
            // not as failed, because exclusions may already be in place.
            return BackendResult.PartialResult(context.Command, ex.Message, Array.Empty<BackendResultItem>(), new { ok = false }, true, true);
        }
    }

    private static async Task<BackendResult> DefenderPostApplyAsync(BackendCommandContext context)
    {
        _ownsDefenderCleanup = true;
        // The batch counts as not started when either the flag says so or the front end passes
        // batchNotStarted.
        var post = await DefenderGuard.PostApplyAsync(_awaitingFirstBatchWrite || context.ArgBool("batchNotStarted"));
        // Both flags are cleared only after cleanup succeeds. Otherwise OnStopping will still
        // attempt the restore.
        if (post.CleanupSucceeded) { _ownsDefenderCleanup = false; _awaitingFirstBatchWrite = false; }
        return post.CleanupSucceeded
            ? BackendResult.Ok(context.Command, post.Remind ? "请重新开启安全防护。" : "安全防护无需恢复提醒。", post)
            : BackendResult.PartialResult(context.Command, post.Message, Array.Empty<BackendResultItem>(), post, pendingRestore: true, requiresReview: true);
    }

    private static async Task<BackendResult> ProcessesAsync(BackendCommandContext context, bool trim)
    {
        var args = context.ArgsAs<ProcessMaintenanceArgs>();
        var report = await new ProcessMaintenanceService().ApplyAsync(args, trim, context.CancellationToken,
            message => context.ReportProgress(message, stage: "processes"));
        // The completed count is out of all listed items. For example, 3 of 5 completed and then
        // cancelled gives "完成 3/5 项，后续已取消。".
        string message = $"完成 {report.Completed}/{report.Items.Count} 项" + (report.Cancelled ? "，后续已取消。" : "。");
        if (!trim) message += "结束进程的内存量为原工作集估算。";
        var items = report.Items.Select(p => new BackendResultItem(p.Pid.ToString(), p.Status, p.Message)).ToArray();
        bool unknown = report.Items.Any(p => p.Status == "unknown");
        // Nothing completed and no item with an unknown status means cancelled or failed, not
        // partial. An unknown status always leads to a partial result with cleanup required.
        if (report.Completed == 0 && !unknown)
            return new BackendResult(report.Cancelled ? "cancelled" : "failed", context.Command, message, items, false, JsonSerializer.SerializeToElement(report, BackendJson.SerializerOptions));
        // The result is ok only when not cancelled and every item's status is "ok".
        var result = report.Cancelled || !report.Items.All(p => p.Status == "ok")
            ? BackendResult.PartialResult(context.Command, message, items, report, pendingRestore: unknown)
            : BackendResult.Ok(context.Command, message, report);
        return result;
    }

    // ---- 一键优化 ----

    private static Task<BackendResult> MemoryStatusAsync(BackendCommandContext context)
    {
        var snapshot = Native.MemoryPurge.QueryMemory();
        // A total of zero is treated as a failed query.
        if (snapshot.TotalPhys == 0ul)
            return Task.FromResult(BackendResult.Failed(context.Command, "无法读取物理内存状态（GlobalMemoryStatusEx 失败）。"));
        return Task.FromResult(BackendResult.Ok(context.Command,
            $"物理内存 {Native.MemoryPurge.FormatBytes(snapshot.TotalPhys)}，可用 {Native.MemoryPurge.FormatBytes(snapshot.AvailPhys)}。",
            new MemoryStatusDto
            {
                TotalPhys = snapshot.TotalPhys,
                AvailPhys = snapshot.AvailPhys,
                LoadPercent = snapshot.LoadPercent,
                AvailRatio = snapshot.AvailRatio,
            }));
    }

    private static Task<BackendResult> MemoryPurgeAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在清空待备内存列表…", stage: "memory.purge");
        var result = Native.MemoryPurge.PurgeStandbyList();
        var dto = new MemoryPurgeResultDto
        {
            Success = result.Success, Message = result.Message, FreedBytes = result.FreedBytes,
        };
        // A failed purge returns only the message. The DTO is dropped.
        return Task.FromResult(result.Success
            ? BackendResult.Ok(context.Command, result.Message, dto)
            : BackendResult.Failed(context.Command, result.Message));
    }

    private static async Task<BackendResult> OptimizeRunAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<OptimizeRunArgs>();
        // At least one step must be selected. Steps run in a fixed order: power, mouse, memory.
        if (!args.UltimatePower && !args.DisableMouseAcceleration && !args.PurgeStandbyList)
            return BackendResult.Failed(context.Command, "未选择任何优化步骤，已拒绝。");

        var report = new OptimizeRunReport();
        var failures = new List<string>();

        if (args.UltimatePower)
        {
            context.ReportProgress("正在切换卓越性能电源计划…", stage: "optimize");
            var result = await new PowerService().SetSchemeAsync("e9a42b02-d5df-448d-aa00-03f14749eb61");
            if (result.Success) report.AppliedSteps.Add("电源计划 → 卓越性能");
            else failures.Add("电源计划：" + result.Message);
        }

        if (args.DisableMouseAcceleration)
        {
            context.ReportProgress("正在检查鼠标加速…", stage: "optimize");
            var tweaks = new SystemTweakService();
            // The tweak is applied only when its status is found and not yet optimized. Otherwise
            // this step adds neither an applied entry nor a failure.
            var status = (await tweaks.GetStatusesAsync()).FirstOrDefault(s => s.Tweak == SystemTweak.MouseAccelerationOff);
            if (status is not null && !status.IsOptimized)
            {
                var r = await tweaks.DisableAsync(SystemTweak.MouseAccelerationOff);
                if (r.Success) report.AppliedSteps.Add("鼠标加速已关闭");
                else failures.Add("鼠标加速：" + r.Message);
            }
        }

        if (args.PurgeStandbyList)
        {
            context.ReportProgress("正在整理待备内存…", stage: "optimize");
            var r = Native.MemoryPurge.PurgeStandbyList();
            if (r.Success)
            {
                // Negative freed bytes count as zero. For example, 1,048,576 bytes adds 1.0 MB.
                report.ReclaimedMemoryMb += Math.Max(0L, r.FreedBytes) / 1024d / 1024d;
                report.AppliedSteps.Add("清空待备内存列表");
            }
            else failures.Add("内存整理：" + r.Message);
        }

        // With no failures the result is ok, even if the mouse check applied nothing.
        if (failures.Count == 0)
            return BackendResult.Ok(context.Command, $"优化完成，执行 {report.AppliedSteps.Count} 步。", report);

        var items = failures.Select((f, index) => new BackendResultItem("step-" + index, "failed", f)).ToList();
        // Some applied steps with failures give a partial result. Only failures give a failed
        // result listing all of them.
        return report.AppliedSteps.Count > 0
            ? BackendResult.PartialResult(context.Command,
                $"部分完成 {report.AppliedSteps.Count} 步，失败 {failures.Count} 步。", items, report)
            : BackendResult.Failed(context.Command, "优化未完成：" + string.Join("；", failures));
    }

    /// <summary>
    /// Adapts the IProgress&lt;string&gt; interface used by services to context progress reports
    /// under a fixed stage name.
    /// </summary>
    private sealed class RelayProgress : IProgress<string>
    {
        private readonly BackendCommandContext context;
        private readonly string stage;
        public RelayProgress(BackendCommandContext context, string stage)
        {
            this.context = context;
            this.stage = stage;
        }
        public void Report(string value) => context.ReportProgress(value, stage: stage);
    }
}
