namespace RaldeTix.Backends;

/// <summary>宿主发给后端的握手：随机数、宿主版本与数据目录。</summary>
public sealed record BackendHello(string Nonce, string HostVersion, string DataDirectory);
