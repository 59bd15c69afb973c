using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum SystemTweak
{
    HyperVAndVbs,
    MemoryCompression,
    PageCombining,
    Prefetch,
    MouseAccelerationOff,
    HardwareGpuScheduling,
    WSearchOff,
    SysMainMemorySupport,
    /// <summary>
    /// ApplicationPreLaunch of MMAgent; SysMain itself is not touched.
    /// </summary>
    PrelaunchOptimization,
    /// <summary>
    /// Restore-only: the originals saved by the low-memory guide (SysMain, memory compression,
    /// page combining); it is never applied.
    /// </summary>
    LowMemoryLegacyBackup
}

/// <summary>
/// Actions taken for low memory systems; each maps to a SystemTweak of the same topic.
/// </summary>
public enum LowMemoryAction
{
    SysMain,
    MemoryCompression,
    PageCombining,
    Prefetch
}
