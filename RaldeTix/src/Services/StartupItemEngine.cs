/*
 * Disables, restores or keeps startup registrations, protected by a backup store and fingerprint
 * checks. Change runs inside the store's exclusive section. It resolves the target from a saved
 * backup or from discovery, then rejects the request if a fingerprint of the current registration
 * and backup differs from the caller's. Before each write it calls CheckGate for cancellation and
 * blockers, and VerifyCurrent to reread the registration. RestoreAll replays Change with Restore
 * for every stored backup. StartupItemService wires the engine to the native environment inside a
 * game-target operation scope.
 */
using RaldeTix.Inspection;

namespace RaldeTix.Services;

public sealed class StartupItemEngine
{
    private readonly StartupItemStore store;
    private readonly IStartupItemEnvironment environment;

    public StartupItemEngine(StartupItemStore store, IStartupItemEnvironment environment)
    {
        this.store = store;
        this.environment = environment;
    }

    /// <summary>
    /// Never throws to the caller: invalid input yields Fail, and any exception becomes a failed
    /// OperationResult.
    /// </summary>
    public OperationResult Change(StartupItemChangeArgs args, CancellationToken token = default)
    {
        // Set to true just before each environment write, so a later exception is reported as
        // partial with an unknown outcome rather than as nothing done.
        var submitted = false;
        try
        {
            if (!StartupItemStore.ValidId(args.Id) || !StartupItemStore.ValidId(args.Fingerprint) || !Enum.IsDefined(args.Action)) return OperationResult.Fail("自启动请求无效，未修改。");
            return store.Exclusive(() =>
            {
                CheckGate(token);
                store.ReadAll();
                var backup = store.Read(args.Id);
                // A backup's Original is preferred, so an item that was disabled, and is no longer
                // discoverable, can still be resolved; SingleOrDefault throws if discovery returns
                // two items with the same Id, which the outer catch reports.
                var target = backup?.Original ?? environment.Discover().SingleOrDefault(i => i.Id == args.Id);
                if (target == null) return OperationResult.Fail("启动登记已消失，请刷新列表。");
                StartupItemStore.Validate(target);
                var current = environment.Read(target.Scope, target.Name);
                // The fingerprint covers the id, the live registration and the backup, so any
                // change to either since the caller's listing rejects the request.
                if (StartupItemInspection.Fingerprint(args.Id, current, backup) != args.Fingerprint) return OperationResult.Fail("启动登记或原始备份已变化，请刷新后重新确认。");
                if (args.Action == StartupItemAction.KeepCurrent)
                {
                    // Keeping the current registration only applies when a backup exists and a
                    // live registration differs from it; the live registration is left untouched
                    // and only the backup is archived.
                    if (backup == null || current == null || current.SameContent(backup.Original)) return OperationResult.Fail("当前没有需要保留的冲突登记。");
                    CheckGate(token);
                    VerifyCurrent(target, current);
                    store.Archive(args.Id, backup.Fingerprint);
                    return OperationResult.Ok("已保留当前登记，旧备份归档到软件数据目录；没有修改该启动登记。");
                }
                if (args.Action == StartupItemAction.Disable)
                {
                    if (backup != null) return OperationResult.Fail("该项已有原始备份，请先恢复或核对记录。");
                    if (current == null) return OperationResult.Fail("启动登记已不存在，未执行。");
                    // The original is saved before removal, so a failed Remove still leaves a
                    // backup to restore from.
                    backup = store.Save(current);
                    CheckGate(token);
                    VerifyCurrent(target, current);
                    submitted = true;
                    environment.Remove(current);
                    // Rereading confirms the removal took effect; a leftover entry is treated as
                    // an uncertain write.
                    if (environment.Read(target.Scope, target.Name) != null) throw new IOException("停用后仍存在启动登记。");
                    return OperationResult.Ok("已停用该启动登记，原始备份已保存；下次登录生效，不会结束当前程序。");
                }
                // Any remaining action is handled as a restore, which needs a backup made by this
                // store.
                if (backup == null) return OperationResult.Fail("没有本工具保存的原始备份，未创建猜测的启动项。");
                if (current != null && !current.SameContent(backup.Original)) return OperationResult.Fail("当前已有不同的同名登记，未覆盖；请核对后选择保留当前，原始备份仍在。");
                CheckGate(token);
                VerifyCurrent(target, current);
                // If the live registration already matches the backup, nothing is created and the
                // backup is simply archived.
                if (current == null)
                {
                    submitted = true;
                    environment.Create(backup.Original);
                    var created = environment.Read(target.Scope, target.Name);
                    if (created == null || !created.SameContent(backup.Original)) throw new IOException("恢复后的启动登记与备份不一致。");
                }
                store.Archive(args.Id, backup.Fingerprint);
                return OperationResult.Ok("已按原始备份恢复该启动登记；Windows或应用自身的其他启动开关保持原状，下次登录时生效。");
            });
        }
        catch (Exception ex)
        {
            return new OperationResult { Success = false, IsPartial = submitted, OutcomeUnknown = submitted,
                Message = (submitted ? "操作尚未完整确认，原始备份保留，请核对：" : "未执行启动登记修改：") + ex.Message };
        }
    }
    private void CheckGate(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var reason = environment.Blocker();
        if (reason != null) throw new InvalidOperationException(reason);
    }
    /// <summary>
    /// Compares fingerprints null-safely: for a restore with no live entry, expected is null and
    /// passes only if the entry is still absent.
    /// </summary>
    private void VerifyCurrent(StartupItemOriginal target, StartupItemOriginal? expected)
    {
        var actual = environment.Read(target.Scope, target.Name);
        if (actual?.Fingerprint != expected?.Fingerprint) throw new IOException("写入前启动登记已变化，已停止。");
    }
    /// <summary>
    /// Builds each fingerprint from the present state itself, so Change's fingerprint check passes
    /// unless the entry changes in between. A single failure is recorded and the loop continues. An
    /// unknown outcome stops the loop.
    /// </summary>
    public OperationResult RestoreAll(CancellationToken token = default)
    {
        int restored = 0; var failures = new List<string>(); bool unknown = false;
        try
        {
            CheckGate(token);
            foreach (var b in store.ReadAll())
            {
                CheckGate(token);
                var original = b.Original;
                var current = environment.Read(original.Scope, original.Name);
                var result = Change(new StartupItemChangeArgs(original.Id, StartupItemInspection.Fingerprint(original.Id, current, b),
                    StartupItemAction.Restore), token);
                if (result.Success) restored++; else failures.Add(original.Name + "：" + result.Message);
                if (result.OutcomeUnknown) { unknown = true; break; }
            }
        }
        catch (Exception ex) { failures.Add(ex.Message); }
        // Partial only when some items were restored and some failed; for example, 2 restored with
        // 1 failure is partial, 0 restored with 1 failure is not.
        return new OperationResult { Success = failures.Count == 0, IsPartial = restored > 0 && failures.Count > 0,
            OutcomeUnknown = unknown, Message = $"自启动原始登记已恢复 {restored} 项。{string.Join("\n", failures)}" };
    }
}

public static class StartupItemService
{
    /// <summary>
    /// Each call builds a new engine and holds the operation scope until the engine returns.
    /// </summary>
    public static OperationResult Change(StartupItemChangeArgs args, CancellationToken token)
    { using var s = GameTargetService.Default.BeginOperation(); return new StartupItemEngine(StartupItemInspection.Store(), new NativeEnvironment()).Change(args, token); }
    public static OperationResult RestoreAll(CancellationToken token = default)
    { using var s = GameTargetService.Default.BeginOperation(); return new StartupItemEngine(StartupItemInspection.Store(), new NativeEnvironment()).RestoreAll(token); }

    private sealed class NativeEnvironment : IStartupItemEnvironment
    {
        /// <summary>
        /// Null means writes may proceed; if the game check throws, its message becomes the
        /// blocking reason, so an unknown game state blocks changes.
        /// </summary>
        public string? Blocker()
        {
            if (!ElevationHelper.IsElevated) return "当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。";
            try { return GameTargetService.Default.IsRunning() || DeltaForceLocator.IsGameRunning() ? "请先退出游戏再修改自启动项目。" : null; }
            catch (Exception ex) { return "无法确认游戏状态，未修改：" + ex.Message; }
        }
        public IReadOnlyList<StartupItemOriginal> Discover() => StartupItemInspection.Discover().Items;
        public StartupItemOriginal? Read(StartupItemScope scope, string name) => StartupItemInspection.ReadTarget(scope, name);
        public void Remove(StartupItemOriginal original)
        {
            // Startup-folder scopes are handled through shortcut files at the derived path; every
            // other scope goes through the run registration, with false to remove and true to
            // create.
            if (original.Scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder)
                StartupShortcutFiles.Remove(StartupItemInspection.ShortcutPath(original.Scope, original.Name), original);
            else StartupRunRegistration.Apply(original, false);
        }
        public void Create(StartupItemOriginal original)
        {
            if (original.Scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder)
                StartupShortcutFiles.Create(StartupItemInspection.ShortcutPath(original.Scope, original.Name), original);
            else StartupRunRegistration.Apply(original, true);
        }
    }
}
