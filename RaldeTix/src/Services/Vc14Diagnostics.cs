/*
 * Collects diagnostic evidence about 14.x runtime installations and writes it as JSON in the log
 * directory. Save walks every registry view that Vc14Catalog lists and keeps the uninstall entries
 * Relevant accepts. For each one it adds the MSI state and mapped code from the scan, then records
 * the file versions of the system runtime DLLs, writes the result through Write and logs a
 * summary. ExplainDllMismatch builds the message shown when a DLL version stays wrong after a
 * repair, judged from installer logs. Write also stores the dependency policy's reports.
 */
using System.Text.Json;
using Microsoft.Win32;
namespace RaldeTix.Services;

internal static class Vc14Diagnostics
{
    /// <summary>
    /// At most 16 top-level install*.log files are read. Because enumeration is lazy, a listing or
    /// read failure surfaces inside this try and yields the generic message.
    /// </summary>
    internal static string ExplainDllMismatch(string directory, string mismatch)
    {
        try { return ExplainDllMismatch(Directory.EnumerateFiles(directory, "install*.log", SearchOption.TopDirectoryOnly).Take(16).Select(Vc14DependencyPolicy.ReadInstallerLog), mismatch); }
        catch { return "MSI 登记已是目标基线，但系统 DLL 实际版本仍未对齐，原包修复后仍不能确认成功。\n" + mismatch; }
    }

    internal static string ExplainDllMismatch(IEnumerable<string> installerLogs, string mismatch)
    {
        // If any log contains both parts of the shared-file compatibility notice, the message
        // blames that rule; otherwise it points to a newer file held by another product. The
        // mismatch text is appended in both cases.
        return installerLogs.Any(log => log.Contains("APPCOMPAT: (GetFileInstallState) Altered install mode for shared redist file", StringComparison.Ordinal) && log.Contains("since the same component with higher versioned keyfile exists", StringComparison.Ordinal))
            ? "MSI 登记已是目标基线，但 Windows Installer 的共享运行库兼容规则阻止了目标版本 DLL 被覆盖（APPCOMPAT）。原包修复返回成功仍可能保留较新文件，本次不能报告修复成功。重复普通修复或仅进入安全模式不能保证解决；需另行核验系统版本规则及文件归属，不能直接删除系统 DLL。\n" + mismatch
            : "MSI 登记已是目标基线，但系统 DLL 实际版本仍未对齐（更高版本文件可能被其他产品持有）。原包修复后仍未恢复，不能报告修复成功。\n" + mismatch;
    }

    internal static bool Relevant(string name, string version) =>
        Vc14UninstallRules.RelevantForResidue(name, version);

    /// <summary>
    /// Returns the report path, or null when a failure escapes the per-view and per-file guards;
    /// that failure is logged rather than thrown.
    /// </summary>
    internal static string? Save(Vc14Scan scan)
    {
        try
        {
            var entries = new List<object>();
            var limits = new List<string>();
            foreach ((RegistryHive hive, RegistryView view) in Vc14Catalog.RegistryViews())
            {
                // A failure in one hive or view is noted in limits, and the remaining views are
                // still scanned.
                try
                {
                    using RegistryKey h = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? u = h.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    foreach (string keyName in u?.GetSubKeyNames() ?? [])
                    {
                        using RegistryKey? key = u!.OpenSubKey(keyName);
                        // Caps each value at 8192 characters. A missing key, missing value or
                        // non-string value becomes empty.
                        string Text(string valueName)
                        {
                            string value = key?.GetValue(valueName, "",
                                RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                            return value[..Math.Min(8192, value.Length)];
                        }
                        string name = Text("DisplayName");
                        string version = Vc14Catalog.RegistrationVersion(key);
                        if (!Relevant(name, version)) continue;
                        string bundle = Text("BundleVersion"), cache = Text("BundleCachePath"),
                            uninstall = Text("UninstallString"), quiet = Text("QuietUninstallString"),
                            publisher = Text("Publisher");
                        entries.Add(new
                        {
                            hive = hive.ToString(), view = view.ToString(), keyName,
                            name, version, publisher, bundle, cache, uninstall, quiet,
                            windowsInstaller = key?.GetValue("WindowsInstaller"),
                            msiState = scan.MsiStateDiagnostics.FirstOrDefault(p => p.ProductCode.Equals(keyName, StringComparison.OrdinalIgnoreCase))?.StateCode,
                            mappedCode = scan.Products.FirstOrDefault(p => p.Code.Equals(keyName, StringComparison.OrdinalIgnoreCase))?.Code
                        });
                        // On reaching 256 entries, a limit note is added and the current view is
                        // left.
                        if (entries.Count >= 256) { limits.Add("登记证据达到 256 项上限，后续项未收集。"); break; }
                    }
                }
                catch (Exception ex) { limits.Add(hive + " " + view + "：" + ex.Message); }
            }
            var runtime = new List<object>();
            foreach (string arch in new[] { "x64", "x86" })
            {
                // x64 DLLs are read from System and x86 DLLs from SystemX86; only the x64 list
                // includes vcruntime140_1.dll.
                string folder = Environment.GetFolderPath(arch == "x64" ? Environment.SpecialFolder.System : Environment.SpecialFolder.SystemX86);
                foreach (string dll in arch == "x64" ? new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" }
                    : new[] { "msvcp140.dll", "vcruntime140.dll" })
                {
                    string path = Path.Combine(folder, dll);
                    // A missing file is recorded with a null version; an error reading version
                    // data goes to limits.
                    try { runtime.Add(new { arch, path, exists = File.Exists(path), version = File.Exists(path) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion : null }); }
                    catch (Exception ex) { limits.Add(path + "：" + ex.Message); }
                }
            }
            // The file name is fixed, so each save replaces the previous detection report.
            string report = Path.Combine(Log.LogDirectory, "vc14-detection-latest.json");
            Write(report, new
            {
                schema = 1,
                scope = "仅作诊断，不代表 MSI 身份已核验或登记可删除。所有用户枚举不包含其他用户的非托管仅通告产品；空结果不能证明全机不存在。未改变用户身份，也未启用 Installer 服务。",
                generatedAtUtc = DateTimeOffset.UtcNow,
                appVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Vc14Diagnostics).Assembly.Location).ProductVersion,
                scan, entries, runtime, limits
            });
            Log.Info($"14.x 检测：已核验组件 {scan.Products.Count}，登记提醒 {scan.Notices.Count}，待核对 {scan.Issues.Count}，MSI 状态诊断 {scan.MsiStateDiagnostics.Count} 项" + (scan.MsiStateDiagnosticsTruncated ? "（诊断达到上限，未收集完整）" : "") + "；报告：" + report);
            foreach (string issue in scan.Issues) Log.Warn("14.x 组件待核对：" + issue);
            return report;
        }
        catch (Exception ex) { Log.Warn("14.x 检测证据未能保存：" + ex.Message); return null; }
    }

    /// <summary>
    /// Writes indented JSON to a uniquely named temporary file next to the target, then moves it
    /// over the target. The target is therefore replaced only by a fully written file, and the
    /// finally block removes the temporary file if the write or move fails.
    /// </summary>
    internal static void Write(string path, object value)
    {
        // Creates the target folder if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
