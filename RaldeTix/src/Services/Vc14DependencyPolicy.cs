/*
 * Checks which installer dependency registrations still reference a 14.x runtime product, and
 * records the evidence as JSON. Read scans the 64- and 32-bit machine registry views for provider
 * keys whose default value is the product's code. It snapshots each provider and its dependents,
 * then passes them to Evaluate together with ReadOwners, VerifyPinnedBaseline and a report-saving
 * callback. ReadOwners turns each dependent's uninstall registration, package-cache file and
 * bundle proof into owner records, which HasVerifiedBaselineOwners judges. After a removal step,
 * VerifyRemoval and ReadInstallerLog recheck the live product state and the installer log.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace RaldeTix.Services;

internal static partial class Vc14DependencyPolicy
{
    /// <summary>
    /// Matches minimum or additional runtime provider names, with an optional VSU infix, for amd64
    /// or x86 and ending in ",v14". For example, Microsoft.VS.VC_RuntimeMinimumVSU_amd64,v14
    /// matches, while arm64 or v15 names are skipped.
    /// </summary>
    private static readonly Regex ProviderName = new(
        @"^Microsoft\.VS\.VC_Runtime(Minimum|Additional)(?:VSU)?_(amd64|x86),v14$",
        RegexOptions.IgnoreCase);
    private const string Dependencies = @"SOFTWARE\Classes\Installer\Dependencies";
    /// <summary>
    /// The trailing backslash lets a client code be appended directly when the uninstall key is
    /// opened.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// Returns Evaluate's result for one product. Any registry I/O, access or security failure,
    /// including the IOExceptions raised below, is rethrown as an IOException; its message names
    /// the diagnostics file when one was saved.
    /// </summary>
    internal static Vc14DependencyApproval Read(Vc14Entry product)
    {
        List<Vc14DependencyProvider> providers = [];
        // observed is set only by the callback given to Evaluate, so the catch block does not
        // overwrite a report Evaluate already produced. saved tracks whether the last write
        // succeeded.
        bool observed = false;
        bool saved = false;
        try
        {
            // Matching providers from each view are added separately, and the view is recorded in
            // each provider's location string.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? deps = hive.OpenSubKey(Dependencies);
                foreach (string name in deps?.GetSubKeyNames() ?? [])
                {
                    if (!ProviderName.IsMatch(name)) continue;
                    using RegistryKey key = deps!.OpenSubKey(name) ?? throw new IOException("运行库依赖登记在核对中消失，请重试。");
                    // A missing or non-string default value becomes empty, and SameCode then
                    // rejects it because it cannot parse as a GUID.
                    string code = key.GetValue("") as string ?? "";
                    if (!SameCode(code, product.Code)) continue;
                    using RegistryKey? dependents = key.OpenSubKey("Dependents");
                    // Sorting case-insensitively gives the baseline a stable order between two
                    // reads of the same registry state.
                    string[] names = (dependents?.GetSubKeyNames() ?? []).Order(StringComparer.OrdinalIgnoreCase).ToArray();
                    // More than 1000 dependents aborts the whole read; the catch below still saves
                    // a partial report.
                    if (names.Length > 1000) throw new IOException("运行库依赖数量异常，未执行卸载。");
                    // The baseline starts with the Dependents key's own values, or "absent" when
                    // that key is missing, then gains one "name:values" entry per dependent. It is
                    // stored as a JSON array string.
                    List<string> baseline = [dependents is null ? "absent" : Values(dependents)];
                    foreach (string dependent in names)
                    {
                        using RegistryKey item = dependents!.OpenSubKey(dependent) ?? throw new IOException("依赖引用在核对中消失，请重试。");
                        // A dependent with subkeys is refused, because the baseline snapshots only
                        // value data and could not capture what lies beneath it.
                        if (item.SubKeyCount != 0)
                            throw new IOException("依赖引用包含未知子项，未执行卸载：" + dependent);
                        baseline.Add(dependent + ":" + Values(item));
                    }
                    providers.Add(new Vc14DependencyProvider(
                        $@"LocalMachine:{view}:{Dependencies}", name, code, Values(key), names,
                        System.Text.Json.JsonSerializer.Serialize(baseline)));
                }
            }
            // Evaluate gets an owner lookup bound to the product's architecture, the
            // pinned-baseline check, and a callback that marks the report as observed and saves
            // it.
            return Evaluate(product, providers, client => ReadOwners(client, product.Architecture),
                VerifyPinnedBaseline, report => { observed = true; saved = SaveReport(report); });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A failure before Evaluate reported saves the providers gathered so far, with a
            // single issue describing the unfinished read.
            if (!observed)
                saved = SaveReport(new Vc14DependencyReport(product, providers, [], ["依赖登记读取未完成：" + ex.Message]));
            string path = ReportPath(product);
            // The report path is appended only if a save succeeded; otherwise the message points
            // to the application log. The original exception is kept as the inner exception.
            throw new IOException(ex.Message + (saved ? "\n本次依赖诊断：" + path : "\n本次依赖诊断未能保存，详见应用日志。"), ex);
        }
    }

    /// <summary>
    /// Accepts a redistributable display name with one of the listed year labels for this
    /// architecture, with an optional " - 14." suffix. arch is inserted into the pattern unescaped,
    /// so callers pass plain tokens such as x64 or x86.
    /// </summary>
    private static bool IsRuntimeName(string name, string arch) =>
        Regex.IsMatch(name, $@"^Microsoft Visual C\+\+ (?:2015-2022|2015-2019|2015|2017|2019|2022|2026|v14) Redistributable \({arch}\)(?: - 14\..*)?$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Each architecture and role pair has one file, so a new report replaces the previous one for
    /// that pair.
    /// </summary>
    private static string ReportPath(Vc14Entry product) =>
        Path.Combine(Log.LogDirectory, $"vc14-dependencies-{product.Architecture}-{product.Role}.json");

    /// <summary>
    /// Returns false instead of throwing when the write fails, so a save error never replaces the
    /// caller's own exception. Only the first eight issues go into the log line; the file holds all
    /// of them.
    /// </summary>
    private static bool SaveReport(Vc14DependencyReport report)
    {
        string path = ReportPath(report.Product);
        try
        {
            Vc14Diagnostics.Write(path, new
            {
                generatedAtUtc = DateTimeOffset.UtcNow,
                appVersion = typeof(Vc14DependencyPolicy).Assembly.GetName().Version?.ToString(),
                schemas = new[] {
                    "HKLM:Registry64:Uninstall", "HKLM:Registry32:Uninstall",
                    "HKCU:Registry64:Uninstall", "HKCU:Registry32:Uninstall",
                    "ProgramData/Package Cache/{ExactReferenceGuid}/vc_redist.{Architecture}.exe",
                    "Assets/Vc14OwnershipOriginals: pinned Microsoft originals (ownership evidence only)" },
                report
            });
            if (report.Issues.Count > 0)
                Log.Warn("14.x 依赖核验未通过：" + string.Join("；", report.Issues.Take(8)) + "；诊断：" + path);
            else Log.Info("14.x 依赖核验通过：" + report.Product.Code + "；自身包装引用=" + report.References.Count + "；诊断：" + path);
            return true;
        }
        catch (Exception ex) { Log.Warn("14.x 依赖诊断保存失败：" + ex.Message); return false; }
    }

    /// <summary>
    /// Produces at most one record per hive and view that has the client's uninstall key, then
    /// fills gaps through ResolveCacheOwners and Vc14OwnershipOriginals.Resolve using the assets
    /// folder.
    /// </summary>
    internal static IReadOnlyList<Vc14DependencyOwner> ReadOwners(string client, string expectedArch)
    {
        List<Vc14DependencyOwner> owners = [];
        foreach ((RegistryHive hive, RegistryView view) in Vc14Catalog.RegistryViews())
        {
            try
            {
                using RegistryKey h = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? k = h.OpenSubKey(Uninstall + client);
                // If no view has the key, owners stays empty and the fixed cache candidates may
                // supply an owner.
                if (k is null) continue;
                string version = Vc14Catalog.RegistrationVersion(k);
                string? bundle = k.GetValue("BundleVersion") as string;
                // A non-empty BundleVersion that disagrees with the registration version becomes
                // the owner's issue text, which makes HasVerifiedBaselineOwners fail.
                string versionIssue = !string.IsNullOrEmpty(bundle) && !Vc14Catalog.SameVersion(bundle, version)
                    ? "运行库包装的登记版本互相矛盾" : "";
                string displayName = k.GetValue("DisplayName") as string ?? "";
                // Architecture comes only from "(x64)" in the display name; any other name,
                // including a blank one, counts as x86.
                string owningArch = Regex.IsMatch(displayName, @"\(x64\)", RegexOptions.IgnoreCase)
                    ? "x64" : "x86";
                string? cachePath = k.GetValue("BundleCachePath") as string;
                // CacheExists throws when the path names a directory. The catch below turns that
                // into an unreadable-owner record for this view.
                bool cacheExists = CacheExists(cachePath);
                Vc14BundleProof? proof = cacheExists ? Vc14BundleIdentity.Read(cachePath!, client, expectedArch) : null;
                // The cache counts as verified only if the proof is verified, its version matches
                // the registration, and the display-name architecture matches the expected one.
                bool cacheVerified = proof is not null && proof.Verified &&
                    Vc14Catalog.SameVersion(proof.Version, version) && owningArch == expectedArch;
                owners.Add(new Vc14DependencyOwner($@"{hive}:{view}:{Uninstall}{client}",
                    displayName, version, k.GetValue("Publisher") as string ?? "", cacheExists, cacheVerified,
                    JsonSerializer.Serialize(new { values = Values(k), cachePath }), proof, versionIssue));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An unreadable view still adds a record carrying an issue, so the owner set
                // cannot pass verification by leaving that view out.
                owners.Add(new Vc14DependencyOwner($@"{hive}:{view}:{Uninstall}{client}",
                    "", "", "", false, false, "", null, "引用归属登记无法读取：" + ex.Message));
            }
        }
        string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache");
        var resolved = ResolveCacheOwners(client, expectedArch, owners, cacheRoot);
        return Vc14OwnershipOriginals.Resolve(client, expectedArch, resolved,
            Path.Combine(BackendEnvironment.AssetsRoot, "Vc14OwnershipOriginals"));
    }

    /// <summary>
    /// Fixed cache candidates are consulted only when there is no registration, or when no
    /// registration points at an existing cache file.
    /// </summary>
    internal static IReadOnlyList<Vc14DependencyOwner> ResolveCacheOwners(string client, string expectedArch,
        IReadOnlyList<Vc14DependencyOwner> registrations, string cacheRoot)
    {
        List<Vc14DependencyOwner> owners = registrations.ToList();
        if (owners.Count == 0 || owners.All(o => !o.CacheExists))
            foreach (string candidate in Vc14BundleIdentity.FixedCacheCandidates(cacheRoot, client, expectedArch))
            {
                // An unreadable candidate adds an owner that carries an issue, which also makes
                // later candidates take the update branch.
                try { if (!CacheExists(candidate)) continue; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    owners.Add(new Vc14DependencyOwner("ExactGuidPackageCache:" + candidate,
                        "", "", "", false, false, "", null, "精确 GUID 缓存无法读取：" + ex.Message));
                    continue;
                }
                Vc14BundleProof? proof = Vc14BundleIdentity.Read(candidate, client, expectedArch);
                // With no owners, the cache file alone creates an owner whose identity comes from
                // the proof. Otherwise every owner takes the proof and is verified only if its
                // version matches the proof's version. A later candidate overwrites the proof set
                // by an earlier one.
                if (owners.Count == 0) owners.Add(new Vc14DependencyOwner(
                    "ExactGuidPackageCache:" + candidate, proof.Name, proof.Version, "Microsoft Corporation",
                    true, proof.Verified, "NoArpRegistration", proof));
                else owners = owners.Select(o => o with { CacheExists = true,
                    CacheVerified = proof.Verified && Vc14Catalog.SameVersion(o.Version, proof.Version), Proof = proof }).ToList();
            }
        return owners.Select(o => CompleteMissingOwnerIdentity(client, expectedArch, o)).ToArray();
    }

    /// <summary>
    /// Fills a blank name, version or publisher from a verified proof, but only if the proof's
    /// bundle id equals the client, its architecture matches, its hash is 64 hex digits, and its
    /// name is a runtime name. Owners with an issue, or with no blank fields, are returned
    /// unchanged.
    /// </summary>
    internal static Vc14DependencyOwner CompleteMissingOwnerIdentity(string client, string arch,
        Vc14DependencyOwner owner)
    {
        if (owner.ReadIssue.Length > 0 || owner.Proof is not { Verified: true } proof ||
            !SameCode(proof.BundleId, client) || proof.Architecture != arch ||
            !Regex.IsMatch(proof.Sha256, "^[0-9a-fA-F]{64}$") || !IsRuntimeName(proof.Name, arch))
            return owner;
        bool nameMissing = string.IsNullOrWhiteSpace(owner.Name);
        bool versionMissing = string.IsNullOrWhiteSpace(owner.Version);
        bool publisherMissing = string.IsNullOrWhiteSpace(owner.Publisher);
        if (!nameMissing && !versionMissing && !publisherMissing) return owner;
        string name = nameMissing ? proof.Name : owner.Name;
        string version = versionMissing ? proof.Version : owner.Version;
        string publisher = publisherMissing ? "Microsoft Corporation" : owner.Publisher;
        // The merged identity is checked again. For example, a blank publisher next to a valid
        // name and the proof's version receives the fixed publisher and is marked cache-verified,
        // but a differing version leaves the owner untouched.
        if (!IsRuntimeName(name, arch) || !Vc14Catalog.SameVersion(version, proof.Version) ||
            !publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) return owner;
        return owner with { Name = name, Version = version, Publisher = publisher,
            CacheVerified = true, IdentitySource = "SignedOriginalMissingArpFields" };
    }

    private static Vc14DependencyOwner CompletePinnedBaselineIdentity(string arch, Vc14BaselineInfo info,
        Vc14DependencyOwner owner)
    {
        // Only owners with no issue, no cache file and no proof qualify. Blank fields take the
        // pinned baseline's values, while any non-blank field that disagrees keeps the owner as it
        // was.
        if (owner.ReadIssue.Length > 0 || owner.CacheExists || owner.Proof is not null) return owner;
        string expected = "Microsoft Visual C++ 2015-2022 Redistributable (" + arch + ") - " + info.ShortVersion;
        if ((!string.IsNullOrWhiteSpace(owner.Name) && !owner.Name.Equals(expected, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(owner.Version) && !Vc14Catalog.SameVersion(owner.Version, info.Version)) ||
            (!string.IsNullOrWhiteSpace(owner.Publisher) && !owner.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)))
            return owner;
        return owner with { Name = expected, Version = info.Version,
            Publisher = "Microsoft Corporation", IdentitySource = "PinnedOriginalMissingArpFields" };
    }

    internal static bool HasVerifiedBaselineOwners(string arch, IReadOnlyList<Vc14DependencyOwner> owners,
        bool pinned = false) => HasVerifiedBaselineOwners(Vc14BaselineInfo.Default, arch, owners, pinned);

    /// <summary>
    /// True only when the baseline has a bundle id for arch, there is at least one owner, and every
    /// owner is issue-free with a runtime name, the fixed publisher and the baseline version. Each
    /// owner also needs either a verified proof matching the id, arch, version and a 64-hex hash,
    /// or, in pinned mode, no cache and no proof.
    /// </summary>
    internal static bool HasVerifiedBaselineOwners(Vc14BaselineInfo info, string arch,
        IReadOnlyList<Vc14DependencyOwner> owners, bool pinned = false)
    {
        if (!info.BundleIds.TryGetValue(arch, out string? id) || owners.Count == 0) return false;
        return owners.Select(o => pinned ? CompletePinnedBaselineIdentity(arch, info, o) : o).All(o =>
            o.ReadIssue.Length == 0 && IsRuntimeName(o.Name, arch) &&
            o.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) &&
            Vc14Catalog.SameVersion(o.Version, info.Version) &&
                ((pinned && !o.CacheExists && o.Proof is null) ||
                o is { CacheVerified: true, Proof: { Verified: true } proof } &&
                SameCode(proof.BundleId, id!) && proof.Architecture == arch && Vc14Catalog.SameVersion(proof.Version, info.Version) &&
                Regex.IsMatch(proof.Sha256, "^[0-9a-fA-F]{64}$")));
    }

    /// <summary>
    /// A blank path, missing file or missing folder gives false. Other I/O or access errors
    /// propagate to the caller.
    /// </summary>
    private static bool CacheExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new IOException("缓存登记指向目录而非原包");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// The trust check runs only after the SHA-256 matches the pinned hash case-insensitively. A
    /// missing executable gives false instead of an exception.
    /// </summary>
    internal static bool VerifyPinnedBaseline(Vc14BaselineInfo info, string arch)
    {
        if (!info.ExeHashes.TryGetValue(arch, out string? expected)) return false;
        string path = info.Exe(arch);
        try { return HashFile(path).Equals(expected, StringComparison.OrdinalIgnoreCase) && Vc14PackageTrust.Verify(path, info.Version, arch); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // ToHexString returns uppercase hex, which is why the comparison above ignores case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Both values must parse as GUIDs, so an empty or malformed value never matches, not even
    /// itself. Braced and unbraced forms of the same GUID are equal.
    /// </summary>
    private static bool SameCode(string first, string second) =>
        Guid.TryParse(first, out Guid a) && Guid.TryParse(second, out Guid b) && a == b;

    /// <summary>
    /// Values are sorted ordinally and left unexpanded, so unchanged values always serialize to
    /// identical JSON.
    /// </summary>
    private static string Values(RegistryKey key) => JsonSerializer.Serialize(key.GetValueNames()
        .Order(StringComparer.Ordinal).Select(n => new { n, type = key.GetValueKind(n).ToString(), v = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) }).ToArray());

    /// <summary>Rechecks the final registration truth without reusing Burn's decision.</summary>
    internal static Vc14StepResult VerifyRemoval(Vc14StepResult step, Func<Vc14Entry?> readProduct, Func<string> readLog)
    {
        // Failed steps and steps pending a reboot are returned unchanged.
        if (!step.Success || step.Reboot) return step;
        try
        {
            // If the product no longer reads back, the removal is confirmed.
            if (readProduct() is null) return step;
            string log;
            // An unreadable log counts as empty, so the step still fails, just without any
            // dependent GUIDs listed.
            try { log = readLog(); } catch { log = ""; }
            // Collects the distinct braced GUIDs, ignoring case, from "Found dependent" lines to
            // name what kept the product installed.
            string[] guids = Regex.Matches(log, @"Found dependent ""(\{[0-9a-fA-F-]{36}\})""").Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string detail = log.Contains("WixDependencyCheck", StringComparison.Ordinal) && log.Contains("Return value 5", StringComparison.Ordinal)
                ? "Windows Installer 的依赖检查提前结束了卸载（WixDependencyCheck），组件实际仍在。引用：" + string.Join("；", guids)
                : "卸载进程返回成功，但复检发现 MSI 组件实际仍在。";
            return step with { PostcheckPassed = false, Detail = detail + " 已停止后续卸载和安装，请核对依赖记录；重复点击不会解决。\n" + step.Detail };
        }
        catch (Exception ex) { return step with { Unknown = true, PostcheckPassed = false, Detail = "卸载后 MSI 状态无法确认，已停止：" + ex.Message + "\n" + step.Detail }; }
    }

    /// <summary>
    /// Reads at most the first 2 * 1024 * 1024 characters, detecting the encoding from a byte order
    /// mark; anything beyond that is dropped.
    /// </summary>
    internal static string ReadInstallerLog(string path)
    {
        using StreamReader reader = new(path, true);
        char[] buffer = new char[2 * 1024 * 1024];
        return new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length));
    }
}
