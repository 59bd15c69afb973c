namespace RaldeTix.Execution.Procman;

/// <summary>单项读写结果：成功时 Value 为回读值（规范化文本），失败时 Error 为原因。</summary>
public sealed class ProcmanCapabilityResult
{
    public bool Ok { get; private init; }
    public string? Value { get; private init; }
    /// <summary>
    /// Error is empty on success and Value is null on failure, so check Ok before reading either.
    /// </summary>
    public string Error { get; private init; } = "";
    public static ProcmanCapabilityResult Success(string value) => new() { Ok = true, Value = value };
    public static ProcmanCapabilityResult Failure(string error) => new() { Ok = false, Error = error };
}
