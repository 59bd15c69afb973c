/*
 * Classifies runtime uninstall entries by their command line and builds a runnable plan only for
 * MSI entries: a system msiexec call whose product code is confirmed against both the command and
 * the key name. For INF-wrapped entries, GetInfPath pins the INF to the Windows inf folder and
 * ReadQuietInfProducts reads its unattended sections to recover the MSI codes it would remove.
 * Every path tokenises commands through Split, and Plan starts its executable with each argument
 * as a separate list item.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RaldeTix.Services.RuntimeRepair;

internal static class RuntimeUninstallCommand
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CommandLineToArgvW(string command, out int count);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint pointer);

    /// <summary>
    /// Only the file name of the first token is compared, so full or quoted paths still match.
    /// Order matters: an msiexec command is Msi even when a quiet string exists. Example:
    /// rundll32.exe advpack.dll,LaunchINFSection x.inf,Uninstall gives Inf.
    /// </summary>
    internal static string Classify(string key, string uninstall, string quiet)
    {
        string[] arguments = Split(uninstall);
        string file = arguments.Length == 0 ? "" : Path.GetFileName(arguments[0]);
        if (file.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
            file.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            return "Msi";
        if ((file.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase) ||
             file.Equals("rundll32", StringComparison.OrdinalIgnoreCase)) &&
            arguments.Length > 1 &&
            arguments[1].Equals("advpack.dll,LaunchINFSection", StringComparison.OrdinalIgnoreCase))
            return "Inf";
        if (!string.IsNullOrWhiteSpace(quiet))
            return "Bundle";
        // An empty command still counts as Msi when the key name parses as a GUID; a non-empty
        // unrecognised command never does.
        return arguments.Length == 0 && Guid.TryParse(key, out _) ? "Msi" : "Unknown";
    }

    /// <summary>
    /// Succeeds only for Msi entries; Inf, Bundle and Unknown fall through to the final error, and
    /// plan stays null whenever false is returned.
    /// </summary>
    internal static bool TryCreate(VcRedistEntry entry, string? logPath, out Plan plan, out string error)
    {
        plan = null!;
        error = "";
        if (Classify(entry.KeyName, entry.UninstallString, entry.QuietUninstallString) == "Msi")
        {
            string[] arguments = Split(entry.UninstallString);
            string? productCode = null;
            foreach (string argument in arguments.Skip(1))
            {
                // Matches a token that is exactly one braced 36-character GUID, optionally
                // prefixed by /i or /x with no space, so both /X{...} and a separate {...} token
                // count.
                Match match = Regex.Match(argument, @"^(?:/[ix])?(\{[0-9a-f-]{36}\})$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success && Guid.TryParse(match.Groups[1].Value, out Guid exactProduct))
                {
                    // Codes are normalised to lowercase braced form first, so one GUID written in
                    // different case counts once; two different GUIDs abort.
                    if (productCode != null && productCode != exactProduct.ToString("B"))
                    {
                        error = "MSI 产品码不唯一。";
                        return false;
                    }
                    productCode = exactProduct.ToString("B");
                }
            }
            if (productCode is null && Guid.TryParse(entry.KeyName, out Guid parsedKey))
                productCode = parsedKey.ToString("B");
            if (productCode is null)
            {
                error = "无法确认 MSI 产品码，未执行卸载。";
                return false;
            }
            // A GUID key name must match the command's code; a key that is not a GUID skips this
            // check.
            if (Guid.TryParse(entry.KeyName, out Guid productFromKey) &&
                !productCode.Equals(productFromKey.ToString("B"), StringComparison.OrdinalIgnoreCase))
            {
                error = "MSI 条目键名与命令产品码不一致，未执行。";
                return false;
            }
            // Arguments are rebuilt rather than reused, and msiexec comes from the system
            // directory, so only the product code and log path come from outside.
            var dedicatedArguments = new List<string> { "/x", productCode, "/qn", "/norestart" };
            if (logPath is not null)
            {
                dedicatedArguments.Add("/L*V");
                dedicatedArguments.Add(logPath);
            }
            dedicatedArguments.Add("REBOOT=ReallySuppress");
            plan = new Plan("Msi", Path.Combine(global::System.Environment.SystemDirectory, "msiexec.exe"),
                dedicatedArguments.ToArray(), "validated-msi-product")
            { ProductCodes = [productCode] };
            return true;
        }
        error = "包装条目必须先由统一卸载器解析并验证关联 MSI；不执行 INF 或 EXE 卸载入口。";
        return false;
    }

    /// <summary>
    /// Accepts exactly three tokens, e.g. rundll32.exe, advpack.dll,LaunchINFSection and
    /// C:\Windows\inf\vcred14_x64.inf,Uninstall. Up to two trailing empty comma parts are allowed,
    /// and the section must be Uninstall or Unattend. Throws InvalidDataException on any mismatch
    /// and otherwise returns the path under the Windows inf folder.
    /// </summary>
    internal static string GetInfPath(VcRedistEntry entry)
    {
        if (Classify(entry.KeyName, entry.UninstallString, entry.QuietUninstallString) != "Inf")
            throw new InvalidDataException("不是 INF 包装条目。");
        string[] arguments = Split(entry.UninstallString);
        if (arguments.Length != 3)
            throw new InvalidDataException("不支持的 INF 格式。");
        string[] parts = arguments[2].Split(',');
        if (parts.Length is < 2 or > 4 || parts.Skip(2).Any(static piece => !string.IsNullOrEmpty(piece)) ||
            !(parts[1].Equals("Uninstall", StringComparison.OrdinalIgnoreCase) ||
              parts[1].Equals("Unattend", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("无法确认 INF 卸载节。");
        string file = Path.GetFileName(parts[0]);
        if (!Regex.IsMatch(file, @"^vcred(?:08|09|10|11|12|14)_(?:x86|x64|arm64)\.inf$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new InvalidDataException("不是支持的运行库 INF。");
        string expected = Path.Combine(
            Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.Windows), "inf"),
            file);
        // A bare file name is accepted as is; any other form must resolve by GetFullPath to that
        // same path, ignoring case.
        if (parts[0] != file &&
            !Path.GetFullPath(parts[0]).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("INF 路径不在系统 INF 目录。");
        return expected;
    }

    internal static bool HasQuietInfSection(string path)
    {
        try { return ReadQuietInfProducts(path).Length != 0; }
        catch { return false; }
    }

    /// <summary>
    /// Any shape outside the narrow one checked below yields an empty array rather than an
    /// exception; file read errors can still throw.
    /// </summary>
    internal static string[] ReadQuietInfProducts(string path)
    {
        if (!File.Exists(path)) return [];
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string current = "";
        // Lines before the first header are dropped because no section is open yet; a repeated
        // header keeps its first list, so its later lines append to it.
        foreach (string rawLine in File.ReadLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1];
                sections.TryAdd(current, []);
                continue;
            }
            if (sections.TryGetValue(current, out List<string>? lines)) lines.Add(line);
        }
        // Only x64 and Arm64 get their own suffix, and every other architecture uses ntx86; the
        // platform section wins over plain Unattend.
        string platform = RuntimeInformation.OSArchitecture switch
        {
            global::System.Runtime.InteropServices.Architecture.X64 => "ntamd64",
            global::System.Runtime.InteropServices.Architecture.Arm64 => "ntarm64",
            _ => "ntx86"
        };
        if (!sections.TryGetValue("Unattend." + platform, out List<string>? directives) &&
            !sections.TryGetValue("Unattend", out directives))
            return [];
        bool sawMsiSetup = false;
        // Every directive must be key=value, and only DelReg, DelFiles or a RunPreSetupCommands
        // pointing exactly at Msi.Unattend:1 are allowed; anything else rejects the whole file.
        foreach (string directive in directives)
        {
            string[] parts = directive.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2) return [];
            if (parts[0].Equals("RunPreSetupCommands", StringComparison.OrdinalIgnoreCase))
            {
                if (!parts[1].Equals("Msi.Unattend:1", StringComparison.OrdinalIgnoreCase))
                    return [];
                sawMsiSetup = true;
            }
            else if (!parts[0].Equals("DelReg", StringComparison.OrdinalIgnoreCase) &&
                     !parts[0].Equals("DelFiles", StringComparison.OrdinalIgnoreCase))
                return [];
        }
        if (!sawMsiSetup || !sections.TryGetValue("Msi.Unattend", out List<string>? commands) ||
            !sections.TryGetValue("Strings", out List<string>? stringLines) || commands.Count == 0)
            return [];

        var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in stringLines)
        {
            string[] parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
            // Lines without '=' are skipped and surrounding quotes stripped; a duplicate key makes
            // the lookup ambiguous, so nothing is returned.
            if (parts.Length == 2 && !strings.TryAdd(parts[0], parts[1].Trim('"')))
                return [];
        }
        var products = new List<string>();
        foreach (string command in commands)
        {
            // Each command must be exactly msiexec /X%Name% /quiet /norestart with Name being
            // GuidCode, GuidMin or GuidAdd; e.g. /X%GuidMin% looks up GuidMin in Strings, which
            // must parse as a GUID.
            Match match = Regex.Match(command,
                @"^msiexec(?:\.exe)?\s+/X%(GuidCode|GuidMin|GuidAdd)%\s+/quiet\s+/norestart$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success || !strings.TryGetValue(match.Groups[1].Value, out string? guid) ||
                !Guid.TryParse(guid, out Guid productCode))
                return [];
            products.Add(productCode.ToString("B"));
        }
        return products.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Environment variables are expanded before tokenising, so %SystemRoot%-style paths compare as
    /// real paths. Blank input or a failed shell call gives an empty array; otherwise count
    /// pointers are read at pointer-size strides, and the native block is freed in finally even if
    /// reading throws.
    /// </summary>
    internal static string[] Split(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return [];
        nint pointer = CommandLineToArgvW(global::System.Environment.ExpandEnvironmentVariables(command), out int count);
        if (pointer == nint.Zero) return [];
        try
        {
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, i * nint.Size)) ?? "")
                .ToArray();
        }
        finally { LocalFree(pointer); }
    }

    /// <summary>
    /// Kind and Source label the plan; ProductCodes defaults to empty, and TryCreate sets it to the
    /// one confirmed code.
    /// </summary>
    internal sealed record Plan(string Kind, string Executable, string[] Arguments, string Source)
    {
        // 构造使用固定 ProcessStartInfo.ArgumentList，禁止 Shell 解释。
        public ProcessStartInfo CreateStartInfo()
        {
            var startInfo = new ProcessStartInfo(Executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string argument in Arguments) startInfo.ArgumentList.Add(argument);
            return startInfo;
        }

        public string[] ProductCodes { get; init; } = [];
    }
}
