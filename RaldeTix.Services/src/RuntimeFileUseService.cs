using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum RuntimeGuardMode
{
    BasicV14,
    Full,
    // The name the guard inspection gives the basic scope (the vc_redist installers only).
    Runtime = BasicV14
}

public enum RuntimeFileUseScope
{
    Vc14,
    FullRepair,
    // Other names the callers use for the full C++ 2005–2013 and 14.x scope.
    AllCpp = FullRepair, AllPatched = FullRepair, Runtime = FullRepair
}
