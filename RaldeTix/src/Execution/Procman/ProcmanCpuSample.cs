namespace RaldeTix.Execution.Procman;

/// <summary>一次性机器时钟采样；全机总量与逐进程 CPU 必须来自同一时间点。</summary>
internal sealed record ProcmanCpuSample(double? Total,
    IReadOnlyList<(ProcmanProcessIdentity Identity, double Percent)> Processes);
