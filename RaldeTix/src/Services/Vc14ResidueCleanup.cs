/*
 * Surveys the Uninstall registrations in every hive and view from Vc14Catalog.RegistryViews and
 * classifies each relevant entry as a Vc14ResidueItem with a kind ("keep", "inf-legacy", "orphan",
 * or a kind chosen by Vc14MsiOrphans) and a reason, then removes the cleanable ones. Survey
 * applies its checks in a fixed order: installed MSI product code, Appx package name, fixed legacy
 * INF wrapper, MSI orphan candidate, and finally the generic orphan test. Run re-surveys before
 * each deletion and requires the fresh item to equal the planned one, so any change between
 * preview and cleanup stops the run as partial. Every deletion is preceded by a JSON backup that
 * is read back and hash-checked, and legacy INF/PNF files are copied and hashed before they are
 * deleted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldeTix.Services;

internal static class Vc14ResidueCleanup
{
    /// <summary>
    /// DescribeLegacyInf replaces {ARCH} with "x64" or "x86". For x64 this gives
    /// "...LaunchINFSection vcred14_x64.inf,Uninstall", which matches the InfBase in
    /// LegacyPackages.
    /// </summary>
    internal const string LegacyUninstallTemplate = "rundll32.exe advpack.dll,LaunchINFSection vcred14_{ARCH}.inf,Uninstall";
    /// <summary>
    /// Maps each architecture to the exact Uninstall subkey name that identifies the wrapper and to
    /// the base file name of its INF/PNF pair under Windows\INF. BackupLegacyInf and
    /// DeleteLegacyInf look entries up by key name, not by architecture.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string KeyName, string InfBase)> LegacyPackages = new Dictionary<string, (string, string)>
    {
        ["x64"] = ("vcredist14_x64", "vcred14_x64"),
        ["x86"] = ("vcredist14_x86", "vcred14_x86")
    };
    /// <summary>
    /// Expected InfShapeText results for each architecture. An INF whose normalized hash differs
    /// from its entry is kept.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyInfShapeHashes = new Dictionary<string, string>
    {
        ["x64"] = "0F75FD30A1E76028CFDDEDFF9B47DF77945B27DBBC007C0F773BC051E477E45D",
        ["x86"] = "D7DE279633764C74E81B7A48C09C15ED7361DE21B9B25AC46F98FE5AAEDDA59C"
    };
    /// <summary>
    /// Value names a plain display registration may carry. ShapeIsSimple rejects a key with any
    /// other name, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> AllowedValueNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DisplayName", "DisplayVersion", "DisplayIcon", "Version", "Publisher", "InstallDate",
        "UninstallString", "QuietUninstallString", "ModifyPath", "RepairPath", "InstallLocation", "InstallSource",
        "HelpLink", "URLInfoAbout", "URLUpdateInfo", "NoModify", "NoRepair", "NoRemove", "BundleCachePath",
        "BundleVersion", "ParentKeyName", "WindowsInstaller", "SystemComponent", "EstimatedSize", "Comments",
        "Contact", "Language"
    };
    /// <summary>
    /// These extra names are accepted only when ShapeIsSimple is called with msiRegistration true,
    /// as DescribeMsiOrphan and DeleteRegistration do.
    /// </summary>
    private static readonly HashSet<string> MsiValueNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "AuthorizedCDFPrefix", "Readme", "Size", "VersionMajor", "VersionMinor", "HelpTelephone"
    };
    // 识别 2015–2026 与 v14 命名的 x86/x64/arm64 可再发行包装登记名称，第 1 组为架构。
    internal static readonly Regex OrphanNamePattern = new(
        @"^Microsoft Visual C\+\+ (?:2015-2022|2015-2019|2015|2017|2019|2022|2026|v14) Redistributable \((x64|x86|arm64)\)(?: - 14\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Builds one item per relevant Uninstall subkey across all views. Subkeys that cannot be
    /// opened, or that Vc14Diagnostics.Relevant rejects, produce no item. A key name present in
    /// several hive/view pairs yields several items, told apart by HiveName and ViewName.
    /// </summary>
    internal static IReadOnlyList<Vc14ResidueItem> Survey(Vc14Scan scan)
    {
        var items = new List<Vc14ResidueItem>();
        foreach (var (hive, view) in Vc14Catalog.RegistryViews())
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            // A missing Uninstall key gives null, and the empty fallback on the next line skips
            // that view. So the null-forgiving access below is reached only when uninstall is
            // non-null.
            using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var keyName in uninstall?.GetSubKeyNames() ?? [])
            {
                using var key = uninstall!.OpenSubKey(keyName);
                if (key is null) continue;
                // A missing or non-string DisplayName becomes an empty string, and Relevant
                // decides what that means.
                var name = key.GetValue("DisplayName") as string ?? "";
                var version = Vc14Catalog.RegistrationVersion(key);
                if (!Vc14Diagnostics.Relevant(name, version)) continue;
                var viewText = view.ToString();
                var hiveText = hive.ToString();
                // Windows Installer still owns this registration.
                if (scan.Products.Any(p => p.Code.Equals(keyName, StringComparison.OrdinalIgnoreCase)))
                    items.Add(new(hiveText, viewText, keyName, name, version, "keep", "MSI 产品仍处于安装状态，不作为残留清理。"));
                else if (Vc14Catalog.IsAppxPackage(name))
                    items.Add(new(hiveText, viewText, keyName, name, version, "keep", "系统组件包，由 Windows 管理，不清理。"));
                else if (DescribeLegacyInf(hiveText, viewText, keyName, key, name, version) is { } legacy)
                    items.Add(legacy);
                else if (DescribeMsiOrphan(hiveText, viewText, keyName, key, name, version, scan) is { } msi)
                    items.Add(msi);
                else
                    items.Add(DescribeOrphan(hiveText, viewText, keyName, key, name, version, scan));
            }
        }
        return items;
    }

    /// <summary>
    /// 固定的 v14 INF 包装登记（x86/x64）。叶子键名、名称与架构、卸载命令（若有）、
    /// INF 形状哈希与目标组件（若 INF 仍在）以及发布者全部核验一致时，整体作为一项清理：
    /// 备份后删除登记叶子键与残留 INF/PNF 对；INF 已不存在时仅清登记。任一不符则保留。
    /// 键名不属于固定包装时返回 null。
    /// </summary>
    internal static Vc14ResidueItem? DescribeLegacyInf(string hiveName, string viewName,
        string keyName, RegistryKey key, string name, string version)
    {
        // Only the two fixed key names are handled here; any other key name falls through both
        // passes and returns null, so Survey moves on to the MSI and generic checks. Once the key
        // name matches, every path returns an item, so later checks never see this key.
        foreach (var arch in new[] { "x64", "x86" })
        {
            var package = LegacyPackages[arch];
            if (!keyName.Equals(package.KeyName, StringComparison.OrdinalIgnoreCase)) continue;
            var match = OrphanNamePattern.Match(name);
            // Group 1 of OrphanNamePattern is the architecture in the display name. For example,
            // key vcredist14_x64 with a name ending "(x86)" is kept because the two disagree.
            if (!match.Success || !match.Groups[1].Value.Equals(arch, StringComparison.OrdinalIgnoreCase))
                return new(hiveName, viewName, keyName, name, version, "keep", "v14 包装登记名称或架构与固定键不符，保留不处理。");
            // A missing or whitespace-only uninstall string counts as absent, which is allowed.
            // Only a present command that differs from the template causes a keep.
            var uninstall = (key.GetValue("UninstallString") as string ?? "").Trim();
            var expected = LegacyUninstallTemplate.Replace("{ARCH}", arch);
            // 仅在带了 UninstallString 时要求它与固定 rundll32 卸载形态一致。
            if (uninstall.Length > 0 && !uninstall.Equals(expected, StringComparison.OrdinalIgnoreCase))
                return new(hiveName, viewName, keyName, name, version, "keep", "v14 包装登记的卸载命令与固定模板不符，保留不处理。");
            var infPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "INF", package.InfBase + ".inf");
            var infPresent = false;
            if (File.Exists(infPath))
            {
                string shape;
                // A read failure becomes a keep item carrying the exception message instead of
                // propagating out of Survey.
                try { shape = InfShape(infPath); }
                catch (Exception ex)
                {
                    return new(hiveName, viewName, keyName, name, version, "keep", "INF 文件无法读取：" + ex.Message);
                }
                if (!shape.Equals(LegacyInfShapeHashes[arch], StringComparison.OrdinalIgnoreCase))
                    return new(hiveName, viewName, keyName, name, version, "keep", "INF 文件形状哈希与固定值不符（内容可能被修改），保留不处理。");
                // After the shape hash matches, ValidateInf checks the raw text against the
                // architecture as well. Any exception it throws keeps the registration.
                try { Vc14UninstallRules.ValidateInf(File.ReadAllText(infPath), arch, Vc14Catalog.ReadAny); }
                catch (Exception ex)
                {
                    return new(hiveName, viewName, keyName, name, version, "keep", "INF 目标组件未确认属于 14.x，保留：" + ex.Message);
                }
                infPresent = true;
            }
            // An empty publisher is accepted; only a non-empty value other than Microsoft
            // Corporation blocks cleanup.
            var publisher = key.GetValue("Publisher") as string ?? "";
            if (publisher.Length > 0 && !publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
                return new(hiveName, viewName, keyName, name, version, "keep", "v14 包装登记发布者不符，保留不处理。");
            // infPresent only decides whether the detail text mentions INF/PNF removal.
            // DeleteLegacyInf itself skips whichever files are missing.
            var mode = infPresent
                ? "INF 形状哈希一致"
                : "INF 文件已不在（可能已被清理），仅清登记";
            var silent = uninstall.Length == 0 ? "；登记缺少卸载命令" : "";
            return new(hiveName, viewName, keyName, name, version, "inf-legacy",
                "已核验固定 v14 INF 包装（旧版工具安装足迹：叶子键名、名称与登记值核验一致" +
                silent + "；" + mode + "）；将备份后删除登记叶子键" +
                (infPresent ? "与 INF/PNF" : "") + "。");
        }
        return null;
    }

    /// <summary>
    /// Fallback classifier, reached only after the MSI product, Appx, legacy INF and MSI candidate
    /// checks have all declined. It returns "orphan" only when the name matches the pattern for x86
    /// or x64, the publisher is empty or Microsoft Corporation, no uninstall route verifies, the
    /// bundle cache does not verify, and the key shape is simple. Every other case is "keep" with a
    /// reason.
    /// </summary>
    private static Vc14ResidueItem DescribeOrphan(string hiveName, string viewName, string keyName,
        RegistryKey key, string name, string version, Vc14Scan scan)
    {
        var match = OrphanNamePattern.Match(name);
        if (!match.Success)
            return new(hiveName, viewName, keyName, name, version, "keep", "名称不符合可识别的微软 VC++ 可再发行包装形态，保留不处理。");
        // Lower-cased so a name written with "X64" or "ARM64" compares correctly below and reaches
        // Vc14PackageTrust.Verify in lower case.
        var arch = match.Groups[1].Value.ToLowerInvariant();
        if (arch == "arm64")
            return new(hiveName, viewName, keyName, name, version, "keep", "ARM64 包装不在 x86/x64 清理范围。");
        var publisher = key.GetValue("Publisher") as string ?? "";
        if (publisher.Length > 0 && !publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
            return new(hiveName, viewName, keyName, name, version, "keep", "登记发布者非微软，保留不处理。");
        // Both the quiet and the normal uninstall string default to empty when absent, and
        // PreferredCommand chooses between them.
        var uninstall = Vc14UninstallRules.PreferredCommand(
            key.GetValue("QuietUninstallString") as string ?? "",
            key.GetValue("UninstallString") as string ?? "");
        var bundleCache = key.GetValue("BundleCachePath") as string;
        var verified = Vc14Catalog.UninstallExecutableAvailable(uninstall);
        // For msiexec commands, the executable-existence result is replaced by whether MsiTarget
        // identifies a product. If that check throws, the entry is kept with the message.
        if (Vc14UninstallRules.IsMsiCommand(uninstall))
        {
            // msiexec 命令以其指向的 MSI 产品是否可识别为准。
            try { verified = Vc14UninstallRules.MsiTarget(uninstall, Vc14Catalog.ReadAny) is not null; }
            catch (Exception ex) { return new(hiveName, viewName, keyName, name, version, "keep", "MSI 身份无法核验，未清理登记：" + ex.Message); }
        }
        // Either a working uninstall route or a verifiable bundle cache means the registration is
        // still serviceable, so it is not treated as an orphan.
        if (verified || Vc14PackageTrust.Verify(bundleCache, version, arch))
            return new(hiveName, viewName, keyName, name, version, "keep", "该登记仍有可用卸载途径，应在重装阶段处理，不作为孤儿清理。");
        if (!ShapeIsSimple(key, out var detail))
            return new(hiveName, viewName, keyName, name, version, "keep", detail);
        return new(hiveName, viewName, keyName, name, version, "orphan",
            "孤儿显示登记：卸载命令缺失或已失效（指向的程序不存在）且缓存不可核验，名称与发布者已核验；将备份登记导出后仅删除该叶子键（非递归）。");
    }

    /// <summary>
    /// Accepts a key only if it has no subkeys, every value name is allowlisted, and no value is
    /// null or over 8192 units. Units are characters for a string, bytes for binary data, and
    /// summed characters for a multi-string. It stops at the first failure with detail naming the
    /// value; on success detail is empty. Example: a multi-string holding two 5000-character
    /// strings sums to 10000 and fails.
    /// </summary>
    internal static bool ShapeIsSimple(RegistryKey key, out string detail, bool msiRegistration = false)
    {
        if (key.SubKeyCount != 0) { detail = "登记键含子键，形状异常，保留不处理。"; return false; }
        foreach (var valueName in key.GetValueNames())
        {
            if (!AllowedValueNames.Contains(valueName) && !(msiRegistration && MsiValueNames.Contains(valueName)))
            { detail = $"登记含白名单外的值名（{valueName}），保留不处理。"; return false; }
            // Read without expanding environment names, so length is measured on the stored text
            // rather than its expansion.
            var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // Only string, binary and multi-string values are measured, so a DWORD or QWORD passes
            // this size test.
            if (value is null || value is string text && text.Length > 8192 || value is byte[] bytes && bytes.Length > 8192 ||
                value is string[] strings && strings.Sum(s => s.Length) > 8192)
            { detail = $"登记值超大（{valueName}），保留不处理。"; return false; }
        }
        detail = ""; return true;
    }

    /// <summary>
    /// Returns null for non-candidates, so Survey falls through to DescribeOrphan. For candidates
    /// the decision is delegated to Vc14MsiOrphans.Describe, and a null result from it also falls
    /// through. The registration fingerprint is computed only when the shape is simple; otherwise
    /// an empty string is passed.
    /// </summary>
    private static Vc14ResidueItem? DescribeMsiOrphan(
        string hive, string view, string keyName, RegistryKey key,
        string name, string version, Vc14Scan scan)
    {
        if (!Vc14MsiOrphans.IsCandidate(name)) return null;
        var shape = ShapeIsSimple(key, out var detail, true);
        return Vc14MsiOrphans.Describe(new(hive, view, keyName, name, version,
            key.GetValue("Publisher") as string ?? "", key.GetValue("WindowsInstaller"),
            key.GetValue("UninstallString") as string ?? "",
            key.GetValue("QuietUninstallString") as string ?? "", shape,
            shape ? RegistrationFingerprint(key) : ""), scan, Vc14MsiOrphans.ReadAbsence);
    }

    /// <summary>
    /// Hashes JSON of each value's name, kind and unexpanded data, in case-insensitive name order,
    /// into upper-case hex. Any change of name, type or data changes the result. DeleteRegistration
    /// recomputes it to confirm the leaf is unchanged since the survey.
    /// </summary>
    internal static string RegistrationFingerprint(RegistryKey key) =>
        Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new { Name = n, Kind = key.GetValueKind(n).ToString(),
                    Value = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) }))));

    /// <summary>
    /// Items are ordered by hive, view and key name with ordinal comparison before hashing, so
    /// survey order does not affect the result. Every serialized item property contributes. Run
    /// compares this value with confirmedMsiFingerprint to detect a list that changed after
    /// preview.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<Vc14ResidueItem> items) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(items
            .OrderBy(i => i.HiveName, StringComparer.Ordinal).ThenBy(i => i.ViewName, StringComparer.Ordinal)
            .ThenBy(i => i.KeyName, StringComparer.Ordinal))));

    // INF 形状哈希：去掉每行分号后的注释与空行、折叠空白；AppName/AppVer/GuidMin/GuidAdd
    // 的值规范化为固定标记后，对整体取 SHA-256。
    internal static string InfShape(string path) => InfShapeText(File.ReadAllText(path));

    /// <summary>
    /// Texts over 65536 characters are rejected before hashing, and an unknown architecture returns
    /// false through TryGetValue.
    /// </summary>
    internal static bool MatchesLegacyInfText(string text, string arch) =>
        text.Length <= 65536 &&
        LegacyInfShapeHashes.TryGetValue(arch, out var expected) &&
        InfShapeText(text) == expected;

    /// <summary>
    /// Example: "AppVer = 14.0 ; note" loses the comment, collapses to "AppVer = 14.0", then
    /// becomes "AppVer=&lt;value&gt;". Edits to those four keys therefore leave the hash unchanged,
    /// while any other line change alters it. A semicolon inside a quoted value is also treated as
    /// the start of a comment.
    /// </summary>
    internal static string InfShapeText(string text)
    {
        // The carriage return left by CRLF line endings is whitespace, so the collapse and Trim
        // remove it, and CRLF and LF files hash the same.
        var shape = text.Split('\n').Select(line => line.Split(';')[0])
            .Where(line => line.Trim().Length > 0)
            .Select(line => Regex.Replace(line, @"\s+", " ").Trim()).ToList();
        var normalized = new List<string>(shape.Count);
        foreach (var line in shape)
        {
            var n = line;
            foreach (var key in new[] { "AppName", "AppVer", "GuidMin", "GuidAdd" })
                n = Regex.Replace(n, "^" + key + @"\s*=\s*.*$", key + "=<value>", RegexOptions.IgnoreCase);
            normalized.Add(n);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", normalized))));
    }

    /// <summary>
    /// Takes a fresh scan and survey and requires at least one "inf-legacy" item with this key
    /// name, throwing if there is none so a stale preview cannot lead to an uninstall. Each
    /// matching hive/view gets its own subdirectory containing registration.json and the INF/PNF
    /// copies. Because BackupRegistration uses CreateNew, backing up the same item twice into one
    /// directory throws.
    /// </summary>
    internal static void BackupBeforeInfUninstall(string keyName, string diagnosticsDirectory)
    {
        var scan = Vc14Catalog.Scan();
        var items = Survey(scan).Where(i => i.KeyName.Equals(keyName, StringComparison.OrdinalIgnoreCase)
            && i.Kind == "inf-legacy").ToArray();
        if (items.Length == 0) throw new IOException("旧 INF 包装登记已变化，请重新预览。");
        foreach (var item in items)
        {
            var directory = Path.Combine(diagnosticsDirectory, "before-inf-uninstall",
                item.HiveName + "-" + item.ViewName + "-" + item.KeyName);
            Directory.CreateDirectory(directory);
            BackupRegistration(item, directory);
            if (!BackupLegacyInf(item, directory))
                throw new IOException("旧 INF 备份未确认，未执行卸载。");
        }
    }

    /// <summary>
    /// With confirmedMsiFingerprint null, every item with CanClean set is cleaned. Otherwise only
    /// "msi-orphan" items are cleaned, and only if their Fingerprint equals the confirmed value.
    /// Each item then goes through rescan, re-survey equality, backup, guard recheck, non-recursive
    /// delete and absence check; any mismatch returns Partial.
    /// </summary>
    internal static OperationResult Run(Vc14Scan clearedScan, IVc14ReinstallEnvironment environment,
        IProgress<string>? progress, CancellationToken token, string? confirmedMsiFingerprint = null)
    {
        // IsPartial is true only when at least one item was cleaned before the stop. The message
        // then lists those items along with the backup directory.
        OperationResult Partial(List<string> cleaned, string logs, string reason) => new()
        {
            Success = false, IsPartial = cleaned.Count > 0, DiagnosticsDirectory = logs,
            Message = reason + (cleaned.Count > 0 ? "\n此前已清理：\n" + string.Join("\n", cleaned) : "") + "\n备份目录：" + logs
        };

        // A timestamp plus the first eight hex digits of a new GUID makes each run's directory
        // unique. It is created only when there is something to clean.
        var backupDirectory = Path.Combine(Log.LogDirectory, "vc14-residue-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-")
            + Guid.NewGuid().ToString("N")[..8]);
        // Set just before a deletion, or through the CleanLeaf callback, so the generic catch can
        // report IsPartial when the exception may have come after a registry change.
        bool mutationAttempted = false;
        try
        {
            token.ThrowIfCancellationRequested();
            // A scan with issues leaves the MSI product list incomplete, and Survey relies on that
            // list to keep installed products.
            if (clearedScan.Issues.Count > 0) throw new IOException("MSI 检测未完成，不能清理显示登记。");
            var all = Survey(clearedScan);
            var items = all.Where(i => confirmedMsiFingerprint is null ? i.CanClean : i.Kind == "msi-orphan").ToList();
            if (confirmedMsiFingerprint is not null && Fingerprint(items) != confirmedMsiFingerprint)
                throw new IOException("失效显示登记清单已变化，请重新预览确认。");
            foreach (var keep in all.Where(i => !i.CanClean))
                Log.Info($"14.x 残留保留：{keep.Name}；{keep.Detail}");
            // This early return creates no directory, even though DiagnosticsDirectory names one.
            if (items.Count == 0) return new() { Success = true, DiagnosticsDirectory = backupDirectory, Message = "无可清理的 14.x 残留登记" + (all.Count > 0 ? $"；{all.Count} 项按规则保留（详见日志）。" : "。") };
            Directory.CreateDirectory(backupDirectory);
            var cleaned = new List<string>();
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                // Checked before each item, so an installer transaction that starts mid-run stops
                // the remaining items.
                if (RuntimeInstallationReview.InstallerBusy()) return Partial(cleaned, backupDirectory, "Windows Installer 事务仍忙，已停止后续清理。");
                progress?.Report("清理残留登记：" + item.Name);
                var current = environment.Scan();
                // The live scan's MSI fingerprint must still equal that of the planned scan;
                // otherwise the classification may no longer hold.
                if (current.Issues.Count > 0 || Vc14Catalog.Fingerprint(current, true) != Vc14Catalog.Fingerprint(clearedScan, true))
                    return Partial(cleaned, backupDirectory, "MSI 状态在清理期间发生变化，已停止。");
                // 短提交：先找该项，再备份、防护核验、重判、非递归删除。
                if (Survey(current).FirstOrDefault(i => i.HiveName == item.HiveName && i.ViewName == item.ViewName && i.KeyName == item.KeyName) is not { } still || still != item)
                    return Partial(cleaned, backupDirectory, "登记状态在清理期间发生变化，已停止：" + item.Name);
                // The subdirectory is named hive-view-key, so one key present in two views gets
                // two separate backups.
                var itemBackup = Path.Combine(backupDirectory, item.HiveName + "-" + item.ViewName + "-" + item.KeyName);
                Directory.CreateDirectory(itemBackup);
                if (item.Kind == "msi-orphan")
                {
                    // CleanLeaf receives callbacks: a re-survey that throws on MSI change, the
                    // backup, the delete, a busy/blocker test, and a marker that sets
                    // mutationAttempted. The order in which it calls them is decided inside
                    // Vc14MsiOrphans.
                    Vc14MsiOrphans.CleanLeaf(item, () =>
                    {
                        token.ThrowIfCancellationRequested();
                        var state = environment.Scan();
                        if (state.Issues.Count > 0 || Vc14Catalog.Fingerprint(state, true) != Vc14Catalog.Fingerprint(clearedScan, true))
                            throw new IOException("MSI 状态在清理期间发生变化，已停止。");
                        return Survey(state).FirstOrDefault(i => i.HiveName == item.HiveName &&
                            i.ViewName == item.ViewName && i.KeyName == item.KeyName);
                    }, () => BackupRegistration(item, itemBackup), () => DeleteRegistration(item),
                    () => RuntimeInstallationReview.InstallerBusy() || environment.Blocker() is not null,
                    () => mutationAttempted = true);
                    cleaned.Add(item.Name + " · " + item.Version); Log.Info($"14.x 失效 MSI 显示登记已清理：{item.Name}；备份：{itemBackup}"); continue;
                }
                // The backup comes first, and the guards after it catch any change that happened
                // while the backup was being written.
                BackupRegistration(item, itemBackup);
                if (RuntimeInstallationReview.InstallerBusy() || environment.Blocker() is not null)
                    return Partial(cleaned, backupDirectory, "备份后安装事务或防护状态变化，已停止清理。");
                var afterBackup = environment.Scan();
                if (afterBackup.Issues.Count > 0 ||
                    Vc14Catalog.Fingerprint(afterBackup, true) != Vc14Catalog.Fingerprint(clearedScan, true) ||
                    Survey(afterBackup).FirstOrDefault(i => i.HiveName == item.HiveName && i.ViewName == item.ViewName && i.KeyName == item.KeyName) != item)
                    return Partial(cleaned, backupDirectory, "备份后登记身份变化，未删除：" + item.Name);
                // INF copies are made after the identity check and before mutationAttempted is
                // set, so a failed copy stops the run with nothing deleted for this item.
                if (item.Kind == "inf-legacy" && !BackupLegacyInf(item, itemBackup))
                    return Partial(cleaned, backupDirectory, "INF 备份失败，已停止：" + item.Name);
                mutationAttempted = true;
                // Short-circuit evaluation: if the registry deletion cannot be confirmed, the INF
                // files stay in place.
                if (!DeleteRegistration(item) || !DeleteLegacyInf(item))
                    return Partial(cleaned, backupDirectory, "登记或 INF 删除未确认，已停止：" + item.Name);
                // Surveys again against the planned scan to confirm that no entry with the same
                // hive, view and key has reappeared.
                var afterDelete = Survey(clearedScan);
                if (afterDelete.Any(i => i.HiveName == item.HiveName && i.ViewName == item.ViewName && i.KeyName == item.KeyName))
                    return Partial(cleaned, backupDirectory, "删除后登记仍存在（可能被并发写入），已停止：" + item.Name);
                cleaned.Add(item.Name + " · " + item.Version);
                Log.Info($"14.x 残留已清理：{item.Name}；备份：{itemBackup}");
            }
            // cleaned.json is written only when every item succeeded.
            File.WriteAllText(Path.Combine(backupDirectory, "cleaned.json"), JsonSerializer.Serialize(cleaned));
            return new OperationResult { Success = true, DiagnosticsDirectory = backupDirectory,
                Message = $"已备份并清理 {cleaned.Count} 项 14.x 残留登记：\n" + string.Join("\n", cleaned) + "\n备份目录：" + backupDirectory };
        }
        catch (OperationCanceledException) { return new() { Success = false, OutcomeUnknown = true, DiagnosticsDirectory = backupDirectory, Message = "清理已取消；已清理项的备份保留在：" + backupDirectory }; }
        catch (Exception ex) { return new() { Success = false, IsPartial = mutationAttempted, DiagnosticsDirectory = backupDirectory, Message = "残留清理已停止：" + ex.Message + "；备份保留在：" + backupDirectory }; }
    }

    /// <summary>
    /// Throws if the key is gone. It reads the live key and, for msi-orphan items, requires the
    /// value hash to equal item.RegistrationFingerprint before writing anything. The JSON is
    /// written with CreateNew, which throws if the file exists, then flushed to disk, read back and
    /// compared by hash.
    /// </summary>
    private static void BackupRegistration(Vc14ResidueItem item, string backupDirectory)
    {
        // HiveName and ViewName hold the enum ToString text produced by Survey, so Enum.Parse
        // turns them back into values.
        using var baseKey = RegistryKey.OpenBaseKey(Enum.Parse<RegistryHive>(item.HiveName), Enum.Parse<RegistryView>(item.ViewName));
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + item.KeyName)
            ?? throw new IOException("登记键已不存在：" + item.KeyName);
        var values = key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => new
            {
                Name = n,
                Kind = key.GetValueKind(n).ToString(),
                Value = key.GetValue(n, "", RegistryValueOptions.DoNotExpandEnvironmentNames)
            }).ToArray();
        if (item.Kind == "msi-orphan" && Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(values))) != item.RegistrationFingerprint)
            throw new IOException("待备份的登记值与已确认快照不一致，未删除。");
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Hive = item.HiveName,
            View = item.ViewName,
            KeyName = item.KeyName,
            Values = values
        }, new JsonSerializerOptions { WriteIndented = true });
        var path = Path.Combine(backupDirectory, "registration.json");
        using (var handle = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            handle.Write(json);
            handle.Flush(true);
        }
        // The handle closes here; the written copy must read back before deletion.
        if (!SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(json)))
            throw new IOException("登记备份回读未通过，未删除登记。");
    }

    /// <summary>
    /// 固定 INF 包装的备份：按固定文件名从 Windows\INF 复制 INF 与 PNF 到备份目录，
    /// 并核对副本哈希；不存在的文件跳过。
    /// </summary>
    private static bool BackupLegacyInf(Vc14ResidueItem item, string backupDirectory)
    {
        // First throws unless the key name is one of the two fixed wrapper names, which holds for
        // inf-legacy items.
        var package = LegacyPackages.Values.First(p => p.KeyName.Equals(item.KeyName, StringComparison.OrdinalIgnoreCase));
        var infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        // A missing INF or PNF file is skipped. A copy whose hash differs from its source returns
        // false, and Run then stops before deleting.
        foreach (var extension in new[] { ".inf", ".PNF" })
        {
            var source = Path.Combine(infDir, package.InfBase + extension);
            if (!File.Exists(source)) continue;
            var target = Path.Combine(backupDirectory, package.InfBase + extension);
            // overwrite is true, so repeating a backup into the same directory replaces earlier
            // copies.
            File.Copy(source, target, overwrite: true);
            if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))) !=
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)))) return false;
        }
        return true;
    }

    /// <summary>
    /// Opens Uninstall for writing and throws if that fails. For msi-orphan items it re-checks the
    /// fingerprint, the simple shape and confirmed MSI absence immediately before deleting.
    /// DeleteSubKey removes only the leaf and throws if the key has subkeys. The method then
    /// returns whether reopening the key yields null.
    /// </summary>
    private static bool DeleteRegistration(Vc14ResidueItem item)
    {
        using var baseKey = RegistryKey.OpenBaseKey(Enum.Parse<RegistryHive>(item.HiveName), Enum.Parse<RegistryView>(item.ViewName));
        using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true)
            ?? throw new IOException("Uninstall 根键无法打开写入：" + item.HiveName);
        if (item.Kind == "msi-orphan")
        {
            using var verifyLeaf = uninstall.OpenSubKey(item.KeyName);
            if (verifyLeaf is null || RegistrationFingerprint(verifyLeaf) != item.RegistrationFingerprint
                || !ShapeIsSimple(verifyLeaf, out _, true)
                || !Vc14MsiOrphans.ReadAbsence(item.KeyName).ConfirmedAbsent)
                throw new IOException("删除前 MSI 显示登记或安装上下文已变化，未删除。");
        }
        // Only the already-proven leaf is removed; never recursive.
        uninstall.DeleteSubKey(item.KeyName, throwOnMissingSubKey: false);
        using var verifyAbsent = uninstall.OpenSubKey(item.KeyName);
        return verifyAbsent is null;
    }

    /// <summary>删除 INF 包装登记时一并移除残留的 INF/PNF 对；缺席视为已清理。</summary>
    private static bool DeleteLegacyInf(Vc14ResidueItem item)
    {
        // Non-INF kinds return true, so the combined condition in Run succeeds for plain orphan
        // items.
        if (item.Kind != "inf-legacy") return true;
        var package = LegacyPackages.Values.First(p => p.KeyName.Equals(item.KeyName, StringComparison.OrdinalIgnoreCase));
        var infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        foreach (var extension in new[] { ".inf", ".PNF" })
        {
            var path = Path.Combine(infDir, package.InfBase + extension);
            if (!File.Exists(path)) continue;
            // Each existing file is deleted and then checked again; if it still exists, false
            // stops Run as partial. A missing file counts as already removed.
            File.Delete(path);
            if (File.Exists(path)) return false;
        }
        return true;
    }
}
