namespace RaldeTix.Models;

/// <summary>
/// Values are the D3DKMT scheduling priority classes 0..4; the realtime class is not offered.
/// </summary>
public enum FrameGpuPriority
{
    Idle = 0,
    BelowNormal = 1,
    Normal = 2,
    AboveNormal = 3,
    High = 4
}
