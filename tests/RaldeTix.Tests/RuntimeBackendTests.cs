using System.Text.Json;
using Microsoft.Win32;
using RaldeTix.Backend.Runtime;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using Xunit;

namespace RaldeTix.Tests;

/// <summary>The runtime backend's input refusals and the guard's write rules, over an in-memory registry and record.</summary>
public sealed class RuntimeBackendTests
{
    private static Task<BackendResult> Invoke(string command, object args) =>
        RuntimeCommands.Options.Handlers[command](new BackendCommandContext(command,
            JsonSerializer.SerializeToElement(args, BackendJson.SerializerOptions), Guid.NewGuid(), Guid.NewGuid(), CancellationToken.None, _ => { }));

    /// <summary>
    /// IFEO entries and the guard record in memory. Every write must find its entry already in the
    /// saved record, so a write that comes before its record fails the test.
    /// </summary>
    private sealed class Machine : IGuardRegistry, IGuardFiles, IGuardStateStore, IGuardWriter
    {
        public readonly Dictionary<string, GuardRegistryValue> Ifeo = new(StringComparer.OrdinalIgnoreCase);
        public int Writes;
        /// <summary>
        /// Kept as JSON bytes, so every Load hands out a fresh object and the engine changes the
        /// record only through Save.
        /// </summary>
        private byte[] _state = JsonSerializer.SerializeToUtf8Bytes(new GuardProtectionState());

        public static GuardRegistryValue Value(string? debugger, string? owner)
        {
            // An entry counts as foreign when it has no owner or an owner without the guard's
            // prefix; only foreign entries carry their owner as the marker.
            bool foreign = owner is null || !owner.StartsWith(GuardProtectionInspection.OwnerPrefix, StringComparison.Ordinal);
            return new(debugger, debugger is null ? RegistryValueKind.None : RegistryValueKind.String, owner, foreign) { ForeignMarker = foreign ? owner : null };
        }

        /// <summary>
        /// Each call builds a new engine, so anything it knows must come from the saved record.
        /// </summary>
        public RuntimeGuardEngine Engine() => new(this, this, this, this);
        public GuardProtectionState Saved => Load();
        /// <summary>
        /// A missing entry reads as no debugger and no owner.
        /// </summary>
        public GuardRegistryValue Read(string name) => Ifeo.TryGetValue(name, out var v) ? v : Value(null, null);
        /// <summary>
        /// These tests must never reach file reads or DACL writes; both throw.
        /// </summary>
        GuardFileValue IGuardFiles.Read(string path) => throw new FileNotFoundException(path);
        public GuardProtectionState Load() => JsonSerializer.Deserialize<GuardProtectionState>(_state)!;
        public void Save(GuardProtectionState state) => _state = JsonSerializer.SerializeToUtf8Bytes(state);
        public void WriteDacl(string path, string sddl) => throw new NotSupportedException();

        public void WriteIfeo(string name, GuardRegistryValue value)
        {
            // A legacy repair record also counts as recorded.
            Assert.True(Saved.Ifeo.Any(r => r.Name == name) || Saved.LegacyIfeoRepairs.Any(r => r.Name == name), name + " written before it was recorded");
            Writes++;
            // Writing no debugger and no owner deletes the entry.
            if (value.Debugger is null && value.Owner is null) Ifeo.Remove(name);
            else Ifeo[name] = Value(value.Debugger, value.Owner) with { Kind = value.Kind };
        }
    }

    [Fact]
    public async Task Handlers_refuse_invalid_input()
    {
        // Each case must fail with the command as its code and a message holding the reason.
        foreach (var (command, args, reason) in new (string, object, string)[]
        {
            ("runtime.recover", new { scope = "all" }, "未知恢复范围"),
            ("runtime.reconcile", new { scope = "non-cpp" }, "未知核对范围"),
            ("runtime.guard.select-mode", new { mode = 7 }, "未知的防护范围"),
            ("runtime.guard.cleanup-legacy", new { entries = Array.Empty<object>() }, "未选择要清理的旧拦截"),
            ("runtime.ue4.repair-acl", new { expectedPath = @"C:\Games\setup.exe" }, "不是带旧版拒绝执行权限的 UE4 前置包"),
            ("runtime.high-fps.repair", new { strongMode = true, fingerprint = "F" }, "强力修复模式已移除"),
            ("runtime.vc14.repair", new { fingerprint = "F", baseline = "V151" }, "未知的 14.x 安装基线"),
        })
        {
            var result = await Invoke(command, args);
            Assert.Equal((BackendItemStatuses.Failed, command), (result.Status, result.Code));
            Assert.Contains(reason, result.Message);
        }
    }

    [Fact]
    public void Closing_puts_back_the_recorded_original_only_under_the_guards_marker()
    {
        var machine = new Machine();
        // An empty debugger with no owner; enabling still succeeds and keeps "" as the original.
        machine.Ifeo["vc_redist.x64.exe"] = Machine.Value("", null);
        Assert.True(machine.Engine().Enable().Success);
        var scope = GuardProtectionInspection.Scope(RuntimeGuardMode.Runtime);
        Assert.All(scope, n => Assert.Equal(GuardProtectionInspection.Debugger, machine.Ifeo[n].Debugger));
        Assert.Equal(("", RegistryValueKind.String), machine.Saved.Ifeo.Where(r => r.Name == "vc_redist.x64.exe").Select(r => (r.Original, r.OriginalKind)).Single());

        // Another program rewrites one entry after the guard did.
        machine.Ifeo["vc_redist.x86.exe"] = Machine.Value(@"C:\Other\block.exe", "Other");
        var closed = machine.Engine().Disable();
        // One entry could not be put back, so the outcome is reported as unknown.
        Assert.True(closed.OutcomeUnknown);
        Assert.Contains("vc_redist.x86.exe 已被其他程序改写", closed.Message);
        Assert.Equal(Machine.Value("", null), machine.Ifeo["vc_redist.x64.exe"]);
        Assert.Equal(@"C:\Other\block.exe", machine.Ifeo["vc_redist.x86.exe"].Debugger);
        // No original was recorded for this name, so closing removes it.
        Assert.False(machine.Ifeo.ContainsKey("vc_redist.arm64.exe"));
        // The record is cleared, the skipped entry included.
        Assert.Empty(machine.Saved.Ifeo);
    }

    [Fact]
    public void Another_programs_debugger_in_scope_is_never_overwritten()
    {
        var machine = new Machine();
        // A non-empty debugger from another program blocks enabling before any write.
        machine.Ifeo["vc_redist.x86.exe"] = Machine.Value(@"C:\Tools\dbg.exe", null);
        var result = machine.Engine().Enable();
        Assert.False(result.Success);
        Assert.Contains("vc_redist.x86.exe", result.Message);
        Assert.Equal(0, machine.Writes);
        Assert.Empty(machine.Saved.Ifeo);
    }

    [Fact]
    public void A_scope_change_is_stored_while_off_and_moves_the_entries_while_on()
    {
        var machine = new Machine();
        // While off, a mode change only updates the record.
        Assert.True(machine.Engine().SelectMode(RuntimeGuardMode.Full).Success);
        Assert.Equal((RuntimeGuardMode?)RuntimeGuardMode.Full, machine.Saved.Mode);
        Assert.Equal(0, machine.Writes);

        Assert.True(machine.Engine().Enable().Success);
        Assert.Equal(GuardProtectionInspection.Names.Length, machine.Ifeo.Count);
        Assert.True(machine.Engine().SelectMode(RuntimeGuardMode.Runtime).Success);
        // Narrowing the scope while on removes the out-of-scope names from both the registry and
        // the record.
        Assert.Equal(GuardProtectionInspection.Scope(RuntimeGuardMode.Runtime).Order(), machine.Ifeo.Keys.Order());
        Assert.Equal(GuardProtectionInspection.Scope(RuntimeGuardMode.Runtime).Order(), machine.Saved.Ifeo.Select(r => r.Name).Order());
    }

    [Fact]
    public void Legacy_clean_up_removes_only_listed_unchanged_entries_after_recording_them()
    {
        var machine = new Machine();
        var legacy = Machine.Value("taskkill.exe /F", "OldTool/1");
        machine.Ifeo["vcredist_x64.exe"] = legacy;
        var listed = new RuntimeGuardLegacyEntry("vcredist_x64.exe", GuardProtectionInspection.Fingerprint("vcredist_x64.exe", legacy));

        // A fingerprint that no longer matches is refused without writing.
        Assert.False(machine.Engine().CleanupLegacy([listed with { Fingerprint = "0" }]).Success);
        Assert.Equal(0, machine.Writes);

        Assert.True(machine.Engine().CleanupLegacy([listed]).Success);
        Assert.False(machine.Ifeo.ContainsKey("vcredist_x64.exe"));
        var repair = Assert.Single(machine.Saved.LegacyIfeoRepairs);
        Assert.True(repair.Completed);
        Assert.Equal(legacy, repair.Before);
    }
}
