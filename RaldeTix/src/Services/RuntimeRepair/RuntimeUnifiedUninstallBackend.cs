/*
 * Builds, rechecks and carries out uninstall plans for runtime redistributable entries listed
 * under the machine's Arp uninstall keys. Resolve classifies an entry as Msi, Inf or Bundle. For
 * the last two it snapshots the Arp key in both the 64- and 32-bit registry views, then walks the
 * Dependencies tree to find which MSI product codes the package owns, which newer ones it must
 * keep, and, for Inf, which bundles also reference them. Snapshots are canonical JSON strings from
 * Capture, so ValidateRegistration can re-capture each key and stop on any difference.
 * UninstallAsync revalidates before starting one MSI removal. CleanupRegistration revalidates
 * again, requires the planned products gone, removes dependency keys, and deletes the Arp keys
 * last.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// allowNonstandard widens several checks: ReadProduct verifies cached identity, and
/// ShouldRetainNewerMsi accepts MSI versions below the bundle's. Every plan records the flag, so
/// ValidateRegistration rejects a plan built under the other setting.
/// </summary>
internal sealed class RuntimeUnifiedUninstallBackend(RuntimeRepairDiagnostics diagnostics, bool allowNonstandard = false) : IRuntimeUnifiedUninstallBackend
{
    private RuntimeRepairDiagnostics diagnostics = diagnostics;
    private bool allowNonstandard = allowNonstandard;
    /// <summary>
    /// Path under HKLM to which an entry's KeyName is appended directly. This is why
    /// ReadArpSnapshots rejects key names containing slashes or backslashes.
    /// </summary>
    private const string Arp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    /// <summary>
    /// Each child key here holds an MSI product code as its default value, plus a Dependents subkey
    /// whose child names are the packages depending on it; every scan below relies on that layout.
    /// </summary>
    private const string Dependencies = @"SOFTWARE\Classes\Installer\Dependencies\";
    /// <summary>
    /// The same runner performs both the pending-install check and the actual process run in
    /// UninstallAsync.
    /// </summary>
    private readonly RuntimeRepairProcessRunner _runner = new(AppDataPaths.Root);
    /// <summary>
    /// The extra work happens only in nonstandard mode when the product reports
    /// InstallState.Default. Guid.Parse then throws for a non-GUID string, which is why callers
    /// pass codes produced by ToString("B").
    /// </summary>
    public RuntimeMsiProduct ReadProduct(string product)
    {
        var result = RuntimeMsiMetadata.ReadInstalledProduct(product);
        if (allowNonstandard && result.State == (int)InstallState.Default)
        {
            // The diagnostics record below is written only after this call returns without
            // throwing, which is the only basis for its CachedPackageValid = true.
            RuntimeMsiMetadata.VerifyCachedIdentity(result);
            diagnostics.Save($"force-msi-identity-{Guid.Parse(product):N}.json", new { Product = result, CachedPackageValid = true });
        }
        return result;
    }
    /// <summary>
    /// Builds a plan from live registry state and fails with an exception rather than guessing. Msi
    /// entries carry only their own product codes. Inf entries take products from the INF file and
    /// add related bundle plans. Bundle entries take products from the VC_Runtime dependency keys
    /// that list the bundle as a dependent.
    /// </summary>
    public RuntimeUnifiedUninstallPlan Resolve(VcRedistEntry entry)
    {
        var kind = RuntimeUninstallCommand.Classify(entry.KeyName, entry.UninstallString, entry.QuietUninstallString);
        if (kind == "Msi")
        {
            // The Msi path takes no registry snapshot, so ValidateRegistration later requires
            // Registrations and RetainedProducts to be empty for this kind.
            if (!RuntimeUninstallCommand.TryCreate(entry, null, out var msi, out var error)) throw new InvalidDataException(error);
            return new(entry, msi.ProductCodes, []) { AllowNonstandard = allowNonstandard };
        }
        var arp = ReadArpSnapshots(entry);
        // At least one view must hold the Arp key, because later validation anchors on its
        // snapshot.
        if (arp.Count == 0) throw new InvalidDataException("包装登记不存在，无法确认归属。");
        // Every view's copy must match the scanned entry, not just the first one.
        foreach (var snapshot in arp) ValidateArp(entry, snapshot);
        if (kind == "Inf")
        {
            var quietProducts = RuntimeUninstallCommand.ReadQuietInfProducts(RuntimeUninstallCommand.GetInfPath(entry));
            if (quietProducts.Length == 0) throw new InvalidDataException("INF 关联 MSI 无法可靠确认。");
            var result = new RuntimeUnifiedUninstallPlan(entry, quietProducts, arp.ToArray()) { AllowNonstandard = allowNonstandard };
            // ResolveRelatedBundles calls Resolve for each referencing bundle, so this branch
            // recurses once into the Bundle path for each of them.
            return result with { RelatedBundles = ResolveRelatedBundles(result) };
        }
        if (kind != "Bundle" || !Guid.TryParse(entry.KeyName, out var _)) throw new InvalidDataException("不支持的运行库包装登记。");
        // The provider name is read from the first view's snapshot only; both views were already
        // checked against the same entry above.
        var provider = ReadArpValue(arp[0], "BundleProviderKey");
        // Accepts either the pattern, for example "VC,redist.x64,amd64,14.36,bundle", or a
        // provider named exactly like the bundle's own GUID key; anything else stops before any
        // product code is read.
        if (!Regex.IsMatch(provider, @"^VC,redist\.(?:x86|x64),(?:x86|amd64),14\.\d+,bundle$", RegexOptions.IgnoreCase) &&
            !provider.Equals(entry.KeyName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("未知 Bundle 依赖提供者，不猜测产品码。");
        var products = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rejects the bundle at this point when its DisplayVersion does not parse.
        if (!Version.TryParse(entry.DisplayVersion, out var bundleVersion)) throw new InvalidDataException("Bundle 版本无法核验。");
        // VC_Runtime 依赖更新对每个产品码同时存在 64/32 位视图；缺失一侧不能被
        // 另一侧的空值或指纹不同掩盖，必须分别捕获后再合并。
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var bundle = machine.OpenSubKey(Dependencies + provider);
            // A view without the provider key adds nothing; if neither view has it, the emptiness
            // check after the loop throws.
            if (bundle == null) continue;
            var snapshot = new RuntimeRegistrationSnapshot(Dependencies + provider, (int)view, Capture(bundle));
            // Saved before the identity and dependent checks, so the raw values are on disk even
            // when those checks throw.
            diagnostics.Save($"bundle-provider-{Guid.Parse(entry.KeyName):N}-{(int)view}.json", new
            {
                entry.KeyName,
                entry.DisplayName,
                Provider = provider,
                snapshot.KeyPath,
                snapshot.View,
                Values = JsonSerializer.Deserialize<JsonElement>(snapshot.Content)
            });
            ValidateBundleProviderIdentity(entry.KeyName, provider, snapshot);
            using var dependents = bundle.OpenSubKey("Dependents");
            var names = dependents?.GetSubKeyNames() ?? [];
            // Any dependent other than this bundle blocks the whole plan. An absent or empty
            // Dependents key passes.
            if (names.Any(k => !k.Equals(entry.KeyName, StringComparison.OrdinalIgnoreCase)))
                throw new RuntimeDependencyConflictException(
                    $"Bundle 被其他安装包依赖，已保留登记：{provider}；引用：{string.Join("、", names)}。可通过覆盖安装修复 C++。详情见 bundle-provider 日志。");
            // Adding the provider snapshot makes it part of the plan. ValidateRegistration then
            // re-captures it, and CleanupRegistration deletes it before the Arp keys.
            arp.Add(snapshot);
            using var dependencyRoot = machine.OpenSubKey(Dependencies);
            foreach (var keyName in dependencyRoot.GetSubKeyNames())
            {
                // Only VC_Runtime Minimum/Additional keys for v11, v12 or v14 are considered;
                // other dependency providers are never touched.
                if (!Regex.IsMatch(keyName, @"^Microsoft\.VS\.VC_Runtime(?:Minimum|Additional)(?:VSU)?_(?:amd64|x86),v(?:11|12|14)$", RegexOptions.IgnoreCase)) continue;
                using var dependency = dependencyRoot.OpenSubKey(keyName);
                using var depends = dependency?.OpenSubKey("Dependents");
                var providers = depends?.GetSubKeyNames() ?? [];
                // Keys whose Dependents do not name this bundle belong to something else and are
                // skipped without inspection.
                if (!providers.Any(k => k.Equals(entry.KeyName, StringComparison.OrdinalIgnoreCase))) continue;
                diagnostics.Save($"dependency-{Guid.Parse(entry.KeyName):N}-{keyName}-{(int)view}.json", new
                {
                    entry.KeyName,
                    entry.DisplayName,
                    Provider = keyName,
                    View = (int)view,
                    DependencyCode = dependency?.GetValue("") as string,
                    Dependents = providers,
                    Values = JsonSerializer.Deserialize<JsonElement>(Capture(dependency))
                });
                // The default value must parse as a GUID. It is then normalized to braced form, so
                // string comparisons against plan lists match regardless of how it was stored.
                if (!Guid.TryParse(dependency?.GetValue("") as string, out var productId))
                    throw new InvalidDataException("依赖提供者缺少 MSI 产品码。");
                var msi = ReadProduct(productId.ToString("B"));
                // A newer installed MSI is kept rather than removed, and it skips the
                // shared-reference check. A product reading as Unknown skips the retain test and
                // is still listed for removal.
                if (msi.State != (int)InstallState.Unknown && ShouldRetainNewerMsi(entry, msi, allowNonstandard))
                {
                    retained.Add(productId.ToString("B"));
                    continue;
                }
                try
                {
                    ValidateBundleDependents(entry.KeyName, providers);
                }
                catch (InvalidDataException)
                {
                    throw new RuntimeDependencyConflictException(
                        $"关联 MSI 存在共享引用，已保留组件与依赖：{productId:B}；Provider：{keyName}；引用：{string.Join("、", providers)}。未执行强制卸载；可通过覆盖安装修复 C++。详情见 dependency 日志。");
                }
                products.Add(productId.ToString("B"));
            }
        }
        // A bundle whose dependency keys yield no product, neither removed nor retained, is
        // refused rather than uninstalled blind.
        if (products.Count + retained.Count == 0) throw new InvalidDataException("缺少 Bundle → MSI 的可靠依赖关系；未执行包装 EXE。");
        return new(entry, products.ToArray(), arp.Distinct().ToArray()) { RetainedProducts = retained.ToArray(), AllowNonstandard = allowNonstandard };
    }
    /// <summary>
    /// Checks that a provider snapshot belongs to this bundle. The value stored under the empty
    /// name must be a String or ExpandString holding text. When it is absent or empty, the provider
    /// name itself must parse to the bundle GUID. For example, a pattern-style provider with no
    /// such value fails because it is not a GUID.
    /// </summary>
    internal static void ValidateBundleProviderIdentity(string bundle, string provider, RuntimeRegistrationSnapshot snapshot)
    {
        if (!Guid.TryParse(bundle, out var expected) || expected == Guid.Empty) throw new InvalidDataException("Bundle 身份无效。");
        using var document = JsonDocument.Parse(snapshot.Content);
        string? selfCode = null;
        if (document.RootElement.GetProperty("Values").TryGetProperty("", out var valueRecord))
        {
            var kind = (RegistryValueKind)valueRecord.GetProperty("Kind").GetInt32();
            if (valueRecord.GetProperty("Data").ValueKind != JsonValueKind.String
                || kind is not RegistryValueKind.String and not RegistryValueKind.ExpandString)
                throw new InvalidDataException($"Bundle 依赖身份值类型无效（注册表视图 {snapshot.View}）；原值已记录。");
            selfCode = valueRecord.GetProperty("Data").GetString();
        }
        if (!Guid.TryParse(string.IsNullOrEmpty(selfCode) ? provider : selfCode, out var actual) || actual != expected)
            throw new InvalidDataException($"Bundle 依赖身份与当前安装包不匹配（注册表视图 {snapshot.View}）；原值已记录。");
    }
    /// <summary>
    /// Re-derives everything the plan claims and compares it with the saved plan. Both
    /// UninstallAsync and CleanupRegistration call it first, so a plan that has drifted since
    /// preview is never acted on.
    /// </summary>
    public void ValidateRegistration(RuntimeUnifiedUninstallPlan plan)
    {
        if (plan.AllowNonstandard != allowNonstandard) throw new IOException("卸载计划的强制尝试选项不一致，请重新预览。");
        var kind = RuntimeUninstallCommand.Classify(plan.Entry.KeyName, plan.Entry.UninstallString, plan.Entry.QuietUninstallString);
        if (kind == "Msi")
        {
            // The command is rebuilt from the entry, and its product list must match the plan in
            // the same order, ignoring case.
            if (!RuntimeUninstallCommand.TryCreate(plan.Entry, null, out var command, out _) || !command.ProductCodes.SequenceEqual(plan.Products, StringComparer.OrdinalIgnoreCase) || plan.Registrations.Length != 0 || plan.RetainedProducts.Length != 0)
                throw new InvalidDataException("MSI 计划身份不匹配。");
            return;
        }
        // Resolve stores at most two Arp snapshots (one per view) plus two provider snapshots, so
        // more than four cannot come from it.
        if ((kind is not ("Inf" or "Bundle")) || plan.Registrations.Length is < 1 or > 4) throw new InvalidDataException("包装计划身份无效。");
        foreach (var snapshot in plan.Registrations)
        {
            if (snapshot.View is not ((int)RegistryView.Registry64 or (int)RegistryView.Registry32)) throw new InvalidDataException("注册表视图无效。");
            var expectedArp = Arp + plan.Entry.KeyName;
            // Each iteration re-locates the Arp snapshot and rechecks it against the entry,
            // because the expected provider path is derived from that snapshot's
            // BundleProviderKey.
            var arp = plan.Registrations.FirstOrDefault(s => s.KeyPath == expectedArp) ?? throw new InvalidDataException("包装原值证据缺失。");
            ValidateArp(plan.Entry, arp);
            var expectedProvider = Dependencies + ReadArpValue(arp, "BundleProviderKey");
            // Only the Arp key, and for Bundle plans the provider key, may be listed; this limits
            // what CleanupRegistration can later delete.
            if (snapshot.KeyPath != expectedArp && (kind != "Bundle" || snapshot.KeyPath != expectedProvider))
                throw new InvalidDataException("拒绝清理无关注册表路径。");
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (RegistryView)snapshot.View);
            using var key = machine.OpenSubKey(snapshot.KeyPath);
            // A key that no longer exists is tolerated, so a cleanup that stopped partway can be
            // retried. A key that exists with different content stops the run.
            if (key != null && Capture(key) != snapshot.Content) throw new IOException("包装登记发生外部变更，保留计划，不覆盖。");
        }
        if (kind == "Inf")
        {
            // The INF's products are read again and compared after sorting, so only the set
            // matters, not the order.
            if (!RuntimeUninstallCommand.ReadQuietInfProducts(RuntimeUninstallCommand.GetInfPath(plan.Entry)).Order().SequenceEqual(
                    plan.Products.Order(), StringComparer.OrdinalIgnoreCase) || plan.RetainedProducts.Length != 0)
                throw new IOException("INF 产品关联发生变化。");
            foreach (var bundle in plan.RelatedBundles)
            {
                ValidateRelatedBundle(plan, bundle);
                ValidateRegistration(bundle);
                // Retained products of a related bundle must now match the INF's own version. For
                // example, 14.38.33135 and 14.38.33135.0 normalize to the same value, so they
                // count as equal.
                foreach (var retainedProduct in bundle.RetainedProducts)
                {
                    var retainedMsi = ReadProduct(retainedProduct);
                    if (retainedMsi.State == (int)InstallState.Unknown) continue;
                    RuntimeUnifiedUninstaller.ValidateProduct(plan.Entry, retainedMsi);
                    if (!Version.TryParse(retainedMsi.Version, out var actual) || !Version.TryParse(plan.Entry.DisplayVersion, out var expected) || NormalizeVersion(actual) != NormalizeVersion(expected))
                        throw new IOException("旧包装关联的升级产品与 INF 目标版本不同，未清理其引用。");
                }
            }
            // A fresh scan must not surface any bundle that was not saved in the plan.
            if (ResolveRelatedBundles(plan).Any(owner => !plan.RelatedBundles.Any(saved => saved.Entry.KeyName.Equals(owner.Entry.KeyName, StringComparison.OrdinalIgnoreCase))))
                throw new IOException("INF 产品出现未核实的新包装引用，未继续。");
        }
        else
        {
            RuntimeUnifiedUninstallPlan? current = null;
            // Once every planned product reads as Unknown, a fresh Resolve would have nothing to
            // find. In that case only the retained products are rechecked as still newer.
            if (plan.Products.Any(p => ReadProduct(p).State != (int)InstallState.Unknown))
                current = Resolve(plan.Entry);
            else
                foreach (var retained in plan.RetainedProducts)
                {
                    var retainedMsi = ReadProduct(retained);
                    if (retainedMsi.State != (int)InstallState.Unknown && !ShouldRetainNewerMsi(plan.Entry, retainedMsi, allowNonstandard)) throw new IOException("保留的 MSI 版本已变化，未清理旧登记。");
                }
            // The comparison runs both ways. Newly appearing products fail, and planned products
            // that now read as Unknown are ignored because they may already be removed.
            if (current != null && (current.Products.Any(p => !plan.Products.Contains(p, StringComparer.OrdinalIgnoreCase)) ||
                plan.Products.Any(p => ReadProduct(p).State != (int)InstallState.Unknown && !current.Products.Contains(p, StringComparer.OrdinalIgnoreCase)) ||
                current.RetainedProducts.Any(p => !plan.RetainedProducts.Contains(p, StringComparer.OrdinalIgnoreCase)) ||
                plan.RetainedProducts.Any(p => ReadProduct(p).State != (int)InstallState.Unknown && !current.RetainedProducts.Contains(p, StringComparer.OrdinalIgnoreCase))))
                throw new IOException("Bundle 的 MSI 关联已变化，未继续。");
        }
    }
    /// <summary>
    /// Accepts a bundle as co-owner of an INF's products only if all of these hold. It must be a
    /// plain Bundle candidate with no nested bundles. It must own at least one product, with no
    /// duplicates and all inside the INF's set. Its architecture must equal the INF's. Without
    /// retained products, its version must equal the INF's; with retained products, it must have
    /// nothing to remove and be strictly older than the INF.
    /// </summary>
    internal static void ValidateRelatedBundle(RuntimeUnifiedUninstallPlan inf, RuntimeUnifiedUninstallPlan owner)
    {
        var owned = owner.Products.Concat(owner.RetainedProducts).ToArray();
        if (inf.Entry.UninstallKind != "Inf" || owner.Entry.UninstallKind != "Bundle" || owner.RelatedBundles.Length != 0 ||
            !RuntimeBulkUninstall.IsCandidate(owner.Entry) || RuntimeUninstallCommand.Classify(owner.Entry.KeyName, owner.Entry.UninstallString, owner.Entry.QuietUninstallString) != "Bundle" ||
            owned.Length == 0 || owned.Distinct(StringComparer.OrdinalIgnoreCase).Count() != owned.Length ||
            owned.Any(p => !inf.Products.Contains(p, StringComparer.OrdinalIgnoreCase)) ||
            // 包装 Architecture 仍为 Inf；x64/x86 产品码来自同一官方 redist 包结构，不从路径或显示名猜架构。
            owner.Entry.Architecture != inf.Entry.Architecture || !Guid.TryParse(owner.Entry.KeyName, out var bundleId) || bundleId == Guid.Empty ||
            !Version.TryParse(owner.Entry.DisplayVersion, out var ownerVersion) ||
            !Version.TryParse(inf.Entry.DisplayVersion, out var infVersion) ||
            (owner.RetainedProducts.Length == 0 ? NormalizeVersion(ownerVersion) != NormalizeVersion(infVersion) : owner.Products.Length != 0 || NormalizeVersion(ownerVersion) >= NormalizeVersion(infVersion)))
            throw new InvalidDataException("INF 的包装引用身份、版本或产品范围无法匹配，未扩大卸载范围。");
    }
    /// <summary>
    /// Scans both views for VC_Runtime dependency keys whose product is one of the INF's. Every
    /// dependent must be a GUID-named runtime bundle with an Arp key. Each dependent is resolved as
    /// a full Bundle plan and checked against the INF.
    /// </summary>
    private RuntimeUnifiedUninstallPlan[] ResolveRelatedBundles(RuntimeUnifiedUninstallPlan inf)
    {
        var bundles = new Dictionary<string, RuntimeUnifiedUninstallPlan>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var root = machine.OpenSubKey(Dependencies);
            if (root == null) continue;
            foreach (var keyName in root.GetSubKeyNames())
            {
                if (!Regex.IsMatch(keyName, @"^Microsoft\.VS\.VC_Runtime(?:Minimum|Additional)(?:VSU)?_(?:amd64|x86),v(?:11|12|14)$", RegexOptions.IgnoreCase)) continue;
                using var dependency = root.OpenSubKey(keyName);
                if (!Guid.TryParse(dependency?.GetValue("") as string, out var productId) || !inf.Products.Contains(productId.ToString("B"), StringComparer.OrdinalIgnoreCase)) continue;
                using var dependents = dependency.OpenSubKey("Dependents");
                var names = dependents?.GetSubKeyNames() ?? [];
                diagnostics.Save($"dependency-{productId:N}-{(int)view}.json", new { Provider = keyName, MsiProduct = productId, View = (int)view, Dependents = names });
                foreach (var name in names)
                {
                    // The same bundle usually appears under several dependency keys and in both
                    // views; the dictionary resolves it once.
                    if (bundles.ContainsKey(name)) continue;
                    // A non-GUID dependent is treated as a foreign package, and the whole INF plan
                    // stops.
                    if (!Guid.TryParse(name, out var bundleId) || bundleId == Guid.Empty) throw new InvalidDataException("INF 关联 MSI 存在其他软件共享引用，未强制卸载：" + name);
                    using var k64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var k32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    // The 64-bit view is tried first; the 32-bit view is used only when the key is
                    // missing there.
                    using var arp = k64.OpenSubKey(Arp + name) ?? k32.OpenSubKey(Arp + name);
                    if (arp == null) throw new InvalidDataException("INF 关联 MSI 的包装引用缺少可靠登记，需核对日志：" + name);
                    // Architecture is copied from the INF entry rather than read from the key, so
                    // the architecture check in ValidateRelatedBundle compares against the INF's
                    // value.
                    var entry = new VcRedistEntry
                    {
                        KeyName = name,
                        DisplayName = arp.GetValue("DisplayName") as string ?? "",
                        DisplayVersion = arp.GetValue("DisplayVersion") as string ?? "",
                        Architecture = inf.Entry.Architecture,
                        UninstallKind = "Bundle",
                        UninstallString = arp.GetValue("UninstallString") as string ?? "",
                        QuietUninstallString = arp.GetValue("QuietUninstallString") as string ?? ""
                    };
                    if (!RuntimeBulkUninstall.IsCandidate(entry) || RuntimeUninstallCommand.Classify(name, entry.UninstallString, entry.QuietUninstallString) != "Bundle")
                        throw new InvalidDataException("INF 关联 MSI 被非运行库安装包引用，保留共享依赖：" + name);
                    var owner = Resolve(entry);
                    ValidateRelatedBundle(inf, owner);
                    bundles.Add(name, owner);
                }
            }
        }
        // Sorting by key name gives a stable order for the plans stored on the INF plan.
        return bundles.Values.OrderBy(p => p.Entry.KeyName, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Passes only when the list is non-empty and every name parses to the same non-empty GUID as
    /// the bundle. Braced and unbraced spellings of that GUID are therefore both accepted.
    /// </summary>
    internal static void ValidateBundleDependents(string bundle, IEnumerable<string> dependents)
    {
        if (!Guid.TryParse(bundle, out var expected) || expected == Guid.Empty) throw new InvalidDataException("Bundle 身份无效。");
        var array = dependents.ToArray();
        if (array.Length == 0 || array.Any(dependent => !Guid.TryParse(dependent, out var actual) || actual != expected))
            throw new InvalidDataException("关联 MSI 仍被其他安装包依赖或归属已变化，未忽略依赖强卸载。");
    }
    internal static RuntimeUninstallCommand.Plan BuildUninstallCommand(RuntimeUnifiedUninstallPlan plan, string product, string logPath)
    {
        // The product must be a planned removal and not a retained one. This blocks uninstalling
        // an MSI the plan decided to keep.
        if (!Guid.TryParse(product, out var productId) || productId == Guid.Empty ||
            !plan.Products.Contains(product, StringComparer.OrdinalIgnoreCase) || plan.RetainedProducts.Contains(product, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("MSI 不属于当前卸载计划，未启动。");
        // A synthetic Msi entry is built only to reuse the shared command builder with the
        // verified product code and the log path.
        if (!RuntimeUninstallCommand.TryCreate(new VcRedistEntry { DisplayName = "verified", Architecture = "", KeyName = product, UninstallKind = "Msi", UninstallString = "msiexec.exe /x " + product }, logPath, out var msi, out var error)) throw new InvalidDataException(error);
        if (RuntimeUninstallCommand.Classify(plan.Entry.KeyName, plan.Entry.UninstallString, plan.Entry.QuietUninstallString) != "Bundle") return msi;
        if (!Guid.TryParse(plan.Entry.KeyName, out var bundleId) || bundleId == Guid.Empty)
            throw new InvalidDataException("Bundle 身份无效，未启动。");
        // 唯一额外参数：把依赖检查限定到本计划已经逐字复核过的 Bundle；
        // 其它任何程序或依赖仍按 WiX 规则阻止静默卸载。
        return msi with { Arguments = [.. msi.Arguments, "IGNOREDEPENDENCIES=" + bundleId.ToString("B")] };
    }
    /// <summary>
    /// Order matters here. A preflight blocker or pending install returns early without throwing.
    /// Cancellation is checked next. The plan is then revalidated immediately before the command is
    /// built and run, leaving as little time as possible for the registry to change underneath it.
    /// </summary>
    public async Task<RuntimeStepResult> UninstallAsync(RuntimeUnifiedUninstallPlan plan, string product, string logPath, TimeSpan timeout, IProgress<string> progress, CancellationToken token)
    {
        var snapshot = RuntimeRepairPreflight.Read();
        if (snapshot.Blocker is { } blocker) return new(-1, blocker, false, false, true, snapshot.RebootPending, false);
        var pending = _runner.CheckPending(snapshot.InstallerBusy);
        if (pending != null) return new(null, pending, true, false, true, false, false);
        token.ThrowIfCancellationRequested();
        ValidateRegistration(plan);
        var command = BuildUninstallCommand(plan, product, logPath);
        diagnostics.Event("msi-start-requested", new { product, command.Executable, command.Arguments, logPath });
        // ExpiryOverride records the IGNOREDEPENDENCIES argument when one was added, or null
        // otherwise.
        diagnostics.Save(Path.GetFileNameWithoutExtension(logPath) + "-command.json",
            new { command.Kind, command.Arguments, ExpiryOverride = command.Arguments.FirstOrDefault(a => a.StartsWith("IGNOREDEPENDENCIES=", StringComparison.Ordinal)) });
        var result = await _runner.RunAsync(command.CreateStartInfo(), "工具统一 MSI 卸载 " + product, timeout, progress, token, process =>
        {
            diagnostics.Event("msi-started", new { product, process.Id, command.Executable });
        });
        // When the outcome is unknown, the active-state file is copied into diagnostics if it is
        // under 64 KiB. Any failure there is only logged, so the run's result is still returned.
        if (result.OutcomeUnknown)
        {
            try
            {
                var active = Path.Combine(AppDataPaths.Root, "runtime-repair-active.json");
                if (File.Exists(active) && new FileInfo(active).Length < 65536)
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(active));
                    diagnostics.Save(Path.GetFileNameWithoutExtension(logPath) + "-active.json", document.RootElement);
                }
            }
            catch (Exception ex) { diagnostics.Event("activity-copy-failed", new { ex.Message }); }
        }
        try
        {
            if (File.Exists(logPath))
            {
                // Up to 16 dependency-check lines from the MSI log are appended so the caller can
                // see why a removal was refused.
                var hints = File.ReadLines(logPath)
                    .Where(line => line.Contains("WixDependencyCheck:", StringComparison.OrdinalIgnoreCase) ||
                        line.Contains("CustomAction WixDependencyCheck returned actual error code", StringComparison.OrdinalIgnoreCase))
                    .Take(16);
                result = result with { Details = result.Details + "\n" + diagnostics.ReadErrorDetails(logPath) + "\n" + string.Join("\n", hints) };
            }
        }
        catch (Exception ex) { Log.Warn("统一卸载日志无法读取：" + ex.Message); }
        Log.Info($"统一卸载 MSI 返回：产品={product}；退出码={result.ExitCode}；未知={result.OutcomeUnknown}；日志={logPath}");
        return result;
    }
    /// <summary>
    /// Runs only after every planned product reads as Unknown. For Bundles, the dependency keys are
    /// removed first. The planned snapshots are then deleted with non-Arp keys ordered before Arp
    /// keys. OrderBy is stable, so relative order within each group is kept.
    /// </summary>
    public void CleanupRegistration(RuntimeUnifiedUninstallPlan plan)
    {
        ValidateRegistration(plan);
        if (plan.Products.Any(p => ReadProduct(p).State != (int)InstallState.Unknown)) throw new IOException("MSI 产品尚未全部移除。");
        if (RuntimeUninstallCommand.Classify(plan.Entry.KeyName, plan.Entry.UninstallString, plan.Entry.QuietUninstallString) == "Bundle") CleanupPackageDependencies(plan);
        // EXE/INF 的 ARP 是锚点，必须最后删除，或在前置步骤残留时保持可重试。
        foreach (var snapshot in plan.Registrations.OrderBy(s => s.KeyPath.StartsWith(Arp) ? 1 : 0))
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (RegistryView)snapshot.View);
            // Content is rechecked just before deleting. A key that is already gone passes and is
            // deleted with throwOnMissing false, so reruns after a partial cleanup succeed.
            using (var current = machine.OpenSubKey(snapshot.KeyPath))
                if (current != null && Capture(current) != snapshot.Content)
                    throw new IOException("登记清理前原值复核失败。");
            machine.DeleteSubKeyTree(snapshot.KeyPath, false);
            // Deletion is confirmed by reopening the key, because the delete call does not report
            // whether anything was removed.
            using var after = machine.OpenSubKey(snapshot.KeyPath);
            if (after != null) throw new IOException("包装登记清理复检失败。");
            Log.Info("统一卸载：仅清理已验证包装登记，原值记录保留：" + snapshot.View + "；" + snapshot.KeyPath);
        }
    }
    /// <summary>
    /// Collects every VC_Runtime dependency key that lists this bundle. For a retained product,
    /// only the bundle's own Dependents entry is removed, so the newer MSI's key survives. For a
    /// planned product, the whole key is removed, but only when this bundle is its sole dependent.
    /// </summary>
    private void CleanupPackageDependencies(RuntimeUnifiedUninstallPlan plan)
    {
        var stale = new List<RuntimeRegistrationSnapshot>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var root = machine.OpenSubKey(Dependencies);
            if (root == null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                if (!Regex.IsMatch(name, @"^Microsoft\.VS\.VC_Runtime(?:Minimum|Additional)(?:VSU)?_(?:amd64|x86),v(?:11|12|14)$", RegexOptions.IgnoreCase)) continue;
                using var dependency = root.OpenSubKey(name);
                using var dependents = dependency?.OpenSubKey("Dependents");
                var providers = dependents?.GetSubKeyNames() ?? [];
                if (!providers.Any(k => k.Equals(plan.Entry.KeyName, StringComparison.OrdinalIgnoreCase))) continue;
                if (!Guid.TryParse(dependency?.GetValue("") as string, out var product))
                    throw new IOException("MSI 依赖产品码已变化。");
                if (plan.RetainedProducts.Contains(product.ToString("B"), StringComparer.OrdinalIgnoreCase))
                {
                    using var relationship = dependents?.OpenSubKey(plan.Entry.KeyName)
                        ?? throw new IOException("旧包装依赖已变化。");
                    stale.Add(new(Dependencies + name + "\\Dependents\\" + plan.Entry.KeyName, (int)view, Capture(relationship)));
                    continue;
                }
                // A product outside both lists, or an extra dependent, means the registry changed
                // since planning; nothing is deleted.
                if (!plan.Products.Contains(product.ToString("B"), StringComparer.OrdinalIgnoreCase) ||
                    providers.Any(k => !k.Equals(plan.Entry.KeyName, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("MSI 依赖关系发生外部变更，未清理包装登记。");
                stale.Add(new(Dependencies + name, (int)view, Capture(dependency)));
            }
        }
        if (stale.Count == 0) return;
        // The full list of keys about to be deleted is written to disk first, so removed content
        // can be recovered from diagnostics.
        File.WriteAllText(Path.Combine(diagnostics.DirectoryPath, "dependency-cleanup-" + Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(stale));
        foreach (var snapshot in stale)
        {
            // This is rechecked before each deletion, so a product that reappears midway stops the
            // remaining deletions.
            if (plan.Products.Any(p => ReadProduct(p).State != (int)InstallState.Unknown)) throw new IOException("依赖清理前发现 MSI 重新登记。");
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, (RegistryView)snapshot.View);
            using (var current = machine.OpenSubKey(snapshot.KeyPath))
                if (current != null && Capture(current) != snapshot.Content)
                    throw new IOException("依赖清理前指纹已变化。");
            machine.DeleteSubKeyTree(snapshot.KeyPath, false);
        }
    }
    /// <summary>
    /// Version.Parse leaves missing Build and Revision parts at -1. Clamping them to 0 makes
    /// 12.0.21005 equal to 12.0.21005.0.
    /// </summary>
    private static Version NormalizeVersion(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    /// <summary>
    /// Fixed table used only by ShouldRetainNewerMsi. Each row gives a bundle id, its architecture,
    /// and the two product codes expected in the Minimum and Additional roles.
    /// </summary>
    private sealed record Vc2013Bundle(Guid Id, string Architecture, Guid Minimum, Guid Additional);
    private static readonly Version Vc2013BundleVersion = new(12, 0, 30501, 0);
    /// <summary>
    /// For bundles in the table, this MSI version replaces the bundle's own version as the
    /// comparison baseline, because the two versions differ for these entries.
    /// </summary>
    private static readonly Version Vc2013MsiVersion = new(12, 0, 21005, 0);
    private static readonly Vc2013Bundle[] Vc2013Bundles =
    [
        new(new Guid("050d4fc8-5d48-4b8f-8972-47c82c46020f"), "x64", new Guid("A749D8E6-B613-3BE3-8F5F-045C84EBA29B"), new Guid("929FBD26-9020-399B-9A7A-751D61F0B942")),
        new(new Guid("f65db027-aff3-4070-886a-0d87064aabb1"), "x86", new Guid("13A4EE12-23EA-3371-91EE-EFB36DDFFF3E"), new Guid("F8CFEB22-A2E7-3971-9EDA-4B11EDEFC185"))
    ];
    /// <summary>
    /// Returns true when the installed MSI is newer than the bundle and should therefore be kept.
    /// For example, bundle 14.36.32532 with MSI 14.38.33135 gives diff &gt; 0, so the MSI is
    /// retained. Equal versions return false, meaning remove it. An older MSI throws, unless
    /// nonstandard mode is on, in which case it returns false.
    /// </summary>
    internal static bool ShouldRetainNewerMsi(VcRedistEntry entry, RuntimeMsiProduct product, bool allowNonstandard = false)
    {
        RuntimeUnifiedUninstaller.ValidateProduct(entry, product);
        if (!Version.TryParse(product.Version, out var actual) || !Version.TryParse(entry.DisplayVersion, out var bundle)) throw new InvalidDataException("Bundle / MSI 版本无法核验。");
        var bundleVersion = NormalizeVersion(bundle);
        if (Guid.TryParse(entry.KeyName, out var bundleId)
            && Vc2013Bundles.FirstOrDefault(b => b.Id == bundleId) is var manifest
            && manifest != null)
        {
            // A table bundle must match its row's architecture, its exact version and its exact
            // display name, or nothing is decided for it.
            if (entry.UninstallKind != "Bundle" || entry.Architecture != manifest.Architecture
                || bundleVersion != Vc2013BundleVersion
                || !entry.DisplayName.Equals("Microsoft Visual C++ 2013 Redistributable (" + manifest.Architecture + ") - 12.0.30501", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("VC2013 包装身份、架构或版本与已核验的官方清单不符。");
            bundleVersion = Vc2013MsiVersion;
            var actualVersion = NormalizeVersion(actual);
            // Role checks run only when the MSI is the expected version, or older under
            // nonstandard mode. A newer MSI falls through and is retained without a role check.
            if (actualVersion == bundleVersion || allowNonstandard && actualVersion < bundleVersion)
            {
                var productId = Guid.Parse(product.Code);
                var expectedRole = productId == manifest.Minimum ? "Minimum"
                    : productId == manifest.Additional ? "Additional" : null;
                if (allowNonstandard)
                {
                    // In nonstandard mode the role comes from the product name. Codes not in the
                    // table are accepted, but a known code must carry its own role.
                    var role = Regex.Match(product.Name, @"^Microsoft Visual C\+\+ 2013 " + manifest.Architecture + @" (Minimum|Additional) Runtime\b", RegexOptions.IgnoreCase);
                    if (!role.Success || expectedRole != null && !expectedRole.Equals(role.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("VC2013 子组件角色不符，强制尝试也不猜测归属。");
                }
                else if (expectedRole == null || !product.Name.Equals($"Microsoft Visual C++ 2013 {manifest.Architecture} {expectedRole} Runtime - 12.0.21005", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("VC2013 子组件产品码或角色与已核验的官方清单不符。");
            }
        }
        var diff = NormalizeVersion(actual).CompareTo(bundleVersion);
        if (diff < 0 && !allowNonstandard) throw new InvalidDataException("Bundle 与 MSI 版本不匹配，未猜测卸载。");
        return diff > 0;
    }
    private static List<RuntimeRegistrationSnapshot> ReadArpSnapshots(VcRedistEntry entry)
    {
        // The name is appended to a registry path, so separators or an empty name could point at
        // another key.
        if (entry.KeyName.IndexOfAny(['\\', '/']) >= 0 || entry.KeyName.Length == 0) throw new InvalidDataException("卸载条目键名无效。");
        var result = new List<RuntimeRegistrationSnapshot>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = machine.OpenSubKey(Arp + entry.KeyName);
            if (key != null) result.Add(new(Arp + entry.KeyName, (int)view, Capture(key)));
        }
        return result;
    }
    /// <summary>
    /// DisplayName, DisplayVersion and UninstallString must match exactly, while Publisher is
    /// compared ignoring case. QuietUninstallString is not compared.
    /// </summary>
    private static void ValidateArp(VcRedistEntry entry, RuntimeRegistrationSnapshot snapshot)
    {
        if (ReadArpValue(snapshot, "DisplayName") != entry.DisplayName || ReadArpValue(snapshot, "DisplayVersion") != entry.DisplayVersion
            || !ReadArpValue(snapshot, "Publisher").Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
            || ReadArpValue(snapshot, "UninstallString") != entry.UninstallString)
            throw new IOException("包装登记与扫描条目不一致或发布者无法确认。");
    }
    /// <summary>
    /// A missing value, or one whose data is not a string, reads as an empty string instead of
    /// throwing.
    /// </summary>
    private static string ReadArpValue(RuntimeRegistrationSnapshot snapshot, string name)
    {
        using var document = JsonDocument.Parse(snapshot.Content);
        return document.RootElement.GetProperty("Values").TryGetProperty(name, out var value) && value.GetProperty("Data").ValueKind == JsonValueKind.String ? value.GetProperty("Data").GetString() ?? "" : "";
    }
    /// <summary>
    /// Produces a deterministic JSON fingerprint of a key. Values and child keys are sorted
    /// ordinally, so equal registry content gives an identical string. Depth runs 0 to 2, meaning
    /// the key, its children and grandchildren; a deeper level throws, as do more than 128 values
    /// or subkeys at any level.
    /// </summary>
    private static string Capture(RegistryKey key, int depth = 0)
    {
        if (depth > 2 || key.GetValueNames().Length > 128 || key.GetSubKeyNames().Length > 128) throw new IOException("包装登记结构超限。");
        var values = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var name in key.GetValueNames())
            values[name] = new { Kind = key.GetValueKind(name), Data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) };
        var children = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var name in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(name) ?? throw new IOException("登记子键无法读取。");
            // The child's JSON is parsed back into an element so it nests as an object rather than
            // as an escaped string.
            children[name] = JsonSerializer.Deserialize<JsonElement>(Capture(child, depth + 1));
        }
        var result = JsonSerializer.Serialize(new { Values = values, Children = children });
        // The limit is 131072 characters of serialized JSON; larger keys are refused instead of
        // being stored in a plan.
        if (result.Length > 131072) throw new IOException("包装登记内容超限。");
        return result;
    }
}
