/*
 * Code-behind for a WinUI page that runs C++ runtime repair, uninstall, install, forced DLL
 * replacement, non-C++ file repair and the installer-interception guard. The view model does the
 * actual work; this class builds the confirmation and result dialogs around it. Most repair
 * handlers follow the same order: set RepairIsBusy, publish a fresh CancellationTokenSource in
 * _repairCancellation, preview, optionally choose an environment and deal with processes using
 * runtime files, preview again, confirm, run with the preview fingerprint, show the result, then
 * clear busy state and reload guard status in finally. _startupExitPending suppresses those
 * reloads once the app is exiting for advanced startup, and _guardToggleHandling keeps the guard
 * handlers from re-entering.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Windows.Storage;
using Windows.System;

namespace RaldeTix.Views;

/// <summary>运行库页面：检测与修复 C++ 运行库，管理运行库安装器拦截</summary>
public sealed partial class RuntimePage : Page
{
    /// <summary>
    /// Lease captured once, when the page is constructed, from the current backend session. Every
    /// dialog on this page is shown with it, so all of them use the same owner for the page's
    /// lifetime.
    /// </summary>
    private readonly PageBackendLease _pageOwner = PageBackendSessions.Manager.Current;
    /// <summary>UI 状态与命令入口</summary>
    public RuntimeViewModel ViewModel { get; } = RuntimeViewModel.Current;
    /// <summary>
    /// Keeps the RetainedLease returned by a successful advanced-startup request, so it stays
    /// referenced while the window exits for deployment. Nothing in this class disposes it.
    /// </summary>
    private IDisposable? _startupHandover;
    /// <summary>
    /// Set only just before ExitForDeployment is called. Once true, the finally blocks skip
    /// LoadGuardAsync, and the catch in ChooseRuntimeEnvironmentAsync no longer cancels the
    /// deployment preparation.
    /// </summary>
    private bool _startupExitPending;
    /// <summary>
    /// Re-entry flag shared by GuardToggle_Toggled and CleanupGuard_Click. Writing toggle.IsOn
    /// inside the handler raises Toggled again; this flag makes that nested call return at once,
    /// and it also blocks a toggle while a forced cleanup runs.
    /// </summary>
    private bool _guardToggleHandling;
    /// <summary>
    /// Source of the repair that is running now, or null. Each handler creates its own source in a
    /// using scope, stores it here, and nulls it in finally, so CancelRepair_Click only reaches the
    /// operation that is still in progress.
    /// </summary>
    private CancellationTokenSource? _repairCancellation;
    /// <summary>
    /// True between Loaded and Unloaded, so repeated Loaded events during one visit start the
    /// driver check only once.
    /// </summary>
    private bool _baselinePageLoaded;
    /// <summary>
    /// Bumped on every load and every unload. An awaited driver read compares its captured value
    /// before applying its result. Example: a load captures 1, Unloaded makes it 2, and the read
    /// then finishes; 1 != 2, so the result is dropped.
    /// </summary>
    private int _baselineReadGeneration;

    public RuntimePage()
    {
        // Throws before InitializeComponent, so the page cannot be constructed at all in a build
        // where the runtime UI is disabled.
        if (!ReleaseFeatures.RuntimeUiEnabled) throw new InvalidOperationException("此测试版未开放运行库，请更新到完整版。");
        InitializeComponent();
        Loaded += RuntimePage_Loaded;
        Unloaded += RuntimePage_Unloaded;
        // Fire-and-forget guard load. The task is discarded, so any exception from it is not
        // observed here; later handlers reload the guard state again.
        _ = ViewModel.LoadGuardAsync();
    }

    private async void RuntimePage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_baselinePageLoaded) return;
        _baselinePageLoaded = true;
        // Pre-increment, so this load's generation differs from the value left behind by any
        // earlier load or unload.
        int generation = ++_baselineReadGeneration;
        // BeginBaselineDriverCheck is called before the await and CompleteBaselineDriverCheck
        // after it. Every path that is still current therefore reaches the completing call,
        // including a failed read.
        ViewModel.BeginBaselineDriverCheck();
        NvidiaDriverSeriesStatus driver;
        try { driver = await NvidiaDriverSeriesInspection.ReadAsync(); }
        catch (Exception ex) { Log.Warn("运行库基线：显卡驱动检查失败：" + ex.Message); driver = new NvidiaDriverSeriesStatus(false, true); }
        // Drops the result if the page was unloaded during the await, or if it was unloaded and
        // loaded again so that a newer read now owns the check.
        if (!_baselinePageLoaded || generation != _baselineReadGeneration) return;
        ViewModel.CompleteBaselineDriverCheck(driver.Has596Series, driver.DriverUnknown);
    }

    private void RuntimePage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Clearing the flag lets the next Loaded start a fresh check. The generation bump
        // invalidates any read still awaiting.
        _baselinePageLoaded = false;
        _baselineReadGeneration++;
    }

    /// <summary>Lists the processes using runtime files and lets the user close them before a repair.</summary>
    private async Task<bool> HandleRuntimeFileUseAsync(CancellationToken token, RuntimeFileUseScope scope = RuntimeFileUseScope.Vc14)
    {
        // Message from the last close attempt. It is shown in the next round's dialog so the user
        // can see what the previous request achieved before rescanning.
        string lastResult = "";
        // Each pass rescans and rebuilds the dialog from scratch. The loop ends only by returning
        // true (continue the repair) or false (user cancelled), or by a cancellation exception
        // from the token checks.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            ViewModel.RepairStatusText = scope == RuntimeFileUseScope.AllCpp ? "正在检测 C++ 2005–2013 / 14.x 共享文件的进程占用…" : "正在检测 C++ 14.x 系统文件的进程占用…";
            RuntimeFileUseScan scan = await ViewModel.ScanFileUseAsync(token, scope);
            // noOwners means the scan succeeded and found nobody. A failed scan is never treated
            // as "no owners", even when its process list is empty.
            bool noOwners = scan.Success && scan.Processes.Count == 0;
            var selected = new List<RuntimeFileUseProcess>();
            bool refreshRequested = false;
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(FileUseText(noOwners
                ? "本次检测未发现正在使用这些共享运行库文件的进程。请仍先保存工作、关闭游戏，再确认继续修复；也可以重新检测。"
                : "下列程序正在使用本次修复范围内的 C++ 文件，但不一定阻止安装。请先保存工作，再选择程序请求正常退出；也可跳过本工具的占用处理。继续修复后，安装器可能自行关闭使用中的应用或要求重启。"));
            panel.Children.Add(FileUseText(scan.Message));
            if (lastResult.Length > 0) panel.Children.Add(FileUseText("上次处理结果：\n" + lastResult));
            // This hint TextBlock is also updated by the checkbox handlers below, so the current
            // selection count and the 16-item cap message appear inside the open dialog.
            TextBlock selectionHint = FileUseText(noOwners ? "未选择或结束任何进程。" : "请选择要退出的程序，默认不选中任何进程（每次最多 16 个）。");
            panel.Children.Add(selectionHint);
            // Button roles depend on the scan. No owners: Primary continues the repair and there
            // is no Secondary. Owners found: Primary requests exit and is disabled until something
            // is selected; Secondary skips. Scan failed: Primary rescans and is enabled. Close
            // always cancels the repair.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = noOwners ? "运行库占用检测完成" : scan.Success ? "检测到运行库文件被使用" : "运行库文件占用尚未确认",
                PrimaryButtonText = noOwners ? "继续修复" : scan.Success ? "请求退出所选进程" : "重新检测",
                SecondaryButtonText = noOwners ? "" : "跳过占用处理，继续",
                CloseButtonText = "取消修复",
                DefaultButton = ContentDialogButton.Close,
                IsPrimaryButtonEnabled = noOwners || !scan.Success
            };
            // The manual "rescan" button is offered only after a successful scan. It hides the
            // dialog and sets a flag, because the dialog result of a Hide call cannot be told
            // apart from Close.
            if (scan.Success)
            {
                var refresh = new Button { Content = "已手动退出程序，重新检测" };
                refresh.Click += (_, _) =>
                {
                    refreshRequested = true;
                    dialog.Hide();
                };
                panel.Children.Add(refresh);
            }
            // Processes that can be closed come first, then those needing manual handling; within
            // each group they are sorted by name, ignoring case. Example: [b.exe protected, A.exe
            // closable, c.exe closable] shows as A.exe, c.exe, b.exe.
            foreach (RuntimeFileUseProcess process in scan.Processes.OrderBy(p => !p.CanClose).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                var info = new StackPanel { Spacing = 3 };
                info.Children.Add(FileUseText(process.Name + " · PID " + process.Pid));
                info.Children.Add(FileUseText(process.ImagePath.Length > 0 ? process.ImagePath : "进程路径未确认"));
                // Protected processes are shown with their reason but get no checkbox, so they can
                // never enter the selected list or a close request.
                if (!process.CanClose)
                {
                    info.Children.Add(FileUseText("需手动处理：" + process.ProtectionReason));
                    panel.Children.Add(info);
                    continue;
                }
                var choice = new CheckBox { Content = info, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                // Gives the checkbox an accessible name with process name and PID, since its
                // visual content is a nested panel rather than plain text.
                AutomationProperties.SetName(choice, "选择退出 " + process.Name + "，PID " + process.Pid);
                choice.Checked += (_, _) =>
                {
                    // Caps the selection at 16. A seventeenth check is undone right away, and
                    // because the process is not added the list stays at 16. Unchecking that box
                    // afterwards calls Remove on a process that is not in the list, which leaves
                    // the count unchanged.
                    if (selected.Count >= 16)
                    {
                        choice.IsChecked = false;
                        selectionHint.Text = "每次最多选择 16 个程序，请分批处理。";
                        return;
                    }
                    selected.Add(process);
                    // The Primary button's enabled state follows the selection count, so with
                    // owners present "request exit" can only be pressed with at least one process
                    // chosen.
                    dialog.IsPrimaryButtonEnabled = selected.Count > 0;
                    selectionHint.Text = "已选择 " + selected.Count + " 个程序，将先请求正常退出。";
                };
                choice.Unchecked += (_, _) =>
                {
                    selected.Remove(process);
                    dialog.IsPrimaryButtonEnabled = selected.Count > 0;
                    selectionHint.Text = "已选择 " + selected.Count + " 个程序，将先请求正常退出。";
                };
                panel.Children.Add(choice);
            }
            // The panel is wrapped in a scroller capped at 420 pixels, so a long process list does
            // not grow the dialog past the window.
            dialog.Content = new ScrollViewer { MaxHeight = 420, Content = panel };
            ContentDialogResult answer = await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner);
            // Checked first: a manual rescan hides the dialog, and that must restart the loop
            // rather than be read as a cancel.
            if (refreshRequested) continue;
            // Skip returns true, so the repair continues without this tool closing anything.
            if (answer == ContentDialogResult.Secondary) return true;
            // Any other result besides Primary (Close or None) cancels the whole repair and
            // reports that nothing was ended.
            if (answer != ContentDialogResult.Primary)
            {
                ViewModel.RepairStatusText = "已取消修复；未继续结束进程或操作运行库。";
                return false;
            }
            // On a failed scan Primary means "rescan", so the loop simply repeats.
            if (!scan.Success) continue;
            // With no owners Primary means "continue repair". Nothing needs closing.
            if (noOwners) return true;

            token.ThrowIfCancellationRequested();
            ViewModel.RepairStatusText = "正在请求所选程序正常退出，请处理可能出现的保存提示…";
            // The close request carries the snapshot id of the scan the user saw, together with
            // the chosen PIDs, so the backend can act against that snapshot.
            RuntimeFileUseCloseResult closed = await ViewModel.CloseFileUseAsync(new RuntimeFileUseCloseArgs
            {
                SnapshotId = scan.SnapshotId,
                ProcessIds = selected.Select(p => p.Pid).ToList(),
                Confirmed = true
            }, token);
            lastResult = closed.Message;
            ViewModel.RepairStatusText = closed.Message;
            // PIDs reported as "still-running" after the polite exit request. If there are none,
            // the loop rescans, and the next dialog shows lastResult.
            HashSet<int> pending = closed.Actions.Where(a => a.Status == "still-running").Select(a => a.Pid).ToHashSet();
            if (pending.Count == 0) continue;
            // Rescans before offering a forced kill, so the force step is decided against fresh
            // process data rather than the first snapshot.
            RuntimeFileUseScan refreshed = await ViewModel.ScanFileUseAsync(token, scope);
            if (!refreshed.Success) continue;
            // A forced target must still be closable, still pending, and match a selected process
            // on PID, start time and image path (path ignoring case). Example: PID 4242 selected
            // with start time T1 now belongs to a process started at T2; it is left out, so a
            // reused PID is never forced.
            RuntimeFileUseProcess[] forceTargets = refreshed.Processes
                .Where(p => p.CanClose && pending.Contains(p.Pid) && selected.Any(old =>
                    old.Pid == p.Pid && old.StartFileTime == p.StartFileTime && old.ImagePath.Equals(p.ImagePath, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // If nothing passes that match, the force dialog is skipped and the loop rescans.
            if (forceTargets.Length == 0) continue;
            var force = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "这些程序尚未退出，是否强制结束？",
                Content = new ScrollViewer
                {
                    MaxHeight = 420,
                    Content = FileUseText("请先保存工作。强制结束会立即终止下列程序，未保存的内容可能丢失；正常退出时的保存提示也会被中断。\n\n" +
                        string.Join("\n\n", forceTargets.Select(p => p.Name + " · PID " + p.Pid + "\n" + p.ImagePath)) +
                        "\n\n仅操作本次列出的进程。结束后会重新检测文件占用，再由你确认运行库修复。")
                },
                PrimaryButtonText = "强制结束这些进程",
                CloseButtonText = "保留进程并返回",
                DefaultButton = ContentDialogButton.Close
            };
            // Declining the force dialog keeps the processes and goes back to the rescan, not out
            // of the repair.
            if (await force.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) continue;
            token.ThrowIfCancellationRequested();
            ViewModel.RepairStatusText = "正在结束本次确认的进程，并重新核对退出结果…";
            // The forced close uses the refreshed snapshot id, since forceTargets came from that
            // scan. Force and ForceConfirmed are set only on this path.
            RuntimeFileUseCloseResult forced = await ViewModel.CloseFileUseAsync(new RuntimeFileUseCloseArgs
            {
                SnapshotId = refreshed.SnapshotId,
                ProcessIds = forceTargets.Select(p => p.Pid).ToList(),
                Confirmed = true,
                Force = true,
                ForceConfirmed = true
            }, token);
            // The forced result becomes lastResult. The loop then rescans, so the user confirms
            // the repair against the state after the kill.
            lastResult = forced.Message;
            ViewModel.RepairStatusText = forced.Message;
        }
    }

    /// <summary>
    /// Shared helper for wrapped text blocks in the file-use and safe-mode guide dialogs.
    /// </summary>
    private static TextBlock FileUseText(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

    /// <summary>Opens the Windows installed apps settings.</summary>
    private async void OpenInstalledApps_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A false return from LaunchUriAsync is turned into an IOException, so a refused
            // launch and a thrown error both end in the same error dialog.
            if (!await Launcher.LaunchUriAsync(new Uri("ms-settings:appsfeatures")))
                throw new IOException("无法打开系统设置，请手动打开 Windows 设置 → 应用 → 已安装的应用。");
        }
        catch (Exception ex)
        {
            await ShowRuntimeExceptionAsync(ex);
        }
    }

    /// <summary>Opens the folder holding the bundled packages of the selected baseline.</summary>
    private async void OpenBaselineFolder_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while baseline actions are unavailable, matching the gate on the baseline
        // repair buttons.
        if (!ViewModel.CanUseBaselineActions) return;
        try
        {
            Vc14Baseline baseline = ViewModel.SelectedBaseline;
            // The folder is Assets under the app directory plus "Vc14Baseline" followed by the
            // baseline's display text.
            string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Vc14Baseline" + Vc14BaselineOption.Display(baseline));
            // Both the x64 and the x86 redistributable must be present before the folder is
            // opened. A half-filled folder is reported as an error instead of being shown.
            if (!File.Exists(Path.Combine(folder, "vc_redist.x64.exe")) || !File.Exists(Path.Combine(folder, "vc_redist.x86.exe")))
                throw new IOException("当前程序目录缺少完整的 " + Vc14BaselineOption.Display(baseline) + " 双架构原包，请使用完整安装包恢复文件后重试。");
            StorageFolder storage = await StorageFolder.GetFolderFromPathAsync(folder);
            if (!await Launcher.LaunchFolderAsync(storage))
                throw new IOException("无法打开原包文件夹：" + folder);
        }
        catch (Exception ex)
        {
            await ShowRuntimeExceptionAsync(ex);
        }
    }

    /// <summary>Backs up and removes stale C++ 14.x display registrations.</summary>
    private async void CleanupRegistrations_Click(object sender, RoutedEventArgs e)
    {
        // Returns without a message if cleanup is disabled or another repair holds RepairIsBusy.
        if (!ViewModel.GuardCleanupEnabled || ViewModel.RepairIsBusy) return;
        ViewModel.RepairIsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _repairCancellation = cancellation;
        try
        {
            ViewModel.RepairStatusText = "正在核对旧显示登记与 Windows Installer 产品状态…";
            // Previews cleanup mode with allowTemporary false. Its Fingerprint is what the actual
            // cleanup call receives later.
            Vc14ReinstallPreview preview = await ViewModel.PreviewRepairAsync(Vc14RepairMode.CleanupRegistrations, false);
            // A blocked preview only sets the status text to its blocker; the finally block still
            // clears busy state and reloads the guard.
            if (!preview.CanRepair) { ViewModel.RepairStatusText = preview.Blocker; return; }
            // Each planned removal lists its name, then hive, registry view and key, so the user
            // sees exactly which keys the confirmed cleanup targets.
            string message = "仅清理以下已确认失效的 C++ 14.x 显示登记，每项先备份再删除。已安装的运行库保留，无需重新卸载或安装，也不会修改系统 DLL、注册表权限或 Installer 组件数据库。\n\n" +
                string.Join("\n\n", preview.RemovalPlan.Select(p => p.Name + "\n" + p.Hive + " / " + p.View + " / " + p.Key)) +
                "\n\n无法确认的登记会保留；状态变化时停止并要求重新预览。";
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "确认仅清理失效显示登记？",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                PrimaryButtonText = "备份并清理", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            // Also treats a cancel requested during the dialog as a cancel, so a press of the
            // cancel button while the dialog is open stops the cleanup before it starts.
            if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
            { ViewModel.RepairStatusText = "已取消登记清理。"; return; }
            // Runs against the preview's fingerprint with the same mode and allowTemporary value
            // used to preview it.
            OperationResult result = await ViewModel.RepairAsync(preview.Fingerprint, cancellation.Token, Vc14RepairMode.CleanupRegistrations, false);
            ViewModel.RepairStatusText = result.Message;
            var box = new ContentDialog { XamlRoot = XamlRoot, Title = result.Success ? "显示登记清理完成" : "显示登记清理未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = result.Message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了" };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "登记清理未完成：" + ex.Message;
            await ShowRuntimeExceptionAsync(ex);
        }
        finally { _repairCancellation = null; ViewModel.RepairIsBusy = false; if (!_startupExitPending) await ViewModel.LoadGuardAsync(); }
    }

    /// <summary>Lets the user continue in the current environment or restart into advanced startup for safe mode.</summary>
    private async Task<bool> ChooseRuntimeEnvironmentAsync(CancellationToken token, Func<Task<bool>> recheck, bool fullRepair = false)
    {
        // Returns true only when the repair should continue here: already in safe mode, or the
        // user chose the current environment. Every other path, including a restart that succeeds
        // or fails, returns false, so the caller stops its repair.
        if (token.IsCancellationRequested) return false;
        // In safe mode there is nothing to choose, so the caller goes on at once.
        if (AdvancedStartupRestart.IsSafeMode) return true;
        var choice = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "选择卸载运行库的环境",
            Content = "可以在当前环境处理占用后继续卸载，无需必须进入安全模式。也可选择安全模式，仅在其中执行单独卸载阶段，再回正常模式安装。默认安全模式通常不启动 Installer，卸载确认窗口可单独同意临时启用，执行后恢复。\n\n临时启用失败时会停止并报告原因；进入安全模式本身不能解决安装依赖引用或组件损坏。",
            PrimaryButtonText = "在当前环境继续",
            SecondaryButtonText = "安全模式引导",
            CloseButtonText = "取消修复",
            DefaultButton = ContentDialogButton.Close
        };
        ContentDialogResult answer = await choice.ShowWithBackendRecoveryAsync(false, _pageOwner);
        if (token.IsCancellationRequested) return false;
        if (answer == ContentDialogResult.Primary) return true;
        // Set before the Secondary test, so both Close and the safe-mode path report that this
        // repair was cancelled; neither continues the current repair.
        ViewModel.RepairStatusText = "已取消本次修复，未执行卸载或安装。";
        if (answer != ContentDialogResult.Secondary) return false;

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(FileUseText("重启后依次选择：\n疑难解答 → 高级选项 → 启动设置 → 重启 → 按 4（或 F4）。\n\n工具只请求本次进入 Windows 高级启动，不会直接选择安全模式。回到登录界面后，使用账户密码登录；PIN 和指纹可能不可用。若设备启用 BitLocker，请提前准备恢复密钥。"));
        panel.Children.Add(FileUseText("请先保存工作、退出游戏及其他应用，并手动关闭运行库防护。工具会先停止并交接自己的后台功能，无法确认安全停止时不会请求重启。其他应用仍可能阻止 Windows 重启。\n\n" +
            (fullRepair
                ? "安全模式下请手动打开工具，点击“预览完整重装”进入 V14 卸载确认；回正常模式后再次点击“预览完整重装”处理 C++ 安装步骤。"
                : "安全模式下请手动打开工具，在恢复区域选择“仅卸载 14.x”，重新预览并确认；卸载后手动回正常模式选择所需基线继续安装。") +
            "若需临时启用 Installer，必须另行勾选同意；卸载后先恢复临时设置。不会自动重启、卸载或续跑。若工具无法运行或临时启用失败，请回正常模式核对。"));
        // The full-repair variant adds a paragraph describing its two-phase flow, safe-mode V14
        // uninstall first and then install in normal mode.
        if (fullRepair)
            panel.Children.Add(FileUseText("完整重装 C++：进入安全模式后点击“预览完整重装”，工具会转入 V14 单独卸载确认。结束并恢复临时设置后，手动回正常模式，再点击“预览完整重装”完成微软 C++ 原包安装；不处理非 C++ 组件，不会在安全模式执行安装或自动续跑。"));
        TextBlock hint = FileUseText("若高级启动不可用，可打开系统恢复设置，使用“高级启动”入口；也可按住 Shift 点击 Windows 的“重启”。");
        var openRecovery = new Button { Content = "打开 Windows 恢复设置" };
        // Opening recovery settings only updates the hint in place and leaves the dialog open. A
        // launch failure or exception is shown in the hint rather than as a second dialog.
        openRecovery.Click += async (_, _) =>
        {
            try
            {
                bool opened = await Launcher.LaunchUriAsync(new Uri("ms-settings:recovery"));
                hint.Text = opened ? "已请求打开恢复设置；本工具尚未请求重启。" : "恢复设置无法打开，请按住 Shift 点击 Windows 的“重启”。";
            }
            catch (Exception ex)
            {
                hint.Text = "恢复设置未打开：" + ex.Message;
            }
        };
        panel.Children.Add(openRecovery);
        panel.Children.Add(hint);
        // The restart button stays disabled until this consent box is checked, and unchecking it
        // disables the button again.
        var consent = new CheckBox { Content = "我已保存工作，并准备好登录密码及可能需要的恢复密钥" };
        panel.Children.Add(consent);
        var guide = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "重启进入高级启动？",
            Content = new ScrollViewer { MaxHeight = 420, Content = panel },
            PrimaryButtonText = "立即重启到高级启动",
            CloseButtonText = "暂不重启",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false
        };
        consent.Checked += (_, _) => guide.IsPrimaryButtonEnabled = true;
        consent.Unchecked += (_, _) => guide.IsPrimaryButtonEnabled = false;
        // Declining the guide or a cancel during it ends the flow without any restart request.
        if (await guide.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || token.IsCancellationRequested) return false;
        // Runs the caller's re-preview after consent and before any restart. If the repair is no
        // longer possible, the caller's callback records the blocker and nothing is restarted.
        if (!await recheck() || token.IsCancellationRequested) return false;

        // A missing main window throws before any backend work, so no preparation or restart has
        // been requested yet.
        MainWindow window = App.MainWindow ?? throw new InvalidOperationException("主窗口不可用，未请求重启。");
        ViewModel.RepairStatusText = "正在停止工具后台功能，准备进入 Windows 高级启动…";
        try
        {
            // RunAsync gets the consent, a preparation step that asks the window to prepare for
            // deployment and reports whether it is ready, the Windows request step, and the token.
            StartupRestartResult restart = await AdvancedStartupRestart.RunAsync(consent.IsChecked == true,
                async () =>
                {
                    DeploymentHandover handover = await window.PrepareDeploymentAsync(false, "进入高级启动");
                    return new StartupPreparation(handover, handover.Ready, handover.Detail);
                },
                AdvancedStartupRestart.RequestWindowsAsync, token);
            ViewModel.RepairStatusText = restart.Request.Message;
            Log.Info("运行库安全模式引导：" + restart.Request.Message);
            // When the restart says the app should exit, the retained lease is kept and
            // _startupExitPending is set before ExitForDeployment, so the caller's finally blocks
            // skip reloading the guard.
            if (restart.ShouldExit)
            {
                _startupHandover = restart.RetainedLease;
                _startupExitPending = true;
                window.ExitForDeployment();
                return false;
            }
            // Otherwise the preparation is rolled back and the failure is shown. Background
            // features already stopped are not restarted here, as the failure text explains.
            window.CancelDeploymentPreparation();
            var failed = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "未能进入高级启动",
                Content = restart.Request.Message + "\n\n已停止的后台功能需按需重新开启。可重新打开引导使用恢复设置，或按住 Shift 点击 Windows 的“重启”。",
                CloseButtonText = "知道了",
                DefaultButton = ContentDialogButton.Close
            };
            await failed.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch
        {
            // On an exception the preparation is cancelled, unless the exit was already started,
            // and the exception is rethrown for the caller's catch.
            if (!_startupExitPending) window.CancelDeploymentPreparation();
            throw;
        }
        return false;
    }

    private void CancelRepair_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the current source. Whether and when a running step stops depends on where
        // that operation checks its token.
        _repairCancellation?.Cancel();
        ViewModel.RepairStatusText = "已请求停止后续步骤；不会强杀正在运行的安装器，请等待事务结束后核对。";
    }

    /// <summary>Repairs, uninstalls or installs the C++ 14.x runtime depending on the button tag.</summary>
    private async void Repair14_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.CanUseBaselineActions) return;
        ViewModel.ManualRepairGuidanceText = "";
        string? tag = (sender as Button)?.Tag as string;
        // The button Tag picks the mode: "uninstall" and "full-uninstall" uninstall, "install"
        // installs, and anything else, including no tag, repairs.
        Vc14RepairMode mode = tag switch
        {
            "uninstall" or "full-uninstall" => Vc14RepairMode.Uninstall,
            "install" => Vc14RepairMode.Install,
            _ => Vc14RepairMode.Repair
        };
        // Safe mode never runs a plain repair; a repair request there becomes an uninstall,
        // because installing is left to normal mode.
        if (AdvancedStartupRestart.IsSafeMode && mode == Vc14RepairMode.Repair) mode = Vc14RepairMode.Uninstall;
        bool fullUninstall = tag == "full-uninstall";
        // Temporary Installer enabling is requested only for a safe-mode uninstall. The same flag
        // goes to every preview and to the final RepairAsync call.
        bool allowTemporary = AdvancedStartupRestart.IsSafeMode && mode == Vc14RepairMode.Uninstall;
        ViewModel.RepairIsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _repairCancellation = cancellation;
        try
        {
            ViewModel.RepairStatusText = "正在核对 14.x 登记、安装原包和事务状态…";
            Vc14ReinstallPreview preview = await ViewModel.PreviewRepairAsync(mode, allowTemporary);
            if (!preview.CanRepair)
            {
                // Blocked previews go through RecordRepairBlocker, unlike registration cleanup,
                // which only sets the status text.
                ViewModel.RecordRepairBlocker(preview.Blocker);
                return;
            }
            // The environment choice is offered only when something will really be removed;
            // installs and plans without removable entries skip it.
            if (mode != Vc14RepairMode.Install && preview.RemovalPlan.Any(p => p.CanRemove))
            {
                if (!await ChooseRuntimeEnvironmentAsync(cancellation.Token,
                        async () =>
                        {
                            var current = await ViewModel.PreviewRepairAsync(mode, allowTemporary);
                            if (!current.CanRepair) ViewModel.RecordRepairBlocker(current.Blocker);
                            return current.CanRepair;
                        }, false))
                    return;
            }
            // Processes are handled after the environment choice, so a user who restarts into safe
            // mode is not asked to close programs first.
            if (!await HandleRuntimeFileUseAsync(cancellation.Token, RuntimeFileUseScope.Vc14)) return;
            // Previews again after the dialogs, because state may have changed while the user was
            // deciding. The fresh fingerprint, not the first one, is what RepairAsync receives.
            preview = await ViewModel.PreviewRepairAsync(mode, allowTemporary);
            if (!preview.CanRepair)
            {
                ViewModel.RecordRepairBlocker(preview.Blocker);
                return;
            }
            // One line per plan entry. Removable entries are labelled by Kind ("msi", "bundle",
            // "inf"; any other kind counts as a registered uninstall command), and kept entries
            // are marked as left alone, followed by the method.
            string plan = string.Join("\n", preview.RemovalPlan.Select(p => p.Name + " · " + p.Architecture + " · " + p.Version + "（" +
                (p.CanRemove
                    ? p.Kind switch { "msi" => "已核验 14.x MSI", "bundle" => "已核验包装", "inf" => "已核验旧 14.x INF", _ => "登记卸载命令" }
                    : "保留不处理") + "）\n  " + p.Method));
            string kept = string.Join("\n", preview.RemovalPlan.Where(p => !p.CanRemove).Select(p => p.Name + "：" + p.Detail));
            // installOnly holds only when nothing is installed, the plan is empty and the mode is
            // not uninstall. It switches the dialog to the add-install wording and title.
            bool installOnly = preview.Scan.IsMissing && preview.RemovalPlan.Count == 0 && mode != Vc14RepairMode.Uninstall;
            var baseline = preview.Baseline;
            string fullVersion = Vc14BaselineOption.FullVersion(baseline);
            // Three texts: add-install when nothing is present, install-only for Install mode, and
            // otherwise the uninstall plan, followed by either "uninstall only" guidance or the
            // install-and-verify step.
            string action = installOnly
                ? "已完成检测，未发现已安装的 C++ 14.x 组件。将安装 2015–2022 x64/x86 " + fullVersion + " 微软原包，并复检组件与实际 DLL。失败时保留待安装记录，供下次继续安装。\n本次不会执行运行库卸载；安装前会核对并受控处理旧包装残留，无法确认时停止。\n"
                : mode == Vc14RepairMode.Install
                    ? "将在当前正常模式安装/修复 " + Vc14BaselineOption.Display(baseline) + " 双架构基线；不会执行卸载。失败时保留待安装记录供核对重试。\n\n"
                    : "将在当前环境卸载下列 x86/x64 C++ 14.x。优先使用已核验的微软 Redistributable 原包装，缺少可用原包装的组件才按 MSI 产品码处理；仍保留依赖与结果复检。\n" + plan
                      + "\n旧 INF 卸载节会实际调用其中的 MSI 卸载命令；已核对其目标属于 14.x，执行前会备份包装登记及 INF/PNF。"
                      + (mode == Vc14RepairMode.Uninstall
                          ? "\n\n本次仅卸载和复检，保存待安装记录，不安装基线。完成后请手动重启回正常模式，在“恢复与续装”中点击“继续安装 " + Vc14BaselineOption.Display(baseline) + "”并重新确认。不会自动重启或续跑；期间其他依赖 C++ 的软件可能无法运行。"
                          : "\n\n随后安装 2015–2022 x64/x86 " + fullVersion + " 原包并复检组件与 DLL；若 DLL 版本未对齐会自动用原包修复。")
                      + "\n卸载完成后、安装前会自动备份并清理旧版工具留下的 v14/2026 残留登记（避免其阻止基线安装），备份会保留。"
                      + (kept.Length > 0 ? "\n\n以下登记重装阶段不卸载（由残留清理阶段评估）：\n" + kept : "")
                      + "\n保留 2005–2013、SDK/Debug、ARM64 和 DirectX。";
            // The MSI reinstall note, which ignores file versions, is left out for uninstall mode
            // because that mode installs nothing.
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = action + "\n请先关闭游戏与其他应用及运行库防护。共享运行库变更（" + Vc14BaselineOption.Display(baseline) + "）可能影响需要其他版本的软件。"
                    + (mode == Vc14RepairMode.Uninstall ? "" : "\n普通原包修复后DLL仍是错误版本时，将自动尝试一次忽略文件版本的 " + Vc14BaselineOption.Display(baseline) + " 原始MSI重装，并再次检查实际DLL。")
                    + "\n失败、身份变化、需要重启或结果未确认时停止；不会强杀安装器。"
            };
            var scroller = new ScrollViewer { MaxHeight = 420, Content = text };
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = mode == Vc14RepairMode.Uninstall ? "确认仅卸载 C++ 14.x？"
                    : installOnly ? "确认补装 C++ " + Vc14BaselineOption.Display(baseline) + "？"
                    : mode == Vc14RepairMode.Install ? "确认继续安装 " + Vc14BaselineOption.Display(baseline) + "？"
                    : "确认仅修复 C++ 14.x？",
                Content = scroller,
                PrimaryButtonText = mode == Vc14RepairMode.Uninstall ? "确认仅卸载" : installOnly || mode == Vc14RepairMode.Install ? "确认安装" : "确认仅修复",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            CheckBox? consent = null;
            SafeInstallerPreparation? temporary = preview.TemporaryInstaller;
            // When the preview needs a temporary Installer, a consent checkbox is placed above the
            // main text and the Primary button stays disabled until it is checked.
            if (temporary is not null && temporary.Required)
            {
                var panel = new StackPanel { Spacing = 12 };
                panel.Children.Add(new TextBlock { Text = temporary.Detail, TextWrapping = TextWrapping.Wrap });
                consent = new CheckBox { Content = "允许工具临时启用 Installer，执行后恢复；中断时保留恢复记录" };
                panel.Children.Add(consent);
                // The text block is detached from the scroller first, because a XAML element can
                // have only one parent and must be free before it is added to the panel.
                scroller.Content = null;
                panel.Children.Add(text);
                scroller.Content = panel;
                dialog.IsPrimaryButtonEnabled = false;
                consent.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
                consent.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
            }
            if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
            { ViewModel.RepairStatusText = "已取消，未执行卸载或安装。"; return; }
            // Confirm cannot be pressed without consent, so this is a second check that returns
            // silently if the box is unchecked anyway.
            if (consent is not null && consent.IsChecked != true) return;
            OperationResult result = await ViewModel.RepairAsync(preview.Fingerprint, cancellation.Token, mode, allowTemporary);
            // For the safe-mode full-reinstall uninstall, a successful result gets extra guidance
            // to return to normal mode and preview the full reinstall again.
            string message = fullUninstall && result.Success
                ? RuntimeRepairGuidance.OriginalText(result) + "\n\n这是完整重装 C++的 V14 卸载阶段。临时 Installer 设置会随本次操作自动恢复（若失败会在结果中提示并可手动恢复）；请手动重启回正常模式，再点击“预览完整重装 C++”重新确认；2005–2013 与其他组件尚未安装，不会自动续跑。"
                : RuntimeRepairGuidance.OriginalText(result);
            ViewModel.RepairStatusText = message;
            // The result is recorded along with whether cancel was requested, so a cancelled run
            // is recorded as cancelled even if the call returned normally.
            ViewModel.RecordRepairResult(result, cancellation.IsCancellationRequested);
            var box = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = result.Success ? (mode == Vc14RepairMode.Uninstall ? "卸载阶段完成，等待正常模式安装" : "14.x 安装及复检完成") : "14.x 操作未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = RuntimeRepairGuidance.DialogText(message, ViewModel.ManualRepairGuidanceText), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了"
            };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "操作未完成：" + ex.Message;
            // Exceptions are recorded as OutcomeUnknown. They count as cancelled if cancel was
            // requested or the exception is an OperationCanceledException.
            ViewModel.RecordRepairResult(new OperationResult { Message = ViewModel.RepairStatusText, OutcomeUnknown = true }, cancellation.IsCancellationRequested || ex is OperationCanceledException);
            await ShowRuntimeExceptionAsync(ex);
        }
        finally { _repairCancellation = null; ViewModel.RepairIsBusy = false; if (!_startupExitPending) await ViewModel.LoadGuardAsync(); }
    }

    private async void ForceReplace14_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.CanUseBaselineActions) return;
        ViewModel.ManualRepairGuidanceText = "";
        ViewModel.RepairIsBusy = true;
        using var cancellation = new CancellationTokenSource(); _repairCancellation = cancellation;
        try
        {
            ViewModel.RepairStatusText = "正在核对内置 " + Vc14BaselineOption.Display(ViewModel.SelectedBaseline) + " 载荷与系统 14.x DLL…";
            // The force-replace preview takes the cancellation token, unlike the 14.x repair
            // preview.
            Vc14ForceReplacePreview preview = await ViewModel.PreviewForceReplaceAsync(cancellation.Token);
            if (!preview.CanRun)
            {
                ViewModel.RecordRepairBlocker(preview.Blocker);
                return;
            }
            // Lists only items whose status is "replace" or "acl". Example: an item at 14.1
            // expected at 14.0, downgrading and in use, shows "14.1 → 14.0（降级）（占用…）". An "acl"
            // item shows only the permission repair, and an empty current version shows as
            // unknown.
            string changes = string.Join("\n", preview.Items
                .Where(item => item.Status == "replace" || item.Status == "acl")
                .Select(item => item.Architecture + " " + item.File + "：" + (item.Status == "acl"
                    ? "内容已是 " + item.ExpectedVersion + "，仅修复权限"
                    : (item.CurrentVersion.Length == 0 ? "版本未知" : item.CurrentVersion) + " → " + item.ExpectedVersion
                      + (item.Downgrade ? "（降级）" : "") + (item.InUse ? "（占用，将安排重启后替换）" : ""))
                    + (item.AclBroken ? "（普通用户不可读，将修复权限）" : "")
                    + (item.Locked ? "（管理员只读，将临时接管所有权）" : "")));
            // The summary shows the replace, permission-only and skip counts, then adds notes on
            // downgrades, locked files and ACL resets only when those counts or flags are present.
            string message =
                "将绕过 Windows Installer，直接覆盖 %SystemRoot%\\System32 与 SysWOW64 中的 14.x DLL。\n" +
                "目标版本：" + preview.PayloadVersion + "（" + Vc14BaselineOption.Display(preview.Baseline) + "）\n" +
                "待替换 " + preview.ReplaceCount + " 个，仅修复权限 " + preview.AclRepairCount + " 个，已匹配 " + preview.SkipCount + " 个。\n\n" +
                (changes.Length == 0 ? "（无）" : changes) +
                (preview.DowngradeCount > 0 ? "\n\n注意：其中 " + preview.DowngradeCount + " 个当前版本较新，执行后会降级到目标版本。" : "") +
                (preview.LockedCount > 0 ? "\n\n其中 " + preview.LockedCount + " 个文件属主为 TrustedInstaller / 管理员只读：执行时会先临时接管所有权取得写权限，替换成功后恢复原属主与 ACL。" : "") +
                (preview.Items.Any(item => item.AclBroken) ? "\n\n普通用户不可读的权限异常也会一并重置为目录继承权限；被占用文件仍安排到下次启动替换。" : "\n\n被占用文件安排到下次启动替换。") +
                "\n\n执行前自动备份并生成 inventory.json、acl.json、registry 只读备份、restore.ps1 与 README.txt。\n" +
                "不会修改 MSI/ARP 安装登记；如需登记一致，请改用“预览并仅修复 14.x”。\n" +
                "请先关闭游戏、其他应用和运行库防护；共享运行库变更可能影响需要其他版本的软件。";
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "确认强制替换 14.x DLL？（高风险）",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } },
                PrimaryButtonText = "确认强制替换", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
            { ViewModel.RepairStatusText = "已取消，未修改系统 DLL。"; return; }
            // Runs against the preview fingerprint. Any confirmation or cancel handling happens
            // before this point.
            var result = await ViewModel.ForceReplaceAsync(preview.Fingerprint, cancellation.Token);
            string originalText = RuntimeRepairGuidance.OriginalText(result);
            ViewModel.RepairStatusText = originalText;
            ViewModel.RecordRepairResult(result, cancellation.IsCancellationRequested);
            // Three titles: success without reboot, success that needs a reboot for some files,
            // and not fully successful.
            var box = new ContentDialog { XamlRoot = XamlRoot,
                Title = result.Success && !result.RequiresReboot ? "强制替换完成" : result.Success ? "已替换，部分文件待重启生效" : "强制替换未完全成功",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = RuntimeRepairGuidance.DialogText(originalText, ViewModel.ManualRepairGuidanceText), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了", DefaultButton = ContentDialogButton.Close };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "强制替换未完成：" + ex.Message;
            ViewModel.RecordRepairResult(new OperationResult { Message = ViewModel.RepairStatusText, OutcomeUnknown = true }, cancellation.IsCancellationRequested || ex is OperationCanceledException);
            await ShowRuntimeExceptionAsync(ex);
        }
        finally { _repairCancellation = null; ViewModel.RepairIsBusy = false; if (!_startupExitPending) await ViewModel.LoadGuardAsync(); }
    }
    /// <summary>Restores the temporary Windows Installer service state saved by the background service.</summary>
    private async void RestoreInstaller_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while a repair or guard operation is busy. RepairIsBusy is set only after
        // the user confirms, so cancelling the dialog leaves no state behind.
        if (ViewModel.RepairIsBusy || ViewModel.GuardIsBusy) return;
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "恢复临时 Installer 设置？",
            Content = "将核对保存的原值及工具归属，恢复临时服务实例和安全模式准入。安装事务仍忙、安装器身份未确认或原值被外部修改时会保留记录，不强停、不覆盖。此操作不会安装或卸载运行库。",
            PrimaryButtonText = "核对并恢复",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirm.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) return;
        ViewModel.RepairIsBusy = true;
        try
        {
            OperationResult result = await ViewModel.RestoreTemporaryInstallerAsync();
            ViewModel.RepairStatusText = result.Message;
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = result.Success ? "临时 Installer 设置已恢复" : "恢复未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = result.Message, TextWrapping = TextWrapping.Wrap } },
                CloseButtonText = "知道了"
            };
            await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = ex.Message;
            await ShowRuntimeExceptionAsync(ex);
        }
        finally
        {
            ViewModel.RepairIsBusy = false;
            // Unlike the other repair handlers, this reload does not check _startupExitPending.
            await ViewModel.LoadGuardAsync();
        }
    }

    /// <summary>Safe-mode repair action that uninstalls every detected native C++ runtime.</summary>
    private async Task RunSafeUninstallAllCppAsync()
    {
        ViewModel.ManualRepairGuidanceText = "";
        ViewModel.RepairIsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _repairCancellation = cancellation;
        // The outer try covers the uninstall call and its result dialog. The inner try covers
        // preview, file-use handling and confirmation, so an error there is reported and returns
        // before any uninstall starts.
        try
        {
            RuntimeSafeUninstallPreview preview;
            try
            {
                ViewModel.RepairStatusText = "正在核对安全模式 C++ 卸载清单与 Installer 状态…";
                preview = await ViewModel.PreviewSafeUninstallAsync(cancellation.Token);
                if (!preview.CanRun)
                {
                    ViewModel.RecordRepairBlocker(preview.Blocker);
                    return;
                }
                // File-use handling scans every C++ version, not just 14.x, because all detected
                // C++ runtimes are uninstalled here.
                if (!await HandleRuntimeFileUseAsync(cancellation.Token, RuntimeFileUseScope.AllCpp)) return;

                // At most 30 entries are listed, with an ellipsis when there are more. The total
                // count in the text above still uses the full list.
                var preview_lines = preview.Entries.Take(30)
                    .Select(e => "· " + e.Name + " · " + e.Architecture + " · " + e.Version);
                var dp = new StackPanel { Spacing = 10 };
                dp.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "将卸载检测到的全部 C++ 运行库（2005–2013 / 2015–2022 / 14.x，共 " + preview.Entries.Count +
                        " 项）。依赖其他安装包、身份变化、卸载器要求重启或结果未知时会停止。" +
                        "卸载完成后必须回正常模式重新预览完整重装 C++，由正常模式安装 C++ 基线；不会自动重启或续跑。"
                });
                dp.Children.Add(new ScrollViewer
                {
                    MaxHeight = 300,
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = string.Join("\n", preview_lines) + (preview.Entries.Count > 30 ? "\n…" : "") }
                });
                CheckBox? consent = null;
                if (preview.RequiresTemporaryInstaller)
                {
                    dp.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = preview.TemporaryInstallerDetail });
                    consent = new CheckBox { Content = "允许工具临时启用 Windows Installer，执行后恢复；中断时保留恢复记录" };
                    dp.Children.Add(consent);
                }

                // Primary starts enabled only when no temporary Installer consent is needed;
                // otherwise the consent checkbox controls it.
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "安全模式：卸载全部 C++（高风险）",
                    Content = new ScrollViewer { MaxHeight = 420, Content = dp },
                    PrimaryButtonText = "确认卸载全部 C++",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Close,
                    IsPrimaryButtonEnabled = consent is null
                };
                if (consent is not null)
                {
                    consent.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
                    consent.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
                }
                if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
                {
                    ViewModel.RepairStatusText = "已取消，未卸载任何运行库。";
                    return;
                }
                // Cannot normally be hit, since Primary needs the box checked; returns silently if
                // it is unchecked.
                if (consent is not null && consent.IsChecked != true) return;
            }
            catch (Exception ex)
            {
                ViewModel.RepairStatusText = "操作未完成：" + ex.Message;
                ViewModel.RecordRepairResult(new OperationResult { Message = ViewModel.RepairStatusText, OutcomeUnknown = true }, cancellation.IsCancellationRequested || ex is OperationCanceledException);
                await ShowRuntimeExceptionAsync(ex);
                return;
            }

            // Passes the preview fingerprint and whether the preview required a temporary
            // Installer, so the uninstall runs under the terms the user confirmed.
            var result = await ViewModel.SafeUninstallAllCppAsync(preview.Fingerprint, preview.RequiresTemporaryInstaller, cancellation.Token);
            ViewModel.RepairStatusText = RuntimeRepairGuidance.OriginalText(result);
            // RecordRepairResult returns the text shown in the result dialog, while the status
            // line gets the original result text.
            string msg = ViewModel.RecordRepairResult(result, cancellation.IsCancellationRequested);
            var box = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = result.Success ? "安全模式卸载完成，请回正常模式安装" : "安全模式卸载未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了"
            };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "操作未完成：" + ex.Message;
            ViewModel.RecordRepairResult(new OperationResult { Message = ViewModel.RepairStatusText, OutcomeUnknown = true }, cancellation.IsCancellationRequested || ex is OperationCanceledException);
            await ShowRuntimeExceptionAsync(ex);
        }
        finally
        {
            _repairCancellation = null;
            ViewModel.RepairIsBusy = false;
            if (!_startupExitPending) await ViewModel.LoadGuardAsync();
        }
    }

    private async void RepairHighFps_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.CanUseBaselineActions) return;
        ViewModel.ManualRepairGuidanceText = "";
        // In safe mode only the uninstall stage is offered: Primary runs the V14 uninstall and
        // Secondary runs the all-C++ uninstall.
        if (AdvancedStartupRestart.IsSafeMode)
        {
            bool proceed = false;
            ContentDialogResult stageResult = ContentDialogResult.None;
            ViewModel.RepairIsBusy = true;
            try
            {
                var stage = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "完整重装 C++：安全模式卸载阶段",
                    Content = "安全模式下可选择只卸载 V14，或显式确认“卸载全部 C++（高风险）”。卸载全部 C++ 会处理检测到的 2005–2013、2015–2022 和 14.x 运行库；依赖阻塞、身份变化或结果未知时停止。2005–2013 与所选 14.x 安装步骤仍需回正常模式手动继续。\n\n临时启用 Installer 必须单独确认；若系统仍禁止启动 Windows Installer（如 1084），会停止并提示回正常模式；不会自动重启或执行安装。",
                    PrimaryButtonText = "预览 V14 卸载阶段",
                    SecondaryButtonText = "卸载全部 C++（高风险）",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Close
                };
                stageResult = await stage.ShowWithBackendRecoveryAsync(false, _pageOwner);
                proceed = stageResult == ContentDialogResult.Primary;
            }
            catch (Exception ex)
            {
                ViewModel.RepairStatusText = "操作未完成：" + ex.Message;
                await ShowRuntimeExceptionAsync(ex);
            }
            finally
            {
                // Busy is cleared before handing off, because both follow-up paths set and clear
                // RepairIsBusy themselves.
                ViewModel.RepairIsBusy = false;
            }
            if (stageResult == ContentDialogResult.Secondary)
            {
                await RunSafeUninstallAllCppAsync();
                return;
            }
            // Reuses the 14.x handler with a synthetic button tagged "full-uninstall". In safe
            // mode that maps to uninstall with temporary Installer allowed. The async void call is
            // not awaited, so this method returns at its first await.
            if (proceed) Repair14_Click(new Button { Tag = "full-uninstall" }, e);
            return;
        }
        ViewModel.RepairIsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _repairCancellation = cancellation;
        try
        {
            ViewModel.RepairStatusText = "正在校验完整重装 C++资源与处理清单…";
            // The normal-mode full reinstall previews with false. The same value goes to every
            // re-preview and to RepairHighFpsAsync.
            var preview = await ViewModel.PreviewHighFpsAsync(false);
            if (!preview.CanRepair)
            {
                ViewModel.RecordRepairBlocker(preview.Blocker);
                return;
            }
            // The environment choice runs only when there are uninstall steps, and passes
            // fullRepair so the guide describes the two-phase full reinstall.
            if (preview.HasUninstallSteps)
            {
                if (!await ChooseRuntimeEnvironmentAsync(cancellation.Token,
                        async () =>
                        {
                            var p = await ViewModel.PreviewHighFpsAsync(false);
                            if (!p.CanRepair) ViewModel.RecordRepairBlocker(p.Blocker);
                            return p.CanRepair;
                        }, true))
                    return;
            }
            // Handles processes for all C++ versions, then previews again so the confirmed
            // fingerprint reflects state after any processes were closed.
            if (!await HandleRuntimeFileUseAsync(cancellation.Token, RuntimeFileUseScope.AllCpp)) return;
            preview = await ViewModel.PreviewHighFpsAsync(false);
            if (!preview.CanRepair)
            {
                ViewModel.RecordRepairBlocker(preview.Blocker);
                return;
            }
            var baseline = preview.Baseline;
            // The first sentence depends on whether uninstall steps exist; the rest describes
            // reinstalling 2005–2013 and then the baseline.
            string action = (preview.HasUninstallSteps
                ? "将在当前环境受控卸载清单中的 C++ 2005–2013 与 14.x，核验卸载身份并复检。"
                : "已核对无待卸载项或仅需继续补装已核验的 " + Vc14BaselineOption.Display(baseline) + " 基线。")
                + "随后使用十个微软 x86/x64 原包重装 C++ 2005–2013，最后安装工具内置的 "
                + Vc14BaselineOption.FullVersion(baseline) + " 双架构基线。不安装 VSTO、VB 或非 C++ 组件。\n"
                + Vc14BaselineOption.Display(baseline) + " 普通原包修复后DLL仍是错误版本时，会自动尝试一次忽略文件版本的原始MSI重装，并再次检查实际DLL。";
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "确认完整重装 C++？",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = action + "\n\n不安装 C++2026。V14 单独修复仍保留原入口。\n\n当前清单：\n" + string.Join("\n", preview.Entries)
                    + "\n\n请先关闭游戏、其他应用及运行库防护。共享运行库变更可能影响其他软件。\n安全模式为可选卸载环境；选择安全模式时，安装须回正常模式手动继续。\n失败、需要重启或状态未确认时停止。取消会停止后续步骤，不强杀正在运行的安装器或撤销已完成操作。" } },
                PrimaryButtonText = "确认修复", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
            { ViewModel.RepairStatusText = "已取消，未执行修复。"; return; }
            var result = await ViewModel.RepairHighFpsAsync(preview.Fingerprint, false, cancellation.Token);
            ViewModel.RepairStatusText = RuntimeRepairGuidance.OriginalText(result);
            string msg = ViewModel.RecordRepairResult(result, cancellation.IsCancellationRequested);
            var box = new ContentDialog { XamlRoot = XamlRoot, Title = result.Success ? "修复及复检完成" : "修复未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了" };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "操作未完成：" + ex.Message;
            ViewModel.RecordRepairResult(new OperationResult{Message=ViewModel.RepairStatusText,OutcomeUnknown=true},cancellation.IsCancellationRequested||ex is OperationCanceledException);
            await ShowRuntimeExceptionAsync(ex);
        }
        finally { _repairCancellation = null; ViewModel.RepairIsBusy = false; if (!_startupExitPending) await ViewModel.LoadGuardAsync(); }
    }

    private async void RepairNonCpp_Click(object sender, RoutedEventArgs e)
    {
        // Repair is gated by baseline availability, while restore below is gated by
        // GuardCleanupEnabled; both share one routine.
        if (!ViewModel.CanUseBaselineActions) return;
        await RunNonCppRepairAsync(false);
    }

    private async void RestoreNonCpp_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.GuardCleanupEnabled) return;
        await RunNonCppRepairAsync(true);
    }

    private async Task RunNonCppRepairAsync(bool restore)
    {
        ViewModel.RepairIsBusy = true;
        ViewModel.ManualRepairGuidanceText = "";
        using var cancellation = new CancellationTokenSource();
        _repairCancellation = cancellation;
        try
        {
            // Stays empty for restore, which has no preview; only the repair path fills it from
            // the preview and passes it on.
            string fingerprint = "";
            string message;
            if (restore)
            {
                message = "将核对保留的修复记录并恢复修复前文件。原值、文件身份或归属无法确认时保留记录并停止。此操作不撤销 COM 登记，不代表完整恢复。";
            }
            else
            {
                ViewModel.RepairStatusText = "正在检测非 C++ 运行库文件…";
                NonCppRuntimePreview preview = await ViewModel.PreviewNonCppAsync(cancellation.Token);
                // Checks cancellation right after the preview, so a cancel during detection ends
                // in the OperationCanceledException handler with its own status text.
                cancellation.Token.ThrowIfCancellationRequested();
                if (!preview.CanRepair) { ViewModel.RepairStatusText = preview.Blocker; return; }
                fingerprint = preview.Fingerprint;
                // "To repair" counts files that need repair and are not OS-managed; OS-managed
                // files are counted separately and only diagnosed.
                message = "已检测 " + preview.Files.Count + " 项，待修复 " + preview.Files.Count(f => f.NeedsRepair && !f.OsManaged) +
                    " 项，Windows 管理（只诊断） " + preview.Files.Count(f => f.OsManaged) + " 项。\n\n" +
                    string.Join("\n", preview.Files.Select(f => f.Architecture + " · " + f.Name + " · " + f.Status + (f.OsManaged ? "（Windows 管理，只诊断）" : "") + "\n  " + f.Detail)) +
                    "\n\n修复可能变更 COM 登记；恢复仅还原修复前文件，不撤销 COM 登记。请先关闭游戏、其他应用和运行库防护。";
            }
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = restore ? "确认恢复非 C++ 修复前文件？" : "确认修复非 C++ 运行库？",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                PrimaryButtonText = restore ? "确认恢复文件" : "确认修复", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            if (await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary || cancellation.IsCancellationRequested)
            { ViewModel.RepairStatusText = "已取消，未执行非 C++ 文件操作。"; return; }
            // Progress<T> captures the synchronization context where it is created, so reports
            // from the backend update the status text on the UI thread.
            var progress = new Progress<string>(text => ViewModel.RepairStatusText = text);
            var result = restore ? await ViewModel.RestoreNonCppAsync(progress, cancellation.Token) : await ViewModel.RepairNonCppAsync(fingerprint, progress, cancellation.Token);
            ViewModel.RepairStatusText = result.Message;
            var box = new ContentDialog { XamlRoot = XamlRoot, Title = result.Success ? "非 C++ 文件操作完成" : "非 C++ 文件操作未完成",
                Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = result.Message + "\n\n文件恢复不撤销 COM 登记，不代表完整恢复。", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                CloseButtonText = "知道了", DefaultButton = ContentDialogButton.Close };
            await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (OperationCanceledException)
        {
            ViewModel.RepairStatusText = "非 C++ 操作已停止；已完成的操作与恢复记录需核对。";
        }
        catch (Exception ex)
        {
            ViewModel.RepairStatusText = "非 C++ 操作未完成：" + ex.Message;
            await ShowRuntimeExceptionAsync(ex);
        }
        finally
        {
            _repairCancellation = null;
            ViewModel.RepairIsBusy = false;
            if (!_startupExitPending) await ViewModel.LoadGuardAsync();
        }
    }

    /// <summary>
    /// Manual refresh of guard status.
    /// </summary>
    private async void RefreshGuard_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadGuardAsync();


    /// <summary>Opens the backend review flow for runtime operations.</summary>
    private async void ReviewRuntimeOperation_Click(object sender, RoutedEventArgs e)
    {
        // Runs the backend review flow limited to "runtime", then reloads guard state, since the
        // review may have changed it.
        await BackendReviewFlow.RunAsync(XamlRoot, ["runtime"]);
        await ViewModel.LoadGuardAsync();
    }

    private async void GuardToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores the event during handling, when the sender is not a ToggleSwitch, or when the
        // switch already matches the view model. The last case also stops the write-back below
        // from starting another change.
        if (_guardToggleHandling || !(sender is ToggleSwitch toggle) || toggle.IsOn == ViewModel.GuardIsEnabled) return;
        _guardToggleHandling = true;
        try
        {
            bool wanted = toggle.IsOn;
            OperationResult result = await ViewModel.SetGuardAsync(wanted);
            // Writes back the view model's state rather than the requested value, so a rejected
            // change leaves the switch showing the real state.
            toggle.IsOn = ViewModel.GuardIsEnabled;
            // A null result is treated as nothing to report; only a result that is present and
            // failed opens the warning.
            if (result != null && !result.Success)
            {
                var warn = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "操作失败",
                    Content = result.Message,
                    CloseButtonText = "知道了",
                    DefaultButton = ContentDialogButton.Close
                };
                await warn.ShowWithBackendRecoveryAsync(false, _pageOwner);
            }
        }
        catch (Exception ex)
        {
            Log.Error("运行库防护界面切换失败", ex);
            await ViewModel.LoadGuardAsync();
            await ShowRuntimeExceptionAsync(ex);
        }
        finally
        {
            // Resyncs the switch again in finally, so after an exception it also matches the state
            // reloaded in the catch.
            toggle.IsOn = ViewModel.GuardIsEnabled;
            _guardToggleHandling = false;
        }
    }

    private async void CleanupGuard_Click(object sender, RoutedEventArgs e)
    {
        // Shares the re-entry flag with the toggle, so cleanup cannot start while a toggle is
        // being applied, and toggles are ignored while cleanup runs.
        if (_guardToggleHandling || !ViewModel.GuardCleanupEnabled) return;
        _guardToggleHandling = true;
        try
        {
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "强制清理运行库安装器拦截？",
                Content = new ScrollViewer {
                    MaxHeight = 420,
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text =
                        "将移除 VC++ / DirectX / UE4 前置包共 11 个安装器名上的全部 IFEO 拦截，包括：\n" +
                        "· 本工具任何版本（含上一版本）写入的拦截及其归属标记\n" +
                        "· 独立运行库防护工具写入的拦截\n" +
                        "· 其他程序在这些安装器名上设置的 Debugger\n" +
                        "同时移除旧版本在 UE4 前置包上写入的拒绝执行权限，并重置防护记录。\n\n" +
                        "清理前的原值会写入日志留档。若独立防护工具仍在运行，请先退出它，否则拦截会被重新写入。" }
                },
                PrimaryButtonText = "强制清理",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowWithBackendRecoveryAsync(false, _pageOwner) != ContentDialogResult.Primary) return;
            OperationResult result = await ViewModel.ForceCleanupGuardAsync();
            if (result != null)
            {
                var box = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = result.Success ? "清理完成" : "清理未完成",
                    Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = result.Message } },
                    CloseButtonText = "知道了"
                };
                await box.ShowWithBackendRecoveryAsync(false, _pageOwner);
            }
        }
        catch (Exception ex)
        {
            Log.Error("强制清理拦截界面失败", ex);
            await ViewModel.LoadGuardAsync();
            await ShowRuntimeExceptionAsync(ex);
        }
        finally
        {
            _guardToggleHandling = false;
        }
    }

    private async void GuardMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips when disabled or when the selection already equals the view model's index. After
        // the change the combo is set back to that index, and the event that raises returns here.
        if (!(sender is ComboBox combo) || !ViewModel.GuardModeEnabled || combo.SelectedIndex == ViewModel.GuardModeIndex) return;
        try
        {
            OperationResult result = await ViewModel.ChangeGuardModeAsync(combo.SelectedIndex);
            // Shows the view model's index after the call, so a failed or partial change reverts
            // the visible selection.
            combo.SelectedIndex = ViewModel.GuardModeIndex;
            if (result != null && !result.Success)
            {
                var warn = new ContentDialog { XamlRoot = XamlRoot, Title = "范围切换失败", Content = result.Message, CloseButtonText = "知道了" };
                await warn.ShowWithBackendRecoveryAsync(false, _pageOwner);
            }
        }
        catch (Exception ex)
        {
            Log.Error("防护范围切换失败", ex);
            await ViewModel.LoadGuardAsync();
            combo.SelectedIndex = ViewModel.GuardModeIndex;
            await ShowRuntimeExceptionAsync(ex);
        }
    }

    /// <summary>Shows the error dialog for an unfinished runtime operation.</summary>
    private async Task ShowRuntimeExceptionAsync(Exception exception)
    {
        // If the error dialog itself cannot be shown, that failure is only logged, so the catch
        // blocks that call this method never throw again from their error path.
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "运行库操作未完成",
                Content = exception.Message,
                CloseButtonText = "知道了",
                DefaultButton = ContentDialogButton.Close
            };
            await dialog.ShowWithBackendRecoveryAsync(false, _pageOwner);
        }
        catch (Exception uiex)
        {
            Log.Error("运行库错误及日志引导弹窗无法显示", uiex);
        }
    }
}
