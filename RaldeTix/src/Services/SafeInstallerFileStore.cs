using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// The journal of a temporary Installer enablement, kept as safe-installer-active.json under the
/// app data root until the change is restored; restored journals move to the history folder.
/// </summary>
internal sealed class SafeInstallerFileStore(string root)
{
    internal string ActivePath => Path.Combine(root, "safe-installer-active.json");

    internal SafeInstallerJournal? Read()
    {
        if (Directory.Exists(ActivePath)) throw new IOException("临时 Installer 记录路径被目录占用。");
        return File.Exists(ActivePath) ? JsonSerializer.Deserialize<SafeInstallerJournal>(File.ReadAllBytes(ActivePath)) ?? throw new InvalidDataException("临时 Installer 记录为空。") : null;
    }

    internal void Save(SafeInstallerJournal journal, bool create)
    {
        Directory.CreateDirectory(root);
        RuntimeOperationJournal.Write(ActivePath, journal, !create);
    }

    internal void Complete(SafeInstallerJournal journal)
    {
        var history = Path.Combine(root, "safe-installer-history");
        Directory.CreateDirectory(history);
        File.Move(ActivePath, Path.Combine(history, journal.Id + "-restored.json"));
    }
}
