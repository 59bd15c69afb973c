/*
 * After a backend command runs, this drops cached inspection results that the command may have
 * made stale. Only commands of the "system" module that are both allowed and mutating count. Each
 * one clears the low-memory health cache and then forgets narrower or wider parts of the
 * optimization scan, depending on the command.
 */
namespace RaldeTix.Services.Backends;

internal static class InspectionInvalidation
{
    internal static void AfterCommand(string command, object? args)
    {
        if (!RaldeTix.Backends.BackendModules.IsAllowed("system", command) ||
            !RaldeTix.Backends.BackendModules.IsMutating("system", command))
        { return; }
        LowMemoryHealthCache.Invalidate();
        // A restore of everything invalidates the whole optimization scan and returns before the
        // system inspection cache is touched.
        if (command == "system.bx.restore-all") { OptimizationScan.Invalidate(); return; }
        // The arguments are serialized with the backend JSON options so that their "sectionId" and
        // "name" can be read back.
        var element = System.Text.Json.JsonSerializer.SerializeToElement(
            args, RaldeTix.Backends.BackendJson.SerializerOptions);
        // A single-item apply forgets only that item. If either property is absent, nothing is
        // forgotten here, and a null string becomes an empty key.
        if ((command == "system.bx.apply" || command == "system.bx.gear.apply") &&
            element.TryGetProperty("sectionId", out var section) &&
            element.TryGetProperty("name", out var name))
        { OptimizationScan.ForgetItem(section.GetString() ?? "", name.GetString() ?? ""); }
        if (command == "system.bx.service-group.apply") OptimizationScan.ForgetGroups();
        // These commands can change the basic items below as well as the tweaks, so those entries
        // are forgotten too; the one-click optimization turns mouse acceleration off.
        if (command == "system.tweaks.apply" || command == "system.tweaks.restore" ||
            command == "system.low-memory.apply" || command == "system.optimize.run")
        {
            OptimizationScan.ForgetItem("basic", "setsaccel");
            OptimizationScan.ForgetItem("basic", "HAGS");
            OptimizationScan.ForgetItem("basic", "Sysmain");
            OptimizationScan.ForgetTweaks();
        }
        SystemInspectionCache.Invalidate();
    }
}
