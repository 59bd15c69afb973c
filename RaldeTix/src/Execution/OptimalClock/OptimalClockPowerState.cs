namespace RaldeTix.Execution.OptimalClock;

/// <summary>Control says which power-throttling bits are set explicitly; State gives their values.</summary>
internal readonly record struct OptimalClockPowerState(uint Control, uint State);
