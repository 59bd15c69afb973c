/*
 * Supplies current time, DwmReading snapshots, cancellable delays, and a Restart taking an
 * expected DwmIdentity plus a permission callback.
 */
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

internal interface IDwmWatchEnvironment
{
    TimeSpan Now { get; }
    DwmReading Read();
    OperationResult Restart(DwmIdentity expected, Func<bool> allowed);
    Task Delay(TimeSpan duration, CancellationToken token);
}
