using System.Text.Json.Serialization;

namespace RaldeTix.Services;

/// <summary>本工具停用自启动登记前保存的原始备份。</summary>
public sealed record StartupItemBackup(StartupItemOriginal Original, string Sid, DateTimeOffset SavedUtc)
{
    /// <summary>
    /// Sid and the save time are included, so two backups of identical content still get different
    /// fingerprints.
    /// </summary>
    [JsonIgnore] public string Fingerprint => StartupItemOriginal.Hash(Original.Fingerprint + "|" + Sid + "|" + SavedUtc.UtcTicks);
}
