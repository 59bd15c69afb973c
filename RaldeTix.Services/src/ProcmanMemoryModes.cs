/*
 * Defines three memory-mode names as lowercase string constants.
 */
namespace RaldeTix.Services;

public static class ProcmanMemoryModes
{
    public const string Normal = "normal";
    public const string Aggressive = "aggressive";
    public const string DeltaStable = "delta-stable";
}
