using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum RuntimeGuardMode
{
    BasicV14,
    Full
}

public enum RuntimeFileUseScope
{
    Vc14,
    FullRepair
}
