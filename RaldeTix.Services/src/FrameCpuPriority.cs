namespace RaldeTix.Models;

/// <summary>
/// Values are the Windows priority classes (ProcessPriorityClass), so they can be written to a
/// process directly.
/// </summary>
public enum FrameCpuPriority
{
    Idle = 0x40,
    BelowNormal = 0x4000,
    Normal = 0x20,
    AboveNormal = 0x8000,
    High = 0x80,
    RealTime = 0x100
}
