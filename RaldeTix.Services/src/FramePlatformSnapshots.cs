/*
 * Immutable records hold status snapshots of process priority work and of NVIDIA
 * foreground/background GPU share settings. NvidiaGpuShareInfo also decides which share
 * percentages its reported limits permit.
 */
using System;

namespace RaldeTix.Services;

public sealed record FrameGamePrioritySnapshot
{
    public int GpuAppliedCount { get; init; }
    public int GpuBackupCount { get; init; }
    public int GpuProtocolVersion { get; init; }
    public bool Maintaining { get; init; }
    public bool HasError { get; init; }
    public bool RestorePending { get; init; }
    public int BackupCount { get; init; }
    public int InstanceCount { get; init; }
    public int CpuAppliedCount { get; init; }
    public int IoAppliedCount { get; init; }
    public int MemoryAppliedCount { get; init; }
    public string Message { get; init; } = "尚未核对三角洲进程优先级";
    public DateTimeOffset UpdatedUtc { get; init; }
}

public sealed record NvidiaGpuShareInfo
{
    public bool Supported { get; init; }
    /// <summary>
    /// Defaults to true, so a record built without setting it reports HagsEnabled as on.
    /// </summary>
    public bool HagsEnabled { get; init; } = true;
    public string HardwareKey { get; init; } = "";
    public int Current { get; init; }
    public int Default { get; init; }
    public int Minimum { get; init; }
    public int Maximum { get; init; }
    public int Step { get; init; }
    /// <summary>
    /// Bits 1, 2, 4 and 8 mark 0, 10, 20 and 50 percent as presets that Allows accepts even when
    /// they are off the step grid.
    /// </summary>
    public uint PresetMask { get; init; }

    /// <summary>
    /// Requires Supported and a value from 0 to 100, then accepts either a preset bit or a value on
    /// the Minimum-to-Maximum grid. For example, with Minimum 5, Maximum 95 and Step 15, 35 passes
    /// because (35-5)%15 is 0, but 40 fails. A Step of 0 skips the grid test before the modulo, so
    /// no division by zero occurs.
    /// </summary>
    public bool Allows(int percent) => Supported && percent is >= 0 and <= 100 && (percent switch
    {
        0 => (PresetMask & 1) != 0,
        10 => (PresetMask & 2) != 0,
        20 => (PresetMask & 4) != 0,
        50 => (PresetMask & 8) != 0,
        _ => false,
    } || Step > 0 && Minimum >= 0 && Maximum <= 100 && Minimum <= Maximum &&
          percent >= Minimum && percent <= Maximum && (percent - Minimum) % Step == 0);
}

public sealed record FrameNvidiaGpuShareSnapshot
{
    public int ProtocolVersion { get; init; }
    public bool Maintaining { get; init; }
    public bool HasError { get; init; }
    public bool RestorePending { get; init; }
    /// <summary>
    /// Defaults to an info whose Supported is false, so Allows rejects every percent until a
    /// populated info is assigned.
    /// </summary>
    public NvidiaGpuShareInfo Info { get; init; } = new();
    public string Message { get; init; } = "尚未检测 NVIDIA 前后台比例";
    public DateTimeOffset UpdatedUtc { get; init; }
}
