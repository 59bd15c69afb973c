using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

/// <summary>
/// 虚拟内存配置：读写 Memory Management\PagingFiles。首次改动前把原值记入 TweakBackupStore，
/// RestoreOriginalAsync 按该记录逐字写回并复核；改动均需重启生效。
/// </summary>
public sealed class PagefileService : IPagefileService
{
    internal const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    internal const string ValueName = "PagingFiles";
    internal const string AutomaticEntry = @"?:\pagefile.sys";
    internal const int MinSizeMb = 16;
    internal const int MaxSizeMb = 1024 * 1024;
    private readonly TweakBackupStore _store;

    public PagefileService() : this(TweakBackupStore.Default) { }
    internal PagefileService(TweakBackupStore store) => _store = store;

    public bool HasOriginalBackup => _store.GetStrict("HKLM", KeyPath, ValueName) is not null;

    public Task<PagefileInfo> GetInfoAsync() => Task.Run(() => Describe(ReadEntries()));

    internal static string[] ReadEntries()
    {
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath) ?? throw new IOException("无法打开虚拟内存配置键。");
        return key.GetValue(ValueName) switch
        {
            string[] values => values.Where(v => v.Trim().Length > 0).ToArray(),
            string single => single.Trim().Length > 0 ? [single] : [],
            null => [],
            _ => throw new InvalidDataException("PagingFiles 类型异常。"),
        };
    }

    /// <summary>
    /// "?:\pagefile.sys" 表示所有驱动器自动管理；"X:\pagefile.sys 0 0" 为系统管理大小；其余为自定义初始/最大 MB。
    /// </summary>
    internal static PagefileInfo Describe(string[] entries)
    {
        bool automatic = entries.Any(e => e.Trim().StartsWith(AutomaticEntry, StringComparison.OrdinalIgnoreCase));
        var parts = entries.Select(e =>
        {
            var f = e.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var drive = f[0].Length >= 2 ? f[0][..2].ToUpperInvariant() : f[0];
            return f.Length >= 3 && f[1] != "0" ? $"{drive} {f[1]}–{f[2]} MB" : drive + " 系统管理";
        }).ToList();
        string summary = automatic ? "虚拟内存：自动管理所有驱动器。"
            : entries.Length == 0 ? "虚拟内存：未设置分页文件。"
            : "虚拟内存：" + string.Join("；", parts) + "。";
        return new PagefileInfo { AutomaticManaged = automatic, HasPagefile = automatic || entries.Length > 0, RawEntries = entries, Summary = summary };
    }

    /// <summary>
    /// 尺寸检查在任何读写之前：最小 16 MB，最大不小于最小且不超过 1 TB。
    /// </summary>
    internal static string? ValidateCustom(int minMb, int maxMb, char driveLetter)
    {
        if (driveLetter is < 'A' or > 'Z') return "盘符无效。";
        if (minMb < MinSizeMb || maxMb < minMb || maxMb > MaxSizeMb)
            return $"虚拟内存大小超出范围（最小 {MinSizeMb} MB，最大不小于最小且不超过 {MaxSizeMb} MB）。";
        return null;
    }

    public Task<OperationResult> SetCustomAsync(int minMb, int maxMb, char driveLetter) => Task.Run(() =>
    {
        if (ValidateCustom(minMb, maxMb, driveLetter) is { } error) return OperationResult.Fail(error);
        var drive = new DriveInfo(driveLetter + ":\\");
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed) return OperationResult.Fail($"{driveLetter}: 不是可用的本地固定磁盘。");
        return Write([$@"{driveLetter}:\pagefile.sys {minMb} {maxMb}"], $"已设置 {driveLetter}: 虚拟内存 {minMb}–{maxMb} MB，重启后生效。");
    });

    public Task<OperationResult> RestoreAutomaticAsync()
        => Task.Run(() => Write([AutomaticEntry], "已恢复为自动管理虚拟内存，重启后生效。"));

    public Task<OperationResult> RestoreOriginalAsync() => Task.Run(() =>
    {
        try
        {
            var backup = _store.GetStrict("HKLM", KeyPath, ValueName);
            if (backup is null) return OperationResult.Skip("没有虚拟内存原配置备份。");
            var original = backup.ValueKind == RegistryValueKind.None ? []
                : JsonSerializer.Deserialize<string[]>(backup.Data) ?? throw new InvalidDataException("虚拟内存原配置备份损坏。");
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: true) ?? throw new IOException("无法打开虚拟内存配置键。"))
            {
                if (backup.ValueKind == RegistryValueKind.None) key.DeleteValue(ValueName, throwOnMissingValue: false);
                else key.SetValue(ValueName, original, RegistryValueKind.MultiString);
            }
            if (!ReadEntries().SequenceEqual(original.Where(v => v.Trim().Length > 0)))
                return new OperationResult { OutcomeUnknown = true, Message = "虚拟内存原配置写回后复核不一致，备份保留。" };
            _store.RemoveStrict("HKLM", KeyPath, ValueName);
            return OperationResult.Ok("已还原虚拟内存原配置，重启后生效。", requiresReboot: true);
        }
        catch (Exception ex) { return OperationResult.Fail("还原虚拟内存原配置失败，备份保留：" + ex.Message); }
    });

    private OperationResult Write(string[] entries, string message)
    {
        bool attempted = false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: true) ?? throw new IOException("无法打开虚拟内存配置键。");
            var kind = key.GetValue(ValueName) is null ? RegistryValueKind.None : key.GetValueKind(ValueName);
            // 原值只在第一次改动前记录；已有记录时保留最初的原配置。
            _store.SaveStrict(new RegistryValueBackup
            {
                Hive = "HKLM", KeyPath = KeyPath, ValueName = ValueName, ValueKind = kind,
                Data = kind == RegistryValueKind.None ? "" : JsonSerializer.Serialize(ReadEntries()), CreatedAt = DateTimeOffset.Now,
            });
            attempted = true;
            key.SetValue(ValueName, entries, RegistryValueKind.MultiString);
            return ReadEntries().SequenceEqual(entries)
                ? OperationResult.Ok(message, requiresReboot: true)
                : new OperationResult { OutcomeUnknown = true, Message = "虚拟内存配置写入后复核不一致，原配置备份保留。" };
        }
        catch (Exception ex)
        {
            return attempted ? new OperationResult { OutcomeUnknown = true, Message = "虚拟内存配置写入未完成：" + ex.Message }
                : OperationResult.Fail("虚拟内存配置未修改：" + ex.Message);
        }
    }
}
