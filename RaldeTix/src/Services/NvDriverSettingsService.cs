using System.Globalization;
using Microsoft.Win32;
using RaldeTix.Inspection;
using RaldeTix.Native;

namespace RaldeTix.Services;

/// <summary>一个驱动配置中按设置 ID 读写的 DWORD 设置；Write 的 null 删除覆盖（恢复驱动默认）。</summary>
internal interface INvDrsProfile
{
    (bool Exists, uint Value) Read(uint id);
    void Write(uint id, uint? value);
    void Save();
}

/// <summary>gpu.driver.status 的结果：N 卡环境、驱动分支与三角洲配置是否存在（NVAPI 不可用时为 null）。</summary>
public sealed record GpuDriverStatus(NvGpuEnvironmentInfo Environment, NvidiaDriverSeriesStatus Series, bool? GameProfile, string Detail);

/// <summary>gpu.driver.lock 的参数：true 设为只读，false 解除只读。</summary>
public sealed class NvDrsLockArgs
{
    public bool ReadOnly { get; set; }
}

/// <summary>gpu.shader-cache.apply 的参数：范围 global 或 game；Value 为 null = 驱动默认。</summary>
public sealed class NvShaderCacheArgs
{
    public string Scope { get; set; } = "";
    public uint? Value { get; set; }
}

/// <summary>
/// gpu 后端的 N 卡驱动设置：三角洲配置的读取，按 NvDriverSettingPolicy 展开后写入，原值备份与恢复，
/// 配置重置、数据库只读锁定和着色器缓存大小。原值记在 TweakBackupStore（Hive "State"，键 NvDrs，
/// 值名为设置 ID）；首次记录的原值不被后续写入覆盖，恢复只写回这些原值。
/// </summary>
public static class NvDriverSettingsService
{
    private const string BackupHive = "State";
    private const string BackupKey = "NvDrs";

    /// <summary>
    /// Matches only entries this service saved, so Restore never picks up other backups held in the
    /// same store.
    /// </summary>
    internal static bool IsBackup(RegistryValueBackup backup) => backup is { Hive: BackupHive, KeyPath: BackupKey };

    public static async Task<GpuDriverStatus> StatusAsync()
    {
        var environment = await NvEnvironmentInspection.ReadAsync();
        var series = await NvidiaDriverSeriesInspection.ReadAsync();
        // Stays null when the driver database cannot be opened, so "unknown" stays distinct from
        // "no profile".
        bool? profile = null;
        string detail;
        try
        {
            using var session = NvDrsSession.Open();
            // With create: false this is only a lookup, so reading the status never creates the
            // game profile.
            profile = session.Game(create: false) is not null;
            detail = profile == true ? "三角洲已有驱动配置。" : "三角洲尚无专用驱动配置，首次写入时新建。";
        }
        catch (Exception ex) { detail = ex.Message; }
        return new(environment, series, profile,
            $"NVIDIA 驱动：{NvDriverSettingPolicy.FormatDriver(environment.DriverVersion)}；{detail}");
    }

    /// <summary>三角洲配置中目录设置的当前值（经 Project 投影）；没有配置时全部为驱动默认。</summary>
    public static Dictionary<uint, NvSettingValueDto> ReadGameSettings()
    {
        using var session = NvDrsSession.Open();
        return Read(session.Game(create: false));
    }

    internal static Dictionary<uint, NvSettingValueDto> Read(INvDrsProfile? profile) =>
        NvDriverSettingPolicy.Project(ReadRaw(profile))
            .ToDictionary(p => p.Key, p => new NvSettingValueDto { HasOverride = p.Value.Exists, Value = p.Value.Value });

    private static Dictionary<uint, (bool Exists, uint Value)> ReadRaw(INvDrsProfile? profile) =>
        NvDriverSettingPolicy.ReadIds.Distinct().ToDictionary(id => id, id => profile?.Read(id) ?? (false, 0u));

    /// <summary>校验不通过时不打开驱动数据库，直接拒绝。</summary>
    public static OperationResult Apply(NvDriverApplyArgs args)
    {
        var changes = args.Changes.Select(c => (c.Id, c.Value)).ToList();
        var driver = NvShaderInspection.ReadDriverVersion();
        // Validation runs before the session is opened, so a refused change never creates the game
        // profile.
        if (NvDriverSettingPolicy.Validate(changes, driver, args.RebarWarningAccepted) is { } refused)
            return OperationResult.Fail(refused);
        return WithGame(create: true, game => Apply(game, TweakBackupStore.Default, changes));
    }

    /// <summary>
    /// 按依赖展开，先记录每个待写设置的原值再写入、保存并回读。
    /// </summary>
    internal static OperationResult Apply(INvDrsProfile profile, TweakBackupStore store, IReadOnlyList<(uint SettingId, uint? Value)> changes)
    {
        List<(uint SettingId, uint? Value)> expanded;
        try
        {
            // Expand can add dependent settings. Backups and writes cover the expanded list, not
            // only the requested changes.
            expanded = NvDriverSettingPolicy.Expand(changes, ReadRaw(profile));
            foreach (var (id, _) in expanded)
            {
                // A missing override is saved as ValueKind None with empty data. Restore maps that
                // back to null, which deletes the override.
                var (exists, value) = profile.Read(id);
                // Every backup is saved before the first write, so a failure here leaves the
                // driver settings untouched.
                store.SaveStrict(new RegistryValueBackup
                {
                    Hive = BackupHive, KeyPath = BackupKey, ValueName = id.ToString(CultureInfo.InvariantCulture),
                    ValueKind = exists ? RegistryValueKind.DWord : RegistryValueKind.None,
                    Data = exists ? value.ToString(CultureInfo.InvariantCulture) : "", CreatedAt = DateTimeOffset.Now,
                });
            }
        }
        catch (Exception ex) { return OperationResult.Fail("原值未能记录，未写入任何设置：" + ex.Message); }
        return Write(profile, expanded, $"已写入并核验 {expanded.Count} 项 N 卡设置，原值已备份。");
    }

    public static OperationResult Restore() => WithGame(create: true, game => Restore(game, TweakBackupStore.Default));

    /// <summary>写回记录的原值；回读确认后才删除记录，未确认时保留以便再次恢复。</summary>
    internal static OperationResult Restore(INvDrsProfile profile, TweakBackupStore store)
    {
        var backups = store.GetAllStrict().Where(IsBackup).ToList();
        if (backups.Count == 0) return OperationResult.Skip("没有 N 卡设置原值备份，无需恢复。");
        // Value names are decimal setting IDs written with the invariant culture, and they are
        // parsed back the same way.
        var result = Write(profile, [.. backups.Select(b => (uint.Parse(b.ValueName, CultureInfo.InvariantCulture),
                b.ValueKind == RegistryValueKind.None ? (uint?)null : uint.Parse(b.Data, CultureInfo.InvariantCulture)))],
            $"已恢复 {backups.Count} 项 N 卡设置原值。");
        // Records are removed only after every value reads back as written. A partial restore
        // keeps them for another attempt.
        if (result.Success)
            foreach (var backup in backups) store.RemoveStrict(backup.Hive, backup.KeyPath, backup.ValueName);
        return result;
    }

    /// <summary>
    /// With create: false, a missing profile gives Skip from WithGame and nothing is reset.
    /// </summary>
    public static OperationResult ResetGameProfile() => WithGame(create: false, game =>
    {
        try
        {
            // Going by the messages, true means the profile was deleted and false means it was
            // reset to the driver preset.
            var removed = game.RestoreDefault();
            game.Save();
            return OperationResult.Ok(removed ? "已删除三角洲专用配置，恢复驱动默认。" : "已将三角洲配置重置为驱动预设。");
        }
        catch (Exception ex) { return new() { OutcomeUnknown = true, Message = "未能确认三角洲配置重置结果：" + ex.Message }; }
    });

    public static OperationResult SetDrsFilesReadOnly(bool readOnly) =>
        SetReadOnly([.. NvEnvironmentInspection.DrsFiles().Where(File.Exists)], readOnly);

    internal static OperationResult SetReadOnly(IReadOnlyList<string> files, bool readOnly)
    {
        if (files.Count == 0) return OperationResult.Fail("未找到 NVIDIA 驱动配置数据库文件，未改动。");
        foreach (var file in files)
        {
            var attributes = File.GetAttributes(file);
            // Only the read-only bit is toggled; all other attributes are kept.
            File.SetAttributes(file, readOnly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
        }
        // Each file's attribute is read back, so a change that did not take effect is reported by
        // path.
        var wrong = files.Where(f => ((File.GetAttributes(f) & FileAttributes.ReadOnly) != 0) != readOnly).ToList();
        return wrong.Count > 0
            ? OperationResult.Fail("只读属性回读不符：" + string.Join("、", wrong))
            : OperationResult.Ok(readOnly ? "已将驱动配置数据库设为只读，驱动和其他工具将无法改写 N 卡设置。" : "已解除驱动配置数据库只读。");
    }

    /// <summary>
    /// global 改全局与全局基础配置，game 改三角洲配置；写入前的原值记入日志。
    /// </summary>
    public static OperationResult SetShaderCacheSize(string scope, uint? value)
    {
        if (!NvShaderCacheChoices.IsValid(scope, value)) return OperationResult.Fail("着色器缓存范围或大小不在可选列表内，未写入。");
        NvDrsSession session;
        try { session = NvDrsSession.Open(); }
        catch (Exception ex) { return OperationResult.Fail(ex.Message); }
        using (session)
        {
            IReadOnlyList<(string Scope, NvDrsSession.Profile Profile)> profiles;
            try
            {
                // For game, the profile is created only when a value is being set. Clearing to the
                // driver default on a missing profile yields an empty list and a Skip.
                profiles = scope == "global" ? session.GlobalProfiles()
                    : session.Game(create: value is not null) is { } game ? [("三角洲程序设置", game)] : [];
            }
            catch (Exception ex) { return OperationResult.Fail(ex.Message + " 未写入。"); }
            if (profiles.Count == 0) return OperationResult.Skip("三角洲没有专用配置，已沿用全局设置。");
            try
            {
                // Every old value is logged before any write, so a failed read aborts with nothing
                // changed.
                foreach (var (name, profile) in profiles)
                {
                    var (exists, old) = profile.Read(NvShaderInspection.ShaderDiskCacheSizeId);
                    Log.Info($"着色器缓存大小写入前：{name}={(exists ? $"0x{old:X8}" : "驱动默认")}；目标={(value is { } v ? $"0x{v:X8}" : "驱动默认")}");
                }
            }
            catch (Exception ex) { return OperationResult.Fail("原值读取失败，未写入：" + ex.Message); }
            var done = new List<string>();
            foreach (var (name, profile) in profiles)
            {
                // Each profile is written, saved and verified on its own, in list order.
                var result = Write(profile, [(NvShaderInspection.ShaderDiskCacheSizeId, value)], name + "已写入并核验。");
                // 前一配置已写入时，后一配置的失败也不能当作未改动。
                if (!result.Success)
                    return new() { OutcomeUnknown = result.OutcomeUnknown || done.Count > 0, Message = string.Concat(done) + name + "：" + result.Message };
                done.Add(result.Message);
            }
            return OperationResult.Ok(string.Concat(done));
        }
    }

    private static OperationResult WithGame(bool create, Func<NvDrsSession.Profile, OperationResult> action)
    {
        NvDrsSession session;
        try { session = NvDrsSession.Open(); }
        catch (Exception ex) { return OperationResult.Fail(ex.Message); }
        using (session)
        {
            NvDrsSession.Profile? game;
            try { game = session.Game(create); }
            catch (Exception ex) { return OperationResult.Fail(ex.Message + " 未写入。"); }
            // A null profile returns Skip without calling the action.
            return game is null ? OperationResult.Skip("三角洲没有专用驱动配置，无需处理。") : action(game);
        }
    }

    /// <summary>写入并保存后逐项回读；写入开始后出错时结果为未知，不能当作未写入。</summary>
    private static OperationResult Write(INvDrsProfile profile, IReadOnlyList<(uint SettingId, uint? Value)> changes, string done)
    {
        bool wrote = false;
        try
        {
            // wrote is set before each Write, so an exception even on the first write reports an
            // unknown outcome.
            foreach (var (id, value) in changes) { wrote = true; profile.Write(id, value); }
            profile.Save();
            // A set value must read back equal; a null change must leave no override. For example,
            // writing null and then reading Exists = true counts as a mismatch and is listed as
            // 8-digit hex.
            var wrong = changes.Where(c => profile.Read(c.SettingId) is var now && (c.Value is { } v ? now.Value != v : now.Exists))
                .Select(c => $"0x{c.SettingId:X8}").ToList();
            return wrong.Count == 0 ? OperationResult.Ok(done)
                : new() { OutcomeUnknown = true, Message = "保存后回读不符：" + string.Join("、", wrong) + "。请刷新核对，不要重复提交。" };
        }
        catch (Exception ex)
        {
            return wrote
                ? new() { OutcomeUnknown = true, Message = "未能确认 N 卡设置保存结果：" + ex.Message + " 请刷新核对，不要重复提交。" }
                : OperationResult.Fail("未写入任何设置：" + ex.Message);
        }
    }
}
