namespace RaldeTix.Services.RuntimeRepair;

internal static class RuntimeCppPlan
{
    /// <summary>
    /// One plan step per catalog package, in catalog order, keyed by id and exe path.
    /// </summary>
    internal static IReadOnlyList<RuntimeRepairStep> CppPlan() =>
        OfficialCppCatalog.Packages.Select(p => new RuntimeRepairStep(
            p.Id, p.Year + " " + p.Arch + " 微软原包",
            p.Year + " (" + p.Arch + ")", "official-exe", p.Exe)).ToArray();
}
