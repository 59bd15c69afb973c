using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Backend.Ace;

internal static class AceCommands
{
    /// <summary>
    /// Scan, core check and the two cleanups take GameInstallationArgs and run inside that
    /// installation scope; reconcile takes RecoverArgs (ACE has no recover scopes) and reads every
    /// installation.
    /// </summary>
    public static readonly BackendHostOptions Options = new()
    {
        Module = BackendModules.Require(BackendModules.Ace),
        GameInstallationScopeVersion = 1,
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["ace.scan"] = c => Task.Run(() =>
            {
                using var scope = GameInstallationScope.Enter(c.ArgsAs<GameInstallationArgs>().Selection, writable: false);
                c.ReportProgress("正在扫描 ACE 组件与关联游戏…", stage: "ace-scan");
                return Report(c, AceMaintenance.Scan(AceMaintenance.CoreRoot, AceMaintenance.Blocked(c.CancellationToken)));
            }),
            ["ace.core"] = c => Task.Run(() =>
            {
                using var scope = GameInstallationScope.Enter(c.ArgsAs<GameInstallationArgs>().Selection, writable: false);
                return Report(c, AceCoreOwnershipInspection.Read(AceMaintenance.CoreRoot, AceMaintenance.Blocked(c.CancellationToken)));
            }),
            ["ace.clean"] = c => CleanAsync(c, games: true),
            ["ace.core.clean"] = c => CleanAsync(c, games: false),
            ["ace.reconcile"] = c => Task.Run(() =>
            {
                var current = AceCoreOwnershipInspection.Read(AceMaintenance.CoreRoot, AceMaintenance.Blocked(c.CancellationToken));
                c.CancellationToken.ThrowIfCancellationRequested();
                var snapshot = AceMaintenance.Reconcile(current, AceMaintenance.OtherInstanceRunning());
                return BackendResult.Ok(c.Command, snapshot.Summary, snapshot);
            }),
            ["ace.vircheck"] = c => Task.Run(() =>
            {
                var result = AceVirtualizationCheck.Read();
                return BackendResult.Ok(c.Command, result.OverallSummary, result);
            }),
        },
    };

    /// <summary>
    /// A check that could not read anything (Error) is reported as failed; every other level,
    /// Blocked included, is a result the page shows as it is.
    /// </summary>
    private static BackendResult Report(BackendCommandContext context, AceCoreCheckResult result)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        return new BackendResult(
            result.Level == AceCoreCheckLevel.Error ? BackendItemStatuses.Failed : BackendItemStatuses.Ok,
            context.Command, result.Summary, [], false,
            JsonSerializer.SerializeToElement(result, BackendJson.SerializerOptions));
    }

    /// <summary>
    /// ace.clean removes the game-local ACE folders, and the shared ACE-CORE files only where the
    /// scope allows shared cleanup; ace.core.clean removes only the shared files, so it is refused
    /// unless every installation is selected and shared cleanup confirmed.
    /// </summary>
    private static Task<BackendResult> CleanAsync(BackendCommandContext context, bool games) => Task.Run(() =>
    {
        using var scope = GameInstallationScope.Enter(context.ArgsAs<GameInstallationArgs>().Selection, writable: true);
        if (!games && !GameInstallationScope.AllowsSharedCleanup)
            return BackendResult.Failed(context.Command, "ACE-CORE 由所有游戏共享，请选择全部目录并确认共享清理。");
        var found = AceCoreOwnershipInspection.Read(AceMaintenance.CoreRoot, AceMaintenance.Blocked(context.CancellationToken));
        context.CancellationToken.ThrowIfCancellationRequested();
        return AceMaintenance.Clean(context.Command, found, games, AceMaintenance.CoreRoot, context.CancellationToken);
    });
}
