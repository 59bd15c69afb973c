using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The main window's route table and navigation through PageBackendSessions, and the shell's start rules.</summary>
public sealed class AppShellTests
{
    [Fact]
    public void Routes_CoverEveryTagThePagesUseAndEveryLeasedRoute()
    {
        string[] tags = ["dashboard", "frame", "shader", "system"];
        foreach (var route in tags.Concat(PageBackendSessionManager.Restricted).Append("nvsettings"))
            Assert.True(AppShellVm.Enabled(route), route);
        Assert.False(AppShellVm.Enabled("nosuchpage"));
        // Each route takes a lease exactly when PageBackendSessions gives it one.
        foreach (var route in AppShellVm.Routes)
        {
            var sessions = new PageBackendSessionManager();
            new AppShellVm(sessions, run => run()).Enter(route);
            Assert.Equal(PageBackendSessionManager.Restricted.Contains(route) || route == "nvsettings" ? route : null, sessions.Current?.Route);
        }
    }

    [Fact]
    public async Task Enter_TakesARestrictedLeaseKeepsItForSubPagesAndReleasesItOnLeaving()
    {
        var sessions = new PageBackendSessionManager();
        var shell = new AppShellVm(sessions, run => run());
        var notices = 0;
        shell.PropertyChanged += (_, e) => notices += e.PropertyName == nameof(AppShellVm.SessionNotice) ? 1 : 0;

        Assert.True(shell.Enter("system"));
        var system = sessions.Current!;
        // No game reading yet: the restricted page is held back and the shell says why.
        Assert.False(system.IsAvailable);
        Assert.True(shell.SessionHeld);
        sessions.ObserveDelta(false);
        Assert.True(system.IsAvailable);
        Assert.Equal("", shell.SessionNotice);
        Assert.True(notices >= 2);

        // A page the route's page opens (no route of its own) and the same route keep the lease.
        Assert.False(shell.Enter(null));
        Assert.False(shell.Enter("system"));
        Assert.Same(system, sessions.Current);
        Assert.Equal("system", shell.Route);

        Assert.True(shell.Enter("nvsettings"));
        Assert.False(system.IsAvailable);
        await system.Stopping;
        // nvsettings has a lease but is not restricted: a running game does not hold it back.
        sessions.ObserveDelta(true);
        Assert.True(sessions.Current!.IsAvailable);

        Assert.True(shell.Enter("shader"));
        Assert.False(sessions.Current!.IsAvailable);
        Assert.Equal(sessions.Current.Status, shell.SessionNotice);
        shell.Enter("dashboard");
        Assert.Null(sessions.Current);
        Assert.False(shell.SessionHeld);
    }

    [Fact]
    public void StartsHidden_OnlyForALogonStartWithTrayAndNothingWaitingForTheUser()
    {
        string[] logon = ["RaldeTix.exe", StartupPresentation.LogonArgument];
        var tray = new AppSettings { CloseToTrayEnabled = true };
        Assert.True(AppShellVm.StartsHidden(logon, tray, []));
        Assert.False(AppShellVm.StartsHidden(["RaldeTix.exe"], tray, []));
        Assert.False(AppShellVm.StartsHidden(logon, new AppSettings(), []));
        Assert.False(AppShellVm.StartsHidden(logon, tray, ["cpuframe"]));
        Assert.False(AppShellVm.StartsHidden(logon, new AppSettings { CloseToTrayEnabled = true, FrameStartupRecoveryPending = true }, []));
    }

    [Fact]
    public void GameVersionGuide_TellsSteamAndLauncherInstallsApart()
    {
        var guide = AppShellVm.GameVersionGuide([@"D:\Steam\steamapps\common\Delta Force", @"D:\Games\Delta Force"]);
        Assert.Contains(@"D:\Steam\steamapps\common\Delta Force（Steam 版）", guide);
        Assert.Contains(@"D:\Games\Delta Force（启动器版）", guide);
        Assert.Contains("未识别到三角洲安装目录", AppShellVm.GameVersionGuide([]));
    }
}
