namespace RaldeTix.Backends;

/// <summary>无参数命令的 invoke args，序列化为 {}。</summary>
public sealed record EmptyRequest;
