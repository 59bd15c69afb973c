/*
 * Strict JSON handling for backend messages. ParseStrict screens raw bytes for size, UTF-8
 * validity, syntax, nesting depth and repeated keys, reporting each problem as a
 * BackendContractException labelled with the caller's text. Callers then check fields with
 * EnsureNoExtraProperties and the Try/Require readers, which accept only the exact JSON kind with
 * no coercion. Serialize and Deserialize share one options object, so both directions use the same
 * naming and enum rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldeTix.Backends;

public static class BackendJson
{
    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is switched back off, so a
    /// property must match its camelCase name exactly; enums travel as their names.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter() }
    };

    public static JsonDocument ParseStrict(byte[] utf8, string what)
    {
        if (utf8 is null || utf8.Length == 0)
            throw new BackendContractException($"{what}：内容为空。");
        if (utf8.Length > 1048576)
            throw new BackendContractException($"{what}：超过 {1048576} 字节上限。");
        // The decoder is built to throw on invalid bytes instead of substituting replacement
        // characters; the decoded text is discarded because this is only a validity check.
        try { _ = new UTF8Encoding(false, true).GetString(utf8); }
        catch (DecoderFallbackException)
        {
            throw new BackendContractException($"{what}：不是合法 UTF-8。");
        }
        JsonDocument document;
        try
        {
            // Nesting deeper than 32 levels raises a JsonException here and is reported as a parse
            // failure.
            document = JsonDocument.Parse(utf8, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32
            });
        }
        catch (JsonException ex)
        {
            throw new BackendContractException($"{what}：JSON 解析失败（{ex.Message}）。");
        }
        // JsonDocument accepts repeated keys, so they are checked separately; the document is
        // disposed first because the caller never receives it.
        if (HasDuplicateProperty(document.RootElement, out var duplicate))
        {
            document.Dispose();
            throw new BackendContractException($"{what}：存在重复属性“{duplicate}”。");
        }
        return document;
    }

    /// <summary>
    /// Depth-first search that stops at the first repeated name; names compare ordinally, so "id"
    /// and "Id" are distinct. Recursion depth is bounded by the parser's MaxDepth.
    /// </summary>
    private static bool HasDuplicateProperty(JsonElement element, out string duplicate)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                    {
                        duplicate = property.Name;
                        return true;
                    }
                    if (HasDuplicateProperty(property.Value, out duplicate))
                        return true;
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    if (HasDuplicateProperty(item, out duplicate)) return true;
                break;
        }
        duplicate = "";
        return false;
    }

    /// <summary>
    /// Only unknown names are rejected; required fields are not checked here. The element must be
    /// an object, or EnumerateObject throws.
    /// </summary>
    public static void EnsureNoExtraProperties(JsonElement element, IReadOnlyCollection<string> allowed, string what)
    {
        foreach (var property in element.EnumerateObject())
            if (!allowed.Contains(property.Name))
                throw new BackendContractException($"{what}：存在未知字段“{property.Name}”。");
    }

    public static bool TryGetString(JsonElement element, string name, out string value)
    {
        value = "";
        // A number, null or missing property all return false with an empty value.
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
            return false;
        value = property.GetString() ?? "";
        return true;
    }

    public static string RequireString(JsonElement element, string name, string what)
    {
        // An empty string counts as missing.
        if (!TryGetString(element, name, out var value) || value.Length <= 0)
            throw new BackendContractException($"{what}：缺少非空字符串字段“{name}”。");
        return value;
    }

    public static bool TryGetInt(JsonElement element, string name, out int value)
    {
        value = 0;
        // TryGetInt32 rejects fractions and out-of-range values, so 3.5 or 3000000000 return false
        // and leave value at 0.
        return element.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetInt32(out value);
    }

    public static bool TryGetLong(JsonElement element, string name, out long value)
    {
        value = 0;
        return element.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetInt64(out value);
    }

    public static bool TryGetBool(JsonElement element, string name, out bool value)
    {
        value = false;
        // Only JSON true and false are accepted; the string "true" or the number 1 returns false.
        if (!element.TryGetProperty(name, out var property)) return false;
        switch (property.ValueKind)
        {
            case JsonValueKind.True: value = true; return true;
            case JsonValueKind.False: value = false; return true;
            default: return false;
        }
    }

    public static bool TryGetArray(JsonElement element, string name, out JsonElement array)
    {
        array = default;
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Array)
            return false;
        array = property;
        return true;
    }

    /// <summary>
    /// Uses default serializer options, producing a quoted and escaped JSON string literal.
    /// </summary>
    public static string Quote(string text) => JsonSerializer.Serialize(text);
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, SerializerOptions);

    public static T Deserialize<T>(JsonElement element)
    {
        try
        {
            // A JSON null yields a contract exception here, which passes through unchanged because
            // only JsonException is caught below.
            return JsonSerializer.Deserialize<T>(element.GetRawText(), SerializerOptions)
                   ?? throw new BackendContractException($"反序列化 {typeof(T).Name} 得到 null。");
        }
        catch (JsonException ex)
        {
            throw new BackendContractException($"反序列化 {typeof(T).Name} 失败（{ex.Message}）。");
        }
    }

    /// <summary>
    /// Declared as object, so the payload is serialized by its runtime type with the shared
    /// options.
    /// </summary>
    public static string PayloadOf(object payload) => JsonSerializer.Serialize(payload, SerializerOptions);
}
