/*
 * Sequential Unicode layouts with 8-byte packing let these structs be marshalled field by field to
 * matching native profile and setting records. The string and byte-array fields are fixed-size
 * inline buffers, not pointers, so each struct has a constant native size.
 */
using System.Runtime.InteropServices;

namespace RaldeTix.Inspection;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
public struct NvDrsProfile
{
    public uint version;
    /// <summary>
    /// Marshals as an inline buffer of 2048 UTF-16 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string profileName;
    public uint gpuSupport, isPredefined, numOfApps, numOfSettings;
}
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
public struct NvDrsSetting
{
    public uint version;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string settingName;
    public uint settingId;
    public int settingType, settingLocation;
    public uint isCurrentPredefined, isPredefinedValid;
    /// <summary>
    /// Each value buffer is a fixed 4100-byte inline array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)] public byte[] predefinedValue;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)] public byte[] currentValue;
    /// <summary>
    /// Both constants are zero; TypeDword is a uint while settingType is an int, so comparing them
    /// needs a cast.
    /// </summary>
    public const uint TypeDword = 0, LocationCurrentProfile = 0;
}
