namespace RaldeTix.Inspection;

/// <summary>服务登记与运行状态：Start 取自服务键，RuntimeState 为 SCM 当前状态（1 停止，4 运行）。</summary>
public sealed record ServiceReading(bool? Exists, int? Start, int? RuntimeState, string Error);
