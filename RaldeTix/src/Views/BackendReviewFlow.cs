#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace RaldeTix.Views;

/// <summary>官方组件的唯一出站只读核对入口。</summary>
internal static class BackendReviewFlow
{
    private static int _reviewing;
    internal static bool IsReviewing => System.Threading.Volatile.Read(ref _reviewing) != 0;

    internal static async Task RunAsync(XamlRoot root, IReadOnlyCollection<string>? modules = null)
    {
        // Each pass re-reads the pending records from scratch. The loop continues only while a
        // pass asks for a retry, so closing or finishing a pass ends it.
        while (await RunOnceAsync(root, modules).ConfigureAwait(true)) { }
    }

    private static async Task<bool> RunOnceAsync(XamlRoot root, IReadOnlyCollection<string>? modules)
    {
        // Only one review runs at a time; a second caller returns false immediately, so RunAsync
        // does not loop and the first review keeps the flag until its finally block clears it.
        if (Interlocked.CompareExchange(ref _reviewing, 1, 0) != 0) return false;
        bool shouldRetry = false;
        // New operations stay blocked and control operations stay allowed for the whole pass,
        // including the dialogs. The usings are released only after the finally block has reset
        // the flag and sent its notification.
        using (BackendOperationGate.BlockNewOperations())
        using (BackendOperationGate.AllowControlOperations())
        using (await BackendDialogExtensions.EnterReviewAsync().ConfigureAwait(true))
        {
            try
            {
                var reviews = await BackendLifecycle.PrepareReviewAsync(modules).ConfigureAwait(true);
                if (reviews.Count == 0)
                {
                    await new ContentDialog { XamlRoot = root, Title = "未确认操作", Content = "没有待核对的官方后端记录。", CloseButtonText = "知道了" }.ShowAsync();
                    return false;
                }
                foreach (var review in reviews)
                {
                    // 损坏/逻辑矛盾的运行库记录先原样归档。它既不是安装成功，也不会
                    // 被误读成可重新替换的 DLL；归档后必须回到运行库页核对。
                    if (review.Module == "runtime" && review.Fingerprint.Length == 0 &&
                        RuntimeCorruptRecordReview.Inspect() is { } state)
                    {
                        shouldRetry = await ReviewCorruptRuntimeAsync(root, state).ConfigureAwait(true);
                        // A retry ends this pass so the list is rebuilt; otherwise the next record
                        // is shown.
                        if (shouldRetry) break;
                        continue;
                    }
                    // 无可信备份时不执行状态核对，也不再引导去点击（已不存在的）「只读核对」。
                    ReconcileSnapshot? snapshot = null;
                    string extra = "", coreError = "";
                    // Without a restorable backup, snapshot stays null and coreError stays empty,
                    // so the guidance and the diagnostic both see an unreconciled record.
                    if (review.CanRestore)
                    {
                        try
                        {
                            snapshot = await BackendRecovery.ReconcileAsync(
                                review.Module,
                                scope: BackendRecovery.IsRuntimeInstallation(review) ? "repair-review" : BackendRecovery.NvSettingsReviewScope(review)).ConfigureAwait(true);
                        }
                        catch (Exception ex) { coreError = ex.Message; extra = "\n\n只读状态核对未能完成：" + coreError; }
                    }
                    var choices = BackendRecovery.RecoveryChoices(review, snapshot).ToList();
                    // 旧帧格电源备份以只读方式核对。可证明无误的恢复范围仍走
                    // 原有恢复；只有核对范围已完成且没有其它帧格项时，才允许
                    // 明确选择“保留当前电源值”并归档会触发开机提示的记录。
                    IReadOnlyList<FrameIncompletePowerBackup> powerBackups = Array.Empty<FrameIncompletePowerBackup>();
                    // Old power backups are read only for cpuframe records that already offer at
                    // least one restore scope. A read failure leaves the list empty, so
                    // power-preserve is not offered.
                    if (review.Module == "cpuframe" && choices.Count > 0)
                    {
                        try { powerBackups = await BackendRecovery.ReadPowerReviewAsync(review).ConfigureAwait(true); }
                        catch (Exception ex) { extra += "\n旧电源备份未能读取，未开放归档：" + ex.Message; }
                    }
                    if (powerBackups.Count > 0)
                        choices.Add(new RecoveryScope { Id = "power-preserve", Description = "保留当前电源值并归档无法恢复的旧电源备份，再完整复核其他帧格状态", Available = true });
                    // 归档必须由已知的真实当前状态驱动，而不是快照的错误结论。
                    bool safeToAcknowledge = BackendRecovery.CanKeepCurrentState(review, snapshot);
                    bool runtimeInstallation = BackendRecovery.IsRuntimeInstallation(review);
                    // 核对点仍是必填的记录清除动作：即便按钮显示“建立重启核对点”，
                    // 缺失的安装身份也必须保留为“保留当前状态”而非被换成重新核对。
                    bool runtimeCheckpointOnly = runtimeInstallation &&
                        choices.Count == 1 && choices[0].Id == "repair-restart-checkpoint";
                    if (BackendRecovery.IsRuntimeFileReplacement(review))
                    {
                        // 防护状态看起来健康，也不能被解释成 DLL/设置恢复成功。
                        extra += "\n\n这是系统 DLL 强制替换记录。上方防护状态不代表 DLL 已还原，不能使用防护恢复处理它。请按本次 Vc14ForceReplace 备份目录中的 README/restore.ps1 手动恢复、核对文件与重启排程，再决定是否保留当前状态；不会重新执行替换。";
                    }
                    // 运行库安装/修复不能走「按备份恢复」，只能在安装进程结束后核对并归档。
                    if (runtimeInstallation)
                    {
                        extra += "\n\n安装/系统修复不能按防护备份回滚。"
                            + "请等待安装进程结束，再点击“核对结束并恢复可用”；"
                            + "会扫描当前组件并归档旧事务，不会重新执行修复。\n"
                            + "若关机中断留下缺少安装器身份的旧记录，可先“建立重启核对点”，"
                            + "保存工作并在方便时使用 Windows 的“重启”，然后回来核对。"
                            + "建立核对点保留全部阻塞，不会自动重启。";
                    }
                    // 显示容器未完成核对时继续阻塞；可归档时保留当前服务与备份。
                    if (BackendRecovery.NvSettingsReviewScope(review) == "nv-display-container")
                    {
                        extra += safeToAcknowledge
                            ? "\n\n归档会解除待核对提示，并保留当前服务与备份。若 NVIDIA 设置中显示可恢复的原设置，可在归档后从该页恢复。"
                            : "\n\n显示容器尚未完成只读核对，待核对记录与原设置备份均保留。请按上方原因排查后重试。";
                    }
                    if (review.Module == "ace" && !safeToAcknowledge)
                    {
                        extra += "\n\nACE 当前状态尚未完成核对，不能归档旧清理记录；请退出游戏并等待旧清理进程结束后重试。";
                    }
                    // Only a snapshot that completed and produced no choices gets this note. A
                    // null snapshot, from no backup or a failed reconcile, does not.
                    if (snapshot?.Complete == true && choices.Count == 0)
                    {
                        // 核对已无偏差，但该台账记录没有可信恢复范围时，不建议
                        // 保留当前状态（并非备份恢复后缺失就可忽略），也不要继续
                        // 误导去点不存在的只读核对。
                        extra += safeToAcknowledge
                            ? "\n\n这条记录没有可按备份完成的可信恢复路径。请核对当前状态后再决定是否保留；不会重新执行旧请求。"
                            : "\n\n这条记录尚未提供可用恢复方案，当前不能保留状态并归档；请按上方步骤核对或反馈。";
                    }
                    var details = new StackPanel { Spacing = 8 };
                    AddAdvice(details, BackendRecoveryGuidance.ForReview(review, snapshot, coreError));
                    var failureAdvice = FrameFailureGuidance.ForReview(review);
                    if (failureAdvice.Count > 0)
                    {
                        details.Children.Add(new Expander
                        {
                            Header = "帧格处理补充",
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Content = new TextBlock
                            {
                                Text = string.Join("\n\n", failureAdvice.Select(advice => advice.Explanation + "\n" + advice.Steps)),
                                TextWrapping = TextWrapping.Wrap,
                                IsTextSelectionEnabled = true,
                            },
                        });
                    }
                    details.Children.Add(new Expander
                    {
                        Header = "原始记录与技术详情（可展开复制）",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Content = new TextBlock { Text = review.Description, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                    });
                    details.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Text = (snapshot == null ? "" : snapshot.Summary + "\n") + extra +
                        "\n只有在你已核对该模块状态，并确认相关安装/修复程序也已结束后才能处理。「保留当前状态」不还原设置、不重新执行旧请求、不删除原值备份；原始记录会归档。" });
                    BackendReviewFlow.AddDiagnostic(details, review, snapshot, coreError);
                    RadioButtons? pickList = null;
                    // A single choice needs no picker; index 0 is used below.
                    if (choices.Count > 1)
                    {
                        pickList = new RadioButtons { Header = "选择要按备份恢复的范围" };
                        foreach (var choice in choices) pickList.Items.Add(choice.Id + "：" + choice.Description);
                        pickList.SelectedIndex = 0;
                        details.Children.Add(pickList);
                    }
                    var dialog = new ContentDialog
                    {
                        XamlRoot = root,
                        Title = "核对操作：" + BackendLifecycle.ModuleDisplayName(review.Module),
                        Content = new ScrollViewer { MaxHeight = 420, Content = details },
                        PrimaryButtonText = choices.Count > 0 ? runtimeCheckpointOnly ? "建立重启核对点" : runtimeInstallation ? "核对结束并恢复可用" : powerBackups.Count > 0 ? "处理选中范围" : "按可信备份恢复" : safeToAcknowledge ? "" : "刷新并重新核对",
                        SecondaryButtonText = safeToAcknowledge ? "确认保留当前状态" : "",
                        CloseButtonText = "暂不处理",
                        DefaultButton = choices.Count > 0 && powerBackups.Count == 0 ? ContentDialogButton.Primary : ContentDialogButton.Close,
                    };
                    var result = await dialog.ShowAsync();
                    // This combination can only come from the refresh button. It writes nothing
                    // and restarts the pass.
                    if (result == ContentDialogResult.Primary && choices.Count == 0 && !safeToAcknowledge)
                    {
                        shouldRetry = true; // 仅重新读取官方状态，不写入任何文件
                        break;
                    }
                    if (result == ContentDialogResult.Primary && choices.Count > 0)
                    {
                        // The picker is null when there is one choice, and SelectedIndex can be
                        // -1, so the index is clamped to 0.
                        var scope = choices[Math.Max(pickList?.SelectedIndex ?? 0, 0)];
                        try
                        {
                            if (scope.Id == "power-preserve")
                            {
                                // 这是系统级有损选择而非恢复，必须独立确认一次；
                                // 取消时保留记录并继续核对下一条。
                                var preserveConfirm = new ContentDialog
                                {
                                    XamlRoot = root,
                                    Title = "保留当前电源值？",
                                    Content = new ScrollViewer
                                    {
                                        MaxHeight = 420,
                                        Content = new TextBlock
                                        {
                                            TextWrapping = TextWrapping.Wrap,
                                            IsTextSelectionEnabled = true,
                                            Text = string.Join("\n\n", powerBackups.Select(p => p.Path + "\n" + p.Reason)) +
                                                "\n\n仅将列出的无法恢复备份原样归档，保留当前电源值并关闭降低省电延迟；涉及电源锁定记录时也会关闭电源锁定。不会把旧计划值写入新的平衡计划，也不会重建已删除计划。此步骤不算还原成功；随后必须完整恢复、复核其他帧格状态，全部通过才处理待核对记录。",
                                        },
                                    },
                                    PrimaryButtonText = "确认保留并继续核对",
                                    CloseButtonText = "取消",
                                    DefaultButton = ContentDialogButton.Close,
                                };
                                if ((await preserveConfirm.ShowAsync()) != ContentDialogResult.Primary)
                                    continue;
                            }
                            // Power-preserve is sent as a full "all" restore with the listed
                            // backups to be replaced. Every other choice passes its own id and no
                            // replacements.
                            var outcome = await BackendRecovery.RestoreAsync(review, scope.Id == "power-preserve" ? "all" : scope.Id, confirmedPower: scope.Id == "power-preserve" ? powerBackups : null);
                            // The startup recovery flags are cleared only after a verified
                            // cpuframe restore. An unverified result leaves both in place.
                            if (outcome.Verified && review.Module == "cpuframe")
                            {
                                // 恢复并复核成功后，两个启动自修复标记必须一同清除。
                                // 此操作不经过设置页保存流程，因此需自行做最小、
                                // 窄范围的执行后失效。
                                AppSettingsStore.UpdateRequired(settings => settings.FrameStartupRecoveryPending = false);
                                GameTargetService.Default.SetRestoreFailure("帧格电源计划", false);
                                if (ServiceLocator.Frame is FrameService frameService) frameService.RefreshPowerPreferences();
                                // The reconnect is started without being awaited, so its failure
                                // does not reach this dialog.
                                _ = ServiceLocator.GameMonitor.ReconnectAsync();
                                App.MainWindow?.RefreshFrameRecoveryNotice();
                            }
                            var outcomeDialog = new ContentDialog
                            {
                                XamlRoot = root,
                                Title = runtimeCheckpointOnly && outcome.Success ? "重启核对点已建立" : runtimeInstallation ? outcome.Verified ? "安装事务已核对，可重新修复" : "安装事务尚未完成核对" : outcome.Verified ? "恢复已复核通过" : "恢复未通过复核",
                                Content = (!outcome.Verified && (!runtimeCheckpointOnly || !outcome.Success)) ? UnresolvedContent(outcome.Message, review) : (object)(outcome.Message + (outcome.Verified ? "\n原始证据已归档；原值备份未删除。" : "\n阻塞与原始证据均已保留，请按提示完成重启核对。")),
                                PrimaryButtonText = outcome.Verified || (runtimeCheckpointOnly && outcome.Success) ? "" : "重新核对",
                                CloseButtonText = "知道了",
                                DefaultButton = ContentDialogButton.Close,
                            };
                            // Only an unverified outcome can request a retry; a verified one never
                            // restarts the pass.
                            if ((await outcomeDialog.ShowAsync()) is { } recheck
                                && !outcome.Verified && recheck == ContentDialogResult.Primary) shouldRetry = true;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("按备份恢复失败，证据保留", ex);
                            shouldRetry = await BackendReviewFlow.ShowRetryAsync(root, "未解除阻塞", ex.Message, review).ConfigureAwait(true);
                        }
                        if (shouldRetry) break;
                    }
                    else if (result == ContentDialogResult.Secondary)
                    {
                        try
                        {
                            // The snapshot is passed along so archiving is based on the state just
                            // reconciled. A null snapshot is possible when no backup exists.
                            var evidence = await BackendLifecycle.AcknowledgeCurrentStateAsync(review, snapshot);
                            var done = new ContentDialog { XamlRoot = root, Title = "核对记录已归档", Content = "已按你的选择保留当前状态，不表示已还原。原值备份未删除。\n证据：" + evidence, CloseButtonText = "知道了" };
                            await done.ShowAsync();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("后端核对失败，证据保留", ex);
                            shouldRetry = await BackendReviewFlow.ShowRetryAsync(root, "未解除阻塞", ex.Message, review).ConfigureAwait(true);
                        }
                        if (shouldRetry) break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure before or between records ends up here. It shows no record, so the
                // retry dialog uses the generic unavailable guidance.
                Log.Error("后端核对未能完成，原始证据保留", ex);
                shouldRetry = await BackendReviewFlow.ShowRetryAsync(root, "核对未能完成", ex.Message).ConfigureAwait(true);
            }
            finally
            {
                // 用户看过对话框后，对应模块的通知标记才被消耗。
                // 未核对内容原样保留。
                BackendAttention.Presented(BackendAttention.Snapshot(false).Where(item => modules == null || modules.Contains(item.Module)));
                // The flag is cleared before NotifyUnshown, so a handler reacting to that
                // notification sees IsReviewing as false and may start a new review.
                Volatile.Write(ref _reviewing, 0);
                // 若用户带着阻塞原因快速关闭、本应重试的对话框，这条记录不会被
                // 重新展示；通知一次让当前页能显示没有消息框的恢复提示。
                BackendAttention.NotifyUnshown();
            }
        }
        return shouldRetry;
    }

    private static void AddAdvice(StackPanel content, BackendRecoveryAdvice advice)
    {
        content.Children.Add(new TextBlock { Text = advice.Title, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        content.Children.Add(new TextBlock { Text = advice.Explanation + "\n\n" + advice.Steps, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
    }

    private static async Task<bool> ReviewCorruptRuntimeAsync(XamlRoot root, RuntimeCorruptRecordReview.State state)
    {
        var details = new StackPanel { Spacing = 8 };
        details.Children.Add(new TextBlock
        {
            Text = state.Detail + "\n\n损坏原件会逐字保留。保留当前状态不证明安装成功"
                + "，也不还原 DLL；独立安装事务、防护与替换备份继续保留。",
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "运行库操作记录损坏",
            Content = new ScrollViewer { MaxHeight = 420, Content = details },
            PrimaryButtonText = state.CanPrepare ? "建立重启核对点" : state.CanPreserve ? "确认保留当前状态" : "刷新并重新核对",
            CloseButtonText = "暂不处理",
            DefaultButton = ContentDialogButton.Close,
        };
        // Closing the dialog keeps the record and moves the outer loop on.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        // With neither prepare nor preserve available, the primary button is the refresh action
        // and only asks for a new pass.
        if (!state.CanPrepare && !state.CanPreserve) return true;
        string result;
        try
        {
            // Prepare takes priority over preserve when both are allowed. This matches the button
            // label shown.
            result = state.CanPrepare ? RuntimeCorruptRecordReview.Prepare(state)
                : "损坏原件已归档，未认定安装或还原成功。请到运行库页重新检测；"
                    + "独立事务可能仍需核对。\n证据：" + RuntimeCorruptRecordReview.Preserve(state);
            // Recovered runtime sessions are released only after the preserve path, not after a
            // checkpoint, which keeps every block.
            if (!state.CanPrepare)
                await BackendLifecycle.ReleaseRecoveredSessionsAsync("runtime").ConfigureAwait(true);
            var success = new ContentDialog
            {
                XamlRoot = root,
                Title = state.CanPrepare ? "核对点已建立" : "已保留当前状态",
                Content = result,
                CloseButtonText = "知道了",
            };
            await success.ShowAsync();
            return false; // 归档会刷新待核对列表
        }
        catch (Exception ex)
        {
            return await BackendReviewFlow.ShowRetryAsync(root, "未解除阻塞", ex.Message).ConfigureAwait(true);
        }
    }

    private static void AddDiagnostic(StackPanel content, BackendUnconfirmedStore.Review review, ReconcileSnapshot? snapshot, string error)
    {
        // The summary is built once, so the preview and the copied text are always identical.
        string diagnostic = BackendRecoveryGuidance.Diagnostic(review, snapshot, error);
        content.Children.Add(new Expander
        {
            Header = "诊断摘要预览（已处理常见路径和凭据）",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new TextBox
            {
                Text = diagnostic,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 220,
            },
        });
        var status = new TextBlock { Text = "复制后可粘贴到反馈中；请预览后决定是否发送。", TextWrapping = TextWrapping.Wrap };
        // A polite live region lets screen readers announce the copy result without interrupting.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(status, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        var copy = new Button { Content = "复制诊断摘要" };
        copy.Click += (_, _) =>
        {
            try
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(diagnostic);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                status.Text = "诊断摘要已复制。可关闭此窗口，到“设置 → 反馈 BUG”粘贴并附带本次日志；尚未发送。";
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, keeping the message out of the log.
                Log.Warn("复制后端诊断摘要失败：" + ex.GetType().Name);
                status.Text = "复制失败。请展开“诊断摘要预览”，选中文字后手动复制；原操作记录仍保留。";
            }
        };
        content.Children.Add(copy);
        content.Children.Add(status);
    }

    private static ScrollViewer UnresolvedContent(string message, BackendUnconfirmedStore.Review? review = null)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = message + "\n原始证据与阻塞仍保留。", TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        // With no record available, the generic unavailable advice is used; otherwise the advice
        // is built from the failure message, with no snapshot.
        AddAdvice(content, review == null ? BackendRecoveryGuidance.ForUnavailable() : BackendRecoveryGuidance.ForReview(review, null, message));
        AddDiagnostic(content, review!, null, message);
        return new ScrollViewer { MaxHeight = 420, Content = content };
    }

    private static async Task<bool> ShowRetryAsync(XamlRoot root, string title, string message, BackendUnconfirmedStore.Review? review = null)
    {
        var retry = new ContentDialog { XamlRoot = root, Title = title, Content = UnresolvedContent(message, review), PrimaryButtonText = "重新核对", CloseButtonText = "暂不处理", DefaultButton = ContentDialogButton.Close };
        // Only the explicit retry button returns true. Closing or pressing Escape means no retry.
        return (await retry.ShowAsync()) == ContentDialogResult.Primary;
    }
}
