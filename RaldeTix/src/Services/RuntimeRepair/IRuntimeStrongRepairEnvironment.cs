namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Each member takes a cancellation token; only ExecuteAsync also takes a timeout and progress.
/// </summary>
internal interface IRuntimeStrongRepairEnvironment
{
    Task<OperationResult> CheckReadyAsync(CancellationToken token);
    Task<RuntimeSystemRestartState> ReadRestartStateAsync(CancellationToken token);
    Task<IReadOnlyList<RuntimeSystemProbe>> ProbeAsync(CancellationToken token);
    Task<RuntimeStepResult> ExecuteAsync(RuntimeSystemRepairStep step, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
}
