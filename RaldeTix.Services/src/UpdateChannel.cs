namespace RaldeTix.Services;

/// <summary>
/// Public is member 0, so it is the default value.
/// </summary>
public enum UpdateChannel
{
    Public,
    Internal
}
