/*
 * Installs or repairs a Visual C++ runtime MSI under a time budget and then checks the result.
 * RunAsync validates the package and reads the installed product. It then chooses whether to
 * install, repair, or keep a newer version, and runs msiexec at most twice. A second attempt
 * happens only when the first install attempt hits a version conflict and re-reading the product
 * now calls for a repair or retain-newer. After a successful exit code, the installed product and
 * the key DLLs are checked again. The decision, the attempts and the postcheck are each saved as
 * diagnostics JSON.
 */
using System.Diagnostics;

namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// UpgradeCode is not a positional member; it defaults to an empty string unless set in an
/// initializer.
/// </summary>
internal sealed record RuntimeMsiPackage(
    string Product, string Name, string Publisher, string Version, string Architecture,
    IReadOnlyList<RuntimeMsiFile> Files) { public string UpgradeCode { get; init; } = ""; }

/// <summary>
/// Supplies every metadata read, process run and file check the installer performs.
/// </summary>
internal interface IRuntimeMsiInstallBackend
{
    RuntimeMsiPackage ReadPackage(string path);
    RuntimeMsiProduct ReadProduct(string product);
    Task<RuntimeStepResult> RunAsync(ProcessStartInfo info, string label, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
    OperationResult VerifyFiles(RuntimeMsiPackage package);
}

internal sealed class RuntimeMsiInstaller(IRuntimeMsiInstallBackend backend, RuntimeRepairDiagnostics diagnostics)
{
    private IRuntimeMsiInstallBackend _backend = backend;
    private RuntimeRepairDiagnostics _diagnostics = diagnostics;

    /// <summary>
    /// skipHealthyInstalled skips msiexec when an equal or newer product already verifies, and
    /// forceSameVersion makes a repair also replace files of equal version.
    /// </summary>
    internal async Task<RuntimeStepResult> RunAsync(
        string path, RuntimeRepairStep step, string logPath, TimeSpan timeout,
        IProgress<string>? progress, CancellationToken token,
        bool skipHealthyInstalled = false, bool forceSameVersion = false)
    {
        var watch = Stopwatch.StartNew();
        // last keeps the latest process result, so the catch block can tell whether msiexec has
        // already run.
        var attempts = new List<object>(); RuntimeStepResult? last = null;
        try
        {
            token.ThrowIfCancellationRequested();
            var package = _backend.ReadPackage(path); ValidatePackage(package, step);
            var before = _backend.ReadProduct(package.Product);
            var action = Decide(package, before);
            // Decide returns "repair" only when the installed version is not newer, so this skip
            // in effect needs equal versions, such as installed 14.40.33810.0 against package
            // 14.40.33810.
            if (skipHealthyInstalled && action == "repair" &&
                Normalize(Version.Parse(before.Version)) >= Normalize(Version.Parse(package.Version)) &&
                _backend.VerifyFiles(package).Success)
                return new RuntimeStepResult(0, "已有同一版本且关键 DLL 复核通过，未重复安装。", false, true, true);
            for (var attempt = 0; attempt < 2; attempt++)
            {
                token.ThrowIfCancellationRequested();
                _diagnostics.Save($"{step.Id}-msi-decision.json", new { package, installed = before, action });
                // No msiexec run happens here; success and the postcheck both follow the file
                // verification.
                if (action == "retain-newer")
                {
                    var kept = _backend.VerifyFiles(package);
                    return new RuntimeStepResult(0, "已安装较新产品，保留版本；" + kept.Message, false, kept.Success, kept.Success);
                }
                // The budget covers every attempt. If the first run takes 4 of 10 minutes, the
                // retry gets the remaining 6 as its timeout.
                var remaining = timeout - watch.Elapsed;
                if (remaining <= TimeSpan.Zero) return new RuntimeStepResult(null, "MSI 步骤预算已耗尽，未启动新的尝试。", false);
                // The retry writes its own log; for example, C:\logs\vc.log becomes
                // C:\logs\vc.retry.log.
                var currentLog = attempt == 0 ? logPath : Path.ChangeExtension(logPath, ".retry.log");
                var info = BuildCommand(path, action == "repair", currentLog, forceSameVersion);
                Log.Info($"MSI 受控执行：{step.Label}；action={action}；product={package.Product}；日志={currentLog}；剩余预算={remaining}");
                progress?.Report(step.Label + (action == "repair" ? "：修复已安装产品。" : "：安装缺失产品。"));
                last = await _backend.RunAsync(info, step.Label, remaining, progress, token);
                var details = last.Details;
                // An unreadable log adds a note to the details instead of failing the step.
                try { if (File.Exists(currentLog)) details += "\n" + _diagnostics.ReadErrorDetails(currentLog); }
                catch (Exception exception) { details += $"\n步骤日志无法读取：{exception.Message}"; Log.Warn(details); }
                attempts.Add(new { attempt = attempt + 1, action, command = info.ArgumentList.ToArray(), log = currentLog, result = last, details });
                _diagnostics.Save($"{step.Id}-msi-attempts.json", attempts);
                last = last with { Details = details };
                if (last.OutcomeUnknown) return last;
                // Cancellation after msiexec has finished is reported and not thrown, because the
                // install itself has already ended.
                if (token.IsCancellationRequested)
                    return last with { PostcheckPassed = false, Details = details + "\n已取消后续复核；安装已结束，尚未确认文件状态。" };
                // After a conflict on the first install, the product is read again. If it now
                // needs a repair or can be kept, the loop runs once more; otherwise no other
                // runtime is touched.
                if (RuntimeRepairErrorClassifier.IsVersionConflict(last.ExitCode) && attempt == 0 && action == "install")
                {
                    before = _backend.ReadProduct(package.Product); action = Decide(package, before);
                    if (action == "repair" || action == "retain-newer") continue;
                    return last with { PostcheckPassed = false, Details = details + "\n版本冲突后未找到同一产品，未猜测或卸载其他运行库。" };
                }
                // 0 means success, 1641 means a restart was started, and 3010 means a restart is
                // needed; any other exit code is returned without a postcheck.
                if (last.ExitCode is not (0 or 1641 or 3010)) return last;
                // If ValidateInstalled throws, the catch block keeps this run's result but marks
                // the postcheck as failed.
                var after = _backend.ReadProduct(package.Product); ValidateInstalled(package, after);
                if (Normalize(Version.Parse(after.Version)) < Normalize(Version.Parse(package.Version)))
                    return last with { PostcheckPassed = false, Details = details + "\nMSI 产品版本仍低于安装包。" };
                var verified = _backend.VerifyFiles(package);
                _diagnostics.Save($"{step.Id}-msi-postcheck.json", new { product = after, result = verified });
                return last with { PostcheckPassed = verified.Success, Details = details + "\n" + verified.Message };
            }
            return new RuntimeStepResult(1638, "同一产品修复仍发生冲突，已停止后续步骤。", false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            // A null exit code with no prior result means the package or product identity failed
            // before any msiexec run.
            if (last is null) return new RuntimeStepResult(null, "MSI 身份无法确认，未启动安装：" + exception.Message, false);
            return last with { PostcheckPassed = false, Details = last.Details + "\nMSI 身份/文件复核失败：" + exception.Message };
        }
    }

    internal static ProcessStartInfo BuildCommand(string path, bool repair, string logPath, bool forceSameVersion = false)
    {
        // msiexec is started by its full System32 path without the shell, so no window appears.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // /qn runs with no UI. /norestart and REBOOT=ReallySuppress stop automatic reboots, and
        // /L*V writes a verbose log to logPath.
        foreach (var argument in new[] { "/i", path, "/qn", "/norestart", "REBOOT=ReallySuppress", "/L*V", logPath })
            info.ArgumentList.Add(argument);
        if (repair)
        {
            info.ArgumentList.Add("REINSTALL=ALL");
            // "e" reinstalls files that are missing, older or of equal version, while "o"
            // reinstalls only files that are missing or older. "v" recaches from the source, and
            // "mus" rewrites machine and user registry data and shortcuts.
            info.ArgumentList.Add(forceSameVersion ? "REINSTALLMODE=vemus" : "REINSTALLMODE=vomus");
        }
        return info;
    }

    internal static void ValidatePackage(RuntimeMsiPackage package, RuntimeRepairStep step)
    {
        // The architecture comes only from a "(x64)" or "(x86)" suffix on the branch; any other
        // branch gives an empty value, and the package is rejected.
        var architecture = step.Branch.EndsWith("(x64)", StringComparison.Ordinal) ? "x64" :
            step.Branch.EndsWith("(x86)", StringComparison.Ordinal) ? "x86" : "";
        if (!Guid.TryParse(package.Product, out _) || !Version.TryParse(package.Version, out _) ||
            package.Architecture != architecture || architecture.Length == 0 || package.Files.Count == 0 ||
            !package.Name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) ||
            package.Name.Contains("Debug", StringComparison.OrdinalIgnoreCase) ||
            !package.Publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("安装包产品、微软发布者、架构、版本或关键 DLL 元数据不完整。");
    }

    internal static void ValidateInstalled(RuntimeMsiPackage package, RuntimeMsiProduct installed)
    {
        // Only a product in the Default (installed) state with the same code, name, publisher and
        // architecture, and a parseable version, is accepted.
        if (installed.State != MsiInstallState.Default || !installed.Code.Equals(package.Product, StringComparison.OrdinalIgnoreCase) ||
            !installed.Name.Equals(package.Name, StringComparison.OrdinalIgnoreCase) ||
            !installed.Publisher.Equals(package.Publisher, StringComparison.OrdinalIgnoreCase) ||
            installed.Architecture != package.Architecture || !Version.TryParse(installed.Version, out _))
            throw new InvalidDataException("现有 MSI 产品的名称、发布者、架构、版本或状态不匹配；未对其他产品重装。");
    }

    /// <summary>
    /// A product code mismatch throws before the state is checked, and an absent product goes
    /// straight to "install" without further validation.
    /// </summary>
    private static string Decide(RuntimeMsiPackage package, RuntimeMsiProduct installed)
    {
        if (!installed.Code.Equals(package.Product, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("MSI 产品码不匹配。");
        if (installed.State == MsiInstallState.Absent) return "install";
        ValidateInstalled(package, installed);
        var installedVersion = Normalize(Version.Parse(installed.Version));
        var packageVersion = Normalize(Version.Parse(package.Version));
        return installedVersion > packageVersion ? "retain-newer" : "repair";
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
