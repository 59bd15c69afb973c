namespace RaldeTix.Services;

/// <summary>One exact-product property probe result.</summary>
public sealed record Vc14MsiPropertyDiagnostic(
    string Property,
    uint? ReturnCode,
    string Result,
    string? Value)
{
    /// <summary>True when the observed value was truncated.</summary>
    public bool ValueTruncated { get; init; }
}

/// <summary>Read-only MSI evidence selected for one exact VC++ 2015-2022 product code.</summary>
public sealed record Vc14MsiInstanceDiagnostic(
    uint Context,
    string ContextName,
    string UserContext,
    IReadOnlyList<Vc14MsiPropertyDiagnostic> Properties);
