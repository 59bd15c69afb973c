using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

/// <summary>
/// 14.x 卸载范围与登记卸载命令的核验：哪些登记属于 x86/x64 14.x 运行库，登记命令是否为可确认的
/// msiexec / EXE 形态，以及固定 v14 INF 包装的卸载节。
/// </summary>
internal static class Vc14UninstallRules
{
    private static readonly Regex RuntimeName = new(
        @"^Microsoft Visual C\+\+ (?:2015-2022|2015-2019|2015|2017|2019|2022|2026|v14) (?:Redistributable \((?<a>x64|x86)\)|(?<a>x64|x86) (?:Minimum|Additional) Runtime)(?: - 14\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly string[] ScriptHosts = ["cmd", "powershell", "pwsh", "wscript", "cscript", "mshta", "rundll32", "regsvr32"];

    /// <summary>Release x86/x64 14.x runtime or redistributable; a registration without a version counts by its name.</summary>
    internal static bool InScope(string name, string version, string architecture)
    {
        var match = RuntimeName.Match(name);
        if (!match.Success || architecture is not ("x64" or "x86") || !match.Groups["a"].Value.Equals(architecture, StringComparison.OrdinalIgnoreCase)) return false;
        return Version.TryParse(version, out var parsed) ? parsed.Major == 14 : string.IsNullOrWhiteSpace(version) || version == "未知";
    }

    /// <summary>Same filter as the catalog scan: a non-debug Visual C++ entry named v14 or of major version 14.</summary>
    internal static bool RelevantForResidue(string name, string version) =>
        name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) && !name.Contains("Debug", StringComparison.OrdinalIgnoreCase) &&
        (name.Contains("Visual C++ v14", StringComparison.OrdinalIgnoreCase) || Version.TryParse(version, out var parsed) && parsed.Major == 14);

    internal static string PreferredCommand(string quiet, string uninstall) =>
        string.IsNullOrWhiteSpace(quiet) ? uninstall.Trim() : quiet.Trim();

    internal static bool IsMsiCommand(string command)
    {
        var name = Path.GetFileNameWithoutExtension(Vc14Catalog.SplitUninstallCommand(command).executable.Trim());
        return name.Equals("msiexec", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Anything that is not a plain .exe, or that runs through a script host, is not a confirmed EXE uninstall.</summary>
    internal static bool IsUnsupportedScript(string command)
    {
        var executable = Vc14Catalog.SplitUninstallCommand(command).executable.Trim();
        if (executable.Length == 0) return false;
        return !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Path.HasExtension(executable)
            || ScriptHosts.Contains(Path.GetFileNameWithoutExtension(executable), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The product named by an msiexec /x or /i command, re-read through MSI; null when it is no longer installed.</summary>
    internal static Vc14Entry? MsiTarget(string command, Func<string, Vc14Entry?> read)
    {
        var match = Regex.Match(Vc14Catalog.SplitUninstallCommand(command).arguments, @"(?:^|\s)/(?:x|i)\s*(\{[0-9A-Fa-f-]{36}\})", RegexOptions.IgnoreCase);
        if (!match.Success || !Guid.TryParse(match.Groups[1].Value, out var code) || code == Guid.Empty) throw new IOException("MSI 卸载命令缺少可核验的产品码。");
        return read(code.ToString("B").ToUpperInvariant());
    }

    /// <summary>1605/1614 mean the product is already gone, which a repeated step counts as done.</summary>
    internal static Vc14StepResult MsiResult(Vc14StepResult step) =>
        step.ExitCode is 1605 or 1614 ? step with { ExitCode = 0, Detail = step.Detail + "（MSI 产品已不在）" } : step;

    /// <summary>The registered command with its executable resolved to a full path.</summary>
    internal static string ResolveCommand(string command)
    {
        var (_, arguments) = Vc14Catalog.SplitUninstallCommand(command);
        var executable = Vc14Catalog.ResolveUninstallExecutable(command) ?? throw new IOException("登记的卸载程序不存在：" + command);
        return "\"" + executable + "\"" + (arguments.Length > 0 ? " " + arguments : "");
    }

    /// <summary>cmd /s /c strips only the outer quotes, so the command keeps its own quoting (no argv escaping).</summary>
    internal static ProcessStartInfo Shell(string command, string? workingDirectory = null) =>
        new(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"" + command + "\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory ?? Environment.SystemDirectory };

    internal static string LegacyInfPath(string architecture) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "vcred14_" + architecture + ".inf");

    internal static string LegacyInfCommand(string architecture) =>
        Vc14ResidueCleanup.LegacyUninstallTemplate.Replace("{ARCH}", architecture);

    /// <summary>
    /// The INF must keep the fixed template shape, and its GuidMin / GuidAdd products, while still
    /// installed, must be the verified 14.x Minimum / Additional runtime of this architecture.
    /// </summary>
    internal static void ValidateInf(string text, string architecture, Func<string, Vc14Entry?> read)
    {
        if (!Vc14ResidueCleanup.MatchesLegacyInfText(text, architecture)) throw new IOException("INF 与固定模板不符。");
        foreach (var (key, role) in new[] { ("GuidMin", "Minimum"), ("GuidAdd", "Additional") })
        {
            var match = Regex.Match(text, "^\\s*" + key + "\\s*=\\s*\"?(\\{[0-9A-Fa-f-]{36}\\})\"?\\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!match.Success) throw new IOException("INF 缺少 " + key + " 产品码。");
            var entry = read(match.Groups[1].Value.ToUpperInvariant());
            if (entry is not null && (entry.Architecture != architecture || entry.Role != role)) throw new IOException("INF 目标产品不是 " + architecture + " " + role + " 运行库。");
        }
    }
}
