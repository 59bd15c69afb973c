/*
 * Holds classification flags for one drive letter and derives a media label from them.
 */
namespace RaldeTix.Services;

public sealed class DriveTypeReport
{
    public char Letter { get; init; }
    public bool IsMechanical { get; init; }
    public bool IsSolidState { get; init; }
    public bool IsGameDrive { get; init; }
    public bool IsSystemDrive { get; init; }

    /// <summary>
    /// Solid-state wins when both flags are set; with neither set, the label is empty.
    /// </summary>
    public string MediaLabel =>
        IsSolidState ? "固态" :
        IsMechanical ? "机械硬盘" :
        "";
}
