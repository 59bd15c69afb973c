using System.IO;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>自动服务器模式下的清单来源；内测通道有内测列表时优先使用。</summary>
internal sealed class UpdateConfig
{
    public List<string>? ManifestUrls { get; set; } = [];
    public List<string> InternalManifestUrls { get; set; } = [];

    /// <summary>
    /// The installer's update-source.json beside the program (which no update may rewrite). Without
    /// it the automatic mode tries GitHub first, then the self-hosted server.
    /// </summary>
    internal static UpdateConfig Load(string path)
    {
        if (File.Exists(path)) return JsonSerializer.Deserialize<UpdateConfig>(File.ReadAllBytes(path), RaldeTix.Updates.FileUpdateRules.Json) ?? new();
        var github = UpdateServerPolicy.ManifestSources(new(), new AppSettings { UpdateServer = UpdateServer.Github }).Single();
        return new() { ManifestUrls = [github, UpdateService.SelfHostedManifest(UpdateChannel.Public)], InternalManifestUrls = [github, UpdateService.SelfHostedManifest(UpdateChannel.Internal)] };
    }
}
