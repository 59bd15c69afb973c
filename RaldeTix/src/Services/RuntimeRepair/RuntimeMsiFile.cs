namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// One versioned DLL an MSI installs: its long file name, the key file of its component (the file
/// MsiGetComponentPath resolves), the component id, the version from the File table, the SHA-256 of
/// the verified source copy (empty when unknown), the component condition and, for a side-by-side
/// component, its assembly identity.
/// </summary>
internal sealed record RuntimeMsiFile(string FileName, string KeyFileName, string Component, Version Version,
    string Sha256 = "", string Condition = "", RuntimeSxsIdentity? Assembly = null);
