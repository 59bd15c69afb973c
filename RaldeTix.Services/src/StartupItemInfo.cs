/*
 * Records one startup entry with its backup and action flags, plus a report that pairs the items
 * with error messages and counts as complete only when there are no errors.
 */
namespace RaldeTix.Services;

public sealed record StartupItemInfo(
    string Id,
    string Name,
    string Source,
    string Command,
    string State,
    string Detail,
    string Fingerprint,
    bool HasBackup,
    bool CanDisable,
    bool CanRestore,
    bool CanKeepCurrent);

public sealed record StartupItemReport(IReadOnlyList<StartupItemInfo> Items, IReadOnlyList<string> Errors)
{
    public bool Complete => Errors.Count == 0;
    /// <summary>
    /// Counts only the items whose HasBackup is true.
    /// </summary>
    public int BackupCount => Items.Count(i => i.HasBackup);
}
