using Microsoft.Win32;
using RaldeTix.Services;
using Xunit;

namespace RaldeTix.Tests;

public sealed class ServicesModelTests
{
    /// <summary>
    /// Shared folder; each test isolates itself with a fresh Guid under it.
    /// </summary>
    private static string TempRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldetix-tests")).FullName;

    private static RegistryValueBackup Mouse(string data) => new()
    {
        Hive = "HKCU", KeyPath = @"Control Panel\Mouse", ValueName = "MouseSpeed",
        ValueKind = RegistryValueKind.String, Data = data, CreatedAt = DateTimeOffset.UnixEpoch
    };

    [Fact]
    public void TweakBackupStore_keeps_the_first_original_reads_it_back_and_removes_it()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(TempRoot(), Guid.NewGuid());
        var store = TweakBackupStore.Default;
        store.SaveStrict(Mouse("1"));
        // A second strict save keeps the first original, "1".
        store.SaveStrict(Mouse("0"));
        // Lookups ignore the case of hive, key and value name.
        var saved = store.GetStrict("hkcu", @"control panel\mouse", "mousespeed");
        Assert.Equal("1", saved?.Data);
        Assert.Equal(TweakBackupStore.MakeId("HKCU", @"Control Panel\Mouse", "MouseSpeed"), saved?.Id);
        Assert.Single(store.GetAllStrict());
        // The plain Save replaces the backup, unlike SaveStrict.
        store.Save(Mouse("0"));
        Assert.Equal("0", store.Get("HKCU", @"Control Panel\Mouse", "MouseSpeed")?.Data);
        store.RemoveStrict("HKCU", @"Control Panel\Mouse", "MouseSpeed");
        Assert.Empty(store.GetAllStrict());
    }

    [Fact]
    public void TweakBackupStore_never_takes_a_damaged_file_for_no_backup()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(TempRoot(), Guid.NewGuid());
        var store = TweakBackupStore.Default;
        var file = Path.Combine(AppDataPaths.Root, "tweak_backup.json");
        File.WriteAllText(file, "{broken");
        Assert.ThrowsAny<Exception>(() => store.GetStrict("HKCU", @"Control Panel\Mouse", "MouseSpeed"));
        Assert.ThrowsAny<Exception>(() => store.SaveStrict(Mouse("1")));
        // The lenient read treats a damaged file as no backup, and the strict calls leave the file
        // as it was.
        Assert.Null(store.Get("HKCU", @"Control Panel\Mouse", "MouseSpeed"));
        Assert.Equal("{broken", File.ReadAllText(file));
    }

    [Fact]
    public void AppSettingsStore_reads_back_what_it_saved_and_hands_out_copies()
    {
        var path = Path.Combine(TempRoot(), Guid.NewGuid().ToString("N"), "settings.json");
        var scan = DateTimeOffset.UtcNow;
        AppSettingsStore.UpdateRequired(path, s =>
        {
            s.UpdateServer = UpdateServer.Github;
            s.FrameGameCpuPriority = FrameCpuPriority.High;
            s.OptimalClockScanUtc = scan;
            s.TimerIgnoreExtraProcesses = ["a.exe"];
        });
        var read = AppSettingsStore.ReadRequired(path);
        Assert.Equal(UpdateServer.Github, read.UpdateServer);
        Assert.Equal(FrameCpuPriority.High, read.FrameGameCpuPriority);
        Assert.Equal(scan, read.OptimalClockScanUtc);
        // Read hands out a copy, so changing the list changes nothing saved.
        AppSettingsStore.Read(path).TimerIgnoreExtraProcesses!.Add("b.exe");
        Assert.Equal(["a.exe"], AppSettingsStore.Read(path).TimerIgnoreExtraProcesses!);
    }

    [Fact]
    public void AppSettingsStore_refuses_to_take_a_damaged_file_for_defaults_when_required()
    {
        var path = Path.Combine(TempRoot(), Guid.NewGuid().ToString("N") + ".json");
        // JSON null must fail the required calls, while the lenient read falls back to defaults.
        File.WriteAllText(path, "null");
        Assert.Throws<IOException>(() => AppSettingsStore.ReadRequired(path));
        Assert.Throws<IOException>(() => AppSettingsStore.UpdateRequired(path, s => s.FrameModeActive = true));
        Assert.False(AppSettingsStore.Read(path).FrameModeActive);
        Assert.Equal("null", File.ReadAllText(path));
    }
}
