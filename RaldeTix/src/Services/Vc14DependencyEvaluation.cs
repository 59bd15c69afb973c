using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services;

internal static partial class Vc14DependencyPolicy
{
    /// <summary>
    /// Each dependent of the product's providers is approved for IGNOREDEPENDENCIES only when every
    /// owner of that reference is a verified Microsoft 14.x redistributable of the same
    /// architecture: by its own signed package with the same BundleId, or as a pinned baseline
    /// bundle whose original package verifies. Any other reference stops the uninstall.
    /// </summary>
    internal static Vc14DependencyApproval Evaluate(Vc14Entry product, IReadOnlyList<Vc14DependencyProvider> providers,
        Func<string, IReadOnlyList<Vc14DependencyOwner>> readOwners, Func<Vc14BaselineInfo, string, bool> verifyPinned,
        Action<Vc14DependencyReport> report)
    {
        List<Vc14DependencyReference> references = [];
        List<string> issues = [];
        string arch = product.Architecture;
        foreach (var provider in providers)
            foreach (var client in provider.Clients)
            {
                var owners = readOwners(client);
                bool signed = owners.Count > 0 && owners.All(o => o.ReadIssue.Length == 0 && IsRuntimeName(o.Name, arch)
                    && o.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                    && o is { CacheVerified: true, Proof: { Verified: true } proof } && SameCode(proof.BundleId, client) && proof.Architecture == arch);
                var pinned = signed ? null : Vc14BaselineInfo.All.FirstOrDefault(info => info.BundleIds.TryGetValue(arch, out var id) && SameCode(id, client)
                    && HasVerifiedBaselineOwners(info, arch, owners, verifyPinned(info, arch)));
                bool approved = signed || pinned is not null;
                string reason = signed ? "引用归属为已核验签名的微软 14.x 运行库包装。"
                    : pinned is not null ? "引用归属为固定基线 " + pinned.Label + " 的微软运行库包装。"
                    : owners.Count == 0 ? "引用归属无法确认。"
                    : "引用归属未通过核验：" + string.Join("；", owners.Select(o => o.ReadIssue.Length > 0 ? o.ReadIssue : (o.Name.Length > 0 ? o.Name : o.Location)));
                references.Add(new(provider.Location, provider.Key, client, owners, approved, reason));
                if (!approved) issues.Add(client + "：" + reason);
            }
        report(new Vc14DependencyReport(product, providers, references, issues));
        if (issues.Count > 0) throw new IOException("14.x 共享依赖未通过核验，未执行卸载：" + string.Join("；", issues.Take(4)));
        var clients = references.Select(r => r.Client).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { providers, references }))), clients,
            string.Join("；", references.Select(r => r.Client + "：" + r.Reason)));
    }
}
