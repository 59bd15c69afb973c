/*
 * Runs the read-only system component probe in a separate copy of the current executable and
 * accepts its JSON only when the reply proves it came from that child. ProbeAsync starts the child
 * through Command with a fresh nonce. The child's entry point, Run, calls ProbeInProcess and
 * writes one Reply to stdout. Output is size-capped, and the whole exchange is bounded by a
 * 20-second timeout.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldeTix.Services.RuntimeRepair;

public static class RuntimeSystemProbeProcess
{
    /// <summary>
    /// Exit codes: 2 for anything other than the probe flag followed by a GUID, 3 when probing
    /// throws, 0 after the reply is written.
    /// </summary>
    public static int Run(string[] args)
    {
        if(args.Length != 2 || args[0] != "--runtime-system-probe" || !Guid.TryParse(args[1],out var nonce)) return 2;
        try
        {
            var probes=RuntimeStrongRepairEnvironment.ProbeInProcess();
            Console.Write(JsonSerializer.Serialize(new Reply(1,nonce,Environment.ProcessId,Environment.Is64BitProcess?"x64":"x86",probes)));
            return 0;
        }
        catch(Exception ex) { Console.Error.WriteLine("只读系统组件探测失败："+ex.Message); return 3; }
    }
    internal static ProcessStartInfo Command(string executable,Guid nonce)
    {
        if(!Path.IsPathFullyQualified(executable)) throw new InvalidDataException("探测程序路径必须为绝对路径。");
        // ArgumentList passes each argument separately, so no quoting is built by hand.
        var info=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        info.ArgumentList.Add("--runtime-system-probe"); info.ArgumentList.Add(nonce.ToString("D")); return info;
    }
    internal static async Task<IReadOnlyList<RuntimeSystemProbe>> ProbeAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); var nonce=Guid.NewGuid();
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var child=Process.Start(Command(Environment.ProcessPath ?? throw new IOException("缺少当前后端路径。"),nonce)) ?? throw new IOException("无法启动独立系统探测进程。");
        // Both streams are drained before waiting for exit, so a child that fills a pipe cannot
        // stall while the parent waits.
        var output=ReadBoundedAsync(child.StandardOutput,timeout.Token); var error=ReadBoundedAsync(child.StandardError,timeout.Token);
        try
        {
            await child.WaitForExitAsync(timeout.Token); await Task.WhenAll(output,error).WaitAsync(timeout.Token);
            if(child.ExitCode!=0) { var message=await error; throw new IOException("独立探测未完成："+message); }
            var reply=JsonSerializer.Deserialize<Reply>(await output) ?? throw new InvalidDataException("独立探测结果为空。");
            var expected=RuntimeStrongRepairEnvironment.Contracts.Select(c=>"x64/"+c.File).Concat(["x64/ucrtbase.dll","x86/ucrtbase.dll"]).Order().ToArray();
            // The reply must echo this nonce, come from the started child rather than this
            // process, report x64, and list exactly the expected probe names, compared after
            // sorting.
            if(reply.Schema!=1||reply.Nonce!=nonce||reply.Pid!=child.Id||reply.Pid==Environment.ProcessId||reply.Architecture!="x64"||reply.Probes is null||!reply.Probes.Select(p=>p.Name).Order().SequenceEqual(expected)) throw new InvalidDataException("独立探测的身份、架构或项目不完整。");
            return reply.Probes;
        }
        finally
        {
            // Stops the readers and gives them one second to finish; their errors are ignored
            // here.
            timeout.Cancel(); try { await Task.WhenAll(output,error).WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
        }
    }
    /// <summary>
    /// Reads to the end of the stream, throwing once more than 32 Ki characters would be held.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader,CancellationToken token)
    {
        var builder=new StringBuilder(); var buffer=new char[1024]; int count;
        while((count=await reader.ReadAsync(buffer.AsMemory(),token))!=0)
        {
            if(builder.Length+count>32*1024) throw new InvalidDataException("独立探测输出超出限制。");
            builder.Append(buffer,0,count);
        }
        return builder.ToString();
    }
    private sealed record Reply(int Schema,Guid Nonce,int Pid,string Architecture,IReadOnlyList<RuntimeSystemProbe> Probes);
}
