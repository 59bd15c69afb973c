/*
 * Reports the boot timer settings and whether an earlier timer change still waits for a restart.
 * Read runs bcdedit on the current boot entry, parses the dynamic-tick and platform-tick values,
 * then compares the saved recovery record with the current boot id. Problems are collected as
 * messages instead of being thrown. The finished status carries a SHA-256 fingerprint of its state
 * fields, and ReadAsync runs the same work through InspectionScheduler.
 */
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

public static class TimerConfigurationInspection
{
    public static string RecordPath => Path.Combine(AppDataPaths.Root, "timer-recovery-latest.json");
    public static Task<TimerRecoveryStatus> ReadAsync() => InspectionScheduler.Run(Read);
    public static TimerRecoveryStatus Read()
    {
        var errors = new List<string>();
        var (code, output) = QueryBcd();
        var value = ParseBcd(code, output);
        if (!value.BcdReadable) errors.Add($"无法读取当前启动项（退出码 {code}），请以管理员运行工具");
        var boot = PendulumGlobalInspection.CurrentBootId;
        bool incomplete = false, pending = false;
        // Any failure while checking or parsing the record is caught; it sets incomplete to true
        // and adds the exception message to the errors.
        try
        {
            if (File.Exists(RecordPath))
            {
                var info = new FileInfo(RecordPath);
                // Reparse points and files larger than 524,288 bytes are rejected before being
                // read.
                if ((File.GetAttributes(RecordPath) & FileAttributes.ReparsePoint) != 0
                    || info.Length > 512 * 1024)
                {
                    throw new InvalidDataException("恢复记录大小或文件类型不安全");
                }
                var r = JsonSerializer.Deserialize<TimerRecoveryRecord>(File.ReadAllText(RecordPath))
                    ?? throw new InvalidDataException("恢复记录为空");
                incomplete = !r.Completed;
                var before = PendulumGlobalInspection.NormalizeBootId(r.Before.BootId);
                // A change is pending while both boot ids are equal after normalization, or when
                // either id is empty. For example, a record saved before boot "a" and a current
                // boot of "a" gives true; a current boot of "b" gives false.
                pending = r.Changed && (boot.Length == 0 || before.Length == 0 || boot == before);
            }
        }
        catch (Exception ex) { incomplete = true; errors.Add($"恢复记录待核对：{ex.Message}"); }
        var result = value with { BootId = boot, RecoveryIncomplete = incomplete, PendingRestart = pending, Error = string.Join("；", errors) };
        // Computed last so the hash sees the final boot and recovery flags.
        return result with { Fingerprint = Fingerprint(result) };
    }
    /// <summary>
    /// Whole-string, case-insensitive match of an ACPI\PNP0103\ id followed by one or more letters,
    /// digits or _ &amp; . \ - characters.
    /// </summary>
    public static bool IsHpetDevice(string id) => Regex.IsMatch(id, @"^ACPI\\PNP0103\\[A-Za-z0-9_&.\\-]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    internal static TimerRecoveryStatus ParseBcd(int code, string output)
    {
        // Returns the second whitespace-separated token of the first line whose first token equals
        // name. For example, "useplatformtick   Yes" yields "Yes"; no match yields "".
        string Value(string name) => output.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 2 && p[0].Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p[1]).FirstOrDefault() ?? "";
        if (code != 0 || string.IsNullOrWhiteSpace(output)) return new TimerRecoveryStatus();
        var dynamic = Value("disabledynamictick");
        var platform = Value("useplatformtick");
        // Accepts either the literal {current} or any braced GUID in 8-4-4-4-12 form.
        bool hasCurrentId = output.Contains("{current}", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(output, @"\{[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\}");
        return new TimerRecoveryStatus
        {
            BcdReadable = hasCurrentId && TimerRecoveryStatus.IsKnown(dynamic) && TimerRecoveryStatus.IsKnown(platform),
            DynamicTick = dynamic,
            PlatformTick = platform
        };
    }
    /// <summary>
    /// Error and Fingerprint are left out, so different message text alone does not change the
    /// hash.
    /// </summary>
    internal static string Fingerprint(TimerRecoveryStatus value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { value.BcdReadable, value.DynamicTick, value.PlatformTick, value.BootId, value.RecoveryIncomplete, value.PendingRestart })));
    private static (int Code, string Output) QueryBcd()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "bcdedit.exe")) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true, ArgumentList={"/enum","{current}"} }) ?? throw new IOException("未启动 BCDEdit");
            // Both streams are drained asynchronously before waiting, so a full pipe buffer cannot
            // stall the process.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            // After 15 seconds the process is killed and reported as unreadable with code -1.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return (-1, ""); }
            // Waits at most 3 more seconds for the readers; output that is not finished becomes an
            // empty string.
            Task.WaitAll([output, error], TimeSpan.FromSeconds(3));
            return (p.ExitCode, output.IsCompletedSuccessfully ? output.Result : "");
        }
        catch { return (-1, ""); }
    }
}
