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
    SysMainMemorySupport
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
