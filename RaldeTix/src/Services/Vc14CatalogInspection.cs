/*
 * Builds an inventory of installed Microsoft Visual C++ 14.x runtimes from three sources, in this
 * order: the four fixed MSI upgrade families, other Windows Installer products found under the
 * Uninstall registry keys, and the remaining Uninstall registrations, which only become notices.
 * Every MSI candidate is checked by comparing what the installer has registered with the
 * properties of its cached local package, through direct msi.dll calls. Classify assigns each item
 * a severity from its name and version. A Vc14MsiDiagnosticSession is shared across one Scan to
 * record product states and collect issues, and Fingerprint hashes the resulting product list.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldeTix.Services;

internal static class Vc14CatalogInspection
{
    /// <summary>
    /// The four known families, one per architecture and role pair. Scan walks them in array order,
    /// and Validate accepts a product only when its architecture and upgrade code match exactly one
    /// entry here.
    /// </summary>
    internal static readonly (string Architecture, string Role, string UpgradeCode)[] Families = [("x64", "Minimum", "{36F68A90-239C-34DF-B58C-64B30153CE35}"), ("x64", "Additional", "{9B0BAA88-E15F-3A1F-ACC0-B206E9DDF71C}"), ("x86", "Minimum", "{65E5BD06-6392-3027-8C26-853107D3CF1A}"), ("x86", "Additional", "{C78B8E51-0C65-377E-85D1-282F689FE505}")];

    /// <summary>
    /// Anchored, case-insensitive match on the whole display name. For example, "Visual C++ Library
    /// CRT X64 Desktop Appx Package" matches, but the same text with any prefix or suffix does not.
    /// </summary>
    internal static bool IsAppxPackage(string name) => Regex.IsMatch(name, @"^Visual C\+\+ Library CRT (?:(?:ARM64|X64|X86) )?(?:Desktop )?Appx (?:Resource )?Package$", RegexOptions.IgnoreCase);


    /// <summary>
    /// Overload for registrations that are not confirmed MSI products. Appx packages are always
    /// Healthy. Any other non-MSI name is Stale unless some verified product has the same
    /// architecture and an equivalent version, in which case it takes the name and version rule,
    /// narrowed to CiOnly or Healthy.
    /// </summary>
    internal static Vc14Severity Classify(string name, string version, bool installedMsi, IReadOnlyList<Vc14Entry> products)
    {
        if (!installedMsi && IsAppxPackage(name)) return Vc14Severity.Healthy;
        if (!installedMsi)
        {
            // The architecture is guessed from the display name. "x64" must be a whole word,
            // "arm64" can appear anywhere, and everything else falls back to x86.
            var arch = Regex.IsMatch(name, @"\bx64\b", RegexOptions.IgnoreCase) ? "x64" : name.Contains("arm64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "x86";
            return products.Any(p => p.Architecture == arch && SameVersion(p.Version, version)) ? (Classify(name, version) == Vc14Severity.CiOnly ? Vc14Severity.CiOnly : Vc14Severity.Healthy) : Vc14Severity.Stale;
        }
        return Classify(name, version);
    }

    /// <summary>
    /// A version string that fails to parse leaves v null, so only the name test can still give
    /// CiOnly. For example, "14.44.35211" gives Healthy, "14.50.1" gives CiOnly, and "14.40.33810"
    /// gives Stale.
    /// </summary>
    internal static Vc14Severity Classify(string name, string version)
    {
        Version.TryParse(version, out var v);
        if (name.Contains("Visual C++ v14", StringComparison.OrdinalIgnoreCase) || v is { Major: 14, Minor: 50 or 51 }) return Vc14Severity.CiOnly;
        if (v is { Major: 14, Minor: 44 }) return Vc14Severity.Healthy;
        return Vc14Severity.Stale;
    }

    /// <summary>
    /// Products are ordered by code, ignoring case, before serialising, so the same set in any
    /// discovery order gives the same uppercase SHA-256 hex. The fixed string mixed in when
    /// includeLegacy is true keeps the two modes' fingerprints distinct.
    /// </summary>
    internal static string Fingerprint(Vc14Scan scan, bool includeLegacy = true) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { p = scan.Products.OrderBy(p => p.Code, StringComparer.OrdinalIgnoreCase), l = includeLegacy ? "alternative-20260722" : "" }))));

    /// <summary>
    /// Throws unless every check holds. The installed entry and the cached package must agree on
    /// code, name and version, the code must be a non-empty GUID, and the manufacturer must be
    /// Microsoft. The version must be 14.x, and the name must fit the family's pattern. If no
    /// family matches, family.Role is null, so the first comparison fails and the method throws.
    /// </summary>
    internal static void Validate(Vc14Entry product, string cacheCode, string cacheName, string cacheVersion, string publisher, string architecture, string upgrade)
    {
        var family = Families.SingleOrDefault(f => f.Architecture == architecture && f.UpgradeCode.Equals(upgrade, StringComparison.OrdinalIgnoreCase));
        if (!(product.Role == family.Role && product.Architecture == architecture && product.UpgradeCode.Equals(upgrade, StringComparison.OrdinalIgnoreCase) && Guid.TryParse(product.Code, out var a) && a != Guid.Empty && Guid.TryParse(cacheCode, out var b) && a == b
            && product.Name.Equals(cacheName, StringComparison.OrdinalIgnoreCase) && product.Version.Equals(cacheVersion, StringComparison.OrdinalIgnoreCase)
            && publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && Version.TryParse(product.Version, out var v) && v.Major == 14
            && Regex.IsMatch(product.Name, $@"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|v14) {architecture} {family.Role} Runtime - 14\.", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("MSI 的身份、版本、架构或升级家族不属于可核验的微软 C++ 14.x 可再发行组件。");
    }

    internal static Vc14Scan Scan()
    {
        // Collects products, notices for the UI, and plain-text issues. Failures in one family or
        // one registry view are recorded here instead of aborting the whole scan.
        var products = new List<Vc14Entry>(); var notices = new List<Vc14Notice>(); var issues = new List<string>();
        var diagnostics = new Vc14MsiDiagnosticSession();
        foreach (var f in Families)
        {
            string? discoveredCode = null;
            try
            {
                foreach (var code in Related(f.UpgradeCode))
                {
                    // discoveredCode holds the code only while Read runs. If Read throws, the
                    // catch can name the product that failed; after a successful read it is
                    // cleared, so later failures in the same family are not tied to the wrong
                    // code.
                    var entry = Read(discoveredCode = code, f.Architecture, f.Role, f.UpgradeCode, diagnostics, $"升级家族 {f.Architecture} {f.Role}"); discoveredCode = null;
                    if (entry is null) continue;
                    products.Add(entry);
                    notices.Add(new(entry.Name, entry.Version, entry.Architecture, Classify(entry.Name, entry.Version), "已核对 MSI 身份；此颜色为兼容性规则，不等于 DLL 损坏或已验证掉帧。"));
                }
            }
            catch (Exception ex) { diagnostics.AddIssue(issues, $"{f.Architecture} {f.Role}", ex, discoveredCode); }
        }
        // Codes already verified through the fixed families are passed in, so the discovery step
        // skips them.
        foreach (var discovered in DiscoverMsiProducts(products.Select(p => p.Code).ToHashSet(StringComparer.OrdinalIgnoreCase), issues, diagnostics))
        {
            try
            {
                // Checked again here because the same product can appear under more than one hive
                // or view, and products grows as discovery yields.
                if (products.Any(p => p.Code.Equals(discovered.Code, StringComparison.OrdinalIgnoreCase))) continue;
                products.Add(discovered);
                notices.Add(new(discovered.Name, discovered.Version, discovered.Architecture, Classify(discovered.Name, discovered.Version), $"已核对 MSI 身份（动态发现家族：{discovered.UpgradeCode}）；此颜色为兼容性规则，不等于 DLL 损坏或已验证掉帧。"));
            }
            catch (Exception ex) { issues.Add("动态 MSI 家族：" + ex.Message); }
        }
        foreach (var (hiveName, view) in RegistryViews())
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(hiveName, view);
                using var root = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // Each Uninstall subkey becomes a notice only if it is a non-Debug "Visual C++"
                // entry whose name says "v14" or whose version is 14.x. Any name already held by a
                // verified product is skipped.
                foreach (var name in root?.GetSubKeyNames() ?? [])
                {
                    string displayName; string arch; string version;
                    // The key is read into locals inside this block, so it is disposed before
                    // notices are built.
                    using (var key = root.OpenSubKey(name))
                    {
                        displayName = key?.GetValue("DisplayName") as string ?? "";
                        if (!displayName.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) || displayName.Contains("Debug", StringComparison.OrdinalIgnoreCase)) continue;
                        version = RegistrationVersion(key);
                        if (!displayName.Contains("Visual C++ v14", StringComparison.OrdinalIgnoreCase) && (!Version.TryParse(version, out var displayVersion) || displayVersion.Major != 14)) continue;
                        if (products.Any(p => p.Name.Equals(displayName, StringComparison.OrdinalIgnoreCase))) continue;
                        arch = Regex.IsMatch(displayName, @"\bx64\b", RegexOptions.IgnoreCase) ? "x64" : displayName.Contains("arm64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "x86";
                    }
                    if (IsAppxPackage(displayName))
                    {
                        notices.Add(new(displayName, version, arch, Vc14Severity.Healthy, "系统组件包，由 Windows 管理；不属于 Win32 可再发行运行库，不参与版本判定或卸载。"));
                        continue;
                    }
                    // Registrations that match a verified product's architecture and version are
                    // treated as that product's wrapper. All others are reported as possible
                    // leftovers, with no product code inferred for them.
                    if (products.Any(p => p.Architecture == arch && SameVersion(p.Version, version)))
                        notices.Add(new(displayName, version, arch, Classify(displayName, version, false, products), "同版本安装包装登记；不作为单独卸载对象。"));
                    else
                        notices.Add(new(displayName, version, arch, Classify(displayName, version, false, products), "安装登记；当前关联组件未确认，可能是残留。可用“仅清理失效登记”核验 MSI 显示项；不会据此猜测卸载产品码。"));
                }
            }
            catch (Exception ex) { issues.Add("安装包装登记读取失败：" + ex.Message); }
        }
        // DistinctBy removes duplicates across sources. Products are keyed by code, ignoring case.
        // Notices are keyed by name, version and architecture joined together.
        return new(products.DistinctBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ToArray(), notices.DistinctBy(n => n.Name + n.Version + n.Architecture).ToArray(), issues)
        { MsiStateDiagnostics = diagnostics.Results, MsiStateDiagnosticsTruncated = diagnostics.Truncated };
    }

    internal static bool SameVersion(string a, string b) => Version.TryParse(a, out var x) && Version.TryParse(b, out var y) && x.Major == y.Major && x.Minor == y.Minor && Math.Max(0, x.Build) == Math.Max(0, y.Build) && Math.Max(0, x.Revision) == Math.Max(0, y.Revision);

    internal static IEnumerable<(RegistryHive Hive, RegistryView View)> RegistryViews()
    {
        // All four combinations are visited: machine and user hives, each with 64-bit and 32-bit
        // views.
        yield return (RegistryHive.LocalMachine, RegistryView.Registry64); yield return (RegistryHive.LocalMachine, RegistryView.Registry32); yield return (RegistryHive.CurrentUser, RegistryView.Registry64); yield return (RegistryHive.CurrentUser, RegistryView.Registry32);
    }

    internal static string RegistrationVersion(RegistryKey? key)
    {
        if (key is null) return "";
        if (key.GetValue("DisplayVersion") is string displayVersion && !string.IsNullOrWhiteSpace(displayVersion)) return displayVersion;
        if (key.GetValue("BundleVersion") is string bundleVersion && !string.IsNullOrWhiteSpace(bundleVersion)) return bundleVersion;
        if (key.GetValue("Version") is int encoded && encoded > 0) return $"{encoded >>> 24 & 255}.{encoded >>> 16 & 255}.{encoded >>> 8 & 255}.{encoded & 255}";
        return "";
    }

    /// <summary>
    /// Lazy iterator, so registry reads happen as the caller enumerates. Only GUID-named subkeys
    /// flagged WindowsInstaller = 1 with a 14.x Visual C++ name go on to full MSI verification.
    /// </summary>
    internal static IEnumerable<Vc14Entry> DiscoverMsiProducts(HashSet<string> knownCodes, ICollection<string>? issues = null, Vc14MsiDiagnosticSession? diagnostics = null)
    {
        foreach (var (hiveName, view) in RegistryViews())
        {
            using var hive = RegistryKey.OpenBaseKey(hiveName, view);
            using var root = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var code in root?.GetSubKeyNames() ?? [])
            {
                if (!Guid.TryParse(code, out _) || knownCodes.Contains(code)) continue;
                using var sub = root.OpenSubKey(code);
                if (sub is null) continue;
                var name = sub.GetValue("DisplayName") as string ?? "";
                var version = RegistrationVersion(sub);
                if (!name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) || name.Contains("Debug", StringComparison.OrdinalIgnoreCase) || IsAppxPackage(name) || (!name.Contains("Visual C++ v14", StringComparison.OrdinalIgnoreCase) && (!Version.TryParse(version, out var displayVersion) || displayVersion.Major != 14)) || sub.GetValue("WindowsInstaller") is not int installer || installer != 1) continue;
                // A product that fails verification is reported through the diagnostics session
                // when one is given, otherwise as a plain issue. Discovery then moves on to the
                // next subkey.
                Vc14Entry? entry; try { entry = ReadAnyWithDiagnostics(code, diagnostics, $"动态登记 {hiveName}/{view}/{code}"); } catch (Exception ex) { if (diagnostics is null) issues?.Add("动态 MSI 登记待核对：" + name + "：" + ex.Message); else diagnostics.AddIssue(issues, $"动态 MSI 登记待核对：{name}", ex, code); continue; }
                if (entry is not null) yield return entry;
            }
        }
    }

    /// <summary>
    /// Returns null for a product that is not installed. Otherwise it reads the registered name,
    /// version, publisher and cached package path, and passes them to Validate along with the
    /// package's own properties. Any failure after the state check is observed again and rethrown.
    /// </summary>
    internal static Vc14Entry? Read(string code, string arch, string role, string upgrade, Vc14MsiDiagnosticSession? diagnostics = null, string source = "执行前固定家族核对")
    {
        var state = MsiQueryProductStateW(code);
        if (!RequireInstalledState(code, state, diagnostics, source)) return null;
        try
        {
            // Product throws on any non-zero result, so a missing property aborts verification
            // here.
            var name = Product(code, "InstalledProductName"); var version = Product(code, "VersionString"); var publisher = Product(code, "Publisher"); var package = Product(code, "LocalPackage");
            if (!File.Exists(package)) throw new IOException("缓存 MSI 缺失：" + code);
            var entry = new Vc14Entry(code, name, version, arch, role, upgrade);
            Validate(entry, Property(package, "ProductCode"), Property(package, "ProductName"), Property(package, "ProductVersion"), Property(package, "Manufacturer"), Architecture(package), Property(package, "UpgradeCode"));
            if (!publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)) throw new IOException("已安装发布者不符。"); return entry;
        }
        catch { diagnostics?.Observe(code, state, source, true); throw; }
    }

    /// <summary>
    /// Same checks as Read, but the architecture, upgrade code and role come from the package and
    /// name rather than from a fixed family. The name pattern here also accepts 2026.
    /// </summary>
    private static Vc14Entry? ReadAnyWithDiagnostics(string code, Vc14MsiDiagnosticSession? diagnostics, string source)
    {
        var state = MsiQueryProductStateW(code);
        if (!RequireInstalledState(code, state, diagnostics, source)) return null;
        try
        {
            var name = Product(code, "InstalledProductName"); var version = Product(code, "VersionString"); var publisher = Product(code, "Publisher"); var package = Product(code, "LocalPackage");
            if (!File.Exists(package)) throw new IOException("缓存 MSI 缺失：" + code);
            var pCode = Property(package, "ProductCode"); var pName = Property(package, "ProductName"); var pVersion = Property(package, "ProductVersion"); var manufacturer = Property(package, "Manufacturer"); var arch = Architecture(package); var upgrade = Property(package, "UpgradeCode");
            if (!(Guid.TryParse(code, out var a) && a != Guid.Empty && Guid.TryParse(pCode, out var b) && a == b && name.Equals(pName, StringComparison.OrdinalIgnoreCase) && version.Equals(pVersion, StringComparison.OrdinalIgnoreCase)
                && publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && manufacturer.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && Version.TryParse(version, out var v) && v.Major == 14
                && Regex.IsMatch(name, @"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|2026|v14) " + arch + @" (Minimum|Additional) Runtime - 14\.", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("MSI 的身份、版本、架构或发布者不属于可核验的微软 C++ 14.x 可再发行组件。");
            // Role is inferred from the name; anything without " Additional " counts as Minimum.
            var role = name.Contains(" Additional ", StringComparison.OrdinalIgnoreCase) ? "Additional" : "Minimum";
            return new(code, name, version, arch, role, upgrade);
        }
        catch { diagnostics?.Observe(code, state, source, true); throw; }
    }

    /// <summary>
    /// The state is recorded before deciding. In msi.dll's terms, -1 (unknown product) means skip
    /// and 5 (default, installed) means proceed. Any other state throws, carrying the session's
    /// diagnostic or a freshly captured one.
    /// </summary>
    internal static bool RequireInstalledState(string code, int state, Vc14MsiDiagnosticSession? diagnostics, string source)
    {
        var diagnostic = diagnostics?.Observe(code, state, source, false);
        if (state == -1) return false;
        if (state == 5) return true;
        throw new Vc14MsiStateException(diagnostic ?? Vc14MsiStateDiagnostics.Capture(code, state, new Vc14MsiDiagnosticWindowsPlatform()));
    }

    private static IReadOnlyList<string> Related(string upgrade)
    {
        // Indexes related products until msi.dll returns 259, Windows' no-more-items code. The
        // 39-character buffer fits a braced GUID plus its terminator. Any other error, a non-GUID
        // result or more than 128 entries throws.
        var codes = new List<string>(); for (uint i = 0; i < 128; i++) { var code = new StringBuilder(39); var state = MsiEnumRelatedProductsW(upgrade, 0, i, code); if (state == 259) return codes; if (state != 0 || !Guid.TryParse(code.ToString(), out _)) throw new IOException("MSI 家族枚举失败：" + state); codes.Add(code.ToString()); }
        throw new IOException("MSI 家族数量异常。");
    }

    private static string Product(string code, string property)
    {
        // Context 4 is the per-machine installation context. Values longer than the 4096-character
        // buffer make the call fail, and that failure is thrown.
        var b = new StringBuilder(4096); var l = 4096u; var r = MsiGetProductInfoExW(code, null, 4, property, b, ref l);
        return r == 0 ? b.ToString() : throw new IOException("MSI 登记读取失败：" + property + " " + r);
    }

    private static string Property(string path, string property)
    {
        // Opens the package with mode 0, which is msi.dll's read-only mode. Handles start at 0 so
        // the finally block closes only those actually created.
        var r = MsiOpenDatabaseW(path, nint.Zero, out var db); uint view = 0, record = 0, parameter = 0;
        if (r != 0) throw new IOException("无法只读打开 MSI：" + r);
        try
        {
            // The property name is bound as a record parameter rather than spliced into the SQL
            // text.
            r = MsiDatabaseOpenViewW(db, "SELECT `Value` FROM `Property` WHERE `Property`=?", out view);
            // 1627, Windows' function-failed code, stands in when the parameter record cannot be
            // created, so the chain stops and throws.
            if (r == 0) { parameter = MsiCreateRecord(1); r = parameter == 0 ? 1627u : MsiRecordSetStringW(parameter, 1, property); }
            if (r == 0) r = MsiViewExecute(view, parameter);
            if (r == 0) r = MsiViewFetch(view, out record);
            var b = new StringBuilder(4096); var l = 4096u; if (r == 0) r = MsiRecordGetStringW(record, 1, b, ref l);
            return r == 0 ? b.ToString() : throw new IOException("MSI 属性读取失败：" + property + " " + r);
        }
        finally { if (record != 0) MsiCloseHandle(record); if (parameter != 0) MsiCloseHandle(parameter); if (view != 0) MsiCloseHandle(view); MsiCloseHandle(db); }
    }

    private static string Architecture(string path)
    {
        // Reads the summary information straight from the file; the summary handle is closed in
        // finally even when the property read fails.
        if (MsiGetSummaryInformationW(0, path, 0, out var summary) != 0) throw new IOException("MSI 架构无法读取。"); try
        {
            var b = new StringBuilder(1024); var l = 1024u; if (MsiSummaryInfoGetPropertyW(summary, 7, out _, out _, out _, b, ref l) != 0) throw new IOException("MSI 架构字段无法读取。");
            // Property 7 holds "platform;languages". Only the platform part is mapped: "Intel"
            // becomes x86, "x64" or "AMD64" becomes x64, and anything else becomes "unknown".
            return b.ToString().Split(';')[0].ToLowerInvariant() switch { "intel" => "x86", "x64" or "amd64" => "x64", _ => "unknown" };
        }
        finally { MsiCloseHandle(summary); }
    }

#pragma warning disable SYSLIB1054
    /// <summary>
    /// These imports treat msi.dll handles as uint. The uint-returning calls yield Win32 error
    /// codes, where 0 is success; MsiQueryProductStateW instead returns the install state.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern int MsiQueryProductStateW(string product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiEnumRelatedProductsW(string upgrade, uint reserved, uint index, StringBuilder product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetProductInfoExW(string product, string? sid, uint context, string property, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiOpenDatabaseW(string path, nint mode, out uint db);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiDatabaseOpenViewW(uint db, string query, out uint view);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCreateRecord(uint count);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordSetStringW(uint record, uint field, string value);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetSummaryInformationW(uint db, string? path, uint update, out uint summary);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiSummaryInfoGetPropertyW(uint summary, uint property, out uint type, out int number, out System.Runtime.InteropServices.ComTypes.FILETIME time, StringBuilder value, ref uint length);
#pragma warning restore SYSLIB1054
}
