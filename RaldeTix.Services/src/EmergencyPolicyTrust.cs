/*
 * Holds the fixed emergency-policy keys as a read-only map from key identifier to an encoded key
 * string. There is one entry, stored under KeyId.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RaldeTix.Services;

public static class EmergencyPolicyTrust
{
    public const string KeyId = "emergency-2026-01";
    public static IReadOnlyDictionary<string, string> Keys { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
    {
        [KeyId] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJxUGfFJBa8rMdCQsPwu/NBY35Jwg8TpBRIqwBMbqpsyVf36Bwz1+HxiVYINa78063X32rg2jFY8o/h+f8tfeiw==",
    });
}
