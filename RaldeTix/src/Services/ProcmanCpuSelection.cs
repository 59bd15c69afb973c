/*
 * Turns a list of logical CPUs into per-group bitmasks, named selection presets and readable
 * descriptions. Presets builds each candidate CPU subset by core kind, then by CCD or, failing
 * that, by die and L3 cache, and finally by SMT thread. Each subset passes through Masks, and only
 * non-empty results are kept. Describe formats one CPU's known topology fields as text lines.
 */
namespace RaldeTix.Services;

internal static class ProcmanCpuSelection
{
    /// <summary>
    /// Groups keep the order in which each group first appears in the input. Within a group, each
    /// CPU sets bit Index, so CPUs 0 and 2 in group 0 give mask 0x5. An empty input yields an empty
    /// list.
    /// </summary>
    internal static List<ProcmanGroupMask> Masks(IEnumerable<ProcmanLogicalCpu> cpus)
        => [.. cpus.GroupBy(static c => c.Group).Select(static g =>
            new ProcmanGroupMask(g.Key, g.Aggregate(0UL, static (mask, cpu) =>
                mask | (1UL << cpu.Index))))];

    internal static List<Preset> Presets(ProcmanTopologyResult topology)
    {
        List<Preset> result = [];
        foreach (string kind in (string[])["P", "E"])
        {
            Add(kind == "P" ? "性能核 (P)" : "能效核 (E)",
                topology.Processors.Where(c => c.CoreKind == kind));
        }
        // CCD presets are listed in ascending CCD number. When any CPU carries a CCD, the die and
        // L3 fallbacks below are skipped.
        foreach (int ccd in topology.Processors.Where(c => c.Ccd is not null)
            .Select(c => c.Ccd!.Value).Distinct().Order())
        {
            Add($"CCD{ccd} · L3 推定", topology.Processors.Where(c => c.Ccd == ccd));
        }
        if (!topology.Processors.Any(c => c.Ccd is not null))
        {
            foreach (int die in topology.Processors.Where(c => c.Die is not null)
                .Select(c => c.Die!.Value).Distinct().Order())
            { Add($"物理 Die {die}", topology.Processors.Where(c => c.Die == die)); }
            foreach (int cache in topology.Processors.Where(c => c.L3 is not null)
                .Select(c => c.L3!.Value).Distinct().Order())
            { Add($"L3 分组 {cache}", topology.Processors.Where(c => c.L3 == cache)); }
        }
        if (topology.Processors.Count > 0)
        {
            // The SMT split is offered only if every CPU knows its core and thread and at least
            // one core runs more than one thread. Thread 0 of each core forms the first preset,
            // and all higher threads form the second.
            if (topology.Processors.All(c => c.Core is not null && c.Thread is not null) &&
                topology.Processors.Any(c => c.ThreadCount > 1))
            {
                Add("每核一个线程", topology.Processors.Where(c => c.Thread == 0));
                Add("SMT 其余线程", topology.Processors.Where(c => c.Thread > 0));
            }
        }
        return result;

        void Add(string name, IEnumerable<ProcmanLogicalCpu> cpus)
        {
            List<ProcmanGroupMask> masks = Masks(cpus);
            // Subsets with no CPUs produce no masks and are dropped, so a machine without E cores
            // gets no E preset.
            if (masks.Count > 0) { result.Add(new(name, masks)); }
        }
    }

    internal static string Describe(ProcmanLogicalCpu cpu)
    {
        List<string?> lines =
        [
            $"组 {cpu.Group} · CPU {cpu.Index}",
            cpu.CoreKind == "P" ? "性能核 (P)" :
            cpu.CoreKind == "E" ? "能效核 (E)" : "P/E 类型未确认",
            cpu.Core is not null ? $"物理核 {cpu.Core} · 线程 {cpu.Thread}/{cpu.ThreadCount}" : "物理核未知",
            cpu.Ccd is not null ? $"CCD{cpu.Ccd}（共享 L3 推定）" : null,
            cpu.L3 is not null ? $"L3 分组 {cpu.L3}" + (cpu.L3Bytes is { } bytes ? $" · {bytes / 1048576} MB" : "") : null,
            cpu.Package is not null ? $"封装 {cpu.Package}" : null,
            cpu.Die is not null ? $"物理 Die {cpu.Die}" : null,
            cpu.NumaNode is not null ? $"NUMA {cpu.NumaNode}" : null,
            cpu.CpuSetId is { } id ? $"CPU Set ID {id}" : null,
            cpu.EfficiencyClass is { } cls ? $"Windows 性能等级 {cls}（不等同于 P/E）" : null
        ];
        // Null entries mark unknown fields and are dropped, so only known facts appear, one per
        // line.
        return string.Join('\n', lines.OfType<string>());
    }

    internal sealed record Preset(string Label, List<ProcmanGroupMask> Masks);
}
