/*
 * Serializes driver preparation at two levels: an in-process semaphore turns away a second call at
 * once, and a machine-wide named mutex turns away a run from another session. Only then does the
 * engine run on a thread-pool thread, with a Windows environment rooted at the application folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using RaldeTix.Inspection;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Services;

public static class PendulumDriverPreparation
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<OperationResult> RunAsync(
        PendulumPreparationArgs args,
        string applicationRoot,
        CancellationToken token)
    {
        // A zero timeout makes a busy gate fail immediately instead of queuing; an already
        // canceled token throws instead.
        if (!await Gate.WaitAsync(0, token))
            return OperationResult.Fail("另一个驱动准备操作正在执行。");
        try
        {
            return await Task.Run(() =>
            {
                using var mutex = new Mutex(false, "Global\\RaldeTix.PendulumDriverPreparation.v1");
                bool acquired;
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    return OperationResult.Fail("另一会话正在准备钟摆驱动。");
                try
                {
                    using var env = new WindowsPendulumPreparationEnvironment(applicationRoot);
                    return PendulumPreparationEngine.Run(env, args);
                }
                finally { mutex.ReleaseMutex(); }
            }, CancellationToken.None);
        }
        finally { Gate.Release(); }
    }
}
