/*
 * Holds which Delta Force installations the current operation targets, in an AsyncLocal slot that
 * flows with async calls and nests. Enter pushes a scope, and Dispose restores the one it
 * replaced. A selection is tied by a SHA-256 id to an inventory of normalized roots. Enter rejects
 * the selection if the inventory has changed, or if the roots are neither exactly one known root
 * nor all of them. With no scope active, shared cleanup is allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services;

/// <summary>Operation-scoped game installation selection; never persisted as application state.</summary>
public sealed class GameInstallationScope : IDisposable
{
    /// <summary>
    /// Each async flow sees its own current scope. A value set inside an awaited async method is
    /// not visible to the caller after it returns.
    /// </summary>
    private static readonly AsyncLocal<GameInstallationScope?> Slot = new();
    private readonly GameInstallationScope? _previous;
    private readonly string[] _roots;
    private readonly string[] _inventory;
    private readonly GameInstallationSelection _selection;
    private bool _disposed;

    private GameInstallationScope(
        GameInstallationSelection selection,
        string[] roots, string[] inventory)
    {
        // The outer scope is remembered so Dispose can restore it, which means scopes must be
        // disposed in reverse order of entry.
        _previous = Slot.Value;
        _selection = selection;
        _roots = roots;
        _inventory = inventory;
        Slot.Value = this;
    }

    public static GameInstallationSelection? CurrentSelection =>
        Slot.Value?.CopySelection();
    internal static IReadOnlyList<string>? CurrentRoots => Slot.Value?._roots;
    internal static IReadOnlyList<string>? CurrentInventory => Slot.Value?._inventory;

    public static bool AllowsSharedCleanup =>
        Slot.Value is null
        || (Slot.Value._selection.AllInstallations && Slot.Value._selection.SharedCleanupConfirmed);

    public static string[] ReadInventory() => NormalizeInventory(DeltaForceLocator.FindAllRoots());

    /// <summary>
    /// Roots are grouped by PayloadKey, and the shortest path in each group is kept. For example,
    /// C:\Game and C:\Game\DeltaForce collapse to C:\Game when the nested folder holds the client.
    /// </summary>
    public static string[] NormalizeInventory(IEnumerable<string> roots)
        => roots.Select(NormalizeRoot)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .GroupBy(PayloadKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).First())
            .OrderBy(root => root, StringComparer.OrdinalIgnoreCase).ToArray();

    private static string NormalizeRoot(string path)
    {
        // Empty, relative and UNC paths (starting with two backslashes) throw.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\"))
            throw new InvalidOperationException("安装目录必须是已识别的本地绝对路径。");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    internal static string PayloadKey(string root)
    {
        root = NormalizeRoot(root);
        var payload = Path.Combine(root, "DeltaForce");
        return File.Exists(Path.Combine(payload,
            "Binaries", "Win64", "DeltaForceClient-Win64-Shipping.exe"))
            || Directory.Exists(Path.Combine(payload, "Content", "Paks"))
            ? payload : root;
    }

    /// <summary>
    /// Upper-casing before hashing makes the id ignore case, matching the case-insensitive
    /// comparisons used elsewhere.
    /// </summary>
    public static string InventoryId(IEnumerable<string> roots)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
            "\n", NormalizeInventory(roots).Select(p => p.ToUpperInvariant())))));

    /// <summary>
    /// No checks are done here. A single selection with a null root gets no roots, which Enter
    /// rejects.
    /// </summary>
    public static GameInstallationSelection Select(
        string[] inventory, string? root, bool all, bool sharedConfirmed = false)
        => new()
        {
            InventoryId = InventoryId(inventory),
            Roots = all ? [.. inventory] : root is null ? [] : [root],
            AllInstallations = all,
            SharedCleanupConfirmed = sharedConfirmed,
        };

    public static GameInstallationScope Enter(
        GameInstallationSelection? selection, bool writable = false,
        IEnumerable<string>? inventory = null)
    {
        var known = inventory is null ? ReadInventory() : NormalizeInventory(inventory);
        if (selection is null)
        {
            // No selection means all installations with shared cleanup confirmed, but a writing
            // call may not assume this when several installs exist.
            if (writable && known.Length > 1)
                throw new InvalidOperationException(
                    "识别到多个三角洲安装目录，请先选择一个目录或全部目录，再执行操作。");
            selection = Select(known, null, all: true, sharedConfirmed: true);
        }
        // A root list that is missing or has more than 64 entries is rejected, as is an id that
        // differs from the current inventory.
        if (selection.Roots is null || selection.Roots.Length > 64
            || !string.Equals(selection.InventoryId, InventoryId(known), StringComparison.Ordinal))
            throw new InvalidOperationException("安装目录清单已变化，请重新选择操作目录。");
        var roots = selection.Roots.Select(NormalizeRoot)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Rejects duplicates after normalization, unknown roots, an "all" selection that misses a
        // known root, a single selection without exactly one root, and confirmed shared cleanup on
        // a single root.
        if (roots.Length != selection.Roots.Length
            || roots.Any(p => !known.Contains(p, StringComparer.OrdinalIgnoreCase))
            || (selection.AllInstallations ? roots.Length != known.Length : roots.Length != 1)
            || (!selection.AllInstallations && selection.SharedCleanupConfirmed))
            throw new InvalidOperationException("操作目录选择无效，未执行操作。请重新选择一个目录或全部目录。");
        return new GameInstallationScope(
            new GameInstallationSelection
            {
                InventoryId = selection.InventoryId,
                Roots = roots,
                AllInstallations = selection.AllInstallations,
                SharedCleanupConfirmed = selection.SharedCleanupConfirmed,
            }, roots, known);
    }

    public static async Task<T> RunAsync<T>(
        GameInstallationSelection? selection,
        Func<Task<T>> action,
        bool requireChoice = false)
    {
        // requireChoice is passed as writable. The scope is disposed once the awaited action
        // completes or throws.
        using var _ = Enter(selection, requireChoice);
        return await action();
    }

    private GameInstallationSelection CopySelection() => new()
    {
        InventoryId = _selection.InventoryId,
        Roots = [.._roots],
        AllInstallations = _selection.AllInstallations,
        SharedCleanupConfirmed = _selection.SharedCleanupConfirmed,
    };

    public void Dispose()
    {
        // Repeated Dispose calls do nothing, so the slot is restored only once.
        if (_disposed) return;
        _disposed = true;
        Slot.Value = _previous;
    }
}
