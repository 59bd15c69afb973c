using Microsoft.UI.Xaml.Controls;
using RaldeTix.Backend.Ace;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The ACE page's and the GPU spoof page's view models over a recorded backend.</summary>
public sealed class AceGpuSpoofPageTests
{
    private sealed class Backend
    {
        public readonly List<(string Command, object Args)> Calls = [];
        public readonly Dictionary<string, Func<BackendResult>> Answers = [];
        public Task<BackendResult> Invoke(string command, object args)
        {
            Calls.Add((command, args));
            return Task.FromResult(Answers[command]());
        }
        public IEnumerable<string> Commands => Calls.Select(c => c.Command);
    }

    private static readonly GameInstallationSelection One = new() { InventoryId = "id", Roots = [@"D:\Delta Force"] };
    private static readonly GameInstallationSelection All = new() { InventoryId = "id", Roots = [@"D:\Delta Force", @"E:\Delta Force"], AllInstallations = true, SharedCleanupConfirmed = true };

    private static AceCoreCheckResult Check(AceCoreCheckLevel level, int cores, string[] aceDirectories, bool scanned = false) => new()
    {
        Level = level, SysCount = cores, Files = [.. Enumerable.Range(1, cores).Select(i => $"· Drivers\\ACE-CORE{i}.sys")],
        Summary = "summary-" + level, Advice = "advice",
        Games = [.. aceDirectories.Select(d => new AceGameInstallation { Name = "三角洲行动", InstallDirectory = @"D:\Delta Force", Source = "软件已识别的三角洲", AceDirectories = [d] })],
        DiskScan = scanned ? new AceDiskScanSummary { RootCount = 2, CompletedRoots = 1, DirectoriesVisited = 40, Cancelled = true } : null,
    };

    private static AceViewModel Ace(Backend backend, Func<bool>? canCommit = null, string? settings = null)
        => new((command, args, _) => backend.Invoke(command, args), canCommit ?? (() => true), settings);

    [Fact]
    public async Task Ace_checks_send_the_selection_and_the_result_decides_what_can_be_cleaned()
    {
        var backend = new Backend();
        var vm = Ace(backend);
        Assert.False(vm.CanClean || vm.CanCleanCore);

        backend.Answers["ace.scan"] = () => BackendResult.Ok("ace.scan", "s", Check(AceCoreCheckLevel.Suspicious, 3, [@"D:\Delta Force\Win64\AntiCheatExpert"], scanned: true));
        await vm.ScanAsync(All);
        Assert.Equal("ace.scan", backend.Calls[0].Command);
        Assert.Same(All, Assert.IsType<GameInstallationArgs>(backend.Calls[0].Args).Selection);
        Assert.Equal(("summary-Suspicious", InfoBarSeverity.Warning), (vm.StatusText, vm.StatusSeverity));
        Assert.True(vm.CanClean && vm.CanCleanCore);
        Assert.Contains(@"Win64\AntiCheatExpert", vm.GamesText);
        Assert.Contains("多于已识别的 1 个游戏", vm.CoreFilesText);
        Assert.Contains("扫描已中止", vm.DiskScanText);

        // Local ACE folders only: the game folders can go, the shared drivers cannot.
        backend.Answers["ace.core"] = () => BackendResult.Ok("ace.core", "c", Check(AceCoreCheckLevel.Unconfirmed, 0, [@"D:\Delta Force\AntiCheatExpert"]));
        await vm.CheckCoreAsync(One);
        Assert.Equal("ace.core", backend.Calls[1].Command);
        Assert.True(vm.CanClean);
        Assert.False(vm.CanCleanCore);
        Assert.Equal("", vm.DiskScanText);

        // A blocked check (the game started) and one that read nothing give no targets to clean.
        backend.Answers["ace.core"] = () => BackendResult.Ok("ace.core", "c", Check(AceCoreCheckLevel.Blocked, 2, ["x"]));
        await vm.CheckCoreAsync(One);
        Assert.False(vm.CanClean || vm.CanCleanCore);
        backend.Answers["ace.core"] = () => BackendResult.Cancelled("ace.core", "已取消");
        await vm.CheckCoreAsync(One);
        Assert.Equal(("ACE 检测未完成：已取消", InfoBarSeverity.Error), (vm.StatusText, vm.StatusSeverity));
        backend.Answers["ace.core"] = () => throw new InvalidOperationException("栏目已离开");
        await vm.CheckCoreAsync(One);
        Assert.Contains("栏目已离开", vm.StatusText);
        Assert.True(vm.CanScan);
    }

    [Fact]
    public async Task Ace_cleanups_are_read_with_AceCleanupResults_and_checked_again_under_their_selection()
    {
        var backend = new Backend();
        var vm = Ace(backend);
        backend.Answers["ace.scan"] = () => BackendResult.Ok("ace.scan", "s", Check(AceCoreCheckLevel.Check, 2, ["a", "b"]));
        await vm.ScanAsync(All);
        Assert.Contains("共享 ACE-CORE 驱动文件（2 个）也会删除", vm.CleanPrompt(All));
        Assert.Contains("本次保留", vm.CleanPrompt(One));

        var failed = new OperationResult { Success = false, IsPartial = true, Message = "已删除 1/2 个 ACE 组件。" };
        backend.Answers["ace.clean"] = () => BackendResult.PartialResult("ace.clean", failed.Message, [new("a", "ok", "已删除：a")], failed);
        backend.Answers["ace.core"] = () => BackendResult.Ok("ace.core", "c", Check(AceCoreCheckLevel.Unconfirmed, 0, ["b"]));
        var result = await vm.CleanAsync(One);
        Assert.Equal(["ace.scan", "ace.clean", "ace.core"], backend.Commands);
        Assert.All(backend.Calls.Skip(1), c => Assert.Same(One, ((GameInstallationArgs)c.Args).Selection));
        Assert.True(result is { Success: false, IsPartial: true });
        Assert.Contains("仅部分完成", vm.ResultText);
        Assert.Contains("已删除：a", vm.ResultText);
        Assert.Equal("summary-Unconfirmed", vm.StatusText);

        // The shared-only cleanup refused by the backend is a failure that names the reason.
        backend.Answers["ace.core.clean"] = () => BackendResult.Failed("ace.core.clean", "ACE-CORE 由所有游戏共享，请选择全部目录并确认共享清理。");
        var refused = await vm.CleanCoreAsync(One);
        Assert.Equal("ace.core.clean", backend.Calls[3].Command);
        Assert.False(refused.Success);
        Assert.StartsWith("ACE-CORE 由所有游戏共享", vm.ResultText);
    }

    [Fact]
    public async Task Ace_virtualization_check_shows_each_item_and_offers_the_system_page_for_a_fixable_conflict()
    {
        var backend = new Backend();
        var vm = Ace(backend);
        var check = AceVirtualizationCheck.Evaluate(true, false, false, true, 2, [2u], "ASUS X670");
        backend.Answers["ace.vircheck"] = () => BackendResult.Ok("ace.vircheck", check.OverallSummary, check);
        await vm.CheckVirtualizationAsync();
        Assert.Equal("ace.vircheck", backend.Calls.Single().Command);
        Assert.Equal((check.OverallSummary, InfoBarSeverity.Error, true), (vm.VirtualizationSummary, vm.VirtualizationSeverity, vm.HasFixableConflict));
        // The hypervisor holds the virtualization, so the hardware items pass; the system items fail.
        Assert.Contains("处理器虚拟化扩展：通过", vm.VirtualizationText);
        Assert.Contains("内存完整性（HVCI）：未达标", vm.VirtualizationText);
        Assert.Contains("主板与固件：ASUS X670", vm.VirtualizationText);

        var unknown = AceVirtualizationCheck.Evaluate(false, true, true, null, 0, [], "");
        backend.Answers["ace.vircheck"] = () => BackendResult.Ok("ace.vircheck", "", unknown);
        await vm.CheckVirtualizationAsync();
        Assert.Equal((InfoBarSeverity.Warning, false), (vm.VirtualizationSeverity, vm.HasFixableConflict));

        backend.Answers["ace.vircheck"] = () => BackendResult.Failed("ace.vircheck", "WMI 不可用");
        await vm.CheckVirtualizationAsync();
        Assert.Equal(InfoBarSeverity.Error, vm.VirtualizationSeverity);
        Assert.Contains("WMI 不可用", vm.VirtualizationSummary);
        Assert.Equal("", vm.VirtualizationText);
    }

    [Fact]
    public void Ace_search_roots_are_kept_in_the_settings_and_not_changed_once_the_page_is_left()
    {
        var dir = Directory.CreateTempSubdirectory("ace-roots-").FullName;
        var settings = Path.Combine(dir, "settings.json");
        var available = true;
        var vm = Ace(new Backend(), () => available, settings);
        vm.LoadSearchRoots();
        Assert.Empty(vm.SearchRoots);

        Assert.True(vm.AddSearchRoot(Path.Combine(dir, "Games") + Path.DirectorySeparatorChar).Success);
        Assert.True(vm.AddSearchRoot(Path.Combine(dir, "Games")).Success);
        Assert.Equal([Path.Combine(dir, "Games")], vm.SearchRoots);
        Assert.Contains("已在检索列表中", vm.ResultText);
        Assert.False(vm.AddSearchRoot("Games").Success);

        available = false;
        Assert.False(vm.AddSearchRoot(Path.Combine(dir, "Other")).Success);
        vm.RemoveSearchRoot(Path.Combine(dir, "Games"));
        Assert.Contains("已离开 ACE 栏目", vm.ResultText);
        Assert.Equal([Path.Combine(dir, "Games")], AceGameSearchSettings.Read(settings));

        available = true;
        vm.RemoveSearchRoot(Path.Combine(dir, "Games"));
        Assert.Empty(vm.SearchRoots);
        Assert.Empty(AceGameSearchSettings.Read(settings));
    }

    private static Backend Gpu(GpuSpoofStatus status, GpuSpoofWatch watch)
    {
        var backend = new Backend();
        backend.Answers["gpu.spoof.status"] = () => BackendResult.Ok("gpu.spoof.status", status.Detail, status);
        backend.Answers["gpu.watch.evaluate"] = () => BackendResult.Ok("gpu.watch.evaluate", watch.Detail, watch);
        return backend;
    }

    private const string Key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

    [Fact]
    public async Task Spoof_page_reads_status_and_watch_and_enables_by_adapter_model_and_backup()
    {
        var backend = Gpu(new(true, Key, "NVIDIA GeForce RTX 3060", null, false, "未伪装"), new(false, false, "没有生效中的显卡伪装。"));
        var vm = new GpuSpoofViewModel(backend.Invoke);
        await vm.LoadAsync();
        Assert.Equal(["gpu.spoof.status", "gpu.watch.evaluate"], backend.Commands);
        Assert.Equal(("NVIDIA GeForce RTX 3060", InfoBarSeverity.Success, InfoBarSeverity.Informational), (vm.CurrentName, vm.StatusSeverity, vm.WatchSeverity));
        Assert.True(vm.CanReload);
        Assert.False(vm.CanRestore || vm.CanApply);
        vm.Model = "NVIDIA GeForce RTX 4090";
        Assert.True(vm.CanApply);
        vm.Model = "RTX %s";
        Assert.False(vm.CanApply);
        Assert.StartsWith("显卡型号须为", vm.ModelError);
        Assert.Null(await vm.PreviewAsync());
        Assert.Equal(2, backend.Calls.Count);

        // A recorded spoof whose name went back has lapsed; its backup can still be restored.
        backend = Gpu(new(true, Key, "NVIDIA GeForce RTX 3060", "NVIDIA GeForce RTX 3060", false, "未伪装"), new(true, false, "伪装已失效"));
        vm = new GpuSpoofViewModel(backend.Invoke) { Model = "NVIDIA GeForce RTX 4090" };
        await vm.LoadAsync();
        Assert.Equal(InfoBarSeverity.Warning, vm.WatchSeverity);
        Assert.True(vm.CanRestore && vm.CanApply);

        backend = Gpu(new(false, "", "", null, false, "未检测到可伪装的 NVIDIA 显卡驱动项。"), new(false, false, ""));
        vm = new GpuSpoofViewModel(backend.Invoke) { Model = "NVIDIA GeForce RTX 4090" };
        await vm.LoadAsync();
        Assert.Equal(InfoBarSeverity.Warning, vm.StatusSeverity);
        Assert.False(vm.CanApply || vm.CanReload || vm.CanRestore);
    }

    [Fact]
    public async Task Spoof_apply_writes_the_previewed_model_and_reads_an_unconfirmed_write()
    {
        var backend = Gpu(new(true, Key, "NVIDIA GeForce RTX 3060", null, false, "未伪装"), new(false, false, ""));
        var vm = new GpuSpoofViewModel(backend.Invoke);
        Assert.False((await vm.ApplyAsync()).Success);
        await vm.LoadAsync();
        backend.Answers["gpu.spoof.driver-name.preview"] = () => BackendResult.Ok("p", "d",
            new GpuSpoofStatus(true, Key, "NVIDIA GeForce RTX 3060", null, false, "将把驱动名称改为", "NVIDIA GeForce RTX 4090"));
        vm.Model = "  NVIDIA GeForce RTX 4090 ";
        Assert.Equal("NVIDIA GeForce RTX 4090", (await vm.PreviewAsync())!.Target);
        Assert.Equal("NVIDIA GeForce RTX 4090", ((GpuSpoofArgs)backend.Calls[^1].Args).Model);

        // The box changed after the confirmation: the confirmed target is written.
        vm.Model = "Other";
        var unknown = new OperationResult { OutcomeUnknown = true, Message = "驱动名称回读与目标不符，请刷新核对。" };
        backend.Answers["gpu.spoof.apply"] = () => BackendResult.PartialResult("gpu.spoof.apply", unknown.Message, [], unknown, pendingRestore: true);
        var result = await vm.ApplyAsync();
        Assert.Equal(("gpu.spoof.apply", "NVIDIA GeForce RTX 4090"), (backend.Calls[^3].Command, ((GpuSpoofArgs)backend.Calls[^3].Args).Model));
        Assert.True(result is { Success: false, OutcomeUnknown: true });
        Assert.Equal(unknown.Message, vm.ResultText);
        // The state is read again, and the preview is spent.
        Assert.Equal(["gpu.spoof.status", "gpu.watch.evaluate"], backend.Commands.TakeLast(2));
        Assert.False((await vm.ApplyAsync()).Success);
    }

    [Fact]
    public async Task Spoof_reload_and_restores_send_their_commands_and_keep_a_reboot_notice()
    {
        var backend = Gpu(new(true, Key, "RTX 4090", "RTX 3060", true, "已伪装"), new(true, true, "伪装仍然成立"));
        var vm = new GpuSpoofViewModel(backend.Invoke);
        await vm.LoadAsync();
        backend.Answers["gpu.spoof.reload"] = () => BackendResult.Ok("gpu.spoof.reload", "m", OperationResult.Ok("驱动需重启电脑后完成重新加载。", requiresReboot: true));
        backend.Answers["gpu.spoof.driver-name.restore"] = () => BackendResult.Failed("gpu.spoof.driver-name.restore", "备份无法读取");
        backend.Answers["gpu.spoof.restore"] = () => BackendResult.Ok("gpu.spoof.restore", "m", OperationResult.Ok("已恢复原型号「RTX 3060」。"));

        Assert.True((await vm.ReloadAsync()).RequiresReboot);
        Assert.True(vm.RebootRequired);
        var name = await vm.RestoreNameAsync();
        Assert.Equal((false, "恢复驱动名称未完成：备份无法读取"), (name.Success, name.Message));
        Assert.True((await vm.RestoreAsync()).Success);
        Assert.True(vm.RebootRequired);
        Assert.Equal(["gpu.spoof.reload", "gpu.spoof.driver-name.restore", "gpu.spoof.restore"],
            backend.Commands.Where(c => c is not ("gpu.spoof.status" or "gpu.watch.evaluate")));
    }
}
