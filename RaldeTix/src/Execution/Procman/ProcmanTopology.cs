using System.Runtime.InteropServices;

namespace RaldeTix.Execution.Procman;

/// <summary>处理器组掩码：读取本机活动处理器组，并把组掩码写成 "g0:0xFF; g1:0x3" 文本。</summary>
public static class ProcmanTopology
{
    [DllImport("kernel32.dll")] private static extern ushort GetActiveProcessorGroupCount();
    [DllImport("kernel32.dll")] private static extern uint GetActiveProcessorCount(ushort group);

    /// <summary>
    /// Groups with no active processors are left out, so group numbers in the list can have gaps.
    /// </summary>
    public static IReadOnlyList<ProcmanGroupMaskValue> SystemGroupMasks()
    {
        var masks = new List<ProcmanGroupMaskValue>();
        var groups = GetActiveProcessorGroupCount();
        for (ushort group = 0; group < groups; group++)
        {
            // A group mask is 64 bits wide. Capping the count keeps the shift below 64.
            var count = Math.Min(64u, GetActiveProcessorCount(group));
            // In C#, 1UL << 64 wraps to 1, so a full group uses MaxValue instead. For example, 12
            // processors give (1 << 12) − 1 = 0xFFF.
            if (count > 0) masks.Add(new(group, count == 64 ? ulong.MaxValue : (1UL << (int)count) - 1));
        }
        return masks;
    }

    /// <summary>The text form that ParseGroupMasks in the engine reads back.</summary>
    internal static string Describe(IEnumerable<ProcmanGroupMaskValue> masks)
        => string.Join("; ", masks.OrderBy(m => m.Group).Select(m => $"g{m.Group}:0x{m.Mask:X}"));
}
