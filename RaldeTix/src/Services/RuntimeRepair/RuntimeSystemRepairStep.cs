namespace RaldeTix.Services.RuntimeRepair;

/// <summary>The strong-mode system steps, run in this order: DISM image repair, then SFC.</summary>
internal enum RuntimeSystemRepairStep
{
    Dism,
    SystemFiles
}
