/*
 * Verifies NVPH records at payload level by decoding their stored or zstd-compressed bodies and
 * reading the first four decoded bytes. Both entry methods walk the chain NvphLayoutProbe found,
 * starting at header offset 1488 with a 32-byte prefix. For each record they read a 144-byte
 * envelope (prefix plus 112 bytes of fixed little-endian fields), check those fields, then read
 * the frame placed after the fixed fields and a pipeline block. Read handles files under 4 MiB and
 * needs every record to decode to NVuc data, while ContainsLargeBytecode handles larger files and
 * inspects at most eight records. SingleFrame parses zstd frame headers before any decompression.
 */
using System.Buffers;
using System.Buffers.Binary;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace RaldeTix.Inspection;

// Recognizes small NVPH caches whose records carry fixed-layout envelopes
// followed by a single zstd frame. Records that cannot be fully verified
// leave the cache unknown.
internal static class NvphSmallCacheProbe
{
    /// <summary>
    /// Read handles only files and used lengths below this, and ContainsLargeBytecode handles only
    /// files at or above the same 4 MiB.
    /// </summary>
    private const int MaxFileBytes = 4 * 1024 * 1024;
    private const int MaxRecords = 4096;
    /// <summary>
    /// Caps a record's compressed and decompressed sizes and every zstd block size. It equals the
    /// 2^17-byte decoder window set by windowLogMax 17.
    /// </summary>
    private const int MaxFrameBytes = 128 * 1024;
    /// <summary>
    /// Caps the running decoded total in Read. Even 4096 records of up to 128 KiB each cannot
    /// decode more than 8 MiB.
    /// </summary>
    private const int MaxDecodedBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Returns true as soon as one of the first eight records decodes to a bytecode magic, NVuc
    /// included. Any failed check, short read or decode error returns false.
    /// </summary>
    internal static bool ContainsLargeBytecode(
        FileStream file,
        int header,
        int prefix,
        long used,
        int records)
    {
        if (file.Length < 4 * 1024 * 1024 || header != 1488 || prefix != 32)
            return false;

        try
        {
            using var decompressor = new Decompressor();
            decompressor.SetParameter(
                ZSTD_dParameter.ZSTD_d_windowLogMax, 17);
            var envelope = new byte[144];
            // Offsets are relative to the record payload after the prefix, so Field(0) is the same
            // magic word the layout probe scanned for.
            ulong Field(int position) =>
                BinaryPrimitives.ReadUInt64LittleEndian(
                    envelope.AsSpan(prefix + position));

            long cursor = header;
            for (int index = 0; index < Math.Min(8, records); index++)
            {
                if (cursor + envelope.Length > used) return false;
                file.Position = cursor;
                file.ReadExactly(envelope);

                int recordSize = BinaryPrimitives.ReadInt32LittleEndian(
                    envelope.AsSpan(8));
                ulong pipelineSize = Field(80);
                ulong compressedSize = Field(88);
                ulong decompressedSize = Field(96);
                ulong compression = Field(104);

                // Field(0) must be 0x000D1234, which is magic 0x1234 with version byte 13. The
                // record size must equal 112 fixed bytes plus the pipeline block plus the frame:
                // with pipeline 8 and a 1000-byte frame, recordSize is 1120 and the next record
                // starts 1152 bytes later.
                bool sized =
                    Field(0) == 0x000D1234UL &&
                    Field(8) == 64 &&
                    Field(56) == 2 &&
                    Field(64) == 22136 &&
                    Field(72) == 48 &&
                    (pipelineSize == 1 || pipelineSize == 8 ||
                        pipelineSize == 16) &&
                    compressedSize >= 4 &&
                    compressedSize <= (ulong)MaxFrameBytes &&
                    decompressedSize >= 32 &&
                    decompressedSize <= (ulong)MaxFrameBytes &&
                    (compression == 1 || compression == 2) &&
                    recordSize == 112 + (long)pipelineSize +
                        (long)compressedSize &&
                    cursor + prefix + recordSize <= used;
                if (!sized) return false;

                // The frame sits after the prefix, the 112 fixed bytes and the pipeline block.
                file.Position = cursor + prefix + 112 +
                    (long)pipelineSize;
                byte[] frame = new byte[(int)compressedSize];
                file.ReadExactly(frame);
                byte[] decoded;
                // Compression 1 is handled as stored bytes, so both sizes must agree; compression
                // 2 goes through zstd.
                if (compression == 1)
                {
                    if (compressedSize != decompressedSize) return false;
                    decoded = frame;
                }
                else
                {
                    // The frame must be one well-formed zstd frame whose declared content size
                    // equals the envelope's decompressed size before decoding starts, and the
                    // decoder must fill the buffer exactly.
                    if (!SingleFrame(frame) ||
                        Decompressor.GetDecompressedSize(
                            new ArraySegment<byte>(frame)) !=
                            decompressedSize)
                        return false;
                    decoded = new byte[(int)decompressedSize];
                    if (decompressor.Unwrap(frame, decoded) != decoded.Length)
                        return false;
                }

                // The envelope checks guarantee at least 32 decoded bytes, so reading four is in
                // range.
                uint decodedMagic =
                    BinaryPrimitives.ReadUInt32LittleEndian(decoded);
                bool isBytecode = decodedMagic is
                    0x00525453 or // "STR\0"
                    0x43425844 or // DXBC
                    0x464C457F or // ELF
                    0x6375564E or // NVuc
                    0xDEC04342;   // LLVM bitcode
                if (isBytecode)
                    return true;
                cursor += prefix + recordSize;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns Bytecode when the first non-NVuc record decodes to a known bytecode magic. Returns
    /// NvucAuxiliary when every record is NVuc and the walk ends exactly at used, and Unknown
    /// (default) otherwise.
    /// </summary>
    internal static NvphLayoutProbe.NvphLayer Read(
        FileStream file, int header, int prefix, long used, int records)
    {
        if (file.Length >= MaxFileBytes || used >= MaxFileBytes ||
            records < 1 || records > MaxRecords ||
            header != 1488 || prefix != 32) return default;

        try
        {
            using var decompressor = new Decompressor();
            decompressor.SetParameter(
                ZSTD_dParameter.ZSTD_d_windowLogMax, 17);
            var envelope = new byte[144];
            ulong Field(int position) =>
                BinaryPrimitives.ReadUInt64LittleEndian(
                    envelope.AsSpan(prefix + position));

            long cursor = header;
            long decodedTotal = 0;
            for (int index = 0; index < records; index++)
            {
                if (cursor + envelope.Length > used)
                    return default;
                file.Position = cursor;
                file.ReadExactly(envelope);

                int recordSize = BinaryPrimitives.ReadInt32LittleEndian(
                    envelope.AsSpan(8));
                ulong pipelineSize = Field(80);
                ulong compressedSize = Field(88);
                ulong decompressedSize = Field(96);
                // Same envelope rules as ContainsLargeBytecode, except compression must be 2, so
                // every record goes through zstd, and the running decoded total may not pass 8
                // MiB.
                bool envelopeValid =
                    BinaryPrimitives.ReadUInt64LittleEndian(
                        envelope.AsSpan(prefix)) == 0x000D1234 &&
                    Field(8) == 64 &&
                    Field(56) == 2 &&
                    Field(64) == 22136 &&
                    Field(72) == 48 &&
                    Field(104) == 2 &&
                    (pipelineSize == 1 || pipelineSize == 8 ||
                        pipelineSize == 16) &&
                    compressedSize >= 4 &&
                    compressedSize <= 128 * 1024 &&
                    decompressedSize >= 32 &&
                    decompressedSize <= 128 * 1024 &&
                    recordSize == 112 + (long)pipelineSize +
                        (long)compressedSize &&
                    cursor + prefix + recordSize <= used &&
                    decodedTotal + (long)decompressedSize <=
                        MaxDecodedBytes;
                if (!envelopeValid)
                    return default;

                file.Position = cursor + prefix + 112 +
                    (long)pipelineSize;
                var frame = new byte[(int)compressedSize];
                file.ReadExactly(frame);
                if (!SingleFrame(frame) ||
                    Decompressor.GetDecompressedSize(
                        new ArraySegment<byte>(frame)) !=
                        decompressedSize)
                    return default;
                var decoded = new byte[(int)decompressedSize];
                if (decompressor.Unwrap(frame, decoded) != decoded.Length)
                    return default;
                decodedTotal += decoded.Length;

                // NVuc records continue the walk, and the first record with any other magic ends
                // it.
                if (!decoded.AsSpan(0, 4).SequenceEqual("NVuc"u8))
                {
                    uint decodedMagic =
                        BinaryPrimitives.ReadUInt32LittleEndian(decoded);
                    bool isBytecode = decodedMagic is
                        0x00525453 or // "STR\0"
                        0x43425844 or // DXBC
                        0x464C457F or // ELF
                        0xDEC04342;   // LLVM bitcode
                    return isBytecode
                        ? NvphLayoutProbe.NvphLayer.Bytecode
                        : default;
                }

                cursor += prefix + recordSize;
            }

            // All records are consumed at this point, and the cursor must land exactly on the used
            // length.
            return cursor == used
                ? NvphLayoutProbe.NvphLayer.NvucAuxiliary
                : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Parses only frame and block headers, following the zstd format. A frame is accepted only if
    /// its last block, plus an optional 4-byte checksum, ends exactly at the end of the buffer, so
    /// trailing bytes or a second frame are rejected.
    /// </summary>
    private static bool SingleFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 6 ||
            BinaryPrimitives.ReadUInt32LittleEndian(frame) != 0xFD2FB528)
            return false;

        byte descriptor = frame[4];
        // Bit 3 of the frame header descriptor is reserved and must be zero.
        if ((descriptor & 0x08) != 0)
            return false;

        bool singleSegment = (descriptor & 0x20) != 0;
        int dictionaryLength = (descriptor & 0x03) switch
        {
            0 => 0,
            1 => 1,
            2 => 2,
            _ => 4
        };
        int contentLength = (descriptor >> 6) switch
        {
            0 => singleSegment ? 1 : 0,
            1 => 2,
            2 => 4,
            _ => 8
        };
        // Skips the magic, descriptor, window byte (absent for single-segment frames), dictionary
        // id and content size. Example: descriptor 0x20 is single-segment with size flag 0, so the
        // content size takes one byte and blocks start at 5 + 0 + 0 + 1 = 6.
        int cursor = 5 + (singleSegment ? 0 : 1) +
            dictionaryLength + contentLength;
        while (cursor + 3 <= frame.Length)
        {
            // Each block header is 3 little-endian bytes: bit 0 marks the last block, bits 1 and 2
            // give the type, and the rest give the size.
            int header = frame[cursor] | (frame[cursor + 1] << 8) |
                (frame[cursor + 2] << 16);
            int blockType = (header >> 1) & 3;
            int blockSize = header >> 3;
            // Type 3 is reserved, and an oversized block is rejected against the same 128 KiB cap.
            if (blockType == 3 || blockSize > MaxFrameBytes)
                return false;
            // An RLE block (type 1) stores one byte whatever its size field says.
            cursor += 3 + (blockType == 1 ? 1 : blockSize);
            if (cursor > frame.Length) return false;
            // Bit 2 of the descriptor adds a 4-byte checksum after the last block.
            if ((header & 1) != 0)
                return cursor + ((descriptor & 0x04) != 0 ? 4 : 0) ==
                    frame.Length;
        }

        // Running out of bytes before a last block means the frame is truncated.
        return false;
    }
}
