using System.Buffers;
using System.Text.Json;
using RaldeTix.Backends;
using Xunit;

namespace RaldeTix.Tests;

public sealed class BackendProtocolTests
{
    private static BackendFrame Decode(byte[] bytes)
    {
        var buffer = new ReadOnlySequence<byte>(bytes);
        Assert.True(BackendProtocol.TryReadFrame(ref buffer, out var frame));
        Assert.Equal(0, buffer.Length);
        return frame!;
    }

    [Fact]
    public void Codec_round_trips_an_invoke_and_a_result()
    {
        Guid session = Guid.NewGuid(), request = Guid.NewGuid();
        var args = JsonSerializer.SerializeToElement(new { scope = "user" });
        var frame = Decode(BackendMessages.EncodeInvoke("procman", session, request, new BackendInvoke("procman.process.list", args)));
        Assert.Equal((BackendFrameType.Invoke, "procman", session, request), (frame.Type, frame.Module, frame.SessionId, frame.RequestId));
        var invoke = BackendMessages.ParseInvoke(frame.Payload);
        Assert.Equal(("procman.process.list", "user"), (invoke.Command, invoke.Args.GetProperty("scope").GetString()));

        var result = BackendMessages.ParseResult(Decode(BackendMessages.EncodeResult("procman", session, request,
            BackendResult.PartialResult("procman.process.set", "部分完成", [new BackendResultItem("cpu", BackendItemStatuses.Applied, "")]))).Payload);
        Assert.Equal((BackendItemStatuses.Partial, "procman.process.set", true), (result.Status, result.Code, result.RequiresReview));
        Assert.Equal("cpu", Assert.Single(result.Items).Id);
    }

    [Fact]
    public void Frames_for_an_unknown_module_or_command_are_refused()
    {
        Guid session = Guid.NewGuid(), request = Guid.NewGuid();
        // A retired module's id is not a module the host may talk to.
        Assert.Throws<BackendContractException>(() => Decode(BackendProtocol.Encode(BackendFrameType.Ping, "shaderkiller", session, request, "{}")));
        var invoke = Decode(BackendMessages.EncodeInvoke("system", session, request, new BackendInvoke("procman.status", JsonSerializer.SerializeToElement(new { }))));
        var command = BackendMessages.ParseInvoke(invoke.Payload).Command;
        Assert.False(BackendModules.IsAllowed(invoke.Module, command));
        Assert.Throws<BackendContractException>(() => BackendModules.TimeoutFor(invoke.Module, command));
    }

    [Fact]
    public async Task Pipe_writer_and_frame_stream_carry_whole_frames_in_order_and_stop_at_end_of_stream()
    {
        Guid session = Guid.NewGuid();
        using var pipe = new MemoryStream();
        var writer = new BackendPipeWriter(pipe);
        var requests = Enumerable.Range(0, 50).Select(_ => Guid.NewGuid()).ToArray();
        var writes = requests.Select((r, i) => i % 2 == 0
            ? writer.WriteAsync(BackendMessages.EncodePong("cpuframe", session, r))
            : Task.Run(() => writer.SafeWriteProgress("cpuframe", session, r, new BackendProgress(i, new string('进', 3000), "stage")))).ToArray();
        await Task.WhenAll(writes);
        await writer.FlushAsync();
        pipe.Position = 0;
        var read = new List<Guid>();
        while (await BackendFrameStream.ReadFrameAsync(pipe, CancellationToken.None) is { } frame) read.Add(frame.RequestId);
        Assert.Equal(requests.Order(), read.Order());
        // Frames written from one thread keep their order.
        Assert.Equal(requests.Where((_, i) => i % 2 == 0), read.Where(r => Array.IndexOf(requests, r) % 2 == 0));
    }
}
