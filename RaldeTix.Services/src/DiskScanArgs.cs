namespace RaldeTix.Services;

/// <summary>电脑清理扫描与清理的参数（目前无字段）。</summary>
public sealed class DiskScanArgs
{
}
