/*
 * Loads, for each baseline, an embedded JSON catalog of original MSI/CAB packages and checks it
 * against the baseline's expected version and hashes. It also checks those files on disk before
 * building an msiexec reinstall command. RunAsync drives recovery after the whole-install DLL
 * check fails, walking x64 then x86. For each failing architecture it tries a normal repair
 * through the environment first. It falls back to a forced file reinstall only when the recheck
 * reports a version mismatch or a missing baseline file for that same architecture, and a scan
 * confirms one product per family at the baseline version. A failed step or one needing a reboot
 * ends the run with that step's result.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Services;

/// <summary>
/// Exception carrying the architecture whose DLL check failed; RunAsync compares that architecture
/// with the one being repaired before it forces a reinstall.
/// </summary>
internal sealed class Vc14DllVersionMismatch(string message, string? architecture, string? file)
    : IOException(message)
{
    internal string? Architecture { get; } = architecture;
}

internal sealed record Vc14SourceFile(string Path, long Bytes, string Sha256);

internal sealed record Vc14FileRepairPackage(
    string Architecture, string Role, string Code, string Name, string Version,
    string UpgradeCode, string OriginalSha256, Vc14SourceFile[] Files)
{
    /// <summary>
    /// Single throws when no file, or more than one file, ends in ".msi", with the suffix compared
    /// case-sensitively.
    /// </summary>
    internal string Msi => Files.Single(f => f.Path.EndsWith(".msi", StringComparison.Ordinal)).Path;
}

internal static class Vc14FileRepairSource
{
    internal const string DirectoryName = "Vc14FileRepair14.44";
    internal static string DirectoryNameFor(Vc14Baseline baseline) => Vc14BaselineInfo.For(baseline).FileRepairDirectory;
    internal static string InstalledRoot => Vc14BaselineInfo.Default.FileRepairRoot;
    internal static string InstalledRootFor(Vc14Baseline baseline) => Vc14BaselineInfo.For(baseline).FileRepairRoot;
    internal static IReadOnlyList<Vc14FileRepairPackage> Packages => All[Vc14Baseline.V14_44];
    internal static IReadOnlyList<Vc14FileRepairPackage> PackagesFor(Vc14Baseline baseline) => All[baseline];

    /// <summary>
    /// Built once on first use of the class, so a bad catalog makes that initialization throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<Vc14Baseline, Vc14FileRepairPackage[]> All = LoadAll();

    /// <summary>
    /// A catalog is accepted only with exactly four packages, one per catalog family matched on
    /// architecture, role and upgrade code. Every package must also carry the baseline version and
    /// the baseline's executable hash for its architecture, and list exactly two files.
    /// </summary>
    private static IReadOnlyDictionary<Vc14Baseline, Vc14FileRepairPackage[]> LoadAll()
    {
        var catalogs = new Dictionary<Vc14Baseline, string>
        {
            [Vc14Baseline.V14_38_34] = "Vc14FileRepair.catalog.json",
            [Vc14Baseline.V14_44] = "Vc14FileRepair14.44.catalog.json",
            [Vc14Baseline.V14_51_35] = "Vc14FileRepair14.51.catalog.json",
            [Vc14Baseline.V14_52_36] = "Vc14FileRepair14.52.catalog.json"
        };
        var result = new Dictionary<Vc14Baseline, Vc14FileRepairPackage[]>();
        foreach (var (key, resource) in catalogs)
        {
            var info = Vc14BaselineInfo.For(key);
            using var input = typeof(Vc14FileRepairSource).Assembly.GetManifestResourceStream(resource)
                ?? throw new IOException($"缺少 {info.Label} 原始 MSI/CAB 清单（{resource}）。");
            var packages = JsonSerializer.Deserialize<Vc14FileRepairPackage[]>(input)
                ?? throw new IOException($"{info.Label} 原包清单无效。");
            if (packages.Length != 4
                || Vc14Catalog.Families.Any(f => packages.Count(p => p.Architecture == f.Architecture
                    && p.Role == f.Role && p.UpgradeCode.Equals(f.UpgradeCode, StringComparison.OrdinalIgnoreCase)) != 1)
                || packages.Any(p => !Vc14Catalog.SameVersion(p.Version, info.Version)
                    || p.OriginalSha256 != info.ExeHashes[p.Architecture] || p.Files.Length != 2))
            {
                throw new IOException($"{info.Label} 原始 MSI 范围不符。");
            }
            result[key] = packages;
        }
        return result;
    }

    internal static IReadOnlyList<Vc14FileRepairPackage> Verify(string root, string arch)
        => Verify(root, arch, Vc14Baseline.V14_44);

    internal static IReadOnlyList<Vc14FileRepairPackage> Verify(string root, string arch, Vc14Baseline baseline)
    {
        // Only "x64" and "x86" pass; anything else throws before any file is opened.
        if (arch is not ("x64" or "x86")) throw new IOException("强制重装架构无效。");
        var info = Vc14BaselineInfo.For(baseline);
        // Only this architecture's packages are checked and returned.
        var packages = PackagesFor(baseline).Where(p => p.Architecture == arch).ToArray();
        foreach (var package in packages)
        {
            foreach (var source in package.Files)
            {
                using var stream = new FileStream(OfficialCppCatalog.Resolve(root, source.Path),
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                // The size is compared first, so a wrong length skips hashing. Convert.ToHexString
                // gives uppercase hex, so a catalog hash only matches when written in uppercase.
                if (stream.Length != source.Bytes || Convert.ToHexString(SHA256.HashData(stream)) != source.Sha256)
                    throw new IOException($"{info.Label} 强制重装原始 MSI/CAB 校验失败：{source.Path}");
            }
            var msiPath = OfficialCppCatalog.Resolve(root, package.Msi);
            var metadata = RuntimeMsiMetadata.ReadPackage(msiPath);
            // The catalog entry is checked against what the MSI file itself declares, not only
            // against its recorded hash.
            Vc14Catalog.Validate(new Vc14Entry(package.Code, package.Name, package.Version, arch, package.Role, package.UpgradeCode),
                metadata.Product, metadata.Name, metadata.Version, metadata.Publisher, metadata.Architecture, metadata.UpgradeCode);
            var cab = package.Files.Single(f => f.Path.EndsWith(".cab", StringComparison.Ordinal)).Path;
            // The .cab must sit in the MSI's directory, and the MSI must name exactly one media
            // cabinet, matching that file name.
            if (!Path.GetDirectoryName(cab)!.Equals(Path.GetDirectoryName(package.Msi), StringComparison.Ordinal)
                || !RuntimeMsiMetadata.MediaCabinets(msiPath).SequenceEqual([Path.GetFileName(cab)]))
            {
                throw new IOException($"{info.Label} MSI 原始媒体关系不符。");
            }
        }
        return packages;
    }

    /// <summary>
    /// Throws unless the installed entry still matches the package: code and upgrade code ignoring
    /// case, architecture, role and name exactly, and the same version. This keeps a forced
    /// reinstall aimed at the product that was verified.
    /// </summary>
    internal static void ValidateInstalled(Vc14FileRepairPackage source, Vc14Entry? installed)
    {
        if (installed is null || !installed.Code.Equals(source.Code, StringComparison.OrdinalIgnoreCase)
            || installed.Architecture != source.Architecture || installed.Role != source.Role
            || installed.Name != source.Name || !Vc14Catalog.SameVersion(installed.Version, source.Version)
            || !installed.UpgradeCode.Equals(source.UpgradeCode, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"强制文件重装仅适用于已经核验安装的同一 {source.Version} 组件，当前身份已变化。");
        }
    }

    /// <summary>
    /// Runs msiexec from the system folder. Each argument is added separately, so paths with spaces
    /// need no manual quoting. REINSTALL=ALL with mode "amus" reinstalls all files regardless of
    /// version and rewrites registry entries and shortcuts. The install runs silently with no
    /// restart and writes a verbose log to the given path.
    /// </summary>
    internal static ProcessStartInfo BuildCommand(string root, Vc14FileRepairPackage package, string log)
    {
        var msi = OfficialCppCatalog.Resolve(root, package.Msi);
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(msi)!
        };
        foreach (var argument in new[] { "/i", msi, "REINSTALL=ALL", "REINSTALLMODE=amus", "/qn", "/norestart", "/L*V", log })
            info.ArgumentList.Add(argument);
        return info;
    }
}

internal static class Vc14FileRecovery
{
    internal static async Task<Vc14StepResult> RunAsync(IVc14ReinstallEnvironment environment,
        IProgress<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var info = Vc14BaselineInfo.For(environment.Baseline);
        try
        {
            // If the whole installation already verifies, nothing is repaired.
            environment.VerifyInstalled();
            return new Vc14StepResult(0, false, $"实际 {info.Version} DLL复检通过。", true);
        }
        catch (IOException first)
        {
            environment.Trace("dll-file-recovery-required", new { first.Message });
        }
        foreach (var arch in new[] { "x64", "x86" })
        {
            token.ThrowIfCancellationRequested();
            // An architecture that already verifies is skipped.
            try { environment.VerifyInstalled(arch); continue; }
            catch (IOException error)
            {
                environment.Trace("dll-mismatch-before-repair", new { arch, error.Message });
            }
            // Safe mode or a blocker message stops before any install, returning a null exit code
            // and failure.
            if (environment.IsSafeMode) return new Vc14StepResult(null, false, "文件重装需回到正常模式执行。", false);
            var block = environment.Blocker();
            if (block is not null) return new Vc14StepResult(null, false, block, false);
            // Baselines are checked before the first install for this architecture.
            environment.VerifyBaselines();
            progress?.Report($"{arch}：DLL未通过校验，先尝试一次原包普通修复…");
            var repair = await environment.InstallAsync(arch, progress, token);
            environment.Trace("dll-align-repair", new { arch, repair });
            // A failed repair, or one requiring a reboot, is returned unchanged and ends the whole
            // run.
            if (!repair.Success || repair.Reboot) return repair;
            token.ThrowIfCancellationRequested();
            try { environment.VerifyInstalled(arch); continue; }
            catch (Vc14DllVersionMismatch error)
            {
                if (error.Architecture != arch)
                    throw new IOException("DLL校验架构不一致，未强制重装。", error);
                environment.Trace("dll-force-repair-intent", new { arch, error.Message });
            }
            catch (Vc14DllMissing error)
            {
                // A missing DLL qualifies only when it belongs to this architecture and is one of
                // the baseline's files.
                if (error.Architecture != arch || !Vc14InstalledFileVerifier.IsBaselineFile(environment.Baseline, arch, error.File))
                    throw new IOException("缺失 DLL 不属于当前架构的官方基线，未强制重装。", error);
                environment.Trace("dll-missing-file-repair-intent", new { arch, error.File, error.Message });
            }
            // The forced path needs a clean scan with exactly four products, one per family at the
            // baseline version. A duplicate or a different version in any family refuses it.
            var scan = environment.Scan();
            var sameFamilies = Vc14Catalog.Families.All(f => scan.Products.Count(p =>
                p.Architecture == f.Architecture && p.Role == f.Role && Vc14Catalog.SameVersion(p.Version, info.Version)) == 1);
            if (scan.Issues.Count != 0 || scan.Products.Count != 4 || !sameFamilies)
                return new Vc14StepResult(null, false, $"{info.Label} 双架构组件身份未确认，未执行强制文件重装。", false);
            // Blockers are checked again because the normal repair has run since the first check.
            var forceBlock = environment.Blocker();
            if (forceBlock is not null) return new Vc14StepResult(null, false, forceBlock, false);
            token.ThrowIfCancellationRequested();
            progress?.Report($"{arch}：普通修复后DLL仍缺失或版本未对齐，回退到忽略文件版本的原始MSI重装…");
            var reinstall = await environment.ForceFileRepairAsync(arch, progress, token);
            environment.Trace("dll-force-repair-result", new { arch, reinstall });
            if (!reinstall.Success || reinstall.Reboot) return reinstall;
            token.ThrowIfCancellationRequested();
            // A remaining failure returns the forced reinstall's exit code, with a diagnostic
            // explanation appended to the message.
            try { environment.VerifyInstalled(arch); }
            catch (IOException error)
            {
                return new Vc14StepResult(reinstall.ExitCode, false,
                    "普通修复及强制文件重装后，实际DLL仍未通过校验。"
                        + Vc14Diagnostics.ExplainDllMismatch(environment.DiagnosticsDirectory, error.Message), false);
            }
        }
        // After both architectures, the whole installation is checked again; a remaining failure
        // throws instead of returning.
        environment.VerifyInstalled();
        return new Vc14StepResult(0, false, $"实际 {info.Version} DLL复检通过。", true);
    }
}
