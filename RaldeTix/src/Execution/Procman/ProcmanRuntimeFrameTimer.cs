/*
 * Read and Write report success plus a message around control and state masks; a disposable handle
 * moves FrameTimerPowerState; the granularity measurement may return null.
 */
using RaldeTix.Execution.Procman;

namespace RaldeTix.Execution.Procman;

internal interface IFrameTimerPolicyApi
{
    (bool Success, uint Control, uint State, string Message) Read();
    (bool Success, string Message) Write(uint control, uint state);
}
internal interface IFrameTimerIgnoreHandle : IDisposable
{
    FrameTimerPowerState Read();
    void Write(FrameTimerPowerState state);
}

internal interface IFrameTimerReachabilityApi
{
    double? MeasureRequestlessGranularityMs();
}
