/*
 * Reinstalls an official Visual C++ redistributable by uninstalling the registered copies of the
 * same year and architecture and then running the official installer. CppReinstaller drives the
 * sequence. It previews a removal plan, checks it against an optional confirmed fingerprint and a
 * second preview, and removes each plan within one time budget. It then requires an empty preview
 * and installs. CppReinstallEnvironment builds those plans from verified MSI sources and a
 * registration scan, and rejects anything newer, unverified, of unknown architecture or with
 * dependents. Verification, product reads and installation are forwarded to
 * OfficialCppEnvironment.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed class CppReinstaller
{
    ICppReinstallEnvironment _environment;
    RuntimeRepairDiagnostics _diagnostics;

    public CppReinstaller(ICppReinstallEnvironment environment, RuntimeRepairDiagnostics diagnostics)
    {
        _environment = environment;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Hashes the JSON form of the plan list, so any change in a serialized plan field or in plan
    /// order gives a different hex string.
    /// </summary>
    internal static string PlanFingerprint(IReadOnlyList<RuntimeUnifiedUninstallPlan> plans)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plans)));

    /// <summary>
    /// Each item is reduced to its Id and plan fingerprint and sorted ordinally by Id before
    /// hashing, so item order does not change the result, while order inside each plan list still
    /// does.
    /// </summary>
    internal static string BatchFingerprint(IEnumerable<(string Id, IReadOnlyList<RuntimeUnifiedUninstallPlan> Plans)> plans)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(plans.Select(p => new { p.Id, Plan = PlanFingerprint(p.Plans) }).OrderBy(p => p.Id, StringComparer.Ordinal))));

    /// <summary>
    /// Every source product that is still installed must appear in some plan, matched
    /// case-insensitively. If one is left out, an IOException is thrown instead of returning a
    /// partial plan.
    /// </summary>
    internal IReadOnlyList<RuntimeUnifiedUninstallPlan> Preview(OfficialCppPackage package)
    {
        var sources = _environment.Verify(package); var plans = _environment.PlanRemoval(package, sources);
        foreach (var source in sources)
        {
            if (_environment.ReadProduct(source.Product).State != MsiInstallState.Absent
                && !plans.Any(p => p.Products.Contains(source.Product, StringComparer.OrdinalIgnoreCase)))
                throw new IOException("原包子组件未纳入已核验卸载计划，未继续。");
        }
        return plans;
    }
    /// <summary>
    /// One stopwatch covers the whole run, so removals and the install share a single timeout.
    /// Cancellation is rethrown; any other exception becomes a result with a null code and the
    /// message appended.
    /// </summary>
    internal async Task<RuntimeStepResult> RunAsync(OfficialCppPackage package, TimeSpan timeout, IProgress<string> progress, CancellationToken token, string? expectedPlanFingerprint = null)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            token.ThrowIfCancellationRequested();
            var plans = Preview(package);
            // When the caller passes the fingerprint it confirmed, a plan that changed since then
            // stops the run before anything is saved or removed.
            if (expectedPlanFingerprint is not null && PlanFingerprint(plans) != expectedPlanFingerprint) throw new IOException("CPP 卸载计划与确认时不同，请重新预览。");
            var identity = JsonSerializer.Serialize(plans);
            _diagnostics.Save("cpp-reinstall-" + package.Id + "-plan.json", plans);
            // A second preview is compared by serialization after saving the plan, so a change in
            // installed state between the two previews stops the run before any removal.
            if (JsonSerializer.Serialize(Preview(package)) != identity) throw new IOException("C++ 身份或依赖已变化，请重新预览。");
            foreach (var plan in plans)
            {
                token.ThrowIfCancellationRequested();
                // For example, with a 10 minute timeout and 4 minutes already spent, this removal
                // receives the remaining 6 minutes rather than the full timeout.
                var remaining = timeout - clock.Elapsed;
                if (remaining <= TimeSpan.Zero) return new(null, "C++ 重装预算到期，已停止。");
                var result = await _environment.RemoveAsync(plan, remaining, progress, token);
                // A failure, a required reboot or an unknown outcome is returned unchanged and
                // later plans are not run. A success still requires every product in the plan to
                // read Absent.
                if (!result.Success || result.RequiresReboot || result.OutcomeUnknown) return result;
                if (plan.Products.Any(p => _environment.ReadProduct(p).State != MsiInstallState.Absent))
                    return new(null, "MSI 卸载后仍存在或无法确认，未安装原包。");
            }
            token.ThrowIfCancellationRequested();
            // After all removals a fresh preview must be empty, since any plan left means a
            // registration remained or a new component appeared.
            if (Preview(package).Count != 0) throw new IOException("卸载后仍有 C++ 登记或出现新组件，未继续安装。");
            var installRemaining = timeout - clock.Elapsed;
            if (installRemaining <= TimeSpan.Zero) return new(null, "C++ 重装预算到期，未启动安装。");
            var install = await new OfficialCppInstaller(_environment, _diagnostics).RunAsync(package, false, installRemaining, progress, token, true);
            // RetainedNewer or Skipped means this run did not put the package in place, so the
            // postcheck is forced to false and a note is prefixed to the details.
            return install with
            {
                PostcheckPassed = install.RetainedNewer || install.Skipped ? false : install.PostcheckPassed,
                Details = install.RetainedNewer || install.Skipped ? "重装期间组件状态发生变化，未确认原包重装完成。\n" + install.Details : install.Details
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(null, "C++ 受控重装未完成：" + ex.Message); }
    }
}

/// <summary>
/// Members other than PlanRemoval and RemoveAsync forward to an OfficialCppEnvironment built on
/// root.
/// </summary>
internal sealed class CppReinstallEnvironment : ICppReinstallEnvironment, IOfficialCppEnvironment
{
    RuntimeRepairDiagnostics _diagnostics;
    readonly OfficialCppEnvironment _official;
    public CppReinstallEnvironment(string root, RuntimeRepairDiagnostics diagnostics) { _diagnostics = diagnostics; _official = new OfficialCppEnvironment(root); }
    public IReadOnlyList<RuntimeMsiPackage> Verify(OfficialCppPackage package) => _official.Verify(package);
    public RuntimeMsiProduct ReadProduct(string product) => _official.ReadProduct(product);
    public IReadOnlyList<RuntimeMsiPackage> NewerRelated(RuntimeMsiPackage source) => _official.NewerRelated(source);
    public OperationResult VerifyFiles(RuntimeMsiPackage package) => _official.VerifyFiles(package);
    public Task<RuntimeStepResult> ExecuteAsync(OfficialCppPackage package, bool repair, string logPath, TimeSpan timeout, IProgress<string>? progress, CancellationToken token) => _official.ExecuteAsync(package, repair, logPath, timeout, progress, token);
    public IReadOnlyList<RuntimeUnifiedUninstallPlan> PlanRemoval(OfficialCppPackage package, IReadOnlyList<RuntimeMsiPackage> sources)
    {
        // Collects the installed products in each source's upgrade family, meaning its related
        // products plus the source itself, that pass identity and replacement checks. Only these
        // codes may appear in a plan.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            foreach (var code in RuntimeMsiMetadata.RelatedProducts(source.UpgradeCode).Append(source.Product).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var product = ReadProduct(code);
                if (product.State == MsiInstallState.Absent) continue;
                RuntimeMsiMetadata.VerifyCachedIdentity(product);
                var installed = RuntimeMsiMetadata.ReadInstalledPackage(code);
                ValidateReplacement(source, installed, product, package.Year, package.Arch);
                allowed.Add(code);
            }
        }
        var backend = new RuntimeUnifiedUninstallBackend(_diagnostics);
        var scan = new RuntimeGuardService().ScanVcRedistsAsync().GetAwaiter().GetResult();
        // Entries whose architecture is neither x64 nor x86 are kept on purpose, so the loop below
        // throws on them instead of skipping them.
        var entries = scan.All.Where(e => e.DisplayName.Contains(package.Year, StringComparison.Ordinal)
            && (e.Architecture == package.Arch || e.Architecture is not ("x64" or "x86"))).ToArray();
        var plans = new List<RuntimeUnifiedUninstallPlan>();
        foreach (var entry in entries)
        {
            if (entry.Architecture != package.Arch) throw new IOException("旧 C++ 登记架构未知，未猜测卸载。");
            var plan = backend.Resolve(entry); backend.ValidateRegistration(plan);
            // A plan is accepted only if it removes at least one product, retains none, touches no
            // related bundles and lists only allowed products.
            if (plan.Products.Length == 0 || plan.RetainedProducts.Length != 0 || plan.RelatedBundles.Length != 0
                || plan.Products.Any(p => !allowed.Contains(p)))
                throw new IOException("旧 C++ 包装包含未知、较新或未核验的子组件，未卸载。");
            foreach (var code in plan.Products)
            {
                var product = ReadProduct(code);
                RuntimeUnifiedUninstaller.ValidateProduct(entry, product);
                RuntimeMsiMetadata.VerifyCachedIdentity(product);
                if (entry.UninstallKind == "Msi") EnsureNoDependents(code);
            }
            plans.Add(plan);
        }
        var selected = RuntimeUnifiedUninstaller.SelectBatchPlans(plans);
        // Dependents are checked again on the selected MSI plans.
        foreach (var plan in selected.Where(p => p.Entry.UninstallKind == "Msi").SelectMany(p => p.Products))
            EnsureNoDependents(plan);
        // Every allowed product must be covered by a selected plan. Otherwise an installed MSI
        // would not be mapped to any uninstall registration, so the run stops before removal.
        if (allowed.Any(p => !selected.Any(plan => plan.Products.Contains(p, StringComparer.OrdinalIgnoreCase))))
            throw new IOException("存在无法可靠映射到卸载登记的 MSI，未开始重装。");
        return selected;
    }
    /// <summary>
    /// Throws unless the cached package shares the source's upgrade code, matches the architecture,
    /// has the year in its name, has the Microsoft Corporation publisher and has files. The product
    /// must also be in Default state, and the cached version must equal the installed version after
    /// Normal and not exceed the source version. An installed runtime newer than the package being
    /// reinstalled is therefore refused.
    /// </summary>
    internal static void ValidateReplacement(RuntimeMsiPackage source, RuntimeMsiPackage cached, RuntimeMsiProduct installed, string year, string arch)
    {
        RuntimeMsiInstaller.ValidateInstalled(cached, installed);
        RuntimeUnifiedUninstaller.ValidateProduct(new(){KeyName=cached.Product,DisplayName=cached.Name,Architecture=arch,UninstallKind="Msi"}, installed);
        if (!Guid.TryParse(cached.UpgradeCode, out var cachedUpgrade) || cachedUpgrade != Guid.Parse(source.UpgradeCode)
            || cached.Architecture != arch || !cached.Name.Contains(year, StringComparison.Ordinal)
            || !cached.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
            || cached.Files.Count == 0 || installed.State != MsiInstallState.Default
            || OfficialCppInstaller.Normal(new Version(cached.Version)) != OfficialCppInstaller.Normal(new Version(installed.Version))
            || OfficialCppInstaller.Normal(new Version(cached.Version)) > OfficialCppInstaller.Normal(new Version(source.Version)))
            throw new IOException("较新或身份不明的 C++ 组件不能以旧原包重装：" + installed.Code);
    }
    /// <summary>
    /// Searches the 64-bit and 32-bit HKLM views of the installer Dependencies key for providers
    /// whose default value parses to this product GUID. A matching provider with any Dependents
    /// subkey or value throws, and so does an unreadable provider key. A view without the
    /// Dependencies key is skipped.
    /// </summary>
    static void EnsureNoDependents(string product)
    {
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
            using var deps = root.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies");
            if (deps is null) continue;
            foreach (var name in deps.GetSubKeyNames())
            {
                using var dep = deps.OpenSubKey(name) ?? throw new IOException("依赖提供者无法读取。");
                if (!Guid.TryParse(dep.GetValue("") as string, out var id) || id != Guid.Parse(product)) continue;
                using var dependents = dep.OpenSubKey("Dependents");
                if (dependents?.SubKeyCount > 0 || dependents?.ValueCount > 0)
                    throw new IOException("MSI 仍有共享依赖，未强制卸载：" + product);
            }
        }
    }
    /// <summary>
    /// Returns -1 with the blocker text when repair protection reports a blocker. Otherwise it
    /// rechecks identity and dependents for each product still present.
    /// </summary>
    public async Task<RuntimeStepResult> RemoveAsync(RuntimeUnifiedUninstallPlan plan, TimeSpan timeout, IProgress<string>? progress, CancellationToken token)
    {
        var blocker = await new RuntimeGuardService().RepairProtectionBlockerAsync();
        if (blocker is not null) return new(-1, blocker);
        foreach (var product in plan.Products)
        {
            var current = ReadProduct(product);
            if (current.State != MsiInstallState.Absent) RuntimeMsiMetadata.VerifyCachedIdentity(current);
            if (plan.Entry.UninstallKind == "Msi") EnsureNoDependents(product);
        }
        var fresh = new RuntimeUnifiedUninstallBackend(_diagnostics);
        // Resolves the entry again with a fresh backend and compares serializations, so a plan
        // that drifted since preview is not executed.
        if (JsonSerializer.Serialize(fresh.Resolve(plan.Entry)) != JsonSerializer.Serialize(plan))
            return new(null, "卸载计划发生变化，未执行。");
        var uninstaller = new RuntimeUnifiedUninstaller(fresh, _diagnostics, Path.Combine(AppDataPaths.Root, "cpp-reinstall-uninstall"));
        // Each run gets a unique name from a new GUID, under a shared folder in AppDataPaths.Root.
        return await uninstaller.RunAsync(plan.Entry, "cpp-reinstall-" + Guid.NewGuid().ToString("N"), timeout, progress, token);
    }
}
