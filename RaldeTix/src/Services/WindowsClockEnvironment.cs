/*
 * Windows implementation of the clock environment: it decides whether a timer change may run,
 * reads system state, edits boot timer-source entries through BCD arguments, and enables or
 * disables the HPET device through cfgmgr32. Device changes are allowed only after the device is
 * read again and checked. A separate helper parses a fixed-size processor relationship record into
 * a CPU domain.
 */
namespace RaldeTix.Services;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;

sealed class WindowsClockEnvironment : IClockEnvironment
{
    [DllImport("cfgmgr32.dll")] static extern uint CM_Disable_DevNode(uint node, uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Enable_DevNode(uint node, uint flags);

    /// <summary>
    /// Returns the first reason to refuse, or null when the change may proceed. With restoring
    /// true, the feature-policy and offline-guard checks are skipped, but the OS, elevation, frame
    /// and game checks still apply.
    /// </summary>
    public string? Blocker(bool restoring)
    {
        if (!restoring && !ReleaseFeaturePolicy.PendulumEnabled) return "当前通道未开放钟摆计划。";
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0) || !Environment.Is64BitProcess)
            return "此功能仅支持 Windows 10 1809 起的 x64 系统。";
        if (!ElevationHelper.IsElevated) return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
        if (!restoring && OfflineModeGuard.BlocksNormalAutomation) return "恢复流程中，暂不能修改计时源或设备状态。";
        // Any exception while reading settings or game state is treated as a refusal, never as
        // permission.
        try
        {
            bool frame = AppSettingsStore.ReadRequired().FrameModeActive;
            if (frame) return "请先关闭帧格，再操作计时源或 HPET。";
            bool active = GameTargetService.Default.IsRunning() || DeltaForceLocator.IsGameRunning();
            if (active) return "请先退出目标游戏与三角洲。";
        }
        catch { return "无法确认帧格或游戏状态，未执行计时源操作。"; }
        return null;
    }

    public ClockEnvironmentSystem Read() => RaldeTix.Inspection.ClockEnvironmentInspection.ReadSystem();

    public void WriteSource(string entryId, string key, string value)
    {
        RaldeTix.Inspection.ClockEnvironmentInspection.QueryBcd(SourceArguments(entryId, key, value));
    }

    internal static string[] SourceArguments(string entryId, string key, string value)
    {
        // Only the two listed keys are accepted, and the entry and value must first pass the
        // policy checks.
        if (!ClockEnvironmentPolicy.EntryId(entryId) || key is not ("useplatformclock" or "useplatformtick") ||
            !ClockEnvironmentPolicy.BcdValue(value))
            throw new IOException("启动计时源写入不在固定范围内。");
        // An empty value removes the key. Otherwise "no" writes "false" and any other accepted
        // value writes "true", so ("no") becomes ["/set", entryId, key, "false"].
        return value.Length == 0 ? ["/deletevalue", entryId, key]
            : ["/set", entryId, key, value == "no" ? "false" : "true"];
    }

    public void SetDevice(string id, string identity, bool disabled)
    {
        if (!ClockEnvironmentPolicy.ValidDevice(id) || !ClockEnvironmentPolicy.ValidHash(identity))
            throw new IOException("HPET 设备参数无效。");
        var current = RaldeTix.Inspection.ClockEnvironmentInspection.ReadDevice(id);
        // Guards against stale state: disabling requires the device still to be disableable,
        // enabling requires it still to be disabled, and the identity hash must match.
        if (current.Identity != identity || (disabled && !current.CanDisable || !disabled && !current.Disabled))
            throw new IOException("HPET 设备身份或状态已变化。");
        if (RaldeTix.Inspection.ClockEnvironmentInspection.CM_Locate_DevNodeW(out var node, id, 0) != 0)
            throw new IOException("HPET 设备不再可用。");
        uint result = disabled ? CM_Disable_DevNode(node, 0x00000008) : CM_Enable_DevNode(node, 0);
        // A non-zero code is reported in hex, for example 23 becomes "0x17".
        if (result != 0) throw new IOException("设备操作返回 0x" + result.ToString("X") + "，未强制操作。");
    }
}
internal static class CpuCacheRelationshipReader
{
    internal static bool TryReadL3(ReadOnlySpan<byte> record, out CpuDomain domain)
    {
        domain = default;
        // Accepts only a 56-byte record whose kind is 2, whose length field equals the span
        // length, whose byte 8 is 3, whose field at 16 is zero and whose 16-bit count at 38 is at
        // most one.
        if (record.Length != 56 || BinaryPrimitives.ReadInt32LittleEndian(record) != 2 ||
            BinaryPrimitives.ReadInt32LittleEndian(record[4..]) != record.Length || record[8] != 3 ||
            BinaryPrimitives.ReadInt32LittleEndian(record[16..]) != 0 || BinaryPrimitives.ReadUInt16LittleEndian(record[38..]) > 1)
            return false;
        int size = BinaryPrimitives.ReadInt32LittleEndian(record[12..]);
        ulong mask = BinaryPrimitives.ReadUInt64LittleEndian(record[40..]);
        // An empty mask or a non-positive size is rejected, leaving domain at its default.
        if (mask == 0 || size <= 0) return false;
        domain = new CpuDomain(BinaryPrimitives.ReadUInt16LittleEndian(record[48..]), mask, size);
        return true;
    }
}
