namespace RaldeTix.Services;

/// <summary>
/// Arguments of system.startup.list and system.startup.restore-all; both commands take none.
/// </summary>
public sealed class StartupItemsListArgs;
