using RaldeTix.Execution.OptimalClock;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 判断旧式全局定时器路径是否仍能到达“无请求”的进程：在全新子进程里实测 Sleep(1) 粒度，
/// 与系统当前分辨率比较。结果缓存到 Invalidate 为止；Probe(true) 强制重新测量。
/// </summary>
internal sealed class FrameTimerLegacyProbe(IFrameTimerReachabilityApi? api)
{
    private readonly IFrameTimerReachabilityApi _api = api ?? new NativeReachability();
    private readonly object _gate = new();

    internal bool? Reachable { get; private set; }
    internal double? GranularityMs { get; private set; }
    internal string Message { get; private set; } = "尚未探测无请求进程的计时粒度";

    internal bool? Probe(bool force)
    {
        lock (_gate)
        {
            // A cached false is returned just like true. Only null, meaning never measured or
            // invalidated, triggers a new measurement.
            if (!force && Reachable is not null) return Reachable;
            // The system resolution is in 100 ns units. For example, 5000 is shown as 0.5 ms.
            var current = OptimalClockNative.QueryCurrent100ns();
            double? measured;
            try { measured = _api.MeasureRequestlessGranularityMs(); }
            catch (Exception ex) { measured = null; Message = "无请求进程实测失败：" + ex.Message; }
            GranularityMs = measured;
            Reachable = measured is not null && current > 0 && OptimalClockController.EffectIsConfirmed(current, measured);
            if (measured is not null)
                Message = Reachable == true
                    ? $"无请求进程实测 {measured:0.##} ms，全局精度可到达"
                    : $"无请求进程实测 {measured:0.##} ms，系统当前 {current / 10000.0:0.####} ms，全局精度未到达无请求进程";
            return Reachable;
        }
    }

    internal void Invalidate()
    {
        lock (_gate)
        {
            Reachable = null;
            GranularityMs = null;
            Message = "尚未探测无请求进程的计时粒度";
        }
    }

    private sealed class NativeReachability : IFrameTimerReachabilityApi
    {
        public double? MeasureRequestlessGranularityMs()
            => new NativeOptimalClockMeasurementApi(Environment.ProcessPath ?? throw new IOException("缺少当前后端路径。")).MeasureRequestlessMs(61);
    }
}
