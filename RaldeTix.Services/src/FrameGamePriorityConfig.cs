/*
 * A record of game priority settings: CPU, I/O and memory priorities form one group switched by
 * ProcessEnabled, and the GPU priority forms a second group switched by GpuEnabled. Defaults apply
 * whenever a property is not given in an initializer. IsValid checks only the enabled groups, and
 * the static label methods turn each enum value into a display string. Any value without a named
 * arm falls back to the same invalid label.
 */
using System;
using RaldeTix.Models;

namespace RaldeTix.Services;

public sealed record FrameGamePriorityConfig
{
    public bool ProcessEnabled { get; init; } = true;
    public bool GpuEnabled { get; init; } = true;
    public FrameGpuPriority Gpu { get; init; } = FrameGpuPriority.High;
    public FrameCpuPriority Cpu { get; init; } = FrameCpuPriority.AboveNormal;
    public FrameIoPriority Io { get; init; } = FrameIoPriority.Normal;
    public FrameMemoryPriority Memory { get; init; } = FrameMemoryPriority.Normal;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads (!ProcessEnabled || all three defined)
    /// &amp;&amp; (!GpuEnabled || Gpu defined). A disabled group is never inspected. For example,
    /// with ProcessEnabled true and Cpu cast from 99, the result is false. With ProcessEnabled
    /// false, the same Cpu value passes.
    /// </summary>
    public bool IsValid => (!ProcessEnabled || Enum.IsDefined(Cpu) && Enum.IsDefined(Io) && Enum.IsDefined(Memory))
        && (!GpuEnabled || Enum.IsDefined(Gpu));

    /// <summary>
    /// The discard arm catches integers cast to the enum that match no named member, so callers
    /// always get a string back.
    /// </summary>
    public static string GpuLabel(FrameGpuPriority value) => value switch
    {
        FrameGpuPriority.High => "高",
        FrameGpuPriority.AboveNormal => "高于正常",
        FrameGpuPriority.Normal => "正常",
        FrameGpuPriority.BelowNormal => "低于正常",
        FrameGpuPriority.Idle => "低",
        _ => "无效"
    };

    public static string CpuLabel(FrameCpuPriority value) => value switch
    {
        FrameCpuPriority.RealTime => "实时",
        FrameCpuPriority.High => "高",
        FrameCpuPriority.AboveNormal => "高于正常",
        FrameCpuPriority.Normal => "正常",
        FrameCpuPriority.BelowNormal => "低于正常",
        FrameCpuPriority.Idle => "低",
        _ => "无效"
    };

    public static string IoLabel(FrameIoPriority value) => value switch
    {
        FrameIoPriority.High => "高",
        FrameIoPriority.Normal => "正常",
        FrameIoPriority.Low => "低",
        FrameIoPriority.VeryLow => "非常低",
        _ => "无效"
    };

    public static string MemoryLabel(FrameMemoryPriority value) => value switch
    {
        FrameMemoryPriority.Normal => "正常",
        FrameMemoryPriority.BelowNormal => "低于正常",
        FrameMemoryPriority.Medium => "中",
        FrameMemoryPriority.Low => "低",
        FrameMemoryPriority.VeryLow => "非常低",
        _ => "无效"
    };
}
