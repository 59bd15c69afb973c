namespace RaldeTix.Services.RuntimeRepair;

/// <summary>Another installed package still depends on the runtime, so it is kept rather than removed.</summary>
internal sealed class RuntimeDependencyConflictException(string message) : IOException(message);
