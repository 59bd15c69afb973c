using System.Buffers.Binary;
using System.Text.Json;
using RaldeTix.AgentBridge;
using Xunit;

namespace RaldeTix.Tests;

public sealed class AgentBridgeTests
{
    [Fact]
    public async Task Pipe_framing_round_trips_and_refuses_a_bad_length()
    {
        using var stream = new MemoryStream();
        var request = new AgentRequest(new string('a', 64), "submit", JsonSerializer.SerializeToElement(new { action = "procman.status" }));
        await AgentPipe.WriteAsync(stream, request, CancellationToken.None);
        stream.Position = 0;
        var read = await AgentPipe.ReadAsync<AgentRequest>(stream, CancellationToken.None);
        Assert.Equal((request.Token, request.Method), (read.Token, read.Method));
        Assert.Equal("procman.status", read.Arguments.GetProperty("action").GetString());

        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, AgentPipe.MaxBytes + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => AgentPipe.ReadAsync<AgentRequest>(new MemoryStream(header), CancellationToken.None));
    }

    [Fact]
    public void Validate_refuses_an_unknown_field_and_a_missing_required_argument()
    {
        JsonElement Args(string json) => JsonDocument.Parse(json).RootElement;
        Assert.Equal("x", AgentCatalog.Validate("system.advanced.apply", Args("""{"groupId":"x"}""")).GetProperty("groupId").GetString());
        // The ReBAR warning can only be accepted in the app, so an agent sending it is refused.
        Assert.Throws<ArgumentException>(() => AgentCatalog.Validate("gpu.driver.apply", Args("""{"changes":[],"rebarWarningAccepted":true}""")));
        // Mutating actions must state every argument explicitly.
        Assert.Throws<ArgumentException>(() => AgentCatalog.Validate("system.advanced.apply", Args("{}")));
    }
}
