using System.Buffers.Binary;
using System.Text;

namespace RaldeTix.Services.CrashDiagnostics;

/// <summary>
/// Reads the fixed header of a Windows kernel crash dump ("PAGEDUMP" for 32-bit, "PAGEDU64" for
/// 64-bit systems, full, kernel and small dumps alike): the stop code, its four arguments, the dump
/// time and the machine. Memory pages are never read.
/// </summary>
internal static class KernelDumpReader
{
    internal static KernelDump Read(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var header = new byte[0x2000];
        int length = 0;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            while (length < header.Length && stream.Read(header, length, header.Length - length) is var read and > 0) length += read;
        token.ThrowIfCancellationRequested();
        return Parse(path, header[..length]);
    }

    internal static KernelDump Parse(string path, byte[] header)
    {
        string signature = header.Length >= 8 ? Encoding.ASCII.GetString(header, 0, 8) : "";
        if (signature.StartsWith("MDMP", StringComparison.Ordinal))
            throw new InvalidDataException("这是应用程序的用户态转储（MDMP），不是蓝屏生成的内核转储。");
        bool wide = signature == "PAGEDU64";
        if (!wide && signature != "PAGEDUMP" || header.Length < 0x1000)
            throw new InvalidDataException("不是可识别的 Windows 内核转储文件头，或文件不完整。");
        // DUMP_HEADER64 and DUMP_HEADER32 place the same fields at different offsets.
        uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(offset));
        ulong U64(int offset) => BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(offset));
        uint machine = U32(wide ? 0x30 : 0x20);
        uint code = U32(wide ? 0x38 : 0x28);
        ulong[] args = wide ? [U64(0x40), U64(0x48), U64(0x50), U64(0x58)] : [U32(0x2C), U32(0x30), U32(0x34), U32(0x38)];
        uint dumpType = U32(wide ? 0xF98 : 0xF88);
        long fileTime = (long)U64(wide ? 0xFA8 : 0xFC0);
        // A time outside 2000 to tomorrow is a damaged or foreign field; the caller then uses the
        // file time.
        DateTimeOffset? crashTime = fileTime > 0 && fileTime <= DateTime.MaxValue.ToFileTime()
            && DateTimeOffset.FromFileTime(fileTime) is var time && time.Year >= 2000 && time <= DateTimeOffset.UtcNow.AddDays(1) ? time : null;
        string kind = dumpType switch
        {
            1 or 5 => "完整内存转储", 2 or 6 => "内核内存转储", 4 => "小型内存转储", _ => $"类型 {dumpType}"
        };
        string architecture = machine switch { 0x8664 => "x64", 0x14C => "x86", 0xAA64 => "ARM64", _ => $"机器 0x{machine:X}" };
        return new KernelDump(path, signature + " · " + kind, code, args, crashTime, architecture);
    }
}
