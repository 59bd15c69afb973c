using System.Buffers.Binary;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 逻辑处理器拓扑：GetLogicalProcessorInformationEx 读核心、封装、Die、NUMA 与 L3，
/// GetSystemCpuSetInformation 读 CPU 集合 ID；CCD 由 CcdTopologyDetector 按 Die（L3 兜底）推定。
/// 只读，不修改任何进程。
/// </summary>
public static class ProcmanCpuTopologyReader
{
    /// <summary>One relationship record reduced to what the topology needs.</summary>
    internal sealed record Domain(int Group, ulong Mask, byte EfficiencyClass = 0, int CacheBytes = 0, int Number = 0);

    /// <summary>
    /// Relationship values used here are 0 processor core, 1 NUMA node, 2 cache, 3 package, 5 die
    /// and 0xffff all. Records come back packed, and each one carries its own size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(byte[]? information, int length, out int returned, nint process, uint flags);

    /// <summary>
    /// Reads every relationship once and slices the same record list into cores, packages, dies,
    /// NUMA nodes and L3 caches, so all views come from one snapshot.
    /// </summary>
    public static ProcmanTopologyResult Read()
    {
        var name = ReadProcessorName();
        var records = ReadRecords();
        var l3 = new List<Domain>();
        // Relationship 2 is cache. Only records that TryReadL3 accepts are kept, and their size is
        // carried in CacheBytes.
        foreach (var record in records.Where(r => BinaryPrimitives.ReadInt32LittleEndian(r) == 2))
            if (CpuCacheRelationshipReader.TryReadL3(record, out var domain)) l3.Add(new(domain.Group, domain.Mask, CacheBytes: domain.CacheSizeBytes));
        return Build(name, ProcmanTopology.SystemGroupMasks(), Processor(records, 0), Processor(records, 3), Processor(records, 5),
            Numa(records), l3, ReadCpuSetIds(), ProcmanCapabilities.CpuSetMasksSupported);
    }

    /// <summary>The CCDs of this machine, empty when they cannot be proven.</summary>
    internal static List<CcdInfo> ReadCcds()
    {
        var records = ReadRecords();
        var l3 = new List<CpuDomain>();
        foreach (var record in records.Where(r => BinaryPrimitives.ReadInt32LittleEndian(r) == 2))
            if (CpuCacheRelationshipReader.TryReadL3(record, out var domain)) l3.Add(domain);
        return DetectCcds(ReadProcessorName(), Processor(records, 0), Processor(records, 5), l3.Select(d => new Domain(d.Group, d.Mask, CacheBytes: d.CacheSizeBytes)).ToList()).Ccds;
    }

    /// <summary>
    /// Assembles the per-processor view from already read domains. Core kinds are named only on
    /// hybrid parts (more than one efficiency class): the highest class is the performance core.
    /// </summary>
    internal static ProcmanTopologyResult Build(string processorName, IReadOnlyList<ProcmanGroupMaskValue> groups, IReadOnlyList<Domain> cores,
        IReadOnlyList<Domain> packages, IReadOnlyList<Domain> dies, IReadOnlyList<Domain> numa, IReadOnlyList<Domain> l3,
        IReadOnlyDictionary<(int Group, int Index), uint> cpuSetIds, bool cpuSetMasksSupported)
    {
        var (ccds, source) = DetectCcds(processorName, cores, dies, l3);
        var hybrid = cores.Select(c => c.EfficiencyClass).Distinct().Count() > 1;
        // DefaultIfEmpty keeps Max from throwing when there are no core records. The top class is
        // then 0.
        var topClass = cores.Select(c => c.EfficiencyClass).DefaultIfEmpty().Max();
        var processors = new List<ProcmanLogicalCpu>();
        foreach (var group in groups.OrderBy(g => g.Group))
        {
            // Each group mask holds up to 64 logical processors, one per bit.
            for (var index = 0; index < 64; index++)
            {
                var bit = 1UL << index;
                if ((group.Mask & bit) == 0) continue;
                // Package and Die are positions in their lists, not OS numbers. The first domain
                // that contains the bit wins.
                int? Find(IReadOnlyList<Domain> domains) { var i = IndexOf(domains, group.Group, bit); return i < 0 ? null : i; }
                var coreIndex = IndexOf(cores, group.Group, bit);
                var core = coreIndex < 0 ? null : cores[coreIndex];
                var l3Index = IndexOf(l3, group.Group, bit);
                var ccd = ccds.FirstOrDefault(c => c.Group == group.Group && (c.Mask & bit) != 0);
                // Thread counts the set bits of the core mask below this CPU. For example, with
                // core mask 0b1100 and index 3, bit - 1 is 0b0111 and the overlap is 0b0100, so
                // Thread is 1 and ThreadCount is 2. Without a core record ThreadCount is 1.
                // NumaNode is the node's own number, not its list position.
                processors.Add(new ProcmanLogicalCpu
                {
                    Group = group.Group, Index = index,
                    Core = core is null ? null : coreIndex,
                    Thread = core is null ? null : BitOperations.PopCount(core.Mask & (bit - 1)),
                    ThreadCount = core is null ? 1 : BitOperations.PopCount(core.Mask),
                    CpuSetId = cpuSetIds.TryGetValue((group.Group, index), out var id) ? id : null,
                    EfficiencyClass = core?.EfficiencyClass,
                    CoreKind = !hybrid || core is null ? "" : core.EfficiencyClass == topClass ? "P" : "E",
                    Package = Find(packages), Die = Find(dies),
                    NumaNode = IndexOf(numa, group.Group, bit) is var n and >= 0 ? numa[n].Number : null,
                    L3 = l3Index < 0 ? null : l3Index, L3Bytes = l3Index < 0 ? null : (uint)l3[l3Index].CacheBytes,
                    Ccd = ccd?.Index,
                });
            }
        }
        return new ProcmanTopologyResult
        {
            CpuSetMasksSupported = cpuSetMasksSupported,
            Groups = groups.Select(g => new ProcmanGroupMask(g.Group, g.Mask)).ToList(),
            Processors = processors,
            ProcessorName = processorName,
            DetectionNote = (ccds.Count > 1 ? $"检测到 {ccds.Count} 个 CCD（{(source == CcdDetectionSource.ProcessorDie ? "系统 Die 拓扑" : "按 L3 推定")}）。" : "未确认多 CCD 结构。")
                + (hybrid ? "混合架构：P 核为最高效率等级。" : "")
                + (cpuSetMasksSupported ? "" : "本系统不支持 CPU 集合组掩码，仅可设置亲和性。"),
        };
    }

    private static (List<CcdInfo> Ccds, CcdDetectionSource Source) DetectCcds(string name, IReadOnlyList<Domain> cores, IReadOnlyList<Domain> dies, IReadOnlyList<Domain> l3)
        => CcdTopologyDetector.Detect(cores.Select(c => new CpuCoreInfo(c.Group, c.Mask)).ToList(),
            dies.Select(d => new CpuDomain(d.Group, d.Mask)).ToList(),
            l3.Select(d => new CpuDomain(d.Group, d.Mask, d.CacheBytes)).ToList(), AmdCcdModelCatalog.Find(name));

    /// <summary>
    /// Returns the first domain in the same group whose mask has the bit, or -1. Overlapping
    /// domains resolve to the earliest one.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Domain> domains, int group, ulong bit)
    {
        for (var i = 0; i < domains.Count; i++)
            if (domains[i].Group == group && (domains[i].Mask & bit) != 0) return i;
        return -1;
    }

    private static string ReadProcessorName()
    {
        // Only processor 0's name is read. A missing key or value gives an empty name.
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return (key?.GetValue("ProcessorNameString") as string ?? "").Trim();
    }

    private static List<byte[]> ReadRecords()
    {
        const int RelationAll = 0xffff;
        var length = 0;
        // This is the size probe. With a null buffer the call only writes the needed length, so
        // its return value is ignored.
        GetLogicalProcessorInformationEx(RelationAll, null, ref length);
        var buffer = new byte[length];
        // A zero length means the probe itself failed. The error code then comes from the probe
        // call.
        if (length == 0 || !GetLogicalProcessorInformationEx(RelationAll, buffer, ref length))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "读取处理器拓扑失败。");
        var records = new List<byte[]>();
        // Each record starts with Relationship and Size; Size is the stride to the next record.
        for (var offset = 0; offset + 8 <= length;)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 4));
            // A size under 8 would stop the offset from advancing, and one running past length
            // would slice beyond the data. Either case makes the whole read fail.
            if (size < 8 || offset + size > length) throw new InvalidDataException("处理器拓扑记录长度无效。");
            // Each record is copied out so the parsers below can use offsets relative to the
            // record start.
            records.Add(buffer[offset..(offset + size)]);
            offset += size;
        }
        return records;
    }

    /// <summary>PROCESSOR_RELATIONSHIP: EfficiencyClass at 9, GroupCount at 30, GROUP_AFFINITY array from 32.</summary>
    private static List<Domain> Processor(List<byte[]> records, int relationship)
    {
        var domains = new List<Domain>();
        // 48 bytes is the header plus one GROUP_AFFINITY. Shorter records are skipped.
        foreach (var record in records.Where(r => BinaryPrimitives.ReadInt32LittleEndian(r) == relationship && r.Length >= 48))
        {
            int groups = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(30));
            // Each GROUP_AFFINITY is 16 bytes, with the mask at +0 and the group at +8. The loop
            // stops at the record end even if GroupCount claims more. Every group of one record
            // gets that record's efficiency class.
            for (var i = 0; i < groups && 32 + 16 * i + 10 <= record.Length; i++)
                domains.Add(new(BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(32 + 16 * i + 8)),
                    BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(32 + 16 * i)), record[9]));
        }
        return domains;
    }

    /// <summary>NUMA_NODE_RELATIONSHIP: NodeNumber at 8, GROUP_AFFINITY at 32.</summary>
    private static List<Domain> Numa(List<byte[]> records)
        => records.Where(r => BinaryPrimitives.ReadInt32LittleEndian(r) == 1 && r.Length >= 48)
            .Select(r => new Domain(BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(40)), BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(32)),
                Number: (int)BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(8)))).ToList();

    /// <summary>SYSTEM_CPU_SET_INFORMATION: Id at 8, Group at 12, LogicalProcessorIndex at 14.</summary>
    private static Dictionary<(int Group, int Index), uint> ReadCpuSetIds()
    {
        var ids = new Dictionary<(int, int), uint>();
        // Size probe with no buffer. A zero or negative length leaves the result empty, so CPU set
        // IDs are optional rather than an error.
        GetSystemCpuSetInformation(null, 0, out var length, 0, 0);
        if (length <= 0) return ids;
        var buffer = new byte[length];
        // A failed read also returns no IDs instead of throwing, unlike ReadRecords.
        if (!GetSystemCpuSetInformation(buffer, length, out length, 0, 0)) return ids;
        for (var offset = 0; offset + 24 <= length;)
        {
            // Size sits at 0 and Type at 4, and Size is the stride. A size under 24 would not step
            // past the header, so parsing stops there.
            var size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
            if (size < 24) break;
            // Type 0 is the CPU set entry, and other types are stepped over. A repeated (group,
            // index) keeps the last ID.
            if (BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset + 4)) == 0)
                ids[(BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset + 12)), buffer[offset + 14])] = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 8));
            offset += size;
        }
        return ids;
    }
}
