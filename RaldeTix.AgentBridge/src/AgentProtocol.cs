using System.Text.Json;

namespace RaldeTix.AgentBridge;

/// <summary>
/// Describes how a client locates and authenticates with a running instance.
/// </summary>
public sealed record AgentEndpoint(int Protocol, string Pipe, string Token, int Pid, long StartTicks, string AppDirectory);
public sealed record AgentRequest(string Token, string Method, JsonElement Arguments);
public sealed record AgentResponse(bool Success, JsonElement? Data, string? Error);
