/*
 * Maps the capability combo box index to backend capability names, and gives each capability its
 * value choices, default choice and display title. The switches below refer to positions in
 * Capabilities, so reordering that array changes their meaning.
 */
using System;

namespace RaldeTix.Views;

internal static class ProcessRuleChoices
{
    internal static readonly string[] Capabilities = ["priority", "ecoQos", "priorityBoost", "affinity", "cpuSet", "ioPriority", "memoryPriority", "gpuPriority"];
    /// <summary>
    /// An out-of-range index, such as -1 when nothing is selected, gives null.
    /// </summary>
    internal static string? CapabilityAt(int index) => index >= 0 && index < Capabilities.Length ? Capabilities[index] : null;
    /// <summary>
    /// This lookup ignores case and returns -1 for an unknown name.
    /// </summary>
    internal static int IndexOf(string capability) => Array.FindIndex(Capabilities, c => c.Equals(capability, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Indexes 3 and 4 are affinity and cpuSet, which use a mask text. ValuesFor returns an empty
    /// list for them.
    /// </summary>
    internal static bool UsesMask(int index) => index is 3 or 4;
    internal static (string Title, string Value)[] ValuesFor(int index) => index switch
    {
        0 => [("低", "Idle"), ("低于正常", "BelowNormal"), ("正常", "Normal"), ("高于正常", "AboveNormal"), ("高", "High")],
        1 => [("开启效率模式", "true"), ("关闭效率模式", "false")],
        2 => [("启用动态提升", "True"), ("关闭动态提升", "False")],
        5 => [("很低", "VeryLow"), ("低", "Low"), ("正常", "Normal"), ("高", "High")],
        6 => [("很低", "1"), ("低", "2"), ("中等", "3"), ("低于正常", "4"), ("正常（最高可用）", "5")],
        7 => [("低", "0"), ("低于正常", "1"), ("正常", "2"), ("高于正常", "3"), ("高", "4")],
        _ => []
    };
    /// <summary>
    /// The result indexes into ValuesFor. For example, priority (0) gives 2, which is "Normal", and
    /// memoryPriority (6) gives 4, which is "5".
    /// </summary>
    internal static int DefaultValueIndex(int index) => index switch { 0 or 5 or 7 => 2, 6 => 4, _ => 0 };
    /// <summary>
    /// This match is case-sensitive, and unknown names fall back to the raw capability string.
    /// </summary>
    internal static string Title(string capability) => capability switch
    {
        "priority" => "CPU 优先级", "affinity" => "CPU 亲和性", "cpuSet" => "CPU 集合",
        "memoryPriority" => "内存优先级", "ecoQos" => "效率模式（EcoQoS）", "priorityBoost" => "动态优先级提升",
        "ioPriority" => "I/O 优先级", "gpuPriority" => "GPU 调度优先级", "gpuPreference" => "GPU 首选项", _ => capability
    };
}
