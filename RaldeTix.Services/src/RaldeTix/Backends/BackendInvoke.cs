using System.Text.Json;

namespace RaldeTix.Backends;

/// <summary>invoke 载荷：白名单命令名与对象参数。</summary>
public sealed record BackendInvoke(string Command, JsonElement Args);
