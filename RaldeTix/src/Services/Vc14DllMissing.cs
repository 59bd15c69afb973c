namespace RaldeTix.Services;

/// <summary>A baseline DLL that is absent from the system folder of one architecture.</summary>
internal sealed class Vc14DllMissing(string message, string architecture, string file) : IOException(message)
{
    internal string Architecture { get; } = architecture;
    internal string File { get; } = file;
}
