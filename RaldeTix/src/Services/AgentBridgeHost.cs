using System.Text.Json;
using RaldeTix.AgentBridge;

namespace RaldeTix.Services;

/// <summary>
/// MCP access for this run of RaldeTix.exe: while the switch is on, an AgentPipeServer for the app
/// directory answers through an AgentDispatcher. The switch is kept in memory only: it is off at
/// every start until the Settings page turns it on. Each time access is turned on a new
/// session (its own AgentOperations) starts; turning it off or closing the app refuses new work and
/// cancels what has not started, while running operations finish.
/// </summary>
internal sealed class AgentBridgeHost : IAsyncDisposable
{
    private readonly Func<AgentAction, JsonElement, CancellationToken, Task<bool>> _confirm;
    private readonly Func<Task> _review;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AgentDispatcher? _dispatcher;
    private AgentPipeServer? _server;
    private bool _closed;

    public AgentBridgeHost(Func<AgentAction, JsonElement, CancellationToken, Task<bool>> confirm, Func<Task> review)
    {
        _confirm = confirm;
        _review = review;
    }

    public bool Enabled { get; private set; }

    /// <summary>The settings switch for this run: opens or closes access at once.</summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        Enabled = enabled;
        await ApplyAsync();
    }

    /// <summary>Serves the pipe while the switch is on and stops it while off.</summary>
    private async Task ApplyAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var on = !_closed && Enabled;
            if (on == (_server is not null)) return;
            if (!on) { await StopAsync(); return; }
            var dispatcher = new AgentDispatcher(_confirm, _review, () => Enabled, ElevationHelper.IsElevated);
            _server = new AgentPipeServer(BackendEnvironment.AppRoot,
                request => Task.FromResult<object?>(dispatcher.Dispatch(request)));
            _dispatcher = dispatcher;
        }
        finally { _gate.Release(); }
    }

    private async Task StopAsync()
    {
        // The session refuses new submissions before the pipe closes, so nothing is queued after Close.
        _dispatcher?.Operations.Close();
        _dispatcher = null;
        var server = _server;
        _server = null;
        if (server is not null) await server.DisposeAsync();
    }

    /// <summary>On exit: turns access off and closes this session's operations and the pipe.</summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { _closed = true; Enabled = false; await StopAsync(); }
        finally { _gate.Release(); }
    }
}
