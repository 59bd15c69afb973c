using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 一个受管理的注册表值：写入前把原值（不存在时记 None）存入 TweakBackupStore，恢复时逐字写回并复核后删除记录。
/// </summary>
internal sealed record RegistryTweak(string Hive, string KeyPath, string ValueName, object Value, RegistryValueKind Kind)
{
    /// <summary>
    /// Any hive other than "HKCU" maps to HKLM.
    /// </summary>
    private RegistryKey Root => Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;

    internal object? Read()
    {
        using var key = Root.OpenSubKey(KeyPath);
        // Unexpanded, so REG_EXPAND_SZ data is compared and saved as stored, not with variables
        // resolved.
        return key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    internal bool IsApplied() => Same(Read(), Value);

    private static bool Same(object? current, object? expected) => (current, expected) switch
    {
        (string[] a, string[] b) => a.SequenceEqual(b),
        (int a, int b) => a == b,
        _ => Equals(current?.ToString(), expected?.ToString()),
    };

    /// <summary>owner 不为空时，同一值的多个所有者共用一条原值记录（见 TweakBackupStore.Release）。</summary>
    internal void Apply(TweakBackupStore store, string? owner = null)
    {
        // CreateSubKey also creates a missing key.
        using var key = Root.CreateSubKey(KeyPath, writable: true) ?? throw new IOException("无法打开 " + Hive + "\\" + KeyPath);
        var current = key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // None records that the value did not exist, and Restore then deletes it instead of
        // writing it.
        var kind = current is null ? RegistryValueKind.None : key.GetValueKind(ValueName);
        // The backup is saved before SetValue, so a failed write or failed check still leaves the
        // original on record.
        store.SaveStrict(new RegistryValueBackup
        {
            Hive = Hive, KeyPath = KeyPath, ValueName = ValueName, ValueKind = kind,
            Data = Encode(current, kind), CreatedAt = DateTimeOffset.Now, Owners = owner is null ? [] : [owner],
        });
        key.SetValue(ValueName, Value, Kind);
        if (!IsApplied()) throw new IOException($"{ValueName} 写入后复核不一致。");
    }

    /// <summary>没有备份（或另一所有者仍在使用该值）时返回 false（不猜测默认值）；恢复并复核后删除备份。</summary>
    internal bool Restore(TweakBackupStore store, string? owner = null)
    {
        var backup = owner is null ? store.GetStrict(Hive, KeyPath, ValueName) : store.Release(Hive, KeyPath, ValueName, owner);
        if (backup is null) return false;
        using (var key = Root.CreateSubKey(KeyPath, writable: true) ?? throw new IOException("无法打开 " + Hive + "\\" + KeyPath))
        {
            if (backup.ValueKind == RegistryValueKind.None) key.DeleteValue(ValueName, throwOnMissingValue: false);
            else key.SetValue(ValueName, Decode(backup.Data, backup.ValueKind), backup.ValueKind);
        }
        var restored = Read();
        // A mismatch throws before RemoveStrict, so the backup stays for another attempt.
        if (backup.ValueKind == RegistryValueKind.None ? restored is not null : !Same(restored, Decode(backup.Data, backup.ValueKind)))
            throw new IOException($"{ValueName} 恢复后复核不一致，备份保留。");
        store.RemoveStrict(Hive, KeyPath, ValueName);
        return true;
    }

    internal bool HasBackup(IEnumerable<RegistryValueBackup> all)
        => all.Any(b => b.Id.Equals(TweakBackupStore.MakeId(Hive, KeyPath, ValueName), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Text form for the backup. DWord 10 becomes "10", MultiString a JSON array, Binary Base64,
    /// None an empty string.
    /// </summary>
    internal static string Encode(object? value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.None => "",
        RegistryValueKind.MultiString => System.Text.Json.JsonSerializer.Serialize((string[])value!),
        RegistryValueKind.Binary => Convert.ToBase64String((byte[])value!),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Inverse of Encode. String-like kinds return data unchanged.
    /// </summary>
    internal static object Decode(string data, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => int.Parse(data, System.Globalization.CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(data, System.Globalization.CultureInfo.InvariantCulture),
        RegistryValueKind.MultiString => System.Text.Json.JsonSerializer.Deserialize<string[]>(data) ?? [],
        RegistryValueKind.Binary => Convert.FromBase64String(data),
        _ => data,
    };
}
