/*
 * Declares two sequential Unicode interop structs packed at 8, whose strings and byte arrays
 * marshal as fixed-size inline buffers, so each struct crosses to native code as one flat block.
 * NvDrsSetting carries a predefined and a current value; NvDrsProfile carries counts of apps and
 * settings.
 */
using System.Runtime.InteropServices;

namespace RaldeTix.Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public struct NvDrsSetting
    {
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
        public string settingName;
        public uint settingId;
        public int settingType;        // NV_DRS_SETTING_TYPE
        public int settingLocation;    // NV_DRS_SETTING_LOCATION
        public uint isCurrentPredefined;
        public uint isPredefinedValid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)]
        public byte[] predefinedValue;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)]
        public byte[] currentValue;

        /// <summary>
        /// Constants take no space in the struct layout, so adding them leaves the marshalled size
        /// unchanged.
        /// </summary>
        public const uint TypeDword = 0;
        public const uint LocationCurrentProfile = 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public struct NvDrsProfile
    {
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
        public string profileName;
        public uint gpuSupport;
        public uint isPredefined;
        public uint numOfApps;
        public uint numOfSettings;
    }
}
