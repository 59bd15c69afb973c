/*
 * Private nested types that carry a memory pass's inputs: a target with its canonical path, a scan
 * snapshot of config, target, rules and foreground value, and a work item with its own
 * cancellation and completion signals.
 */
using Microsoft.Win32;
using System.Security.Principal;
using System.Text.Json;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine : IDisposable
{
    private sealed record MemoryTarget(GameTarget Target, string CanonicalPath);
    private sealed record MemoryScan(
        ProcmanBackgroundConfig Config,
        MemoryTarget? Target,
        List<ProcmanRuleEntry> Rules,
        int Foreground);
    private sealed class MemoryWork(
        ProcmanBackgroundConfig config,
        long revision,
        bool automatic,
        CancellationToken token)
    {
        internal readonly ProcmanBackgroundConfig Config = config;
        internal readonly long Revision = revision;
        internal readonly bool Automatic = automatic;
        /// <summary>
        /// The linked source cancels when the caller's token does, and can also be cancelled on its
        /// own without touching the caller's token.
        /// </summary>
        internal readonly CancellationTokenSource Cancel =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        /// <summary>
        /// Continuations awaiting Finished run asynchronously, not inline on the thread that
        /// completes it.
        /// </summary>
        internal readonly TaskCompletionSource Finished = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
