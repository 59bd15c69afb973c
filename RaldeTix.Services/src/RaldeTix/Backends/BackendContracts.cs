using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldeTix.Backends;

public static class BackendModules
{
    public const string Ace = "ace";
    public const string Gpu = "gpu";
    public const string Runtime = "runtime";
    public const string CpuFrame = "cpuframe";
    public const string Procman = "procman";
    public const string System = "system";
    public const string ShaderKiller = "shaderkiller";

    private static readonly TimeSpan TwoMinutes = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ThreeMinutes = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan FiveMinutes = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FifteenMinutes = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ThirtyMinutes = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Commands after which the ACE helper is expected to exit, passed to its spec through
    /// exitAfter.
    /// </summary>
    private static readonly HashSet<string> AceExitAfter = new(StringComparer.Ordinal)
    {
        "ace.clean", "ace.core.clean"
    };

    /// <summary>
    /// The allowed command set is taken from the timeout dictionary's keys, so adding a command
    /// means adding its timeout entry, and a module with no entries accepts no commands.
    /// </summary>
    private static BackendModuleSpec Make(string id, string display, string exe,
        IReadOnlyDictionary<string, TimeSpan> timeouts,
        TimeSpan defaultTimeout,
        IReadOnlySet<string>? exitAfter = null,
        bool persistent = true)
        => new(id, display, exe,
            new HashSet<string>(timeouts?.Keys ?? Array.Empty<string>(), StringComparer.Ordinal),
            timeouts ?? new Dictionary<string, TimeSpan>(StringComparer.Ordinal),
            defaultTimeout, exitAfter ?? new HashSet<string>(StringComparer.Ordinal), persistent);

    public static readonly IReadOnlyDictionary<string, BackendModuleSpec> All =
        new Dictionary<string, BackendModuleSpec>(StringComparer.Ordinal)
        {
            [Ace] = Make(Ace, "ACE 清理后端", "RaldeTix.Backend.Ace.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["ace.scan"] = ThreeMinutes, ["ace.core"] = TwoMinutes,
                ["ace.clean"] = FifteenMinutes, ["ace.core.clean"] = TwoMinutes,
                ["ace.reconcile"] = ThreeMinutes, ["ace.vircheck"] = ThreeMinutes
            }, ThreeMinutes, exitAfter: AceExitAfter),

            [Gpu] = Make(Gpu, "显卡后端", "RaldeTix.Backend.Gpu.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["gpu.spoof.status"] = TwoMinutes, ["gpu.spoof.apply"] = FiveMinutes, ["gpu.spoof.restore"] = FiveMinutes,
                ["gpu.spoof.driver-name.preview"] = TwoMinutes, ["gpu.spoof.driver-name.restore"] = FiveMinutes,
                ["gpu.spoof.reload"] = FiveMinutes, ["gpu.watch.evaluate"] = TwoMinutes,
                ["gpu.driver.status"] = TwoMinutes, ["gpu.driver.read"] = TwoMinutes,
                ["gpu.driver.apply"] = FiveMinutes, ["gpu.driver.restore"] = FiveMinutes,
                ["gpu.driver.profile-reset"] = FiveMinutes, ["gpu.driver.lock"] = TwoMinutes,
                ["gpu.dlss-indicator.set"] = TwoMinutes,
                ["gpu.nv-display-container.status"] = TwoMinutes, ["gpu.nv-display-container.change"] = TwoMinutes,
                ["gpu.shader-cache.apply"] = TwoMinutes,
                ["gpu.reconcile"] = FiveMinutes, ["gpu.recover"] = FifteenMinutes
            }, FiveMinutes),

            [Runtime] = Make(Runtime, "运行库后端", "RaldeTix.Backend.Runtime.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["runtime.status"] = TwoMinutes, ["runtime.file-use.scan"] = TwoMinutes,
                ["runtime.file-use.close"] = TwoMinutes,
                ["runtime.high-fps.preview"] = FiveMinutes, ["runtime.high-fps.repair"] = TimeSpan.FromMinutes(150),
                ["runtime.non-cpp.preview"] = FiveMinutes, ["runtime.non-cpp.repair"] = ThirtyMinutes,
                ["runtime.vc14.scan"] = TwoMinutes, ["runtime.vc14.preview"] = TwoMinutes,
                ["runtime.vc14.repair"] = TimeSpan.FromMinutes(42), ["runtime.vc14.force-replace.preview"] = FiveMinutes,
                ["runtime.vc14.force-replace"] = FifteenMinutes, ["runtime.vc14.legacy-clean"] = FiveMinutes,
                ["runtime.guard.enable"] = FiveMinutes, ["runtime.guard.disable"] = FiveMinutes,
                ["runtime.guard.select-mode"] = TwoMinutes, ["runtime.guard.cleanup-legacy"] = FiveMinutes,
                ["runtime.ue4.repair-acl"] = FiveMinutes,
                ["runtime.safe-uninstall.preview"] = FiveMinutes, ["runtime.safe-uninstall"] = TimeSpan.FromMinutes(120),
                ["runtime.reconcile"] = FiveMinutes, ["runtime.recover"] = FifteenMinutes
            }, FiveMinutes),

            [CpuFrame] = Make(CpuFrame, "CPU/帧格后端", "RaldeTix.Backend.CpuFrame.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["cpuframe.status"] = TwoMinutes, ["cpuframe.monitor.start"] = TwoMinutes, ["cpuframe.monitor.stop"] = TwoMinutes,
                ["cpuframe.priority.apply"] = TwoMinutes, ["cpuframe.affinity.apply"] = TwoMinutes, ["cpuframe.restore"] = TwoMinutes,
                ["cpuframe.dwm.restart"] = TwoMinutes, ["cpuframe.power.lock"] = TwoMinutes, ["cpuframe.power.unlock"] = TwoMinutes,
                ["cpuframe.tweaks.apply"] = FiveMinutes, ["cpuframe.tweaks.revert"] = FiveMinutes,
                ["cpuframe.gamepower.apply"] = TwoMinutes, ["cpuframe.memory.clean"] = TwoMinutes,
                ["cpuframe.topology"] = TwoMinutes, ["cpuframe.affinity.check"] = TwoMinutes, ["cpuframe.affinity.pending"] = TwoMinutes,
                ["cpuframe.memorylimit.detect"] = TwoMinutes, ["cpuframe.memorylimit.remove"] = TwoMinutes,
                ["cpuframe.power.incomplete"] = TwoMinutes, ["cpuframe.power.preserve"] = TwoMinutes,
                ["cpuframe.reconcile"] = TwoMinutes, ["cpuframe.recover"] = FifteenMinutes,
                ["cpuframe.offline.restore"] = FiveMinutes
            }, TwoMinutes),

            [Procman] = Make(Procman, "进程管理后端", "RaldeTix.Backend.Procman.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["procman.activate"] = FiveMinutes, ["procman.status"] = TwoMinutes, ["procman.process.list"] = TwoMinutes,
                ["procman.process.detail"] = TwoMinutes, ["procman.process.capability"] = TwoMinutes,
                ["procman.cpu.topology"] = TwoMinutes, ["procman.reconcile"] = TwoMinutes, ["procman.process.set"] = TwoMinutes,
                ["procman.process.reset"] = TwoMinutes, ["procman.process.release"] = TwoMinutes,
                ["procman.restore-all"] = FiveMinutes, ["procman.recover"] = FifteenMinutes,
                ["procman.rules.list"] = TwoMinutes, ["procman.rules.save"] = TwoMinutes, ["procman.rules.delete"] = TwoMinutes,
                ["procman.memory.preview"] = TwoMinutes, ["procman.memory.trim"] = TwoMinutes,
                ["procman.background.get"] = TwoMinutes, ["procman.background.save"] = TwoMinutes,
                ["procman.background.frame.sync"] = TwoMinutes, ["procman.native.probe"] = TwoMinutes,
                ["procman.ccd.apply"] = TwoMinutes, ["procman.ccd.revert"] = TwoMinutes,
                ["procman.single-ccd.apply"] = TwoMinutes, ["procman.single-ccd.revert"] = TwoMinutes,
                ["procman.clock.apply"] = TwoMinutes, ["procman.clock.release"] = TwoMinutes,
                ["procman.clock.dpc.configure"] = TwoMinutes,
                ["procman.clock.compare.v1"] = FifteenMinutes, ["procman.clock.scan"] = FifteenMinutes, ["procman.clock.value"] = TwoMinutes
            }, TwoMinutes),

            [System] = Make(System, "系统维护后端", "RaldeTix.Backend.SystemMaintenance.exe", new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
            {
                ["system.cleanup.scan"] = TwoMinutes, ["system.cleanup.run"] = TimeSpan.FromMinutes(10),
                ["system.tweaks.status"] = FiveMinutes, ["system.tweaks.apply"] = FifteenMinutes, ["system.tweaks.restore"] = FifteenMinutes,
                ["system.tweaks.backups"] = TwoMinutes, ["system.tweaks.hyperv"] = FiveMinutes, ["system.tweaks.vbs"] = FiveMinutes,
                ["system.advanced.status"] = FiveMinutes, ["system.advanced.apply"] = FifteenMinutes, ["system.advanced.restore"] = FifteenMinutes,
                ["system.cleanup.shader-cache"] = FiveMinutes,
                ["system.power.schemes"] = TwoMinutes, ["system.power.set-scheme"] = TwoMinutes, ["system.power.import-nopowersave"] = TwoMinutes,
                ["system.power.ensure-name"] = TwoMinutes, ["system.power.hibernate.get"] = TwoMinutes, ["system.power.hibernate.set"] = TwoMinutes,
                ["system.power.hetero.list"] = TwoMinutes, ["system.power.hetero.set"] = TwoMinutes,
                ["system.power.intel-pcores.apply"] = FifteenMinutes,
                ["system.shader.status"] = TwoMinutes, ["system.shader.diagnose"] = TwoMinutes,
                ["system.shader.clear-cache"] = FiveMinutes, ["system.shader.manual-asd.start"] = FiveMinutes,
                ["system.shader.recovery-clean"] = FiveMinutes,
                ["system.game-recording.status"] = TwoMinutes, ["system.game-recording.change"] = FiveMinutes,
                ["system.clock-environment.read"] = TwoMinutes, ["system.clock-environment.change"] = TwoMinutes,
                ["system.timer.recover"] = FiveMinutes,
                ["system.low-memory.apply"] = FiveMinutes,
                ["system.startup.list"] = TwoMinutes, ["system.startup.change"] = TwoMinutes, ["system.startup.restore-all"] = FiveMinutes,
                ["system.pendulum.global.configure"] = TwoMinutes, ["system.pendulum.driver.prepare"] = TwoMinutes,
                ["system.pagefile.status"] = TwoMinutes, ["system.pagefile.set"] = FiveMinutes, ["system.pagefile.restore-auto"] = FiveMinutes,
                ["system.pagefile.restore-original"] = FiveMinutes,
                ["system.reconcile"] = FiveMinutes, ["system.nv-display-container.reconcile"] = TimeSpan.FromSeconds(30),
                ["system.recover"] = FifteenMinutes,
                ["system.bx.status"] = FiveMinutes, ["system.bx.gear.info"] = TwoMinutes,
                ["system.bx.apply"] = FifteenMinutes, ["system.bx.gear.apply"] = FiveMinutes,
                ["system.bx.service-group.resolve"] = TwoMinutes, ["system.bx.service-group.status"] = TwoMinutes,
                ["system.bx.service-group.apply"] = TimeSpan.FromMinutes(10), ["system.bx.backups"] = TwoMinutes,
                ["system.bx.restore-all"] = FifteenMinutes, ["system.bx.cache.invalidate"] = TwoMinutes,
                ["system.defender.preflight"] = ThreeMinutes, ["system.defender.protection-state"] = ThreeMinutes,
                ["system.defender.exclusions.add"] = ThreeMinutes, ["system.defender.post-apply"] = FiveMinutes,
                ["system.memory.status"] = TwoMinutes, ["system.memory.purge"] = TwoMinutes,
                ["system.optimize.run"] = FifteenMinutes, ["system.processes.scan"] = TwoMinutes,
                ["system.processes.kill"] = FiveMinutes, ["system.processes.trim"] = FiveMinutes
            }, FiveMinutes),
        };

    /// <summary>
    /// Retired modules are kept only for looking up old records; they are absent from All, so
    /// Require, IsAllowed and frame parsing reject them.
    /// </summary>
    public static IReadOnlyDictionary<string, BackendModuleSpec> Retired { get; } =
        new Dictionary<string, BackendModuleSpec>(StringComparer.Ordinal)
        {
            [ShaderKiller] = Make(ShaderKiller, "着色卡顿杀手（已独立，旧记录）", "RaldeTix.Backend.ShaderKiller.exe",
                new Dictionary<string, TimeSpan>(StringComparer.Ordinal), TimeSpan.FromSeconds(30))
        };

    // 官方 review 当前有效包可能仍是退役模块；Review 后端只独立判定旧记录。
    public static BackendModuleSpec RequireForReview(string moduleId)
        => All.TryGetValue(moduleId, out var spec) ? spec
         : Retired.TryGetValue(moduleId, out var old) ? old
         : throw new BackendContractException("未知的记录模块：" + moduleId);

    /// <summary>
    /// Only active modules resolve here; use RequireForReview when a retired record must still be
    /// looked up.
    /// </summary>
    public static BackendModuleSpec Require(string moduleId)
        => All.TryGetValue(moduleId, out var spec)
            ? spec
            : throw new BackendContractException($"未知官方后端模块“{moduleId}”。");

    /// <summary>
    /// Returns false instead of throwing for an unknown module, so it can be used as a guard.
    /// </summary>
    public static bool IsAllowed(string moduleId, string command)
        => All.TryGetValue(moduleId, out var spec) && spec.Commands.Contains(command);

    private static readonly HashSet<string> ReadOnlyCommands = new(StringComparer.Ordinal)
    {
        // Procman：当前完整派生/诊断命令（读取不等于恢复）
        "procman.memory.preview",
        "procman.background.get",
        // ACE：扫描、诊断与关闭后核对（清理本身保守执行命名白名单）
        "ace.scan", "ace.core", "ace.reconcile", "ace.vircheck",
        // GPU/伪装：状态、预览与基线读取；真正的恢复/config/运行库命令由各自模块 Recover 统筹。
        "gpu.spoof.status", "gpu.spoof.driver-name.preview", "gpu.watch.evaluate",
        "gpu.driver.status", "gpu.driver.read", "gpu.nv-display-container.status",
        "gpu.reconcile",
        // 运行库/Guard：只读状态、预查、预览、活动会话、占用扫描
        "runtime.status", "runtime.reconcile", "runtime.vc14.scan", "runtime.vc14.preview", "runtime.vc14.force-replace.preview", "runtime.high-fps.preview",
        "runtime.file-use.scan",
        "runtime.non-cpp.preview",
        // CPU/NT 帧格：只读状态、拓扑、亲和性核对、预查与安全诊断
        "cpuframe.status", "cpuframe.reconcile", "cpuframe.topology", "cpuframe.affinity.check", "cpuframe.affinity.pending",
        "cpuframe.memorylimit.detect", "cpuframe.power.incomplete",
        // 进程管理：对象总表、单对象详情/能力投影以及无写入委托信任后端的状态
        // 读取结论。CPU 电源模板必须以静态枚举为准；这里不能因为历史 recovery
        // 非空就把当前静态 O/E 幽灵值重新抬成 live 读取结果。
        "procman.status", "procman.process.list", "procman.process.detail", "procman.process.capability",
        "procman.cpu.topology", "procman.reconcile", "procman.native.probe", "procman.clock.compare.v1", "procman.clock.scan",
        // 规则、释放诊断与安全卸载：status 只读；规则保存是显式白名单规则落盘（非轮询写）
        "procman.rules.list", "runtime.safe-uninstall.preview",
        // 系统维护：全部是诊断/候选；任何执行保留 apply frame
        "system.cleanup.scan", "system.tweaks.status", "system.tweaks.backups", "system.tweaks.hyperv", "system.tweaks.vbs",
        "system.advanced.status",
        "system.power.schemes", "system.power.hibernate.get", "system.power.hetero.list",
        "system.shader.status", "system.shader.diagnose",
        "system.game-recording.status",
        "system.startup.list", "system.clock-environment.read",
        "system.pagefile.status", "system.reconcile", "system.nv-display-container.reconcile",
        "system.bx.status", "system.bx.gear.info", "system.bx.service-group.resolve",
        "system.bx.service-group.status", "system.bx.backups", "system.bx.cache.invalidate",
        "system.defender.preflight", "system.defender.protection-state",
        "system.memory.status", "system.processes.scan"
    };

    // 与退役 UI 一致：gpu.recover / runtime.recover 不执行 CommandLifecycle，也不产生 CommandRecord；
    // 进程管理静态恢复作为显式用户动作无意图提交。System Defender 后置校验是受控无人值守动作，不创建写意图。
    private static readonly HashSet<string> NoIntentCommands = new(StringComparer.Ordinal)
    {
        "gpu.recover", "runtime.recover", "system.recover", "cpuframe.recover",
        "procman.recover", "system.defender.post-apply"
    };

    /// <summary>
    /// Read-only status depends only on the module being known and the command being in the shared
    /// read-only list; it does not check that the command belongs to that module, so callers pair
    /// it with IsAllowed or IsMutating.
    /// </summary>
    public static bool IsReadOnly(string moduleId, string command)
        => All.ContainsKey(moduleId) && ReadOnlyCommands.Contains(command);

    /// <summary>
    /// A command counts as mutating only when the module lists it and it is not in the read-only
    /// list, so unknown modules or commands are neither read-only nor mutating.
    /// </summary>
    public static bool IsMutating(string moduleId, string command)
        => All.ContainsKey(moduleId) && All[moduleId].Commands.Contains(command) && !IsReadOnly(moduleId, command);

    /// <summary>
    /// Recover and Defender post-apply commands still mutate but are exempt from a write intent;
    /// every other mutating command needs one.
    /// </summary>
    public static bool RequiresWriteIntent(string moduleId, string command)
        => IsMutating(moduleId, command) && !NoIntentCommands.Contains(command);

    /// <summary>
    /// Only the listed System commands keep a static backup; the same command under any other
    /// module id returns false.
    /// </summary>
    public static bool RetainsStaticBackup(string moduleId, string command)
        => (moduleId == System) && command is
            "system.bx.apply" or "system.bx.gear.apply" or "system.timer.recover"
                or "system.bx.service-group.apply"
                or "system.power.intel-pcores.apply"
                or "system.clock-environment.change"
                or "system.pendulum.global.configure"
                or "system.game-recording.change"
                or "system.low-memory.apply"
                or "system.pendulum.driver.prepare"
                or "system.startup.change"
                or "system.startup.restore-all";

    public static IReadOnlySet<string> ReadOnly => ReadOnlyCommands;

    /// <summary>
    /// Retired or unknown modules return null; ACE has a reconcile command but no recover command.
    /// </summary>
    public static string? ReconcileCommand(string moduleId) => moduleId switch
    {
        Ace => "ace.reconcile",
        Gpu => "gpu.reconcile",
        Runtime => "runtime.reconcile",
        CpuFrame => "cpuframe.reconcile",
        Procman => "procman.reconcile",
        BackendModules.System => "system.reconcile",
        _ => null
    };

    public static string? RecoverCommand(string moduleId) => moduleId switch
    {
        Gpu => "gpu.recover",
        Runtime => "runtime.recover",
        CpuFrame => "cpuframe.recover",
        Procman => "procman.recover",
        BackendModules.System => "system.recover",
        _ => null
    };

    /// <summary>
    /// Unknown modules and commands outside a module's list throw instead of falling back to a
    /// default. Because the command set equals the timeout keys, the default timeout is only
    /// reached if the two ever diverge.
    /// </summary>
    public static TimeSpan TimeoutFor(string moduleId, string command)
    {
        if (!All.TryGetValue(moduleId, out var spec))
        {
            throw new BackendContractException($"未知官方后端模块“{moduleId}”。");
        }
        if (!spec.Commands.Contains(command))
        {
            throw new BackendContractException($"命令“{command}”不在模块 {moduleId} 的白名单内。");
        }
        return spec.CommandTimeouts.TryGetValue(command, out var timeout) ? timeout : spec.DefaultTimeout;
    }
}

public sealed class BackendContractException : Exception
{
    public BackendContractException(string message) : base(message) { }
}

public sealed record BackendFrame(
    BackendFrameType Type,
    string Module,
    Guid SessionId,
    Guid RequestId,
    JsonElement Payload);

/// <summary>
/// 固定、可测试的分块状态机解码器：4 字节小端长度 + UTF-8 严格 JSON。
/// 不回溯补猜 BOM/CRLF/截断帧；任何错误都抛出且由调用方判定模块失败。
/// </summary>
public static class BackendProtocol
{
    public const string ProtocolVersion = "1.0";
    public const int ProtocolMajor = 1;
    public const int ProtocolMinor = 0;
    /// <summary>
    /// The frame limit and the JSON limit are equal, so any body EncodeFrame accepts also passes
    /// the decoder's length check.
    /// </summary>
    public const int MaxFrameBytes = 1048576;
    public const int MaxJsonBytes = 1048576;
    public const int MaxUiTextChars = 4096;

    private static readonly IReadOnlyDictionary<string, BackendFrameType> Types =
        new Dictionary<string, BackendFrameType>(StringComparer.Ordinal)
        {
            ["hello"] = BackendFrameType.Hello, ["ready"] = BackendFrameType.Ready,
            ["invoke"] = BackendFrameType.Invoke, ["progress"] = BackendFrameType.Progress,
            ["result"] = BackendFrameType.Result, ["cancel"] = BackendFrameType.Cancel,
            ["stop"] = BackendFrameType.Stop, ["status"] = BackendFrameType.Status,
            ["ping"] = BackendFrameType.Ping, ["pong"] = BackendFrameType.Pong
        };

    /// <summary>
    /// Single throws if a frame type has no name or more than one name in Types, so every enum
    /// value must map to exactly one string.
    /// </summary>
    public static string TypeName(BackendFrameType type) => Types.Single(p => p.Value == type).Key;

    public static bool TryReadFrame(ref ReadOnlySequence<byte> buffer, out BackendFrame? frame)
    {
        frame = null;
        if (buffer.Length < 4) return false;
        Span<byte> header = stackalloc byte[4];
        buffer.Slice(0, 4).CopyTo(header);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // Zero and anything over 1 MiB are rejected before waiting for the body, so a bad header
        // fails at once instead of stalling until megabytes arrive; the check also keeps the later
        // int casts from overflowing.
        if (length is > MaxFrameBytes or 0)
        {
            throw new BackendContractException($"帧长度非法：{length}（允许 1..{MaxFrameBytes}）。");
        }
        // The 4-byte header is consumed only together with its body, so a partial frame leaves the
        // buffer untouched for the next read; a 10-byte body needs 14 buffered bytes.
        if (buffer.Length < 4 + length) return false;
        var payload = buffer.Slice(4, (int)length);
        // The buffer is advanced before parsing, so a frame that fails to parse is still consumed
        // and the caller sees the exception rather than the same bytes again.
        buffer = buffer.Slice(4 + (int)length);
        return TryParseFrame(payload, out frame);
    }

    public static byte[] EncodeFrame(string payloadJson)
    {
        var body = Encoding.UTF8.GetBytes(payloadJson);
        // An empty body is refused just as the decoder refuses a zero length, so the sender never
        // produces a frame its own reader would reject.
        if (body.Length is > MaxJsonBytes or 0)
        {
            throw new BackendContractException($"payload 长度非法：{body.Length}。");
        }
        var frame = new byte[4 + body.Length];
        // The length prefix counts UTF-8 bytes, not characters: a one-character CJK payload is
        // encoded as 3 bytes, giving a header value of 3.
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    public static byte[] Encode(BackendFrameType type, string module, Guid sessionId, Guid requestId, string payloadJson)
    {
        // The module id is quoted through BackendJson.Quote, while payloadJson is inserted raw and
        // must already be one JSON object or the peer's strict parse rejects the frame.
        var json = $$"""{"protocol":"{{ProtocolVersion}}","type":"{{TypeName(type)}}","module":{{BackendJson.Quote(module)}},"sessionId":"{{sessionId:D}}","requestId":"{{requestId:D}}","payload":{{payloadJson}}}""".ReplaceLineEndings("");
        return EncodeFrame(json);
    }

    public static bool TryParseFrame(ReadOnlySequence<byte> payload, out BackendFrame? frame)
    {
        frame = null;
        // Parsing goes through BackendJson.ParseStrict with a copy of the sequence; malformed JSON
        // throws instead of yielding a partial frame.
        using var doc = BackendJson.ParseStrict(payload.ToArray(), "IPC 帧");
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new BackendContractException("IPC 帧：根节点必须是对象。");
        // Only these six property names are accepted, so new fields need a change to both sides of
        // the protocol.
        BackendJson.EnsureNoExtraProperties(root,
            ["protocol", "type", "module", "sessionId", "requestId", "payload"], "IPC 帧");
        // Only the exact string "1.0" is accepted; ProtocolMajor and ProtocolMinor are not
        // consulted here.
        if (!BackendJson.TryGetString(root, "protocol", out var protocol) || protocol != ProtocolVersion)
        {
            throw new BackendContractException("IPC 帧：protocol 必须为“1.0”。");
        }
        if (!BackendJson.TryGetString(root, "type", out var typeName) || !Types.TryGetValue(typeName, out var frameType))
        {
            throw new BackendContractException("IPC 帧：未知消息类型“" + typeName + "”。");
        }
        // Only active modules may exchange frames, so a retired module id fails here.
        if (!BackendJson.TryGetString(root, "module", out var module) || !BackendModules.All.ContainsKey(module))
        {
            throw new BackendContractException("IPC 帧：module 必须是已知官方模块 id。");
        }
        // Format "D" requires the hyphenated 36-character form, and the all-zero GUID is refused,
        // so every frame must carry a real session id.
        if (!BackendJson.TryGetString(root, "sessionId", out var sessionText) || !Guid.TryParseExact(sessionText, "D", out var sessionId) || sessionId == Guid.Empty)
        {
            throw new BackendContractException("IPC 帧：sessionId 必须是 UUID。");
        }
        if (!BackendJson.TryGetString(root, "requestId", out var requestText) || !Guid.TryParseExact(requestText, "D", out var requestId) || requestId == Guid.Empty)
        {
            throw new BackendContractException("IPC 帧：requestId 必须是 UUID。");
        }
        // The payload must be a JSON object; null, arrays and scalars are refused, matching what
        // Encode sends.
        if (!root.TryGetProperty("payload", out var framePayload) || framePayload.ValueKind != JsonValueKind.Object)
        {
            throw new BackendContractException("IPC 帧：payload 必须是对象。");
        }
        // 解析文档在方法结束时释放；无条件克隆最终 payload，
        // 防止调用方保存借用片段。
        frame = new BackendFrame(frameType, module, sessionId, requestId, framePayload.Clone());
        // Every failure throws, so a false return from this method never happens; a false from
        // TryReadFrame means only that more bytes are needed.
        return true;
    }
}
