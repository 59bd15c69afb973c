/*
 * Classifies a cache file that starts with the bytes "nvph" by rebuilding its record chain. Read
 * checks the header and a declared used length, then scans the first 8 KiB for a 4-byte aligned
 * magic with version 6 to 13. At each hit it tries every candidate prefix size as the record
 * header in front of it, and accepts a chain only if prefixes and payloads tile exactly up to the
 * used length. Record count and average footprint pick a layer. Unknown chains, and any result
 * that is not Bytecode or NvucAuxiliary, are then checked at payload level by NvphSmallCacheProbe.
 */
using System.Buffers.Binary;

namespace RaldeTix.Inspection;

internal static class NvphLayoutProbe
{
    /// <summary>
    /// Prefix lengths are tried in this order. A record's payload size is read from offset 8 of the
    /// prefix, so every candidate must be at least 12 bytes.
    /// </summary>
    private static readonly int[] CandidatePrefixes = [16, 24, 32];

    // Records averaging at least twelve kilobytes are classified as
    // pipeline state objects.
    private const int PsoLayerMinAverage = 12 * 1024;
    /// <summary>
    /// Chains with fewer records are never classified by size alone and fall through to
    /// NvphSmallCacheProbe.Read.
    /// </summary>
    private const int MinRecords = 200;

    // Smaller chains below this used size stay unclassified instead of
    // being reported as bytecode.
    private const long MinBytecodeUsedBytes = 4L * 1024 * 1024;

    // Bounds the record chain walked for every candidate prefix.
    private const int MaxRecords = 200_000;

    /// <summary>
    /// Unknown is the zero value, so a default result, or a bare default returned from
    /// NvphSmallCacheProbe, means Unknown.
    /// </summary>
    internal enum NvphLayer
    {
        Unknown,
        Pso,
        Bytecode,
        NvucAuxiliary
    }

    /// <summary>
    /// Ok is true only for a result built from an accepted chain. Every failure returns default,
    /// which has Ok false, zero counts and Layer Unknown. AverageFootprint counts the prefix
    /// together with the payload.
    /// </summary>
    internal readonly record struct NvphProbeResult(
        bool Ok,
        long UsedBytes,
        int Records,
        int AverageFootprint,
        NvphLayer Layer);

    /// <summary>
    /// Any failure yields default, including exceptions from opening or reading, which the catch
    /// swallows. ReadWrite sharing lets a file that another process holds open for writing still be
    /// opened.
    /// </summary>
    internal static NvphProbeResult Read(string path)
    {
        try
        {
            using var file = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            long length = file.Length;
            if (length < 4096)
                return default;

            // The header holds the four magic bytes at offset 0 and the little-endian used length
            // at offset 8.
            var header = new byte[16];
            if (file.Read(header, 0, header.Length) != header.Length)
                return default;

            if (header[0] != (byte)'n' || header[1] != (byte)'v' ||
                header[2] != (byte)'p' || header[3] != (byte)'h')
                return default;

            // Multi-GB buffer caches preallocate far beyond their payload.
            ulong declaredUsed = BinaryPrimitives.ReadUInt64LittleEndian(
                header.AsSpan(8));
            // The used length must be at least 4096 and fit inside the file, and the chain walk
            // never reads past it.
            if (declaredUsed < 4096)
                return default;
            if (declaredUsed > (ulong)length)
                return default;

            // The window starts again at offset 0 with the header included, and is capped at 8 KiB
            // or the used length; for example, used 5000 gives a 5000-byte window.
            int windowLength =
                (int)Math.Min(8 * 1024, (long)declaredUsed);
            var window = new byte[windowLength];
            // Rewinds because reading the header left the stream at offset 16.
            file.Position = 0;
            int filled = 0;
            while (filled < windowLength)
            {
                int read = file.Read(window, filled, windowLength - filled);
                if (read <= 0)
                    break;
                filled += read;
            }
            if (filled < 12)
                return default;

            var recordHeader = new byte[32];
            // One budget is shared by all magic positions and prefixes: 200,000 × 3 = 600,000
            // record reads before the probe gives up.
            long scanBudget = MaxRecords * (long)CandidatePrefixes.Length;

            // Every 4-byte aligned offset is tested as a magic: low 16 bits 0x1234 and a version
            // byte (bits 16 to 23) from 6 to 13.
            for (int position = 0; position + 4 <= filled; position += 4)
            {
                uint magic = BinaryPrimitives.ReadUInt32LittleEndian(
                    window.AsSpan(position));
                if ((magic & 0xFFFF) != 0x1234)
                    continue;

                uint version = (magic >> 16) & 0xFF;
                if (version < 6 || version > 13)
                    continue;

                NvphProbeResult? discovered = null;
                int discoveredHeader = 0;
                int discoveredPrefix = 0;
                foreach (var candidate in CandidatePrefixes)
                {
                    // The prefix is assumed to sit directly before the magic, so the magic is the
                    // first word of the first record's payload. Chain starts beyond offset 4096
                    // are not tried.
                    int headerPosition = position - candidate;
                    if (headerPosition < 0 || headerPosition > 4096)
                        continue;

                    if (headerPosition + candidate > (long)declaredUsed)
                        continue;

                    long cursor = headerPosition;
                    long payloadSum = 0;
                    int records = 0;
                    bool valid = true;

                    // Each step advances by prefix plus payload. A non-positive size, or a payload
                    // reaching past the used length, marks this candidate invalid.
                    while (cursor + candidate <= (long)declaredUsed &&
                           records < MaxRecords)
                    {
                        if (scanBudget-- <= 0)
                            return default;

                        file.Position = cursor;
                        file.ReadExactly(
                            recordHeader.AsSpan(0, candidate));

                        int finalSize = BinaryPrimitives.ReadInt32LittleEndian(
                            recordHeader.AsSpan(8));
                        if (finalSize <= 0 ||
                            cursor + candidate + finalSize > (long)declaredUsed)
                        {
                            valid = false;
                            break;
                        }

                        payloadSum += finalSize;
                        records++;
                        cursor += candidate + finalSize;
                    }

                    // Hitting the record cap with data still left abandons the whole probe, not
                    // just this candidate.
                    if (records == MaxRecords && cursor < (long)declaredUsed)
                        return default;

                    // The chain must end exactly at the used length: records × prefix + payloads =
                    // used − start. For example, 250 records with prefix 32 and 3,200,000 payload
                    // bytes from start 0 need used 3,208,000.
                    if (valid &&
                        records > 0 &&
                        (long)records * candidate + payloadSum ==
                            (long)declaredUsed - headerPosition)
                    {
                        // Continuing that example, 3,208,000 / 250 = 12,832, which reaches 12,288
                        // and yields Pso. Below that average, only a used length of at least 4 MiB
                        // gives Bytecode.
                        int average =
                            (int)((payloadSum + (long)records * candidate) /
                                  records);
                        var detectedLayer = records < MinRecords
                            ? NvphLayer.Unknown
                            : average >= PsoLayerMinAverage
                                ? NvphLayer.Pso
                                : (long)declaredUsed >= MinBytecodeUsedBytes
                                    ? NvphLayer.Bytecode
                                    : NvphLayer.Unknown;

                        // More than one self-consistent record chain in
                        // one window is not a reliable classification.
                        if (discovered.HasValue)
                            return default;

                        discovered = new NvphProbeResult(
                            true,
                            (long)declaredUsed,
                            records,
                            average,
                            detectedLayer);
                        // Kept so the small-cache probe walks the same chain from the same start
                        // with the same prefix.
                        discoveredHeader = headerPosition;
                        discoveredPrefix = candidate;
                    }
                }

                // The first position that yields a chain decides the result, and later positions
                // are not scanned.
                if (discovered.HasValue)
                {
                    var result = discovered.GetValueOrDefault();
                    // Unknown chains, including any under 200 records, get a payload-level verdict
                    // of Bytecode, NvucAuxiliary or Unknown.
                    if (result.Layer == NvphLayer.Unknown)
                    {
                        result = result with
                        {
                            Layer = NvphSmallCacheProbe.Read(
                                file,
                                discoveredHeader,
                                discoveredPrefix,
                                (long)declaredUsed,
                                result.Records)
                        };
                    }

                    // Any other layer, Pso included, becomes Bytecode if one of the first eight
                    // records decodes to a known bytecode magic. That check runs only for files of
                    // at least 4 MiB.
                    if (result.Layer != NvphLayer.Bytecode &&
                        result.Layer != NvphLayer.NvucAuxiliary &&
                        NvphSmallCacheProbe.ContainsLargeBytecode(
                            file,
                            discoveredHeader,
                            discoveredPrefix,
                            (long)declaredUsed,
                            result.Records))
                    {
                        result = result with { Layer = NvphLayer.Bytecode };
                    }

                    return result;
                }
            }

            return default;
        }
        catch
        {
            return default;
        }
    }
}
