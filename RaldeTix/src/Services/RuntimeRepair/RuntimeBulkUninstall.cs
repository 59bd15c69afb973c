/*
 * Selects Visual C++ runtime redistributable entries and builds an uninstall preview: Preview
 * filters with IsCandidate, sorts, validates the list, then returns it with a SHA-256 hex of its
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RaldeTix.Services.RuntimeRepair;
internal static class RuntimeBulkUninstall
{
    /// <summary>
    /// An entry qualifies only with a listed year or v14 prefix, a runtime keyword, x86 or x64
    /// architecture, and none of Debug, SDK, VSTO or Tools.
    /// </summary>
    internal static bool IsCandidate(VcRedistEntry entry) => Regex.IsMatch(entry.DisplayName, @"^Microsoft Visual C\+\+ (?:2005|2008|2010|2012|2013|2015|2017|2019|2022|2026|v14)\b", RegexOptions.IgnoreCase) && entry.Architecture is "x86" or "x64" && Regex.IsMatch(entry.DisplayName, @"\b(?:Redistributable|Minimum Runtime|Additional Runtime)\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(entry.DisplayName, @"\b(?:Debug|SDK|VSTO|Tools)\b", RegexOptions.IgnoreCase);
    internal static RuntimeUninstallPreview Preview(IEnumerable<VcRedistEntry> entries, bool allowNonstandard = false)
    {
        // Bundle entries sort first, then Inf, then all other kinds, with case-insensitive ties on
        // key name and architecture, so the same input always serializes and hashes the same.
        List<VcRedistEntry> items = entries.Where(IsCandidate).OrderBy(e => e.UninstallKind == "Bundle" ? 0 : e.UninstallKind == "Inf" ? 1 : 2).ThenBy(e => e.KeyName, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Architecture, StringComparer.OrdinalIgnoreCase).ToList();
        // More than 200 items, or key names that repeat ignoring case, throw; the flag enters the
        // hashed JSON only when true, so false hashes the plain list.
        if (items.Count > 200 || items.Select(e => e.KeyName.ToUpperInvariant()).Distinct().Count() != items.Count) throw new InvalidDataException("运行库登记数量异常或重复，未创建卸载清单。"); byte[] json = allowNonstandard ? JsonSerializer.SerializeToUtf8Bytes(new { items, allowNonstandard }) : JsonSerializer.SerializeToUtf8Bytes(items); return new(items, Convert.ToHexString(SHA256.HashData(json)), allowNonstandard);
    }
}
