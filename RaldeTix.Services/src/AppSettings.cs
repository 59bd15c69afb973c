using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// The user settings kept in settings.json; AppSettingsStore serialises access to the file.
/// </summary>
public sealed class AppSettings
{
    // 更新
    public UpdateChannel UpdateChannel { get; set; }
    public UpdateServer UpdateServer { get; set; }
    public UpdateMode UpdateMode { get; set; }
    public string UpdateChannelInstallationId { get; set; } = "";
    public string UpdateChannelAlphaInstallationId { get; set; } = "";
    /// <summary>
    /// Empty for the product's own server; otherwise the address (e.g. http://127.0.0.1:8000) that
    /// self-hosted update addresses are sent to, keeping their paths.
    /// </summary>
    public string UpdateSelfHostedUrl { get; set; } = "";

    // 应用
    /// <summary>
    /// The main window's theme, in ElementTheme order: 0 follows Windows, 1 light, 2 dark.
    /// </summary>
    public int Theme { get; set; }
    public bool CloseToTrayEnabled { get; set; }
    public bool AllowPluginsInOfflineMode { get; set; }
    public bool EmergencyPolicyEnabled { get; set; }
    // 游戏目录与目标
    public List<string>? GameInstallRoots { get; set; } = [];
    public string? GameRootOverride { get; set; } = "";
    public List<string>? AceGameSearchRoots { get; set; } = [];
    public bool CustomGameModeEnabled { get; set; }
    public string? CustomGameExecutablePath { get; set; } = "";

    // 进程规则与 CCD
    public bool GamePriorityEnabled { get; set; }
    public bool GameAffinityRuleEnabled { get; set; }
    public ulong GameAffinityRuleMask { get; set; }
    public bool DualCcdImmediateEnabled { get; set; }
    public bool SingleCcdExcludeCpu0Enabled { get; set; }
    public List<string>? TimerIgnoreExtraProcesses { get; set; } = [];

    // 帧格
    public bool FrameModeActive { get; set; }
    /// <summary>
    /// Null until the first launch decides it; FrameSessionState then sets it to true.
    /// </summary>
    public bool? FrameResumeOnAppStart { get; set; }
    public bool FrameStartupRecoveryPending { get; set; }
    public bool DwmRestartOnGameStart { get; set; }
    public bool FrameAutomaticMemoryEnabled { get; set; }
    public bool FrameGamePriorityEnabled { get; set; }
    public bool FrameGameGpuPriorityEnabled { get; set; }
    public FrameCpuPriority FrameGameCpuPriority { get; set; } = FrameCpuPriority.AboveNormal;
    public FrameIoPriority FrameGameIoPriority { get; set; } = FrameIoPriority.Normal;
    public FrameMemoryPriority FrameGameMemoryPriority { get; set; } = FrameMemoryPriority.Normal;
    public FrameGpuPriority FrameGameGpuPriority { get; set; } = FrameGpuPriority.High;
    public bool FrameGamePowerThrottlingDisabled { get; set; }
    public bool FrameGameTimerIgnoreEnabled { get; set; }
    public bool FrameNvidiaGpuShareEnabled { get; set; }
    public int FrameNvidiaGpuBackgroundPercent { get; set; }
    public bool FramePendulumEnabled { get; set; }
    /// <summary>前台加速（帧格临时优化）：总开关与其两个子项，只在帧格开启期间应用。</summary>
    public bool FrameForegroundBoostEnabled { get; set; }
    public bool FrameForegroundResponsivenessEnabled { get; set; }
    public bool FrameForegroundPriorityEnabled { get; set; }

    // 帧格电源
    public bool FramePowerLockEnabled { get; set; }
    public string FramePowerLockTargetGuid { get; set; } = "";
    public string FramePowerLockedSchemeGuid { get; set; } = "";
    public string FramePowerPreviousSchemeGuid { get; set; } = "";
    public bool FramePowerRestorePending { get; set; }
    public bool FramePowerSaveLatencyEnabled { get; set; }
    public bool FrameNicPowerOffEnabled { get; set; }
    public bool FrameUsbSuspendOffEnabled { get; set; }
    public bool FramePcieAspmOffEnabled { get; set; }
    public string UltimatePowerSchemeGuid { get; set; } = "";

    // 钟摆
    public bool OptimalClockEnabled { get; set; }
    public uint OptimalClockResolution100ns { get; set; } = 5130;
    public DateTimeOffset? OptimalClockScanUtc { get; set; }
    public string OptimalClockScanPlatform { get; set; } = "";
    public string OptimalClockScanEnvironment { get; set; } = "";
    public OptimalClockScanMode OptimalClockScanMode { get; set; }
    public OptimalClockScanMode OptimalClockPreferredScanMode { get; set; }
    public uint OptimalClockBestTypical100ns { get; set; }
    public uint OptimalClockBestStable100ns { get; set; }
    public int OptimalClockScanLoadThreads { get; set; }
    public double OptimalClockSafetyMarginMs { get; set; }
    public string OptimalClockStableConditions { get; set; } = "";
    public bool OptimalClockUseCustomResolution { get; set; }
    public uint OptimalClockCustomResolution100ns { get; set; }
    public DateTimeOffset? OptimalClockCustomVerifiedUtc { get; set; }
    public string OptimalClockCustomPlatform { get; set; } = "";
    public string OptimalClockCustomEnvironment { get; set; } = "";
    public string OptimalClockDpcExePath { get; set; } = "";
    public string OptimalClockDpcAcceptedSha { get; set; } = "";
    public bool OptimalClockDpcWindowHidden { get; set; }

    /// <summary>
    /// A missing file gives defaults; an unreadable or malformed one is logged and also gives
    /// defaults. Callers that must not guess use AppSettingsStore.ReadRequired.
    /// </summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"设置读取失败，按默认值使用：{path}；{ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the old one; required also flushes it to disk first.
    /// Returns false when the write failed, leaving the old file in place.
    /// </summary>
    public static bool Save(string path, AppSettings settings, bool required = false)
    {
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, settings);
                stream.Flush(required);
            }
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"设置保存失败：{path}；{ex.Message}");
            try { File.Delete(tmp); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// A deep copy through the same JSON form the file uses.
    /// </summary>
    public AppSettings Copy() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.SerializeToUtf8Bytes(this))!;
}
