using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// ACE 清理页：经 ace 后端扫描或核对所选安装的 ACE 组件目录与共享 ACE-CORE 驱动、清理它们、
/// 检查虚拟化兼容性，并维护手动检索目录（AppSettings.AceGameSearchRoots）。每条命令的安装范围
/// 是页面用 GameInstallationPicker 选出的 GameInstallationSelection。
/// </summary>
public sealed partial class AceViewModel : ObservableObject
{
    private readonly Func<string, object, IProgress<string>?, Task<BackendResult>> _invoke;
    private readonly Func<bool> _canCommit;
    private readonly string? _settingsPath;
    private AceCoreCheckResult? _result;

    public AceViewModel() : this(PageBackendSessions.Manager.Current) { }

    /// <summary>
    /// Without a page lease, commits are always allowed.
    /// </summary>
    private AceViewModel(PageBackendLease? owner) : this(new BackendCaller("ace", owner), () => owner is null || owner.IsAvailable) { }

    private AceViewModel(BackendCaller caller, Func<bool> canCommit)
        : this((command, args, progress) => caller.InvokeAsync(command, args, progress), canCommit, null) { }

    /// <param name="canCommit">False once the page is left or suspended; a search-root change is then not written.</param>
    internal AceViewModel(Func<string, object, IProgress<string>?, Task<BackendResult>> invoke, Func<bool> canCommit, string? settingsPath)
    {
        _invoke = invoke;
        _canCommit = canCommit;
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// Every Can* property depends on IsBusy, so each one is re-raised when IsBusy changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanScan), nameof(CanClean), nameof(CanCleanCore), nameof(CanCheckVirtualization))]
    private bool isBusy;
    [ObservableProperty] private string statusText = "尚未检测。扫描会查找已识别的三角洲安装与手动检索目录中的 ACE 组件，并核对共享 ACE-CORE 驱动数量。";
    [ObservableProperty] private InfoBarSeverity statusSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string adviceText = "";
    [ObservableProperty] private string gamesText = "";
    [ObservableProperty] private string coreFilesText = "";
    [ObservableProperty] private string notesText = "";
    [ObservableProperty] private string diskScanText = "";
    [ObservableProperty] private string resultText = "";
    [ObservableProperty] private string virtualizationSummary = "尚未检查虚拟化兼容性。";
    [ObservableProperty] private InfoBarSeverity virtualizationSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string virtualizationText = "";
    [ObservableProperty] private bool hasFixableConflict;

    public ObservableCollection<string> SearchRoots { get; } = [];

    public bool CanScan => !IsBusy;
    public bool CanCheckVirtualization => !IsBusy;
    /// <summary>Cleaning needs a check that read something: a blocked or failed one gives no targets to confirm.</summary>
    public bool CanClean => !IsBusy && _result is { Level: not (AceCoreCheckLevel.Blocked or AceCoreCheckLevel.Error) } r
        && (r.AceDirectoryCount > 0 || r.SysCount > 0);
    /// <summary>
    /// Drivers-only cleanup needs at least one driver in a readable check; game folders alone are
    /// not enough.
    /// </summary>
    public bool CanCleanCore => !IsBusy && _result is { Level: not (AceCoreCheckLevel.Blocked or AceCoreCheckLevel.Error), SysCount: > 0 };

    /// <summary>The full disk scan: known Delta Force installs and the manual search roots, with its walk statistics.</summary>
    public Task ScanAsync(GameInstallationSelection selection) => CheckAsync("ace.scan", selection);

    /// <summary>The core check: the same game and ACE-CORE count without the walk statistics.</summary>
    public Task CheckCoreAsync(GameInstallationSelection selection) => CheckAsync("ace.core", selection);

    private async Task CheckAsync(string command, GameInstallationSelection selection)
    {
        // A second check while any operation runs returns without doing anything.
        if (IsBusy) return;
        IsBusy = true;
        try { await ReadCheckAsync(command, selection); }
        finally { IsBusy = false; }
    }

    private async Task ReadCheckAsync(string command, GameInstallationSelection selection)
    {
        StatusText = command == "ace.scan" ? "正在扫描 ACE 组件与关联游戏…" : "正在核对 ACE-CORE 与关联游戏…";
        StatusSeverity = InfoBarSeverity.Informational;
        AceCoreCheckResult? result = null;
        // Assigned on both paths, so Show always gets a failure text when the result is null.
        string failure;
        try
        {
            var response = await _invoke(command, new GameInstallationArgs { Selection = selection }, new Progress<string>(text => StatusText = text));
            // A check that read nothing (Error) still carries its result; a cancelled one has none.
            if (response.Data is { } data) result = BackendJson.Deserialize<AceCoreCheckResult>(data);
            failure = response.Message;
        }
        catch (Exception ex) { failure = ex.Message; }
        // Called after an exception too; a null result is then shown as an error.
        Show(result, failure);
    }

    private void Show(AceCoreCheckResult? result, string failure)
    {
        _result = result;
        // _result is a plain field, so the cleanup buttons are refreshed by hand.
        OnPropertyChanged(nameof(CanClean));
        OnPropertyChanged(nameof(CanCleanCore));
        if (result is null)
        {
            StatusText = "ACE 检测未完成：" + failure;
            StatusSeverity = InfoBarSeverity.Error;
            // Clears old findings so a failed check never shows a previous result. ResultText and
            // the virtualization fields are kept.
            AdviceText = GamesText = CoreFilesText = NotesText = DiskScanText = "";
            return;
        }
        StatusText = result.Summary;
        // Blocked and any unlisted level fall through to Warning.
        StatusSeverity = result.Level switch
        {
            AceCoreCheckLevel.Normal => InfoBarSeverity.Success,
            AceCoreCheckLevel.Unconfirmed => InfoBarSeverity.Informational,
            AceCoreCheckLevel.Abnormal or AceCoreCheckLevel.Error => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Warning
        };
        AdviceText = result.Advice;
        GamesText = result.Games.Count == 0 ? "未发现包含 ACE 组件的游戏目录。" : string.Join("\n", result.Games.Select(g =>
            $"{g.Name}（{g.Source}{(g.ManuallyAssociated ? "，手动关联" : "")}）：{g.InstallDirectory}"
            + string.Concat(g.AceDirectories.Select(d => "\n    " + d))));
        CoreFilesText = $"共享 ACE-CORE 驱动文件 {result.SysCount} 个" + (result.HasExcessCoreFiles ? $"，多于已识别的 {result.Games.Count} 个游戏" : "")
            + (result.Files.Count > 0 ? "：\n" + string.Join("\n", result.Files) : "。");
        NotesText = result.Notes.Count == 0 ? "" : "读取明细：\n" + string.Join("\n", result.Notes);
        // Cancelled is reported before Complete, so a cancelled scan never reads as merely
        // partial.
        DiskScanText = result.DiskScan is not { } scan ? "" :
            $"检索 {scan.RootCount} 个目录（读完 {scan.CompletedRoots} 个，排除 {scan.ExcludedDirectories} 个），访问子目录 {scan.DirectoriesVisited} 个、跳过 {scan.SkippedDirectories} 个；"
            + $"含 ACE 组件的目录 {scan.GameCandidatesFound} 个，核对游戏 {scan.GamesInspected} 个，未确认归属的组件 {scan.UnconfirmedComponents} 个；用时 {scan.ElapsedMilliseconds / 1000.0:0.0} 秒。"
            + (scan.Cancelled ? "扫描已中止，结果不完整。" : scan.Complete ? "" : "部分目录未读完，结果待核对。");
    }

    /// <summary>
    /// The confirmation text of ace.clean for a selection: the local ACE folders of the last check
    /// always, the shared ACE-CORE drivers only when every installation is selected.
    /// </summary>
    public string CleanPrompt(GameInstallationSelection selection)
    {
        // Counts from the last check, 0 when there was none. They are not re-read for this
        // selection.
        var games = _result?.AceDirectoryCount ?? 0;
        var cores = _result?.SysCount ?? 0;
        return $"将删除所选安装及手动检索目录中检测到的 ACE 组件目录（AntiCheatExpert，上次检测 {games} 个）。"
            + (selection.AllInstallations
                ? cores > 0 ? $"已选择全部目录，共享 ACE-CORE 驱动文件（{cores} 个）也会删除，所有使用 ACE 的游戏都会受影响。" : ""
                : "共享 ACE-CORE 驱动由所有游戏共享，本次保留。")
            + "\n\n删除前会写入清理记录；删除无法撤销，游戏下次启动时会重新安装 ACE 组件。请先完全退出三角洲和其他使用 ACE 的游戏。";
    }

    public string CleanCorePrompt =>
        $"将删除共享目录中的 ACE-CORE 驱动文件（上次检测 {_result?.SysCount ?? 0} 个），保留各游戏目录中的 ACE 组件。"
        + "\n\nACE-CORE 由所有使用 ACE 的游戏共享，删除无法撤销，游戏下次启动时会重新安装。请先完全退出所有使用 ACE 的游戏。";

    /// <summary>ace.clean: the local ACE folders, and the shared drivers when the selection confirms shared cleanup.</summary>
    public Task<OperationResult> CleanAsync(GameInstallationSelection selection) => RunCleanAsync("ace.clean", selection);

    /// <summary>ace.core.clean: the shared drivers only; the backend refuses it without every installation and the shared confirmation.</summary>
    public Task<OperationResult> CleanCoreAsync(GameInstallationSelection selection) => RunCleanAsync("ace.core.clean", selection);

    /// <summary>
    /// The backend exits after a cleanup; the result is read with AceCleanupResults and the state is
    /// read again with ace.core under the same selection.
    /// </summary>
    private async Task<OperationResult> RunCleanAsync(string command, GameInstallationSelection selection)
    {
        // The caller awaits a result, so a busy page reports a failure instead of returning
        // silently.
        if (IsBusy) return OperationResult.Fail("另一项 ACE 操作仍在进行，请稍后重试。");
        IsBusy = true;
        try
        {
            OperationResult result;
            try
            {
                StatusText = "正在清理 ACE 组件…";
                result = AceCleanupResults.ToOperationResult(await _invoke(command, new GameInstallationArgs { Selection = selection },
                    new Progress<string>(text => StatusText = text)));
            }
            catch (Exception ex) { result = OperationResult.Fail("ACE 清理未完成：" + ex.Message); }
            // The re-check leaves ResultText alone, so this cleanup message stays visible.
            ResultText = result.Message;
            // Runs even after a failed or thrown cleanup, so the page shows the real state. It is
            // called directly because CheckAsync would return at once while IsBusy is set.
            await ReadCheckAsync("ace.core", selection);
            return result;
        }
        finally { IsBusy = false; }
    }

    public async Task CheckVirtualizationAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        VirtualizationSummary = "正在检查虚拟化兼容性…";
        try
        {
            var response = await _invoke("ace.vircheck", new { }, null);
            // RequireData throws when there is no data, which lands in the catch below.
            ShowVirtualization(BackendResults.RequireData<AceVirtualizationCheckResult>(response, "虚拟化兼容性检查"));
        }
        catch (Exception ex)
        {
            VirtualizationSummary = ex.Message;
            VirtualizationSeverity = InfoBarSeverity.Error;
            VirtualizationText = "";
            // Cleared so no fix is offered from an earlier check.
            HasFixableConflict = false;
        }
        finally { IsBusy = false; }
    }

    private void ShowVirtualization(AceVirtualizationCheckResult check)
    {
        VirtualizationSummary = check.OverallSummary;
        // Failure outranks unknown and warnings; only a clean result shows Success.
        VirtualizationSeverity = check.HasFailure ? InfoBarSeverity.Error
            : check.HasUnknown || check.HasWarnings ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
        VirtualizationText = string.Join("\n", check.Hardware.Concat(check.System).Select(item =>
            $"{item.Category} · {item.Name}：{item.Status switch { AceVirtStatus.Pass => "通过", AceVirtStatus.Warn => "提醒", AceVirtStatus.Fail => "未达标", _ => "无法确认" }}。{item.Detail}"
            + (item.Advice.Length > 0 ? "\n    " + item.Advice : "")))
            + (check.BoardInfo.Length > 0 ? "\n主板与固件：" + check.BoardInfo : "");
        HasFixableConflict = check.HasFixableConflict;
    }

    public void LoadSearchRoots()
    {
        try
        {
            // Read before clearing, so a failed read keeps the current list.
            var roots = AceGameSearchSettings.Read(_settingsPath);
            SearchRoots.Clear();
            foreach (var root in roots) SearchRoots.Add(root);
        }
        catch (Exception ex) { ResultText = "手动检索目录读取失败：" + ex.Message; }
    }

    /// <summary>Adds a search root; on success the page scans again so the new folder is read.</summary>
    public OperationResult AddSearchRoot(string root)
    {
        OperationResult result;
        // _canCommit lets the settings write be skipped once the page is left or suspended.
        try { result = AceGameSearchSettings.Add(root, default, _canCommit, _settingsPath); }
        catch (Exception ex) { result = OperationResult.Fail("未添加检索目录：" + ex.Message); }
        ResultText = result.Message;
        // The list is reloaded only when the root was added.
        if (result.Success) LoadSearchRoots();
        return result;
    }

    public void RemoveSearchRoot(string root)
    {
        try
        {
            AceGameSearchSettings.Remove(root, default, _canCommit, _settingsPath);
            ResultText = "已移除检索目录：" + root + "。重新扫描后生效。";
        }
        catch (Exception ex) { ResultText = "未移除检索目录：" + ex.Message; }
        // Reloaded after a failure too, so the list always mirrors the stored settings.
        LoadSearchRoots();
    }
}
