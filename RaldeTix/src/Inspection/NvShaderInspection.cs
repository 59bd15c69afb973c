/*
 * Reads the NVIDIA driver's shader disk cache size setting through NVAPI without ever writing it,
 * loading nvapi64.dll or nvapi.dll at runtime. EnsureInitialized runs once, resolving each entry
 * point by id through nvapi_QueryInterface into cached static delegates, and marks the class
 * available only if the required entries exist and initialization succeeds. ReadShaderCacheSizes
 * opens a DRS session, reads the current global, base and one application profile, and turns each
 * GetSetting result into a scope through ClassifyShaderCache. IsAvailable, ReadDriverVersion,
 * Resolve and ReadShaderCacheSizes each hold Gate while touching the shared delegates, and each
 * session they open is destroyed before the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>
/// 通过 NVIDIA NVAPI 只读查询驱动配置（Profile）中的着色器磁盘缓存大小设置。
/// 驱动/机型不支持时返回"无法确认"，绝不修改设置。
/// </summary>
public static class NvShaderInspection
{
    /// <summary>
    /// Interface ids handed to nvapi_QueryInterface; an Old id is queried only when its newer id
    /// returns no pointer.
    /// </summary>
    private const uint IdNvApiInitialize = 0x0150E828;
    private const uint IdDrsCreateSession = 0x0694D52E;
    private const uint IdDrsDestroySession = 0xDAD9CFF8;
    private const uint IdDrsLoadSettings = 0x375DBD6B;
    private const uint IdDrsFindApplicationByName = 0xEEE566B2;
    private const uint IdDrsFindProfileByName = 0x7E4A9A0B;
    private const uint IdDrsGetProfileInfo = 0x61CD6FD6;
    private const uint IdDrsGetBaseProfile = 0xDA8466A0;
    private const uint IdDrsGetCurrentGlobalProfile = 0x617BFF9F;
    private const uint IdDrsGetSetting = 0xEA99498D;
    private const uint IdDrsGetSettingOld = 0x73BF8338;
    private const uint IdDrsEnumAvailableSettingIds = 0xE5DE48E5;
    private const uint IdDrsEnumAvailableSettingIdsOld = 0xF020614A;
    private const uint IdDrsGetSettingNameFromId = 0x1EB13791;
    private const uint IdDrsGetSettingNameFromIdOld = 0xD61CBE6E;

    /// <summary>
    /// NVAPI status codes compared against delegate results; DescribeStatus maps these to text and
    /// any other value to a generic message.
    /// </summary>
    public const int StatusOk = 0;
    public const int StatusError = -1;
    public const int StatusInvalidArgument = -5;
    public const int StatusIncompatibleStructVersion = -9;
    public const int StatusSettingNotFound = -160;
    public const int StatusProfileNotFound = -163;
    public const int StatusExecutableNotFound = -166;

    /// <summary>
    /// Gate serializes initialization and every native call, since the flags and delegates below
    /// are shared static state with no other synchronization.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// _initialized is set before loading is attempted, so a failed load is never retried;
    /// _available stays false unless the required entries resolved and initialization returned
    /// StatusOk.
    /// </summary>
    private static bool _initialized;
    private static bool _available;
    /// <summary>
    /// Filled once by EnsureInitialized; any may be null when the driver lacks that entry, and only
    /// the six checked there are certain to be non-null while _available is true.
    /// </summary>
    private static QueryInterface? _query;
    private static VoidFn? _initialize;
    private static DriverVersionFn? _driverVersion;
    private static CreateSessionFn? _createSession;
    private static SessionFn? _destroySession;
    private static SessionFn? _loadSettings;
    private static FindAppFn? _findApp;
    private static FindProfileFn? _findProfile;
    private static GetProfileInfoFn? _getProfileInfo;
    private static GetGlobalProfileFn? _getBaseProfile;
    private static GetGlobalProfileFn? _getCurrentGlobalProfile;
    private static GetSettingFn? _getSetting;
    private static EnumIdsFn? _enumIds;
    private static NameFromIdFn? _nameFromId;

    /// <summary>着色器磁盘缓存大小设置编号。</summary>
    internal const uint ShaderDiskCacheSizeId = 0x00AC8497;

    /// <summary>
    /// The first access triggers the one-time native load, so even this getter may call into the
    /// driver library.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            lock (Gate)
            {
                EnsureInitialized();
                return _available;
            }
        }
    }

    /// <summary>驱动版本号，不支持时返回 null。</summary>
    public static uint? ReadDriverVersion()
    {
        lock (Gate)
        {
            EnsureInitialized();
            if (!_available || _driverVersion is null)
            {
                return null;
            }

            // Unmanaged 64-byte buffer for the branch string; the finally frees it whether the
            // call succeeds, fails or throws.
            var branch = Marshal.AllocHGlobal(64);
            try
            {
                try
                {
                    // A nonzero status or a zero version both yield null, as does any exception
                    // from the native call.
                    return _driverVersion(out var version, branch) == StatusOk && version > 0
                        ? version : null;
                }
                catch
                {
                    return null;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(branch);
            }
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);

    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            // Chooses the DLL matching process bitness; a zero handle means no loadable driver
            // library and leaves _available false.
            var library = LoadLibrary(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll");
            if (library == IntPtr.Zero)
            {
                return;
            }

            // The only export looked up by name; every other function is obtained by id through
            // it.
            var query = GetProcAddress(library, "nvapi_QueryInterface");
            if (query == IntPtr.Zero)
            {
                return;
            }

            var queryDelegate = _query = (QueryInterface)Marshal.GetDelegateForFunctionPointer(query, typeof(QueryInterface));
            _initialize = Resolve<VoidFn>(IdNvApiInitialize, 0);
            _driverVersion = Resolve<DriverVersionFn>(0x2926AAAD, 0);
            _createSession = Resolve<CreateSessionFn>(IdDrsCreateSession, 0);
            _destroySession = Resolve<SessionFn>(IdDrsDestroySession, 0);
            _loadSettings = Resolve<SessionFn>(IdDrsLoadSettings, 0);
            _findApp = Resolve<FindAppFn>(IdDrsFindApplicationByName, 0);
            _findProfile = Resolve<FindProfileFn>(IdDrsFindProfileByName, 0);
            _getProfileInfo = Resolve<GetProfileInfoFn>(IdDrsGetProfileInfo, 0);
            _getBaseProfile = Resolve<GetGlobalProfileFn>(IdDrsGetBaseProfile, 0);
            _getCurrentGlobalProfile = Resolve<GetGlobalProfileFn>(IdDrsGetCurrentGlobalProfile, 0);
            _getSetting = Resolve<GetSettingFn>(IdDrsGetSetting, IdDrsGetSettingOld);
            _enumIds = Resolve<EnumIdsFn>(IdDrsEnumAvailableSettingIds, IdDrsEnumAvailableSettingIdsOld);
            _nameFromId = Resolve<NameFromIdFn>(IdDrsGetSettingNameFromId, IdDrsGetSettingNameFromIdOld);

            // Only these six are required; missing profile readers or enumeration entries are
            // tolerated and handled per call.
            if (_initialize is null || _createSession is null || _destroySession is null
                || _loadSettings is null || _findApp is null || _getSetting is null)
            {
                return;
            }

            // Availability also requires the initialize entry itself to report StatusOk.
            _available = _initialize() == StatusOk;

            // Queries id, then fallbackId when nonzero and the first lookup returned zero; a zero
            // pointer yields a null delegate instead of throwing.
            T Resolve<T>(uint id, uint fallbackId) where T : Delegate
            {
                var pointer = queryDelegate(id);
                if (pointer == IntPtr.Zero && fallbackId != 0)
                {
                    pointer = queryDelegate(fallbackId);
                }

                return pointer == IntPtr.Zero
                    ? default!
                    : (T)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
            }
        }
        catch
        {
            // Any exception while loading or resolving leaves the class permanently unavailable,
            // because _initialized is already true.
            _available = false;
        }
    }

    /// <summary>
    /// 为驱动设置写入方解析另一个 NVAPI 入口；NVAPI 不可用或驱动没有该入口时为 null。
    /// </summary>
    internal static T? Resolve<T>(uint id, uint fallbackId = 0) where T : Delegate
    {
        // Unlike the local resolver, this returns null whenever NVAPI is unavailable, so callers
        // never receive entries before initialization has succeeded.
        lock (Gate)
        {
            EnsureInitialized();
            if (!_available || _query is null) return null;
            var pointer = _query(id);
            if (pointer == IntPtr.Zero && fallbackId != 0) pointer = _query(fallbackId);
            return pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
    }

    public static string DescribeStatus(int status) => status switch
    {
        StatusOk => "成功",
        StatusError => "NVAPI 通用错误",
        StatusInvalidArgument => "参数无效",
        StatusIncompatibleStructVersion => "结构体版本不兼容（驱动过旧或过新）",
        StatusSettingNotFound => "设置不存在",
        StatusProfileNotFound => "配置不存在",
        StatusExecutableNotFound => "程序未在配置中登记",
        _ => $"NVAPI 状态 {status}",
    };

    /// <summary>
    /// 读取全局、全局基础与程序三个驱动配置中的着色器磁盘缓存大小。只读；任何环节失败都如实报
    /// "无法确认"。
    /// </summary>
    public static NvShaderCacheReport ReadShaderCacheSizes()
    {
        // The local functions below capture scopes and session, appending one entry per profile
        // read or failure.
        var scopes = new List<NvShaderCacheScope>();
        nint session = IntPtr.Zero;
        lock (Gate)
        {
            // On failure one unknown scope carrying EnsureSession's message is returned; there is
            // nothing to destroy because EnsureSession already released any session it created.
            if (!EnsureSession(out session, out var error))
            {
                return new NvShaderCacheReport
                {
                    Scopes = [new NvShaderCacheScope("全局与三角洲", "unknown", null, error)],
                };
            }

            try
            {
                // A failed global read records an unknown scope and returns a zero handle, which
                // ReadShaderSetting then ignores.
                var global = ReadGlobalProfile(_getCurrentGlobalProfile, "全局设置");
                ReadShaderSetting(global, "全局设置");
                var baseGlobal = ReadGlobalProfile(_getBaseProfile, "全局基础设置");
                // When base and current global resolve to the same handle only one scope is
                // reported; two zero handles also compare equal, which is harmless since both
                // failures were already recorded.
                if (baseGlobal != global)
                {
                    ReadShaderSetting(baseGlobal, "全局基础设置");
                }

                // Looks up a fixed executable name; the application struct goes by ref with its
                // version already stamped by NewApplication.
                var application = NewApplication("DeltaForceClient-Win64-Shipping.exe");
                var profile = IntPtr.Zero;
                int status;
                try
                {
                    status = _findApp!(session, application.appName, ref profile, ref application);
                }
                catch (Exception ex)
                {
                    scopes.Add(
                        new NvShaderCacheScope("三角洲程序设置", "unknown", null, ex.Message));
                    return new NvShaderCacheReport { Scopes = scopes };
                }

                // An unregistered executable or missing profile means the program falls back to
                // global settings, so it is reported as inherited rather than unknown.
                if (status == StatusExecutableNotFound || status == StatusProfileNotFound)
                {
                    scopes.Add(
                        new NvShaderCacheScope("三角洲程序设置", "inherited", null, "没有专用配置，沿用全局设置。"));
                    return new NvShaderCacheReport { Scopes = scopes };
                }

                // A success status paired with a zero handle is treated as a failure, since
                // GetSetting needs a real profile.
                if (status != StatusOk || profile == IntPtr.Zero)
                {
                    scopes.Add(
                        new NvShaderCacheScope("三角洲程序设置", "unknown", null, "读取配置失败：" + DescribeStatus(status)));
                    return new NvShaderCacheReport { Scopes = scopes };
                }

                ReadShaderSetting(profile, "三角洲程序设置");
            }
            finally
            {
                // Runs on every path once a session exists, including the early returns above.
                _destroySession!(session);
            }
        }

        // Reached only after all three profiles were attempted; the scopes list holds each result
        // or failure.
        return new NvShaderCacheReport { Scopes = scopes };

        // Returns the handle only on StatusOk and counts a null reader as StatusError. A StatusOk
        // call that leaves the handle zero still records an unknown scope and yields zero.
        IntPtr ReadGlobalProfile(GetGlobalProfileFn? reader, string scope)
        {
            var profile = IntPtr.Zero;
            int status;
            try
            {
                status = reader is null
                    ? StatusError
                    : reader(session, ref profile);
            }
            catch (Exception ex)
            {
                scopes.Add(new NvShaderCacheScope(scope, "unknown", null, ex.Message));
                return IntPtr.Zero;
            }

            if (status != StatusOk || profile == IntPtr.Zero)
            {
                scopes.Add(
                    new NvShaderCacheScope(scope, "unknown", null, "读取配置失败：" + DescribeStatus(status)));
            }

            return status == StatusOk ? profile : IntPtr.Zero;
        }

        void ReadShaderSetting(IntPtr profile, string scope)
        {
            if (profile == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // A freshly versioned struct is needed for each call; reserved is passed as zero.
                var setting = NewSetting(ShaderDiskCacheSizeId);
                uint reserved = 0;
                var status = _getSetting!(session, profile, ShaderDiskCacheSizeId, ref setting, ref reserved);
                scopes.Add(ClassifyShaderCache(scope, status, setting));
            }
            catch (Exception ex)
            {
                scopes.Add(new NvShaderCacheScope(scope, "unknown", null, ex.Message));
            }
        }
    }

    /// <summary>
    /// 将单个来源的读取结果落到三态分类上。UINT32 小端取值：
    /// 0x0000_0000 禁用、0xFFFF_FFFF 无限制、其余数值为 MB。
    /// </summary>
    internal static NvShaderCacheScope ClassifyShaderCache(string scope, int status, NvDrsSetting setting)
    {
        // For example status -160 gives the setting-not-provided message, while any other nonzero
        // status gets the DescribeStatus text.
        if (status != StatusOk)
        {
            return new NvShaderCacheScope(
                scope, "unknown", null,
                status == StatusSettingNotFound ? "当前驱动未提供该设置，无法确认。" : "读取失败：" + DescribeStatus(status));
        }

        // Accepts only setting type 0 with at least four value bytes, a location from 0 to 3 and
        // flags of 0 or 1, so unexpected driver output is reported unknown instead of misread.
        if (setting.settingType != 0
            || setting.currentValue is null || setting.currentValue.Length < 4
            || setting.settingLocation is < 0 or > 3
            || setting.isCurrentPredefined > 1 || setting.isPredefinedValid > 1)
        {
            return new NvShaderCacheScope(scope, "unknown", null, "驱动返回的设置类型、来源或值格式无法确认。");
        }

        // The first four bytes of the current value, read in machine byte order.
        var value = BitConverter.ToUInt32(setting.currentValue, 0);
        // Example: 4096 shows "4 GB", 1536 shows "1.5 GB", 512 shows "512 MB"; 0 and 0xFFFFFFFF
        // get the disabled and unlimited labels.
        var display = value == 0xFFFFFFFF ? "无限制" : value == 0 ? "禁用" : value >= 1024 ? $"{value / 1024.0:0.###} GB" : $"{value} MB";
        // True only when a valid predefined value exists and equals the current one.
        var defaultKnown = setting.isPredefinedValid == 1
            && setting.predefinedValue is not null && setting.predefinedValue.Length >= 4
            && value == BitConverter.ToUInt32(setting.predefinedValue, 0);
        // Custom requires the driver to flag the value as not predefined, a location other than 3
        // and no matching valid predefined value; custom outranks inherited, which covers
        // locations 1 and 2. Example: isCurrentPredefined 0, location 0, predefined 100, current
        // 200 gives custom.
        var nonDefault = setting.isCurrentPredefined == 0 && setting.settingLocation != 3 && !defaultKnown;
        var inherited = setting.settingLocation is 1 or 2;
        return new NvShaderCacheScope(
            scope,
            nonDefault ? "custom" : inherited ? "inherited" : "default",
            value,
            $"{(nonDefault ? "非默认" : "驱动默认")}{(inherited ? "（继承全局/基础设置）" : "")}，当前值 {display}（0x{value:X8}）。");
    }

    /// <summary>
    /// Relies on the caller holding Gate. After a failed load the session is destroyed and zeroed,
    /// so the caller never has a session to release on a false return.
    /// </summary>
    private static bool EnsureSession(out nint session, out string error)
    {
        EnsureInitialized();
        session = IntPtr.Zero;
        error = "";
        if (!_available)
        {
            error = "本机无法使用 NVIDIA NVAPI（未检测到 N 卡或 nvapi64.dll 不可用）。";
            return false;
        }

        if (_createSession!(ref session) != StatusOk)
        {
            error = "创建 NVAPI DRS 会话失败。";
            return false;
        }

        if (_loadSettings!(session) != StatusOk)
        {
            _destroySession!(session);
            session = IntPtr.Zero;
            error = "读取驱动配置数据库失败。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Follows the NVAPI versioning scheme of struct size in the low 16 bits plus version 1 shifted
    /// by 16; both value buffers are presized for marshalling.
    /// </summary>
    private static NvDrsSetting NewSetting(uint id) => new()
    {
        version = (uint)(Marshal.SizeOf<NvDrsSetting>() | (1 << 16)),
        settingName = "",
        settingId = id,
        settingType = 0,
        settingLocation = 0,
        isCurrentPredefined = 0,
        isPredefinedValid = 0,
        predefinedValue = new byte[4100],
        currentValue = new byte[4100],
    };

    /// <summary>
    /// Same scheme with version 4 (1 &lt;&lt; 18); only appName matters for the lookup, the other
    /// strings are filled so marshalling has non-null values.
    /// </summary>
    internal static NvDrsApplication NewApplication(string appExeName) => new()
    {
        version = (uint)(Marshal.SizeOf<NvDrsApplication>() | (1 << 18)),
        isPredefined = 0,
        appName = appExeName,
        userFriendlyName = "Delta Force",
        launcher = "",
        fileInFolder = "",
        bitvector1 = 0,
        commandLine = "",
    };

    // CreateSession(NVDRS_SESSION *phSession)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateSessionFn(ref nint session);

    // (NvU32 *pDriverVersion, NvAPI_ShortString *pBranch)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DriverVersionFn(out uint version, nint branch);

    // EnumAvailableSettingIds(NvU32 *pSettingIdList, NvU32 *pMaxCount)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumIdsFn(nint ids, ref uint maxCount);

    // FindApplicationByName(NVDRS_SESSION hSession, const wchar* pAppName,
    //   NVDRS_PROFILE* phProfile, NVDRS_APPLICATION* pInfo)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FindAppFn(nint session, [MarshalAs(UnmanagedType.LPWStr)] string appName, ref nint profile, ref NvDrsApplication application);

    // FindProfileByName(NVDRS_SESSION hSession, const wchar* pProfileName, NVDRS_PROFILE* phProfile)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FindProfileFn(nint session, [MarshalAs(UnmanagedType.LPWStr)] string profileName, ref nint profile);

    // GetBaseProfile / GetCurrentGlobalProfile(NVDRS_SESSION, NVDRS_PROFILE* phProfile)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetGlobalProfileFn(nint session, ref nint profile);

    // GetProfileInfo(NVDRS_SESSION, NVDRS_PROFILE, NVDRS_PROFILE* pInfo)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetProfileInfoFn(nint session, nint profile, ref NvDrsProfile profileInfo);

    // GetSetting(NVDRS_SESSION, NVDRS_PROFILE, NvU32 settingId, NVDRS_SETTING* pSetting, NvU32 *pReserved)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetSettingFn(nint session, nint profile, uint settingId, ref NvDrsSetting setting, ref uint reserved);

    /// <summary>
    /// NameFromId(settingId, buffer) writes the setting name into a caller-provided buffer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NameFromIdFn(uint settingId, nint nameBuffer);

    /// <summary>
    /// Maps an interface id to a function pointer, zero when the driver has no such entry.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint QueryInterface(uint id);

    /// <summary>
    /// Shared shape for DestroySession and LoadSettings, which take only the session handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SessionFn(nint session);

    /// <summary>
    /// No-argument entry used for NVAPI initialization.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int VoidFn();
}
