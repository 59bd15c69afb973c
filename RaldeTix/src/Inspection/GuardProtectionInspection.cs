using RaldeTix.Services;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RaldeTix.Inspection;

internal sealed class GuardProtectionInspection
{
    internal const string IfeoRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    internal const string OwnerName = "RaldeTix_RuntimeGuard_Owner";
    internal const string Debugger = @"%windir%\System32\taskkill.exe";
    internal const string OwnerPrefix = "RaldeTix.RuntimeGuard/1/";
    private const int FileExecute = 0x20;
    private readonly IGuardRegistry _registry = new GuardReadRegistry();
    private readonly IGuardFiles _files = new GuardReadFile();
    private readonly IGuardStateStore _store = new GuardReadStore();

    internal GuardProtectionInspection() { }

    /// <summary>Reads through the given registry, files and state store instead of the machine's.</summary>
    internal GuardProtectionInspection(IGuardRegistry registry, IGuardFiles files, IGuardStateStore store)
        => (_registry, _files, _store) = (registry, files, store);

    internal static readonly string[] Names =
    [
        "vc_redist.x64.exe", "vc_redist.x86.exe", "vc_redist.arm64.exe",
        "vcredist_x64.exe", "vcredist_x86.exe", "vcredist_ia64.exe",
        "vcredist.exe",
        "DXSETUP.exe", "dxwebsetup.exe",
        "UE4PrereqSetup_x64.exe", "UE4PrereqSetup_x86.exe", // UE4 / UE5 prerequisite
    ];

    /// <summary>
    /// Runtime covers only the first three Names (the vc_redist x64, x86 and arm64 installers), so
    /// reordering Names changes Runtime scope.
    /// </summary>
    internal static string[] Scope(RuntimeGuardMode mode) => mode switch
    {
        RuntimeGuardMode.Runtime => [.. Names.Take(3)],
        RuntimeGuardMode.Full => Names,
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Records saved before the mode was stored count as Full when they hold any IFEO or ACL entry,
    /// and as Runtime otherwise.
    /// </summary>
    internal static RuntimeGuardMode EffectiveMode(GuardProtectionState state) =>
        state.Mode ?? (state.Ifeo.Count > 0 || state.Acls.Count > 0 ? RuntimeGuardMode.Full : RuntimeGuardMode.Runtime);

    // Does this IFEO debugger value name taskkill? Robust to path spelling: taskkill.exe under any directory
    // (System32, lowercase, etc.) and optional leading quote / trailing args (`C:\Windows\System32\taskkill.exe /F`);
    // any other tool is not the guard's.
    internal static bool IsGuardDebugger(string? debugger)
    {
        if (string.IsNullOrWhiteSpace(debugger)) return false;
        var d = debugger.Trim();
        string executable;
        // A quoted value runs to the closing quote, or to the end when that quote is missing.
        if (d.StartsWith('"'))
        {
            var end = d.IndexOf('"', 1);
            executable = end > 0 ? d[1..end] : d[1..];
        }
        else
        {
            // Unquoted text ends at the first space, so `C:\Windows\System32\taskkill.exe /F`
            // yields `C:\Windows\System32\taskkill.exe`; after Trim the space index is never 0.
            var sp = d.IndexOf(' ');
            executable = sp > 0 ? d[..sp] : d;
        }
        string file;
        // Expanding first lets the guard's own `%windir%` form resolve to a real path before the
        // file name is taken.
        try { file = Path.GetFileName(Environment.ExpandEnvironmentVariables(executable).Trim()); }
        catch (ArgumentException) { return false; } // unusable path text -> treat as foreign, never as our value
        return file.Equals("taskkill.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("taskkill", StringComparison.OrdinalIgnoreCase);
    }

    // The guard's IFEO value shape: a String or ExpandString debugger naming taskkill.
    private static bool IsGuard(GuardRegistryValue value) => IsGuardDebugger(value.Debugger)
        && value.Kind is Microsoft.Win32.RegistryValueKind.ExpandString or Microsoft.Win32.RegistryValueKind.String;

    // A key CARRIES an IFEO value when it has a non-blank Debugger; an empty or whitespace one counts as absent.
    private static bool HasDebugger(GuardRegistryValue value) => !string.IsNullOrWhiteSpace(value.Debugger);

    private static bool IsOurs(GuardRegistryValue value) => IsGuard(value) && !value.ForeignOwner;
    private static bool IsToolOwned(GuardRegistryValue value) => IsGuard(value) && value.ForeignOwner;
    /// <summary>
    /// The name is lowercased so case variants of one key hash alike; every public property of the
    /// value, ForeignMarker included, feeds the hash, so any change to the entry changes the
    /// fingerprint.
    /// </summary>
    internal static string Fingerprint(string name, GuardRegistryValue value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Name = name.ToLowerInvariant(), value }))));

    // Fail-soft: an unreadable state file must not abort inspection; continue with an empty record and report it.
    private (GuardProtectionState State, string? Issue) LoadState()
    {
        try { return (_store.Load(), null); }
        catch (Exception ex)
        {
            Log.Warn("运行库防护状态文件无法读取，按空记录继续：" + ex.Message);
            return (new(), ex.Message);
        }
    }

    internal GuardProtectionStatus Probe(string? currentFile)
    {
        var (state, storeIssue) = LoadState();
        var mode = EffectiveMode(state);
        var scope = Scope(mode);
        // markeredCount + foreignCount always equals valueCount, and scopeManaged never exceeds
        // scopeBlocked.
        int valueCount = 0, markeredCount = 0, foreignCount = 0, scopeManaged = 0, scopeBlocked = 0;
        var pendingIfeo = false; // an entry that exists but carries no debugger (unknown origin)
        var legacyIfeo = new List<RuntimeGuardLegacyEntry>(); // tool-owned legacy marker entries (review-gated)
        foreach (var name in Names)
        {
            var rv = _registry.Read(name);
            // A blank debugger is counted nowhere; it only raises pendingIfeo when an owner is
            // still attached.
            if (!HasDebugger(rv))
            {
                // no debugger, yet an owner is present: an unfinished write of unknown origin
                pendingIfeo |= rv.Owner is not null;
                continue;
            }
            valueCount++;
            bool inScope = scope.Contains(name);
            if (inScope) scopeBlocked++;
            if (IsOurs(rv))
            {
                markeredCount++;
                if (inScope) scopeManaged++;
            }
            else foreignCount++; // some other tool's IFEO value — never ours
            // A tool-owned entry is already counted as foreign above; it is also listed here so it
            // can be reviewed by fingerprint.
            if (IsToolOwned(rv)) legacyIfeo.Add(new(name, Fingerprint(name, rv)));
        }

        var issues = new List<string>();
        if (storeIssue is not null) issues.Add("防护状态文件无法读取：" + storeIssue);
        // an explicit Execute deny still present on a prerequisite package is reported even when IFEO is intact
        var aclHealthIssue = false;
        foreach (var path in AclPaths(state, currentFile))
        {
            // A malformed SDDL string also lands in the general catch and is reported as an issue.
            try { aclHealthIssue |= HasExplicitExecuteDeny(_files.Read(path).Dacl); }
            // a file genuinely absent (deleted after apply) is NOT a read failure — skip, don't fabricate an Issue
            catch (Exception ex) when (IsMissing(ex)) { }
            // a denied/unreadable DACL is surfaced as an issue instead of escaping
            catch (Exception ex) { issues.Add("UE4 前置包权限无法读取：" + ex.Message); }
        }
        return new(valueCount, markeredCount, foreignCount, aclHealthIssue,
            state.Acls.Count > 0 || state.LegacyAclRepairs.Any(r => !r.Completed))
        {
            Mode = mode,
            ScopeManaged = scopeManaged,
            ScopeBlocked = scopeBlocked,
            LegacyIfeo = legacyIfeo,
            // empty-but-pending entries and unfinished legacy IFEO repairs — surfaced rather than repaired
            PendingIfeo = pendingIfeo || state.LegacyIfeoRepairs.Any(r => !r.Completed),
            Issue = string.Join("；", issues)
        };
    }

    // recorded ACL paths, unfinished legacy ACL repairs and the current file, limited to UE4 prerequisite packages
    private static IEnumerable<string> AclPaths(GuardProtectionState state, string? currentFile)
    {
        var paths = new List<string>(state.Acls.Select(a => a.Path).Concat(state.LegacyAclRepairs.Where(r => !r.Completed).Select(r => r.Path)));
        if (!string.IsNullOrWhiteSpace(currentFile)) paths.Add(currentFile!);
        // Case-insensitive Distinct means a recorded path also passed as currentFile is read only
        // once.
        return paths.Where(IsUe4Prereq).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    // the only packages whose ACL is inspected: UE4 prerequisite installers
    private static bool IsUe4Prereq(string path)
    {
        var n = Path.GetFileName(path);
        return n.StartsWith("UE4PrereqSetup_", StringComparison.OrdinalIgnoreCase)
            && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    // only a genuinely ABSENT file — not a DACL denial or any other read failure, where repair must still run
    internal static bool IsMissing(Exception ex) =>
        ex is FileNotFoundException or DirectoryNotFoundException
        || (ex is Win32Exception w && w.NativeErrorCode is 2 or 3);

    // may this exact path be repaired by the pinned review-gated recovery? Must carry the guard's Execute DENY ACE.
    internal bool CanRepairLegacyAcl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !IsUe4Prereq(path)) return false;
        // Any read or parse failure refuses the repair rather than letting it proceed.
        try { return HasExplicitExecuteDeny(_files.Read(path).Dacl); } catch { return false; }
    }

    /// <summary>
    /// Inherited ACEs are ignored; only an explicit deny counts.
    /// </summary>
    internal static bool HasExplicitExecuteDeny(string sddl) => ExecuteDenies(sddl).Any(a => (a.AceFlags & AceFlags.Inherited) == 0);
    /// <summary>
    /// Only Everyone deny ACEs with the FILE_EXECUTE bit (0x20) count, even when the mask carries
    /// other bits too; a null DACL gives no matches.
    /// </summary>
    private static IEnumerable<CommonAce> ExecuteDenies(string sddl) => new RawSecurityDescriptor(sddl).DiscretionaryAcl is { } dacl
        ? dacl.OfType<CommonAce>().Where(a => a.AceQualifier == AceQualifier.AccessDenied && a.SecurityIdentifier.IsWellKnown(WellKnownSidType.WorldSid)
            && (a.AccessMask & FileExecute) != 0).ToList()
        : [];
}

internal sealed record GuardRegistryValue(string? Debugger, Microsoft.Win32.RegistryValueKind Kind, string? Owner, bool ForeignOwner)
{
    public string? ForeignMarker { get; init; }
}
internal sealed record GuardFileValue(string Path, string Identity, string Dacl);

internal sealed class GuardProtectionState
{
    public int Version { get; set; } = 1;
    // null for records written before the mode was stored; see EffectiveMode
    public RuntimeGuardMode? Mode { get; set; }
    public List<GuardIfeoRecord> Ifeo { get; set; } = [];
    public List<GuardAclRecord> Acls { get; set; } = [];
    public List<GuardLegacyAclRepair> LegacyAclRepairs { get; set; } = [];
    public List<GuardLegacyIfeoRepair> LegacyIfeoRepairs { get; set; } = [];
}

internal sealed class GuardIfeoRecord
{
    public string Name { get; set; } = "";
    public string? Original { get; set; }
    public Microsoft.Win32.RegistryValueKind OriginalKind { get; set; }
    public string Marker { get; set; } = ""; // owner marker stamped, or "" when none
}

// One recorded legacy ACL repair: the file, its identity, the DACL before and after, and whether it completed.
internal sealed class GuardLegacyAclRepair
{
    public string Path { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Before { get; set; } = ""; // DACL before the repair
    public string After { get; set; } = "";   // DACL after the repair
    public bool Completed { get; set; }
}

// One recorded legacy IFEO repair: the value as it was before, and whether it completed.
internal sealed class GuardLegacyIfeoRepair
{
    public string Name { get; set; } = "";
    /// <summary>
    /// The default Before stands for no debugger, no owner and kind None.
    /// </summary>
    public GuardRegistryValue Before { get; set; } = new(null, Microsoft.Win32.RegistryValueKind.None, null, false);
    public bool Completed { get; set; }
}
