/*
 * Arguments for a clock value action, with an optional resolution in 100 ns units.
 */
namespace RaldeTix.Services;

public sealed class ClockValueArgs
{
    public ClockValueAction Action { get; set; }
    public uint? Resolution100ns { get; set; }
}
