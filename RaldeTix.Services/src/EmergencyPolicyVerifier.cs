using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RaldeTix.Backends;

namespace RaldeTix.Services;

/// <summary>
/// Checks a downloaded policy envelope {"keyId","payload","signature"}: payload is the Base64 policy
/// JSON, signature the Base64 ECDSA P-256/SHA-256 signature over those bytes by a key in
/// EmergencyPolicyTrust.
/// </summary>
public static class EmergencyPolicyVerifier
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] UndoWords = ["restore", "recover", "revert", "release", "unlock", "reconcile"];

    /// <summary>
    /// Only whitelisted writing commands can be paused; reads and every restore, recover or
    /// reconcile path stay available whatever a policy says.
    /// </summary>
    public static bool CanBlock(string command) =>
        BackendModules.All.Values.Any(m => m.Commands.Contains(command))
        && !BackendModules.ReadOnly.Contains(command)
        && !UndoWords.Any(command.Contains);

    public static EmergencyPolicy Verify(byte[] envelope, string channel, DateTimeOffset now)
    {
        string keyId, payloadText, signatureText;
        using (var document = BackendJson.ParseStrict(envelope, "紧急策略"))
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !BackendJson.TryGetString(root, "keyId", out keyId)
                || !BackendJson.TryGetString(root, "payload", out payloadText)
                || !BackendJson.TryGetString(root, "signature", out signatureText))
                throw new InvalidDataException("紧急策略格式无效。");
        }
        if (!EmergencyPolicyTrust.Keys.TryGetValue(keyId, out var key))
            throw new InvalidDataException("紧急策略签名密钥不受信任。");
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(payloadText);
            signature = Convert.FromBase64String(signatureText);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("紧急策略编码无效。");
        }
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                throw new InvalidDataException("紧急策略签名无效。");
        }
        EmergencyPolicy policy;
        try
        {
            policy = JsonSerializer.Deserialize<EmergencyPolicy>(payload, Json)
                     ?? throw new InvalidDataException("紧急策略为空。");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("紧急策略内容无效：" + ex.Message);
        }
        // A policy signed for one channel cannot be replayed on another, and an expired one is
        // never applied.
        if (string.IsNullOrWhiteSpace(policy.Id) || policy.Sequence <= 0 || policy.Channel != channel)
            throw new InvalidDataException("紧急策略标识或渠道不符。");
        if (policy.ExpiresUtc <= now)
            throw new InvalidDataException($"紧急策略 #{policy.Sequence} 已过期。");
        return policy with { BlockedCommands = policy.BlockedCommands ?? [], Message = policy.Message ?? "" };
    }
}
