/*
 * Lets a client process call into a running server process on the same Windows machine, sending
 * one framed JSON request and getting one framed JSON response over a named pipe. The server makes
 * a random pipe name and token and writes them, with its PID, start time and directory, to an
 * endpoint file whose path comes from a hash of the app directory. The client computes the same
 * path and reads that record. Before it sends the token, it checks that the pipe's server really
 * is that process. Each pipe instance serves one exchange, then the server disposes it and opens a
 * new one.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.AgentBridge;

public static class AgentPipe
{
    /// <summary>
    /// Caps payloads in both directions at 2,097,152 bytes. WriteAsync checks it before sending and
    /// ReadAsync checks it after reading the header.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Both sides use these web defaults (camelCase names, case-insensitive reading), so the
    /// endpoint file and the messages round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const uint LabelSecurityInformation = 0x10;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        SafeProcessHandle process,
        out long created,
        out long exited,
        out long kernel,
        out long user);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string sddl,
        uint revision,
        out nint descriptor,
        out uint length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetSecurityDescriptorSacl(nint descriptor, out bool present, out nint sacl, out bool defaulted);

    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(
        SafePipeHandle handle,
        int type,
        uint information,
        nint owner,
        nint group,
        nint dacl,
        nint sacl);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Normalizes before hashing so that "C:\app\" and "c:\APP" yield the same folder. The folder
    /// name is the first 24 hex characters, which are the first 12 bytes of the SHA-256.
    /// </summary>
    public static string EndpointPath(string appDirectory)
    {
        var path = Path.GetFullPath(appDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..24];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldeTix", "Mcp",
            hash, "endpoint.json");
    }

    /// <summary>
    /// A frame is a 4-byte little-endian length followed by UTF-8 JSON. For example, a 300-byte
    /// payload gets the header 2C 01 00 00. An oversized payload throws before any byte is written,
    /// so no partial frame is left on the stream.
    /// </summary>
    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (payload.Length > MaxBytes) throw new InvalidDataException("MCP 响应超过 2MiB，请缩小查询范围。");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(payload, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// ReadExactlyAsync throws if the stream ends early. A length of zero or below, or one over the
    /// cap, is refused before allocating, and a JSON null body is rejected.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxBytes) throw new InvalidDataException("MCP 数据长度无效。");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException("MCP 数据为空。");
    }

    /// <summary>
    /// Creates a single-instance pipe, with the current user as owner and an integrity label added.
    /// On any failure the pipe is disposed before rethrowing. Take-ownership rights are requested
    /// because writing a label through SetSecurityInfo needs them.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static NamedPipeServerStream CreateServer(string name)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new UnauthorizedAccessException("无法确定本次 MCP 用户。");
        var security = new PipeSecurity();
        // Protected DACL: network logons are denied and only the current user's SID is granted
        // access, so other accounts get no entry.
        security.SetSecurityDescriptorSddlForm($"O:{user.Value}D:P(D;;GA;;;NU)(A;;GA;;;{user.Value})");
        var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 4096, 4096, security, HandleInheritability.None,
            PipeAccessRights.TakeOwnership);
        nint descriptor = nint.Zero;
        try
        {
            // Parses an SDDL holding only a mandatory-label SACL. The SACL pointer lies inside the
            // descriptor, which stays allocated until the finally frees it.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW("S:(ML;;NW;;;ME)", 1, out descriptor,
                    out _) || !GetSecurityDescriptorSacl(descriptor, out var present, out var sacl, out _) || !present)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法建立 MCP 完整性标签。");
            var error = SetSecurityInfo(pipe.SafePipeHandle, 6, LabelSecurityInformation, nint.Zero, nint.Zero,
                nint.Zero, sacl);
            if (error != 0) throw new Win32Exception((int)error, "无法限定 MCP 接入的完整性级别。");
            return pipe;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
        finally
        {
            if (descriptor != nint.Zero) LocalFree(descriptor);
        }
    }

    /// <summary>
    /// Checks run in this order: the pipe owner must be the current user, the kernel-reported
    /// server PID must equal the record, and then that process's image path and creation time must
    /// match. The creation-time test means a reused PID belonging to another process fails.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void VerifyServer(NamedPipeClientStream pipe, AgentEndpoint endpoint)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        if (!Equals(owner, identity.User)) throw new UnauthorizedAccessException("MCP 管道不属于当前用户。");
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) || pid != endpoint.Pid)
            throw new InvalidDataException("MCP 主程序 PID 不匹配。");
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, endpoint.Pid);
        if (process.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法核对 MCP 主程序身份。");
        // A 32K-character buffer leaves room for long paths. size goes in as the capacity and
        // comes back as the length written.
        var name = new StringBuilder(32 * 1024);
        var size = (uint)name.Capacity;
        if (!QueryFullProcessImageNameW(process, 0, name, ref size)
            || !GetProcessTimes(process, out var created, out _, out _, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取 MCP 主程序映像或创建时间。");
        if (DateTime.FromFileTimeUtc(created).Ticks != endpoint.StartTicks
            || !string.Equals(name.ToString(), Path.Combine(endpoint.AppDirectory, "RaldeTix.exe"),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("MCP 主程序映像或创建时间不匹配。");
    }

    /// <summary>
    /// Reads and validates the endpoint record, connects, verifies the server, then sends the token
    /// with the method and arguments. A failed or empty response throws with the server's error
    /// text as the message.
    /// </summary>
    public static async Task<JsonElement> CallAsync(string appDirectory, string method, object arguments,
        CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("本地 MCP 需要 Windows。");
        var endpointPath = EndpointPath(appDirectory);
        if (!File.Exists(endpointPath))
            throw new InvalidOperationException("请打开同目录的三角帧不掉洲，在设置中开启本次 MCP 接入。");
        var endpointBytes = await File.ReadAllBytesAsync(endpointPath, token);
        // Oversized records are refused before deserializing.
        if (endpointBytes.Length > 16 * 1024) throw new InvalidDataException("MCP 端点记录无效。");
        var endpoint = JsonSerializer.Deserialize<AgentEndpoint>(endpointBytes, Json)
            ?? throw new InvalidDataException("MCP 端点为空。");
        // 64 characters matches the server's 32 random bytes written as hex. The record must also
        // name this same app directory.
        if (endpoint.Protocol != 1 || endpoint.Token.Length != 64
            || !endpoint.Pipe.StartsWith("RaldeTix.Mcp.", StringComparison.Ordinal)
            || !string.Equals(Path.GetFullPath(endpoint.AppDirectory).TrimEnd('\\'),
                Path.GetFullPath(appDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("MCP 端点身份不匹配。");
        // Anonymous impersonation level, so the server cannot act with the client's identity.
        await using var pipe = new NamedPipeClientStream(".", endpoint.Pipe, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 15-second budget covers connect, write and read together.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await pipe.ConnectAsync(timeout.Token);
        // Verification happens before writing, so the token is only sent to a verified server.
        VerifyServer(pipe, endpoint);
        await WriteAsync(pipe, new AgentRequest(endpoint.Token, method, JsonSerializer.SerializeToElement(arguments, Json)), timeout.Token);
        var response = await ReadAsync<AgentResponse>(pipe, timeout.Token);
        if (!response.Success || response.Data is null) throw new InvalidOperationException(response.Error);
        return response.Data.Value;
    }
}

/// <summary>
/// Owns the pipe loop and the endpoint file for one running process. Dispose stops the loop and
/// removes the file.
/// </summary>
public sealed class AgentPipeServer : IAsyncDisposable
{
    private readonly string _endpointPath;
    /// <summary>
    /// Kept so that DisposeAsync deletes the endpoint file only if it still holds this instance's
    /// record.
    /// </summary>
    private readonly byte[] _endpointBytes;
    private readonly AgentEndpoint _endpoint;
    private readonly Func<AgentRequest, Task<object?>> _dispatch;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    /// <summary>
    /// Created before the endpoint file is published, so a client that finds the file has a pipe to
    /// connect to.
    /// </summary>
    private readonly NamedPipeServerStream _first;

    public AgentPipeServer(string appDirectory, Func<AgentRequest, Task<object?>> dispatch)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("本地 MCP 需要 Windows。");
        _dispatch = dispatch;
        using var process = Process.GetCurrentProcess();
        // Token is 32 random bytes as 64 hex characters, which the client's length check expects.
        _endpoint = new AgentEndpoint(1, "RaldeTix.Mcp." + Guid.NewGuid().ToString("N"),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), process.Id,
            process.StartTime.ToUniversalTime().Ticks, Path.GetFullPath(appDirectory));
        _endpointPath = AgentPipe.EndpointPath(appDirectory);
        _endpointBytes = JsonSerializer.SerializeToUtf8Bytes(_endpoint, AgentPipe.Json);
        _first = NewPipe();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_endpointPath)!);
            // Writing to a uniquely named temp file and then moving it over the target means
            // readers never see a half-written record.
            var temp = _endpointPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, _endpointBytes);
            File.Move(temp, _endpointPath, true);
        }
        catch
        {
            _first.Dispose();
            throw;
        }
        // The loop starts only after the file is published. If publishing fails, the first pipe is
        // disposed and no loop runs.
        _loop = Task.Run(LoopAsync);
    }

    private NamedPipeServerStream NewPipe()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("本地 MCP 需要 Windows。");
        return AgentPipe.CreateServer(_endpoint.Pipe);
    }

    /// <summary>
    /// Handles one connection per pipe instance: wait, read, check the token, dispatch, reply,
    /// dispose, then create a fresh instance.
    /// </summary>
    private async Task LoopAsync()
    {
        var pipe = _first;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // The 10 seconds cover reading the request and writing the reply. Dispatch is
                // bounded only by the stop token.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var request = await AgentPipe.ReadAsync<AgentRequest>(pipe, timeout.Token);
                // Fixed-time comparison keeps response timing from revealing how much of a guessed
                // token matches.
                if (request.Token is null || request.Token.Length != _endpoint.Token.Length
                    || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token),
                        Encoding.UTF8.GetBytes(_endpoint.Token)))
                    throw new InvalidDataException("MCP 本次接入凭据无效。");
                var result = await _dispatch(request).WaitAsync(_stop.Token);
                await AgentPipe.WriteAsync(pipe, new AgentResponse(true, JsonSerializer.SerializeToElement(result,
                    AgentPipe.Json), ""), timeout.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Bad tokens, timeouts and dispatch errors are reported back as a failed response
                // on a best-effort basis. Write failures are swallowed because the client may
                // already be gone.
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    await AgentPipe.WriteAsync(pipe, new AgentResponse(false, null, ex.Message), timeout.Token);
                }
                catch
                {
                }
            }
            finally
            {
                // Runs on every path, so each instance is released before the next one is made.
                await pipe.DisposeAsync();
            }
            // Avoids creating a new pipe after stop has been requested.
            if (_stop.IsCancellationRequested) break;
            pipe = NewPipe();
        }
    }

    /// <summary>
    /// Cancels first so that the loop's pending wait ends. Errors while removing the file are
    /// ignored. Awaiting the loop tolerates only cancellation, so any other fault from the loop
    /// surfaces here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try
        {
            // Byte comparison leaves in place a record written by another server for the same
            // directory.
            if (File.Exists(_endpointPath)
                && File.ReadAllBytes(_endpointPath).AsSpan().SequenceEqual(_endpointBytes))
                File.Delete(_endpointPath);
        }
        catch
        {
        }
        try { await _loop; } catch (OperationCanceledException) { }
        _stop.Dispose();
    }
}
