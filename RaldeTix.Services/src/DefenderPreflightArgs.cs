namespace RaldeTix.Services;

/// <summary>Defender 预检的批次条目。</summary>
public sealed class DefenderPreflightArgs
{
    /// <summary>
    /// Null and empty both mean no batch items were supplied.
    /// </summary>
    public List<DefenderBatchItem>? Items { get; init; }
}
