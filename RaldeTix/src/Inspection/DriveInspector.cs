using System.IO;
using System.Management;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>
/// 固定磁盘的介质类型（Storage WMI：MSFT_Partition → MSFT_PhysicalDisk.MediaType，3 = HDD，4 = SSD），
/// 以及系统盘与三角洲所在盘。介质未知时两个标志都为 false。
/// </summary>
public static class DriveInspector
{
    public static IReadOnlyList<DriveTypeReport> GetFixedDriveReports()
    {
        // Gives the upper-case letter of a path such as C:\. A null, UNC or relative path gives
        // '\0'.
        static char Letter(string? path) => char.ToUpperInvariant(Path.GetPathRoot(path ?? "") is { Length: >= 2 } root && root[1] == ':' ? root[0] : '\0');
        var system = Letter(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Every game root found is counted, so more than one drive can be flagged as a game drive.
        var games = DeltaForceLocator.FindRoots().Select(Letter).ToHashSet();
        var media = MediaByLetter();
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && Letter(d.Name) != '\0')
            .Select(d =>
            {
                var letter = Letter(d.Name);
                // A letter missing from the media map leaves type 0, so both media flags stay
                // false.
                media.TryGetValue(letter, out var type);
                return new DriveTypeReport
                {
                    Letter = letter, IsMechanical = type == 3, IsSolidState = type == 4,
                    IsSystemDrive = letter == system, IsGameDrive = games.Contains(letter)
                };
            }).ToArray();
    }

    private static Dictionary<char, int> MediaByLetter()
    {
        // WMI errors from either query are not caught here; they reach the caller of
        // GetFixedDriveReports.
        var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
        // Keyed by DeviceId as text. Partitions look disks up by DiskNumber as text, so both must
        // render the same way.
        var disks = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk")))
        using (var results = searcher.Get())
            foreach (ManagementObject disk in results)
                using (disk) disks[Convert.ToString(disk["DeviceId"]) ?? ""] = Convert.ToInt32(disk["MediaType"]);
        var letters = new Dictionary<char, int>();
        using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition")))
        using (var results = searcher.Get())
            foreach (ManagementObject partition in results)
                using (partition)
                {
                    // Partitions without a drive letter yield '\0' and are skipped.
                    var letter = char.ToUpperInvariant(Convert.ToChar(partition["DriveLetter"]));
                    if (letter != '\0' && disks.TryGetValue(Convert.ToString(partition["DiskNumber"]) ?? "", out var type))
                        letters[letter] = type;
                }
        return letters;
    }
}
