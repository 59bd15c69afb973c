using System.Text.Json;
using RaldeTix.AgentBridge;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services.Backends;

namespace RaldeTix.Services;

/// <summary>
/// Answers the agent pipe's four methods ("status", "submit", "operation", "cancel") over one MCP
/// access session's AgentOperations. Backend actions run through BackendCaller with the admission,
/// module gate and operation gate a page's call goes through; the app module's actions are answered
/// here from the classes that hold their data.
/// </summary>
internal sealed class AgentDispatcher
{
    private readonly Func<Task> _review;
    private readonly Func<bool> _enabled;
    private readonly bool _elevated;

    /// <param name="confirm">The user's confirmation of a mutating action (a dialog on the main window).</param>
    /// <param name="review">Opens the app's review flow for unconfirmed backend records (app.review).</param>
    /// <param name="enabled">The MCP access switch of this run (AgentBridgeHost.Enabled).</param>
    /// <param name="elevated">Whether this process runs as administrator.</param>
    public AgentDispatcher(Func<AgentAction, JsonElement, CancellationToken, Task<bool>> confirm, Func<Task> review,
        Func<bool> enabled, bool elevated)
    {
        _review = review;
        _enabled = enabled;
        _elevated = elevated;
        Operations = new AgentOperations(confirm, ExecuteAsync);
    }

    internal AgentOperations Operations { get; }

    public object Dispatch(AgentRequest request)
    {
        var args = request.Arguments;
        return request.Method switch
        {
            "status" => Status(),
            "submit" => Submit(args.GetProperty("action").GetString() ?? "", args.GetProperty("arguments"),
                args.GetProperty("requestId").GetString() ?? ""),
            "operation" => Operations.Get(Guid.Parse(args.GetProperty("id").GetString() ?? "")),
            "cancel" => Operations.Cancel(Guid.Parse(args.GetProperty("id").GetString() ?? "")),
            _ => throw new ArgumentException("未知的 MCP 方法：" + request.Method)
        };
    }

    private AgentOperation Submit(string name, JsonElement arguments, string requestId)
    {
        var action = AgentCatalog.Require(name);
        // A deployment handover, review or recovery holds the operation gate: that is "maintaining".
        AgentAdmission.Check(action, _enabled(), BackendOperationGate.Blocked, _elevated,
            PageBackendSessions.Manager.DeltaRunning);
        var tweak = action.ArgumentType == nameof(AgentTweakArgs)
            ? AgentCatalog.Validate(name, arguments).Deserialize<AgentTweakArgs>(BackendJson.SerializerOptions)?.Tweak
            : null;
        AgentAdmission.CheckTweak(name, tweak, tweak is null ? null : PhysicalMemoryInspection.InstalledBytes());
        return Operations.Submit(name, arguments, requestId);
    }

    private object Status() => new
    {
        Version = AppVersion.Text,
        Elevated = _elevated,
        DeltaRunning = PageBackendSessions.Manager.DeltaRunning,
        Maintaining = BackendOperationGate.Blocked,
        Unconfirmed = BackendUnconfirmedStore.ReviewAll(),
        ActiveOperation = Operations.HasActive,
        Operations.LastMessage
    };

    private async Task<BackendResult> ExecuteAsync(AgentAction action, JsonElement arguments, IProgress<string> progress)
    {
        if (action.Module != "app")
            return await new BackendCaller(action.Module).InvokeAsync(action.Name, arguments, progress);
        object data = action.Name switch
        {
            "app.status" => Status(),
            "app.review" => await ReviewAsync(),
            "gpu.settings.catalog" => NvSettingsCatalog.Definitions,
            "system.optimizations.catalog" => new
            {
                Tweaks = await OptimizationScan.ReadTweaksAsync(),
                Groups = await SystemInspectionCache.Groups()
            },
            "system.low-memory.status" => await LowMemoryHealthCache.ReadAsync(refresh: true),
            "frame.status" => FrameStatus(),
            _ => throw new ArgumentException("未开放的操作：" + action.Name)
        };
        return BackendResult.Ok(action.Name, action.Description, data);
    }

    /// <summary>The records still unconfirmed once the user has closed the review flow.</summary>
    private async Task<IReadOnlyList<BackendUnconfirmedStore.Review>> ReviewAsync()
    {
        await _review();
        return BackendUnconfirmedStore.ReviewAll();
    }

    private static object FrameStatus()
    {
        var settings = AppSettingsStore.Read();
        var monitor = ServiceLocator.GameMonitor;
        var now = DateTimeOffset.UtcNow;
        var snapshot = monitor.Latest;
        return new
        {
            settings.FrameModeActive,
            Execution = settings.FrameModeActive
                ? FrameStatusPresentation.Execution(snapshot, now, monitor.AutomationError) : null,
            Game = FrameStatusPresentation.Game(monitor.TargetRunning, GameTargetService.Default.Current.DisplayName),
            Power = FrameStatusPresentation.Power(settings.FramePowerLockEnabled, settings.FramePowerLockTargetGuid,
                snapshot, now),
            Dwm = FrameStatusPresentation.Dwm(settings.DwmRestartOnGameStart, settings.FrameModeActive, snapshot, now,
                monitor.AutomationError),
            Monitor = monitor.StatusDetail,
            Snapshot = snapshot
        };
    }
}
