/*
 * Runs read-only inspection jobs one at a time, in queue order, on a single below-normal
 * background thread. Each caller gets a task that finishes off the worker thread, and each job
 * runs under the caller's captured execution context. Calls made from the worker itself run
 * inline.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using RaldeTix.Services;
using Microsoft.Win32;
using ZstdSharp;

namespace RaldeTix.Inspection;

public static class InspectionScheduler
{
    /// <summary>
    /// Only the worker thread sets this, and each thread has its own copy, so it is true only
    /// there.
    /// </summary>
    [ThreadStatic] private static bool _reader;
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new();

    static InspectionScheduler()
    {
        var thread = new Thread(() =>
        {
            _reader = true;
            foreach (var action in Queue.GetConsumingEnumerable()) action();
        })
        {
            IsBackground = true,
            Name = "RaldeTix.ReadOnlyInspection",
            Priority = ThreadPriority.BelowNormal
        };
        if (System.Threading.ExecutionContext.IsFlowSuppressed())
        {
            thread.Start();
            return;
        }
        // Suppressing flow keeps the starter's AsyncLocal values from staying attached to the
        // worker for its whole lifetime.
        using (System.Threading.ExecutionContext.SuppressFlow())
            thread.Start();
    }

    public static Task<T> Run<T>(Func<T> read)
    {
        // Running inline avoids queuing a nested read behind the job that is blocked waiting for
        // it.
        if (_reader)
        {
            try { return Task.FromResult(read()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var context = System.Threading.ExecutionContext.Capture();
        Queue.Add(() =>
        {
            if (context is null)
            {
                try { result.SetResult(read()); }
                catch (Exception ex) { result.SetException(ex); }
                return;
            }
            System.Threading.ExecutionContext.Run(context, _ =>
            {
                try { result.SetResult(read()); }
                catch (Exception ex) { result.SetException(ex); }
            }, null);
        });
        return result.Task;
    }

    /// <summary>
    /// This blocks the worker until the async read finishes, so jobs never overlap.
    /// </summary>
    public static Task<T> Run<T>(Func<Task<T>> read)
        => Run(() => read().GetAwaiter().GetResult());
}
