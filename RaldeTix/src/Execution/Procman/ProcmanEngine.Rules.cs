/*
 * Applies saved per-executable rules to running processes, and checks and restores the changes
 * those rules made. Each apply reads the current value, writes a change record holding that
 * original before touching the process, then stores the applied value; Reconcile compares live
 * values against those records. StartRulesEngine runs a background loop that ticks the rules and
 * several frame, timer and memory tasks. StopRulesEngineAsync freezes ticks, cancels that work and
 * restores frame, timer and clock state. SaveRule validates a rule, stops the engine, restores old
 * records for the same executable and capability, saves, then resumes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 进程管理执行层：按用户已保存的规则调整目标进程的调度属性，修改前先记原值，支持核对与恢复。
/// </summary>
public sealed partial class ProcmanEngine : IDisposable
{
    // ── reconcile：以恢复记录为基准核对当前值 ──────────────────────────────

    public ProcmanReconcileResult Reconcile()
    {
        // One entry is produced per change record, so the summary count always equals the number
        // of records.
        var entries = new List<ProcmanReconcileEntry>();
        foreach (var record in _changeLog.Records)
        {
            // GPU preference is keyed by executable path rather than a live process, so it skips
            // the identity check and can report a third status.
            if (record.Capability == CapabilityGpuPreference)
            {
                try
                {
                    var currentPreference = ProcmanGpuPreference.Read(record.ExecutablePath);
                    // An entry is "applied" if the current value equals the decoded applied value,
                    // "restored" if it equals the decoded original, and "conflict" otherwise.
                    var status = currentPreference == ProcmanGpuPreference.Decode(record.AppliedValue) ? "applied"
                        : currentPreference == ProcmanGpuPreference.Decode(record.OriginalValue) ? "restored"
                        : "conflict";
                    entries.Add(new ProcmanReconcileEntry { Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability, Status = status });
                }
                catch (Exception exception) { entries.Add(new() { Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability, Status = "conflict", Message = exception.Message }); }
                continue;
            }
            // The recorded start ticks are rebuilt as a UTC time, so a process that reuses the PID
            // but started at another time does not count as the same process.
            var state = ProcmanIdentity.State(new ProcmanProcessIdentity(record.Pid, new DateTime(record.StartTimeUtcTicks, DateTimeKind.Utc), record.ExecutablePath));
            // Only "missing" maps to missing; any other non-"same" state is reported as a conflict
            // and the record is kept.
            if (state != "same")
            {
                entries.Add(new ProcmanReconcileEntry
                {
                    Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability,
                    Status = state == "missing" ? "missing" : "conflict",
                    Message = state == "missing" ? "进程已退出或 PID 已复用。" : "身份未知，无法读取，恢复记录保留。",
                });
                continue;
            }
            // Capabilities with no case here yield null, which the next check reports as having no
            // read-back interface.
            ProcmanCapabilityResult? current = record.Capability switch
            {
                CapabilityPriority => ProcmanCapabilities.ReadPriority(record.Pid),
                CapabilityAffinity => ProcmanCapabilities.ReadAffinity(record.Pid),
                CapabilityCpuSet => ProcmanCapabilities.ReadCpuSet(record.Pid),
                CapabilityPriorityBoost => ProcmanCapabilities.ReadPriorityBoost(record.Pid),
                CapabilityEcoQos => ProcmanCapabilities.ReadEcoQos(record.Pid),
                CapabilityIoPriority => ProcmanCapabilities.ReadIoPriority(record.Pid),
                CapabilityMemoryPriority => ProcmanCapabilities.ReadMemoryPriority(record.Pid),
                CapabilityGpuPriority => ProcmanCapabilities.ReadGpuPriority(record.Pid),
                CapabilityGpuPreference => ProcmanCapabilities.ReadGpuPreference(record.ExecutablePath),
                _ => null,
            };
            // A null result or a failed read both become conflicts; the message uses the read
            // error when there is one.
            if (current is null || !current.Ok)
            {
                entries.Add(new ProcmanReconcileEntry
                {
                    Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability,
                    Status = "conflict",
                    Message = "当前值无法读取：" + (current?.Error ?? "该能力无公开回读接口，需人工核对。"),
                });
                continue;
            }
            // Only the applied value is compared here, so a process whose value went back to the
            // original is still reported as a conflict.
            entries.Add(MatchesRecordedValue(record.Capability, current.Value, record.AppliedValue)
                ? new ProcmanReconcileEntry { Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability, Status = "applied", Message = "当前值与记录一致。" }
                : new ProcmanReconcileEntry { Pid = record.Pid, ExecutablePath = record.ExecutablePath, Capability = record.Capability, Status = "conflict", Message = $"当前值 {current.Value} 与记录 {record.AppliedValue} 不一致。" });
        }
        var result = new ProcmanReconcileResult { Entries = entries };
        // The summary counts only the "applied", "conflict" and "missing" statuses, so a GPU
        // preference entry marked "restored" appears in none of the three counts.
        result.Summary = $"核对 {entries.Count} 条记录：一致 {entries.Count(e => e.Status == "applied")}，" +
                         $"冲突 {entries.Count(e => e.Status == "conflict")}，进程消失 {entries.Count(e => e.Status == "missing")}。";
        return result;
    }

    // ── recover：完整按序恢复 ──────────────────────────────────────────────

    public async Task<OperationResult> RecoverAsync(string scope) =>
        scope switch
        {
            "" or "all" => await RestoreAllAsync(),
            _ => OperationResult.Fail("仅允许按完整日志恢复 all，不接收未知恢复范围。"),
        };

    // ── 规则引擎（规则保存后接管） ─────────────────────────────────

    public OperationResult StartRulesEngine()
    {
        CancellationTokenSource ownedCts;
        // Every check and field change happens under _gate so a concurrent StopRulesEngineAsync
        // cannot interleave with a half-started engine.
        lock (_gate)
        {
            // While a stop is in progress (_memoryStopping above zero) or after disposal, the
            // engine refuses to start so the stop's restore steps are not undone.
            if (_memoryStopping > 0 || _memoryDisposed)
            {
                return OperationResult.Fail("规则引擎正在停止或已关闭，未重新启动。");
            }
            // In test mode ticks are only unfrozen; no loop is started and ApplyRulesOnceAsync
            // drives them instead.
            if (BackgroundLoopDisabledForTests)
            {
                _frozen = false;
                return OperationResult.Ok("隔离测试手动驱动循环。");
            }
            if (_rulesEngineRunning)
            {
                return OperationResult.Ok("规则引擎已在运行。");
            }
            _frozen = false;
            _rulesCts = new CancellationTokenSource();
            // The loop captures this local CTS, so it keeps the token it was started with even
            // after a stop clears _rulesCts.
            ownedCts = _rulesCts;
            _rulesEngineRunning = true;
            _rulesLoop = Task.Run(() => RunRulesLoopAsync(ownedCts.Token));
        }
        SetAction("规则引擎已启动。");
        return OperationResult.Ok("规则引擎已启动。");
    }

    /// <summary>
    /// Everything it will wait on is snapshotted and cleared under the lock, and the waits happen
    /// outside it so the loop and background tasks can still take _gate while finishing.
    /// </summary>
    public async Task<OperationResult> StopRulesEngineAsync()
    {
        CancellationTokenSource? pendingClock;
        Task pendingClockTask;
        CancellationTokenSource? cts;
        Task? loop;
        Task? memory;
        lock (_gate)
        {
            pendingClock = _clockValueCancellation;
            pendingClockTask = _clockValueFinished?.Task ?? Task.CompletedTask;
            cts = _rulesCts;
            loop = _rulesLoop;
            _rulesCts = null;
            _rulesLoop = null;
            _rulesEngineRunning = false;
            // Setting _frozen makes RulesTickAsync return a completed task, so any tick already
            // queued does no more work.
            _frozen = true;
            Interlocked.Increment(ref _memoryRevision);
            // Paired with the decrement in the finally block; while above zero StartRulesEngine
            // refuses to restart mid-stop.
            _memoryStopping++;
            _memoryWork?.Cancel.Cancel();
            memory = _memoryWork?.Finished.Task ?? Task.CompletedTask;
        }
        try
        {
            // The pending clock CTS may already be disposed by its owner, so
            // ObjectDisposedException is ignored.
            try { pendingClock?.Cancel(); } catch (ObjectDisposedException) { }
            await pendingClockTask.ConfigureAwait(false);
            if (cts is not null)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                // Cancellation of the loop is expected and swallowed; the CTS is disposed only
                // after the loop has finished with its token.
                if (loop is not null) { try { await loop; } catch (OperationCanceledException) { } }
                cts.Dispose();
            }
            await memory.ConfigureAwait(false);
            SetAction("规则引擎已停止。");

            // All four restores always run: each result is stored first, and the &= on bools does
            // not short-circuit.
            var frameRestored = RestoreFramePriorities("进程管理监控已停止，三角洲优先级原值已恢复");
            var timerRestored = RestoreFrameTimerIgnore("进程管理监控已停止，三角洲定时器请求忽略状态已恢复");
            timerRestored &= RestoreTimerIgnoreList("进程管理监控已停止，忽略列表的定时器请求已恢复");
            var clockRestored = StopOptimalClock("进程管理监控已停止，钟摆计划已释放");
            // On any failure the message joins the current state messages of the frame, GPU share,
            // timer and clock parts.
            return frameRestored && timerRestored && clockRestored
                ? OperationResult.Ok("规则引擎已停止，帧格进程优先级、定时器忽略状态与钟摆计划均已恢复。")
                : OperationResult.Fail(FramePriorityState.Message + " " + _frameNvidiaGpuShare.Snapshot.Message + " " + FrameTimerIgnoreState.Message + " " + OptimalClockState.Message);
        }
        finally { lock (_gate) { _memoryStopping--; } }
    }

    private async Task RunRulesLoopAsync(CancellationToken token)
    {
        // Cancellation exits the loop from either the tick or the delay; any other exception
        // triggers the restores, is logged, and the loop continues after the next delay.
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Rule application runs first, then the frame priority, pendulum and timer ignore
                // ticks, then automatic memory scheduling is queued with the same token.
                await RulesTickAsync(token).ConfigureAwait(false);
                FramePriorityTick(false);
                FramePendulumTick(false);
                TimerIgnoreListTick(false);
                ScheduleAutomaticMemory(token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // After a failed tick the frame priorities, timer ignore states and clock plan are
                // put back so no partial state is left held.
                RestoreFramePriorities("规则循环异常，三角洲优先级已恢复并暂停");
                RestoreFrameTimerIgnore("规则循环异常，三角洲定时器请求忽略状态已恢复并暂停");
                RestoreTimerIgnoreList("规则循环异常，忽略列表的定时器请求已恢复并暂停");
                StopOptimalClock("规则循环异常，钟摆计划已释放");
                SetError("规则引擎 tick 异常：" + ex.Message);
            }
            try { await Task.Delay(RulesTickInterval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>测试与直接驱动使用：执行一次规则应用。</summary>
    public Task ApplyRulesOnceAsync() => RulesTickAsync(CancellationToken.None);

    /// <summary>
    /// RulesTickCoreAsync is called while _gate is held, so its synchronous part up to its first
    /// incomplete await also runs under the lock.
    /// </summary>
    private Task RulesTickAsync(CancellationToken token)
    {
        lock (_gate)
        {
            return _frozen ? Task.CompletedTask : RulesTickCoreAsync(token);
        }
    }

    private void WarnUnsupportedRule(ProcmanRuleEntry rule)
    {
        // The key combines path and capability, so each such rule is warned about once while its
        // key stays in the set.
        var key = $"{rule.ExecutablePath}|{rule.Capability}";
        // Add reports false for a key already present, which suppresses repeat warnings on later
        // ticks.
        if (!_unsupportedRuleWarnings.Add(key)) return;
        Log.Warn("进程管理：本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上），已跳过规则：" +
                 rule.ExecutablePath + "；请删除该规则或改用 CPU 亲和性。");
    }

    /// <summary>把一条规则应用到一个匹配进程（逐进程修改前先记原值；同一 PID+能力只保留最早原值）。</summary>
    private void ApplyRuleToProcess(ProcmanProcessIdentity identity, ProcmanRuleEntry rule)
    {
        // The pinned handle is held for the whole switch and released when the method returns.
        using var handle = ProcmanCapabilities.Pin(identity, writable: false);
        // The outcome is discarded; failures are already reported through SetError inside
        // ApplyRuleCommon. EcoQos accepts only lowercase true/false and boost only True/False;
        // other values reach the rejected default.
        _ = rule.Capability switch
        {
            CapabilityPriority => ApplyRulePriority(identity, rule),
            CapabilityEcoQos when rule.Value is "true" or "false" =>
                ApplySimpleRule(identity, rule,
                    ProcmanCapabilities.ReadEcoQos(identity.Pid),
                    () => ProcmanCapabilities.SetEcoQos(identity.Pid, rule.Value == "true"),
                    value => ProcmanCapabilities.RestoreEcoQos(identity.Pid, value)),
            CapabilityPriorityBoost when rule.Value is "True" or "False" =>
                ApplySimpleRule(identity, rule,
                    ProcmanCapabilities.ReadPriorityBoost(identity.Pid),
                    () => ProcmanCapabilities.SetPriorityBoost(identity.Pid, rule.Value == "True"),
                    value => ProcmanCapabilities.SetPriorityBoost(identity.Pid, value == "True")),
            CapabilityIoPriority =>
                ApplySimpleRule(identity, rule,
                    ProcmanCapabilities.ReadIoPriority(identity.Pid),
                    () => ProcmanCapabilities.SetIoPriority(identity.Pid, ProcmanCapabilities.IoPriorityFromName(rule.Value)),
                    value => ProcmanCapabilities.SetIoPriority(identity.Pid, ProcmanCapabilities.IoPriorityFromName(value))),
            CapabilityMemoryPriority =>
                ApplySimpleRule(identity, rule,
                    ProcmanCapabilities.ReadMemoryPriority(identity.Pid),
                    () => ProcmanCapabilities.SetMemoryPriority(identity.Pid, int.Parse(rule.Value)),
                    value => ProcmanCapabilities.SetMemoryPriority(identity.Pid, int.Parse(value))),
            CapabilityGpuPriority =>
                ApplySimpleRule(identity, rule,
                    ProcmanCapabilities.ReadGpuPriority(identity.Pid),
                    () => ProcmanCapabilities.SetGpuPriority(identity.Pid, int.Parse(rule.Value)),
                    value => ProcmanCapabilities.SetGpuPriority(identity.Pid, int.Parse(value))),
            CapabilityAffinity or CapabilityCpuSet => ApplyRuleMasks(identity, rule),
            _ => new ProcmanCapabilityOutcome { Status = "rejected", Message = "规则值不合法或能力未开放：" + rule.Value, Capability = "", ActualValue = "" },
        };
    }

    /// <summary>
    /// Order matters: take the property lease, check ownership, write the change record, and only
    /// then change the process.
    /// </summary>
    private bool ApplyRuleCommon(
        ProcmanProcessIdentity identity,
        ProcmanRuleEntry rule,
        string desired,
        string original,
        Func<ProcmanCapabilityResult> apply,
        Func<ProcmanCapabilityResult> restore)
    {
        // The record holds the original and desired values, with an owner tag of the form "rule:"
        // plus the rule's file name.
        var record = new ProcmanChangeLog.ChangeRecord(
            identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, rule.Capability,
            original, desired, $"rule:{Path.GetFileName(rule.ExecutablePath)}", DateTimeOffset.UtcNow);
        using var lease = _properties.Enter(identity, rule.Capability);
        // A rule may proceed when the property is owned by "system", or owned by "game" or
        // "frame-priority" with AutoTakeover set; otherwise nothing is written.
        if (lease.Owner != "system"
            && !((lease.Owner == "game" || lease.Owner == "frame-priority") && rule.AutoTakeover))
        {
            return false;
        }
        // The lease owner changes only after the record is stored.
        try { _changeLog.Add(record); lease.SetOwner(record.Owner); }
        // 恢复记录未能写入时不改目标：没写记录前不得留下不可恢复的进程变更。
        catch { return false; }
        var result = apply();
        if (result.Ok)
        {
            // The stored applied value prefers what the setter reports, falling back to the
            // desired string when it returns null.
            _changeLog.AddOrPreserveOriginal(record with { AppliedValue = result.Value ?? desired });
            return true;
        }

        if (restore is not null)
        {
            // Any exception from the restore attempt is swallowed so the failure is still reported
            // below.
            try { restore(); } catch { /* 写失败后尽力恢复；日志保留原值供自动恢复 */ }
        }
        SetError($"规则应用失败（{identity.ExecutablePath} {rule.Capability}）：{result.Error}");
        return false;
    }

    private ProcmanCapabilityOutcome ApplySimpleRule(
        ProcmanProcessIdentity identity, ProcmanRuleEntry rule, ProcmanCapabilityResult original,
        Func<ProcmanCapabilityResult> apply, Func<string, ProcmanCapabilityResult> restore)
    {
        // If the original cannot be read nothing is recorded or changed, since there would be no
        // value to restore.
        if (!original.Ok)
        {
            return Outcome(rule.Capability, "failed", original.Error, "", false);
        }

        // EcoQos rules are recorded in the eco:1:1 or eco:1:0 form; all other capabilities record
        // the rule value as given.
        var desired = rule.Capability == CapabilityEcoQos ? (rule.Value == "true" ? "eco:1:1" : "eco:1:0") : rule.Value;
        var ok = ApplyRuleCommon(identity, rule, desired, original.Value, apply,
            () => restore(original.Value));
        return Outcome(rule.Capability, ok ? "applied" : "failed", "", "", false);
    }

    private ProcmanCapabilityOutcome ApplyRulePriority(ProcmanProcessIdentity identity, ProcmanRuleEntry rule)
    {
        // Parsing ignores case and accepts numeric text, so "normal" becomes Normal while an
        // undefined number like "7" fails IsDefined; RealTime is always refused.
        if (!Enum.TryParse<ProcessPriorityClass>(rule.Value, ignoreCase: true, out var priority) ||
            !Enum.IsDefined(priority) || priority == ProcessPriorityClass.RealTime)
        {
            return new ProcmanCapabilityOutcome
            {
                Status = "rejected",
                Message = "规则优先级不合法（实时优先级禁止）：" + rule.Value,
                Capability = CapabilityPriority,
            };
        }

        var original = ProcmanCapabilities.ReadPriority(identity.Pid);
        if (!original.Ok)
            return new ProcmanCapabilityOutcome { Status = "failed", Message = original.Error, Capability = CapabilityPriority };
        // The desired value is the enum name, matching the normalised value SaveRule stores; the
        // restore parses the original text back through ParsePriority.
        var ok = ApplyRuleCommon(identity, rule, priority.ToString(), original.Value,
            () => ProcmanCapabilities.SetPriority(identity.Pid, priority),
            () => ProcmanCapabilities.SetPriority(identity.Pid, ParsePriority(original.Value)));
        return new ProcmanCapabilityOutcome
        {
            Status = ok ? "applied" : "failed",
            Capability = CapabilityPriority, ActualValue = priority.ToString(),
        };
    }

    private ProcmanCapabilityOutcome ApplyRuleMasks(ProcmanProcessIdentity identity, ProcmanRuleEntry rule)
    {
        // CPU-set rules are refused outright on systems without group mask support, before any
        // read.
        if (rule.Capability == CapabilityCpuSet && !ProcmanCapabilities.CpuSetMasksSupported)
        {
            return new ProcmanCapabilityOutcome
            {
                Status = "rejected",
                Message = "本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）。",
                Capability = rule.Capability,
            };
        }

        // An empty rule value passes this check; only a non-empty value that parses to no masks is
        // rejected.
        var masks = ParseGroupMasks(rule.Value);
        if (rule.Value.Length > 0 && masks.Count == 0)
        {
            return new ProcmanCapabilityOutcome
            {
                Status = "rejected", Message = "规则掩码格式不合法：" + rule.Value, Capability = rule.Capability,
            };
        }

        // The current affinity or CPU set is read first and becomes the original kept in the
        // change record.
        var read = rule.Capability == CapabilityAffinity
            ? ProcmanCapabilities.ReadAffinity(identity.Pid)
            : ProcmanCapabilities.ReadCpuSet(identity.Pid);
        if (!read.Ok) return new ProcmanCapabilityOutcome { Status = "failed", Message = read.Error, Capability = rule.Capability };
        // For CPU sets an empty mask list is recorded as the system default; each branch restores
        // through its own original-value helper.
        var ok = rule.Capability == CapabilityAffinity
            ? ApplyRuleCommon(identity, rule, ProcmanTopology.Describe(masks), read.Value,
                () => ProcmanCapabilities.SetAffinity(identity.Pid, masks),
                () => RestoreByOriginalAffinity(identity.Pid, read.Value))
            : ApplyRuleCommon(identity, rule, masks.Count == 0 ? "(系统默认)" : ProcmanTopology.Describe(masks), read.Value,
                () => ProcmanCapabilities.SetCpuSet(identity.Pid, masks),
                () => RestoreByOriginalCpuSet(identity.Pid, read.Value));
        return new ProcmanCapabilityOutcome { Status = ok ? "applied" : "failed", Capability = rule.Capability };
    }

    /// <summary>
    /// Maps a raw capability result to an outcome, using "applied" or "failed" and turning a null
    /// value into an empty string.
    /// </summary>
    private ProcmanCapabilityOutcome WrapRuleOutcome(ProcmanProcessIdentity identity, ProcmanRuleEntry rule, ProcmanCapabilityResult result)
    {
        return new ProcmanCapabilityOutcome
        {
            Status = result.Ok ? "applied" : "failed",
            Message = result.Error,
            Capability = rule.Capability,
            ActualValue = result.Value ?? string.Empty,
        };
    }

    // ── 规则持久化 ────────────────────────────────────────────────────────

    public ProcmanRulesListResult ListRules() => new() { Rules = _rules.Load(), };

    /// <summary>
    /// Validation runs before anything is stopped, so a rejected rule never interrupts the running
    /// engine.
    /// </summary>
    public OperationResult SaveRule(ProcmanRuleEntry rule)
    {
        // ACE-protected executables are refused before any other check.
        if (ProcmanProcessProtection.IsAceProtected(rule.ExecutablePath))
        {
            return OperationResult.Fail("ACE 反作弊进程已保护：仅支持查看，不允许修改属性、创建规则或普通／稳洲的逐进程回收；激进全局回收不受此保护限制。");
        }
        if (string.IsNullOrWhiteSpace(rule.Capability) || !KnownCapabilities.Contains(rule.Capability))
        {
            return OperationResult.Fail($"未知能力：{rule.Capability}");
        }
        if (rule.Capability == CapabilityCpuSet && !ProcmanCapabilities.CpuSetMasksSupported)
        {
            return OperationResult.Fail("当前系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上），不能保存 CPU 集合规则；请改用 CPU 亲和性。");
        }
        if (rule.Capability == CapabilityGpuPreference)
        {
            return OperationResult.Fail("GPU 首选项是持久应用设置，请使用手动设置入口，不作为运行时规则反复写入。");
        }
        if (rule.Capability == CapabilityIoPriority && ProcmanCapabilities.IoPriorityFromName(rule.Value) < 0)
        {
            return OperationResult.Fail("I/O 规则档位无效。");
        }
        // Memory priority must be 1 to 5 and GPU priority 0 to 4; for example "5" is valid for GPU
        // only as a memory level, and as a GPU level it is refused.
        if ((rule.Capability == CapabilityMemoryPriority || rule.Capability == CapabilityGpuPriority)
            && (!int.TryParse(rule.Value, out var numericLevel)
                || (rule.Capability == CapabilityMemoryPriority ? numericLevel is < 1 or > 5 : numericLevel is < 0 or > 4)))
        {
            return OperationResult.Fail("数值规则档位无效或实时 GPU 档位被禁止。");
        }
        if (rule.Capability == CapabilityPriority)
        {
            if (!Enum.TryParse<ProcessPriorityClass>(rule.Value, ignoreCase: true, out var priority) ||
                !Enum.IsDefined(priority) || priority == ProcessPriorityClass.RealTime)
            {
                return OperationResult.Fail("规则优先级值不合法（实时优先级禁止）：" + rule.Value);
            }
            // 规范化大小写，使规则值与恢复记录一致、可比较。
            rule.Value = priority.ToString();
        }
        else if (rule.Capability == CapabilityEcoQos && rule.Value is not ("true" or "false"))
        {
            return OperationResult.Fail("效率模式规则值必须是 true/false。");
        }
        else if (rule.Capability == CapabilityPriorityBoost && rule.Value is not ("True" or "False"))
        {
            return OperationResult.Fail("动态提升规则值必须是 True/False。");
        }
        else if (rule.Capability is CapabilityAffinity or CapabilityCpuSet && rule.Value.Length > 0 &&
                 ParseGroupMasks(rule.Value).Count == 0)
        {
            return OperationResult.Fail("掩码规则值格式不合法（应为 g{组}:0x{掩码};… 或空）：" + rule.Value);
        }

        // The stop is awaited synchronously; if any frame, timer or clock restore failed, the rule
        // is left unchanged.
        var stopped = StopRulesEngineAsync().GetAwaiter().GetResult();
        if (!stopped.Success)
        {
            return OperationResult.Fail("帧格进程优先级恢复未完成，未修改规则：" + stopped.Message);
        }
        lock (_gate)
        {
            // Earlier changes recorded for this executable and capability are restored under the
            // lock before the new definition replaces them.
            var restoreProblem = RestoreRuleRecords(rule.ExecutablePath, rule.Capability);
            if (restoreProblem.Length > 0)
            {
                return OperationResult.Fail("规则旧值恢复未完成，未覆盖定义：" + restoreProblem);
            }
        }
        // The engine is resumed whether or not the save succeeds.
        try { _rules.Save(rule); }
        catch (Exception ex) { ResumeRulesEngineIfNeeded(); return OperationResult.Fail("规则保存失败：" + ex.Message); }
        ResumeRulesEngineIfNeeded();
        // The action log shows the saved value, which for priority rules is the normalised enum
        // name.
        SetAction($"规则已保存：{rule.ExecutablePath} {rule.Capability}={rule.Value}" + (rule.Enabled ? "（启用）" : "（停用）"));
        return OperationResult.Ok("规则已保存。");
    }
}
