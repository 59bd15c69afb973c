using RaldeTix.Backend.Ace;
using RaldeTix.Backend.CpuFrame;
using RaldeTix.Backend.Gpu;
using RaldeTix.Backend.Procman;
using RaldeTix.Backend.Runtime;
using RaldeTix.Backend.SystemMaintenance;
using RaldeTix.Backends;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>Every backend program's handler table against its module's command list, one row per module.</summary>
public sealed class BackendModuleTableTests
{
    private static readonly Dictionary<string, Func<BackendHostOptions>> Hosts = new()
    {
        ["system"] = () => SystemCommands.Options,
        ["cpuframe"] = () => CpuFrameCommands.Options,
        ["procman"] = () => ProcmanCommands.Options,
        ["gpu"] = () => GpuCommands.Options,
        ["ace"] = () => AceCommands.Options,
        ["runtime"] = () => RuntimeCommands.Options,
    };

    public static TheoryData<string> Modules => new(Hosts.Keys);

    [Theory]
    [MemberData(nameof(Modules))]
    public async Task Command_table_matches_the_module_and_describe_lists_it(string id)
    {
        var module = BackendModules.Require(id);
        var options = Hosts[id];
        Assert.Equal(module.Commands.Order(), options().Handlers.Keys.Order());
        // The host isolates the data root through its own variables, so --describe never touches the real one.
        Environment.SetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ROOT", Path.GetTempPath());
        Environment.SetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ID", Guid.NewGuid().ToString());
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(0, await BackendHost.RunAsync(options(), ["--describe"])); }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ROOT", null);
            Environment.SetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ID", null);
        }
        Assert.Contains("RaldeTix official backend: " + id, output.ToString());
        Assert.Contains("commands=" + string.Join(",", module.Commands.Order(StringComparer.Ordinal)), output.ToString());
    }

    [Fact]
    public async Task Backend_host_refuses_a_handler_table_with_a_missing_or_an_extra_command()
    {
        var options = SystemCommands.Options;
        var missing = options.Handlers.Skip(1).ToDictionary();
        await Assert.ThrowsAsync<BackendContractException>(() => BackendHost.RunAsync(new BackendHostOptions { Module = options.Module, Handlers = missing }, ["--describe"]));
        var extra = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(options.Handlers) { ["system.unknown"] = options.Handlers.Values.First() };
        await Assert.ThrowsAsync<BackendContractException>(() => BackendHost.RunAsync(new BackendHostOptions { Module = options.Module, Handlers = extra }, ["--describe"]));
    }
}
