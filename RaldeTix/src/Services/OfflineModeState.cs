namespace RaldeTix.Services;

/// <summary>旧版脱机模式留下的记录：登记的助手进程和它修改过的进程 CPU Sets 原值。</summary>
public sealed record OfflineModeState
{
    public OfflineModeStatus Status { get; init; }
    public bool CancelRequested { get; init; }
    /// <summary>
    /// The helper PID is recorded together with its start time in UTC ticks.
    /// </summary>
    public int? HelperProcessId { get; init; }
    public long? HelperStartTimeUtcTicks { get; init; }
    /// <summary>
    /// The initializer gives an empty list, but a JSON null overrides it. TryRead rejects that
    /// case.
    /// </summary>
    public List<OfflineCpuSetChange> CpuSetChanges { get; init; } = [];
}

/// <summary>一个进程被改写前的默认 CPU Sets；空数组表示原来未指定。</summary>
public sealed record OfflineCpuSetChange(int Pid, long StartTimeUtcTicks, string ExecutablePath, uint[] OriginalCpuSetIds);
