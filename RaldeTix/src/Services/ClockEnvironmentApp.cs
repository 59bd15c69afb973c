/*
 * Applies and undoes two kinds of machine timing changes: removing the two platform-clock
 * overrides from the boot entry, or disabling the listed HPET devices. Change first checks the
 * caller's fingerprint against a fresh status, then saves a backup record holding each step's
 * original and target value before anything is written. It then walks the steps one at a time,
 * saving the record before each write and reading the result back afterwards. RestoreAll runs the
 * HPET restore before the source restore, and each call gets a fresh fingerprint.
 * ClockEnvironmentService builds a new engine with the default store and the Windows environment
 * on every call.
 */
using System.IO;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

internal sealed class ClockEnvironmentEngine(ClockEnvironmentStore store, IClockEnvironment environment)
{
    readonly ClockEnvironmentStore _store = store;
    readonly IClockEnvironment _environment = environment;

    /// <summary>
    /// Status is computed from the live system, the stored backups and the store's Sid, so its
    /// Fingerprint changes whenever any of these change.
    /// </summary>
    public ClockEnvironmentStatus Read() => ClockEnvironmentInspection.Evaluate(
        _environment.Read(), _store.Read(), _store.Sid);

    /// <summary>
    /// Stops at the first problem by throwing, and the catch turns that into a failed result. The
    /// saved record then shows which steps were attempted and which were verified.
    /// </summary>
    public OperationResult Change(ClockEnvironmentArgs args,
        CancellationToken token = default)
    {
        // Set just before the first real write, so a failure before it reports no partial outcome.
        var modifying = false;
        ClockEnvironmentBackup? journal = null;
        try
        {
            // Rejects undefined actions, unconfirmed requests and malformed fingerprints before
            // the store lease is taken.
            if (!Enum.IsDefined(args.Action) || !args.Confirmed || !ClockEnvironmentPolicy.ValidHash(args.Fingerprint))
                return OperationResult.Fail("计时源操作或确认参数无效。");
            using var lease = _store.Lease(true);
            var restoring = ClockEnvironmentPolicy.IsRestore(args.Action);
            var sourceAction = ClockEnvironmentPolicy.IsSource(args.Action);
            var kind = sourceAction ? "source" : "hpet";
            // Runs before every read or write so that cancellation or an environment blocker stops
            // the work between steps.
            void Blockers()
            {
                token.ThrowIfCancellationRequested();
                var blocker = _environment.Blocker(restoring);
                if (blocker != null) throw new IOException(blocker);
            }
            // When restoring an HPET record, a BCD step is refused until every device step is back
            // to its original value.
            void ValidateCurrent(ClockEnvironmentSystem state, bool stepSource)
            {
                if (!ClockEnvironmentInspection.RecordMatches(state, journal, true))
                    throw new IOException("设备、驱动或计时源存在外部变更，未覆盖。");
                if (restoring && stepSource && journal.Kind == "hpet"
                    && journal.Steps.Where(s => !ClockEnvironmentPolicy.IsBcdKey(s.Key))
                        .Any(s => ClockEnvironmentInspection.Current(state, journal, s) != s.Original))
                    throw new IOException("HPET 设备尚未全部恢复，未还原计时源覆盖。");
            }
            Blockers();
            var status = Read();
            // A mismatch means the user confirmed a state that no longer exists.
            if (status.Fingerprint != args.Fingerprint)
                return OperationResult.Fail("计时源、设备或备份已变化，请刷新后重新确认。");
            var allowed = args.Action switch
            {
                ClockEnvironmentAction.DefaultSource => status.CanDefaultSource,
                ClockEnvironmentAction.DisableHpet => status.CanDisableHpet,
                ClockEnvironmentAction.RestoreSource => status.CanRestoreSource,
                ClockEnvironmentAction.RestoreHpet => status.CanRestoreHpet,
                _ => false
            };
            // A BootId is required because each step later compares the live BootId against it.
            if (!allowed || status.System is not { BootId.Length: > 0 } machine)
                return OperationResult.Fail("当前平台、原始备份或设备状态不允许执行此操作。请刷新核对。");
            var reading = _store.Read();
            var priorBackup = reading.SingleOrDefault(r => r.Kind == kind);
            if (restoring)
            {
                journal = priorBackup ?? throw new IOException("没有匹配的原始备份。");
                // Reuses the stored steps and clears Verified on each, so every step is checked
                // again against this boot.
                journal = journal with
                {
                    Phase = "Restoring", BootId = machine.BootId, UpdatedUtc = DateTimeOffset.UtcNow,
                    Steps = [.. journal.Steps.Select(s => s with { Verified = false })]
                };
            }
            else
            {
                // The earlier record of the same kind is kept aside before it is replaced.
                if (priorBackup != null) _store.PreservePrevious(priorBackup);
                var bcd = sourceAction ? machine.Bcd ?? throw new IOException("当前启动项不可读，未修改计时源。") : null;
                List<ClockEnvironmentStep> captured = [];
                // Source steps have an empty Applied value, which removes the override. Device
                // steps target "disabled".
                if (bcd != null)
                    captured.AddRange([
                        new ClockEnvironmentStep("useplatformclock", bcd.EntryId, bcd.Clock, ""),
                        new ClockEnvironmentStep("useplatformtick", bcd.EntryId, bcd.Tick, "")]);
                if (!sourceAction)
                    captured.AddRange(machine.Devices.Select(d => new ClockEnvironmentStep(
                        d.InstanceId, d.Identity, d.Disabled ? "disabled" : "enabled", "disabled")));
                journal = new ClockEnvironmentBackup
                {
                    Schema = sourceAction ? 1 : 4, Kind = kind, Machine = _store.Machine, Sid = _store.Sid,
                    EntryId = bcd?.EntryId ?? "", Inheritance = bcd?.Inheritance ?? "",
                    BootId = machine.BootId, Steps = captured
                };
            }
            // Saved before any write, so the originals survive a crash part-way through.
            _store.Save(journal);
            var order = Enumerable.Range(0, journal.Steps.Count);
            // An HPET record that has source steps is restored last-to-first.
            if (restoring && journal.Kind == "hpet" && journal.HasSource) order = order.Reverse();
            foreach (var i in order)
            {
                Blockers();
                var step = journal.Steps[i];
                var before = _environment.Read();
                if (before.Machine != _store.Machine || before.BootId != machine.BootId)
                    throw new IOException("本机或启动身份发生变化。");
                var source = ClockEnvironmentPolicy.IsBcdKey(step.Key);
                ValidateCurrent(before, source);
                var current = ClockEnvironmentInspection.Current(before, journal, step);
                var target = restoring ? step.Original : step.Applied;
                // The live value must equal either the original or the applied value, which lets a
                // partly finished run resume. For example, a device whose steps are enabled and
                // disabled that already reads disabled during apply skips the write and is only
                // verified. Any third value stops the run.
                if (current == null || (current != step.Original && current != step.Applied))
                    throw new IOException("设备、驱动或计时源存在外部变更，未覆盖。");
                if (current != target)
                {
                    // The step is marked Attempted and saved before the write, so the record shows
                    // a possible change even if the process dies mid-write.
                    var pending = journal.Steps.ToArray();
                    pending[i] = step with { Attempted = true, Verified = false };
                    journal = journal with { Phase = restoring ? "Restoring" : "Writing", UpdatedUtc = DateTimeOffset.UtcNow, Steps = pending };
                    _store.Save(journal);
                    using (_store.Hold(journal))
                    {
                        // Checked again under Hold, because the state may have changed between the
                        // save and the write.
                        Blockers();
                        before = _environment.Read();
                        ValidateCurrent(before, source);
                        if (ClockEnvironmentInspection.Current(before, journal, step) != current)
                            throw new IOException("提交前状态已经变化，未执行。");
                        // Only disabling a device checks CanDisable. Restores and BCD writes skip
                        // this check.
                        if (!restoring && !source
                            && !before.Devices.Single(d => d.InstanceId.Equals(step.Key, StringComparison.OrdinalIgnoreCase)).CanDisable)
                            throw new IOException("设备当前不允许禁用，未强制执行。");
                        // From here on a failure may leave the system partly changed.
                        modifying = true;
                        if (source) _environment.WriteSource(journal.EntryId, step.Key, target);
                        else _environment.SetDevice(step.Key, step.Identity, target == "disabled");
                    }
                }
                Blockers();
                // Every step, written or skipped, must read back as its target before it is marked
                // Verified.
                if (ClockEnvironmentInspection.Current(_environment.Read(), journal, step) != target)
                    throw new IOException("写后回读未确认，原始记录保留。");
                var steps = journal.Steps.ToArray();
                steps[i] = steps[i] with { Verified = true };
                journal = journal with { Steps = steps, UpdatedUtc = DateTimeOffset.UtcNow };
                _store.Save(journal);
            }
            Blockers();
            var final = _environment.Read();
            var result = journal with { Phase = restoring ? "Restored" : "Applied", UpdatedUtc = DateTimeOffset.UtcNow };
            // The whole record is checked once more after all steps, and only then is it saved as
            // Applied or Restored.
            if (!ClockEnvironmentInspection.RecordMatches(final, result, false))
                throw new IOException("完整结果与预期不一致，记录保留。");
            _store.Save(result);
            return OperationResult.Ok((restoring ? "已按原始备份恢复"
                    : sourceAction ? "已移除两项平台计时源覆盖，恢复 Windows 自动选择"
                    : "已确认所列 HPET 设备已禁用，未修改 BCD 启动计时源")
                    + "并完成回读。动态节拍未修改。请手动重启电脑，再重新扫描或验证钟摆精度。",
                false, result.Attempted, false, false);
        }
        catch (Exception e)
        {
            // If a write was started, the result is reported as partial with an unknown outcome. A
            // reboot is also requested when any step was attempted.
            return new OperationResult
            {
                Success = false, IsPartial = modifying, OutcomeUnknown = modifying,
                RequiresReboot = modifying || (journal?.Attempted ?? false),
                Message = "计时源操作未完整完成：" + e.Message + " 原始状态及逐项记录保留，请刷新核对；不会自动重放。"
            };
        }
    }

    /// <summary>
    /// HPET is restored before the source. Each action reads its own status, so the second one uses
    /// a fingerprint taken after the first has run.
    /// </summary>
    public OperationResult RestoreAll(CancellationToken token)
    {
        List<string> messages = [];
        var ok = true;
        var reboot = false;
        var partial = false;
        foreach (var action in new[] { ClockEnvironmentAction.RestoreHpet, ClockEnvironmentAction.RestoreSource })
        {
            try
            {
                var current = Read();
                // Actions without a matching backup are skipped and add no message.
                if (!(ClockEnvironmentPolicy.IsSource(action) ? current.SourceBackup : current.HpetBackup)) continue;
                var result = Change(new(action, current.Fingerprint, true), token);
                messages.Add(result.Message);
                ok &= result.Success;
                reboot |= result.RequiresReboot;
                partial |= result.IsPartial || result.OutcomeUnknown;
            }
            catch (Exception e)
            {
                ok = false;
                messages.Add(e.Message);
            }
        }
        return new()
        {
            Success = ok, RequiresReboot = reboot, IsPartial = partial,
            OutcomeUnknown = !ok && partial,
            Message = messages.Count == 0
                ? "没有待恢复的计时源或 HPET 原始备份。" : string.Join("\n", messages)
        };
    }
}

public static class ClockEnvironmentService
{
    /// <summary>
    /// A new engine is built on every access, so no state is kept between calls.
    /// </summary>
    static ClockEnvironmentEngine Engine => new(ClockEnvironmentStore.Default, new WindowsClockEnvironment());
    public static OperationResult Change(ClockEnvironmentArgs args, CancellationToken token)
        => Engine.Change(args, token);
    public static OperationResult RestoreAll(CancellationToken token)
        => Engine.RestoreAll(token);
}
