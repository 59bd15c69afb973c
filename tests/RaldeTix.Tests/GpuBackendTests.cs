using System.Text.Json;
using RaldeTix.Backend.Gpu;
using RaldeTix.Backends;
using RaldeTix.Services;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The gpu backend's input refusals, the driver-settings policy as it writes a profile, and the backup-then-restore rules of driver settings and the model spoof.</summary>
public sealed class GpuBackendTests
{
    private const uint SrPreset = 283385331, SrOverride = 283385345, AnisoLevel = 270426537, AnisoMode = 282245910;

    private static Task<BackendResult> Invoke(string command, object args) =>
        GpuCommands.Options.Handlers[command](new BackendCommandContext(command,
            JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions), Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None, _ => { }));

    private static TweakBackupStore FreshStore()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        return TweakBackupStore.Default;
    }

    /// <summary>A driver profile in memory: a stored value is a user override.</summary>
    private sealed class Profile : INvDrsProfile
    {
        public readonly Dictionary<uint, uint> Values = [];
        public int Saves;
        public (bool Exists, uint Value) Read(uint id) => Values.TryGetValue(id, out var v) ? (true, v) : (false, 0);
        public void Write(uint id, uint? value) { if (value is { } v) Values[id] = v; else Values.Remove(id); }
        public void Save() => Saves++;
    }

    [Fact]
    public async Task Handlers_refuse_invalid_input_before_any_change()
    {
        foreach (var (command, args, reason) in new (string, object, string)[]
        {
            ("gpu.driver.apply", new NvDriverApplyArgs { Changes = [new() { Id = 1, Value = 1 }] }, "不允许写入设置 0x00000001"),
            ("gpu.driver.apply", new NvDriverApplyArgs { Changes = [new() { Id = 983226, Value = 1 }, new() { Id = 784929, Value = 2 }] }, "不能同时开启"),
            ("gpu.driver.lock", new { }, "缺少 readOnly"),
            ("gpu.dlss-indicator.set", new { enabled = "yes" }, "缺少 enabled"),
            ("gpu.nv-display-container.change", new NvDisplayContainerChange(true, ""), "缺少状态指纹"),
            ("gpu.shader-cache.apply", new NvShaderCacheArgs { Scope = "all" }, "不在可选列表内"),
            ("gpu.shader-cache.apply", new NvShaderCacheArgs { Scope = "game", Value = 300 }, "不在可选列表内"),
            ("gpu.spoof.apply", new GpuSpoofArgs { Model = "  " }, "显卡型号须为"),
            ("gpu.spoof.driver-name.preview", new GpuSpoofArgs { Model = "RTX %s" }, "显卡型号须为"),
            ("gpu.reconcile", new RecoverArgs { Scope = "everything" }, "未知核对范围"),
            ("gpu.recover", new RecoverArgs { Scope = "dlss-indicator" }, "未知恢复范围"),
        })
        {
            var result = await Invoke(command, args);
            Assert.Equal((BackendItemStatuses.Failed, command), (result.Status, result.Code));
            Assert.Contains(reason, result.Message);
        }
    }

    [Fact]
    public void Apply_expands_companions_records_originals_and_read_projects_linked_pairs()
    {
        var store = FreshStore();
        var profile = new Profile();
        profile.Values[SrPreset] = 6;

        var result = NvDriverSettingsService.Apply(profile, store, [(SrPreset, 11), (AnisoLevel, 8)]);

        Assert.True(result.Success, result.Message);
        // A non-default preset switches its override on, and an anisotropy level sets the user mode.
        Assert.Equal(new Dictionary<uint, uint> { [SrPreset] = 11, [SrOverride] = 1, [AnisoLevel] = 8, [AnisoMode] = 1 }, profile.Values);
        Assert.Equal(1, profile.Saves);
        var backups = store.GetAllStrict().Where(NvDriverSettingsService.IsBackup).ToDictionary(b => b.ValueName, b => b.Data);
        Assert.Equal(new Dictionary<string, string> { ["283385331"] = "6", ["283385345"] = "", ["270426537"] = "", ["282245910"] = "" }, backups);

        // A level whose mode was changed elsewhere is shown as not matching, not as the raw level.
        profile.Values[AnisoMode] = 0;
        var read = NvDriverSettingsService.Read(profile);
        Assert.Equal(NvDriverSettingPolicy.RebarV1NotSpecified, read[AnisoLevel].Value);
        Assert.Equal((true, 11u), (read[SrPreset].HasOverride, read[SrPreset].Value));
        Assert.False(read.ContainsKey(SrOverride));
    }

    [Fact]
    public void Driver_restore_puts_back_the_first_recorded_originals_and_only_then_forgets_them()
    {
        var store = FreshStore();
        var profile = new Profile();
        profile.Values[SrPreset] = 6;
        Assert.True(NvDriverSettingsService.Apply(profile, store, [(SrPreset, 11)]).Success);
        Assert.True(NvDriverSettingsService.Apply(profile, store, [(SrPreset, 13)]).Success);

        var failing = new FailingSave(profile);
        var unknown = NvDriverSettingsService.Restore(failing, store);
        Assert.True(unknown.OutcomeUnknown);
        Assert.Equal(2, store.GetAllStrict().Count(NvDriverSettingsService.IsBackup));

        var restored = NvDriverSettingsService.Restore(profile, store);
        Assert.True(restored.Success, restored.Message);
        // The preset gets its value from before the first apply; the override it switched on had none and is deleted.
        Assert.Equal(new Dictionary<uint, uint> { [SrPreset] = 6 }, profile.Values);
        Assert.Empty(store.GetAllStrict());
        Assert.True(NvDriverSettingsService.Restore(profile, store).IsSkipped);
    }

    private sealed class FailingSave(Profile inner) : INvDrsProfile
    {
        public (bool Exists, uint Value) Read(uint id) => inner.Read(id);
        public void Write(uint id, uint? value) { }
        public void Save() => throw new InvalidOperationException("保存驱动配置数据库失败");
    }

    [Fact]
    public void Spoof_keeps_the_first_model_backup_and_restore_puts_it_back()
    {
        var store = FreshStore();
        const string key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0001";
        const string gone = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0007";
        var registry = new Dictionary<string, string> { [key] = "NVIDIA GeForce RTX 3060", [gone] = "NVIDIA GeForce GTX 1060" };
        string? Read(string k) => registry.GetValueOrDefault(k);
        void Write(string k, string v) => registry[k] = v;

        Assert.True(GpuSpoofService.Apply(store, key, "NVIDIA GeForce RTX 4090", Read, Write).Success);
        Assert.True(GpuSpoofService.Apply(store, key, "NVIDIA GeForce RTX 5090", Read, Write).Success);
        Assert.True(GpuSpoofService.Apply(store, gone, "NVIDIA GeForce RTX 4090", Read, Write).Success);
        registry.Remove(gone);
        var status = GpuSpoofService.Evaluate((key, registry[key]), store);
        Assert.Equal(("NVIDIA GeForce RTX 3060", true), (status.OriginalName, status.Spoofed));

        var restored = GpuSpoofService.RestoreName(store, Read, Write);

        Assert.True(restored.Success, restored.Message);
        Assert.Equal("NVIDIA GeForce RTX 3060", registry[key]);
        // An adapter key that no longer exists is not recreated; only its record goes.
        Assert.False(registry.ContainsKey(gone));
        Assert.Empty(store.GetAllStrict());
        Assert.False(GpuSpoofService.Evaluate((key, registry[key]), store).Spoofed);
    }
}
