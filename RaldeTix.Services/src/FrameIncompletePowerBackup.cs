namespace RaldeTix.Services;

/// <summary>帧数不完整测试期间产生的独立生成电源快照</summary>
public sealed record FrameIncompletePowerBackup(
    string FileName,
    string Path,
    string Fingerprint,
    string Reason);
