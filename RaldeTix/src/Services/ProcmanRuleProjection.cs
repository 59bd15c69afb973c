/*
 * Projects one set of process settings for an executable into stored rule entries, one for each
 * setting supplied. Every entry carries the same full path and takeover flag and starts enabled.
 */
namespace RaldeTix.Services;

internal static class ProcmanRuleProjection
{
    internal static IReadOnlyList<ProcmanRuleEntry> Create(ProcmanSetArgs args, bool autoTakeover)
    {
        // A relative path is rejected before any rule is built, so rules always name a full
        // executable path. A GPU preference is then refused outright.
        if (!Path.IsPathFullyQualified(args.Identity.ExecutablePath))
        { throw new InvalidDataException("规则目标必须是完整 EXE 路径。"); }
        if (args.GpuPreference is not null)
        { throw new InvalidDataException("GPU 首选项由 Windows 按应用保存，不作为运行时规则重复写入。"); }
        List<ProcmanRuleEntry> rules = [];
        void Add(string capability, string value) => rules.Add(new()
        {
            ExecutablePath = args.Identity.ExecutablePath,
            Capability = capability, Value = value, Enabled = true,
            AutoTakeover = autoTakeover
        });
        // Rules are added in this fixed order. Numbers are written with the invariant culture so
        // the stored text does not depend on the user's locale.
        if (args.CpuPriority is { } priority) { Add("priority", priority); }
        if (args.AffinityMasks is { } a) { Add("affinity", Masks(a)); }
        if (args.CpuSetMasks is { } c) { Add("cpuSet", Masks(c)); }
        if (args.MemoryPriority is { } memory)
        { Add("memoryPriority", memory.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (args.GpuPriority is { } gpu)
        { Add("gpuPriority", gpu.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (args.EcoQosEnabled is { } eco) { Add("ecoQos", eco ? "true" : "false"); }
        if (args.PriorityBoost is { } boost) { Add("priorityBoost", boost ? "True" : "False"); }
        if (args.IoPriority is { } io) { Add("ioPriority", io); }
        // A request with no setting at all is an error rather than an empty rule list.
        if (rules.Count == 0) { throw new InvalidDataException("没有可保存的属性设置。"); }
        return rules;
    }

    /// <summary>
    /// Masks are sorted by group and joined with semicolons, so group 1 mask 255 and group 0 mask 5
    /// become g0:0x5;g1:0xFF.
    /// </summary>
    private static string Masks(IEnumerable<ProcmanGroupMask> masks)
        => string.Join(';', masks.OrderBy(static m => m.Group)
            .Select(static m => $"g{m.Group}:0x{m.Mask:X}"));
}
