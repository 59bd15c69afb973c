/*
 * Holds one access-rule change: a path, an identity, and the original and applied values.
 */
namespace RaldeTix.Inspection;

internal sealed class GuardAclRecord
{
    public string Path { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Original { get; set; } = "";
    public string Applied { get; set; } = "";
}
