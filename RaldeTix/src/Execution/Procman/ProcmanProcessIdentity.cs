namespace RaldeTix.Execution.Procman;

/// <summary>
/// One process instance: PID plus creation time plus image path, so a reused PID never matches an
/// older record. Record equality compares all three fields.
/// </summary>
public sealed record ProcmanProcessIdentity(int Pid, DateTime StartTimeUtc, string ExecutablePath)
{
    public long StartTimeUtcTicks => StartTimeUtc.Ticks;
}
