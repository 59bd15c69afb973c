using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using RaldeTix.Services;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The settings page's rules: what each choice writes, what refuses it, MCP access, game folders, factory reset and the update section.</summary>
public sealed class SettingsPageTests
{
    public SettingsPageTests()
    {
        AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
        // Every test starts from default settings.
        File.Delete(AppSettingsStore.DefaultPath);
    }

    private static SettingsViewModel Page(Action<ElementTheme>? applyTheme = null, params string[] automatic) =>
        new(null, applyTheme, () => automatic, () => false);

    [Fact]
    public async Task Each_choice_is_saved_at_once_and_a_new_page_reads_it_back()
    {
        var applied = new List<ElementTheme>();
        var page = Page(applied.Add);
        page.ThemeIndex = 2;
        page.CloseToTrayEnabled = true;
        page.ChannelIndex = 1;
        page.ServerIndex = (int)UpdateServer.Github;
        page.ModeIndex = 1;
        page.SelfHostedUrl = " http://127.0.0.1:8000/ ";
        page.EmergencyPolicyEnabled = true;
        // Out-of-range choices (no selection, an unknown value) change nothing.
        page.ThemeIndex = -1;
        page.ServerIndex = 7;

        Assert.Equal([ElementTheme.Dark], applied);
        Assert.Equal(UpdateServerPolicy.Description(UpdateServer.Github), page.ServerDescription);
        Assert.Equal(UpdateModePolicy.Description(UpdateMode.FullUpdate), page.ModeDescription);
        var saved = AppSettingsStore.Read();
        Assert.Equal((2, true, UpdateChannel.Internal, UpdateServer.Github, UpdateMode.FullUpdate, "http://127.0.0.1:8000/", true),
            (saved.Theme, saved.CloseToTrayEnabled, saved.UpdateChannel, saved.UpdateServer, saved.UpdateMode, saved.UpdateSelfHostedUrl, saved.EmergencyPolicyEnabled));
        var again = Page();
        Assert.Equal((2, true, 1, 1, 1, "http://127.0.0.1:8000/", true),
            (again.ThemeIndex, again.CloseToTrayEnabled, again.ChannelIndex, again.ServerIndex, again.ModeIndex, again.SelfHostedUrl, again.EmergencyPolicyEnabled));
        Assert.Equal("", page.Notice);

        // Turning the policies on checks at once; a copy that is not the installed one receives none.
        for (var i = 0; i < 100 && !page.EmergencyStatus.Contains("开发或解压运行实例"); i++) await Task.Delay(20);
        Assert.Contains("开发或解压运行实例", page.EmergencyStatus);
    }

    [Fact]
    public void A_choice_that_is_not_saved_keeps_the_saved_value_and_says_why()
    {
        var applied = new List<ElementTheme>();
        var page = Page(applied.Add);
        page.SelfHostedUrl = "ftp://127.0.0.1/";
        Assert.Equal("", page.SelfHostedUrl);
        Assert.Contains("http://", page.Notice);

        using (AppSettingsStore.BlockWritesForReset(AppSettingsStore.DefaultPath))
        {
            page.CloseToTrayEnabled = true;
            page.ThemeIndex = 1;
        }
        Assert.False(page.CloseToTrayEnabled);
        Assert.Equal(0, page.ThemeIndex);
        Assert.Empty(applied);
        Assert.Contains("恢复出厂设置期间暂停配置写入", page.Notice);
        Assert.False(AppSettingsStore.Read().CloseToTrayEnabled);

        page.CloseToTrayEnabled = true;
        Assert.True(AppSettingsStore.Read().CloseToTrayEnabled);
        Assert.False(page.NoticeOpen);
    }

    [Fact]
    public void Only_a_beta_build_shows_the_limited_test_notice()
    {
        Assert.Equal(Visibility.Visible, SettingsViewModel.LimitedTestVisibility("Beta0.9"));
        Assert.Equal(Visibility.Collapsed, SettingsViewModel.LimitedTestVisibility("Alpha0.935"));
        Assert.Equal(Visibility.Collapsed, SettingsViewModel.LimitedTestVisibility("1.0.0"));
    }

    [Fact]
    public async Task The_mcp_switch_goes_through_the_main_windows_host_and_is_refused_without_it()
    {
        var without = Page();
        await without.SetMcpAccessAsync(true);
        Assert.False(without.McpAccessEnabled);
        Assert.Contains("主窗口尚未就绪", without.Notice);

        await using var host = new AgentBridgeHost((_, _, _) => Task.FromResult(false), () => Task.CompletedTask);
        var page = new SettingsViewModel(host, null, () => [], () => false);
        await page.SetMcpAccessAsync(true);
        Assert.True(page.McpAccessEnabled);
        Assert.True(host.Enabled);
        await page.SetMcpAccessAsync(false);
        Assert.False(page.McpAccessEnabled);
        Assert.False(host.Enabled);
        Assert.Equal("", page.Notice);
    }

    [Fact]
    public async Task A_new_run_starts_with_mcp_access_off_after_the_last_run_turned_it_on()
    {
        await using (var last = new AgentBridgeHost((_, _, _) => Task.FromResult(false), () => Task.CompletedTask))
            await new SettingsViewModel(last, null, () => [], () => false).SetMcpAccessAsync(true);
        await using var host = new AgentBridgeHost((_, _, _) => Task.FromResult(false), () => Task.CompletedTask);
        Assert.False(host.Enabled);
        Assert.False(new SettingsViewModel(host, null, () => [], () => false).McpAccessEnabled);
    }

    [Fact]
    public async Task Game_folders_are_listed_by_source_and_only_manual_entries_are_removed()
    {
        var temp = Path.Combine(Path.GetTempPath(), "raldetix-roots-" + Guid.NewGuid().ToString("N"));
        string manual = Path.Combine(temp, "manual"), legacy = Path.Combine(temp, "legacy"), found = Path.Combine(temp, "found");
        AppSettingsStore.Update(s => { s.GameInstallRoots = [manual]; s.GameRootOverride = legacy; });
        var page = Page(null, found, manual);
        await page.LoadGameRootsAsync();
        Assert.Equal([manual + "（手动登记 / 自动识别）", legacy + "（旧手动指定）", found + "（自动识别）"], page.GameRoots);

        page.SelectedGameRoot = 2;
        Assert.False(page.CanRemoveGameRoot);
        await page.RemoveGameRootAsync();
        Assert.Equal(3, page.GameRoots.Count);

        page.SelectedGameRoot = 1;
        await page.RemoveGameRootAsync();
        Assert.Equal("", AppSettingsStore.Read().GameRootOverride);
        Assert.Equal(2, page.GameRoots.Count);

        await page.ClearGameRootsAsync();
        Assert.Empty(AppSettingsStore.Read().GameInstallRoots!);
        Assert.Equal([found + "（自动识别）", manual + "（自动识别）"], page.GameRoots);
        Assert.False(page.CanClearGameRoots);

        var none = Page();
        await none.LoadGameRootsAsync();
        Assert.Equal("未识别到三角洲安装目录。", none.GameRootsStatus);
    }

    [Fact]
    public async Task Factory_reset_writes_defaults_only_after_a_confirmed_recovery_and_pauses_writes_meanwhile()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raldetix-reset-" + Guid.NewGuid().ToString("N"))).FullName;
        var settings = Path.Combine(root, "settings.json");
        File.WriteAllText(settings, JsonSerializer.Serialize(new AppSettings { Theme = 2, CloseToTrayEnabled = true, FrameModeActive = true }));
        File.WriteAllText(Path.Combine(root, "procman-rules.json"), "{\"version\":1,\"rules\":[{\"name\":\"game.exe\"}]}");
        var page = Page();

        var refused = await page.FactoryResetAsync(root, () =>
        {
            Assert.Throws<InvalidOperationException>(() => AppSettingsStore.Update(settings, s => s.Theme = 1));
            return Task.FromResult(OperationResult.Fail("进程控制还原失败"));
        });
        Assert.False(refused);
        Assert.Contains("恢复尚未确认完成", page.ResetText);
        // Automation stays paused, the other choices and the rules stay, and writes go on again.
        var paused = AppSettingsStore.ReadRequired(settings);
        Assert.Equal((2, false, false), (paused.Theme, paused.CloseToTrayEnabled, paused.FrameModeActive));
        Assert.Contains("game.exe", File.ReadAllText(Path.Combine(root, "procman-rules.json")));
        AppSettingsStore.Update(settings, s => s.Theme = 2);

        Assert.True(await page.FactoryResetAsync(root, () => Task.FromResult(OperationResult.Ok("已还原"))));
        Assert.Equal(0, AppSettingsStore.ReadRequired(settings).Theme);
        Assert.DoesNotContain("game.exe", File.ReadAllText(Path.Combine(root, "procman-rules.json")));
        var backups = Directory.GetDirectories(Path.Combine(root, "factory-reset-backups"));
        Assert.Equal(2, backups.Length);
        Assert.All(backups, backup => Assert.True(File.Exists(Path.Combine(backup, "manifest.json"))));
        Assert.False(page.IsResetting);
    }

    [Fact]
    public async Task An_update_found_for_one_selection_is_not_installed_after_the_selection_changes()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"version\":\"999.0.0\"}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var settings = Page();
        settings.ServerIndex = (int)UpdateServer.SelfHosted;
        settings.SelfHostedUrl = $"http://127.0.0.1:{port}";

        var update = new UpdateViewModel();
        await update.CheckCommand.ExecuteAsync(null);
        Assert.Equal("/raldetix/public/manifest.json", await served);
        Assert.True(update.HasUpdate, update.StatusText);
        Assert.Equal("999.0.0", update.LatestVersionText);

        settings.ModeIndex = (int)UpdateMode.FullUpdate;
        await update.UpdateCommand.ExecuteAsync(null);
        Assert.False(update.HasUpdate);
        Assert.Contains("请重新检查更新", update.StatusText);
    }
}
