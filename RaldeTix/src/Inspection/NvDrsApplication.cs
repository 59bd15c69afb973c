using System.Runtime.InteropServices;

namespace RaldeTix.Inspection;

/// <summary>
/// NVDRS_APPLICATION_V4. As with NvDrsSetting, field order, Pack = 8 and the string sizes define
/// the native layout; bitvector1 holds the isMetro and isCommandLine bits.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
public struct NvDrsApplication
{
    public uint version, isPredefined;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string appName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string userFriendlyName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string launcher;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string fileInFolder;
    public uint bitvector1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string commandLine;
}
