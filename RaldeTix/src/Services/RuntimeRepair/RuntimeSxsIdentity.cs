namespace RaldeTix.Services.RuntimeRepair;
/// <summary>
/// Each field is kept as the text given, with no parsing or normalisation.
/// </summary>
internal sealed record RuntimeSxsIdentity(string Name,string Version,string Architecture,string PublicKeyToken,string Language);
