/*
 * Holds the status, display text and action flags for the shader health result.
 */
namespace RaldeTix.ViewModels;
internal sealed record DashboardShaderHealthResult(DashboardHealthState State, string Text, bool OpenCacheRecovery, bool ShowAction = true);
