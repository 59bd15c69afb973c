namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// Win10 自备 DPC 联合持有：DPC 原程序常驻提供 1.0000ms 基底；算法模式下再由工具子进程持有候选值
/// （自定义下限 0.5000ms，否则 0.5100ms，上限 1.0000ms）。非算法模式只表现为 DPC 进程持有。
/// </summary>
internal sealed class DpcCombinedHolder(DpcProcessHolder dpc, IOptimalClockHolderApi extra) : IOptimalClockHolderApi
{
    internal bool AlgorithmMode { get; set; }
    internal bool CustomResolution { get; set; }

    /// <summary>Either part still owning a process, or a DPC journal left behind, keeps release owed.</summary>
    internal bool HasCleanupResponsibility => dpc.Holding || extra.Holding || RaldeTix.Inspection.DpcPendulumInspection.ReadJournal() is not null;

    public bool DpcProcess => !AlgorithmMode;
    public bool DpcAssisted => AlgorithmMode;
    public bool Holding => dpc.Holding && (!AlgorithmMode || extra.Holding);
    public uint Resolution100ns => AlgorithmMode ? extra.Resolution100ns : dpc.Resolution100ns;
    public uint Granted100ns => AlgorithmMode ? extra.Granted100ns : 0;
    public uint Current100ns => dpc.Current100ns;
    public string Error { get; private set; } = "";

    public bool Ensure(uint resolution100ns)
    {
        if (AlgorithmMode && (resolution100ns < (CustomResolution ? 5000u : OptimalClockScanner.CriticalFloor100ns) || resolution100ns > OptimalClockNative.OneMillisecond100ns))
        {
            Error = "DPC 联合持有的候选值须在 " + (CustomResolution ? "0.5000" : "0.5100") + "～1.0000ms 之间。";
            return false;
        }
        // The DPC base always requests exactly 1.0000ms; the candidate is held on top of it.
        if (!dpc.Ensure(OptimalClockNative.OneMillisecond100ns)) { Error = dpc.Error; return false; }
        if (!AlgorithmMode) { Error = ""; return true; }
        if (!extra.Ensure(resolution100ns)) { Error = extra.Error; return false; }
        Error = "";
        return true;
    }

    /// <summary>The candidate request is released before the DPC base; both are attempted.</summary>
    public void Stop()
    {
        Exception? failure = null;
        try { extra.Stop(); } catch (Exception ex) { failure = ex; }
        try { dpc.Stop(); } catch (Exception ex) { failure ??= ex; }
        if (failure is not null) { Error = failure.Message; throw new InvalidOperationException(failure.Message, failure); }
    }
}
