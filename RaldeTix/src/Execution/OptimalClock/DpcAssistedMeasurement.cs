namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// DPC 辅助扫描用的测量包装：每次测量前后检查取消与停止条件（游戏启动、帧格开启、来源变化），
/// 条件失效时中止扫描而不是继续产生读数。
/// </summary>
internal sealed class DpcAssistedMeasurement(IOptimalClockMeasurementApi inner, Func<bool> shouldStop, CancellationToken token, Action<string, object?>? diagnostics) : IOptimalClockMeasurementApi
{
    public OptimalClockSample MeasureGlobal(uint resolution100ns, int samples, int spinMs) => Guard(() => inner.MeasureGlobal(resolution100ns, samples, spinMs));
    public OptimalClockSample MeasureSelf(uint resolution100ns, int samples, int spinMs) => Guard(() => inner.MeasureSelf(resolution100ns, samples, spinMs));
    public double? MeasureRequestlessMs(int samples) => Guard(() => inner.MeasureRequestlessMs(samples));
    public IOptimalClockLoad? StartLoad(int threads) => Guard(() => inner.StartLoad(threads));
    public bool HasPendingCleanup => inner.HasPendingCleanup;
    public void CleanupPending() => inner.CleanupPending();

    private T Guard<T>(Func<T> measure)
    {
        Check();
        var value = measure();
        Check();
        return value;
    }

    private void Check()
    {
        token.ThrowIfCancellationRequested();
        if (!shouldStop()) return;
        PendulumDiagnosticLog.Emit(diagnostics, "dpc-assisted-scan-stopped", new { });
        throw new OperationCanceledException("游戏、帧格或 DPC 来源状态已变化，DPC 辅助扫描已中止。");
    }
}
