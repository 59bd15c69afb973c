using System.Management;
using System.Text.Json;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 系统深度优化。每项写入前把原值记入 TweakBackupStore（注册表值、服务状态、MMAgent/BCD 状态），
/// 恢复只按这些记录写回并复核；没有记录时不猜测默认值。
/// </summary>
public sealed class SystemTweakService
{
    private readonly TweakBackupStore _store;
    public SystemTweakService() : this(TweakBackupStore.Default) { }
    internal SystemTweakService(TweakBackupStore store) => _store = store;

    private const string MemoryManagement = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string DeviceGuard = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";

    internal static readonly RegistryTweak[] PrefetchValues =
    [
        new("HKLM", MemoryManagement + @"\PrefetchParameters", "EnablePrefetcher", 0, RegistryValueKind.DWord),
        new("HKLM", MemoryManagement + @"\PrefetchParameters", "EnableSuperfetch", 0, RegistryValueKind.DWord),
    ];
    internal static readonly RegistryTweak[] VbsValues =
    [
        new("HKLM", DeviceGuard, "EnableVirtualizationBasedSecurity", 0, RegistryValueKind.DWord),
    ];
    internal static readonly RegistryTweak[] HagsValues =
    [
        new("HKLM", @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, RegistryValueKind.DWord),
    ];
    private static readonly string[] MouseNames = ["MouseSpeed", "MouseThreshold1", "MouseThreshold2"];

    /// <summary>每项优化对应的备份记录（用于列出可恢复项）。</summary>
    internal static bool Owns(SystemTweak tweak, RegistryValueBackup b) => tweak switch
    {
        SystemTweak.HyperVAndVbs => VbsValues.Any(v => v.HasBackup([b])) || b is { Hive: "State", KeyPath: "BCD", ValueName: "hypervisorlaunchtype" },
        SystemTweak.MemoryCompression => b is { Hive: "State", KeyPath: "MMAgent", ValueName: "MemoryCompression" },
        SystemTweak.PageCombining => b is { Hive: "State", KeyPath: "MMAgent", ValueName: "PageCombining" },
        SystemTweak.Prefetch => PrefetchValues.Any(v => v.HasBackup([b])),
        SystemTweak.MouseAccelerationOff => b.Hive == "HKCU" && b.KeyPath.Equals(MouseSettingsMaintenance.MousePath, StringComparison.OrdinalIgnoreCase)
                                             || b is { Hive: "State", KeyPath: "MouseAcceleration" },
        SystemTweak.HardwareGpuScheduling => HagsValues.Any(v => v.HasBackup([b])),
        SystemTweak.WSearchOff => b is { Hive: "Service", KeyPath: "WSearch" },
        SystemTweak.SysMainMemorySupport => b is { Hive: "Service", KeyPath: "SysMain" },
        SystemTweak.PrelaunchOptimization => b is { Hive: "State", KeyPath: "MMAgent", ValueName: "ApplicationPreLaunch" },
        SystemTweak.LowMemoryLegacyBackup => b.Hive == "State" && b.KeyPath == "LowMemory",
        _ => false,
    };

    /// <summary>
    /// A tweak is listed when at least one stored record belongs to it. The order follows the enum.
    /// </summary>
    public IReadOnlyList<SystemTweak> GetBackedUpTweaks()
    {
        var all = _store.GetAllStrict();
        return Enum.GetValues<SystemTweak>().Where(t => all.Any(b => Owns(t, b))).ToList();
    }

    /// <summary>读取 MMAgent 的内存压缩、分页合并与应用预启动；读取失败的项为 null。</summary>
    public static async Task<(bool? Compression, bool? PageCombining, bool? PreLaunch)> QueryMmAgentAsync()
    {
        try
        {
            // Output is three 0/1 fields, e.g. "1|0|1" for compression on, page combining off,
            // pre-launch on.
            var r = await SystemProcess.PowerShellAsync("$m=Get-MMAgent -ErrorAction Stop; \"$([int]$m.MemoryCompression)|$([int]$m.PageCombining)|$([int]$m.ApplicationPreLaunch)\"");
            var parts = r.StandardOutput.Trim().Split('|');
            // A non-zero exit or a field count other than three makes all three null. A field
            // other than "0" or "1" makes only that one null.
            bool? Bit(int i) => r.Code == 0 && parts.Length == 3 ? parts[i] switch { "1" => true, "0" => false, _ => null } : null;
            return (Bit(0), Bit(1), Bit(2));
        }
        catch { return (null, null, null); }
    }

    private static async Task SetMmAgentAsync(string feature, bool enable)
    {
        var r = await SystemProcess.PowerShellAsync($"{(enable ? "Enable" : "Disable")}-MMAgent -{feature} -ErrorAction Stop");
        // The error text passes through Bound before it goes into the message.
        if (r.Code != 0) throw new IOException($"{feature} 设置失败：" + ApplicationPreLaunchControl.Bound(r.StandardError));
    }

    internal static string? ReadHypervisorLaunchType()
    {
        // Blocks on the process. IsHyperVFullyDisabledAsync runs this inside Task.Run.
        var r = SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), "/enum {current}").GetAwaiter().GetResult();
        if (r.Code != 0) return null;
        var line = r.StandardOutput.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("hypervisorlaunchtype", StringComparison.OrdinalIgnoreCase));
        // Null means bcdedit failed. An empty string means the current entry has no
        // hypervisorlaunchtype line, and restore turns that into a delete. Otherwise this is the
        // last token, e.g. "Off".
        return line is null ? "" : line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
    }

    /// <summary>Win32_DeviceGuard.VirtualizationBasedSecurityStatus：0 未启用，1 已启用未运行，2 运行中；读取失败为 null。</summary>
    internal static int? ReadVbsStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard", "SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard");
            using var results = searcher.Get();
            // Only the first instance is read. A value that cannot convert throws, and the catch
            // turns it into null.
            foreach (ManagementObject item in results) using (item) return Convert.ToInt32(item["VirtualizationBasedSecurityStatus"]);
        }
        catch { }
        return null;
    }

    public Task<bool?> IsHyperVFullyDisabledAsync() => Task.Run<bool?>(() =>
    {
        var launch = ReadHypervisorLaunchType();
        var vbs = ReadVbsStatus();
        if (launch is null || vbs is null) return null;
        // Fully disabled needs launch type Off and VBS not running (status 0 or 1). Either read
        // failing gives null.
        return launch.Equals("Off", StringComparison.OrdinalIgnoreCase) && vbs != 2;
    });

    public Task<string> GetVbsRuntimeSummaryAsync() => Task.Run(() => ReadVbsStatus() switch
    {
        null => "VBS 运行状态无法读取。",
        2 => "基于虚拟化的安全（VBS）正在运行。",
        1 => "VBS 已启用但未运行。",
        _ => "VBS 未启用。",
    });

    /// <summary>
    /// A null state gives StateKnown false and IsOptimized false, never an optimized claim.
    /// </summary>
    private static TweakStatus Status(SystemTweak tweak, string name, string description, bool? optimized, string detail)
        => new() { Tweak = tweak, DisplayName = name, Description = description, StateKnown = optimized is not null, IsOptimized = optimized == true, Detail = detail };

    public async Task<List<TweakStatus>> GetStatusesAsync()
    {
        var (compression, combining, preLaunch) = await QueryMmAgentAsync();
        var hyperV = await IsHyperVFullyDisabledAsync();
        return await Task.Run(() =>
        {
            // Turns any exception into null, so one failing read does not stop the whole list.
            bool? Safe(Func<bool> read) { try { return read(); } catch { return null; } }
            // WSearch counts as off when the service is missing or its start type is 4 (disabled).
            var wsearch = Safe(() => ServiceControl.Read("WSearch") is { Exists: false } or { Start: 4 });
            var sysMain = Safe(() => ServiceControl.Read("SysMain") is { Exists: true, Start: 2, Running: true });
            var mouse = Safe(() =>
            {
                using var key = Registry.CurrentUser.OpenSubKey(MouseSettingsMaintenance.MousePath);
                // All three must be the string "0". A missing key, or values stored as another
                // type, count as not off.
                return MouseNames.All(n => key?.GetValue(n) as string == "0");
            });
            return new List<TweakStatus>
            {
                Status(SystemTweak.HyperVAndVbs, "关闭 Hyper-V 与 VBS", "关闭虚拟机监控程序启动与基于虚拟化的安全，需重启。", hyperV, hyperV is null ? "状态无法读取" : hyperV.Value ? "已关闭" : "仍在启用"),
                Status(SystemTweak.MemoryCompression, "关闭内存压缩", "Disable-MMAgent -MemoryCompression。", compression is null ? null : !compression, compression is null ? "MMAgent 无法读取" : compression.Value ? "内存压缩开启" : "内存压缩关闭"),
                Status(SystemTweak.PageCombining, "关闭分页合并", "Disable-MMAgent -PageCombining。", combining is null ? null : !combining, combining is null ? "MMAgent 无法读取" : combining.Value ? "分页合并开启" : "分页合并关闭"),
                Status(SystemTweak.Prefetch, "关闭预读取参数", "EnablePrefetcher / EnableSuperfetch 置 0，需重启。", Safe(() => PrefetchValues.All(v => v.IsApplied())), "PrefetchParameters"),
                Status(SystemTweak.MouseAccelerationOff, "关闭鼠标加速", "鼠标速度与两个阈值置 0，立即生效。", mouse, mouse == true ? "已关闭" : "默认"),
                Status(SystemTweak.HardwareGpuScheduling, "硬件加速 GPU 计划", "HwSchMode = 2，需重启。", Safe(() => HagsValues.All(v => v.IsApplied())), "GraphicsDrivers"),
                Status(SystemTweak.WSearchOff, "关闭 Windows 搜索服务", "WSearch 设为禁用并停止。", wsearch, wsearch == true ? "已禁用" : "启用"),
                Status(SystemTweak.SysMainMemorySupport, "SysMain 内存支持", "SysMain 设为自动并运行。", sysMain, sysMain == true ? "运行中" : "未运行"),
                Status(SystemTweak.PrelaunchOptimization, "关闭应用预启动", "仅关闭 MMAgent ApplicationPreLaunch，不动 SysMain。", preLaunch is null ? null : !preLaunch, preLaunch is null ? "MMAgent 无法读取" : preLaunch.Value ? "预启动开启" : "预启动关闭"),
                Status(SystemTweak.LowMemoryLegacyBackup, "低内存原备份", "仅用于恢复低内存引导保存的原配置。", false, "仅恢复"),
            };
        });
    }

    public async Task<OperationResult> DisableAsync(SystemTweak tweak)
    {
        // Set only after the backup is saved. Errors before that report Fail; errors after it
        // report OutcomeUnknown and keep the backup.
        bool attempted = false;
        try
        {
            switch (tweak)
            {
                case SystemTweak.LowMemoryLegacyBackup:
                    return OperationResult.Fail("该标识仅用于原备份恢复，请使用低内存引导操作。");
                case SystemTweak.MouseAccelerationOff:
                    return MouseSettingsMaintenance.ApplyDeep(_store);
                case SystemTweak.PrelaunchOptimization:
                    return await Prelaunch().DisableAsync();
                case SystemTweak.MemoryCompression or SystemTweak.PageCombining:
                {
                    var feature = tweak == SystemTweak.MemoryCompression ? "MemoryCompression" : "PageCombining";
                    var (c, p, _) = await QueryMmAgentAsync();
                    var current = tweak == SystemTweak.MemoryCompression ? c : p;
                    if (current is null) return OperationResult.Fail("MMAgent 状态无法读取，未修改。");
                    // Saved even when the feature is already off. "1"/"0" is the only data
                    // RestoreMmAgentAsync accepts.
                    _store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "MMAgent", ValueName = feature, ValueKind = RegistryValueKind.String, Data = current.Value ? "1" : "0", CreatedAt = DateTimeOffset.Now });
                    attempted = true;
                    // The cmdlet runs only when the feature is currently on.
                    if (current.Value) await SetMmAgentAsync(feature, false);
                    return OperationResult.Ok(feature + " 已关闭，原状态已备份。", requiresReboot: true);
                }
                case SystemTweak.HyperVAndVbs:
                {
                    // A read failure throws before attempted is set, so nothing is reported as
                    // partly done.
                    var launch = ReadHypervisorLaunchType() ?? throw new IOException("无法读取启动配置。");
                    // The launch type is stored before the VBS registry write and the bcdedit
                    // change.
                    _store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "BCD", ValueName = "hypervisorlaunchtype", ValueKind = RegistryValueKind.String, Data = launch, CreatedAt = DateTimeOffset.Now });
                    attempted = true;
                    foreach (var v in VbsValues) v.Apply(_store);
                    var r = await SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), "/set hypervisorlaunchtype off");
                    if (r.Code != 0) throw new IOException("bcdedit 执行失败：" + r.StandardOutput.Trim());
                    return OperationResult.Ok("已关闭 Hyper-V 启动与 VBS，重启后生效。", requiresReboot: true);
                }
                case SystemTweak.WSearchOff or SystemTweak.SysMainMemorySupport:
                {
                    var name = tweak == SystemTweak.WSearchOff ? "WSearch" : "SysMain";
                    // Set before the call because the store is handed to ServiceControl.Disable.
                    attempted = true;
                    if (tweak == SystemTweak.WSearchOff) ServiceControl.Disable(name, _store);
                    else
                    {
                        var state = ServiceControl.Read(name);
                        if (!state.Exists) return OperationResult.Fail("本机没有 SysMain 服务。");
                        _store.SaveStrict(ServiceControl.Backup(name, state));
                        // Start type 2 is automatic; false keeps it non-delayed.
                        ServiceControl.SetStart(name, 2, false);
                        ServiceControl.Start(name);
                    }
                    return OperationResult.Ok(name + " 服务已调整，原状态已备份。");
                }
                default:
                {
                    // Only Prefetch and HardwareGpuScheduling use registry tables; any other value
                    // is refused.
                    var values = tweak == SystemTweak.Prefetch ? PrefetchValues : tweak == SystemTweak.HardwareGpuScheduling ? HagsValues : null;
                    if (values is null) return OperationResult.Fail("未知的优化项。");
                    attempted = true;
                    foreach (var v in values) v.Apply(_store);
                    return OperationResult.Ok("已应用并复核，原值已备份；重启后完全生效。", requiresReboot: true);
                }
            }
        }
        catch (Exception ex)
        {
            return attempted ? new OperationResult { OutcomeUnknown = true, Message = "优化未完成，原值备份保留：" + ex.Message }
                : OperationResult.Fail("优化未执行：" + ex.Message);
        }
    }

    private ApplicationPreLaunchControl Prelaunch() => new(_store, script => SystemProcess.PowerShellAsync(script));

    public async Task<OperationResult> RestoreAsync(SystemTweak tweak)
    {
        try
        {
            // Without a record owned by this tweak, nothing is written and no default is guessed.
            if (!GetBackedUpTweaks().Contains(tweak)) return OperationResult.Skip("没有本工具的备份记录，未修改。");
            switch (tweak)
            {
                case SystemTweak.MouseAccelerationOff:
                    return MouseSettingsMaintenance.RestoreDeep(_store);
                case SystemTweak.PrelaunchOptimization:
                    return await Prelaunch().RestoreAsync();
                case SystemTweak.MemoryCompression or SystemTweak.PageCombining:
                {
                    var feature = tweak == SystemTweak.MemoryCompression ? "MemoryCompression" : "PageCombining";
                    await RestoreMmAgentAsync("MMAgent", feature, feature);
                    return OperationResult.Ok(feature + " 已按备份恢复。", requiresReboot: true);
                }
                case SystemTweak.HyperVAndVbs:
                {
                    foreach (var v in VbsValues) v.Restore(_store);
                    // VBS values are restored first. The BCD record is removed only after bcdedit
                    // succeeds, so a failed run keeps it for another try.
                    if (_store.GetStrict("State", "BCD", "hypervisorlaunchtype") is { } bcd)
                    {
                        // 原来没有该项时删除，使其回到系统默认（Auto）。
                        var r = await SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"),
                            bcd.Data.Length == 0 ? "/deletevalue hypervisorlaunchtype" : "/set hypervisorlaunchtype " + bcd.Data);
                        if (r.Code != 0) throw new IOException("bcdedit 执行失败：" + r.StandardOutput.Trim());
                        _store.RemoveStrict("State", "BCD", "hypervisorlaunchtype");
                    }
                    return OperationResult.Ok("已按备份恢复 Hyper-V 与 VBS，重启后生效。", requiresReboot: true);
                }
                case SystemTweak.WSearchOff:
                    ServiceControl.Restore("WSearch", _store);
                    return OperationResult.Ok("Windows 搜索服务已按备份恢复。");
                case SystemTweak.SysMainMemorySupport:
                    ServiceControl.Restore("SysMain", _store);
                    return OperationResult.Ok("SysMain 已按备份恢复。");
                case SystemTweak.LowMemoryLegacyBackup:
                    // The record holds JSON of start type, running and delayed flags. The service
                    // is stopped only if it was not running; a running original is left running.
                    if (_store.GetStrict("State", "LowMemory", "SysMain") is { } sysMain)
                    {
                        var original = JsonSerializer.Deserialize<MemoryServiceOriginal>(sysMain.Data) ?? throw new InvalidDataException("SysMain 原状态备份损坏。");
                        ServiceControl.SetStart("SysMain", original.Start, original.Delayed == 1);
                        if (!original.Running) ServiceControl.Stop("SysMain");
                        _store.RemoveStrict("State", "LowMemory", "SysMain");
                    }
                    // A missing record is skipped inside RestoreMmAgentAsync, so either feature
                    // may have no backup.
                    await RestoreMmAgentAsync("LowMemory", "MemoryCompression", "MemoryCompression");
                    await RestoreMmAgentAsync("LowMemory", "PageCombining", "PageCombining");
                    return OperationResult.Ok("已按低内存引导的原备份恢复。", requiresReboot: true);
                default:
                {
                    // Only Prefetch or HardwareGpuScheduling reach here, since every other tweak
                    // has its own case.
                    var values = tweak == SystemTweak.Prefetch ? PrefetchValues : HagsValues;
                    foreach (var v in values) v.Restore(_store);
                    return OperationResult.Ok("已按备份恢复并复核，重启后完全生效。", requiresReboot: true);
                }
            }
        }
        catch (Exception ex) { return new OperationResult { OutcomeUnknown = true, Message = "恢复未完成，备份保留：" + ex.Message }; }
    }

    private async Task RestoreMmAgentAsync(string keyPath, string valueName, string feature)
    {
        // No record means nothing to do. The record is removed only after the cmdlet succeeds.
        if (_store.GetStrict("State", keyPath, valueName) is not { } backup) return;
        // Any data other than "0"/"1" is rejected rather than guessed.
        if (backup.Data is not ("0" or "1")) throw new InvalidDataException(feature + " 原状态备份无效。");
        await SetMmAgentAsync(feature, backup.Data == "1");
        _store.RemoveStrict("State", keyPath, valueName);
    }

    /// <summary>
    /// 低内存引导：开启 SysMain、内存压缩或分页合并；原状态记入 State\LowMemory，经 LowMemoryLegacyBackup 恢复。
    /// </summary>
    public async Task<OperationResult> EnableMemorySupportAsync(LowMemoryAction action)
    {
        bool attempted = false;
        try
        {
            if (action == LowMemoryAction.SysMain)
            {
                var state = ServiceControl.Read("SysMain");
                if (!state.Exists) return OperationResult.Fail("本机没有 SysMain 服务。");
                // Delayed is stored as 1/0 and read back with Delayed == 1 during restore.
                _store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "LowMemory", ValueName = "SysMain", ValueKind = RegistryValueKind.String,
                    Data = JsonSerializer.Serialize(new MemoryServiceOriginal(state.Start, state.Running, state.Delayed ? 1 : 0)), CreatedAt = DateTimeOffset.Now });
                attempted = true;
                ServiceControl.SetStart("SysMain", 2, false);
                ServiceControl.Start("SysMain");
                return OperationResult.Ok("SysMain 已设为自动并启动。");
            }
            // Only the two MMAgent features remain valid after the SysMain branch.
            if (action is not (LowMemoryAction.MemoryCompression or LowMemoryAction.PageCombining)) return OperationResult.Fail("该项不属于内存支持设置。");
            var feature = action == LowMemoryAction.MemoryCompression ? "MemoryCompression" : "PageCombining";
            var (c, p, _) = await QueryMmAgentAsync();
            var current = action == LowMemoryAction.MemoryCompression ? c : p;
            if (current is null) return OperationResult.Fail("MMAgent 状态无法读取，未修改。");
            // Stored under "LowMemory", separate from the "MMAgent" records written by
            // DisableAsync. Both can exist for the same feature.
            _store.SaveStrict(new RegistryValueBackup { Hive = "State", KeyPath = "LowMemory", ValueName = feature, ValueKind = RegistryValueKind.String, Data = current.Value ? "1" : "0", CreatedAt = DateTimeOffset.Now });
            attempted = true;
            // The cmdlet runs only when the feature is currently off.
            if (!current.Value) await SetMmAgentAsync(feature, true);
            return OperationResult.Ok(feature + " 已开启。", requiresReboot: true);
        }
        catch (Exception ex)
        {
            return attempted ? new OperationResult { OutcomeUnknown = true, Message = "设置未完成，原状态备份保留：" + ex.Message }
                : OperationResult.Fail("设置未执行：" + ex.Message);
        }
    }
}
