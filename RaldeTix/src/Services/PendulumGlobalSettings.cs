/*
 * Changes the GlobalTimerResolutionRequests DWORD under the kernel Session Manager key.
 * ConfigureAsync applies the release policy and an in-process gate, then passes the engine a
 * Windows environment. That environment supplies the preconditions, the reads, a backup, the
 * registry write and an on-disk record. The record is written to a temporary file and then moved
 * over the old one.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using RaldeTix.Inspection;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace RaldeTix.Services;

public static class PendulumGlobalSettings
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public static async Task<OperationResult> ConfigureAsync(PendulumGlobalArgs args, CancellationToken token)
    {
        // Only enabling is subject to the release policy; disabling passes regardless of it.
        if (args.Enabled && !ReleaseFeaturePolicy.PendulumEnabled)
            return OperationResult.Fail("当前公测版本未开放钟摆计划。");
        if (!await Gate.WaitAsync(0, token))
            return OperationResult.Fail("另一个全局精度设置正在执行。");
        // Here the token is passed to Task.Run, so a token canceled before the work starts skips
        // it.
        try { return await Task.Run(() => PendulumGlobalSettingsEngine.Configure(new WindowsPendulumGlobalEnvironment(), args), token); }
        finally { Gate.Release(); }
    }
}

internal sealed class WindowsPendulumGlobalEnvironment : IPendulumGlobalEnvironment
{
    /// <summary>
    /// Returns the first failing precondition as a message, or null when the change may go ahead;
    /// the engine calls it again just before writing. Build 22000 is the Windows 11 threshold.
    /// </summary>
    public string? Blocker()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            return "此设置仅用于 Windows 11；Windows 10 请使用实验兼容检测。";
        if (!ElevationHelper.IsElevated)
            return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
        if (OfflineModeGuard.BlocksNormalAutomation)
            return "恢复流程中，暂不能修改全局精度设置。";
        // A failure to detect the game counts as a blocker, never as permission.
        try { return DeltaForceLocator.IsGameRunning() ? "请退出三角洲后再修改全局精度设置。" : null; }
        catch { return "无法确认游戏状态，未修改全局精度设置。"; }
    }

    public PendulumGlobalStatus Read() => PendulumGlobalInspection.Read();
    public PendulumRegistryValue ReadValue() => PendulumGlobalInspection.ReadValue();
    public PendulumGlobalRecord? ReadRecord() => PendulumGlobalInspection.ReadRecord();

    public void Backup(PendulumRegistryValue original)
    {
        TweakBackupStore.Default.SaveStrict(new RegistryValueBackup
        {
            KeyPath = "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel",
            ValueName = "GlobalTimerResolutionRequests",
            ValueKind = original.Exists ? RegistryValueKind.DWord : RegistryValueKind.None,
            Data = original.Exists ? original.Value.ToString(CultureInfo.InvariantCulture) : "",
            CreatedAt = DateTimeOffset.UtcNow
        });
    }

    public void Write(bool enabled)
    {
        // Opens the 64-bit registry view explicitly, whatever the bitness of the process.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", true) ??
            throw new IOException("无法写入固定的全局精度配置键。");
        // Stores 1 or 0 as a DWORD; Flush asks the registry to commit the key before returning.
        key.SetValue("GlobalTimerResolutionRequests", enabled ? 1 : 0, RegistryValueKind.DWord);
        key.Flush();
    }

    public void Save(PendulumGlobalRecord record)
    {
        Directory.CreateDirectory(AppDataPaths.Root);
        var path = PendulumGlobalInspection.RecordPath;
        // Refuses to write when the data folder, or an existing record file, carries the
        // reparse-point attribute.
        if ((File.GetAttributes(AppDataPaths.Root) & FileAttributes.ReparsePoint) != 0 ||
            File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("全局精度记录目录或文件含链接。");
        // The unique temp name with CreateNew fails rather than overwrite a file. Flush(true)
        // pushes the data to disk before the move replaces the record.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, record);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
