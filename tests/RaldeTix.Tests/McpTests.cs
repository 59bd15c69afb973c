using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaldeTix.AgentBridge;
using RaldeTix.Backends;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>Runs a built program of this solution (bin/&lt;same configuration&gt;/net10.0-windows) with dotnet.</summary>
internal static class ChildProgram
{
    public static Process Start(string project, string assembly, params string[] args)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = dir.Parent!.Name;
        while (!File.Exists(Path.Combine(dir.FullName, "RaldeTix.sln"))) dir = dir.Parent!;
        var dll = Path.Combine(dir.FullName, project, "bin", configuration, "net10.0-windows", assembly + ".dll");
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        psi.ArgumentList.Add(dll);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return Process.Start(psi)!;
    }

    public static (int Code, string Output) Run(string project, string assembly, params string[] args)
    {
        using var process = Start(project, assembly, args);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output);
    }
}

public sealed class McpTests
{
    [Fact]
    public void Catalog_mode_prints_every_action_and_each_passes_the_backend_contract()
    {
        var (code, output) = ChildProgram.Run("RaldeTix.Mcp", "RaldeTix.Mcp", "--catalog");
        Assert.Equal(0, code);
        var actions = JsonNode.Parse(output)!.AsArray().Select(a => a!).ToArray();
        Assert.Equal(AgentCatalog.Actions.Select(a => a.Name), actions.Select(a => (string)a["name"]!));
        Assert.Equal(actions.Length, actions.Select(a => (string)a["name"]!).Distinct().Count());
        // Every module the MCP tool text names has at least one action.
        Assert.Equal(["ace", "app", "gpu", "procman", "runtime", "system"], actions.Select(a => (string)a["module"]!).Distinct().Order());
        foreach (var action in actions.Where(a => (string)a["module"]! != "app"))
        {
            string module = (string)action["module"]!, name = (string)action["name"]!;
            Assert.True(BackendModules.IsAllowed(module, name), name);
            Assert.Equal(BackendModules.IsMutating(module, name), (bool)action["mutating"]!);
        }
    }

    [Fact]
    public async Task Server_lists_its_five_tools_over_stdio_and_list_actions_filters_by_module()
    {
        using var server = ChildProgram.Start("RaldeTix.Mcp", "RaldeTix.Mcp");
        try
        {
            async Task<JsonNode> Call(int id, string method, object parameters)
            {
                await server.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
                await server.StandardInput.FlushAsync();
                while (true)
                {
                    var line = await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60))
                               ?? throw new EndOfStreamException(await server.StandardError.ReadToEndAsync());
                    var message = JsonNode.Parse(line)!;
                    if ((int?)message["id"] == id) return message["result"] ?? throw new InvalidOperationException(line);
                }
            }

            await Call(1, "initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "tests", version = "1.0" } });
            await server.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            var tools = (await Call(2, "tools/list", new { }))["tools"]!.AsArray().Select(t => (string)t!["name"]!);
            Assert.Equal(["raldetix_status", "raldetix_list_actions", "raldetix_submit_action", "raldetix_get_operation", "raldetix_cancel_operation"], tools);

            var listed = await Call(3, "tools/call", new { name = "raldetix_list_actions", arguments = new { module = "procman" } });
            var actions = JsonNode.Parse((string)listed["content"]![0]!["text"]!)!.AsArray();
            Assert.Equal(AgentCatalog.Actions.Where(a => a.Module == "procman").Select(a => a.Name), actions.Select(a => (string)a!["name"]!));
        }
        finally
        {
            server.StandardInput.Close();
            if (!server.WaitForExit(10_000)) server.Kill();
        }
    }
}
