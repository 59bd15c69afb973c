/*
 * Shows the current shader-cache guidance from GpuShaderGuidanceSession.Shared in an InfoBar, with
 * one button that either navigates to the shader page or, in maintenance mode, acknowledges the
 * notice. While loaded it listens to the guidance session, the game target and the backend session
 * manager. Every change is posted to the control's dispatcher before Refresh rebuilds the bar.
 * Dismissing passes the last shown revision back to the session and then refreshes.
 */
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace RaldeTix.Controls;

public sealed partial class GpuShaderGuidanceBar : UserControl
{
    /// <summary>
    /// Set while subscribed. It blocks a second subscription when Loaded fires again, and it stops
    /// queued refreshes and clicks after unload.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Revision of the guidance on screen, so Dismiss acknowledges what the user saw even if a
    /// newer one has arrived since.
    /// </summary>
    private Guid? _shownRevision;

    /// <summary>
    /// When true, the button acts as an acknowledgement that dismisses instead of navigating, and
    /// it is always enabled.
    /// </summary>
    public bool MaintenanceMode { get; set; }

    public GpuShaderGuidanceBar()
    {
        InitializeComponent();
        Loaded += OnLoaded; Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_attached) return; _attached = true;
        GpuShaderGuidanceSession.Shared.Changed += QueueRefresh;
        ServiceLocator.GameTarget.Changed += OnTargetChanged;
        PageBackendSessions.Manager.Changed += QueueRefresh; Refresh();
    }
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _attached = false;
        GpuShaderGuidanceSession.Shared.Changed -= QueueRefresh;
        ServiceLocator.GameTarget.Changed -= OnTargetChanged;
        PageBackendSessions.Manager.Changed -= QueueRefresh;
    }
    private void OnTargetChanged(GameTarget target) { QueueRefresh(); }
    /// <summary>
    /// Change events may arrive on any thread, so the refresh is posted to the UI dispatcher and
    /// rechecks _attached when it runs.
    /// </summary>
    private void QueueRefresh() => DispatcherQueue.TryEnqueue(() => { if (_attached) Refresh(); });
    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (!_attached) return;
        if (MaintenanceMode) { Dismiss(); return; }
        // Repeats the IsEnabled condition, because the target or backend state can change before
        // the next refresh disables the button.
        if (!ServiceLocator.GameTarget.IsCustom && PageBackendSessions.Manager.DeltaRunning == false)
            App.MainWindow?.NavigateByTag("shader");
    }
    private void Refresh()
    {
        var guidance = GpuShaderGuidanceSession.Shared.Current;
        _shownRevision = guidance?.Revision;
        Notice.IsOpen = guidance is not null;
        if (guidance is null) return;
        Notice.Severity = InfoBarSeverity.Informational;
        Notice.Title = "着色器缓存";
        Notice.Message = guidance.Message;
        ActionButton.Content = MaintenanceMode ? "知道了" : "前往着色器";
        // The shader page serves the game target, and only once the game is known to have exited.
        ActionButton.IsEnabled = MaintenanceMode || !ServiceLocator.GameTarget.IsCustom && PageBackendSessions.Manager.DeltaRunning == false;
    }
    private void Notice_CloseButtonClick(InfoBar sender, object args) => Dismiss();
    private void Dismiss()
    {
        if (_shownRevision is { } revision) GpuShaderGuidanceSession.Shared.Dismiss(revision);
        Refresh();
    }
}
