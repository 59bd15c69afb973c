using RaldeTix.Backends;

namespace RaldeTix.Services.TweakDb;

/// <summary>服务组逐项执行结果；Result 为空时由 Success 与 Message 生成结果。</summary>
public sealed class BxServiceGroupApplyResult
{
    public bool Success { get; init; }
    public bool HasPartial { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public List<BackendResultItem> Items { get; init; } = [];
    public OperationResult? Result { get; init; }
}
