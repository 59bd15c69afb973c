/*
 * Manipulates bit 0 of a control mask and state pair, masking state by control for writes and
 * restoring that bit from an original.
 */
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

internal readonly record struct GamePowerState(uint Control, uint State)
{
    internal GamePowerState ForWrite() => this with { State = State & Control };

    internal GamePowerState Disable()
        => (this with { Control = Control | 1, State = State & ~1u }).ForWrite();

    internal GamePowerState Restore(GamePowerState original)
        => new GamePowerState(Control & ~1u | original.Control & 1, State & ~1u | original.State & 1).ForWrite();

    /// <summary>
    /// True when bit 0 control matches and, if controlled, bit 0 state matches too.
    /// </summary>
    internal bool SameExecution(GamePowerState other)
        => ((Control ^ other.Control) & 1) == 0 && ((Control & 1) == 0 || ((State ^ other.State) & 1) == 0);
}
