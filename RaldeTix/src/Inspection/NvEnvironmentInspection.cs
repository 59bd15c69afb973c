/*
 * Collects NVIDIA environment details on InspectionScheduler. These cover the default game
 * adapter, a GPU name verified through the registry, NvAPI availability, the driver version, the
 * presence and read-only state of the DRS database files, and shader cache sizes for NVIDIA
 * adapters only. Registry reads go through a readKey delegate, so ReadDisplayDriver can be given
 * any path-to-values lookup. The name is accepted only when the device's Enum entry, its
 * display-class driver key and the PnP id all agree.
 */
using System.Text.RegularExpressions;

namespace RaldeTix.Inspection;

using System.IO;
using System.Security;
using Microsoft.Win32;
using RaldeTix.Services;

public static class NvEnvironmentInspection
{
    private const string DisplayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const string DeviceRoot  = @"SYSTEM\CurrentControlSet\Enum\";
    private const string DriverRoot  = @"SYSTEM\CurrentControlSet\Control\Class\";
    private const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    public static Task<NvGpuEnvironmentInfo> ReadAsync() => InspectionScheduler.Run(() =>
    {
        var shader = new ShaderInspection(null, null).ReadDefaultGameDriver();
        bool nv = shader is { State: ShaderGpuDetectionState.DefaultNvidia };
        return new NvGpuEnvironmentInfo
        {
            IsNvidia          = nv,
            GpuName           = ReadOriginalGpuName(shader, ReadRegistryKey),
            NvApiAvailable    = NvShaderInspection.IsAvailable,
            DriverVersion     = NvShaderInspection.ReadDriverVersion(),
            DrsFilesExist     = DrsFiles().Any(File.Exists),
            DrsFilesLocked    = DrsFiles().Any(p => File.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReadOnly) != 0),
            ShaderCache       = nv ? NvShaderInspection.ReadShaderCacheSizes() : null
        };
    });
    internal static string ReadOriginalGpuName(ShaderDriverReading? reading, Func<string, string[], IReadOnlyDictionary<string, object?>?> readKey)
        => ReadDisplayDriver(reading, readKey)?.Name ?? "";
    /// <summary>
    /// The display-class driver key of the default game adapter and its driver description
    /// (DriverDesc), or null when the adapter is not a verified NVIDIA one.
    /// </summary>
    internal static (string Key, string Name)? ReadDisplayDriver(ShaderDriverReading? reading, Func<string, string[], IReadOnlyDictionary<string, object?>?> readKey)
    {
        // Over-long PnP ids are rejected before any regex runs.
        if (reading?.State != ShaderGpuDetectionState.DefaultNvidia || reading.PnpDeviceId.Length > 512) return null;
        // The chip group captures the vendor and device part. For example,
        // PCI\VEN_10DE&DEV_ABCD&SUBSYS_X\4&1 captures VEN_10DE&DEV_ABCD, which is later required
        // at the start of MatchingDeviceId.
        var chipMatch = Regex.Match(reading.PnpDeviceId,
            @"^PCI\\(?<chip>VEN_10DE&DEV_[0-9A-F]{4})(?:&[0-9A-Z_]+)*\\[0-9A-Z&_.-]+\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!chipMatch.Success) return null;
        try
        {
            // The device must be in the display class, its Driver value must be the class GUID
            // followed by a backslash and exactly four digits, and HardwareID must be a string
            // array.
            var device = readKey(DeviceRoot + reading.PnpDeviceId, ["ClassGUID", "Driver", "HardwareID"]);
            if (!string.Equals(device?.GetValueOrDefault("ClassGUID") as string, DisplayClass, StringComparison.OrdinalIgnoreCase)
                || device?.GetValueOrDefault("Driver") is not string display
                || !Regex.IsMatch(display, @"^" + Regex.Escape(DisplayClass) + @"\\[0-9]{4}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || device.GetValueOrDefault("HardwareID") is not string[] hardwareValues) return null;
            var instance = readKey(DriverRoot + display, ["ProviderName", "MatchingDeviceId", "DriverDesc"]);
            // The driver key must name an NVIDIA provider. Its MatchingDeviceId must begin with
            // the same chip and appear in the device's HardwareID list. DriverDesc must be
            // nonblank, at most 512 characters, and free of control characters, '%' and '@'.
            if (instance?.GetValueOrDefault("ProviderName") is not string provider
                || !provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || instance.GetValueOrDefault("MatchingDeviceId") is not string matching
                || !Regex.IsMatch(matching, @"^PCI\\" + chipMatch.Groups["chip"].Value + @"(?:&[0-9A-Z_]+)*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || !hardwareValues.Contains(matching, StringComparer.OrdinalIgnoreCase)
                || instance.GetValueOrDefault("DriverDesc") is not string desc
                || string.IsNullOrWhiteSpace(desc) || desc.Length > 512 || desc.Any(c => char.IsControl(c) || (c is '%' or '@'))) return null;
            return (DriverRoot + display, desc.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }
    /// <summary>
    /// Returns null when the key is missing. Otherwise every requested name is present, mapped to
    /// null when the value is absent, and environment references are left unexpanded.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?>? ReadRegistryKey(string path, string[] valueNames)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path);
        return key is null ? null : valueNames.ToDictionary(name => name, name => key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
    }

    /// <summary>
    /// Builds the paths of both DRS database files under the common application data folder.
    /// </summary>
    internal static IEnumerable<string> DrsFiles() =>
        new[] { "nvdrsdb0.bin", "nvdrsdb1.bin" }
            .Select(name => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "NVIDIA Corporation", "Drs", name));
}
