using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>App side of the backend pipe and the app's own rules, through the program's classes.</summary>
public sealed class AppTests
{
    /// <summary>A peer speaking the backend side of the protocol over the real pipe, for a stand-in process.</summary>
    private static async Task FakeBackendAsync(Stream pipe, Process process, string image, bool dropOnInvoke)
    {
        var writer = new BackendPipeWriter(pipe);
        var hello = (await BackendFrameStream.ReadFrameAsync(pipe, default))!;
        var parsed = BackendMessages.ParseHello(hello.Payload);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(image)));
        await writer.WriteAsync(BackendMessages.EncodeReady("procman", hello.SessionId, hello.RequestId, new BackendReady(
            parsed.Nonce, "procman", "1.0.0", 0, process.Id, process.StartTime.ToUniversalTime().Ticks, image, sha, 0, 0, 0, 0, 0, 0)));
        while (await BackendFrameStream.ReadFrameAsync(pipe, default) is { } frame)
        {
            if (frame.Type == BackendFrameType.Invoke)
            {
                if (dropOnInvoke) { process.Kill(); await pipe.DisposeAsync(); return; }
                await writer.WriteAsync(BackendMessages.EncodeProgress("procman", frame.SessionId, frame.RequestId, new BackendProgress(50, "半程", "run")));
                await writer.WriteAsync(BackendMessages.EncodeResult("procman", frame.SessionId, frame.RequestId, BackendResult.Ok("procman.status", "完成")));
            }
            else if (frame.Type == BackendFrameType.Stop)
            {
                await writer.WriteAsync(BackendMessages.EncodeStatus("procman", frame.SessionId, Guid.NewGuid(), new BackendStatus(
                    "stopped", null, System.Text.Json.JsonSerializer.SerializeToElement(OperationResult.Ok("收尾完成"), BackendJson.SerializerOptions))));
                process.Kill();
                await pipe.DisposeAsync();
                return;
            }
        }
    }

    /// <summary>Records each report on the reporting thread, so nothing is left queued when the result arrives.</summary>
    private sealed class Recorded : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    private static async Task<(BackendClient Client, Task Peer, Process Process)> ConnectAsync(bool dropOnInvoke)
    {
        var process = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var image = process.MainModule!.FileName;
        var name = "raldetix-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var peerPipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), peerPipe.ConnectAsync());
        var peer = FakeBackendAsync(peerPipe, process, image, dropOnInvoke);
        var client = await BackendClient.ConnectAsync(BackendModules.Require("procman"), server, process, image, null, default);
        return (client, peer, process);
    }

    [Fact]
    public async Task BackendClient_HandshakeInvokeAndStopOverPipe()
    {
        var (client, peer, _) = await ConnectAsync(false);
        var progress = new Recorded();
        var result = await client.InvokeAsync("procman.status", null, progress, default);
        await client.QuiesceAsync(TimeSpan.FromSeconds(10));
        await peer;

        Assert.Equal("ok", result.Status);
        Assert.True(client.ExitConfirmed);
        Assert.False(client.RequiresAttention);
        Assert.False(client.IsUsable);
        Assert.DoesNotContain(client, BackendSessions.Snapshot());
        Assert.Contains("半程", progress);
    }

    [Fact]
    public async Task BackendClient_DisconnectDuringWriteKeepsEvidenceAndAttention()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        BackendUnconfirmedStore.ProcessSnapshotForTests = () => [];
        var (client, peer, _) = await ConnectAsync(true);

        await Assert.ThrowsAsync<IOException>(() => client.InvokeAsync("procman.process.set", new { Pid = 1 }, null, default));
        await peer;

        Assert.True(client.RequiresAttention);
        var review = Assert.Single(BackendUnconfirmedStore.ReviewAll(), r => r.Module == "procman");
        Assert.Equal("procman.process.set", review.Command);
        Assert.Equal("disconnected", review.Reason);
        // The notice is offered once; after it was presented only the solicited list keeps it.
        var pending = BackendAttention.Snapshot(true);
        Assert.Contains(pending, item => item.Module == "procman");
        BackendAttention.Presented(pending);
        Assert.DoesNotContain(BackendAttention.Snapshot(true), item => item.Module == "procman");
        Assert.Contains(BackendAttention.Snapshot(false), item => item.Module == "procman");
        Assert.Throws<InvalidOperationException>(() => BackendUnconfirmedStore.BeginIntent(new("procman", "procman.process.set",
            Guid.NewGuid(), Guid.NewGuid(), "", 1, 1, "")));
    }

    [Fact]
    public void BackendOperationGate_BlocksNewWorkButLetsControlFlowThrough()
    {
        BackendOperationGate.Check();
        using (BackendOperationGate.BlockNewOperations())
        {
            Assert.Throws<InvalidOperationException>(BackendOperationGate.Check);
            using (BackendOperationGate.AllowControlOperations()) BackendOperationGate.Check();
            Assert.Throws<InvalidOperationException>(BackendOperationGate.Check);
        }
        BackendOperationGate.Check();
    }

    [Fact]
    public void FrameTimerIgnoreDurability_RequiresConfirmedReadingNearTarget()
    {
        var now = DateTimeOffset.UtcNow;
        var held = new FrameTimerIgnoreSnapshot { Maintaining = true, InstanceCount = 1, AppliedCount = 1, IgnoreApplied = true, UpdatedUtc = now };

        Assert.True(FrameTimerIgnoreDurability.Evaluate(held with { PostApplyReachabilityConfirmed = true, AfterPolicyClock100ns = 5400 }, now, true, 5000).Durable);
        Assert.True(FrameTimerIgnoreDurability.Evaluate(held with { PostApplyReachabilityConfirmed = true, AfterPolicyClock100ns = 5600 }, now, true, 5000).Pending);
        Assert.True(FrameTimerIgnoreDurability.Evaluate(held, now, true, 5000).Pending);
        var stopped = FrameTimerIgnoreDurability.Evaluate(held with { PostApplyReachabilityConfirmed = true, AfterPolicyClock100ns = 5000 }, now, false, 5000);
        Assert.False(stopped.Durable || stopped.Pending);
    }

    [Fact]
    public void UpdateService_ParsesTaggedVersionsAndComparesMissingPartsAsZero()
    {
        Assert.True(UpdateService.TryParseVersion("Beta1.2", out var beta));
        Assert.Equal(0, UpdateService.CompareVersions(beta, new Version(1, 2, 0, 0)));
        Assert.True(UpdateService.CompareVersions(new Version(1, 10), beta) > 0);
        Assert.False(UpdateService.TryParseVersion("1.2-rc", out _));
        Assert.True(UpdateChannelPolicy.IsNewerBeta(new UpdateCheckResult(true, new UpdateManifest { Version = "Beta1.3", DisplayVersion = "Beta1.3" }), beta));
        // Automatic prefers the internal list on the internal channel; the fixed server accepts only its own host.
        var config = new UpdateConfig { ManifestUrls = ["https://github.com/m"], InternalManifestUrls = ["https://github.com/i"] };
        Assert.Equal(["https://github.com/i"], UpdateServerPolicy.ManifestSources(config, new AppSettings { UpdateServer = UpdateServer.Automatic, UpdateChannel = UpdateChannel.Internal }));
        var selfHosted = Assert.Single(UpdateServerPolicy.ManifestSources(config, new AppSettings()));
        Assert.True(UpdateServerPolicy.Allows(UpdateServer.SelfHosted, selfHosted) && !UpdateServerPolicy.Allows(UpdateServer.SelfHosted, "https://github.com/i"));
    }

    [Fact]
    public void OperationResult_SentAsResultDataIsReadBackWhole()
    {
        var sent = new OperationResult { Success = true, Message = "已完成", IsPartial = true, RequiresReboot = true, DiagnosticsDirectory = @"C:\d" };
        var read = BackendResults.Map(BackendResult.Ok("system.tweaks.apply", "ok", sent), "优化");
        Assert.Equal((true, "已完成", true, true, @"C:\d"), (read.Success, read.Message, read.IsPartial, read.RequiresReboot, read.DiagnosticsDirectory));
        // A failed status wins over the data it carries.
        var failed = new BackendResult("failed", "c", "坏", [], false, System.Text.Json.JsonSerializer.SerializeToElement(sent, BackendJson.SerializerOptions));
        Assert.False(BackendResults.Map(failed, "优化").Success);
    }
}
