/*
 * Runs a frame backend operation only when the gate check passes and DescribeBlocker returns an
 * empty string. Anything thrown, including by the gate check, is logged and turned into a failed
 * result.
 */
namespace RaldeTix.Services.Backends;

internal static partial class FrameBackendReadiness
{
    /// <summary>
    /// The GPU module is required only when the caller asks for it. Otherwise the list has two
    /// entries.
    /// </summary>
    internal static IReadOnlyList<string> RequiredModules(bool includesGpu) =>
        includesGpu ? ["cpuframe", "procman", "gpu"] : ["cpuframe", "procman"];

    internal static async Task<OperationResult> RunAsync(
        Func<Task<OperationResult>> operation, string action, bool includesGpu)
    {
        try
        {
            BackendOperationGate.Check();
            var blocker = DescribeBlocker(includesGpu);
            return blocker.Length > 0
                ? OperationResult.Fail(blocker)
                : await operation();
        }
        catch (Exception ex)
        {
            Log.Error("帧格" + action + "未完成", ex);
            // The blocker is read again after a failure, so a readiness reason takes the place of
            // the raw exception message whenever one exists.
            var blocker = DescribeBlocker(includesGpu);
            return OperationResult.Fail(blocker.Length > 0 ? blocker : "帧格" + action + "未完成：" + ex.Message);
        }
    }
}
