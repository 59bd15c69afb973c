/*
 * Models a control/state flag pair in which Apply switches on the IgnoreTimer bit and Restore
 * copies that bit back from a saved value, and declares the API that opens handles per process
 * identity. Every new value passes through Normalize, so a state bit survives only where its
 * control bit is set.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Inspection;
using RaldeTix.Services;
using Microsoft.Win32;

namespace RaldeTix.Execution.Procman;

internal readonly record struct FrameTimerPowerState(uint Control, uint State)
{
    internal const uint IgnoreTimer = 0x00000004;

    internal bool Forced => (Control & IgnoreTimer) != 0 && (State & IgnoreTimer) != 0;
    internal FrameTimerPowerState Apply() =>
        Normalize(Control | IgnoreTimer, State | IgnoreTimer);
    internal FrameTimerPowerState Restore(FrameTimerPowerState original) =>
        Normalize((Control & ~IgnoreTimer) | (original.Control & IgnoreTimer), (State & ~IgnoreTimer) | (original.State & IgnoreTimer));
    /// <summary>
    /// When the control bit is clear the state bit is not compared, so (0, 0) and (0, 4) count as
    /// the same.
    /// </summary>
    internal bool SameTimerBit(FrameTimerPowerState other) =>
        ((Control ^ other.Control) & IgnoreTimer) == 0 &&
        ((Control & IgnoreTimer) == 0 || ((State ^ other.State) & IgnoreTimer) == 0);

    /// <summary>
    /// Masks state by control, e.g. control 0x4 with state 0x5 yields state 0x4.
    /// </summary>
    private static FrameTimerPowerState Normalize(uint control, uint state) =>
        new(control, state & control);
}

internal interface IFrameTimerIgnoreApi
{
    string IdentityState(ProcmanProcessIdentity identity);
    IFrameTimerIgnoreHandle Open(ProcmanProcessIdentity identity);
    /// <summary>
    /// Both defaults fall back to Open, so an implementer overrides them only to open handles
    /// differently for apply or restore.
    /// </summary>
    IFrameTimerIgnoreHandle OpenForApply(ProcmanProcessIdentity identity) => Open(identity);
    IFrameTimerIgnoreHandle OpenForRestore(ProcmanProcessIdentity identity, bool customTarget) => Open(identity);
}
