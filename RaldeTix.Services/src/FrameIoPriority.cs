namespace RaldeTix.Models;

/// <summary>
/// Values are the IO_PRIORITY_HINT levels 0..3.
/// </summary>
public enum FrameIoPriority
{
    VeryLow = 0,
    Low = 1,
    Normal = 2,
    High = 3
}
