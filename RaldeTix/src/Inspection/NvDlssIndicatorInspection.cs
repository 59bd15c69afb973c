/*
 * Reads the NGXCore ShowDlssIndicator value from the 64-bit HKLM view and turns it into an
 * NvDlssIndicatorStatus. The parameterless Read opens the key and turns any exception into an
 * unavailable status. Read(key) separates a missing key, a missing value and a present value, and
 * Classify maps the value kind and data to enabled, disabled or nonstandard.
 */
using Microsoft.Win32;

namespace RaldeTix.Inspection;

/// <summary>
/// NVIDIA DLSS 指示器（NGXCore ShowDlssIndicator）只读解读。
/// 正式版 DLSS 标签的开关即该值的 0x00000400（1024）位。
/// </summary>
internal static class NvDlssIndicatorInspection
{
    internal const string KeyPath = @"SOFTWARE\NVIDIA Corporation\Global\NGXCore";
    internal const string ValueName = "ShowDlssIndicator";
    internal const int ReleaseEnabled = 0x400;

    internal static RaldeTix.Services.NvDlssIndicatorStatus Read()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key as a 64-bit one instead of
            // the redirected one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(KeyPath, writable: false);
            return Read(key);
        }
        catch (Exception ex)
        {
            return Unavailable("无法读取 DLSS 指示器：" + ex.Message);
        }
    }

    /// <summary>
    /// 值不存在（驱动未写该键）时视为关闭。
    /// </summary>
    internal static RaldeTix.Services.NvDlssIndicatorStatus Read(RegistryKey? key)
    {
        if (key is null)
            return Unavailable("未找到 NVIDIA NGXCore 注册表项，不能确认指示器支持情况。");
        var value = key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // GetValue returns null for a missing value, so the name list confirms absence. A value
        // that exists but reads as null falls through to GetValueKind.
        if (value is null && !key.GetValueNames().Contains(ValueName, StringComparer.OrdinalIgnoreCase))
            return Classify(null, null);
        return Classify(key.GetValueKind(ValueName), value);
    }

    internal static RaldeTix.Services.NvDlssIndicatorStatus Classify(RegistryValueKind? kind, object? value)
    {
        if (kind is null && value is null)
            return new RaldeTix.Services.NvDlssIndicatorStatus(
                false, true, "当前：关闭（未设置，使用驱动默认）。");
        // Non-DWORD kinds are reported as unavailable (second flag false), not as off, so callers
        // do not overwrite them.
        if (kind != RegistryValueKind.DWord || value is not int parsed)
            return Unavailable("指示器的注册表值不是可识别的 DWORD；未按已关闭处理，也不会覆盖该值。");
        // Only exactly 0 and 0x400 are recognized. Any other bits, for example 0x401, give a null
        // enabled state with the raw value reinterpreted as uint, so -1 becomes 0xFFFFFFFF.
        return parsed switch
        {
            0 => new RaldeTix.Services.NvDlssIndicatorStatus(
                false, true, "当前：已关闭。", 0),
            ReleaseEnabled => new RaldeTix.Services.NvDlssIndicatorStatus(
                true, true, "当前：已开启（正式版 DLSS 指示器）。", ReleaseEnabled),
            _ => new RaldeTix.Services.NvDlssIndicatorStatus(
                null, true,
                $"当前：非标准值（0x{parsed:X8}），无法确认正式版是否显示。可重新设置。",
                unchecked((uint)parsed))
        };
    }

    private static RaldeTix.Services.NvDlssIndicatorStatus Unavailable(string message) =>
        new(null, false, message);
}
