/*
 * Loads an embedded JSON catalog of ten legacy C++ runtime packages and checks each package's
 * files on disk by size and SHA-256 and its MSIs by metadata. OfficialCppInstaller reads the
 * installed state of every MSI product in a package. It keeps a newer related product instead of
 * downgrading, skips the run when versions and files already match, and otherwise runs the package
 * up to twice, moving from install to repair once. OfficialCppEnvironment supplies verification,
 * product reads, file checks, related-product lookups and guarded process execution. File paths
 * are resolved through Resolve, which rejects rooted paths, dot or empty segments and reparse
 * points.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services.RuntimeRepair;

internal static class OfficialCppCatalog
{
    /// <summary>
    /// Loaded once during type initialization, so an invalid catalog makes any access to this class
    /// fail with a TypeInitializationException.
    /// </summary>
    internal static readonly IReadOnlyList<OfficialCppPackage> Packages = Load();

    private static OfficialCppPackage[] Load()
    {
        using var stream = typeof(OfficialCppCatalog).Assembly
            .GetManifestResourceStream("RuntimeCppOfficial.catalog.json")
            ?? throw new IOException("缺少内置微软旧 C++ 原包清单。");
        var loaded = JsonSerializer.Deserialize<OfficialCppPackage[]>(stream)
            ?? throw new IOException("旧 C++ 清单无效。");
        // Ten matches five years times two architectures, but only Id uniqueness is enforced, not
        // that each year/arch pair appears once.
        if (loaded.Length != 10 || loaded.Select(p => p.Id).Distinct().Count() != 10 ||
            loaded.Any(p => p.Year is not ("2005" or "2008" or "2010" or "2012" or "2013") ||
                p.Arch is not ("x64" or "x86")))
            throw new IOException("旧 C++ 清单范围无效。");
        return loaded;
    }

    internal static string Resolve(string root, string relative)
    {
        // Splitting on both separators means an empty segment catches leading, trailing or doubled
        // slashes as well as "." and "..".
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(p => p is ".." or "." or ""))
            throw new IOException("原包路径无效。");
        var full = Path.GetFullPath(root);
        var current = full;
        // Each prefix is checked in turn, so "x64/a.msi" checks root\x64 and then root\x64\a.msi;
        // File.GetAttributes throws on a missing segment, so absent files also fail here.
        foreach (var part in relative.Split('/'))
        {
            current = Path.Combine(current, part);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("原包路径不能包含重解析点。");
        }
        // The root is checked after its children, so a reparse-point root is still rejected even
        // when every segment passed.
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("原包目录不能为重解析点。");
        return current;
    }

    /// <summary>
    /// Every listed file is hashed before any MSI metadata is read, so a tampered file fails before
    /// its tables are opened.
    /// </summary>
    internal static IReadOnlyList<RuntimeMsiPackage> Verify(string root, OfficialCppPackage package)
    {
        foreach (var file in package.Files)
        {
            using var stream = File.OpenRead(Resolve(root, file.Path));
            // The cheap length test comes first; the hash is compared case-insensitively against
            // the catalog hex string.
            if (stream.Length != file.Bytes ||
                !Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("微软原包或原始 MSI/CAB 校验失败：" + file.Path);
        }
        // Select is lazy: metadata reads and validation happen when ToArray runs. Each MSI's
        // product name must contain the package year and its UpgradeCode must parse as a GUID.
        var msis = package.Files.Where(f => f.Path.EndsWith(".msi", StringComparison.Ordinal))
            .Select(f =>
            {
                var p = RuntimeMsiMetadata.ReadPackage(Resolve(root, f.Path));
                RuntimeMsiInstaller.ValidatePackage(p, new RuntimeRepairStep(package.Id,
                    package.Id, $"{package.Year} ({package.Arch})", "msi", f.Path));
                if (!p.Name.Contains(package.Year, StringComparison.Ordinal) ||
                    !Guid.TryParse(p.UpgradeCode, out _))
                    throw new IOException("微软原始 MSI 年份或升级身份不符。");
                return p;
            }).ToArray();
        // 2012 and 2013 packages must carry exactly two MSIs; every other year carries one.
        if (msis.Length != (package.Year is "2012" or "2013" ? 2 : 1))
            throw new IOException("微软原包子组件数量不符。");
        return msis;
    }

    internal static void VerifyAll(string root, CancellationToken token)
    {
        // Cancellation is checked only between packages, not during a package's hashing.
        foreach (var package in Packages) { token.ThrowIfCancellationRequested(); Verify(root, package); }
    }
}

internal sealed class OfficialCppInstaller(IOfficialCppEnvironment environment,
    RuntimeRepairDiagnostics diagnostics)
{
    /// <summary>
    /// With reinstallOnly, every product must be absent and have no newer related product, or the
    /// run fails without executing anything. Exceptions other than cancellation are turned into a
    /// failed result by the catch below.
    /// </summary>
    internal async Task<RuntimeStepResult> RunAsync(OfficialCppPackage package,
        bool forceRepair, TimeSpan timeout, IProgress<string> progress,
        CancellationToken token, bool reinstallOnly = false)
    {
        // The stopwatch spans all attempts so the combined runtime stays within timeout; last
        // keeps the latest execution result so its exit code survives into the catch.
        var clock = Stopwatch.StartNew(); RuntimeStepResult? last = null;
        try
        {
            token.ThrowIfCancellationRequested();
            var sources = environment.Verify(package);
            var installed = new List<RuntimeMsiPackage>();
            var retained = 0;
            var missing = false;
            var allMatch = true;
            // Snapshot of each product's state taken before execution. Add throws on a duplicate
            // product code, which the catch reports as a failure.
            var initial = new Dictionary<string, RuntimeMsiProduct>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            {
                var state = environment.ReadProduct(source.Product);
                diagnostics.Save($"official-{package.Id}-identity-" +
                    source.Product.Trim('{', '}') + ".json", new { Source = source, Product = state });
                initial.Add(source.Product, state);
                if (reinstallOnly && state.State != MsiInstallState.Absent)
                    throw new IOException("原包安装前发现组件仍在，未转为修复或保留。");
                if (state.State == MsiInstallState.Default)
                {
                    // An unparsable installed version leaves found null, which sends the product
                    // to the not-newer branch.
                    _ = Version.TryParse(state.Version, out var found);
                    // Example: installed 9.0.30729.6161 against source 9.0.30729.4148 is newer, so
                    // the installed product is kept rather than downgraded.
                    if (found is not null && Normal(found) > Normal(Version.Parse(source.Version)))
                    {
                        // The related list must contain this exact product code; SingleOrDefault
                        // also throws if it appears more than once.
                        var newer = environment.NewerRelated(source).SingleOrDefault(p =>
                            p.Product.Equals(source.Product, StringComparison.OrdinalIgnoreCase)) ??
                            throw new IOException("同产品较新版本的缓存无法核对，未降级。");
                        if (!RuntimeCppOverwriteEnvironment.CanRetainRelatedPackage(source, newer))
                            throw new IOException("较新产品的升级系列、架构、发布者或版本未核验，未降级。");
                        RuntimeMsiInstaller.ValidateInstalled(newer, state);
                        if (Normal(Version.Parse(newer.Version)) != Normal(found))
                            throw new IOException("较新产品的缓存与已安装版本不符，未继续。");
                        if (!environment.VerifyFiles(newer).Success)
                            throw new IOException("较新运行库文件异常，请使用匹配版本原包修复；未以旧原包降级。");
                        retained++;
                    }
                    else
                    {
                        RuntimeMsiInstaller.ValidateInstalled(source, state);
                        installed.Add(source);
                        // allMatch stays true only if every installed product has exactly the
                        // source version after normalization.
                        allMatch &= Normal(Version.Parse(state.Version)) ==
                            Normal(Version.Parse(source.Version));
                    }
                }
                else if (state.State == MsiInstallState.Absent)
                {
                    // Absent product: a single verified newer member of the upgrade family is
                    // kept, none marks the package as missing, more than one is refused.
                    var newer = environment.NewerRelated(source);
                    if (reinstallOnly && newer.Count != 0)
                        throw new IOException("原包安装前出现较新组件，未降级或修复。");
                    if (newer.Count > 1)
                        throw new IOException("同系列较新产品不唯一，未猜测覆盖。");
                    if (newer.Count == 1)
                    {
                        if (!environment.VerifyFiles(newer[0]).Success)
                            throw new IOException("较新产品文件未通过复检，未降级。");
                        retained++;
                    }
                    else
                        missing = true;
                }
                else
                    throw new IOException("MSI 产品安装状态无法确认：" + state.State);
            }
            // All products kept means success without running anything; a mix of kept and missing
            // or older products fails without any action.
            if (retained > 0)
                return retained == sources.Count
                    ? new RuntimeStepResult(0, "保留并复检了同系列较新产品，未降级：" + package.Id, false, true, true, false, true)
                    : new RuntimeStepResult(null, "同一原包的子组件混有较新版本与缺失/旧版，请使用匹配的原包处理；未执行降级或卸载。", false, false, false, false, false);
            // Skip only when not forced, nothing is missing, every version matches and every file
            // check passes; All stops at the first failing check.
            if (!forceRepair && !missing && allMatch &&
                installed.All(p => environment.VerifyFiles(p).Success))
                return new RuntimeStepResult(0,
                    "同版本 MSI 和关键文件复检通过，跳过重复安装：" + package.Id,
                    false, true, true, false, false);
            // Repair mode is used only when every product is already present.
            var repair = !missing;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // Remaining budget, e.g. timeout 10 min with 7 elapsed passes 3 min to
                // ExecuteAsync.
                var budget = timeout - clock.Elapsed;
                if (budget <= TimeSpan.Zero) return new RuntimeStepResult(null, "原包步骤预算已耗尽，未启动新的尝试。", false, false, false, false, false);
                // Hashes are re-verified and each product state is compared with the snapshot; any
                // difference or any related product in the upgrade family aborts before running.
                sources = environment.Verify(package);
                foreach (var source in sources)
                    if (environment.ReadProduct(source.Product) != initial[source.Product] ||
                        environment.NewerRelated(source).Count != 0)
                        throw new IOException("MSI 身份或较新版本在执行前发生变化，请重新预览；未启动该原包。");
                // The second attempt writes a separate "-repair" log so the first log is kept.
                var log = Path.Combine(diagnostics.DirectoryPath, $"official-{package.Id}{(attempt == 0 ? "" : "-repair")}.log");
                diagnostics.Save($"official-{package.Id}-intent.json", new
                {
                    package = package.Id, package.Version, repair,
                    attempt = attempt + 1, packages = sources
                });
                last = await environment.ExecuteAsync(package, repair, log, budget, progress, token);
                // A failed run, a reboot requirement or an unknown outcome is returned at once
                // with no postcheck.
                if (!last.Success || last.RequiresReboot || last.OutcomeUnknown) return last;
                token.ThrowIfCancellationRequested();
                var failures = new List<string>();
                foreach (var source in sources)
                {
                    var state = environment.ReadProduct(source.Product);
                    // The snapshot is refreshed so a second attempt compares against the state
                    // left by the first run.
                    initial[source.Product] = state;
                    if (state.State == MsiInstallState.Absent)
                        failures.Add("原包返回成功但子组件尚未安装：" + source.Name);
                    else
                    {
                        RuntimeMsiInstaller.ValidateInstalled(source, state);
                        if (Normal(Version.Parse(state.Version)) != Normal(Version.Parse(source.Version)))
                            throw new IOException("执行期间版本发生变化，请重新核对；未继续覆盖。");
                        var check = environment.VerifyFiles(source);
                        if (!check.Success) failures.Add(check.Message);
                    }
                }
                diagnostics.Save($"official-{package.Id}-postcheck.json", new
                { success = failures.Count == 0, failures });
                if (failures.Count == 0)
                    return last with { Details = last.Details + "\n原包子组件与关键 DLL 复检通过。" };
                // A second try happens only after a first plain install whose postcheck failed;
                // that try switches to repair.
                if (reinstallOnly || repair || attempt != 0)
                    return last with { PostcheckPassed = false,
                        Details = string.Join('\n', failures) };
                repair = true;
            }
            return new RuntimeStepResult(null, "原包修复未完成。", false, false, false, false, false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new RuntimeStepResult(last?.ExitCode,
            "微软原包安装/修复未完成（" + package.Id + "）：" + ex.Message, false, false, false, false, false); }
    }

    internal static Version Normal(Version version) => new(version.Major,
        version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>
    /// 2005 packages always, and 2008 packages when repairing, run their single MSI directly with
    /// forceSameVersion; Single throws if the package lists more than one MSI.
    /// </summary>
    internal static ProcessStartInfo BuildCommand(string root, OfficialCppPackage package,
        bool repair, string log)
    {
        ProcessStartInfo start;
        if (package.Year == "2005" || repair && package.Year == "2008")
        {
            var msi = package.Files.Single(f => f.Path.EndsWith(".msi", StringComparison.Ordinal));
            start = RuntimeMsiInstaller.BuildCommand(OfficialCppCatalog.Resolve(root, msi.Path),
                repair, log, forceSameVersion: true);
            start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
            return start;
        }
        start = new ProcessStartInfo(OfficialCppCatalog.Resolve(root, package.Exe))
        { UseShellExecute = false, CreateNoWindow = true };
        // 2008 install gets only /q /norestart and no log; 2010 adds /repair only when repairing;
        // 2012 and 2013 always name /install or /repair.
        foreach (var argument in package.Year is "2005" or "2008" ? new[] { "/q", "/norestart" } :
            package.Year == "2010"
                ? repair ? new[] { "/repair", "/quiet", "/norestart", "/log", log }
                         : new[] { "/quiet", "/norestart", "/log", log }
                : new[] { repair ? "/repair" : "/install", "/quiet", "/norestart", "/log", log })
            start.ArgumentList.Add(argument);
        // The working directory is set to the executable's folder so it starts beside its sibling
        // files.
        start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
        return start;
    }
}

internal sealed class OfficialCppEnvironment(string root) : IOfficialCppEnvironment
{
    /// <summary>
    /// _runner executes packages; _files gets its own runner and is used only for file checks.
    /// </summary>
    private readonly RuntimeRepairProcessRunner _runner = new(AppDataPaths.Root);
    private readonly RuntimeMsiInstallBackend _files = new(new RuntimeRepairProcessRunner(AppDataPaths.Root));
    public IReadOnlyList<RuntimeMsiPackage> Verify(OfficialCppPackage package) =>
        OfficialCppCatalog.Verify(root, package);

    public RuntimeMsiProduct ReadProduct(string product) =>
        RuntimeMsiMetadata.ReadInstalledProduct(product);

    public OperationResult VerifyFiles(RuntimeMsiPackage package) =>
        _files.VerifyFiles(package);

    /// <summary>
    /// Returns installed members of the source's upgrade family, including the source product
    /// itself, that CanRetainRelatedPackage accepts; absent ones are skipped and any other
    /// non-default state throws. RunAsync relies on the source product appearing here when it is
    /// installed.
    /// </summary>
    public IReadOnlyList<RuntimeMsiPackage> NewerRelated(RuntimeMsiPackage source)
    {
        var related = new List<RuntimeMsiPackage>();
        foreach (var product in RuntimeMsiMetadata.RelatedProducts(source.UpgradeCode)
            .Append(source.Product).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var state = ReadProduct(product);
            if (state.State == MsiInstallState.Absent) continue;
            if (state.State != MsiInstallState.Default)
                throw new IOException("升级系列存在未确认的产品状态。");
            var package = RuntimeMsiMetadata.ReadInstalledPackage(product);
            RuntimeMsiMetadata.VerifyCachedIdentity(state);
            if (RuntimeCppOverwriteEnvironment.CanRetainRelatedPackage(source, package))
                related.Add(package);
        }
        return related;
    }

    public async Task<RuntimeStepResult> ExecuteAsync(OfficialCppPackage package, bool repair,
        string logPath, TimeSpan timeout, IProgress<string>? progress, CancellationToken token)
    {
        // Protection and preflight blockers are checked first and returned as results with exit
        // code -1 instead of running.
        var protectionProblem = await new RuntimeGuardService().RepairProtectionBlockerAsync();
        if (protectionProblem is not null)
            return new RuntimeStepResult(-1, protectionProblem, false, false, true, false, false);
        var problem = RuntimeRepairPreflight.Read().Blocker;
        if (problem is not null)
            return new RuntimeStepResult(-1, problem, false, false, true, false, false);
        // Files are hashed again just before launch, narrowing the window after earlier checks;
        // only a throw matters here, the returned list is discarded.
        Verify(package);
        return await _runner.RunAsync(OfficialCppInstaller.BuildCommand(root, package, repair, logPath),
            "微软原包 " + package.Id + (repair ? " 修复" : " 安装"), timeout, progress, token);
    }
}
