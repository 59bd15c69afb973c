namespace RaldeTix.Services;

/// <summary>
/// Runs one runtime write operation (repair, uninstall, guard change) at a time across processes;
/// a second one is refused rather than queued.
/// </summary>
internal static class RuntimeGuardProtection
{
    internal static OperationResult Exclusive(Func<OperationResult> operation)
    {
        using var mutex = new Mutex(false, @"Global\RaldeTix.RuntimeGuard.Exclusive");
        bool owned;
        try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
        if (!owned) return OperationResult.Fail("另一项运行库操作正在进行，请等待其结束后重试。");
        try { return operation(); }
        finally { mutex.ReleaseMutex(); }
    }
}
