/*
 * Tracks frame mode across app runs in AppSettings. If frame mode is active at launch or shutdown,
 * it is switched off and marked as pending startup recovery, which blocks CanResume until that
 * flag is cleared. A user toggle sets the active and resume-on-start flags together.
 */
namespace RaldeTix.Services;

internal static class FrameSessionState
{
    internal static void BeginLaunch(AppSettings settings)
    {
        if (!settings.FrameModeActive) return;
        // This only fills the resume flag when it is unset, so an explicit false is kept.
        settings.FrameResumeOnAppStart ??= true;
        settings.FrameStartupRecoveryPending = true;
        settings.FrameModeActive = false;
    }

    internal static void BeginShutdown(AppSettings settings)
    {
        if (!settings.FrameModeActive) return;
        settings.FrameStartupRecoveryPending = true;
        settings.FrameModeActive = false;
    }

    internal static void CompleteExit(AppSettings settings) => settings.FrameModeActive = false;

    internal static bool CanResume(AppSettings settings) =>
        settings.FrameResumeOnAppStart == true
        && !settings.FrameStartupRecoveryPending
        && !settings.FrameModeActive;

    internal static void UserSetActive(AppSettings settings, bool active)
    {
        settings.FrameModeActive = active;
        settings.FrameResumeOnAppStart = active;
    }
}
