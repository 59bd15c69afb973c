/*
 * Data types that carry the outcome of an ACE core-file check: the game installations found, which
 * core files link to which games and on what evidence, disk-scan statistics, and the final result
 * with its level, summary and advice. The result holds no logic beyond two values derived from its
 * own lists: whether there are more core files than games, and how many distinct ACE directories
 * those games reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RaldeTix.Services;

public sealed class AceGameInstallation
{
    public string Name { get; init; } = "";
    public string InstallDirectory { get; init; } = "";
    public string Source { get; init; } = "";
    public List<string> AceDirectories { get; init; } = [];
    public bool ManuallyAssociated { get; set; }
}

public sealed class AceCoreAssociation
{
    public string Path { get; init; } = "";
    public List<string> Games { get; init; } = [];
    public string Evidence { get; init; } = "";
}

public sealed class AceCoreCheckResult
{
    public required AceCoreCheckLevel Level { get; init; }
    public required int SysCount { get; init; }
    public required List<string> Files { get; init; }
    public required string Summary { get; init; }
    public required string Advice { get; init; }
    public List<AceGameInstallation> Games { get; init; } = [];
    public List<AceCoreAssociation> Associations { get; init; } = [];
    public List<string> Notes { get; init; } = [];
    public int ManuallyAssociatedGameCount { get; init; }
    /// <summary>
    /// Stays false whenever InstallationScopeLimited is set, because the game list may then be
    /// incomplete; for example, SysCount 3 with 2 games is true only when the scope is not limited.
    /// </summary>
    public bool HasExcessCoreFiles => !InstallationScopeLimited && SysCount > Games.Count;
    public bool InstallationScopeLimited { get; init; }
    public AceDiskScanSummary? DiskScan { get; init; }

    /// <summary>
    /// A directory shared by several games counts once, and paths differing only in letter case
    /// count as one.
    /// </summary>
    public int AceDirectoryCount => Games
        .SelectMany(g => g.AceDirectories)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    /// <summary>
    /// Defaults to true, so a result counts as a full inventory unless the creator clears it.
    /// </summary>
    public bool CoreInventoryComplete { get; init; } = true;
}

public sealed class AceDiskScanSummary
{
    public int RootCount { get; init; }
    public int CompletedRoots { get; init; }
    public long DirectoriesVisited { get; init; }
    public long SkippedDirectories { get; init; }
    public long ExcludedDirectories { get; init; }
    public int GameCandidatesFound { get; init; }
    public int GamesInspected { get; init; }
    public int UnconfirmedComponents { get; init; }
    public long ElapsedMilliseconds { get; init; }
    public bool Cancelled { get; init; }
    public bool Complete { get; init; }
}
