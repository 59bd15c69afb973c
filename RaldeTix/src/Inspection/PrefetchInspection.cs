using Microsoft.Win32;

namespace RaldeTix.Inspection;

/// <summary>
/// 预读取状态：应用预启动（MMAgent ApplicationPreLaunch）已关闭，或 PrefetchParameters 中
/// EnablePrefetcher 与 EnableSuperfetch 均为 0 时，视为已禁用。
/// </summary>
public static class PrefetchInspection
{
    private const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters";
    private static readonly string[] Names = ["EnablePrefetcher", "EnableSuperfetch"];

    /// <summary>values 为 null 时从注册表读取；无法确定时返回 null 并给出提示。</summary>
    public static (bool? Disabled, string Warning) Read(bool? preLaunchOn, IReadOnlyList<int?>? values)
    {
        try { values ??= ReadValues(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { values = []; }
        // Pre-launch off alone means disabled. Otherwise both values must be 0. A registry read
        // failure gives an empty list, which never counts as disabled.
        var disabled = Evaluate(values, preLaunchOn);
        return (disabled, disabled is null ? "预读取状态待确认。" : "");
    }

    /// <summary>缺失或非 DWORD 的值记为 null，按未禁用处理。</summary>
    public static bool? Evaluate(IReadOnlyList<int?> values, bool? preLaunchOn) =>
        preLaunchOn == false || values.Count > 0 && values.All(v => v == 0) ? true
        : preLaunchOn is null ? null : false;

    private static IReadOnlyList<int?> ReadValues()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(KeyPath);
        // A value of any other registry kind becomes null, which blocks the all-zero check.
        return Names.Select(n => key?.GetValue(n) is int v && key.GetValueKind(n) == RegistryValueKind.DWord ? v : (int?)null).ToArray();
    }
}
