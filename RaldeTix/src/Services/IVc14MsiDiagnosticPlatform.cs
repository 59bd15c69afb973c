namespace RaldeTix.Services;

internal interface IVc14MsiDiagnosticPlatform
{
    string? CurrentUserSid { get; }
    /// <summary>
    /// The parameters follow MSI product enumeration: product code, user SID, install context and
    /// zero-based index.
    /// </summary>
    Vc14MsiEnumeration Enumerate(string code, string? sid, uint context, uint index);
    Vc14MsiPropertyDiagnostic ReadProperty(string code, string? sid, uint context, string property);
}
