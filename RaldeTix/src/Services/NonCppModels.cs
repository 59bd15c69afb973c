/*
 * Immutable positional records: per-file source entries with a catalog array of them, and per-file
 * backup entries with a journal array that carries a completion flag.
 */
namespace RaldeTix.Services;

internal sealed record NonCppSource(
    string Name,
    string Architecture,
    string RelativePath,
    string Sha256,
    string Version,
    long Length,
    bool RegisterCom,
    bool OsManaged);

internal sealed record NonCppCatalog(NonCppSource[] Files);

internal sealed record NonCppBackup(
    string Name,
    string Architecture,
    string BeforeHash,
    string AppliedHash,
    string Acl,
    bool RegistrationAttempted);

/// <summary>
/// Complete is stored apart from Files, so a journal can list entries without being marked
/// complete.
/// </summary>
internal sealed record NonCppJournal(bool Complete, NonCppBackup[] Files);
