namespace RaldeTix.Services;

/// <summary>
/// SelfHosted is the default server; Automatic tries GitHub first, then the self-hosted server.
/// </summary>
public enum UpdateServer
{
    SelfHosted,
    Github,
    Automatic
}
