namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// 跨进程能力检测：一个子进程持有 1.0000ms，另一个全新子进程（自身不请求）实测 Sleep(1)。
/// 只有系统回读到达请求值且无请求进程的实测等待通过独立判定，才认为请求对其他进程生效。
/// </summary>
internal static class PendulumGlobalProbe
{
    private const uint Probe100ns = 10000;

    internal static (bool Success, string Message) Verify(IOptimalClockMeasurementApi measurement, CancellationToken token, Action<string, object?>? diagnostics)
    {
        token.ThrowIfCancellationRequested();
        // Requests 1 ms with 61 samples; ValidSample below must be given the same count.
        var sample = measurement.MeasureGlobal(Probe100ns, 61, 0);
        token.ThrowIfCancellationRequested();
        PendulumDiagnosticLog.Emit(diagnostics, "global-probe", sample);
        if (!OptimalClockScanner.ValidSample(sample, 61))
            return (false, "跨进程检测未取得有效读数；未扫描、未保存。");
        // Zero means no reading. Anything above 1 ms plus the tolerance means the system did not
        // adopt the request.
        if (sample.Current100ns == 0 || sample.Current100ns > Probe100ns + OptimalClockController.ResolutionTolerance100ns)
            return (false, $"持有 1.0000ms 时系统当前仍为 {sample.Current100ns / 10000.0:0.0000}ms，请求未被系统采纳；未扫描、未保存。");
        // A matching system reading is not enough on its own; the measured wait of the process
        // that makes no request must confirm it.
        if (!OptimalClockController.EffectIsConfirmed(Probe100ns, sample.Median))
            return (false, $"系统读数已变化，但无请求进程实测等待 {sample.Median:0.###}ms，未确认跨进程生效；未扫描、未保存。");
        return (true, $"跨进程检测通过：持有 1.0000ms 时无请求进程实测等待 {sample.Median:0.###}ms。");
    }
}
