using System.Management;

namespace RaldeTix.Inspection;

using System.Globalization;

/// <summary>
/// DriverUnknown is only true when no 596 adapter was found and the read was incomplete.
/// </summary>
public readonly record struct NvidiaDriverSeriesStatus(bool Has596Series, bool DriverUnknown);

internal readonly record struct DisplayDriverSample(string? Name, string? DeviceId, string? Version);

/// <summary>
/// Reads the driver branch of every visible NVIDIA adapter through WMI and
/// reports whether any of them is on the 596 series; incomplete reads are
/// reported as unknown.
/// </summary>
public static class NvidiaDriverSeriesInspection
{
    public static Task<NvidiaDriverSeriesStatus> ReadAsync() =>
        Task.Run(Read);

    internal static NvidiaDriverSeriesStatus Read() => Evaluate(ReadSamples(out var complete), complete);

    /// <summary>Every adapter's name, device id and driver version; complete is false after any failed read.</summary>
    internal static List<DisplayDriverSample> ReadSamples(out bool complete)
    {
        var samples = new List<DisplayDriverSample>();
        complete = true;
        try
        {
            var scope = new ManagementScope(@"\\.\root\cimv2");
            var query = new ObjectQuery("SELECT Name, PNPDeviceID, DriverVersion FROM Win32_VideoController");
            var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(5) };
            using var searcher = new ManagementObjectSearcher(scope, query, options);
            using var collection = searcher.Get();
            foreach (ManagementObject device in collection)
                using (device)
                    try
                    {
                        samples.Add(new DisplayDriverSample(
                            device["Name"] as string,
                            device["PNPDeviceID"] as string,
                            device["DriverVersion"] as string));
                    }
                    catch (Exception)
                    {
                        // A failed property read marks the result incomplete without losing
                        // adapters already read.
                        complete = false;
                    }
        }
        catch (Exception)
        {
            complete = false;
        }

        return samples;
    }

    internal static NvidiaDriverSeriesStatus Evaluate(
        IReadOnlyList<DisplayDriverSample> samples,
        bool enumerationComplete)
    {
        // An empty list is never complete, so zero adapters reports unknown rather than no 596.
        var complete = enumerationComplete && samples.Count > 0;
        bool has596 = false;
        foreach (var device in samples)
        {
            // An adapter with neither name nor id cannot be classed, so it makes the result
            // incomplete.
            if (string.IsNullOrWhiteSpace(device.Name) && string.IsNullOrWhiteSpace(device.DeviceId)) complete = false;
            else if (!ShaderInspection.IsNvidiaAdapter(null, device.Name, device.DeviceId)) continue;
            else if (!TryGetNvidiaSeries(device.Version, out int series)) { complete = false; continue; }
            else if (series == 596) has596 = true;
        }
        // A found 596 adapter is definite even if other reads failed.
        return new(has596, !has596 && !complete);
    }

    internal static bool TryGetNvidiaSeries(string? raw, out int series)
    {
        series = 0;
        // The branch is the first three of the last five digits of Build and
        // Revision, with Revision padded to four digits (…15.7196 → 571).
        if (!Version.TryParse(raw, out var version) ||
            version.Build < 0 ||
            version.Revision is < 0 or > 9_999)
            return false;
        var encoded = version.Build.ToString(CultureInfo.InvariantCulture) +
            version.Revision.ToString("D4", CultureInfo.InvariantCulture);
        // Fewer than five digits cannot hold a branch; for 15.7196 the string "157196" ends in
        // "57196", giving 571.
        return encoded.Length >= 5 &&
            int.TryParse(encoded.AsSpan(encoded.Length - 5, 3),
                NumberStyles.None, CultureInfo.InvariantCulture, out series);
    }
}
