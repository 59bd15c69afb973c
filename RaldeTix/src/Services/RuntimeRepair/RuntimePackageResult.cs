namespace RaldeTix.Services.RuntimeRepair;

internal sealed record RuntimePackageResult(
    string Package,
    int ExitCode,
    string LogFile,
    string? ErrorDetails,
    bool PostcheckPassed = true
)
{
    // 0 = Success; 1641 = ERROR_SUCCESS_REBOOT_INITIATED; 3010 = ERROR_SUCCESS_REBOOT_REQUIRED
    public bool Success => PostcheckPassed && ExitCode is 0 or 1641 or 3010;
    /// <summary>
    /// Ignores PostcheckPassed, so a package that failed its check can still report needing a
    /// reboot.
    /// </summary>
    public bool RequiresReboot => ExitCode is 1641 or 3010;
}
