using Microsoft.Win32;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>gpu.spoof.apply / gpu.spoof.driver-name.preview 的参数：要让游戏读到的显卡型号。</summary>
public sealed class GpuSpoofArgs
{
    public string Model { get; set; } = "";
}

/// <summary>
/// 显卡型号伪装状态。CurrentName 是驱动名称的当前值，OriginalName 是型号备份（没有备份时为 null），
/// Spoofed 表示当前值不同于备份的原型号；Target 只在预览时给出。
/// </summary>
public sealed record GpuSpoofStatus(bool Available, string Adapter, string CurrentName, string? OriginalName,
    bool Spoofed, string Detail, string? Target = null);

/// <summary>gpu.watch.evaluate 的结果：是否有伪装记录（Active），以及驱动名称是否仍是伪装值（Holds）。</summary>
public sealed record GpuSpoofWatch(bool Active, bool Holds, string Detail);

/// <summary>
/// 显卡型号伪装：改写默认游戏显卡在显示类驱动键（Control\Class\{4d36e968-…}\NNNN）中的 DriverDesc，
/// 即 Windows 报告给游戏的适配器名称。首次改写前把原名称记入 TweakBackupStore（型号备份），之后的
/// 改写保留最早的原值；恢复写回备份并删除记录。改写在驱动重新加载（重启设备或电脑）后生效。
/// </summary>
public static class GpuSpoofService
{
    private const string Hive = "HKLM";
    internal const string ValueName = "DriverDesc";
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\";

    internal static bool IsBackup(RegistryValueBackup backup) =>
        backup is { Hive: Hive, ValueName: ValueName } && backup.KeyPath.StartsWith(DisplayClassKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 与 NvEnvironmentInspection 读取驱动名称的规则一致，伪装后仍能认出这块显卡。
    /// </summary>
    public static string? Refuse(string? model) =>
        model?.Trim() is { Length: > 0 and <= 128 } name && !name.Any(c => char.IsControl(c) || c is '%' or '@')
            ? null : "显卡型号须为 1–128 个字符，且不含控制字符、% 或 @；未写入。";

    public static GpuSpoofStatus Status() => Evaluate(Locate(), TweakBackupStore.Default);

    public static GpuSpoofStatus Preview(string model)
    {
        var status = Status();
        var target = model.Trim();
        return status with
        {
            Target = target,
            Detail = !status.Available ? status.Detail
                : $"将把驱动名称「{status.CurrentName}」改为「{target}」；" + (status.OriginalName is { } original
                    ? $"原型号「{original}」已有备份，保持不变。" : $"写入前备份原型号「{status.CurrentName}」。")
                    + "重新加载显卡驱动后游戏读到新型号。",
        };
    }

    public static GpuSpoofWatch Watch()
    {
        var status = Status();
        return new(status.OriginalName is not null, status.Spoofed, status.OriginalName is null
            ? (status.Available ? "没有生效中的显卡伪装。" : status.Detail)
            : status.Spoofed ? $"伪装仍然成立：驱动名称为「{status.CurrentName}」。"
            : "驱动名称已回到原型号（如驱动更新或重装），伪装已失效；可重新伪装或恢复以清除型号备份。");
    }

    public static OperationResult Apply(string model)
    {
        if (Locate() is not { } driver) return OperationResult.Fail("未找到可伪装的 NVIDIA 显卡驱动项，未写入。");
        return Apply(TweakBackupStore.Default, driver.Key, model.Trim(), ReadName, WriteName);
    }

    internal static OperationResult Apply(TweakBackupStore store, string key, string model, Func<string, string?> read, Action<string, string> write)
    {
        bool wrote = false;
        try
        {
            var current = read(key) ?? throw new IOException("驱动名称不存在。");
            // 已有记录时 SaveStrict 保留最早的原值，重复伪装不会把伪装名当作原型号。
            store.SaveStrict(new RegistryValueBackup
            {
                Hive = Hive, KeyPath = key, ValueName = ValueName, ValueKind = RegistryValueKind.String,
                Data = current, CreatedAt = DateTimeOffset.Now,
            });
            wrote = true;
            write(key, model);
            return read(key) == model
                ? OperationResult.Ok($"已将显卡型号改为「{model}」，原型号已备份；重新加载显卡驱动后生效。")
                : new() { OutcomeUnknown = true, Message = "驱动名称回读与目标不符，请刷新核对。" };
        }
        catch (Exception ex)
        {
            return wrote ? new() { OutcomeUnknown = true, Message = "未能确认显卡型号写入结果：" + ex.Message }
                : OperationResult.Fail("未写入显卡型号：" + ex.Message);
        }
    }

    /// <summary>只写回驱动名称，不重新加载驱动。</summary>
    public static OperationResult RestoreName() => RestoreName(TweakBackupStore.Default, ReadName, WriteName);

    /// <summary>
    /// 每条型号备份写回各自的驱动键并回读，成功才删除记录；驱动键已不存在（显卡或驱动已移除）时只删除记录。
    /// </summary>
    internal static OperationResult RestoreName(TweakBackupStore store, Func<string, string?> read, Action<string, string> write)
    {
        var backups = store.GetAllStrict().Where(IsBackup).ToList();
        if (backups.Count == 0) return OperationResult.Skip("没有显卡型号备份，无需恢复。");
        var messages = new List<string>();
        bool ok = true;
        foreach (var backup in backups)
        {
            try
            {
                if (read(backup.KeyPath) is not null)
                {
                    write(backup.KeyPath, backup.Data);
                    if (read(backup.KeyPath) != backup.Data) throw new IOException("回读与原型号不符。");
                    messages.Add($"已恢复原型号「{backup.Data}」。");
                }
                else messages.Add("驱动项已不存在，只删除型号备份。");
                store.RemoveStrict(backup.Hive, backup.KeyPath, backup.ValueName);
            }
            catch (Exception ex) { ok = false; messages.Add($"原型号「{backup.Data}」未能确认恢复：{ex.Message}"); }
        }
        return ok ? OperationResult.Ok(string.Concat(messages)) : new() { OutcomeUnknown = true, Message = string.Concat(messages) };
    }

    /// <summary>恢复原型号并重新加载驱动。</summary>
    public static async Task<OperationResult> RestoreAsync()
    {
        var restored = RestoreName();
        if (!restored.Success || restored.IsSkipped) return restored;
        var reload = await ReloadAsync();
        return reload.Success ? OperationResult.Ok(restored.Message + reload.Message, reload.RequiresReboot)
            : OperationResult.Ok(restored.Message + "驱动未重新加载：" + reload.Message + "重启电脑后生效。", requiresReboot: true);
    }

    /// <summary>重启默认游戏显卡设备，让驱动读取新的驱动名称；屏幕会短暂黑屏。</summary>
    public static async Task<OperationResult> ReloadAsync()
    {
        var reading = new ShaderInspection().ReadDefaultGameDriver();
        if (reading.State != ShaderGpuDetectionState.DefaultNvidia || reading.PnpDeviceId.Length == 0)
            return OperationResult.Fail("未检测到 NVIDIA 显卡，未重新加载驱动。");
        var r = await SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), $"/restart-device \"{reading.PnpDeviceId}\"");
        // 3010：设备需要重启电脑才能完成重新加载。
        if (r.Code == 3010) return OperationResult.Ok("驱动需重启电脑后完成重新加载。", requiresReboot: true);
        if (r.Code != 0) return OperationResult.Fail($"重新加载显卡驱动失败（退出码 {r.Code}）：{r.StandardOutput.Trim()}");
        return OperationResult.Ok("已重新加载显卡驱动，驱动名称已按当前设置生效。");
    }

    internal static GpuSpoofStatus Evaluate((string Key, string Name)? adapter, TweakBackupStore store)
    {
        if (adapter is not { } driver) return new(false, "", "", null, false, "未检测到可伪装的 NVIDIA 显卡驱动项。");
        var original = store.GetStrict(Hive, driver.Key, ValueName)?.Data;
        bool spoofed = original is not null && original != driver.Name;
        return new(true, driver.Key, driver.Name, original, spoofed,
            spoofed ? $"显卡型号伪装为「{driver.Name}」，原型号「{original}」。" : $"显卡型号「{driver.Name}」，未伪装。");
    }

    private static (string Key, string Name)? Locate() =>
        NvEnvironmentInspection.ReadDisplayDriver(new ShaderInspection().ReadDefaultGameDriver(), NvEnvironmentInspection.ReadRegistryKey);

    internal static string? ReadName(string key)
    {
        using var driver = Registry.LocalMachine.OpenSubKey(key);
        return driver?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    private static void WriteName(string key, string value)
    {
        using var driver = Registry.LocalMachine.OpenSubKey(key, true) ?? throw new IOException("无法打开显卡驱动注册表项：" + key);
        driver.SetValue(ValueName, value, RegistryValueKind.String);
    }
}
