/*
 * Converts backend control messages to and from wire frames. Each Encode method serializes one
 * message record, or a fixed literal for cancel, stop and pong, and hands it to
 * BackendProtocol.Encode together with the frame type, module, session ID and request ID. Each
 * Parse method receives only an already-extracted JsonElement payload, so the caller must pick the
 * parser by frame type. A parser checks the payload's property set first, then validates the
 * fields one by one, throws BackendContractException at the first violation, and returns a typed
 * record. The validators at the end are shared by the parsers and are public.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RaldeTix.Backends;

/// <summary>hello / ready / invoke / progress / result / cancel / status / pong 的 JSON 编解码。</summary>
public static class BackendMessages
{
    /// <summary>
    /// These three values are the only state strings ParseStatus accepts; the comparison is ordinal
    /// and case-sensitive, so "Idle" is rejected.
    /// </summary>
    public const string StateIdle = "idle";
    public const string StateBusy = "busy";
    public const string StateStopped = "stopped";

    #region 编码

    /// <summary>
    /// The encoders differ only in frame type and payload; module, session ID and request ID pass
    /// through to BackendProtocol.Encode unchanged.
    /// </summary>
    public static byte[] EncodeHello(string module, Guid sessionId, Guid requestId, BackendHello hello) =>
        BackendProtocol.Encode(BackendFrameType.Hello, module, sessionId, requestId, BackendJson.PayloadOf(hello));

    public static byte[] EncodeReady(string module, Guid sessionId, Guid requestId, BackendReady ready) =>
        BackendProtocol.Encode(BackendFrameType.Ready, module, sessionId, requestId, BackendJson.PayloadOf(ready));

    public static byte[] EncodeInvoke(string module, Guid sessionId, Guid requestId, BackendInvoke invoke) =>
        BackendProtocol.Encode(BackendFrameType.Invoke, module, sessionId, requestId, BackendJson.PayloadOf(invoke));

    public static byte[] EncodeProgress(string module, Guid sessionId, Guid requestId, BackendProgress progress) =>
        BackendProtocol.Encode(BackendFrameType.Progress, module, sessionId, requestId, BackendJson.PayloadOf(progress));

    public static byte[] EncodeResult(string module, Guid sessionId, Guid requestId, BackendResult result) =>
        BackendProtocol.Encode(BackendFrameType.Result, module, sessionId, requestId, BackendJson.PayloadOf(result));

    /// <summary>
    /// The JSON is built by hand. The "D" format yields only hex digits and hyphens, so no escaping
    /// is needed, and it is the exact format ParseCancel requires, so a cancel frame written here
    /// parses back to the same GUID.
    /// </summary>
    public static byte[] EncodeCancel(string module, Guid sessionId, Guid requestId, Guid referencedRequestId) =>
        BackendProtocol.Encode(BackendFrameType.Cancel, module, sessionId, requestId,
            $"{{\"referencedRequestId\":\"{referencedRequestId:D}\"}}");

    /// <summary>
    /// Stop and pong carry no fields, so their payload is an empty JSON object rather than an empty
    /// string.
    /// </summary>
    public static byte[] EncodeStop(string module, Guid sessionId, Guid requestId) =>
        BackendProtocol.Encode(BackendFrameType.Stop, module, sessionId, requestId, "{}");

    public static byte[] EncodeStatus(string module, Guid sessionId, Guid requestId, BackendStatus status) =>
        BackendProtocol.Encode(BackendFrameType.Status, module, sessionId, requestId, BackendJson.PayloadOf(status));

    public static byte[] EncodePong(string module, Guid sessionId, Guid requestId) =>
        BackendProtocol.Encode(BackendFrameType.Pong, module, sessionId, requestId, "{}");
    #endregion

    #region 解码

    /// <summary>hello 载荷。</summary>
    public static BackendHello ParseHello(JsonElement payload)
    {
        // The name list here should match the fields read below; adding a field to hello means
        // adding its name here as well.
        BackendJson.EnsureNoExtraProperties(payload, ["nonce", "hostVersion", "dataDirectory"], "hello");
        // A missing nonce and a malformed one take the same path, so a caller can't tell them
        // apart from the exception.
        if (!BackendJson.TryGetString(payload, "nonce", out string? nonce) || !IsNonce(nonce))
        {
            throw new BackendContractException("hello：nonce 必须是 32 字节随机数的 Base64 文本。");
        }

        if (!BackendJson.TryGetString(payload, "hostVersion", out string? hostVersion) || !IsThreePartVersion(hostVersion))
        {
            throw new BackendContractException("hello：hostVersion 必须是三段数字版本。");
        }

        // Path.IsPathFullyQualified returns false for drive-relative forms such as "C:data", so
        // only a fully rooted directory passes.
        if (!BackendJson.TryGetString(payload, "dataDirectory", out string? dataDirectory) || !Path.IsPathFullyQualified(dataDirectory))
        {
            throw new BackendContractException("hello：dataDirectory 必须是绝对路径。");
        }

        return new BackendHello(nonce, hostVersion, dataDirectory);
    }

    /// <summary>ready 载荷。</summary>
    public static BackendReady ParseReady(JsonElement payload)
    {
        BackendJson.EnsureNoExtraProperties(
            payload,
            [
                "nonce",
                "module",
                "moduleVersion",
                "protocolMinor",
                "pid",
                "startTimeUtcTicks",
                "imagePath",
                "imageSha256",
                "gameInstallationScopeVersion",
                "clockValueVersion",
                "manualAsdVersion",
                "clockEnvironmentVersion",
                "nvSettingsSaveVersion",
                "nvDisplayContainerVersion",
            ],
            "ready");
        if (!BackendJson.TryGetString(payload, "nonce", out string? nonce) || !IsNonce(nonce))
        {
            throw new BackendContractException("ready：nonce 必须是 32 字节随机数的 Base64 文本。");
        }

        // The module name must be a key of BackendModules.All; the gpu-only checks further down
        // rely on this value.
        string module = BackendJson.RequireString(payload, "module", "ready");
        if (!BackendModules.All.ContainsKey(module))
        {
            throw new BackendContractException($"ready：未知模块“{module}”。");
        }

        string moduleVersion = BackendJson.RequireString(payload, "moduleVersion", "ready");
        if (!IsThreePartVersion(moduleVersion))
        {
            throw new BackendContractException("ready：moduleVersion 必须是三段数字版本。");
        }

        // The range test accepts only protocolMinor 0; any other minor version is treated as
        // incompatible.
        if (!BackendJson.TryGetInt(payload, "protocolMinor", out int protocolMinor)
            || protocolMinor < 0 || protocolMinor > 0)
        {
            throw new BackendContractException("ready：protocolMinor 越界或不兼容。");
        }

        // A pid or tick count of 0 is rejected along with negative values.
        if (!BackendJson.TryGetInt(payload, "pid", out int pid) || pid <= 0)
        {
            throw new BackendContractException("ready：pid 必须是正整数。");
        }

        if (!BackendJson.TryGetLong(payload, "startTimeUtcTicks", out long startTicks) || startTicks <= 0)
        {
            throw new BackendContractException("ready：startTimeUtcTicks 必须是正数。");
        }

        if (!BackendJson.TryGetString(payload, "imagePath", out string? imagePath) || !Path.IsPathFullyQualified(imagePath))
        {
            throw new BackendContractException("ready：imagePath 必须是绝对路径。");
        }

        if (!BackendJson.TryGetString(payload, "imageSha256", out string? imageSha256) || !IsSha256(imageSha256))
        {
            throw new BackendContractException("ready：imageSha256 必须是 64 位十六进制。");
        }

        // Each optional capability version follows the same rule: an absent property leaves 0,
        // while a present one must be an integer in range. For example, clockEnvironmentVersion
        // may be 0..4, so 5 throws, while "1" as a string fails TryGetInt.
        int gameInstallationScopeVersion = 0;
        if (payload.TryGetProperty("gameInstallationScopeVersion", out _)
            && (!BackendJson.TryGetInt(payload, "gameInstallationScopeVersion", out gameInstallationScopeVersion)
                || gameInstallationScopeVersion is < 0 or > 1))
        {
            throw new BackendContractException("ready：安装目录范围协议版本无效或不兼容。");
        }

        int clockValueVersion = 0;
        if (payload.TryGetProperty("clockValueVersion", out _)
            && (!BackendJson.TryGetInt(payload, "clockValueVersion", out clockValueVersion)
                || clockValueVersion is < 0 or > 1))
        {
            throw new BackendContractException("ready：钟摆单值协议版本无效或不兼容。");
        }

        int manualAsdVersion = 0;
        if (payload.TryGetProperty("manualAsdVersion", out _)
            && (!BackendJson.TryGetInt(payload, "manualAsdVersion", out manualAsdVersion)
                || manualAsdVersion is < 0 or > 1))
        {
            throw new BackendContractException("ready：手动ASD协议版本无效或不兼容。");
        }

        int clockEnvironmentVersion = 0;
        if (payload.TryGetProperty("clockEnvironmentVersion", out _)
            && (!BackendJson.TryGetInt(payload, "clockEnvironmentVersion", out clockEnvironmentVersion)
                || clockEnvironmentVersion is < 0 or > 4))
        {
            throw new BackendContractException("ready：计时源与 HPET 协议版本无效或不兼容。");
        }

        int nvSettingsSaveVersion = 0;
        // && binds tighter than ||, so the last clause reads "nonzero and module is not gpu": a
        // nonzero value is allowed only when module is "gpu", and 0 is accepted for any module.
        if (payload.TryGetProperty("nvSettingsSaveVersion", out _)
            && (!BackendJson.TryGetInt(payload, "nvSettingsSaveVersion", out nvSettingsSaveVersion)
                || nvSettingsSaveVersion is < 0 or > 1
                    || nvSettingsSaveVersion != 0 && module is not "gpu"))
        {
            throw new BackendContractException("ready：NVIDIA 设置保存协议版本无效或不兼容。");
        }

        int nvDisplayContainerVersion = 0;
        if (payload.TryGetProperty("nvDisplayContainerVersion", out _)
            && (!BackendJson.TryGetInt(payload, "nvDisplayContainerVersion", out nvDisplayContainerVersion)
                || nvDisplayContainerVersion is < 0 or > 1
                    || nvDisplayContainerVersion != 0 && module is not "gpu"))
        {
            throw new BackendContractException("ready：NVIDIA 显示容器协议版本无效或不兼容。");
        }

        // The hash is lowercased so later comparisons can be ordinal, because IsSha256 accepts
        // either case.
        return new BackendReady(nonce, module, moduleVersion, protocolMinor, pid, startTicks, imagePath,
            imageSha256.ToLowerInvariant(), gameInstallationScopeVersion, clockValueVersion,
            manualAsdVersion, clockEnvironmentVersion, nvSettingsSaveVersion, nvDisplayContainerVersion);
    }

    /// <summary>invoke 载荷。</summary>
    public static BackendInvoke ParseInvoke(JsonElement payload)
    {
        // Only command and args are checked here; whether the command exists in the module spec
        // isn't decided by this method.
        BackendJson.EnsureNoExtraProperties(payload, ["command", "args"], "invoke");
        string command = BackendJson.RequireString(payload, "command", "invoke");
        if (!payload.TryGetProperty("args", out JsonElement args) || args.ValueKind != JsonValueKind.Object)
        {
            throw new BackendContractException("invoke：args 必须是对象。");
        }

        // Clone detaches args from the parsed document, so the BackendInvoke stays usable after
        // that document is disposed.
        return new BackendInvoke(command, args.Clone());
    }

    /// <summary>progress 载荷。</summary>
    public static BackendProgress ParseProgress(JsonElement payload)
    {
        BackendJson.EnsureNoExtraProperties(payload, ["percent", "message", "stage"], "progress");
        // An absent percent and an explicit null both leave percent as null, meaning progress with
        // no known percentage.
        int? percent = null;
        if (payload.TryGetProperty("percent", out JsonElement percentElement)
            && percentElement.ValueKind != JsonValueKind.Null)
        {
            // TryGetInt32 fails on fractional values, so 42.5 is rejected just like 101 or -1.
            if (percentElement.ValueKind != JsonValueKind.Number || !percentElement.TryGetInt32(out int value)
                || value is < 0 or > 100)
            {
                throw new BackendContractException("progress：percent 必须是 0..100 的整数或 null。");
            }

            percent = value;
        }

        // message is required and may be empty; only its length is capped, at 4096 characters.
        if (!BackendJson.TryGetString(payload, "message", out string? message) || message.Length > 4096)
        {
            throw new BackendContractException("progress：message 必须是 ≤4096 字符的文本。");
        }

        // stage is optional and defaults to the empty string, which is then held to the
        // 128-character limit like a supplied value.
        string stage = BackendJson.TryGetString(payload, "stage", out string? stageValue) ? stageValue : "";
        if (stage.Length > 128)
        {
            throw new BackendContractException("progress：stage 过长。");
        }

        return new BackendProgress(percent, message, stage);
    }

    /// <summary>result 载荷。</summary>
    public static BackendResult ParseResult(JsonElement payload)
    {
        // Of the seven allowed names, status, code, message and pendingRestore are required;
        // items, data and requiresReview may be absent.
        BackendJson.EnsureNoExtraProperties(payload, ["status", "code", "message", "items", "pendingRestore", "data", "requiresReview"], "result");
        if (!BackendJson.TryGetString(payload, "status", out string? status) || !BackendResultStatuses.All.Contains(status))
        {
            throw new BackendContractException("result：status 取值非法。");
        }

        string code = BackendJson.RequireString(payload, "code", "result");
        if (!BackendJson.TryGetString(payload, "message", out string? message) || message.Length > 4096)
        {
            throw new BackendContractException("result：message 必须是 ≤4096 字符的文本。");
        }

        // pendingRestore has no default; leaving it out is a contract error.
        if (!BackendJson.TryGetBool(payload, "pendingRestore", out bool pendingRestore))
        {
            throw new BackendContractException("result：pendingRestore 必须是布尔值。");
        }

        bool requiresReview;
        // An explicit requiresReview wins even when it disagrees with status, for example false on
        // a partial result.
        if (payload.TryGetProperty("requiresReview", out _))
        {
            if (!BackendJson.TryGetBool(payload, "requiresReview", out requiresReview))
            {
                throw new BackendContractException("result：requiresReview 必须是布尔值。");
            }
        }
        else
        {
            // When requiresReview is absent it is derived: status "partial" gives true, and any
            // other status gives false.
            requiresReview = string.Equals(status, "partial", StringComparison.Ordinal);
        }

        // A missing items property yields an empty list, never null.
        List<BackendResultItem> items = [];
        if (payload.TryGetProperty("items", out JsonElement itemsElement))
        {
            if (itemsElement.ValueKind != JsonValueKind.Array)
            {
                throw new BackendContractException("result：items 必须是数组。");
            }

            foreach (JsonElement item in itemsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new BackendContractException("result：items 项必须是对象。");
                }

                // Each item goes through the same property-set check as the outer payload, with
                // its own context label so messages can name the nested path.
                BackendJson.EnsureNoExtraProperties(item, ["id", "status", "message"], "result.items");
                string id = BackendJson.RequireString(item, "id", "result.items");
                if (!BackendJson.TryGetString(item, "status", out string? itemStatus) || !BackendItemStatuses.IsValid(itemStatus))
                {
                    throw new BackendContractException("result：items 项 status 取值非法。");
                }

                // The item message is optional and becomes "" when absent; unlike the outer
                // message, it has no length limit here.
                string itemMessage = BackendJson.TryGetString(item, "message", out string? value) ? value : "";
                items.Add(new BackendResultItem(id, itemStatus, itemMessage));
            }
        }

        // result data may be any JSON kind except null, whereas status data below must be an
        // object.
        JsonElement? data = null;
        if (payload.TryGetProperty("data", out JsonElement dataElement)
            && dataElement.ValueKind != JsonValueKind.Null)
        {
            // Cloned for the same reason as invoke args, so the record outlives the source
            // document.
            data = dataElement.Clone();
        }

        return new BackendResult(status, code, message, items, pendingRestore, data, requiresReview);
    }

    /// <summary>cancel 载荷；返回被取消请求的 requestId。</summary>
    public static Guid ParseCancel(JsonElement payload)
    {
        BackendJson.EnsureNoExtraProperties(payload, ["referencedRequestId"], "cancel");
        // The exact "D" format rejects braced or unhyphenated GUIDs, and the all-zero GUID is
        // refused, so a cancel always names a concrete request.
        if (!BackendJson.TryGetString(payload, "referencedRequestId", out string? text)
            || !Guid.TryParseExact(text, "D", out Guid referenced) || referenced == Guid.Empty)
        {
            throw new BackendContractException("cancel：referencedRequestId 必须是 UUID。");
        }

        return referenced;
    }

    /// <summary>status 载荷。</summary>
    public static BackendStatus ParseStatus(JsonElement payload)
    {
        BackendJson.EnsureNoExtraProperties(payload, ["state", "currentRequestId", "data"], "status");
        string state = BackendJson.RequireString(payload, "state", "status");
        // The pattern compares against the three state constants above; a new state must be added
        // both there and here.
        if (state is not (StateIdle or StateBusy or StateStopped))
        {
            throw new BackendContractException($"status：state 取值非法（{state}）。");
        }

        // currentRequestId follows the progress percent convention: absent or null gives null, and
        // anything else must be a non-empty "D"-format GUID.
        Guid? currentRequestId = null;
        if (payload.TryGetProperty("currentRequestId", out JsonElement currentElement)
            && currentElement.ValueKind != JsonValueKind.Null)
        {
            if (!BackendJson.TryGetString(payload, "currentRequestId", out string? current)
                || !Guid.TryParseExact(current, "D", out Guid guid) || guid == Guid.Empty)
            {
                throw new BackendContractException("status：currentRequestId 必须是 UUID 或 null。");
            }

            currentRequestId = guid;
        }

        JsonElement? data = null;
        if (payload.TryGetProperty("data", out JsonElement dataElement)
            && dataElement.ValueKind != JsonValueKind.Null)
        {
            // status data may be absent or null, but if present it must be a JSON object; arrays
            // and scalars throw.
            if (dataElement.ValueKind != JsonValueKind.Object)
            {
                throw new BackendContractException("status：data 必须是对象或 null。");
            }

            data = dataElement.Clone();
        }

        return new BackendStatus(state, currentRequestId, data);
    }
    #endregion

    #region 取值校验

    /// <summary>32 字节随机数的 Base64 文本（44 字符，含一个 '='）。</summary>
    public static bool IsNonce(string? text)
    {
        // Thirty-two bytes is ten full 3-byte groups plus 2 leftover bytes, which encode as 11 × 4
        // = 44 characters ending in exactly one '='. These cheap checks run before any decoding.
        if (string.IsNullOrEmpty(text) || text.Length != 44 || !text.EndsWith('='))
        {
            return false;
        }

        try
        {
            // Convert.FromBase64String throws FormatException on invalid characters. The length
            // test still matters because a decodable string of a different length must also fail.
            return Convert.FromBase64String(text).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>小写或大写十六进制 SHA256（64 字符）。</summary>
    public static bool IsSha256(string? text) =>
        text is { Length: 64 } && text.All(Uri.IsHexDigit);

    /// <summary>三段数字版本，允许首次安装前内部预发布标记 0.0.0。</summary>
    public static bool IsThreePartVersion(string? text)
    {
        // Null, empty and whitespace-only text are rejected before splitting.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // For example, "1.2.3" and "0.0.0" pass, while "1.2", "1..3", "1.2.3-beta" and " 1.2.3"
        // fail, because every part must be non-empty and made only of ASCII digits, with no sign,
        // space or suffix.
        string[] parts = text.Split('.');
        return parts.Length == 3 && parts.All(static p => p.Length > 0 && p.All(char.IsAsciiDigit));
    }
    #endregion
}
