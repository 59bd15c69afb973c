/*
 * Runs the 14.x runtime maintenance actions off the calling thread and adds two safeguards around
 * them: reading Windows Installer logs after exit code 1603, and deciding whether a leftover MSI
 * display registration may be deleted. Repair, temporary-installer restore and residue cleanup run
 * inside RuntimeGuardProtection.Exclusive, while scan and preview do not. Describe judges an
 * orphan registration from its values, the latest scan and an absence callback, for which
 * ReadAbsence has the matching shape and queries msi.dll. CleanLeaf deletes only an item marked
 * "msi-orphan", and it observes that item again before and after the backup and after deletion.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace RaldeTix.Services;

internal static class Vc14InstallerErrors
{
    /// <summary>
    /// Returns the message for the first log that holds a 1402 "Could not open key" error with
    /// system error 5, or null when no log does. The pattern is multiline and case-insensitive, so
    /// the line may sit anywhere in a log.
    /// </summary>
    internal static string? RegistryAccessIssue(IEnumerable<string> logs)
    {
        // A matched key longer than 2048 characters or holding a control character is skipped and
        // the search goes on, so such text never reaches the message.
        foreach (var log in logs) { var match = System.Text.RegularExpressions.Regex.Match(log, @"(?im)^.*\bError 1402\.\s*Could not open key:\s*(?<key>[^\r\n]+?)\.\s*System error 5\."); if (!match.Success) continue; var key = match.Groups["key"].Value; if (key.Length > 2048 || key.Any(char.IsControl)) continue; return "Windows Installer 注册表访问被拒绝（错误 1402，系统错误 5），不是仅凭退出码 1603 就能判断的进程占用问题。\n安装器报告的键：" + key + "\n已停止后续步骤。请先核对该键的归属和访问权限；重复重装或仅进入安全模式不能保证解决。工具不会自动取得 Installer 注册表所有权或批量重置权限，请保留本次安装日志供进一步处理。"; }
        return null;
    }
    /// <summary>
    /// Only a known exit code 1603 is examined. Any other result, an unknown one, or any failure
    /// while locating or reading logs returns result unchanged. A found registry issue marks the
    /// post-check as failed and appends its message to Detail.
    /// </summary>
    internal static Vc14StepResult Explain(Vc14StepResult result, ProcessStartInfo command, string diagnosticsDirectory)
    {
        if (result.Unknown || result.ExitCode != 1603) return result;
        string? log = null;
        try
        {
            // The log path is the argument right after the first /log or /L*V switch. The loop
            // stops one short of the end, so a trailing switch with no value is ignored.
            for (int i = 0; i + 1 < command.ArgumentList.Count; i++) if (command.ArgumentList[i].Equals("/log", StringComparison.OrdinalIgnoreCase) || command.ArgumentList[i].Equals("/L*V", StringComparison.OrdinalIgnoreCase)) { log = Path.GetFullPath(command.ArgumentList[i + 1]); break; }
            var diagnostics = Path.GetFullPath(diagnosticsDirectory);
            // Logs are read only when that path lies directly in the diagnostics directory, which
            // must exist and must not be a reparse point; otherwise no file is opened.
            if (log is null || !string.Equals(Path.GetDirectoryName(log), diagnostics, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(diagnostics) || (File.GetAttributes(diagnostics) & FileAttributes.ReparsePoint) != 0) return result;
            var name = Path.GetFileName(log); var stem = Path.GetFileNameWithoutExtension(name);
            // Example: for diagnostics\vc.log, both vc.log and vc_001.log qualify. Names are
            // sorted ordinally and cut to eight before the size and reparse-point filter, so fewer
            // than eight may be read. The sequence is lazy, so reading stops at the first log that
            // yields an issue.
            var issue = RegistryAccessIssue(Directory.EnumerateFiles(diagnostics, "*.log", SearchOption.TopDirectoryOnly).Where(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(p).StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.Ordinal).Take(8).Where(p => new FileInfo(p).Length <= 8L * 1024 * 1024 && (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0).Select(Vc14DependencyPolicy.ReadInstallerLog));
            return issue is null ? result : (result with { PostcheckPassed = false, Detail = result.Detail + "\n" + issue });
        }
        catch (Exception ex) { Log.Warn("安装失败细节未能读取，保留原失败结果：" + ex.Message); return result; }
    }
}

public static class Vc14Maintenance
{
    /// <summary>
    /// The scan runs on the thread pool and is saved to diagnostics before it is returned.
    /// </summary>
    public static Task<Vc14Scan> ScanAsync() => Task.Run(() => { var scan = Vc14Catalog.Scan(); Vc14Diagnostics.Save(scan); return scan; });
    /// <summary>
    /// An unsupported baseline yields an already completed preview that carries an error, and no
    /// preview runs; repair below likewise returns a failed result.
    /// </summary>
    public static Task<Vc14ReinstallPreview> PreviewAsync(Vc14RepairMode mode = Vc14RepairMode.Repair, bool allowTemporaryInstaller = false, Vc14Baseline baseline = Vc14Baseline.Experimental14)
        => Vc14BaselineOption.IsSupported(baseline)
            ? Task.Run(() => Vc14Reinstall.Preview(new Vc14ReinstallEnvironment(allowTemporaryInstaller, baseline, null, null, null), mode))
            : Task.FromResult(new Vc14ReinstallPreview(new([], [], ["未知的 14.x 安装基线。"]), [], "", false, "未知的 14.x 安装基线。") { Baseline = baseline });
    /// <summary>
    /// Repair blocks its pool thread on RunAsync. Its token is linked to the caller's and also
    /// cancels after 40 minutes, while the token given to Task.Run only stops the work from
    /// starting if it is already cancelled.
    /// </summary>
    public static Task<OperationResult> RepairAsync(string fingerprint, IProgress<string>? progress, CancellationToken token, Vc14RepairMode mode = Vc14RepairMode.Repair, bool allowTemporaryInstaller = false, Vc14Baseline baseline = Vc14Baseline.Experimental14)
        => Vc14BaselineOption.IsSupported(baseline)
            ? Task.Run(() => RuntimeGuardProtection.Exclusive(() => { using var linked = CancellationTokenSource.CreateLinkedTokenSource(token); linked.CancelAfter(TimeSpan.FromMinutes(40)); return Vc14Reinstall.RunAsync(new Vc14ReinstallEnvironment(allowTemporaryInstaller, baseline, null, null, null), fingerprint, progress, linked.Token, mode).GetAwaiter().GetResult(); }), token)
            : Task.FromResult(OperationResult.Fail("未知的 14.x 安装基线，未执行修复。"));
    public static Task<OperationResult> RestoreTemporaryInstallerAsync() => Task.Run(() => RuntimeGuardProtection.Exclusive(() => new SafeInstallerEngine(new SafeInstallerWindowsPlatform(), new SafeInstallerFileStore(AppDataPaths.Root)).Restore()));
    /// <summary>
    /// The residue stage alone: leftover 14.x wrapper and orphan registrations of a fresh scan, each
    /// backed up before it is removed, and only while the repair environment has no blocker.
    /// </summary>
    public static Task<OperationResult> CleanLegacyAsync(IProgress<string>? progress, CancellationToken token)
        => Task.Run(() => RuntimeGuardProtection.Exclusive(() => { var environment = new Vc14ReinstallEnvironment(); return environment.Blocker() is { } blocker ? OperationResult.Fail(blocker) : Vc14ResidueCleanup.Run(environment.Scan(), environment, progress, token); }), token);
}

/// <summary>
/// Only EvaluateAbsence sets ConfirmedAbsent to true, and only when every installer check reports
/// the product absent; Detail explains the outcome.
/// </summary>
internal sealed record Vc14MsiAbsence(bool ConfirmedAbsent, string Detail);
/// <summary>
/// Describe treats an entry as an orphan only when Key is a non-empty braced GUID and
/// ValuesFingerprint is exactly 64 hex digits.
/// </summary>
internal sealed record Vc14MsiRegistration(string Hive, string View, string Key, string Name, string Version, string Publisher, object? WindowsInstaller, string Uninstall, string QuietUninstall, bool SimpleShape, string ValuesFingerprint);
internal static class Vc14MsiOrphans
{
    /// <summary>
    /// The groups hold the architecture, the Minimum or Additional kind and the 14.x version;
    /// Describe compares the version with the registered Version.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|2026|v14) (X64|X86) (Minimum|Additional) Runtime - (14\.\d+\.\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static bool IsCandidate(string name) => NamePattern.IsMatch(name);
    /// <summary>
    /// Returns null for a name that is not a candidate, a "keep" item whose reason is the first
    /// failed check, or an "msi-orphan" item once every check passes. The installer absence query
    /// runs last, and any exception it throws also keeps the entry.
    /// </summary>
    internal static Vc14ResidueItem? Describe(Vc14MsiRegistration r, Vc14Scan scan, Func<string, Vc14MsiAbsence> absence)
    {
        var match = NamePattern.Match(r.Name);
        if (!match.Success) return null;
        // A scan that reported issues cannot show that the product is gone, so the entry is kept.
        if (scan.Issues.Count != 0) return Keep("检测未完成，不能证明 MSI 显示登记已失效。");
        // WindowsInstaller must be a boxed int equal to 1, and the version in the name must match
        // the registered Version.
        if (!Guid.TryParseExact(r.Key, "B", out var product) || product == Guid.Empty || r.Hive is not ("LocalMachine" or "CurrentUser") || r.View is not ("Registry32" or "Registry64") || r.WindowsInstaller is not 1 || !r.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) || !Vc14Catalog.SameVersion(match.Groups[3].Value, r.Version) || !r.SimpleShape || !Regex.IsMatch(r.ValuesFingerprint, "^[0-9A-Fa-f]{64}$")) return Keep("MSI 显示登记的产品码、微软发布者、版本或键值形状未确认，保留。");
        // A product that the scan still lists keeps its registration.
        if (scan.Products.Any(p => p.Code.Equals(r.Key, StringComparison.OrdinalIgnoreCase))) return Keep("MSI 产品仍安装，保留显示登记。");
        // An empty QuietUninstall is allowed; a non-empty one must name the same product as
        // Uninstall.
        if (!CommandMatches(r.Uninstall, product) || r.QuietUninstall.Length > 0 && !CommandMatches(r.QuietUninstall, product)) return Keep("MSI 命令与登记产品码不一致或包含未知参数，保留。");
        Vc14MsiAbsence state;
        try { state = absence(product.ToString("B")); }
        catch (Exception ex) { return Keep("MSI 安装上下文无法核对，保留：" + ex.Message); }
        if (!state.ConfirmedAbsent) return Keep("MSI 未安装状态未确认，保留：" + state.Detail);
        return new(r.Hive, r.View, r.Key, r.Name, r.Version, "msi-orphan", "Windows Installer 在本机、所有用户已安装及当前用户通告状态中均未发现此产品；将备份后仅删除该 Uninstall 显示登记，不执行卸载、不修改 Installer 组件数据库或 DLL。") { RegistrationFingerprint = r.ValuesFingerprint };
        Vc14ResidueItem Keep(string detail) => new(r.Hive, r.View, r.Key, r.Name, r.Version, "keep", detail) { RegistrationFingerprint = r.ValuesFingerprint };
    }
    /// <summary>
    /// After SplitUninstallCommand separates file and arguments, only msiexec is accepted, named as
    /// MsiExec.exe or by its full system-directory path, with /x or /i, a braced GUID and
    /// optionally /qn, /quiet or /norestart. The character class alone does not validate the GUID,
    /// so TryParse and the equality with product decide.
    /// </summary>
    internal static bool CommandMatches(string command, Guid product)
    {
        var (file, arguments) = Vc14Catalog.SplitUninstallCommand(command);
        if (!file.Equals("MsiExec.exe", StringComparison.OrdinalIgnoreCase) &&
            !file.Equals(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), StringComparison.OrdinalIgnoreCase)) return false;
        var match = Regex.Match(arguments, @"^/(?:x|i)\s*(\{[0-9A-F-]{36}\})(?:\s+/(?:qn|quiet|norestart))*\s*$", RegexOptions.IgnoreCase);
        return match.Success && Guid.TryParse(match.Groups[1].Value, out var parsed) && parsed == product;
    }
    /// <summary>
    /// Each context result must be ERROR_NO_MORE_ITEMS (259) or ERROR_UNKNOWN_PRODUCT (1605). A
    /// count other than three, or a success code from a found product, leaves absence unconfirmed
    /// and puts both values in Detail.
    /// </summary>
    internal static Vc14MsiAbsence EvaluateAbsence(int productState, IReadOnlyList<uint> contextResults)
    {
        // MsiQueryProductState reports an unmanaged product as UNKNOWN. Windows
        // Installer exposes the evidence needed for cleanup through context queries.
        return productState == -1 && contextResults.Count == 3 && contextResults.All(r => r is 259 or 1605)
            ? new(true, "Machine / all-user installed / current-user advertised contexts absent")
            : new(false, "产品状态=" + productState + "；安装上下文查询=" + string.Join(",", contextResults));
    }
    /// <summary>
    /// Throws IOException at the first sign of change. The entry must be "msi-orphan", nothing may
    /// block, and a fresh observation must equal the approved item.
    /// </summary>
    internal static void CleanLeaf(Vc14ResidueItem approved, Func<Vc14ResidueItem?> observe, Action backup, Func<bool> delete, Func<bool> blocked, Action deleting)
    {
        if (approved.Kind != "msi-orphan" || blocked() || observe() != approved) throw new IOException("清理前显示登记或安装上下文已变化，未删除。");
        backup();
        // The same checks repeat after the backup, since the registration or installer state may
        // have changed while it was written.
        if (blocked() || observe() != approved) throw new IOException("备份后显示登记或安装上下文已变化，未删除。");
        deleting();
        // The deleting callback runs just before delete. Afterwards the observer must find
        // nothing; otherwise the backup is left for checking.
        if (!delete() || observe() is not null) throw new IOException("删除后显示登记仍存在或状态未确认，请核对保留的备份。");
    }
    /// <summary>
    /// The three queries run in the order machine, all users (the S-1-1-0 SID) and current user
    /// (null SID), which matches the detail text in EvaluateAbsence. Each asks for index 0 only,
    /// and the 39-character buffer fits a braced GUID plus its terminator.
    /// </summary>
    internal static Vc14MsiAbsence ReadAbsence(string code)
    {
        // A malformed or empty product code is never passed to msi.dll.
        if (!Guid.TryParseExact(code, "B", out var product) || product == Guid.Empty) return new(false, "产品码无效。");
        var state = MsiQueryProductStateW(code);
        uint Query(string? sid, uint context) => MsiEnumProductsExW(code, sid, context, 0, new System.Text.StringBuilder(39), out _, IntPtr.Zero, IntPtr.Zero);
        return EvaluateAbsence(state, [Query(null, 4), Query("S-1-1-0", 3), Query(null, 3)]);
    }
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern int MsiQueryProductStateW(string product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiEnumProductsExW(string product, string? sid, uint context, uint index, System.Text.StringBuilder installedProduct, out uint installedContext, IntPtr installedSid, IntPtr sidLength);
}
