/*
 * Plain data shapes used by the frame service: a DWM monitoring snapshot, argument and result
 * types for CPU frame operations, Defender preflight and post-apply reports, and DPC pendulum
 * configuration, status and journal types. Apart from property defaults and the computed
 * NeedsGuidance, they only hold values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RaldeTix.Services
{
    /// <summary>
    /// Immutable record with init-only properties, so an updated snapshot is made with a
    /// with-expression rather than by mutation.
    /// </summary>
    public sealed record DwmMonitorSnapshot
    {
        public bool Monitoring { get; init; }
        public bool CheckingAfterRestart { get; init; }
        public bool RestartedThisGame { get; init; }
        public int RestartCount { get; init; }
        /// <summary>
        /// Pid, CpuCorePercent and WorkingSetMiB are nullable, so "no value" stays distinct from a
        /// real zero.
        /// </summary>
        public int? Pid { get; init; }
        public double? CpuCorePercent { get; init; }
        public double? WorkingSetMiB { get; init; }
        public bool HasError { get; init; }
        public string Message { get; init; } = "未启用";
        public DateTimeOffset UpdatedUtc { get; init; }
    }

    public sealed class CpuFrameToggleArgs { public bool Enabled { get; set; } }
    public sealed class CpuFrameAffinityArgs { public ulong Mask { get; set; } }
    public sealed class CpuFramePowerLockArgs { public bool Enabled { get; set; } public string TargetGuid { get; set; } = ""; }
    public sealed class CpuFrameTempArgs
    {
        public bool ForegroundResponsiveness { get; set; }
        public bool ForegroundPriority { get; set; }
        public bool NicPowerOff { get; set; }
        public bool UsbSuspendOff { get; set; }
        public bool PcieAspmOff { get; set; }
        public bool LaptopExcluded { get; set; }
    }
    /// <summary>
    /// WhenWritingDefault leaves a false flag out of the serialized JSON, so only flags set to true
    /// are written.
    /// </summary>
    public sealed class CpuFrameGamePowerArgs { [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool CoreParking { get; set; } [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool EcoQos { get; set; } }
    public sealed class CpuFrameAffinityCheckArgs { public ulong Mask { get; set; } }
    public sealed class CpuFrameAffinityCheckResult { public bool Ok { get; init; } public string Reason { get; init; } = ""; }
    public sealed class CpuFramePendingResult { public bool Pending { get; init; } }
    public sealed class CpuFrameMemoryLimitResult { public bool Detected { get; init; } public int RemovedMb { get; init; } public string RawOutput { get; init; } = ""; }
    /// <summary>
    /// Starts as an empty list rather than null when nothing is assigned.
    /// </summary>
    public sealed class CpuFramePreservePowerArgs { public List<FrameIncompletePowerBackup> Confirmed { get; set; } = []; }

    public sealed class DefenderBatchItem { public string Name { get; set; } = ""; public string Ops { get; set; } = ""; public bool? TurnOn { get; set; } }
    public sealed class DefenderPreflightReport
    {
        public bool DefenderPresent { get; set; }
        public bool InitialRealTimeProtectionOn { get; set; }
        public bool TamperProtectionOn { get; set; }
        public bool DefenderOffTweakInBatch { get; set; }
        public bool DefenderRestoreTweakInBatch { get; set; }
        /// <summary>
        /// Grouping is (DefenderPresent &amp;&amp; (real-time or tamper on)) || third-party names
        /// present. For example, with Defender absent and one third-party antivirus name listed,
        /// the result is still true.
        /// </summary>
        public bool NeedsGuidance => DefenderPresent && (InitialRealTimeProtectionOn || TamperProtectionOn) || ThirdPartyAvNames.Count > 0;
        public List<string> SecurityItemNames { get; set; } = [];
        public List<string> ThirdPartyAvNames { get; set; } = [];
        public List<string> ExclusionPaths { get; set; } = [];
    }
    /// <summary>
    /// CleanupSucceeded starts true, so it reads false only when a caller explicitly sets it.
    /// </summary>
    public sealed class DefenderPostApplyResult { public string Message { get; set; } = ""; public bool Remind { get; set; } public bool DefenderLeftOff { get; set; } public bool RequiresReboot { get; set; } public bool CleanupSucceeded { get; set; } = true; }
    public sealed class DefenderProtectionState { public bool RealTimeOn { get; set; } public bool TamperOn { get; set; } }

    /// <summary>
    /// Positional records with value equality: two instances holding the same path and flag compare
    /// equal.
    /// </summary>
    public sealed record DpcPendulumConfigureArgs(string ExePath, bool Confirmed);
    public sealed record DpcPendulumStatus(bool FileVerified, string ExePath, string Message);
    public sealed class DpcPendulumJournal
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits with no
        /// hyphens. Deserialization can overwrite it with a stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string BootId { get; set; } = "";
        public string ExePath { get; set; } = "";
        /// <summary>
        /// A freshly constructed journal starts in the "intent" phase, and the numeric fields start
        /// at zero.
        /// </summary>
        public string Phase { get; set; } = "intent";
        public int Pid { get; set; }
        public long StartTicks { get; set; }
        public string ServicePath { get; set; } = "";
        public int ControllerPid { get; set; }
        public long ControllerStartTicks { get; set; }
    }
}
