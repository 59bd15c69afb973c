/*
 * Static helpers for clock-environment actions. They sort BCD keys and actions into groups and
 * check device IDs, hashes, BCD values and entry GUIDs. They also turn strings, or objects
 * serialized to JSON, into uppercase hex SHA-256 digests.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services;

public static class ClockEnvironmentPolicy
{
    public const int Version = 4;

    public static bool IsBcdKey(string key) => key is "useplatformclock" or "useplatformtick";

    public static bool IsSource(ClockEnvironmentAction action) =>
        action is ClockEnvironmentAction.DefaultSource or ClockEnvironmentAction.RestoreSource;

    public static bool IsRestore(ClockEnvironmentAction action) =>
        action is ClockEnvironmentAction.RestoreSource or ClockEnvironmentAction.RestoreHpet;

    /// <summary>
    /// Accepts up to 512 characters of ACPI\PNP0103\ followed by one or more letters, digits, _,
    /// &amp;, . or -, ignoring case, so "acpi\pnp0103\0" passes.
    /// </summary>
    public static bool ValidDevice(string value) =>
        value.Length <= 512 &&
        System.Text.RegularExpressions.Regex.IsMatch(
            value,
            @"^ACPI\\PNP0103\\[A-Za-z0-9_&.\-]+$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs exactly 64 hex digits in either case, which is the length Hash returns (32 bytes, two
    /// digits each); null fails the pattern.
    /// </summary>
    public static bool ValidHash(string value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Uses default JsonSerializer options, so equal objects give equal digests only if they
    /// serialize to identical text.
    /// </summary>
    public static string Digest<T>(T value) =>
        Hash(JsonSerializer.Serialize(value));

    /// <summary>
    /// The empty string counts as valid, along with "yes" and "no".
    /// </summary>
    public static bool BcdValue(string value) =>
        value is "" or "yes" or "no";

    /// <summary>
    /// The "B" format needs braces, as in {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
    /// </summary>
    public static bool EntryId(string value) =>
        Guid.TryParseExact(value, "B", out _);
}
