namespace RaldeTix.Services;

/// <summary>自动服务器模式下的清单来源；内测通道有内测列表时优先使用。</summary>
internal sealed class UpdateConfig
{
    public List<string>? ManifestUrls { get; set; } = [];
    public List<string> InternalManifestUrls { get; set; } = [];
}
