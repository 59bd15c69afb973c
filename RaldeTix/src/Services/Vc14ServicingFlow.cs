/*
 * Collects read-only diagnostics about where an MSI product code is registered.
 * Vc14MsiDiagnosticSession caches one diagnostic per normalized product code. It records each
 * product's sources and observed states, and it caps both the product count and the serialized
 * report size. Capture walks five user and context scopes through an IVc14MsiDiagnosticPlatform,
 * checks each enumerated instance, reads four properties under a shared character budget and
 * builds a summary line. The Windows platform calls msi.dll directly.
 */
using RaldeTix.Services;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// ReturnCode is the raw Win32 result, and Detail is filled only by the platform to explain a
/// failure.
/// </summary>
internal sealed record Vc14MsiEnumeration(uint ReturnCode, string ProductCode, uint Context, string UserSid, string Detail = "");

/// <summary>MSI 查询没有完成时携带结构化诊断，不能折叠为空报告。</summary>
internal sealed class Vc14MsiStateException(string message, Vc14MsiStateDiagnostic diagnostic) : IOException(message)
{
    /// <summary>
    /// Uses the diagnostic's summary as the message, so AddIssue can report it without appending
    /// the summary again.
    /// </summary>
    internal Vc14MsiStateException(Vc14MsiStateDiagnostic diagnostic) : this(diagnostic.Summary, diagnostic) { }
    internal Vc14MsiStateDiagnostic Diagnostic { get; } = diagnostic;
}

internal sealed class Vc14MsiDiagnosticSession(IVc14MsiDiagnosticPlatform? platform = null)
{
    internal const int MaximumProducts = 32;
    internal const int MaximumReportBytes = 128 * 1024;
    private readonly IVc14MsiDiagnosticPlatform _platform = platform ?? new Vc14MsiDiagnosticWindowsPlatform();
    /// <summary>
    /// The maps and set are keyed by the braced upper-case code from NormalizeCode, and Observe
    /// creates a _sources entry whenever it caches a diagnostic, which Results relies on when it
    /// indexes _sources.
    /// </summary>
    private readonly Dictionary<string, Vc14MsiStateDiagnostic> _diagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

    internal bool Truncated { get; private set; }
    internal IReadOnlyList<Vc14MsiStateDiagnostic> Results
    {
        get
        {
            List<Vc14MsiStateDiagnostic> result = [];
            // Starts at 2 and adds 1 per element after the first, matching a JSON array's brackets
            // and commas. A diagnostic that would pass 128 KiB is dropped and sets Truncated, but
            // a later smaller one may still fit.
            int reportSize = 2;
            foreach (var diagnostic in _diagnostics.Values)
            {
                // Truncated is set inside this getter, so the source cap is reflected only after
                // Results is read. Sources are sorted ordinally and limited to 8.
                if (_sources[diagnostic.ProductCode].Count > 8) Truncated = true;
                var bounded = diagnostic with { Sources = _sources[diagnostic.ProductCode].OrderBy(static s => s, StringComparer.Ordinal).Take(8).ToArray() };
                int serializedSize = JsonSerializer.SerializeToUtf8Bytes(bounded).Length + (result.Count == 0 ? 0 : 1);
                if (reportSize + serializedSize > MaximumReportBytes) Truncated = true;
                else { result.Add(bounded); reportSize += serializedSize; }
            }
            return result;
        }
    }

    internal Vc14MsiStateDiagnostic Observe(string code, int state, string source, bool expand = false)
    {
        code = Vc14MsiStateDiagnostics.NormalizeCode(code);
        Vc14MsiStateDiagnostic? cached = _diagnostics.TryGetValue(code, out var existing) ? existing : null;
        if (cached is not null)
        {
            _sources[code].Add(source[..Math.Min(source.Length, 256)]);
            // A repeat with the same state reuses the cached entry unless expansion is asked for
            // and the cached entry has no contexts. Otherwise the product is captured again.
            if (cached.StateCode == state && (!expand || cached.Contexts.Count != 0)) return cached;
        }
        else if (_diagnostics.Count >= MaximumProducts)
        {
            // A new product beyond 32 gets a context-free diagnostic that is not cached.
            Truncated = true;
            return Vc14MsiStateDiagnostics.Limited(code, state, $"本次诊断达到 {MaximumProducts} 个产品上限，未收集此项上下文。");
        }
        // State 5 skips context enumeration unless expand is true, and every other state is
        // expanded.
        var diagnostic = Vc14MsiStateDiagnostics.Capture(code, state, _platform, expand || state != 5);
        // Merges the earlier states with the new one, without duplicates and in first-seen order,
        // keeping at most 8. For example, cached [5] and then 1 gives [5, 1].
        int[] observedStates = (cached?.ObservedStateCodes ?? []).Append(state).Distinct().ToArray();
        if (observedStates.Length > 8) Truncated = true;
        diagnostic = diagnostic with { ObservedStateCodes = observedStates.Take(8).ToArray() };
        _diagnostics[code] = diagnostic;
        if (!_sources.ContainsKey(code)) _sources[code] = new(StringComparer.Ordinal);
        _sources[code].Add(source[..Math.Min(source.Length, 256)]);
        return diagnostic;
    }

    internal void AddIssue(ICollection<string>? issues, string prefix, Exception error, string? code)
    {
        if (issues is null) return;
        if (error is Vc14MsiStateException state)
        {
            // A state exception is reported once per product code across calls.
            if (_reported.Add(state.Diagnostic.ProductCode)) issues.Add(prefix + "：" + error.Message);
            return;
        }
        // For other errors, the cached summary is appended when the code matches a session entry,
        // compared case-insensitively.
        string suffix = code is not null && _diagnostics.TryGetValue(code, out var diagnostic) ? "；" + diagnostic.Summary : "";
        issues.Add(prefix + "：" + error.Message + suffix);
    }
}

internal static class Vc14MsiStateDiagnostics
{
    internal const int MaximumInstances = 8;
    /// <summary>
    /// Queried in this order. A null SID targets the current user and S-1-1-0 targets all users,
    /// while contexts 4, 1 and 2 are machine, user-managed and user-unmanaged, as mapped in
    /// Capture.
    /// </summary>
    internal static readonly (string Label, string? Sid, uint Context)[] Scopes =
        [("计算机级", null, 4u), ("当前用户托管", null, 1u),
         ("当前用户非托管", null, 2u), ("所有用户托管", "S-1-1-0", 1u),
         ("所有用户非托管", "S-1-1-0", 2u)];
    /// <summary>
    /// Requires S-, a 1–3 digit revision and 1 to 15 dash-separated groups of up to 10 digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SidPattern = new(
        @"^S-\d{1,3}(?:-\d{1,10}){1,15}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    internal static readonly string[] Properties = ["State", "ProductName", "VersionString", "LocalPackage"];
    internal const string Limitations = "仅作诊断，不代表 MSI 身份已核验或登记可删除。所有用户枚举不包含其他用户的非托管仅通告产品；空结果不能证明全机不存在。未改变用户身份，也未启用 Installer 服务。";

    internal static string NormalizeCode(string code)
    {
        // 合法产品码必须是非空 GUID，否则不构造枚举诊断。
        if (!Guid.TryParseExact(code, "B", out var guid) || guid == Guid.Empty) throw new ArgumentException("MSI 诊断产品码无效。");
        return guid.ToString("B").ToUpperInvariant();
    }

    internal static (string Name, string Message) State(int code) => code switch
    {
        -7 => ("INSTALLSTATE_NOTUSED", "未使用状态，需核对"), -6 => ("INSTALLSTATE_BADCONFIG", "返回配置数据损坏状态，需核对"), -5 => ("INSTALLSTATE_INCOMPLETE", "安装未完成状态，需核对"),
        -4 => ("INSTALLSTATE_SOURCEABSENT", "安装源缺失状态，需核对"), -3 => ("INSTALLSTATE_MOREDATA", "数据不足状态，需核对"), -2 => ("INSTALLSTATE_INVALIDARG", "查询参数无效"),
        -1 => ("INSTALLSTATE_UNKNOWN", "当前查询未发现安装或通告，仍需核对其他上下文"), 0 => ("INSTALLSTATE_BROKEN", "返回损坏状态，需核对"), 1 => ("INSTALLSTATE_ADVERTISED", "仅通告，尚未安装"),
        2 => ("INSTALLSTATE_ABSENT", "当前查询为其他用户安装状态"), 3 => ("INSTALLSTATE_LOCAL", "本地状态，非标准产品查询结果，不能视为完整安装"), 4 => ("INSTALLSTATE_SOURCE", "源状态，非标准产品查询结果，不能视为完整安装"),
        5 => ("INSTALLSTATE_DEFAULT", "当前用户查询为已安装；仍需核验 MSI 身份"), _ => ("INSTALLSTATE_UNRECOGNIZED", "未知返回值，不能认定安装或缺失")
    };

    /// <summary>
    /// Unlisted codes keep their number, so 1603 becomes WIN32_ERROR_1603.
    /// </summary>
    internal static string ErrorName(uint code) => code switch
    {
        0 => "ERROR_SUCCESS", 5 => "ERROR_ACCESS_DENIED", 87 => "ERROR_INVALID_PARAMETER",
        234 => "ERROR_MORE_DATA", 259 => "ERROR_NO_MORE_ITEMS", 1601 => "ERROR_INSTALL_SERVICE_FAILURE",
        1605 => "ERROR_UNKNOWN_PRODUCT", 1608 => "ERROR_UNKNOWN_PROPERTY", 1610 => "ERROR_BAD_CONFIGURATION",
        1627 => "ERROR_FUNCTION_FAILED", _ => "WIN32_ERROR_" + code
    };

    /// <summary>
    /// Builds a diagnostic with no context rows and appends the caller's detail to the state text.
    /// </summary>
    internal static Vc14MsiStateDiagnostic Limited(string code, int state, string detail)
    {
        var (name, message) = State(state);
        return new(code, state, name, message, DateTimeOffset.UtcNow, [], $"MSI 状态={state}/{name}（{message}）。{detail}", Limitations) { ObservedStateCodes = [state] };
    }

    internal static Vc14MsiStateDiagnostic Capture(string code, int state, IVc14MsiDiagnosticPlatform platform, bool expand = true)
    {
        code = NormalizeCode(code);
        if (!expand) return Limited(code, state, "身份读取通过后才可视为已核验组件，本项未扩展上下文。");
        List<Vc14MsiContextDiagnostic> rows = [];
        // One 4096-character budget is shared by every property in every scope. If the first value
        // has 3000 characters and the next has 2000, the second keeps 1096 and is marked
        // truncated, and later values come back empty.
        int remainingValueChars = 4096;
        Dictionary<string, int> otherSidIds = new(StringComparer.OrdinalIgnoreCase);
        string? currentSid;
        // If the SID lookup fails, currentSid stays null. That turns off the current-user match
        // and labels user SIDs as unconfirmed.
        try { currentSid = platform.CurrentUserSid; } catch { currentSid = null; }
        foreach (var scope in Scopes)
        {
            List<Vc14MsiInstanceDiagnostic> instances = [];
            // A null error code marks an exception or a failed consistency check rather than a
            // Win32 result.
            Vc14MsiContextDiagnostic Result(uint? error, bool complete, string detail) => new(scope.Label, scope.Context, error, error is null ? "QUERY_EXCEPTION" : ErrorName(error.Value), complete, instances.ToArray(), detail);
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                bool scopeFinished = false;
                for (uint index = 0; index < MaximumInstances; index++)
                {
                    var item = platform.Enumerate(code, scope.Sid, scope.Context, index);
                    // 259 (no more items) and 1605 (unknown product) end the scope as complete.
                    if (item.ReturnCode is 259 or 1605)
                    {
                        rows.Add(Result(item.ReturnCode, true, instances.Count == 0 ? "此范围未枚举到记录；不是全机不存在证明。" : "此范围枚举结束。"));
                        scopeFinished = true;
                        break;
                    }
                    // Any other nonzero code, such as 234 from a short SID buffer, ends the scope
                    // as incomplete and keeps the instances already read.
                    if (item.ReturnCode != 0)
                    {
                        rows.Add(Result(item.ReturnCode, false, item.Detail.Length > 0 ? item.Detail : "查询未完成，不能视为无记录。"));
                        scopeFinished = true;
                        break;
                    }
                    // Stops the scope without reading properties when the returned code, context
                    // or SID disagrees with the query. It also stops when the SID is too long, set
                    // for the machine context or malformed, or differs from the current user in a
                    // current-user scope, or when a context and SID pair repeats.
                    if (!Guid.TryParse(item.ProductCode, out var returnedGuid) || returnedGuid.ToString("B").ToUpperInvariant() != code || item.Context != scope.Context || item.UserSid.Length > 256 || (item.Context == 4 && item.UserSid.Length != 0) || item.Context != 4 && (!SidPattern.IsMatch(item.UserSid) || scope.Sid is null && currentSid is not null && !string.Equals(item.UserSid, currentSid, StringComparison.OrdinalIgnoreCase)) || !keys.Add(item.Context + ":" + item.UserSid))
                    {
                        rows.Add(Result(null, false, "返回产品码、上下文或用户标识不一致，或重复返回同一实例；未据此读取属性。"));
                        scopeFinished = true;
                        break;
                    }
                    // Other SIDs get a per-capture number in order of first appearance, so the
                    // first becomes 其他用户1.
                    string actual = item.Context == 4 ? "计算机级" : scope.Sid is null || string.Equals(item.UserSid, currentSid, StringComparison.OrdinalIgnoreCase) ? "当前用户" : (currentSid is null ? "用户（是否当前用户未确认）" : "其他用户") + GetInstanceId(otherSidIds, item.UserSid);
                    var props = new List<Vc14MsiPropertyDiagnostic>();
                    foreach (var property in Properties)
                    {
                        try
                        {
                            // Machine-context reads pass a null SID. A throwing read is recorded
                            // as QUERY_EXCEPTION with a null return code instead of ending the
                            // instance.
                            var value = platform.ReadProperty(code, item.Context == 4 ? null : item.UserSid, item.Context, property);
                            int keep = Math.Min(value.Value.Length, remainingValueChars);
                            props.Add(value with { Value = value.Value[..keep], ValueTruncated = value.ValueTruncated || keep < value.Value.Length });
                            remainingValueChars -= keep;
                        }
                        catch (Exception propertyError) { props.Add(new(property, null, "QUERY_EXCEPTION/" + propertyError.GetType().Name, "")); }
                    }
                    instances.Add(new(item.Context, item.Context == 4 ? "Machine" : item.Context == 1 ? "UserManaged" : "UserUnmanaged", actual, props));
                }
                // Eight instances with no end code are recorded as return code 0 but incomplete.
                if (!scopeFinished) rows.Add(Result(0, false, $"达到每范围 {MaximumInstances} 项上限，结果不完整；未继续枚举。"));
            }
            catch (Exception error) { rows.Add(Result(null, false, "上下文查询异常：" + error.GetType().Name)); }
        }
        var (name, message) = State(state);
        // A complete scope shows its instance count and an incomplete one shows its return code
        // and result name. A scope is also flagged when a State property read 5 or when any
        // property failed or was cut.
        string summary = $"MSI 状态={state}/{name}（{message}）。上下文：" + string.Join("；", rows.Select(static c => c.Scope + (!c.Complete ? "查询未完成(" + (c.ReturnCode?.ToString() ?? "无返回码") + "/" + c.Result + ")" : "=" + c.Instances.Count + "项") + (c.Instances.Any(static i => i.Properties.Any(static p => p.Property == "State" && p.ReturnCode == 0 && p.Value == "5")) ? "（含已安装记录）" : "") + (c.Instances.Any(static i => i.Properties.Any(static p => p.ReturnCode != 0 || p.ValueTruncated)) ? "（部分属性未确认或截断）" : ""))) + "。仅作诊断，不据此放行卸载或清理。";
        return new(code, state, name, message, DateTimeOffset.UtcNow, rows, summary, Limitations) { ObservedStateCodes = [state] };
    }

    private static int GetInstanceId(Dictionary<string, int> ids, string sid)
    {
        if (!ids.TryGetValue(sid, out int result)) ids[sid] = result = ids.Count + 1;
        return result;
    }
}

internal sealed class Vc14MsiDiagnosticWindowsPlatform : IVc14MsiDiagnosticPlatform
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int MsiQueryProductStateW(string product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern uint MsiEnumProductsExW(string product, string? sid, uint context, uint index, System.Text.StringBuilder installedProduct, out uint installedContext, System.Text.StringBuilder installedSid, ref uint sidLength);
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern uint MsiGetProductInfoExW(string product, string? sid, uint context, string property, System.Text.StringBuilder value, ref uint length);

    internal static Vc14MsiStateDiagnostic ReadNative(string code)
    {
        code = Vc14MsiStateDiagnostics.NormalizeCode(code);
        // Capture runs with its default expansion, so every scope is enumerated whatever state
        // comes back.
        return Vc14MsiStateDiagnostics.Capture(code, MsiQueryProductStateW(code), new Vc14MsiDiagnosticWindowsPlatform());
    }

    /// <summary>
    /// Null when the current Windows identity has no user SID.
    /// </summary>
    public string? CurrentUserSid { get { using var identity = WindowsIdentity.GetCurrent(); return identity.User?.Value; } }
    public Vc14MsiEnumeration Enumerate(string code, string? sid, uint context, uint index)
    {
        // 39 characters hold a braced GUID plus its terminator. sidLength passes in the SID
        // buffer's capacity and returns the length that is needed.
        var productBuffer = new System.Text.StringBuilder(39);
        var sidBuffer = new System.Text.StringBuilder(256);
        uint sidLength = (uint)sidBuffer.Capacity;
        uint result = MsiEnumProductsExW(code, sid, context, index, productBuffer, out uint installedContext, sidBuffer, ref sidLength);
        return new(result, productBuffer.ToString(), installedContext, sidBuffer.ToString(), result == 234 ? "SID 缓冲区不足（需要 " + sidLength + " 字符），未扩大读取范围。" : "");
    }

    public Vc14MsiPropertyDiagnostic ReadProperty(string code, string? sid, uint context, string property)
    {
        var buffer = new System.Text.StringBuilder(512);
        uint length = (uint)buffer.Capacity;
        uint result = MsiGetProductInfoExW(code, sid, context, property, buffer, ref length);
        // On 234, length holds the needed size without the terminator. One retry allocates length
        // + 1, and values of 4096 characters or more are left unread.
        if (result == 234 && length < 4096)
        {
            buffer = new System.Text.StringBuilder((int)length + 1);
            length = (uint)buffer.Capacity;
            result = MsiGetProductInfoExW(code, sid, context, property, buffer, ref length);
        }
        // A failure yields an empty value alongside the named error code.
        return new(property, result, Vc14MsiStateDiagnostics.ErrorName(result), result == 0 ? buffer.ToString() : "");
    }
}
