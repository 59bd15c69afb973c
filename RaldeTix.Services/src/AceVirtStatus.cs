namespace RaldeTix.Services;

public enum AceVirtStatus
{
    Pass,
    Warn,
    Fail,
    Unknown
}
