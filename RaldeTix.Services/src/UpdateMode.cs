namespace RaldeTix.Services;

/// <summary>
/// Patch is member 0, so it is the default value.
/// </summary>
public enum UpdateMode
{
    Patch,
    FullUpdate
}
