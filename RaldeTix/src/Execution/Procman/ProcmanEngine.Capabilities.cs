/*
 * Applies and undoes per-process tuning settings: I/O, memory and GPU scheduling priority,
 * affinity, CPU sets, EcoQoS and priority boost. It also handles the GPU preference, which is
 * stored per executable path. Each setter reads the live value first, then passes WriteCore a
 * description of the new value, the original value and two delegates, one to apply the change and
 * one to undo it. Undoing goes through RestoreRecord. It pins the process, takes a property lease
 * and rereads the live value, and it writes the original back only when the live value still
 * equals the original or the recorded applied value. Reset, Release and RestoreAllAsync all drive
 * RestoreRecord.
 */
using RaldeTix.Services;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine : IDisposable
{
    // ---------- 完整单项能力 ----------
    private ProcmanCapabilityOutcome SetIoPriorityCore(ProcmanProcessIdentity identity, string name, bool takeover = false)
    {
        // IoPriorityFromName returns a negative number for an unknown name, so a bad level is
        // rejected before anything is read or written.
        var value = ProcmanCapabilities.IoPriorityFromName(name);
        if (value < 0) return Outcome(CapabilityIoPriority, "rejected", $"I/O 优先级档位不合法（支持 VeryLow/Low/Normal/High）：{name}", "", false);
        // The original level is stored as a name; the undo delegate turns it back into a number
        // through IoPriorityFromName.
        var original = ProcmanCapabilities.ReadIoPriority(identity.Pid);
        if (!original.Ok) return Outcome(CapabilityIoPriority, "failed", $"读取原 I/O 优先级失败：{original.Error}", "", false);
        return WriteCore(identity, CapabilityIoPriority, name, original.Value, takeover,
            () => ProcmanCapabilities.SetIoPriority(identity.Pid, value),
            () => ProcmanCapabilities.SetIoPriority(identity.Pid, ProcmanCapabilities.IoPriorityFromName(original.Value)));
    }

    private ProcmanCapabilityOutcome SetGpuPreferenceCore(ProcmanProcessIdentity identity, string name)
    {
        // Only levels 0 to 2 from GpuPreferenceFromName are accepted; any other name maps outside
        // that range and is rejected.
        if (ProcmanCapabilities.GpuPreferenceFromName(name) is < 0 or > 2) return Outcome(CapabilityGpuPreference, "rejected", "GPU 首选项不合法。", "", false);
        using var pin = ProcmanCapabilities.Pin(identity, takeover: false);
        using var propertyLease = _properties.Enter(identity, CapabilityGpuPreference);
        var path = identity.ExecutablePath;
        // The record is matched by executable path, ignoring case and PID, because the preference
        // belongs to the program and not to one process instance.
        var existing = _changeLog.Records.FirstOrDefault(r => r.Capability == CapabilityGpuPreference && r.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        var current = ProcmanGpuPreference.Read(path);
        // If a record exists and the live value no longer equals what was last applied, something
        // outside this engine changed it, so nothing is written.
        if (existing != null && current != ProcmanGpuPreference.Decode(existing.AppliedValue)) return Outcome(CapabilityGpuPreference, "conflict", "GPU 首选项已被外部修改，请先核对原记录。", "", false);
        // The new raw string is built from the current raw value with only the level replaced,
        // rather than from an empty value.
        var desired = new ProcmanGpuPreference(true, "String", ProcmanGpuPreference.Replace(current.Raw, ProcmanCapabilities.GpuPreferenceFromName(name)));
        // A first change stores the current value as the original. A repeat change keeps the first
        // original and updates only AppliedValue, so a restore returns to the state before any
        // change.
        var record = existing is null ? new ProcmanChangeLog.ChangeRecord(identity.Pid, identity.StartTimeUtcTicks, path, CapabilityGpuPreference, current.Encode(), desired.Encode(), "manual", DateTimeOffset.UtcNow) : existing with { AppliedValue = desired.Encode() };
        try
        {
            // The change log is written before the setting. If Write throws, the record is still
            // there for a later restore, which is what the failure message means by keeping the
            // evidence.
            _changeLog.Replace(record);
            desired.Write(path);
            return Outcome(CapabilityGpuPreference, "applied", "按应用保存，重启目标程序生效。", name, false);
        }
        catch (Exception ex) { return Outcome(CapabilityGpuPreference, "failed", $"GPU 首选项未完成，证据保留：{ex.Message}", "", false); }
    }

    /// <summary>
    /// Restores by executable path only. The identity built from the record serves just to take the
    /// property lease, so the original process does not have to be alive.
    /// </summary>
    private ProcmanCapabilityOutcome RestorePersistentGpu(ProcmanChangeLog.ChangeRecord record)
    {
        try
        {
            var identity = new ProcmanProcessIdentity(record.Pid, new DateTime(record.StartTimeUtcTicks, DateTimeKind.Utc), record.ExecutablePath);
            using var lease = _properties.Enter(identity, CapabilityGpuPreference);
            var original = ProcmanGpuPreference.Decode(record.OriginalValue);
            var applied = ProcmanGpuPreference.Decode(record.AppliedValue);
            var actual = ProcmanGpuPreference.Read(record.ExecutablePath);
            // A live value that equals neither the original nor the applied value is reported as a
            // conflict, and the record stays in the log.
            if (actual != original && actual != applied) return Outcome(CapabilityGpuPreference, "conflict", "图形设置已被外部修改，未覆盖，恢复记录保留。", "", false);
            // Writes only when the live value is still the applied one. If the setting is already
            // back at the original, the record is simply dropped.
            if (actual != original) original.Write(record.ExecutablePath);
            _changeLog.Remove(record);
            lease.SetOwner(null);
            return Outcome(CapabilityGpuPreference, "restored", "应用 GPU 首选项已恢复（不依赖原进程存活）。", "", false);
        }
        catch (Exception ex) { return Outcome(CapabilityGpuPreference, "failed", ex.Message, "", false); }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "7". The IsDefined check rejects that kind
    /// of value, and the method throws rather than falling back to a default priority.
    /// </summary>
    private static ProcessPriorityClass ParsePriority(string text)
    {
        if (!Enum.TryParse<ProcessPriorityClass>(text, true, out var parsed) || !Enum.IsDefined(parsed)) throw new InvalidDataException("原优先级无法确认，未猜默认值。");
        return parsed;
    }

    private ProcmanCapabilityOutcome SetNumericCore(ProcmanProcessIdentity identity, string capability, int value, bool takeover)
    {
        // Memory priority is valid from 1 to 5 and GPU priority from 0 to 4. For example, 0 is
        // rejected for memory priority but accepted for GPU priority.
        var validLow = capability == CapabilityMemoryPriority ? 1 : 0;
        var validHigh = capability == CapabilityMemoryPriority ? 5 : 4;
        if (value < validLow || value > validHigh) return Outcome(capability, "rejected", "档位超出允许范围。", "", false);
        var original = capability == CapabilityMemoryPriority
            ? ProcmanCapabilities.ReadMemoryPriority(identity.Pid)
            : ProcmanCapabilities.ReadGpuPriority(identity.Pid);
        // The original must parse as an integer, because that number (old) is what the undo
        // delegate writes back.
        if (!original.Ok || !int.TryParse(original.Value, out var old)) return Outcome(capability, "failed", original.Error, "", false);
        // GPU 分级仅接受 0..4；原档位超界则拒绝写入，
        // 避免写入后无法可靠恢复到原 0..4 语义。
        if (capability == CapabilityGpuPriority && (old < 0 || old > 4))
            return Outcome(capability, "rejected", "原 GPU 档位不在可可靠恢复范围，未修改。", "", false);
        // Both delegates choose between memory and GPU priority again when they are called, using
        // the same capability string.
        return WriteCore(identity, capability, value.ToString(), original.Value, takeover,
            () => capability == CapabilityMemoryPriority ? ProcmanCapabilities.SetMemoryPriority(identity.Pid, value) : ProcmanCapabilities.SetGpuPriority(identity.Pid, value),
            () => capability == CapabilityMemoryPriority ? ProcmanCapabilities.SetMemoryPriority(identity.Pid, old) : ProcmanCapabilities.SetGpuPriority(identity.Pid, old));
    }

    private ProcmanCapabilityOutcome SetAffinityCore(ProcmanProcessIdentity identity, List<ProcmanGroupMask> masks, bool confirmedTakeover)
    {
        // The original affinity text is kept as it was read. Undo later parses it with
        // ParseGroupMasks.
        var original = ProcmanCapabilities.ReadAffinity(identity.Pid);
        if (!original.Ok) return Outcome(CapabilityAffinity, "failed", $"读取原亲和性失败：{original.Error}", "", false);
        var values = masks.Select(m => new ProcmanGroupMaskValue(m.Group, m.Mask)).ToList();
        // An empty mask list clears the affinity instead of setting an empty mask.
        return WriteCore(identity, CapabilityAffinity, ProcmanTopology.Describe(values), original.Value, confirmedTakeover,
            () => values.Count == 0 ? ProcmanCapabilities.ClearAffinity(identity.Pid) : ProcmanCapabilities.SetAffinity(identity.Pid, values),
            () => RestoreByOriginalAffinity(identity.Pid, original.Value));
    }

    private ProcmanCapabilityOutcome SetCpuSetCore(ProcmanProcessIdentity identity, List<ProcmanGroupMask> masks, bool confirmedTakeover)
    {
        var original = ProcmanCapabilities.ReadCpuSet(identity.Pid);
        if (!original.Ok) return Outcome(CapabilityCpuSet, "failed", $"读取原 CPU 集合失败：{original.Error}", "", false);
        var values = masks.Select(m => new ProcmanGroupMaskValue(m.Group, m.Mask)).ToList();
        // An empty mask list is recorded as the system-default marker string.
        // RestoreByOriginalCpuSet checks for that same literal, so the two must stay identical.
        return WriteCore(identity, CapabilityCpuSet, masks.Count == 0 ? "(系统默认)" : ProcmanTopology.Describe(values), original.Value, confirmedTakeover,
            () => ProcmanCapabilities.SetCpuSet(identity.Pid, values),
            () => RestoreByOriginalCpuSet(identity.Pid, original.Value));
    }

    private ProcmanCapabilityOutcome SetEcoQosCore(
        ProcmanProcessIdentity identity,
        bool enabled,
        bool takeover = false)
    {
        var originalResult = ProcmanCapabilities.ReadEcoQos(identity.Pid);
        if (!originalResult.Ok)
            return Outcome(CapabilityEcoQos, "failed", originalResult.Error, "", false);

        var original = originalResult.Value;
        // EcoQoS is described as "eco:1:1" or "eco:1:0". The original value is an opaque string
        // that is passed unchanged to RestoreEcoQos.
        return WriteCore(
            identity,
            CapabilityEcoQos,
            enabled ? "eco:1:1" : "eco:1:0",
            original,
            takeover,
            () => ProcmanCapabilities.SetEcoQos(identity.Pid, enabled),
            () => ProcmanCapabilities.RestoreEcoQos(identity.Pid, original));
    }

    private ProcmanCapabilityOutcome SetPriorityBoostCore(
        ProcmanProcessIdentity identity,
        bool enableBoost,
        bool takeover = false)
    {
        var original = ProcmanCapabilities.ReadPriorityBoost(identity.Pid);
        if (!original.Ok)
            return Outcome(
                CapabilityPriorityBoost,
                "failed",
                $"读取原动态提升状态失败：{original.Error}",
                "",
                false);

        // Boost state is recorded as "True" or "False". Undo compares the original with "True"
        // exactly, so any other stored text restores boost as disabled.
        return WriteCore(
            identity,
            CapabilityPriorityBoost,
            enableBoost ? "True" : "False",
            original.Value,
            takeover,
            () => ProcmanCapabilities.SetPriorityBoost(identity.Pid, enableBoost),
            () => ProcmanCapabilities.SetPriorityBoost(
                identity.Pid,
                original.Value == "True"));
    }

    private static ProcmanCapabilityResult RestoreByOriginalAffinity(int pid, string originalValue)
    {
        var masks = ParseGroupMasks(originalValue);
        // If the original text yields no masks, the result is a failure instead of a guessed mask,
        // and the caller keeps the record.
        return masks.Count > 0 ? ProcmanCapabilities.SetAffinity(pid, masks) : ProcmanCapabilityResult.Failure("原亲和性掩码无法确认，未猜默认值。");
    }
    private static ProcmanCapabilityResult RestoreByOriginalCpuSet(int pid, string originalValue)
    {
        // The system-default marker restores an empty CPU set, which mirrors how SetCpuSetCore
        // applied an empty list.
        if (originalValue == "(系统默认)") return ProcmanCapabilities.SetCpuSet(pid, Array.Empty<ProcmanGroupMaskValue>());
        var masks = ParseGroupMasks(originalValue);
        return masks.Count > 0 ? ProcmanCapabilities.SetCpuSet(pid, masks) : ProcmanCapabilityResult.Failure("原 CPU 集合无法确认，记录保留。");
    }
    /// <summary>
    /// Parses group masks written as "gN:hex" or "groupN:hex" and separated by ';'. For example,
    /// "g0:0xF; group1:3" gives group 0 with mask 0xF and group 1 with mask 0x3. Any malformed
    /// entry, zero mask or repeated group makes the whole result empty.
    /// </summary>
    private static List<ProcmanGroupMaskValue> ParseGroupMasks(string text)
    {
        var output = new List<ProcmanGroupMaskValue>();
        // Only the text before the first full-width opening parenthesis is parsed, which drops any
        // trailing annotation.
        var body = text.Split('（')[0];
        foreach (var raw in body.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var piece = raw.Trim();
            // "group1:3" becomes "g1:3", so both spellings go through the same parsing below.
            if (piece.StartsWith("group", StringComparison.OrdinalIgnoreCase)) piece = "g" + piece[5..];
            if (!piece.StartsWith("g", StringComparison.OrdinalIgnoreCase) || !piece.Contains(':')) return [];
            var parts = piece.Split(':', 2);
            // The mask is read as hex after every "0x" is removed. For example, "g2:10" gives mask
            // 16, and "g0:0" fails because the mask is zero.
            if (!ushort.TryParse(parts[0][1..], out var group) || !ulong.TryParse(parts[1].Replace("0x", "", StringComparison.OrdinalIgnoreCase), System.Globalization.NumberStyles.HexNumber, null, out var mask) || mask == 0 || output.Any(r => r.Group == group)) return [];
            output.Add(new(group, mask));
        }
        return output;
    }
    public ProcmanSetResult Reset(ProcmanResetArgs args)
    {
        var identityArgs = args.Identity;
        // The check compares PID, start time and path. A process that has exited, or a new process
        // that reused the PID, is never touched.
        if (!ProcmanIdentity.Verify(identityArgs.Pid, identityArgs.StartTimeUtcTicks, identityArgs.ExecutablePath)) return new() { IdentityOk = false, IdentityError = "进程身份复核失败（已退出/PID 复用），不修改新进程。" };
        var identity = new ProcmanProcessIdentity(identityArgs.Pid, new DateTime(identityArgs.StartTimeUtcTicks, DateTimeKind.Utc), identityArgs.ExecutablePath);
        var records = _changeLog.ForProcess(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath);
        // A null or empty capability list restores every record for the process; otherwise names
        // are matched ordinally.
        if (args.Capabilities is { Count: > 0 }) records = records.Where(r => args.Capabilities.Contains(r.Capability, StringComparer.Ordinal)).ToList();
        var outcomes = new List<ProcmanCapabilityOutcome>();
        // All restores run under _gate, so they are serialized with any other code that takes that
        // lock.
        lock (_gate)
        {
            foreach (var record in records)
            {
                outcomes.Add(RestoreRecord(record, identity));
            }
        }
        return new() { IdentityOk = true, Outcomes = outcomes, RequiresReview = outcomes.Any(o => o.RequiresReview) };
    }

    private static ProcmanCapabilityResult RestoreGpuPreference(ProcmanChangeLog.ChangeRecord record)
    {
        try
        {
            // Writes the registry directly under the current user's DirectX user GPU preferences
            // key. The value name is the executable path.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\DirectX\\UserGpuPreferences", true);
            if (key is null) return ProcmanCapabilityResult.Failure("打开注册表项失败。");
            // The not-set marker means no value existed before, so the value is deleted instead of
            // being written as text.
            if (record.OriginalValue == "(未设置)") key.DeleteValue(record.ExecutablePath, false);
            else key.SetValue(record.ExecutablePath, record.OriginalValue, Microsoft.Win32.RegistryValueKind.String);
            // A missing value reads as an empty string, which is exactly what is expected after a
            // deletion, so the read-back check also confirms the delete.
            var actual = (key.GetValue(record.ExecutablePath, "") as string) ?? "";
            var expect = record.OriginalValue == "(未设置)" ? "" : record.OriginalValue;
            return string.Equals(actual, expect, StringComparison.Ordinal) ? ProcmanCapabilityResult.Success($"已恢复：{(expect.Length == 0 ? "(未设置)" : expect)}") : ProcmanCapabilityResult.Failure($"回读不一致（期望 {expect}，实际 {actual}）。");
        }
        catch (Exception ex)
        {
            return ProcmanCapabilityResult.Failure($"恢复 GPU 首选项失败：{ex.Message}");
        }
    }

    private ProcmanCapabilityOutcome RestoreRecord(ProcmanChangeLog.ChangeRecord record, ProcmanProcessIdentity identity)
    {
        // GPU preference records are handled by path before any process pin is taken.
        if (record.Capability == CapabilityGpuPreference) return RestorePersistentGpu(record);
        // The pin and the lease are held for the whole read, compare and write sequence.
        using var pin=ProcmanCapabilities.Pin(identity,false);
        using var lease=_properties.Enter(identity,record.Capability);
        // An unknown capability gives null, which the next check treats like a read failure.
        var current = record.Capability switch
        {
            CapabilityPriority => ProcmanCapabilities.ReadPriority(identity.Pid),
            CapabilityAffinity => ProcmanCapabilities.ReadAffinity(identity.Pid),
            CapabilityCpuSet => ProcmanCapabilities.ReadCpuSet(identity.Pid),
            CapabilityPriorityBoost => ProcmanCapabilities.ReadPriorityBoost(identity.Pid),
            CapabilityIoPriority => ProcmanCapabilities.ReadIoPriority(identity.Pid),
            CapabilityMemoryPriority => ProcmanCapabilities.ReadMemoryPriority(identity.Pid),
            CapabilityGpuPriority => ProcmanCapabilities.ReadGpuPriority(identity.Pid),
            CapabilityGpuPreference => ProcmanCapabilities.ReadGpuPreference(identity.ExecutablePath),
            CapabilityEcoQos => ProcmanCapabilities.ReadEcoQos(identity.Pid),
            _ => null
        };
        // The GPU preference branch is never reached here, because the check above sends that capability
        // to RestorePersistentGpu first.
        var recordedCurrent = record.Capability == CapabilityGpuPreference ? ProcmanCapabilities.GpuPreferenceName(ProcmanCapabilities.GpuPreferenceFromName(record.AppliedValue.Contains("=2") ? "高性能" : record.AppliedValue.Contains("=1") ? "省电" : "默认")) : record.AppliedValue;
        // A failed read keeps the record and marks the outcome as needing review.
        if (current is null || !current.Ok) return Outcome(record.Capability, "failed", "无法读取当前值，未恢复且记录保留。", "", true);
        // The live value is accepted if it matches the original or the last applied value;
        // anything else is treated as an outside change.
        if (!MatchesRecordedValue(record.Capability, current.Value, record.OriginalValue) && !MatchesRecordedValue(record.Capability, current.Value, recordedCurrent))
        {
            SetError($"PID {record.Pid} {record.Capability} 当前值（{current.Value}）与记录（{recordedCurrent}）不一致，疑似外部修改，保留冲突记录。");
            return Outcome(record.Capability, "conflict", $"当前值已被外部修改为 {current.Value}（记录为 {recordedCurrent}），未覆盖，请人工核对。", "", false);
        }
        // If the live value already equals the original, nothing is written and the read result
        // counts as success.
        var result = MatchesRecordedValue(record.Capability, current.Value, record.OriginalValue) ? current : record.Capability switch
        {
            CapabilityPriority => ProcmanCapabilities.SetPriority(identity.Pid, ParsePriority(record.OriginalValue)),
            CapabilityAffinity => RestoreByOriginalAffinity(identity.Pid, record.OriginalValue),
            CapabilityCpuSet => RestoreByOriginalCpuSet(identity.Pid, record.OriginalValue),
            CapabilityPriorityBoost => ProcmanCapabilities.SetPriorityBoost(
                identity.Pid,
                record.OriginalValue == "True"),
            CapabilityEcoQos => ProcmanCapabilities.RestoreEcoQos(
                identity.Pid,
                record.OriginalValue),
            CapabilityIoPriority => ProcmanCapabilities.SetIoPriority(identity.Pid, ProcmanCapabilities.IoPriorityFromName(record.OriginalValue)),
            CapabilityMemoryPriority => ProcmanCapabilities.SetMemoryPriority(identity.Pid, int.Parse(record.OriginalValue)),
            CapabilityGpuPriority => ProcmanCapabilities.SetGpuPriority(identity.Pid, int.Parse(record.OriginalValue)),
            CapabilityGpuPreference => RestoreGpuPreference(record),
            _ => ProcmanCapabilityResult.Failure($"未知能力：{record.Capability}")
        };
        if (!result.Ok)
        {
            SetError($"PID {record.Pid} {record.Capability} 还原失败：{result.Error}");
            return Outcome(record.Capability, "failed", $"还原失败：{result.Error}，记录已保留。", "", true);
        }
        // A record with a Parent is replaced by that parent, so an earlier stacked change becomes
        // the active record again and its owner takes over the lease. Otherwise the record is
        // removed and the owner is cleared.
        if (record.Parent != null) _changeLog.Replace(record.Parent); else _changeLog.Remove(record);
        lease.SetOwner(record.Parent?.Owner);
        _coordinator.Release(record.Pid, record.StartTimeUtcTicks, record.ExecutablePath, record.Capability);
        return Outcome(record.Capability, "restored", $"已还原为 {record.OriginalValue}", "", false);
    }

    /// <summary>
    /// Release is the same operation as Reset with the same identity and capability filter.
    /// </summary>
    public ProcmanSetResult Release(ProcmanReleaseArgs args) => Reset(new ProcmanResetArgs { Identity = args.Identity, Capabilities = args.Capabilities });

    public async Task<OperationResult> RestoreAllAsync()
    {
        // The rules engine is stopped first, so no new changes are recorded while records are
        // being undone.
        await StopRulesEngineAsync();
        _automaticMemoryActive = false;
        // The log is copied first because the loop removes and replaces records as it goes.
        var records = _changeLog.Records.ToArray();
        var restored = 0;
        var missing = 0;
        var failed = 0;
        var conflict = 0;
        foreach (var record in records)
        {
            var identity = new ProcmanProcessIdentity(record.Pid, new DateTime(record.StartTimeUtcTicks, DateTimeKind.Utc), record.ExecutablePath);
            // GPU preference records skip the process check, since they are tied to the executable
            // path.
            var state = record.Capability == CapabilityGpuPreference ? "same" : ProcmanIdentity.State(identity);
            // If the process state cannot be determined, the record is kept and counted as a
            // failure.
            if (state == "unknown")
            {
                failed++;
                continue;
            }
            // For an exited process, the record is dropped without writing anything and the lease
            // owner is cleared.
            if (state == "missing")
            {
                _changeLog.Remove(record);
                using var propertyLease = _properties.Enter(identity, record.Capability);
                propertyLease.SetOwner(null);
                missing++;
                continue;
            }
            var outcome = RestoreRecord(record, identity);
            // After each successful restore, the loop restores any further record for the same
            // process and capability, such as a parent put back by Replace. This unwinds stacked
            // changes down to the first original. The last outcome decides how the record is
            // counted.
            while (outcome.Status == "restored")
            {
                var next = _changeLog.Find(record.Pid, record.StartTimeUtcTicks, record.ExecutablePath, record.Capability);
                if (next is null) break;
                outcome = RestoreRecord(next, identity);
            }
            if (outcome.Status == "restored") restored++;
            else if (outcome.Status == "conflict") conflict++;
            else failed++;
        }
        await Task.CompletedTask;
        var message = $"通用进程控制还原完成：成功 {restored}，进程已退出 {missing}，冲突 {conflict}，失败 {failed}。";
        // Frame priority, timer and clock state are restored after the per-process records. The &=
        // makes the timer result true only if both timer restores succeed.
        var framePriorityReset = RestoreFramePriorities("游戏进程优先级原值已恢复");
        var frameTimerReset = RestoreFrameTimerIgnore("游戏定时器请求忽略状态已恢复");
        frameTimerReset &= RestoreTimerIgnoreList("全部还原：忽略列表的定时器请求已恢复");
        var optimalClockReset = StopOptimalClock("全部还原：钟摆计划已释放");
        message += $" {FramePriorityState.Message} {_frameNvidiaGpuShare.Snapshot.Message} {FrameTimerIgnoreState.Message} {OptimalClockState.Message}";
        // Processes that had exited do not count as failures. Any failure, conflict or
        // unsuccessful frame reset makes the whole operation fail with the same message.
        if (failed > 0 || conflict > 0 || !framePriorityReset || !frameTimerReset || !optimalClockReset)
        {
            SetError(message);
            return OperationResult.Fail(message);
        }
        SetAction(message);
        return OperationResult.Ok(message);
    }
}
