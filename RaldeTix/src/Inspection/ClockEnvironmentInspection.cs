/*
 * Reads the machine's timer setup, meaning the platform clock and tick overrides in the boot
 * configuration and the state of HPET devices, and compares it with stored backup records to
 * decide which change and restore actions are allowed. ReadSystem gathers live state from bcdedit
 * output, the Configuration Manager device API and the registry. Evaluate matches that state
 * against records from ClockEnvironmentStore and produces a status with permissions, a message and
 * a fingerprint. Decorate folds the result into a PendulumGlobalStatus and reuses evaluations from
 * a four-second cache keyed by the record digest. Read and Decorate turn exceptions into status
 * messages instead of throwing.
 */
using RaldeTix.Services;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldeTix.Inspection;

public static class ClockEnvironmentInspection
{
    /// <summary>
    /// These cfgmgr32 imports return a status code that callers pass to Check, so any nonzero
    /// result becomes an IOException.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_ID_List_SizeW(out uint size, string? filter, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_ID_ListW(string? filter, [Out] char[] buffer, uint length, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] internal static extern uint CM_Locate_DevNodeW(out uint node, string? id, uint flags);
    [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_DevNode_Registry_PropertyW(uint node, uint property, out uint type, [Out] byte[] buffer, ref uint length, uint flags);
    public static Task<ClockEnvironmentStatus> ReadAsync()
        => InspectionScheduler.Run(() => Read());
    /// <summary>
    /// When backupsOnly is set and there are no records, this returns before running bcdedit or
    /// enumerating devices. Any exception from the store or from ReadSystem becomes an Incomplete
    /// status carrying the exception text.
    /// </summary>
    public static ClockEnvironmentStatus Read(bool backupsOnly = false)
    {
        try
        {
            var store = ClockEnvironmentStore.Default;
            var records = store.Read();
            if (backupsOnly && records.Count == 0)
                return new() { RecordsReadable = true, Message = "没有本功能的原始备份。" };
            return Evaluate(ReadSystem(), records, store.Sid);
        }
        catch (Exception ex) { return new() { Incomplete = true, Message = "计时源或原始记录待核对：" + ex.Message }; }
    }

    /// <summary>
    /// The two reads are isolated from each other. A BCD failure leaves bcd null, and a device
    /// failure leaves an empty list with DevicesReadable false. Their errors are joined into one
    /// Error string. A missing processor key or value yields an empty vendor.
    /// </summary>
    public static ClockEnvironmentSystem ReadSystem()
    {
        ClockBcdState? bcd = null;
        IReadOnlyList<HpetDeviceState> devices = Array.Empty<HpetDeviceState>();
        bool devicesReadable = false;
        var errors = new List<string>();
        try { bcd = ReadBcd(); } catch (Exception ex) { errors.Add("启动计时源读取失败：" + ex.Message); }
        try { devices = ReadDevices(); devicesReadable = true; } catch (Exception ex) { errors.Add("HPET 设备读取失败：" + ex.Message); }
        using var cpu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return new(ClockEnvironmentStore.MachineId(), cpu?.GetValue("VendorIdentifier") as string ?? "",
            PendulumGlobalInspection.CurrentBootId, bcd, devices, devicesReadable, string.Join("；", errors));
    }

    /// <summary>
    /// attempted means some record is not Settled. pending means an Attempted record belongs to the
    /// current boot, or the boot id is unknown, so the restart has not happened yet. stale means a
    /// settled, unrestored record no longer matches its exact applied values.
    /// </summary>
    internal static ClockEnvironmentStatus Evaluate(ClockEnvironmentSystem system,
        IReadOnlyList<ClockEnvironmentBackup> records, string sid)
    {
        var source = records.SingleOrDefault(r => r.Kind == "source");
        var hpet = records.SingleOrDefault(r => r.Kind == "hpet");
        bool attempted = records.Any(r => !r.Settled), pending = records.Any(r => r.Attempted && (system.BootId.Length == 0 || r.BootId == system.BootId));
        bool platform = system.CpuVendor == "AuthenticAMD" && system.BootId.Length > 0;
        bool off = system.DevicesReadable && system.Devices.Count > 0 && system.Devices.All(d => d.Disabled);
        bool stale = records.Any(r => r.Settled && !r.Restored && !RecordMatches(system, r, false));
        string revision = records.Count == 0 ? "" : ClockEnvironmentPolicy.Digest(records.Select(r => r.Digest).ToArray());
        // The message follows a fixed priority: an unfinished operation first, then a stale
        // record, then a pending restart, then a non-AMD platform, then devices already disabled,
        // then a device read error, then the default text.
        var message = attempted ? "上次操作未完成，请按原始备份恢复或人工核对；不会自动重放操作。"
            : stale ? "当前状态与记录不符，钟摆验证已停止准入，请核对原始备份。" : pending ? "设置已回读；请手动重启电脑，再重新扫描或验证钟摆精度。"
            : !platform ? "本项应用仅开放 AMD CPU 平台；已有匹配备份仍可恢复。"
            : off ? "HPET 设备已禁用；本方案不修改 BCD 启动计时源，动态节拍保持原样。"
            : !system.DevicesReadable ? system.Error
            : "HPET 设备已读取；禁用操作只修改设备状态，BCD 启动计时源和动态节拍保持原样。";
        // When devices are unreadable, the error may already be the message itself, so it is
        // appended only when DevicesReadable is true.
        if (system.Error.Length > 0 && system.DevicesReadable) message += "\n" + system.Error;
        // A backup can be restored only if it is unrestored, belongs to the same Sid and machine,
        // and every step currently shows either its applied value or its original value.
        bool Restorable(ClockEnvironmentBackup? r) => r is { Restored: false } && r.Sid == sid &&
            r.Machine == system.Machine && RecordMatches(system, r, true);
        var result = new ClockEnvironmentStatus { System = system, RecordsReadable = true,
            SourceBackup = source is { Restored: false }, HpetBackup = hpet is { Restored: false },
            PendingRestart = pending, Incomplete = attempted || stale, Revision = revision,
            Message = message };
        // CanRestoreSource stays false while an unrestored hpet backup exists, so the HPET change
        // must be undone before the boot-source change. CanDisableHpet requires every device to be
        // disabled or disableable, and at least one device still enabled.
        result = result with
        {
            CanDefaultSource = platform && !attempted && !stale && !pending &&
                (source is null || source.Restored) && (hpet is null || hpet.Restored) &&
                system.Bcd is { InheritedOverride: false } bcd && (bcd.Clock.Length > 0 || bcd.Tick.Length > 0),
            CanDisableHpet = platform && !attempted && !stale && !pending &&
                (hpet is null || hpet.Restored) && system.DevicesReadable &&
                system.Devices.Count > 0 && system.Devices.All(d => d.Disabled || d.CanDisable) && !off,
            CanRestoreSource = (hpet is null || hpet.Restored) && Restorable(source),
            CanRestoreHpet = Restorable(hpet)
        };
        // The fingerprint covers the live system and the record revision. The revision is empty
        // when there are no records.
        return result with { Fingerprint = ClockEnvironmentPolicy.Digest(new { system, revision }) };
    }

    /// <summary>
    /// A record with a source part also needs the same BCD entry and inheritance digest, and hpet
    /// records additionally reject an inherited override. Operator precedence makes a step fail
    /// when current is null, or when current differs from expected and original values are not
    /// accepted. Example: Applied "disabled", Original "enabled", device enabled. This fails with
    /// allowOriginal false and passes with true.
    /// </summary>
    internal static bool RecordMatches(ClockEnvironmentSystem system, ClockEnvironmentBackup record, bool allowOriginal)
    {
        if (system.Machine != record.Machine) return false;
        if (record.HasSource &&
            (system.Bcd is null || system.Bcd.EntryId != record.EntryId || system.Bcd.Inheritance != record.Inheritance ||
            (record.Kind == "hpet" && system.Bcd.InheritedOverride))) return false;
        foreach (var step in record.Steps)
        {
            var current = Current(system, record, step);
            var expected = record.Restored ? step.Original : step.Applied;
            if (current is null || current != expected && (!allowOriginal || current != step.Original)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null whenever the live value cannot be tied to this record, which makes
    /// RecordMatches fail. A BCD key maps to the entry's clock or tick value, which is an empty
    /// string when no override is set. A device is looked up by instance id, ignoring case. Its
    /// identity digest must match, and problem 22 maps to "disabled", 0 to "enabled", and any other
    /// problem to null.
    /// </summary>
    internal static string? Current(ClockEnvironmentSystem system, ClockEnvironmentBackup record,
        ClockEnvironmentStep step)
    {
        if (ClockEnvironmentPolicy.IsBcdKey(step.Key))
        {
            if (!record.HasSource || system.Bcd is not ClockBcdState bcd ||
                bcd.EntryId != record.EntryId || bcd.Inheritance != record.Inheritance ||
                record.Kind == "hpet" && bcd.InheritedOverride) return null;
            return step.Key == "useplatformclock" ? bcd.Clock : bcd.Tick;
        }
        if (!system.DevicesReadable) return null;
        var device = system.Devices.SingleOrDefault(d => d.InstanceId.Equals(step.Key, StringComparison.OrdinalIgnoreCase));
        if (device is null || device.Identity != step.Identity) return null;
        return device.Problem == 22 ? "disabled" : device.Problem == 0 ? "enabled" : null;
    }

    /// <summary>
    /// Without records the global status passes through unchanged. Otherwise PendingRecovery is
    /// OR-ed with this module's verdict, and the message is replaced only when recovery is needed.
    /// </summary>
    public static PendulumGlobalStatus Decorate(PendulumGlobalStatus global)
    {
        try
        {
            var store = ClockEnvironmentStore.Default;
            var records = store.Read();
            if (records.Count == 0) return global;
            string digest = ClockEnvironmentPolicy.Digest(records.Select(r => r.Digest).ToArray());
            ClockEnvironmentStatus status;
            lock (CacheGate)
            {
                // The cache avoids rerunning bcdedit and device enumeration on repeated calls. Any
                // change to the stored records changes the digest and forces a fresh evaluation.
                // The lock is held during ReadSystem, so concurrent callers wait for one read.
                if (_cache is { } cached && cached.Digest == digest && DateTime.UtcNow - cached.At < TimeSpan.FromSeconds(4))
                    status = cached.Status;
                else
                {
                    status = Evaluate(ReadSystem(), records, store.Sid);
                    _cache = (digest, DateTime.UtcNow, status);
                }
            }
            // Because && binds tighter than ||, an unreadable BCD counts only when some unrestored
            // record has a source part. A null System makes the boot-id test false.
            bool needsRecovery = status.PendingRestart ||
                status.Incomplete || status.System?.BootId.Length == 0 || status.System?.Bcd is null &&
                records.Any(r => r.HasSource && !r.Restored);
            return global with { ClockEnvironmentRevision = digest, PendingRecovery = global.PendingRecovery || needsRecovery,
                Message = needsRecovery ? status.Message : global.Message };
        }
        catch (Exception ex) { return global with { PendingRecovery = true, Message = "计时源修改记录待核对：" + ex.Message }; }
    }

    /// <summary>
    /// Holds the last evaluation together with its record digest and UTC time. It stays null until
    /// the first evaluation with records.
    /// </summary>
    private static (string Digest, DateTime At, ClockEnvironmentStatus Status)? _cache;
    private static readonly object CacheGate = new();
    internal sealed record ParsedBcd(string Id, string Clock, string Tick, IReadOnlyList<string> Inherits);

    /// <summary>
    /// The first GUID anywhere in the output becomes the entry id, in lowercase. Only
    /// useplatformclock and useplatformtick are kept, normalized to "yes" or "no", and an absent
    /// key yields an empty string. Example: "useplatformclock   Yes" gives Clock "yes".
    /// </summary>
    internal static ParsedBcd ParseBcd(string output)
    {
        if (output.Length > 128 * 1024) throw new IOException("BCD 输出超过上限。");
        var id = Regex.Match(output, @"\{[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\}");
        if (!id.Success) throw new IOException("未读取到明确的启动项身份。");
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inherits = new List<string>();
        bool collectInherit = false;
        foreach (var raw in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // A line starting with "inherit" begins collection, and later lines consisting only of
            // a GUID continue it as extra values. Any other line ends collection.
            if (parts[0].Equals("inherit", StringComparison.OrdinalIgnoreCase)) collectInherit = true;
            else if (!Regex.IsMatch(line, @"^\{[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\}$")) collectInherit = false;
            if (collectInherit)
                inherits.AddRange(Regex.Matches(line, @"\{[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\}").Select(m => m.Value.ToLowerInvariant()));
            if (parts[0] == "useplatformclock" || parts[0] == "useplatformtick")
            {
                // An override line must have exactly two tokens and may appear only once.
                // Otherwise the entry is rejected rather than guessed.
                if (parts.Length != 2 || pairs.ContainsKey(parts[0])) throw new IOException("BCD 覆盖重复或格式异常。");
                string value = parts[1].ToLowerInvariant() switch { "yes" or "true" or "1" or "是" => "yes",
                    "no" or "false" or "0" or "否" => "no", _ => throw new IOException("BCD 覆盖值无法识别。") };
                pairs.Add(parts[0], value);
            }
        }
        return new(id.Value.ToLowerInvariant(), pairs.GetValueOrDefault("useplatformclock", ""),
            pairs.GetValueOrDefault("useplatformtick", ""), inherits.Distinct().ToArray());
    }

    /// <summary>
    /// The current entry's inherits are walked breadth-first through the supplied query, which
    /// defaults to bcdedit /enum id /v. The result carries the current entry's own overrides, a
    /// digest of all inherited entries sorted by id, and whether any inherited entry sets clock or
    /// tick.
    /// </summary>
    internal static ClockBcdState ReadBcd(Func<string, string>? query = null)
    {
        query ??= id => QueryBcd(["/enum", id, "/v"]);
        var current = ParseBcd(query("{current}"));
        var queue = new Queue<string>(current.Inherits);
        var parsed = new Dictionary<string, ParsedBcd>(StringComparer.OrdinalIgnoreCase);
        while (queue.TryDequeue(out var id))
        {
            // A loop back to the current entry throws. Loops among inherited entries are absorbed
            // by the ContainsKey skip, and the count check limits the walk to twelve distinct
            // inherited entries.
            if (id == current.Id) throw new IOException("启动项继承存在循环。");
            if (parsed.ContainsKey(id)) continue;
            if (parsed.Count >= 12) throw new IOException("启动项继承超过核对上限。");
            var item = ParseBcd(query(id));
            // Each queried entry must report the id it was asked for, so that output for a
            // different entry is not accepted.
            if (item.Id != id) throw new IOException("继承启动项身份不匹配。");
            parsed.Add(id, item);
            foreach (var next in item.Inherits) queue.Enqueue(next);
        }
        return new(current.Id, current.Clock, current.Tick,
            ClockEnvironmentPolicy.Digest(parsed.OrderBy(p => p.Key).ToArray()),
            parsed.Values.Any(v => v.Clock.Length > 0 || v.Tick.Length > 0));
    }

    /// <summary>
    /// Arguments go through ArgumentList one by one without a shell. Both streams are read
    /// asynchronously before waiting, so a full pipe cannot stall the tool. After 15 seconds the
    /// process is killed and the call throws. The streams then get 3 more seconds, and a nonzero
    /// exit code throws with stderr text.
    /// </summary>
    internal static string QueryBcd(IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("未能启动系统 BCD 工具。");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(15000))
        {
            try { process.Kill(); } catch { }
            throw new IOException("BCD 工具执行超时，结果待核对。");
        }
        if (!Task.WaitAll([output, error], TimeSpan.FromSeconds(3))) throw new IOException("BCD 输出读取超时。");
        if (process.ExitCode != 0) throw new IOException("BCD 工具退出码 " + process.ExitCode + "：" + error.Result.Trim());
        return output.Result;
    }

    /// <summary>
    /// The list size is queried first, then filled. A return code of 26 retries with a freshly
    /// sized buffer, up to three attempts. The filled buffer holds NUL-separated ids, which are
    /// filtered by ValidDevice. More than sixteen matches, or ids duplicated ignoring case, throw.
    /// </summary>
    internal static IReadOnlyList<HpetDeviceState> ReadDevices()
    {
        string[]? ids = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Check(CM_Get_Device_ID_List_SizeW(out uint length, null, 0x100));
            if (length is < 1 or > 1048576) throw new IOException("设备清单大小异常。");
            var buffer = new char[length];
            uint code = CM_Get_Device_ID_ListW(null, buffer, length, 0x100);
            if (code == 26) continue;
            Check(code);
            ids = new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            break;
        }
        if (ids is null) throw new IOException("设备列表持续变化，未提供修改入口。");
        var result = ids.Where(ClockEnvironmentPolicy.ValidDevice).Select(ReadDevice).ToArray();
        if (result.Length > 16 || result.Select(d => d.InstanceId.ToUpperInvariant()).Distinct().Count() != result.Length)
            throw new IOException("HPET 设备数量异常或重复。");
        return result;
    }

    /// <summary>
    /// The property must return type 7 with an even byte length that fits the 8 KiB buffer. It is
    /// decoded as UTF-16 NUL-separated strings and must include ACPI\PNP0103. The identity digest
    /// combines the uppercase instance id, the sorted uppercase ids, and ClassGUID, Service and
    /// Driver from the Enum key. A change in any of these makes Current return null.
    /// </summary>
    internal static HpetDeviceState ReadDevice(string id)
    {
        if (!ClockEnvironmentPolicy.ValidDevice(id)) throw new IOException("设备不在 HPET 固定范围。");
        Check(CM_Locate_DevNodeW(out uint node, id, 0));
        var buffer = new byte[8192];
        uint length = (uint)buffer.Length;
        Check(CM_Get_DevNode_Registry_PropertyW(node, 0x00000002, out uint type, buffer, ref length, 0));
        if (type != 7 || length > buffer.Length || length % 2 != 0) throw new IOException("HPET 硬件标识格式异常。");
        var ids = Encoding.Unicode.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        if (!ids.Contains(@"ACPI\PNP0103", StringComparer.OrdinalIgnoreCase)) throw new IOException("HPET 硬件标识未通过交叉核对。");
        Check(CM_Get_DevNode_Status(out uint status, out uint problem, node, 0));
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id) ?? throw new IOException("设备身份登记不可读。");
        var identity = ClockEnvironmentPolicy.Digest(new { InstanceId = id.ToUpperInvariant(),
            Ids = ids.Select(v => v.ToUpperInvariant()).Order().ToArray(), ClassGuid = key.GetValue("ClassGUID") as string ?? "",
            Service = key.GetValue("Service") as string ?? "", Driver = key.GetValue("Driver") as string ?? "" });
        return new(id, identity, "高精度事件计时器", status, problem);
    }

    /// <summary>
    /// The hexadecimal code is kept in the message so the failing status can be identified.
    /// </summary>
    private static void Check(uint code)
    {
        if (code != 0) throw new IOException("设备接口返回 0x" + code.ToString("X"));
    }
}
