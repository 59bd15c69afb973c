using System.Text.Json;
using RaldeTix.Backend.Ace;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Xunit;

namespace RaldeTix.Tests;

public sealed class AceBackendTests
{
    /// <summary>
    /// Calls the registered handler directly with backend JSON options, fresh ids and a callback
    /// that ignores what it receives.
    /// </summary>
    private static Task<BackendResult> Invoke(string command, object args) =>
        AceCommands.Options.Handlers[command](new BackendCommandContext(command,
            JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions), Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None, _ => { }));

    /// <summary>
    /// A Delta Force install with its local ACE folder, a manual search root holding another ACE
    /// game, a drive root added as a search root, and a shared folder with three ACE-CORE drivers
    /// beside a driver of another name.
    /// </summary>
    private sealed class Tree
    {
        /// <summary>
        /// Each test gets its own temp root, so tests never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ace-" + Guid.NewGuid().ToString("N"));
        public string Game => Path.Combine(Root, "Delta Force");
        public string GameAce => Path.Combine(Game, "Win64", "AntiCheatExpert");
        public string Search => Path.Combine(Root, "Games");
        public string OtherAce => Path.Combine(Search, "Other", "AntiCheatExpert");
        public string Core => Path.Combine(Root, "core");

        public Tree()
        {
            // A per-test data root keeps the cleanup records of other tests out of
            // RecordDirectory, which the test counts below.
            AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(Game, "Content", "Paks"));
            Directory.CreateDirectory(Path.Combine(GameAce, "SGuard"));
            File.WriteAllText(Path.Combine(GameAce, "SGuard", "SGuard64.exe"), "x");
            // A read-only file inside the ACE folder checks that cleanup still removes the whole
            // folder.
            File.SetAttributes(Path.Combine(GameAce, "SGuard", "SGuard64.exe"), FileAttributes.ReadOnly);
            Directory.CreateDirectory(OtherAce);
            Directory.CreateDirectory(Path.Combine(Core, "Drivers"));
            // ACE-BASE.sys does not match the ACE-CORE names, so it is never a cleanup target.
            foreach (var name in new[] { "ACE-CORE1.sys", "ACE-CORE2.sys", "ACE-CORE3.sys", "ACE-BASE.sys" })
                File.WriteAllText(Path.Combine(Core, "Drivers", name), "x");
        }

        public IReadOnlyList<AceGameCandidate> Discover(List<string> notes, Func<bool> blocked)
            => AceDefaultGameInspection.Read(notes, blocked, () => [Game], () => [Search, Path.GetPathRoot(Root)!]);
    }

    [Fact]
    public void Scan_counts_the_roots_and_clean_removes_what_was_found_after_recording_it()
    {
        var tree = new Tree();
        var scan = AceMaintenance.Scan(tree.Core, () => false, tree.Discover);
        // The three ACE-CORE drivers are counted. The two games are the Delta Force install and
        // the one under the Games search root, and only the latter is manually associated.
        Assert.Equal((3, 2, 1), (scan.SysCount, scan.Games.Count, scan.ManuallyAssociatedGameCount));
        Assert.Equal(AceCoreCheckLevel.Suspicious, scan.Level);
        var disk = scan.DiskScan!;
        // The drive root is excluded, not walked; the two other roots are read in full.
        Assert.Equal((3, 2, 6L, 1L, 0L), (disk.RootCount, disk.CompletedRoots, disk.DirectoriesVisited, disk.ExcludedDirectories, disk.SkippedDirectories));
        Assert.Equal((2, 2, 0), (disk.GameCandidatesFound, disk.GamesInspected, disk.UnconfirmedComponents));
        Assert.True(disk.Complete);

        // One installation selected: the local ACE folders go, the shared drivers stay.
        BackendResult local;
        using (GameInstallationScope.Enter(GameInstallationScope.Select([tree.Game], tree.Game, all: false), writable: true, inventory: [tree.Game]))
            local = AceMaintenance.Clean("ace.clean", scan, games: true, tree.Core, CancellationToken.None);
        Assert.True(AceCleanupResults.ToOperationResult(local).Success);
        Assert.Contains("已保留", local.Message);
        Assert.False(Directory.Exists(tree.GameAce) || Directory.Exists(tree.OtherAce));
        // All four drivers remain, because the scoped run does not touch the shared folder.
        Assert.Equal(4, Directory.GetFiles(Path.Combine(tree.Core, "Drivers")).Length);

        // With no scope, shared cleanup is allowed: only the ACE-CORE files the check listed go.
        var core = AceCoreOwnershipInspection.Read(tree.Core, () => false, (_, _) => []);
        var shared = AceMaintenance.Clean("ace.core.clean", core, games: false, tree.Core, CancellationToken.None);
        Assert.Equal(BackendItemStatuses.Ok, shared.Status);
        Assert.Equal(["ACE-BASE.sys"], Directory.GetFiles(Path.Combine(tree.Core, "Drivers")).Select(Path.GetFileName));

        // Each cleanup left its record, which lists every target and reads it as gone.
        var records = Directory.GetFiles(AceMaintenance.RecordDirectory).Order().Select(f =>
            JsonSerializer.Deserialize<AceCleanupRecord>(File.ReadAllText(f), BackendJson.SerializerOptions)!).ToList();
        Assert.Equal(["ace.clean", "ace.core.clean"], records.Select(r => r.Command));
        // The five targets are the two ACE folders plus the three ACE-CORE drivers.
        Assert.Equal(5, records.Sum(r => r.Targets.Count));
        Assert.All(records.SelectMany(r => r.Targets), t => Assert.False(t.Exists));

        // A folder that is not named as an ACE folder is refused; the app reads the run as partial.
        var kept = Directory.CreateDirectory(Path.Combine(tree.Game, "Saved")).FullName;
        // The ACE folder is recreated so the mixed run has one deletable target beside the refused
        // one.
        Directory.CreateDirectory(tree.GameAce);
        var mixed = new AceCoreCheckResult
        {
            Level = AceCoreCheckLevel.Normal, SysCount = 0, Files = [], Summary = "", Advice = "",
            Games = [new AceGameInstallation { Name = "三角洲行动", AceDirectories = [tree.GameAce, kept] }]
        };
        var partial = AceMaintenance.Clean("ace.clean", mixed, games: true, tree.Core, CancellationToken.None);
        var read = AceCleanupResults.ToOperationResult(partial);
        Assert.True(read.IsPartial && !read.Success);
        Assert.Contains("已完成项：已删除：" + tree.GameAce, read.Message);
        Assert.True(Directory.Exists(kept));
        Directory.Delete(tree.Root, recursive: true);
    }

    [Fact]
    public async Task Reconcile_snapshot_lets_the_review_keep_the_state_only_when_complete()
    {
        var tree = new Tree();
        var found = AceCoreOwnershipInspection.Read(tree.Core, () => false, tree.Discover);
        // This cleanup leaves a record for the reconcile handler to read.
        AceMaintenance.Clean("ace.clean", found, games: true, tree.Core, CancellationToken.None);
        // CanAcknowledge is true, so keeping the state depends only on the snapshot.
        var review = new BackendUnconfirmedStore.Review("ace", "fingerprint", "ACE 清理", CanAcknowledge: true) { Command = "ace.clean" };

        // The handler's answer, read the way BackendRecovery reads it.
        var snapshot = BackendResults.RequireData<ReconcileSnapshot>(await Invoke("ace.reconcile", new RecoverArgs()), "核对");
        Assert.Equal("ace", snapshot.Module);
        Assert.True(BackendRecovery.CanKeepCurrentState(review, snapshot));
        Assert.Empty(BackendRecovery.RecoveryChoices(review, snapshot));
        Assert.Contains(snapshot.Items, i => i is { Kind: "cleanup", State: "removed" } && i.Id == tree.GameAce);

        // An old ACE backend still running, or a record that cannot be read, keeps the review open.
        var current = AceCoreOwnershipInspection.Read(tree.Core, () => false, tree.Discover);
        Assert.False(BackendRecovery.CanKeepCurrentState(review, AceMaintenance.Reconcile(current, otherInstanceRunning: true)));
        // An unparsable record makes the reconcile incomplete.
        File.WriteAllText(Path.Combine(AceMaintenance.RecordDirectory, "damaged.json"), "{");
        Assert.False(AceMaintenance.Reconcile(current, otherInstanceRunning: false).Complete);
        Directory.Delete(tree.Root, recursive: true);
    }

    [Fact]
    public async Task Handlers_refuse_a_stale_selection_and_core_clean_without_shared_confirmation()
    {
        // An unknown inventory id makes every scoped command throw rather than return a failed
        // result.
        var stale = new GameInstallationArgs { Selection = new() { InventoryId = "stale", AllInstallations = true } };
        foreach (var command in new[] { "ace.scan", "ace.core", "ace.clean" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => Invoke(command, stale));
        // The selection is current but never passed through ConfirmShared, so core cleanup returns
        // a failed status instead of throwing.
        var unconfirmed = new GameInstallationArgs { Selection = GameInstallationScope.Select(GameInstallationScope.ReadInventory(), null, all: true) };
        var refused = await Invoke("ace.core.clean", unconfirmed);
        Assert.Equal(BackendItemStatuses.Failed, refused.Status);
        Assert.Contains("确认共享清理", refused.Message);
    }

    [Fact]
    public void Virtualization_check_counts_a_running_hypervisor_as_a_fixable_conflict_and_missing_firmware_support_as_not()
    {
        // A running hypervisor leaves every hardware item passing and every system item failing,
        // which counts as fixable.
        var hyperV = AceVirtualizationCheck.Evaluate(hypervisor: true, monitorMode: false, firmware: false, slat: false, vbs: 2, securityServices: [2u], board: "");
        Assert.All(hyperV.Hardware, i => Assert.Equal(AceVirtStatus.Pass, i.Status));
        Assert.All(hyperV.System, i => Assert.Equal(AceVirtStatus.Fail, i.Status));
        Assert.True(hyperV.HasFixableConflict);

        // Here the arguments mean no hypervisor, monitor mode present, firmware support missing,
        // SLAT present and vbs 0.
        var noFirmware = AceVirtualizationCheck.Evaluate(false, true, false, true, 0, [], "");
        Assert.Equal(AceVirtStatus.Fail, noFirmware.Hardware.Single(i => i.Id == "hardware.firmware-virtualization").Status);
        Assert.True(noFirmware.HasFailure);
        Assert.False(noFirmware.HasFixableConflict);

        // All-null readings give unknown items, never failures.
        var unread = AceVirtualizationCheck.Evaluate(null, null, null, null, null, null, "");
        Assert.True(unread.HasUnknown && !unread.HasFailure);
    }
}
