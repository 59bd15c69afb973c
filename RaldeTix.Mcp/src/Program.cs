/*
 * Runs a Model Context Protocol server over standard input and output. Each tool forwards a method
 * name and an argument object to the main application through AgentPipe.CallAsync, using one
 * shared application directory. Main does one of three things: it prints the action catalog as
 * JSON and exits, it rejects malformed arguments with exit code 2, or it sets that directory and
 * starts the host. The directory must be set before the host runs, because every tool call reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.AgentBridge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using ModelContextProtocol;
using ModelContextProtocol.Server;

internal class Program {
    private static async Task Main(string[] args) {
        // Only the exact single argument "--catalog" takes this path, and it returns before any
        // server or logging is built.
        if (args.Length == 1 && args[0] == "--catalog") {
            Console.WriteLine(JsonSerializer.Serialize(AgentCatalog.Actions, AgentPipe.Json));
            return;
        }

        // Only two forms are accepted: no arguments, or exactly "--app-dir <path>". For example,
        // "--app-dir" given alone has length 1 and falls to exit code 2.
        if (args.Length != 0 && !(args.Length == 2 && args[0] == "--app-dir")) {
            await Console.Error.WriteLineAsync("Usage: RaldeTix.Mcp.exe [--app-dir <RaldeTix directory>]");
            Environment.ExitCode = 2;
            return;
        }
        // With no argument, the directory resolves to two levels above the executable's base
        // directory, normalised to a full path.
        AgentTools.AppDirectory = args.Length == 2 ? Path.GetFullPath(args[1]) : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
        var b = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        b.Logging.ClearProviders();
        // A Trace threshold sends every log level to standard error, which keeps standard output
        // free for the stdio protocol stream.
        b.Logging.AddConsole(o => o.LogToStandardErrorThreshold = Microsoft.Extensions.Logging.LogLevel.Trace);
        b.Services.AddMcpServer().WithStdioServerTransport().WithTools<AgentTools>();
        await b.Build().RunAsync();
    }
}

[McpServerToolType]
public sealed class AgentTools {
    /// <summary>
    /// Empty until Main assigns it. Every Call passes this value unchanged to AgentPipe.
    /// </summary>
    internal static string AppDirectory = "";

    [McpServerTool(Name = "raldetix_status", ReadOnly = true, OpenWorld = false)]
    [System.ComponentModel.Description("Check the running RaldeTix application, version, admin/game state and unresolved operations. Open RaldeTix and enable Settings > MCP for this session first.")]
    public Task<JsonElement> Status(CancellationToken cancellationToken)=>Call("status",new {},cancellationToken);
    [McpServerTool(Name = "raldetix_list_actions", ReadOnly = true, OpenWorld = false)]
    [System.ComponentModel.Description("List supported public actions, their inputSchema, read/write scope and description. Empty module lists all. Never assume hidden or unlisted backend commands are available.")]
    public object ListActions([System.ComponentModel.Description("Optional module: gpu, system, runtime, ace, procman, app.")]string module=null)=>AgentCatalog.Actions.Where(a=>string.IsNullOrEmpty(module)||a.Module==module).ToArray();
    /// <summary>
    /// The action, its arguments and the requestId are packed into one anonymous object sent under
    /// the "submit" method.
    /// </summary>
    [McpServerTool(Name = "raldetix_submit_action", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [System.ComponentModel.Description("Submit one allowlisted action with arguments matching its inputSchema. Returns an operation ID immediately; queued/awaiting_confirmation/running are not success. Mutations require local UI confirmation. Poll get_operation. Reuse the SAME requestId with identical arguments after a transport error within this enabled session; never automatically resubmit after an app restart, re-enabling access, or an unknown result.")]
    public Task<JsonElement> SubmitAction(string action, Dictionary<string,JsonElement> arguments,
        [System.ComponentModel.Description("Unique ID (1–128 characters). Reuse exactly for transport retries to prevent duplicate writes.")]string requestId,
        CancellationToken cancellationToken)=>Call("submit",new {action,arguments,requestId},cancellationToken);
    /// <summary>
    /// The operation ID is sent under the property name "id", the same shape that CancelOperation
    /// uses.
    /// </summary>
    [McpServerTool(Name = "raldetix_get_operation", ReadOnly = true, OpenWorld = false)]
    [System.ComponentModel.Description("Read action progress and the original backend result. completed/partial/failed/cancelled/requires_review are terminal. requires_review means preserve evidence and use the application's review flow; never retry or claim success. Results belong to the current enabled application session.")]
    public Task<JsonElement> GetOperation(string operationId,CancellationToken cancellationToken)=>Call("operation",new {id=operationId},cancellationToken);
    [McpServerTool(Name = "raldetix_cancel_operation", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description("Cancel a queued or not-yet-confirmed operation. Running system writes are allowed to finish; this tool never kills a backend or installer.")]
    public Task<JsonElement> CancelOperation(string operationId,CancellationToken cancellationToken)=>Call("cancel",new {id=operationId},cancellationToken);

    /// <summary>
    /// Argument, invalid-operation, invalid-data, access and Win32 failures are rethrown as
    /// McpException with their own message. An IOException is replaced by a fixed message that
    /// tells the client to query the original operation rather than resubmit. A cancellation the
    /// caller did not request is reported as a connection timeout, while a caller-requested
    /// cancellation and all other exceptions propagate unchanged.
    /// </summary>
    private static async Task<JsonElement> Call(string method,object arguments,CancellationToken token){
        try{return await AgentPipe.CallAsync(AppDirectory,method,arguments,token);}
        catch(Exception e)when(e is ArgumentException || e is InvalidOperationException || e is InvalidDataException || e is UnauthorizedAccessException || e is Win32Exception){throw new McpException(e.Message);}
        catch(IOException){throw new McpException("与主程序连接中断，不能据此认定操作未执行。请先查询原操作；同一次接入内仅可用相同 requestId 和参数重查。主程序重启或重新开启接入后，请在设置核对实际状态，勿自动重提修改。");}
        catch(OperationCanceledException)when(!token.IsCancellationRequested){throw new McpException("连接主程序超时。请确认同目录软件已开启本次接入；已提交的修改请查询原操作或到主程序核对，勿更换 requestId 重试。");}
    }
}
