/*
 * Carries one backend command to its handler and holds the settings for a backend host. A
 * BackendCommandContext bundles the command name, its JSON arguments, session and request ids, a
 * cancellation token and a progress callback. Its argument helpers fall back to defaults instead
 * of throwing. BackendHostOptions pairs a module spec with a handler map from command name to
 * async handler, plus timeouts, integer version fields and optional status, self-check and stop
 * hooks.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Backends;

public sealed class BackendCommandContext
{
    private readonly Action<BackendProgress> _report;

    /// <summary>
    /// The constructor is internal, so handlers receive a ready-made context and cannot build one
    /// themselves.
    /// </summary>
    internal BackendCommandContext(
        string command,
        JsonElement args,
        Guid sessionId,
        Guid requestId,
        CancellationToken cancellationToken,
        Action<BackendProgress> report)
    {
        Command = command; Args = args; SessionId = sessionId; RequestId = requestId;
        CancellationToken = cancellationToken; _report = report;
    }

    public string Command { get; }
    public JsonElement Args { get; }
    public Guid SessionId { get; }
    public Guid RequestId { get; }
    public CancellationToken CancellationToken { get; }
    /// <summary>
    /// Each report goes straight to the callback supplied at construction. Percent stays null and
    /// stage stays empty unless given.
    /// </summary>
    public void ReportProgress(string message, int? percent = null, string stage = "")
        => _report(new BackendProgress(percent, message, stage));
    /// <summary>
    /// This adapter lets code that only knows IProgress&lt;string&gt; report under a fixed stage
    /// with no percent.
    /// </summary>
    public IProgress<string> Progress(string stage) => new CommandProgress(this, stage);
    public T ArgsAs<T>() => Backends.BackendJson.Deserialize<T>(Args);
    /// <summary>
    /// Yields "" whenever TryGetString fails, so a caller cannot tell an absent argument from an
    /// empty one.
    /// </summary>
    public string ArgString(string name) => BackendJson.TryGetString(Args, name, out var v) ? v : "";
    /// <summary>
    /// As with ArgInt, the fallback is returned whenever the Try helper fails.
    /// </summary>
    public bool ArgBool(string name, bool fallback = false) => BackendJson.TryGetBool(Args, name, out var v) ? v : fallback;
    public int ArgInt(string name, int fallback = 0) => BackendJson.TryGetInt(Args, name, out var v) ? v : fallback;
    private sealed class CommandProgress(BackendCommandContext context, string stage) : IProgress<string>
    {
        public void Report(string value) => context.ReportProgress(value, stage: stage);
    }
}

public sealed class BackendHostOptions
{
    public required BackendModuleSpec Module { get; init; }
    public required IReadOnlyDictionary<string, Func<BackendCommandContext, Task<BackendResult>>> Handlers { get; init; }
    /// <summary>
    /// The defaults are a 10 s handshake, a 30 s command grace and a 1 s status interval.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan CommandGrace { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StatusInterval { get; init; } = TimeSpan.FromSeconds(1);
    public int GameInstallationScopeVersion { get; init; } = 0;
    public int ClockValueVersion { get; init; } = 0;
    public int ManualAsdVersion { get; init; } = 0;
    public int ClockEnvironmentVersion { get; init; } = 0;
    public int NvSettingsSaveVersion { get; init; } = 0;
    public int NvDisplayContainerVersion { get; init; } = 0;
    public ProcessPriorityClass? InitialPriorityClass { get; init; }
    public Func<BackendStatus>? StatusSource { get; init; }
    public bool StatusWhileBusy { get; init; }
    public Func<Task<int>>? SelfCheck { get; init; }
    public Func<Task<OperationResult>>? OnStopping { get; init; }
}
