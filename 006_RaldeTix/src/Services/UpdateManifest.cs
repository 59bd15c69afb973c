namespace RaldeTix.Services;

/// <summary>更新清单中决定通道与版本比较的字段。</summary>
internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string Channel { get; set; } = "";
}
