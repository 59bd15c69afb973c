using System.Text.Json.Serialization;

namespace RaldeTix.Services;

/// <summary>
/// VC14 Residue 조사 결과 단일 항목.
///
/// 우리 SSOT (Vc14ResidueService.MatchesProductBoundary) 의 prefix 분류 결과를 보존.
/// </summary>
public sealed record Vc14ResidueItem(
    string HiveName,
    string ViewName,
    string KeyName,
    string Name,
    string Version,
    string Kind,
    string Detail)
{
    /// <summary>
    /// Only these three kinds may be cleaned; any other Kind string, including unknown or
    /// differently cased ones, yields false.
    /// </summary>
    public bool CanClean => Kind is "inf-legacy" or "orphan" or "msi-orphan";

    /// <summary>
    /// Empty string means no fingerprint was recorded; never null.
    /// </summary>
    public string RegistrationFingerprint { get; init; } = "";
}
