using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Backends;

/// <summary>从管道流逐帧读取：4 字节小端长度 + 严格 JSON（BackendProtocol）。</summary>
public static class BackendFrameStream
{
    /// <summary>
    /// 在帧边界遇到流结束返回 null（对端关闭）；帧内截断抛 EndOfStreamException，非法长度或内容抛 BackendContractException。
    /// </summary>
    public static async Task<BackendFrame?> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        // With throwOnEndOfStream false, an end of stream before any header byte yields 0, which
        // tells a clean close between frames apart from a cut-off header.
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, token);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("IPC 帧头被截断。");
        // Little-endian, so header bytes 10 00 00 00 give a body length of 16.
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // 先校验长度再分配正文，坏帧头不会等待或申请大块内存。
        if (length is > BackendProtocol.MaxFrameBytes or 0)
        {
            throw new BackendContractException($"帧长度非法：{length}（允许 1..{BackendProtocol.MaxFrameBytes}）。");
        }
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        BackendProtocol.TryParseFrame(new ReadOnlySequence<byte>(body), out var frame);
        return frame;
    }
}
