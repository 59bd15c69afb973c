namespace RaldeTix.Services;

public enum AceCoreCheckLevel
{
    Normal,
    Unconfirmed,
    Check,
    Suspicious,
    Abnormal,
    Unknown,
    Error,
    Blocked
}
