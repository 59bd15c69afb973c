/*
 * Declares the clock-holder contract and an adapter that forwards each contract member to an
 * OptimalClockHolder built from an executable path.
 */
namespace RaldeTix.Execution.OptimalClock;

internal interface IOptimalClockHolderApi
{
    bool Holding { get; }
    uint Resolution100ns { get; }
    uint Granted100ns { get; }
    uint Current100ns { get; }
    string Error { get; }
    bool Ensure(uint resolution100ns);
    void Stop();
    /// <summary>
    /// These defaults report false; NativeOptimalClockHolder does not override them, so it reports
    /// none of these modes.
    /// </summary>
    bool KernelRequest => false;
    bool DpcProcess => false;
    bool DpcAssisted => false;
}

internal sealed class NativeOptimalClockHolder : IOptimalClockHolderApi
{
    private readonly OptimalClockHolder _holder;

    public NativeOptimalClockHolder(string executablePath, Action<string, object?>? diagnostics = null)
    {
        // The diagnostics sink, possibly null, is passed straight through.
        _holder = new OptimalClockHolder(executablePath, diagnostics: diagnostics);
    }
    public bool Holding => _holder.Holding;
    public uint Resolution100ns => _holder.Resolution100ns;
    public uint Granted100ns => _holder.Granted100ns;
    public uint Current100ns => _holder.Current100ns;
    public string Error => _holder.Error;
    public bool Ensure(uint resolution100ns) => _holder.Ensure(resolution100ns);
    public void Stop() => _holder.Stop();
}
