namespace RaldeTix.Services;

/// <summary>
/// SelfHosted is the default server.
/// </summary>
public enum UpdateServer
{
    SelfHosted,
    Github
}
