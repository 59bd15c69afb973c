using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RaldeTix.Execution.Procman;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

/// <summary>
/// CPU 信息、帧格亲和性规则与 bcdedit removememory 检测/移除。
/// 亲和性规则先持久原值记录再写入；还原只在当前值仍是规则掩码时写回原值，否则只丢弃记录。
/// </summary>
public sealed class CpuTopologyService
{
    /// <summary>
    /// The gate is static because the record file is shared by every instance and by the static
    /// rule methods.
    /// </summary>
    private static readonly object RuleGate = new();
    private readonly TweakBackupStore _backups;

    internal sealed record AffinityRuleRecord(int Pid, long StartTimeUtcTicks, string ExecutablePath, ulong Original, ulong Rule);

    public CpuTopologyService(TweakBackupStore backups, IPowerService power)
    {
        _backups = backups;
    }

    private static string RulePath => Path.Combine(AppDataPaths.Root, "frame-affinity-rule.json");

    // ---------------- CPU 信息 ----------------

    public Task<CpuTopology> GetTopologyAsync() => Task.Run(() =>
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var name = (key?.GetValue("ProcessorNameString") as string ?? "").Trim();
        int cores = 0, logical = 0;
        foreach (var record in ReadProcessorCores())
        {
            cores++;
            // PROCESSOR_RELATIONSHIP: GroupCount at 30, GROUP_AFFINITY array (16 bytes each) from 32.
            int groups = BinaryPrimitives.ReadUInt16LittleEndian(record[30..]);
            // Logical processors are the set bits of each group mask, so a core with mask 0b11
            // adds 2.
            for (int i = 0; i < groups; i++)
                logical += BitOperations.PopCount(BinaryPrimitives.ReadUInt64LittleEndian(record[(32 + 16 * i)..]));
        }
        return new CpuTopology { CpuName = name, PhysicalCores = cores, LogicalProcessors = logical };
    });

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref int length);

    private static List<byte[]> ReadProcessorCores()
    {
        const int RelationProcessorCore = 0;
        int length = 0;
        // The first call passes no buffer and only reports the required length, so its expected
        // failure is ignored.
        GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref length);
        var buffer = new byte[length];
        if (length == 0 || !GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "读取处理器拓扑失败。");
        var records = new List<byte[]>();
        // Each record starts with Relationship and Size; Size is the stride to the next record.
        for (int offset = 0; offset + 8 <= length;)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 4));
            // 48 is the smallest record that holds the fields read later: the header, GroupCount
            // at 30 and one 16-byte GROUP_AFFINITY ending at 48. The length check keeps every
            // slice inside the buffer.
            if (size < 48 || offset + size > length) throw new InvalidDataException("处理器拓扑记录长度无效。");
            records.Add(buffer[offset..(offset + size)]);
            offset += size;
        }
        return records;
    }

    // ---------------- 内存限制（bcdedit removememory） ----------------

    /// <summary>
    /// State is the removed size in MB and Name the bcdedit line that holds it.
    /// </summary>
    public Task<(bool Detected, int State, string Name)> DetectMemoryLimitAsync() => Task.Run(() =>
    {
        var output = ClockEnvironmentInspection.QueryBcd(["/enum", "{current}"]);
        return ParseRemoveMemory(output);
    });

    internal static (bool Detected, int State, string Name) ParseRemoveMemory(string output)
    {
        var match = Regex.Match(output, @"^\s*removememory\s+(0x[0-9a-f]+|\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!match.Success) return (false, 0, "");
        var text = match.Groups[1].Value;
        long mb = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : long.Parse(text, CultureInfo.InvariantCulture);
        // Zero is not a limit. For example, "removememory 0x400" gives 1024 MB, and values above
        // int.MaxValue are capped there.
        return (mb > 0, (int)Math.Min(mb, int.MaxValue), match.Value.Trim());
    }

    public async Task<OperationResult> RemoveMemoryLimitAsync()
    {
        try
        {
            var (detected, mb, line) = await DetectMemoryLimitAsync().ConfigureAwait(false);
            if (!detected) return OperationResult.Ok("未检测到 removememory 限制，无需移除。");
            // The removed size is kept before the delete, so the original setting stays on record.
            _backups.SaveStrict(new RegistryValueBackup
            {
                Hive = "State",
                KeyPath = "BCD{current}",
                ValueName = "removememory",
                ValueKind = RegistryValueKind.String,
                Data = mb.ToString(CultureInfo.InvariantCulture),
                CreatedAt = DateTimeOffset.Now
            });
            ClockEnvironmentInspection.QueryBcd(["/deletevalue", "{current}", "removememory"]);
            // The output of the delete is not inspected, so this second detection is what decides
            // success.
            var (still, _, _) = await DetectMemoryLimitAsync().ConfigureAwait(false);
            if (still) return OperationResult.Fail("已执行移除，但复查仍检测到 removememory：" + line);
            Log.Info($"CPU/帧格：已移除 bcdedit removememory（原值 {mb} MB）。");
            return OperationResult.Ok($"已移除 removememory 限制（原 {mb} MB），重启后生效。");
        }
        catch (Exception ex)
        {
            Log.Error("移除 removememory 限制失败", ex);
            return OperationResult.Fail("移除内存限制失败：" + ex.Message);
        }
    }

    // ---------------- 帧格亲和性规则 ----------------

    public static bool HasAffinityRuleRestorePending
    {
        get
        {
            // An unreadable record counts as pending, so a restore that may still be owed is never
            // reported as done.
            lock (RuleGate) { try { return LoadRules().Count > 0; } catch { return true; } }
        }
    }

    /// <summary>
    /// Applies the rule mask to every current-generation instance of the target. The original
    /// affinity is saved before the first write and kept across later ticks.
    /// </summary>
    public static void ApplyAffinityRuleTick(ulong mask)
    {
        lock (RuleGate)
        {
            List<AffinityRuleRecord> records;
            try { records = LoadRules(); }
            catch (Exception ex) { Log.Warn("亲和性原值记录不可读，未应用规则：" + ex.Message); return; }
            var target = GameTargetService.Default;
            var generation = target.Current.Generation;
            foreach (var process in target.GetProcesses(includeChildren: true))
            {
                using (process)
                {
                    try
                    {
                        var identity = target.Identify(process);
                        if (identity is null || identity.Generation != generation) continue;
                        // A null lease means process management holds the property, so the
                        // instance is skipped this tick and no record is made.
                        using var lease = ProcessPropertyGate.TryEnterGame(identity.Id, "affinity", restoring: false);
                        if (lease is null) continue;
                        var current = (ulong)process.ProcessorAffinity;
                        // Matching on PID and start time means a reused PID gets a new record
                        // rather than another process's original.
                        var index = records.FindIndex(r => r.Pid == identity.Id && r.StartTimeUtcTicks == identity.StartTimeUtc.Ticks);
                        if (index < 0)
                        {
                            // An instance already at the mask with no record is left alone, so a
                            // value this tool did not set is never stored as an original.
                            if (current == mask) continue;
                            records.Add(new AffinityRuleRecord(identity.Id, identity.StartTimeUtc.Ticks, identity.ExecutablePath, current, mask));
                        }
                        else if (records[index].Rule != mask)
                        {
                            // Only Rule changes, so Original keeps the value from before the first
                            // write.
                            records[index] = records[index] with { Rule = mask };
                        }
                        else if (current == mask)
                        {
                            // With a matching record and the mask still in place nothing is saved
                            // or written. If the affinity drifted, control falls through and the
                            // mask is written again under the same record.
                            continue;
                        }
                        // The record is saved before the affinity is written, so a crash or a
                        // failed write still leaves the original on disk. Restore writes it back
                        // only if the process holds the rule mask.
                        SaveRules(records);
                        process.ProcessorAffinity = (nint)mask;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"CPU 亲和性规则应用失败（PID {process.Id}）：{ex.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The value written back for one record: its original while the process still holds the rule
    /// mask, or null when the process is gone or its affinity was changed by someone else.
    /// </summary>
    internal static ulong? RestoreValue(AffinityRuleRecord record, ulong? current)
        => current == record.Rule ? record.Original : null;

    public static void RestoreAffinityRule()
    {
        lock (RuleGate)
        {
            List<AffinityRuleRecord> records;
            try { records = LoadRules(); }
            catch (Exception ex) { Log.Warn("亲和性原值记录不可读，保留待还原：" + ex.Message); return; }
            if (records.Count == 0) return;
            var kept = new List<AffinityRuleRecord>();
            foreach (var record in records)
            {
                try
                {
                    Process process;
                    try { process = Process.GetProcessById(record.Pid); }
                    catch (ArgumentException) { continue; }
                    using (process)
                    {
                        // An exited process or a different start time means the PID now belongs to
                        // another process, so the record is dropped untouched.
                        if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != record.StartTimeUtcTicks) continue;
                        using var lease = ProcessPropertyGate.TryEnterGame(record.Pid, "affinity", restoring: true);
                        // Process management owns the property now; the record stays until it hands back.
                        if (lease is null) { kept.Add(record); continue; }
                        // A process whose affinity was changed by someone else is left as it is,
                        // and its record is still dropped.
                        if (RestoreValue(record, (ulong)process.ProcessorAffinity) is { } original)
                            process.ProcessorAffinity = (nint)original;
                    }
                }
                catch (Exception ex)
                {
                    kept.Add(record);
                    Log.Warn($"CPU 亲和性还原失败（PID {record.Pid}），保留记录：{ex.Message}");
                }
            }
            // Only deferred or failed records are kept, and an empty list deletes the file.
            try { SaveRules(kept); }
            catch (Exception ex) { Log.Warn("亲和性原值记录写入失败：" + ex.Message); }
        }
    }

    /// <summary>
    /// Safe only when every recorded instance was put under expectedRuleMask and any that still
    /// runs holds exactly that mask; otherwise reason says which record is in doubt.
    /// </summary>
    public static bool CanSafelyRestoreAffinityRuleForOffline(ulong expectedRuleMask, out string reason)
    {
        lock (RuleGate)
        {
            try
            {
                reason = RestoreBlock(LoadRules(), expectedRuleMask, ReadAffinity) ?? "";
                return reason.Length == 0;
            }
            catch (Exception ex)
            {
                reason = "无法核对亲和性原值记录：" + ex.Message;
                return false;
            }
        }
    }

    internal static string? RestoreBlock(IEnumerable<AffinityRuleRecord> records, ulong expectedRuleMask,
        Func<AffinityRuleRecord, ulong?> current)
    {
        foreach (var record in records)
        {
            // A record under another mask blocks even when its process has exited.
            if (record.Rule != expectedRuleMask)
                return $"PID {record.Pid} 的记录掩码 0x{record.Rule:X} 与预期 0x{expectedRuleMask:X} 不符。";
            // A null reading means the instance is gone and does not block.
            if (current(record) is { } value && value != record.Rule)
                return $"PID {record.Pid} 的亲和性已被改为 0x{value:X}，不再是本工具的规则。";
        }
        return null;
    }

    /// <summary>
    /// Null when the recorded instance no longer runs; a failed read throws.
    /// </summary>
    private static ulong? ReadAffinity(AffinityRuleRecord record)
    {
        try
        {
            using var process = Process.GetProcessById(record.Pid);
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != record.StartTimeUtcTicks) return null;
            return (ulong)process.ProcessorAffinity;
        }
        catch (ArgumentException) { return null; }
    }

    private static List<AffinityRuleRecord> LoadRules()
        => File.Exists(RulePath)
            ? JsonSerializer.Deserialize<List<AffinityRuleRecord>>(File.ReadAllText(RulePath)) ?? throw new IOException("亲和性原值记录为空。")
            : [];

    private static void SaveRules(List<AffinityRuleRecord> records)
    {
        // Deleting the file on an empty list keeps its existence equal to a pending restore.
        if (records.Count == 0)
        {
            File.Delete(RulePath);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(RulePath)!);
        // Written to a temp file and moved over the record, so a crash leaves the old or the new list.
        var temp = RulePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(records));
            File.Move(temp, RulePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
