/*
 * Reads and judges the machine state behind the pendulum plan: the kernel
 * GlobalTimerResolutionRequests registry value, a JSON record of the last global setting, the
 * current boot identity and a protected preparation record under Program Files. On Windows 10
 * builds from 17763 up to but not including 22000 it also reads the test-signing flag, a kernel
 * driver service and the driver file's hash. Most readers throw IOException on malformed,
 * oversized, reparse-point or wrongly owned input. The Evaluate methods turn those inputs, or
 * caught errors, into status objects with a user message. A reboot counts as confirmed only when
 * the current boot identity differs from the one stored in the record.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RaldeTix.Services;
using Microsoft.Win32;

namespace RaldeTix.Inspection;

public static class PendulumGlobalInspection
{
    /// <summary>
    /// Read under HKLM through the 64-bit registry view, so a 32-bit process sees the same key.
    /// </summary>
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    public const string ValueName = "GlobalTimerResolutionRequests";
    /// <summary>
    /// Read once per process on first use. ReadBootId never throws, so an empty result from a
    /// failed query is also cached for the rest of the process.
    /// </summary>
    private static readonly Lazy<string> Boot = new(ReadBootId);
    public static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);
    /// <summary>
    /// True only on build 17763 or later but below 22000; those builds take the driver path in
    /// ReadCore instead of the registry path.
    /// </summary>
    public static bool ExperimentalWindows10 => Supported && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
    public static string RecordPath => Path.Combine(AppDataPaths.Root, "pendulum-global-settings.json");
    public static string CurrentBootId => Boot.Value;
    public static Task<PendulumGlobalStatus> ReadAsync() => InspectionScheduler.Run(Read);
    public static PendulumRegistryValue ReadValue()
    {
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using RegistryKey? key = hive.OpenSubKey(KeyPath);
        // A missing key and a missing value both yield null here, and the next line reports that
        // as not existing with value 0.
        object? raw = key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is null) return new(false, 0);
        int value;
        // Casting to uint folds the negative case into the same check: -1 becomes 4294967295,
        // which is greater than 1. Only a DWORD holding 0 or 1 gets past this line.
        if (key!.GetValueKind(ValueName) != RegistryValueKind.DWord || raw is not int typed || (uint)typed > 1) throw new IOException("全局精度配置类型或数值异常，未将其视为已启用。");
        value = typed;
        return new(true, value);
    }
    public static PendulumGlobalRecord? ReadRecord()
    {
        if (!File.Exists(RecordPath)) return null;
        // A reparse point or a file over 64 KiB is rejected before any content is read.
        var attrs = File.GetAttributes(RecordPath); if ((attrs & FileAttributes.ReparsePoint) != 0 || new FileInfo(RecordPath).Length > 64 * 1024) throw new IOException("全局精度设置记录的类型或大小异常。");
        var record = System.Text.Json.JsonSerializer.Deserialize<PendulumGlobalRecord>(File.ReadAllText(RecordPath)) ?? throw new IOException("全局精度设置记录为空。");
        // Id must be a GUID written as 32 hex digits with no dashes ("N" format), the saved
        // original value must be 0 or 1, and the stored boot id must not be blank.
        var invalid = !Guid.TryParseExact(record.Id, "N", out _) || record.Original.Value is not (0 or 1) || string.IsNullOrWhiteSpace(record.WrittenBootId);
        if (invalid) throw new IOException("全局精度设置记录损坏。"); return record;
    }
    public static PendulumGlobalStatus Read() => ClockEnvironmentInspection.Decorate(ReadCore());
    private static PendulumGlobalStatus ReadCore()
    {
        // On Windows 10 builds, any failure reading the revision or the driver state becomes an
        // unconfirmed experimental status, not an exception.
        if (ExperimentalWindows10)
        {
            try { return DpcPendulumInspection.Evaluate(ReadSystemVersion(), DpcPendulumInspection.Read()); }
            catch (Exception ex) { return new() { Supported = true, ExperimentalWindows10 = true, Message = "无法核实 Win10 系统修订版本，暂不准入实验扫描与锁定：" + ex.Message }; }
        }
        var supported = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        // On other builds, every read error, including IOException from a bad value or record,
        // becomes a status whose Supported flag follows the build check and whose message carries
        // the error text.
        try { return Evaluate(supported, ReadValue(), CurrentBootId, ReadRecord()); }
        catch (Exception ex) { return new() { Supported = supported, Message = "全局生效精度状态未确认：" + ex.Message }; }
    }
    public static Version ReadSystemVersion()
    {
        // Major, minor and build come from Environment.OSVersion. The revision comes from the UBR
        // registry value, so the result looks like 10.0.19045 plus the update revision.
        var nt = Environment.OSVersion.Version; using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using var version = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var raw = version?.GetValue("UBR", null, RegistryValueOptions.DoNotExpandEnvironmentNames); int ubr;
        // A missing, negative or non-DWORD UBR throws, and the caller turns that into an
        // unconfirmed status.
        if (raw is not int converted || converted < 0 || version!.GetValueKind("UBR") != RegistryValueKind.DWord) throw new IOException("系统 UBR 类型或数值不可读。"); ubr = converted;
        return new(nt.Major, nt.Minor, nt.Build, ubr);
    }
    public static PendulumGlobalStatus EvaluateWindows10(Version version, PendulumWin10DriverStatus? driver = null)
    {
        // Any version outside major 10, minor 0 and build 17763 to 21999 is reported as
        // unsupported and unreadable.
        var supported = version.Major == 10 && version.Minor == 0 && version.Build is >= 17763 and < 22000;
        // The platform id combines a fixed prefix, the full four-part version and the same hash
        // string as ExpectedDriverSha256. It is also used as the fingerprint, so the fingerprint
        // changes only when the version changes.
        var platform = "win10-kernel-resolution-v3/" + version + "/9a7e35234617b1d4a86a0dddeb0a819821189b18783028ceecb6db4591f65522";
        return new() { Supported = supported, Readable = supported, ExperimentalWindows10 = supported, Win10Driver = driver, PlatformId = platform, Fingerprint = platform,
            Message = supported ? driver?.Message ?? "Win10 自研驱动需先开启测试签名模式并重启，安装和启动并核对服务路径后可检测分辨率；可保存驱动基线和待生效定时器设置。" : "此系统版本不在 Windows 10 实验兼容范围（1809 及以后）。" };
    }
    public static PendulumGlobalStatus Evaluate(bool supported, PendulumRegistryValue value, string bootId, PendulumGlobalRecord? record)
    {
        // Only an existing value of exactly 1 counts as configured.
        var configured = value is { Exists: true, Value: 1 };
        var pending = record is not null && !record.Completed;
        var needsRegistration = configured && record is null;
        // Confirmation needs a completed record that targeted enabling, two non-empty boot ids,
        // and a current boot id that differs from the stored one. Example: a record written with
        // boot id "100" and read back while the boot id is still "100" stays unconfirmed until a
        // restart produces a new id.
        var confirmed = configured && record is { Completed: true, TargetEnabled: true } && bootId.Length > 0 && record.WrittenBootId.Length > 0 && bootId != record.WrittenBootId;
        // Divergent means the registry no longer matches what the last completed operation set.
        // Example: the record targeted enabling but the value is now 0.
        var divergent = record is { Completed: true } && configured != record.TargetEnabled;
        // The checks run in a fixed order, so the first matching condition picks the message. An
        // unsupported system or an unknown boot id hides every later state, and a pending record
        // is reported before divergence.
        var message = !supported ? "此系统不支持钟摆计划当前路径。"
            : bootId.Length == 0 ? "无法确认本次系统启动身份，钟摆计划暂不可用。"
            : pending ? "上次全局精度设置尚未完成，请刷新并重新确认设置；记录已保留。"
            : divergent ? "全局精度配置在上次操作后发生变化，请重新确认并重启电脑。"
            : needsRegistration ? "检测到注册表已开启，但缺少重启确认记录；请登记当前设置并重启电脑。"
            : !configured ? "先开启全局生效精度，再手动重启电脑，才能使用钟摆计划。"
            : !confirmed ? "全局精度配置已保存，必须重启电脑后才能使用钟摆计划；重开工具不能代替重启。"
            : "全局生效精度已开启，且已确认完成系统重启；钟摆计划可用。";
        // Uppercase hex SHA-256 of the JSON-serialized inputs, so any change to support, the
        // value, the boot id or any record field produces a different fingerprint.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { supported, value, bootId, record })));
        // A divergent record cancels confirmation and is also reported as needing registration.
        return new() { Supported = supported, Readable = bootId.Length > 0, Configured = configured, BootConfirmed = confirmed && !divergent,
            NeedsRegistration = needsRegistration || divergent, PendingRecovery = pending, BootId = bootId, Fingerprint = fingerprint, Message = message };
    }
    private static string ReadBootId()
    {
        try
        {
            // Both the connection and the enumeration time out after five seconds, so a stalled
            // WMI service ends in an empty boot id rather than a hang.
            var scope = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions { Timeout = TimeSpan.FromSeconds(5) });
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem"), new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = false });
            using var results = searcher.Get();
            // Only the first Win32_OperatingSystem row is used. If there are no rows, or the
            // property is not a string, the method falls through to the empty result.
            foreach (ManagementObject item in results) using (item) return NormalizeBootId(item["LastBootUpTime"] as string ?? "");
        }
        catch { }
        return "";
    }
    public static string NormalizeBootId(string value)
    {
        // A value that is already a positive whole number in digits, such as "12345", is returned
        // unchanged, so normalizing twice gives the same result. WMI datetime strings contain a
        // dot and a sign, so they skip this branch.
        if (value.Length > 0 && value.All(char.IsAsciiDigit) && long.TryParse(value, out var ticks) && ticks > 0) return value;
        // Converts the WMI datetime to UTC ticks in invariant digits. Anything unparseable gives
        // "", which Evaluate treats as an unknown boot identity.
        try { return ManagementDateTimeConverter.ToDateTime(value).ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture); } catch { return ""; }
    }
}
public static class PendulumPreparationInspection
{
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RaldeTix Pendulum Preparation");
    public static string RecordPath => Path.Combine(DirectoryPath, "state.json");
    public static void VerifyProtectedDirectory()
    {
        // Walks from the preparation directory up through every parent to the drive root and
        // rejects a reparse point at any level.
        for (var current = new DirectoryInfo(DirectoryPath); current is not null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("自动准备目录不能经过重解析点。");
        VerifyAccess(new DirectoryInfo(DirectoryPath).GetAccessControl());
    }
    public static void VerifyProtectedFile(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("自动准备文件不能是重解析点。");
        VerifyAccess(new FileInfo(path).GetAccessControl());
    }
    private static void VerifyAccess(System.Security.AccessControl.FileSystemSecurity acl)
    {
        var owner = acl.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier ?? throw new IOException("无法确认自动准备文件所有者。");
        // The owner must be one of two well-known SIDs: S-1-5-18 is LocalSystem and S-1-5-32-544
        // is the built-in Administrators group.
        if (owner.Value is not ("S-1-5-18" or "S-1-5-32-544")) throw new IOException("自动准备目录所有者不可信。");
        // CreateFiles shares its bit with WriteData and AppendData shares its bit with
        // CreateDirectories, so this mask also covers writing file contents and adding
        // subdirectories.
        const System.Security.AccessControl.FileSystemRights dangerous = System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ChangePermissions | System.Security.AccessControl.FileSystemRights.TakeOwnership;
        // Inherited rules are included, so write access granted on a parent folder is also
        // checked.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            // Deny rules, and allow rules that carry none of the listed rights, are ignored.
            if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow || (rule.FileSystemRights & dangerous) == 0) continue;
            if (rule.IdentityReference is System.Security.Principal.SecurityIdentifier sid && sid.Value is ("S-1-5-18" or "S-1-5-32-544")) continue;
            throw new IOException("自动准备目录允许非管理员写入，拒绝自动续办。");
        }
    }
    public static PendulumPreparationRecord? Read()
    {
        if (!File.Exists(RecordPath)) return null;
        // The directory is checked before the file, and both are checked before the file is
        // opened.
        VerifyProtectedDirectory(); VerifyProtectedFile(RecordPath);
        // FileShare.Read lets other readers in but blocks writers while the record is read.
        using var stream = new FileStream(RecordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 64 * 1024) throw new IOException("自动准备记录大小异常。");
        var record = System.Text.Json.JsonSerializer.Deserialize<PendulumPreparationRecord>(stream) ?? throw new IOException("自动准备记录为空。");
        Validate(record);
        // The record must carry the current user's SID. If the process has no user SID, the
        // comparison with the non-blank stored value fails and the record is rejected.
        if (record.Sid != System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value) throw new IOException("自动准备记录属于其他用户。");
        return record;
    }
    public static void Validate(PendulumPreparationRecord value)
    {
        // Id must be in "N" format, while AuthorizedBootId accepts any GUID format TryParse takes.
        // PackageId must match exactly, and Stage must be one of eight named stages.
        var invalid = !Guid.TryParseExact(value.Id, "N", out _) || !Guid.TryParse(value.AuthorizedBootId, out _)
            || value.PackageId != "PendulumTimerV1/alpha0935" || string.IsNullOrWhiteSpace(value.Sid)
            || value.Stage is not ("Authorized" or "BootBackup" or "BootSetting" or "RootTrust" or "PublisherTrust" or "AwaitRestart" or "Driver" or "Ready");
        if (invalid) throw new IOException("自动准备记录身份或阶段无效，原件已保留。");
    }
}
public static class PendulumWin10DriverInspection
{
    public const string ServiceName = "RaldeTixPendulumTimerV1";
    public const string ExpectedDriverSha256 = "9a7e35234617b1d4a86a0dddeb0a819821189b18783028ceecb6db4591f65522";
    /// <summary>
    /// Information class number passed to NtQuerySystemInformation to fill the CodeIntegrity
    /// struct.
    /// </summary>
    private const int SystemCodeIntegrityInformation = 103;
    /// <summary>
    /// Bit tested in the returned Options to detect that test signing is on.
    /// </summary>
    private const uint CodeIntegrityTestSign = 2;
    private const uint KernelDriverType = 1;
    private const uint DemandStart = 3;
    private const uint ScManagerConnect = 1;
    private const uint ServiceQueryConfigAndStatus = 5;
    private const uint ServiceRunning = 4;
    public static string DriverDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RaldeTix Pendulum Driver");
    public static string DriverPath => Path.Combine(DriverDirectory, "RaldeTixPendulumTimerV1.sys");

    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(int kind, ref CodeIntegrity info, uint length, out uint returned);
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatus", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceState state);
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(nint service, nint buffer, uint size, out uint needed);
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(nint handle);

    public static bool EvaluateTestSigning(int status, uint returned, uint length, uint options)
    {
        // Anything other than NTSTATUS 0, or any returned or reported size other than 8 bytes,
        // throws, so a partial answer is never read as test signing off.
        if (status != 0 || returned != sizeof(ulong) || length != sizeof(ulong)) throw new IOException($"系统测试签名状态未确认（NTSTATUS 0x{status:x8}）。");
        return (options & CodeIntegrityTestSign) != 0;
    }

    public static bool ReadTestSigning()
    {
        // Length is an input field as well as an output field, so it is set to the 8-byte struct
        // size before the call.
        CodeIntegrity info = new() { Length = sizeof(ulong) };
        var status = NtQuerySystemInformation(SystemCodeIntegrityInformation, ref info, sizeof(ulong), out var returned);
        return EvaluateTestSigning(status, returned, info.Length, info.Options);
    }
    /// <summary>
    /// The service must be a kernel driver with demand start, and its image path must be the NT
    /// form of the expected path, compared without case. Example: a target of C:\X\d.sys must
    /// appear as \??\C:\X\d.sys, and a relative target never matches.
    /// </summary>
    public static bool MatchesService(uint type, uint start, string image, string target)
        => type == KernelDriverType && start == DemandStart
            && Path.IsPathFullyQualified(target) && image.Equals(@"\??\" + target, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Messages are chosen in order: unreadable, then test signing off, then not registered, then
    /// not verified, then not running. A verification failure is therefore reported even when the
    /// driver is running.
    /// </summary>
    public static PendulumWin10DriverStatus Evaluate(bool readable, bool testMode, bool registered, bool running, bool verified, string error = "")
        => new() { Readable = readable, TestSigningEnabled = testMode, DriverRegistered = registered, DriverRunning = running, DriverIdentityVerified = verified,
            Message = !readable ? "准备状态未确认：" + error
                : !testMode ? "测试签名模式尚未生效。可点击一键准备，再按提示重启；重开软件会自动继续。仅执行开启命令不算完成。"
                : !registered ? "测试签名模式已生效；尚未安装自研钟摆驱动，可点击一键准备自动安装。"
                : !verified ? "测试签名模式已生效；驱动文件、准备记录或服务路径核对失败。请保留记录，按说明核对或使用 RepairPath。" + error
                : !running ? "测试签名模式已生效，驱动已安装但未启动；可点击一键准备启动，已有授权时重开软件会自动续办。"
                : "测试签名模式已生效，自研驱动身份和运行状态已核对；可以检测并保存驱动分辨率。" };

    public static PendulumWin10DriverStatus Read()
    {
        // Kept outside the try so the catch block can still report whatever was learned before the
        // failure.
        var testMode = false; var registered = false; var running = false; var verified = false;
        try
        {
            // Non-x64 systems, and builds outside the experimental Windows 10 range, return an
            // unreadable status without touching the service manager.
            if (!PendulumGlobalInspection.ExperimentalWindows10 || System.Runtime.InteropServices.RuntimeInformation.OSArchitecture != System.Runtime.InteropServices.Architecture.X64)
                return Evaluate(false, false, false, false, false, "自研驱动仅支持 Windows 10 1809+ x64。");
            testMode = ReadTestSigning();
            var manager = OpenSCManager(null, null, ScManagerConnect);
            if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "无法只读访问服务管理器。");
            try
            {
                var service = OpenService(manager, ServiceName, ServiceQueryConfigAndStatus);
                // Error 1060 from OpenService is treated as a readable state with no driver
                // registered. Any other error code throws.
                if (service == IntPtr.Zero) { var code = System.Runtime.InteropServices.Marshal.GetLastWin32Error(); if (code == 1060) return Evaluate(true, testMode, false, false, false); throw new System.ComponentModel.Win32Exception(code); }
                registered = true;
                try
                {
                    var ok = QueryServiceStatus(service, out var state);
                    if (!ok) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    running = state.Current == ServiceRunning;
                    // A fixed 8 KiB buffer is used. If the configuration needs more space,
                    // QueryServiceConfig fails and the Win32Exception reaches the outer catch.
                    var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8192);
                    try
                    {
                        var configRead = QueryServiceConfig(service, buffer, 8192, out _);
                        if (!configRead) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        var config = System.Runtime.InteropServices.Marshal.PtrToStructure<ServiceConfig>(buffer);
                        // The image path string lives inside the same buffer, so it has to be read
                        // before the buffer is freed in the finally block. A mismatch is reported
                        // as readable but unverified, and the file checks are skipped.
                        if (!MatchesService(config.Type, config.Start, System.Runtime.InteropServices.Marshal.PtrToStringUni(config.Path) ?? "", DriverPath)) return Evaluate(true, testMode, registered, running, false);
                    }
                    finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
                    // Any failure here throws into the outer catch, which reports the whole status
                    // as unreadable with the error text and not as unverified.
                    VerifyFiles(); verified = true;
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
            return Evaluate(true, testMode, registered, running, verified);
        }
        catch (Exception ex) { return Evaluate(false, testMode, registered, running, false, ex.Message); }
    }
    private static void VerifyFiles()
    {
        // Rejects a reparse point anywhere from the driver directory up to the root, as the
        // preparation directory check does.
        for (var current = new DirectoryInfo(DriverDirectory); current is not null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("驱动目录不能经过重解析点。");
        var record = Path.Combine(DriverDirectory, "active-driver.json");
        foreach (var path in new[] { DriverPath, record }) if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("驱动文件或记录不能是重解析点。");
        using var activeFile = new FileStream(record, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (activeFile.Length > 64 * 1024) throw new IOException("驱动准备记录大小异常。");
        using var reader = new StreamReader(activeFile);
        using var doc = System.Text.Json.JsonDocument.Parse(reader.ReadToEnd());
        var element = doc.RootElement;
        // GetProperty throws if Service, Path or SHA256 is missing, so an incomplete record also
        // fails verification.
        if (element.GetProperty("Service").GetString() != ServiceName
            || !string.Equals(element.GetProperty("Path").GetString(), DriverPath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(element.GetProperty("SHA256").GetString(), ExpectedDriverSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("驱动准备记录与 Alpha0.935 驱动不匹配。");
        var actual = new FileStream(DriverPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked first, so a file over 1 MiB is rejected without being hashed. The
        // hash is read from the start of the newly opened stream.
        using (actual)
            if (actual.Length > 1024 * 1024 || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(actual)).Equals(ExpectedDriverSha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("已安装驱动与随包驱动不匹配。");
    }

    /// <summary>
    /// Two 4-byte fields, 8 bytes in all, which is the size the call and EvaluateTestSigning
    /// expect.
    /// </summary>
    private struct CodeIntegrity
    {
        public uint Length;
        public uint Options;
    }

    /// <summary>
    /// Fields follow the QUERY_SERVICE_CONFIG order. Path and the other nint fields point to
    /// strings inside the buffer they were read from.
    /// </summary>
    private struct ServiceConfig
    {
        public uint Type;
        public uint Start;
        public uint Error;
        public nint Path;
        public nint Group;
        public uint Tag;
        public nint Dependencies;
        public nint Account;
        public nint Display;
    }

    /// <summary>
    /// Mirrors SERVICE_STATUS as seven DWORDs. Current is compared with ServiceRunning.
    /// </summary>
    private struct ServiceState
    {
        public uint Type;
        public uint Current;
        public uint Controls;
        public uint Exit;
        public uint Specific;
        public uint Checkpoint;
        public uint Hint;
    }
}
