namespace RaldeTix.Services;

/// <summary>One detected VC++ 2015-2022 component.</summary>
public sealed record Vc14Entry(
    string Code,
    string Name,
    string Version,
    string Architecture,
    string Role,
    string UpgradeCode);

/// <summary>One VC++ component problem to present to the operator.</summary>
public sealed record Vc14Notice(
    string Name,
    string Version,
    string Architecture,
    Vc14Severity Severity,
    string Detail);
