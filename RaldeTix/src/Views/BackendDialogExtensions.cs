/*
 * Shows ContentDialogs one at a time through a single-permit semaphore that is also held by
 * command-bar review leases, so a dialog never overlaps another dialog or an active backend
 * review. A solicited dialog is tied to a page session lease. If that session is unavailable or
 * the dialog has no XamlRoot, its message goes to the main window instead and the dialog is not
 * shown. When unconfirmed backend attention items exist and the dialog has no primary or secondary
 * button, its content is rewrapped with a module list and a review button. Choosing that button
 * runs the review flow after the gate is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services.Backends;
namespace RaldeTix.Views
{
    static class BackendDialogExtensions
    {
        /// <summary>
        /// Lease returned by EnterReviewAsync. The Interlocked exchange lets only the first Dispose
        /// call release the gate, because a second release of a semaphore with maximum count one
        /// would throw SemaphoreFullException.
        /// </summary>
        private sealed class ReviewLease : IDisposable
        {
            private int _disposed;
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    DialogGate.Release();
                }
            }
        }

        /// <summary>
        /// Single permit, maximum one, shared by every dialog shown through ShowAsync and by every
        /// review lease.
        /// </summary>
        private static readonly SemaphoreSlim DialogGate = new(1, 1);

        /// <summary>
        /// Entry point for solicited dialogs. It passes unsolicited as false, so a page session
        /// owner is tracked.
        /// </summary>
        internal static Task<ContentDialogResult> ShowWithBackendRecoveryAsync(
            this ContentDialog dialog,
            bool hasReviewAction = false,
            PageBackendLease? pageOwner = null) =>
            ShowAsync(dialog, false, hasReviewAction, pageOwner);

        /// <summary>Serializes command-bar review with dialogs so neither surface can start while the other owns
        /// focus.</summary>
        internal static async Task<IDisposable> EnterReviewAsync()
        {
            await DialogGate.WaitAsync().ConfigureAwait(true);
            return new ReviewLease();
        }


        /// <summary>
        /// Items for the unsolicited path: Snapshot(true), minus those whose module is "cpuframe".
        /// </summary>
        private static IReadOnlyList<BackendAttentionItem> UnsolicitedNotices() =>
            BackendAttention.Snapshot(true)
                .Where(item => item.Module != "cpuframe")
                .ToArray();

        internal static bool HasUnsolicitedNotice() => UnsolicitedNotices().Count != 0;

        private static async Task<ContentDialogResult> ShowAsync(
            ContentDialog dialog,
            bool unsolicited,
            bool hasReviewAction = false,
            PageBackendLease? pageOwner = null)
        {
            // An owner is tracked only for solicited dialogs shown outside a review, falling back
            // to the manager's current lease. A null owner makes SessionInvalid always false.
            PageBackendLease? owner = !unsolicited && !BackendReviewFlow.IsReviewing
                ? pageOwner ?? PageBackendSessions.Manager.Current
                : null;
            bool SessionInvalid() => owner is not null && !owner.IsAvailable;
            if (SessionInvalid() || dialog.XamlRoot is null)
            {
                // A dialog with primary or secondary text reports a generic cancellation message.
                // A close-only dialog reports its own title and content, so its information still
                // reaches the user.
                bool actionable = !string.IsNullOrEmpty(dialog.PrimaryButtonText) || !string.IsNullOrEmpty(dialog.SecondaryButtonText);
                App.MainWindow?.ReportPageOperationResult(actionable ? "操作未执行" : dialog.Title?.ToString() ?? "操作结果", actionable ? "栏目已离开或游戏状态变化，原确认已取消。" : dialog.Content?.ToString() ?? "栏目操作已暂停。");
                return ContentDialogResult.None;
            }

            // Polls every 100 ms until no review runs, then takes the gate. If a review began in
            // between, it releases the gate and retries, so the gate is held only while no review
            // is running.
            while (true)
            {
                while (BackendReviewFlow.IsReviewing)
                {
                    await Task.Delay(100).ConfigureAwait(true);
                }
                await DialogGate.WaitAsync().ConfigureAwait(true);
                if (!BackendReviewFlow.IsReviewing)
                {
                    break;
                }
                DialogGate.Release();
            }
            IReadOnlyList<BackendAttentionItem> pending = Array.Empty<BackendAttentionItem>();
            bool offersReview = false;
            ContentDialogResult result;
            try
            {
                // Rechecked because the session may have changed during the wait.
                if (SessionInvalid())
                {
                    return ContentDialogResult.None;
                }
            pending = unsolicited ? UnsolicitedNotices() : BackendAttention.Snapshot(false);
            if (unsolicited && (pending.Count == 0 || BackendReviewFlow.IsReviewing))
            {
                return ContentDialogResult.None;
            }
            // Review is offered only when items are pending and the dialog has no actions of its
            // own. For example, a confirm dialog with a primary button never gets the review
            // button.
            offersReview = pending.Count > 0 && string.IsNullOrEmpty(dialog.PrimaryButtonText)
                && string.IsNullOrEmpty(dialog.SecondaryButtonText) && dialog.XamlRoot is not null;
            if (offersReview)
            {
                StackPanel panel = new() { Spacing = 12 };
                object? original = dialog.Content;
                dialog.Content = null;
                // Content is detached from its old ScrollViewer or from the dialog before being
                // added to the panel, because a XAML element can have only one parent.
                if (original is ScrollViewer originalScroll && originalScroll.Content is UIElement scrolledContent)
                {
                    originalScroll.Content = null;
                    panel.Children.Add(scrolledContent);
                }
                else if (original is UIElement content)
                {
                    panel.Children.Add(content);
                }
                else
                {
                    panel.Children.Add(new TextBlock { Text = original?.ToString() ?? string.Empty, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true });
                }
                panel.Children.Add(new TextBlock { Text = $"以下模块的操作结果尚未确认：{string.Join("、", pending.Select(p => BackendLifecycle.ModuleDisplayName(p.Module)))}。可直接点击“立即核对与恢复”，先安全停止原后端并核对实际状态，再选择按可信备份恢复或确认保留当前状态。若安装程序仍在运行，请等待其结束；暂不处理会保留证据与阻塞。", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true });
                dialog.Content = new ScrollViewer { MaxHeight = 440, Content = panel };
                dialog.PrimaryButtonText = "立即核对与恢复";
                // Default stays on Close, so pressing Enter does not start a review.
                dialog.DefaultButton = ContentDialogButton.Close;
            }

            dialog.Opened += DialogOpened;
            void DialogOpened(ContentDialog _, ContentDialogOpenedEventArgs __)
            {
                // Items are marked presented only once the dialog has opened, and only if it
                // offers some review path.
                if (offersReview || hasReviewAction)
                {
                    BackendAttention.Presented(pending);
                }
            }

            void DialogSessionChanged()
            {
                if (SessionInvalid())
                {
                    // Hide is queued through the dialog's DispatcherQueue rather than called
                    // directly from the Changed handler.
                    dialog.DispatcherQueue.TryEnqueue(() => dialog.Hide());
                }
            }
            if (owner is not null)
            {
                owner.Changed += DialogSessionChanged;
            }

            try
            {
                result = await dialog.ShowAsync();
                // If the session was lost while the dialog was open, any button the user clicked
                // counts as None.
                if (SessionInvalid())
                {
                    result = ContentDialogResult.None;
                }
            }
            finally
            {
                // Handlers are detached so a reused dialog does not accumulate subscriptions.
                dialog.Opened -= DialogOpened;
                if (owner is not null)
                {
                    owner.Changed -= DialogSessionChanged;
                }
            }
            }
            finally
            {
                // The gate is released before the review flow starts below, so it is free while
                // that flow runs.
                DialogGate.Release();
            }
            if (!offersReview || result != ContentDialogResult.Primary)
            {
                return result;
            }
            await BackendReviewFlow.RunAsync(dialog.XamlRoot, pending.Select(p => p.Module).ToArray());
            // Returns None after a review, so callers never read it as the dialog's own
            // confirmation.
            return ContentDialogResult.None;
        }


        /// <summary>
        /// The dialog has only a close button and is shown unsolicited. It therefore appears only
        /// when UnsolicitedNotices has items, and with a root it then always offers review. A null
        /// root falls into the early report path.
        /// </summary>
        internal static async Task ShowUnconfirmedAsync(Microsoft.UI.Xaml.XamlRoot? root)
        {
            if (BackendReviewFlow.IsReviewing)
            {
                return;
            }
            ContentDialog dialog = new()
            {
                XamlRoot = root,
                Title = "后端操作结果未确认",
                Content = "后台操作发生异常，当前不能认定系统修改或还原已完成。请核对后再继续使用相关功能。",
                CloseButtonText = "暂不处理",
                DefaultButton = ContentDialogButton.Close
            };
            await ShowAsync(dialog, true);
        }
    }
}
