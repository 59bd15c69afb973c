namespace RaldeTix.Execution.Procman;

/// <summary>Win10 定时器忽略策略自检结果；Accepted 为 false 时 Error 说明原因。</summary>
internal sealed record FrameTimerPolicyResult(bool Accepted, string Error);
