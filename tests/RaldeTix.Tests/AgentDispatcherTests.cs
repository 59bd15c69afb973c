using System.Text.Json;
using RaldeTix.AgentBridge;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The app's answer to the agent pipe, through the dispatcher the MCP access host creates.</summary>
public sealed class AgentDispatcherTests
{
    public AgentDispatcherTests() => AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());

    // The arguments as RaldeTix.Mcp sends them (AgentPipe.CallAsync).
    private static AgentRequest Request(string method, object arguments) =>
        new("", method, JsonSerializer.SerializeToElement(arguments, AgentPipe.Json));

    private static AgentOperation Submit(AgentDispatcher dispatcher, string action, object arguments, string requestId) =>
        (AgentOperation)dispatcher.Dispatch(Request("submit", new { action, arguments, requestId }));

    private static async Task<AgentOperation> PollAsync(AgentDispatcher dispatcher, Guid id, Func<AgentOperation, bool> until)
    {
        for (var i = 0; i < 200; i++)
        {
            var operation = (AgentOperation)dispatcher.Dispatch(Request("operation", new { id = id.ToString() }));
            if (until(operation)) return operation;
            await Task.Delay(25);
        }
        throw new TimeoutException("操作状态未在预期时间内变化。");
    }

    [Fact]
    public async Task An_app_action_is_answered_in_the_app_and_polled_to_its_result()
    {
        var asked = false;
        var dispatcher = new AgentDispatcher((_, _, _) => { asked = true; return Task.FromResult(true); }, () => Task.CompletedTask, () => true, false);

        var submitted = Submit(dispatcher, "app.status", new { }, "status-1");
        var done = await PollAsync(dispatcher, submitted.Id, o => o.State is not ("queued" or "running"));
        Assert.Equal("completed", done.State);
        Assert.False(asked);
        Assert.Equal(AppVersion.Text, done.Result!.Data!.Value.GetProperty("version").GetString());
        Assert.Equal(0, done.Result.Data.Value.GetProperty("unconfirmed").GetArrayLength());
        // The same requestId returns the same operation; a finished one is not cancelled.
        Assert.Equal(submitted.Id, Submit(dispatcher, "app.status", new { }, "status-1").Id);
        Assert.Equal("completed", ((AgentOperation)dispatcher.Dispatch(Request("cancel", new { id = done.Id.ToString() }))).State);

        var status = JsonSerializer.SerializeToElement(dispatcher.Dispatch(Request("status", new { })), AgentPipe.Json);
        Assert.Equal(AppVersion.Text, status.GetProperty("version").GetString());
        Assert.False(status.GetProperty("activeOperation").GetBoolean());
    }

    [Fact]
    public void Submit_is_refused_while_off_or_maintaining_and_for_an_unknown_action_or_a_missing_argument()
    {
        var enabled = false;
        var dispatcher = new AgentDispatcher((_, _, _) => Task.FromResult(true), () => Task.CompletedTask, () => enabled, true);
        Assert.Contains("MCP 已关闭", Assert.Throws<InvalidOperationException>(() => Submit(dispatcher, "app.status", new { }, "r1")).Message);

        enabled = true;
        using (BackendOperationGate.BlockNewOperations())
            Assert.Throws<InvalidOperationException>(() => Submit(dispatcher, "app.status", new { }, "r2"));
        Assert.Contains("未开放的操作", Assert.Throws<ArgumentException>(() => Submit(dispatcher, "system.format", new { }, "r3")).Message);
        Assert.Contains("缺少显式参数", Assert.Throws<ArgumentException>(() => Submit(dispatcher, "procman.process.set", new { }, "r4")).Message);
        Assert.False(dispatcher.Operations.HasActive);
    }

    [Fact]
    public async Task A_mutation_waits_for_the_users_confirmation_and_cancel_ends_it_unrun()
    {
        var confirmEnded = new TaskCompletionSource();
        var reviewed = false;
        var dispatcher = new AgentDispatcher(async (_, _, token) =>
        {
            try { await Task.Delay(Timeout.Infinite, token); return true; }
            finally { confirmEnded.SetResult(); }
        }, () => { reviewed = true; return Task.CompletedTask; }, () => true, false);

        var submitted = Submit(dispatcher, "app.review", new { }, "review-1");
        await PollAsync(dispatcher, submitted.Id, o => o.State == "awaiting_confirmation");
        var cancelled = (AgentOperation)dispatcher.Dispatch(Request("cancel", new { id = submitted.Id.ToString() }));
        Assert.Equal("cancelled", cancelled.State);
        await confirmEnded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("cancelled", (await PollAsync(dispatcher, submitted.Id, _ => true)).State);
        Assert.False(reviewed);
    }
}
