using System.Numerics;

namespace RaldeTix.Services;

internal enum CcdDetectionSource
{
    ProcessorDie,
    L3Fallback,
    Unknown
}

public readonly record struct CpuDomain(int Group, ulong Mask, int CacheSizeBytes = 0);

/// <summary>
/// 纯函数：把 CPU 集合边界转换为 CCD。系统拓扑优先，L3 作兜底。
/// </summary>
internal static class CcdTopologyDetector
{
    internal static (List<CcdInfo> Ccds, CcdDetectionSource Source) Detect(
        IReadOnlyList<CpuCoreInfo> cores,
        IReadOnlyList<CpuDomain> dies,
        IReadOnlyList<CpuDomain> l3Domains,
        AmdCcdModel? model = null)
    {
        // More reported cores than the model has physical cores means the input cannot be trusted,
        // so no CCDs are reported.
        if (!ValidCores(cores) || model != null && cores.Count > model.PhysicalCores)
            return ([], CcdDetectionSource.Unknown);

        bool ok = TryBuild(cores, dies, l3Domains, out var processor);
        ok = ok && FitsModel(processor, model);
        List<CcdInfo> fallback = [];
        // L3 边界可能是核心复合体等非 CCD 芯片单元；身份确认前不把它写成 CCD。
        bool fallbackOk = (model?.L3IsCcd ?? true) && l3Domains
            .GroupBy(d => (d.Group, d.Mask)).All(g => g.Select(d => d.CacheSizeBytes).Distinct().Count() == 1)
            && l3Domains.All(d => d.CacheSizeBytes == 32 * 1048576 || d.CacheSizeBytes == 96 * 1048576 && (model is null || model.MaxL3Mb == 96)) &&
            TryBuild(cores, l3Domains, l3Domains, out fallback) && FitsModel(fallback, model);
        // With a known model, the L3 split wins if it finds more CCDs than the die topology, for
        // example 2 from L3 against 1 from dies.
        if (fallbackOk && (!ok || model != null && fallback.Count > processor.Count))
            return (fallback, CcdDetectionSource.L3Fallback);
        if (ok)
            return (processor, CcdDetectionSource.ProcessorDie);
        return ([], CcdDetectionSource.Unknown);
    }

    private static bool FitsModel(List<CcdInfo> ccds, AmdCcdModel? model)
        => model is null || ccds.Count <= model.CcdCount;

    private static bool ValidCores(IReadOnlyList<CpuCoreInfo> cores)
    {
        if (cores.Count == 0) return false;
        var coveredCores = new Dictionary<int, ulong>();
        foreach (var core in cores)
        {
            // A core with an empty mask, or one that overlaps a core already seen in the same
            // group, makes the whole set invalid.
            if (core.Group < 0 || core.Mask == 0 || (coveredCores.GetValueOrDefault(core.Group) & core.Mask) != 0)
                return false;
            coveredCores[core.Group] = coveredCores.GetValueOrDefault(core.Group) | core.Mask;
        }
        return true;
    }

    private static bool TryBuild(
        IReadOnlyList<CpuCoreInfo> cores,
        IReadOnlyList<CpuDomain> domains,
        IReadOnlyList<CpuDomain> l3Domains,
        out List<CcdInfo> ccds)
    {
        ccds = [];
        if (domains.Count == 0 || domains.Any(d => d.Group < 0 || d.Mask == 0)) return false;

        var seenDomains = domains.DistinctBy(d => (d.Group, d.Mask)).OrderBy(d => d.Group)
            .ThenBy(d => BitOperations.TrailingZeroCount(d.Mask)).ToList();
        var covered = new Dictionary<int, ulong>();
        foreach (var domain in seenDomains)
        {
            // 拓扑外不能是 ULong.MaxValue，否则最高位真实核心会被 GetOrDefault 吸纳。
            var coveredMask = covered.GetValueOrDefault(domain.Group);
            // Overlapping domains make the membership of a core ambiguous, so the result is
            // rejected.
            if ((coveredMask & domain.Mask) != 0) return false;
            covered[domain.Group] = coveredMask | domain.Mask;
            var domainCores = cores.Where(c => c.Group == domain.Group && (c.Mask & domain.Mask) != 0).ToList();
            int coreCount = domainCores.Count;
            // A domain must hold 1 to 8 cores, and each core must lie entirely inside it.
            if (coreCount is > 8 or 0 ||
                domainCores.Any(c => (c.Mask & domain.Mask) != c.Mask))
                return false;
            // L3 capacity adds up the distinct cache domains that fit inside this domain; negative
            // sizes count as zero.
            long cache = l3Domains.Where(c => c.Group == domain.Group && c.Mask != 0 && (c.Mask & domain.Mask) == c.Mask)
                .DistinctBy(c => (c.Group, c.Mask)).Sum(c => Math.Max(0, c.CacheSizeBytes));
            ccds.Add(new CcdInfo
            {
                Index = ccds.Count,
                Group = domain.Group,
                Mask = domain.Mask,
                CoreCount = coreCount,
                LogicalCount = BitOperations.PopCount(domain.Mask),
                L3CacheMb = Math.Round(cache / 1048576.0, 1)
            });
        }
        var allCoverage = cores.GroupBy(c => c.Group).ToDictionary(g => g.Key, g => g.Aggregate(0UL, (mask, c) => mask | c.Mask));
        // 任一 CPU 分组未被拓扑证明归属时返回 false。
        return covered.Count == allCoverage.Count && allCoverage.All(g => covered.TryGetValue(g.Key, out var m) && m == g.Value);
    }
}
