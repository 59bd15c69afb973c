/*
 * Finds Delta Force client executables and toggles the per-user Windows compatibility flag that
 * disables fullscreen optimizations for one of them. Before appending the flag, disabling records
 * the prior registry value in TweakBackupStore, once. Restoring prefers that backup: it writes the
 * value back, or deletes it when none existed, then drops the backup. Without a backup, restoring
 * only strips the flag from the current value. The disable and restore methods catch exceptions,
 * log them and return a failed OperationResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RaldeTix.Services;

public static class GameCompatibilityService
{
    public static IReadOnlyList<string> ResolveGameExePaths()
    {
        var results = new List<string>();
        // Each root adds at most one path: the first candidate that exists. The root itself is
        // checked before a nested DeltaForce folder.
        foreach (var root in DeltaForceLocator.FindRoots())
        {
            foreach (var candidate in new[]
            {
                Path.Combine(root, "Binaries", "Win64", "DeltaForceClient-Win64-Shipping.exe"),
                Path.Combine(root, "DeltaForce", "Binaries", "Win64", "DeltaForceClient-Win64-Shipping.exe"),
            })
            {
                if (File.Exists(candidate)) { results.Add(candidate); break; }
            }
        }
        // Two roots can resolve to the same file, so duplicates are dropped ignoring case.
        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns null when no executable was found.
    /// </summary>
    public static string? ResolveGameExePath() => ResolveGameExePaths().FirstOrDefault();

    public static bool IsFullscreenOptimizationsDisabled(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        try
        {
            // The key is opened read-only. A missing key leaves key null, so the result is false.
            using var key = Registry.CurrentUser.OpenSubKey(LayersKeyPath, false);
            var current = key?.GetValue(exePath) as string;
            // The flag is found as a substring, so it is detected among other flags in the same
            // value.
            return !string.IsNullOrEmpty(current) && current.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any registry failure is reported as not disabled rather than thrown.
            return false;
        }
    }

    public static OperationResult DisableFullscreenOptimizations(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return OperationResult.Fail("游戏 EXE 路径为空。");
        if (!File.Exists(exePath)) return OperationResult.Fail("游戏主程序不存在：" + exePath);
        try
        {
            // CreateSubKey opens the key, or creates it when missing.
            using var key = Registry.CurrentUser.CreateSubKey(LayersKeyPath, writable: true);
            if (key is null) return OperationResult.Fail("无法打开注册表 Layers 键。");
            var original = key.GetValue(exePath) as string;
            // If the flag is already present, this returns success without writing a value or a
            // backup.
            if (!string.IsNullOrEmpty(original) && original.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase))
                return OperationResult.Ok("已处于禁用全屏优化状态。");
            var store = TweakBackupStore.Default;
            var id = TweakBackupStore.MakeId("HKCU", LayersKeyPath, exePath);
            // A backup is saved only if none exists for this value, so the value from before the
            // first change is kept. Kind None records that no value existed, so restoring deletes
            // it instead of writing an empty string.
            if (store.Get("HKCU", LayersKeyPath, exePath) is null)
                store.Save(new RegistryValueBackup
                {
                    Id = id,
                    Hive = "HKCU",
                    KeyPath = LayersKeyPath,
                    ValueName = exePath,
                    ValueKind = original is null ? RegistryValueKind.None : RegistryValueKind.String,
                    Data = original ?? "",
                    CreatedAt = DateTimeOffset.Now,
                });
            // With no prior value the result is "~ DISABLEDXMAXIMIZEDWINDOWEDMODE". Otherwise the
            // flag is appended, e.g. "~ HIGHDPIAWARE" becomes "~ HIGHDPIAWARE
            // DISABLEDXMAXIMIZEDWINDOWEDMODE".
            var next = string.IsNullOrEmpty(original) ? DisableFsoValue : original + " DISABLEDXMAXIMIZEDWINDOWEDMODE";
            key.SetValue(exePath, next, RegistryValueKind.String);
            Log.Info($"游戏兼容性：已禁用全屏优化 {exePath}（原值：{original ?? "(空)"}）");
            return OperationResult.Ok("已禁用全屏优化，下次启动游戏生效。");
        }
        catch (Exception ex)
        {
            Log.Error("游戏兼容性：禁用全屏优化失败", ex);
            return OperationResult.Fail("禁用全屏优化失败：" + ex.Message);
        }
    }

    public static OperationResult RestoreFullscreenOptimizations(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return OperationResult.Fail("游戏 EXE 路径为空。");
        try
        {
            var store = TweakBackupStore.Default;
            var backup = store.Get("HKCU", LayersKeyPath, exePath);
            // The key is created only when a real backup value must be written back. Otherwise it
            // is only opened, so restoring never creates the Layers key needlessly.
            using var key = backup is not null && backup.ValueKind != RegistryValueKind.None
                ? Registry.CurrentUser.CreateSubKey(LayersKeyPath, writable: true)
                : Registry.CurrentUser.OpenSubKey(LayersKeyPath, writable: true);
            if (key is null)
            {
                if (backup is null) return OperationResult.Skip("当前没有全屏优化设置或备份，无需恢复。");
                // A missing key already matches a value that never existed, so the backup is
                // discarded as done.
                if (backup.ValueKind == RegistryValueKind.None)
                {
                    store.Remove("HKCU", LayersKeyPath, exePath);
                    return OperationResult.Ok("全屏优化设置已保持原先不存在的状态。");
                }
                // The key could not be created, so the backup stays in the store for a later
                // attempt.
                return OperationResult.Fail("无法恢复注册表 Layers 键，原始备份已保留。");
            }
            if (backup is not null)
            {
                // The backup replaces the whole current value, including any flags added after it
                // was taken.
                if (backup.ValueKind == RegistryValueKind.None) key.DeleteValue(exePath, throwOnMissingValue: false);
                else key.SetValue(exePath, backup.Data, RegistryValueKind.String);
                store.Remove("HKCU", LayersKeyPath, exePath);
                Log.Info($"游戏兼容性：已恢复全屏优化 {exePath}（还原到备份值）");
                return OperationResult.Ok("已恢复全屏优化设置。");
            }
            // With no backup, fall back to cleaning the flag out of the current value.
            var current = key.GetValue(exePath) as string;
            if (string.IsNullOrEmpty(current) || !current.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase))
                return OperationResult.Skip("当前未处于禁用全屏优化状态，无需恢复。");
            // Every occurrence is removed ignoring case, e.g. "~ DISABLEDXMAXIMIZEDWINDOWEDMODE"
            // leaves "~", which counts as empty, so the value is deleted.
            var remaining = current.Replace("DISABLEDXMAXIMIZEDWINDOWEDMODE", "", StringComparison.OrdinalIgnoreCase).Trim();
            if (remaining.Length == 0 || remaining == "~") key.DeleteValue(exePath, throwOnMissingValue: false);
            else key.SetValue(exePath, remaining, RegistryValueKind.String);
            Log.Info($"游戏兼容性：已移除全屏优化禁用标记 {exePath}（无备份，按当前值清理）");
            return OperationResult.Ok("已恢复全屏优化设置。");
        }
        catch (Exception ex)
        {
            Log.Error("游戏兼容性：恢复全屏优化失败", ex);
            return OperationResult.Fail("恢复全屏优化失败：" + ex.Message);
        }
    }

    /// <summary>
    /// In this key each value name is an executable path and its data is the space-separated list
    /// of flags.
    /// </summary>
    private const string LayersKeyPath = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string DisableFsoValue = "~ DISABLEDXMAXIMIZEDWINDOWEDMODE";
}
