/*
 * Produces read-only diagnostics of the Windows Installer (MSI) state for one VC++ 14 product
 * code. Capture takes a product state that was already queried. It enumerates that code in five
 * fixed scopes through an IVc14MsiDiagnosticPlatform, checks each returned instance, reads a few
 * properties per instance within a shared character budget, and builds a per-scope report plus a
 * one-line summary. Vc14MsiDiagnosticWindowsPlatform supplies the real msi.dll calls, and
 * ReadNative ties the state query and Capture together.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

/// <summary>
/// MSI state diagnostics for a VC++ 14 product code.
/// Broken, advertised, unmanaged-user and other-user records are observed state.
/// </summary>
internal static class Vc14MsiStateDiagnostics
{
    /// <summary>
    /// Caps the enumeration indexes tried per scope to 0 through 7; a scope still returning records
    /// at index 7 is reported as incomplete rather than enumerated further.
    /// </summary>
    internal const int MaximumInstances = 8;

    /// <summary>
    /// Attached unchanged to every diagnostic, whether from Capture or Limited.
    /// </summary>
    internal const string Limitations =
        "仅作诊断，不代表 MSI 身份已核验或登记可删除。"
        + "所有用户枚举不包含其他用户的非托管仅通告产品；空结果不能证明全机不存在。"
        + "未改变用户身份，也未启用 Installer 服务。";

    // Enumeration contexts, as in msi.h:
    // MSIINSTALLCONTEXT_USERMANAGED             0x1
    // MSIINSTALLCONTEXT_USERUNMANAGED           0x2
    // MSIINSTALLCONTEXT_MACHINE                 0x4

    internal static readonly (string Name, string? Sid, uint Context)[] Scopes =
    {
        ("计算机级", null, 4),
        ("当前用户托管", null, 1),
        ("当前用户非托管", null, 2),
        ("所有用户托管", "S-1-1-0", 1),
        ("所有用户非托管", "S-1-1-0", 2),
    };

    /// <summary>
    /// Read for every accepted instance in this order; the summary's installed check looks for the
    /// "State" entry by name.
    /// </summary>
    internal static readonly string[] Properties = { "State", "ProductName", "VersionString", "LocalPackage" };

    /// <summary>
    /// Accepts "S-", a 1–3 digit revision, then 1 to 15 dash-separated groups of up to 10 digits;
    /// used only for instances in user contexts.
    /// </summary>
    private static readonly Regex SidPattern = new(
        @"^S-\d{1,3}(?:-\d{1,10}){1,15}$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Only the braced "B" form parses, so an unbraced GUID or one with extra whitespace throws, as
    /// does the empty GUID. The result is upper-cased so it can be compared with ordinal string
    /// equality against enumerated codes.
    /// </summary>
    internal static string NormalizeCode(string code)
    {
        if (!Guid.TryParseExact(code, "B", out var guid) || guid == Guid.Empty)
        {
            throw new ArgumentException("MSI 诊断产品码无效。");
        }
        return guid.ToString("B").ToUpperInvariant();
    }

    /// <summary>
    /// Maps a MsiQueryProductState return value to its macro name and a description; any value
    /// outside -7..5 falls to the unrecognized entry instead of throwing.
    /// </summary>
    internal static (string MacroName, string Description) State(int code) => code switch
    {
        -7 => ("INSTALLSTATE_NOTUSED", "未使用状态，需核对"),
        -6 => ("INSTALLSTATE_BADCONFIG", "返回配置数据损坏状态，需核对"),
        -5 => ("INSTALLSTATE_INCOMPLETE", "安装未完成状态，需核对"),
        -4 => ("INSTALLSTATE_SOURCEABSENT", "安装源缺失状态，需核对"),
        -3 => ("INSTALLSTATE_MOREDATA", "数据不足状态，需核对"),
        -2 => ("INSTALLSTATE_INVALIDARG", "查询参数无效"),
        -1 => ("INSTALLSTATE_UNKNOWN", "当前查询未发现安装或通告，仍需核对其他上下文"),
        0 => ("INSTALLSTATE_BROKEN", "返回损坏状态，需核对"),
        1 => ("INSTALLSTATE_ADVERTISED", "仅通告，尚未安装"),
        2 => ("INSTALLSTATE_ABSENT", "当前查询为其他用户安装状态"),
        3 => ("INSTALLSTATE_LOCAL", "本地状态，非标准产品查询结果，不能视为完整安装"),
        4 => ("INSTALLSTATE_SOURCE", "源状态，非标准产品查询结果，不能视为完整安装"),
        5 => ("INSTALLSTATE_DEFAULT", "当前用户查询为已安装；仍需核验 MSI 身份"),
        _ => ("INSTALLSTATE_UNRECOGNIZED", "未知返回值，不能认定安装或缺失"),
    };

    /// <summary>
    /// Unlisted codes are rendered numerically, e.g. 1603 becomes "WIN32_ERROR_1603".
    /// </summary>
    internal static string ErrorName(uint code) => code switch
    {
        0 => "ERROR_SUCCESS",
        5 => "ERROR_ACCESS_DENIED",
        87 => "ERROR_INVALID_PARAMETER",
        234 => "ERROR_MORE_DATA",
        259 => "ERROR_NO_MORE_ITEMS",
        1601 => "ERROR_INSTALL_SERVICE_FAILURE",
        1605 => "ERROR_UNKNOWN_PRODUCT",
        1608 => "ERROR_UNKNOWN_PROPERTY",
        1610 => "ERROR_BAD_CONFIGURATION",
        1627 => "ERROR_FUNCTION_FAILED",
        _ => "WIN32_ERROR_" + code,
    };

    /// <summary>
    /// Builds a diagnostic with an empty context list, so the report carries only the state code
    /// and the caller's detail text.
    /// </summary>
    internal static Vc14MsiStateDiagnostic Limited(string code, int state, string detail)
    {
        var (macro, actual) = State(state);
        return new Vc14MsiStateDiagnostic(
            code,
            state,
            macro,
            actual,
            DateTimeOffset.UtcNow,
            [],
            $"MSI 状态={state}/{macro}（{actual}）。{detail}",
            Limitations)
        { ObservedStateCodes = new[] { state } };
    }

    /// <summary>
    /// Normalization runs first, so a malformed code throws before any platform call is made.
    /// </summary>
    internal static Vc14MsiStateDiagnostic Capture(
        string code,
        int state,
        IVc14MsiDiagnosticPlatform platform,
        bool expand = true)
    {
        code = NormalizeCode(code);
        if (!expand)
        {
            return Limited(code, state, "身份读取通过后才可视为已核验组件，本项未扩展上下文。");
        }

        var contexts = new List<Vc14MsiContextDiagnostic>();
        // A single budget covers every property value across all scopes and instances of this
        // call. For example, if values of 3000 and 2000 characters arrive in turn, the second
        // keeps 1096 characters and is marked truncated; later values are stored empty.
        int propertyBudget = 4096;
        // Numbers other users' SIDs in order of first appearance across all scopes, so the same
        // SID gets the same number in both all-users scopes.
        var otherSids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string? currentSid;
        // A failure here leaves currentSid null. That turns off the current-user SID match below
        // and labels other users as unconfirmed.
        try { currentSid = platform.CurrentUserSid; }
        catch { currentSid = null; }

        foreach (var (label, targetSid, context) in Scopes)
        {
            var instances = new List<Vc14MsiInstanceDiagnostic>();
            // Snapshots the instances collected so far at call time; a null error code means an
            // exception rather than an MSI return code.
            Vc14MsiContextDiagnostic Result(uint? error, bool complete, string detail) =>
                new(label, context, error, error is { } c ? ErrorName(c) : "QUERY_EXCEPTION",
                    complete, instances.ToArray(), detail);

            // Per scope, a context:SID key that repeats is treated as an inconsistent enumeration.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Records whether the loop already added this scope's entry; if it ran through
                // every index without an end code, the cap entry below is added instead.
                bool flushed = false;
                for (uint index = 0; index < MaximumInstances; index++)
                {
                    var enumerated = platform.Enumerate(code, targetSid, context, index);
                    // ERROR_NO_MORE_ITEMS or ERROR_UNKNOWN_PRODUCT ends the scope as a complete
                    // enumeration, even when zero instances were found.
                    if (enumerated.ReturnCode is 259u or 1605u)
                    {
                        contexts.Add(Result(enumerated.ReturnCode, true,
                            instances.Count == 0 ? "此范围未枚举到记录；不是全机不存在证明。" : "此范围枚举结束。"));
                        flushed = true;
                        break;
                    }
                    // Any other failure, including the SID-buffer ERROR_MORE_DATA from Enumerate,
                    // ends the scope as incomplete and keeps the platform's detail if it gave one.
                    if (enumerated.ReturnCode != 0)
                    {
                        contexts.Add(Result(enumerated.ReturnCode, false,
                            enumerated.Detail.Length > 0 ? enumerated.Detail : "查询未完成，不能视为无记录。"));
                        flushed = true;
                        break;
                    }

                    // Every check must pass before properties are read. The returned code must
                    // equal the normalized code, and the context must equal the one asked for.
                    // Machine instances need an empty SID. User instances need a well-formed SID
                    // of at most 256 characters that matches the current user in current-user
                    // scopes when that SID is known. The key must also be new in this scope.
                    if (!Guid.TryParse(enumerated.ProductCode, out var returnedGuid)
                        || returnedGuid.ToString("B").ToUpperInvariant() != code
                        || enumerated.Context != context
                        || enumerated.UserSid.Length > 256
                        || (enumerated.Context == 4 && enumerated.UserSid.Length > 0)
                        || (enumerated.Context != 4 && (!SidPattern.IsMatch(enumerated.UserSid) ||
                                                        (targetSid == null
                                                         && currentSid != null
                                                         && !string.Equals(enumerated.UserSid, currentSid, StringComparison.OrdinalIgnoreCase))))
                        || !seenKeys.Add($"{enumerated.Context}:{enumerated.UserSid}"))
                    {
                        contexts.Add(Result(null, false, "返回产品码、上下文或用户标识不一致，或重复返回同一实例；未据此读取属性。"));
                        flushed = true;
                        break;
                    }

                    string userLabel = "计算机级";
                    if (enumerated.Context != 4)
                    {
                        // Current-user scopes always get the current-user label; in all-users
                        // scopes only a SID equal to the current one does.
                        if (targetSid == null || string.Equals(enumerated.UserSid, currentSid, StringComparison.OrdinalIgnoreCase))
                        {
                            userLabel = "当前用户";
                        }
                        else
                        {
                            if (!otherSids.TryGetValue(enumerated.UserSid, out var number))
                            {
                                // Count + 1 makes the first other user number 1, the second 2, and
                                // so on.
                                otherSids[enumerated.UserSid] = number = otherSids.Count + 1;
                            }
                            var currentContext = currentSid != null ? "其他用户" : "用户（是否当前用户未确认）";
                            userLabel = currentContext + number;
                        }
                    }

                    var props = new List<Vc14MsiPropertyDiagnostic>();
                    foreach (var property in Properties)
                    {
                        try
                        {
                            // The machine context is queried with a null SID, as
                            // MsiGetProductInfoEx requires.
                            var value = platform.ReadProperty(code,
                                enumerated.Context == 4 ? null : enumerated.UserSid,
                                enumerated.Context,
                                property);
                            int take = Math.Min(value.Value.Length, propertyBudget);
                            props.Add(value with
                            {
                                Value = value.Value[..take],
                                ValueTruncated = value.ValueTruncated || take < value.Value.Length,
                            });
                            propertyBudget -= take;
                        }
                        catch (Exception exception)
                        {
                            // A null return code here counts as "not 0" in the summary, so the
                            // instance is flagged as partly unconfirmed.
                            props.Add(new Vc14MsiPropertyDiagnostic(property, null, "QUERY_EXCEPTION/" + exception.GetType().Name, ""));
                        }
                    }
                    instances.Add(new Vc14MsiInstanceDiagnostic(
                        enumerated.Context,
                        enumerated.Context == 4 ? "Machine" : (enumerated.Context == 1 ? "UserManaged" : "UserUnmanaged"),
                        userLabel,
                        props));
                }

                if (!flushed)
                {
                    contexts.Add(Result(0, false, $"达到每范围 {MaximumInstances} 项上限，结果不完整；未继续枚举。"));
                }
            }
            catch (Exception exception)
            {
                // Keeps any instances gathered before the exception alongside the exception type
                // name.
                contexts.Add(Result(null, false, "上下文查询异常：" + exception.GetType().Name));
            }
        }

        var (macro, description) = State(state);
        string contextDetail = string.Join("；", contexts.Select(c =>
        {
            string count = c.Complete ? "=" + c.Instances.Count + "项" : "查询未完成(" + (c.ReturnCode?.ToString() ?? "无返回码") + "/" + c.Result + ")";
            // An instance counts as installed only if its State property was read successfully and
            // equals "5", i.e. INSTALLSTATE_DEFAULT.
            bool installed = c.Instances.Any(i => i.Properties.Any(p => p.Property == "State" && p.ReturnCode == 0 && p.Value == "5"));
            bool incomplete = c.Instances.Any(i => i.Properties.Any(p => p.ReturnCode != 0 || p.ValueTruncated));
            return c.Scope + count + (installed ? "（含已安装记录）" : "") + (incomplete ? "（部分属性未确认或截断）" : "");
        }));
        string summary = $"MSI 状态={state}/{macro}（{description}）。上下文：{contextDetail}。仅作诊断，不据此放行卸载或清理。";
        return new Vc14MsiStateDiagnostic(code, state, macro, description, DateTimeOffset.UtcNow, contexts, summary, Limitations)
        { ObservedStateCodes = new[] { state } };
    }
}

/// <summary>Native msi.dll calls for product state, product enumeration and property reads.</summary>
internal sealed class Vc14MsiDiagnosticWindowsPlatform : IVc14MsiDiagnosticPlatform
{
    /// <summary>
    /// Returns an INSTALLSTATE value, which State() translates.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MsiQueryProductStateW(string product);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumProductsExW(
        string? product,
        string? sid,
        uint context,
        uint index,
        StringBuilder installedProduct,
        out uint installedContext,
        StringBuilder installedSid,
        ref uint sidLength);

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiGetProductInfoExW(
        string product,
        string? sid,
        uint context,
        string property,
        StringBuilder value,
        ref uint length);

    /// <summary>
    /// Queries the product state directly and then expands it; Capture normalizes again, which
    /// leaves an already normalized code unchanged.
    /// </summary>
    internal static Vc14MsiStateDiagnostic ReadNative(string code)
    {
        code = Vc14MsiStateDiagnostics.NormalizeCode(code);
        var platform = new Vc14MsiDiagnosticWindowsPlatform();
        int state = MsiQueryProductStateW(code);
        return Vc14MsiStateDiagnostics.Capture(code, state, platform, expand: true);
    }

    public string? CurrentUserSid
    {
        get
        {
            // WindowsIdentity is disposed after reading; a null User yields a null SID.
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
    }

    public Vc14MsiEnumeration Enumerate(string code, string? sid, uint context, uint index)
    {
        // 39 characters hold a braced GUID plus its terminator.
        var product = new StringBuilder(39);
        var userSid = new StringBuilder(256);
        // The size is given in characters. On ERROR_MORE_DATA, msi.dll writes the needed size
        // back, and only that value is reported; no retry is made.
        uint capacity = 256;
        uint result = MsiEnumProductsExW(code, sid, context, index, product,
            out uint enumeratedContext, userSid, ref capacity);
        return new Vc14MsiEnumeration(result, product.ToString(), enumeratedContext,
            userSid.ToString(), result == 234 ? "SID 缓冲区不足（需要 " + capacity + " 字符），未扩大读取范围。" : "");
    }

    public Vc14MsiPropertyDiagnostic ReadProperty(string code, string? sid, uint context, string property)
    {
        var value = new StringBuilder(512);
        uint length = 512;
        uint result = MsiGetProductInfoExW(code, sid, context, property, value, ref length);
        // Retries once when the reported size is under 4096, adding one for the terminator; for
        // example, a reported 700 gives a buffer of 701. Larger values stay ERROR_MORE_DATA and
        // come back empty.
        if (result == 234 && length < 4096)
        {
            value = new StringBuilder((int)length + 1);
            length = (uint)value.Capacity;
            result = MsiGetProductInfoExW(code, sid, context, property, value, ref length);
        }
        return new Vc14MsiPropertyDiagnostic(property, result,
            Vc14MsiStateDiagnostics.ErrorName(result), result == 0 ? value.ToString() : "");
    }
}

/// <summary>
/// Capture's only route to msi.dll, so any implementation of these three members can drive it.
/// </summary>
internal interface IVc14MsiDiagnosticPlatform
{
    string? CurrentUserSid { get; }
    Vc14MsiEnumeration Enumerate(string code, string? sid, uint context, uint index);
    Vc14MsiPropertyDiagnostic ReadProperty(string code, string? sid, uint context, string property);
}
