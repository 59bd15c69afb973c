namespace RaldeTix.Models;

/// <summary>
/// Values are the MEMORY_PRIORITY levels 1..5.
/// </summary>
public enum FrameMemoryPriority
{
    VeryLow = 1,
    Low = 2,
    Medium = 3,
    BelowNormal = 4,
    Normal = 5
}
