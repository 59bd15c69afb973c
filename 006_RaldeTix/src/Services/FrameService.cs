using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RaldeTix.Services;

/// <summary>帧格页的服务。电源偏好取自设置；cpuframe 后端在恢复或归档旧电源记录时会改写这些设置。</summary>
internal interface IFrameService : INotifyPropertyChanged
{
    FramePowerPreferences PowerPreferences { get; }
}

/// <summary>帧格电源偏好：电源计划锁定、降低省电延迟及其 USB/PCIe 子项，以及待恢复的电源记录。</summary>
internal sealed record FramePowerPreferences(bool LockEnabled, string LockTargetGuid, bool SaveLatencyEnabled,
    bool UsbSuspendOff, bool PcieAspmOff, bool RestorePending)
{
    internal static FramePowerPreferences From(AppSettings s) => new(s.FramePowerLockEnabled, s.FramePowerLockTargetGuid,
        s.FramePowerSaveLatencyEnabled, s.FrameUsbSuspendOffEnabled, s.FramePcieAspmOffEnabled, s.FramePowerRestorePending);
}

internal sealed class FrameService : ObservableObject, IFrameService
{
    private FramePowerPreferences _powerPreferences = FramePowerPreferences.From(AppSettingsStore.Read());

    public FramePowerPreferences PowerPreferences
    {
        get => _powerPreferences;
        private set => SetProperty(ref _powerPreferences, value);
    }

    /// <summary>
    /// Re-reads the power preferences after a restore outside the frame page rewrote them; the
    /// record compares by value, so an unchanged file raises no change.
    /// </summary>
    internal void RefreshPowerPreferences() => PowerPreferences = FramePowerPreferences.From(AppSettingsStore.Read());
}
