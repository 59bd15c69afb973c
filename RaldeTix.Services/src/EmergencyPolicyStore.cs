using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RaldeTix.Services;

/// <summary>
/// Keeps the last accepted signed envelope of each channel under the data root; every read checks
/// the signature and expiry again, so a changed or expired file is simply not in force.
/// </summary>
public sealed class EmergencyPolicyStore
{
    private readonly object _gate = new();

    private static string PathOf(string channel) =>
        Path.Combine(AppDataPaths.Root, "emergency", channel + ".json");

    public EmergencyPolicy Accept(byte[] envelope, string channel, DateTimeOffset now)
    {
        var policy = EmergencyPolicyVerifier.Verify(envelope, channel, now);
        lock (_gate)
        {
            // Sequences only move forward: an older signed policy cannot replace a newer one.
            if (Read(channel, now) is { } cached && cached.Sequence > policy.Sequence)
                throw new InvalidDataException($"策略序号回退（已有 #{cached.Sequence}）。");
            var path = PathOf(channel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, envelope);
            File.Move(temp, path, true);
        }
        return policy;
    }

    public IReadOnlyList<EmergencyPolicy> Active(IEnumerable<string> channels, DateTimeOffset now) =>
        channels.Select(c => Read(c, now)).OfType<EmergencyPolicy>().ToArray();

    private static EmergencyPolicy? Read(string channel, DateTimeOffset now)
    {
        try
        {
            var path = PathOf(channel);
            return File.Exists(path) ? EmergencyPolicyVerifier.Verify(File.ReadAllBytes(path), channel, now) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or RaldeTix.Backends.BackendContractException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
