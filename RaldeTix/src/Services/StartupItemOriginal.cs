using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RaldeTix.Services;

/// <summary>
/// 一条自启动登记的原样内容：Run 值（ValueKind 为注册表类型，Data 为命令原文）或启动目录快捷方式
/// （Data 为文件字节的 Base64，另含时间、属性、来源标记与 ACL）。
/// </summary>
public sealed record StartupItemOriginal(StartupItemScope Scope, string Name, int ValueKind, string Data,
    long CreatedTicks, long ModifiedTicks, int Attributes, string? Zone, string Acl)
{
    /// <summary>登记身份：范围加名称（名称不区分大小写）。</summary>
    [JsonIgnore] public string Id => Hash((int)Scope + "|" + Name.ToUpperInvariant());
    /// <summary>
    /// Unlike Id, this covers every field including times, attributes and ACL, and keeps the name's
    /// case. A null and an empty Zone hash the same.
    /// </summary>
    [JsonIgnore] public string Fingerprint => Hash(string.Join("|", (int)Scope, Name, ValueKind, Data, CreatedTicks, ModifiedTicks, Attributes, Zone ?? "", Acl));

    /// <summary>启动内容相同：同一登记且类型、数据和来源标记一致（不比较时间、属性和 ACL）。</summary>
    public bool SameContent(StartupItemOriginal other) => Scope == other.Scope &&
        Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) && ValueKind == other.ValueKind &&
        Data == other.Data && Zone == other.Zone;

    /// <summary>
    /// The result is uppercase hex of SHA-256 over UTF-8, always 64 characters, which matches
    /// ValidId.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
