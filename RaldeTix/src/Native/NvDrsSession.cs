using System.Runtime.InteropServices;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Native;

/// <summary>
/// 驱动配置数据库（DRS）的一次读写会话：经 nvapi64 按 NvDRS.cs 的结构体读取、写入、删除与保存
/// 设置。本机没有 NVIDIA 驱动或 NVAPI 不可用时 Open 失败，说明与只读检测相同。
/// 未调用 Save 的改动在会话结束时随之丢弃。
/// </summary>
internal sealed class NvDrsSession : IDisposable
{
    internal const string GameExecutable = "DeltaForceClient-Win64-Shipping.exe";
    /// <summary>
    /// RestoreProfileDefault returns this status when it deletes a profile instead of resetting it.
    /// </summary>
    private const int StatusProfileRemoved = -169;
    /// <summary>
    /// Entry points resolve once per process, on the first Open. A null result is cached too, so
    /// later Opens fail without retrying.
    /// </summary>
    private static readonly Lazy<Api?> Entries = new(Api.Load);
    private readonly Api _api;
    private nint _session;

    private NvDrsSession(Api api, nint session) { _api = api; _session = session; }

    /// <summary>
    /// The caller owns and must dispose the returned session.
    /// </summary>
    public static NvDrsSession Open()
    {
        var api = Entries.Value ?? throw new InvalidOperationException("本机无法使用 NVIDIA NVAPI（未检测到 N 卡或 nvapi64.dll 不可用）。");
        nint handle = 0;
        Check(api.CreateSession(ref handle), "创建 NVAPI DRS 会话");
        var session = new NvDrsSession(api, handle);
        // If loading settings fails, the session is destroyed before rethrowing so no handle
        // leaks.
        try { Check(api.LoadSettings(handle), "读取驱动配置数据库"); return session; }
        catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// 三角洲程序所在的配置。没有时按 create 新建配置并登记程序（保存前不落盘），否则为 null。
    /// </summary>
    public Profile? Game(bool create)
    {
        var application = NvShaderInspection.NewApplication(GameExecutable);
        nint profile = 0;
        var status = _api.FindApplication(_session, GameExecutable, ref profile, ref application);
        if (status == NvShaderInspection.StatusOk) return new(this, profile);
        // Only the two not-found statuses fall through to creation. Any other failure throws.
        if (status is not (NvShaderInspection.StatusExecutableNotFound or NvShaderInspection.StatusProfileNotFound))
            Check(status, "查找三角洲配置");
        if (!create) return null;
        // Version is struct size | (1 << 16). A size S becomes S + 65536.
        var info = new NvDrsProfile { version = (uint)(Marshal.SizeOf<NvDrsProfile>() | (1 << 16)), profileName = "Delta Force" };
        Check(_api.CreateProfile(_session, ref info, ref profile), "新建三角洲配置");
        // A fresh application struct is built because FindApplication may have written into the
        // earlier one.
        application = NvShaderInspection.NewApplication(GameExecutable);
        Check(_api.CreateApplication(_session, profile, ref application), "登记三角洲程序");
        return new(this, profile);
    }

    /// <summary>当前全局配置，以及不同于它的全局基础配置。</summary>
    public IReadOnlyList<(string Scope, Profile Profile)> GlobalProfiles()
    {
        nint global = 0, baseProfile = 0;
        Check(_api.GetCurrentGlobalProfile(_session, ref global), "读取全局配置");
        Check(_api.GetBaseProfile(_session, ref baseProfile), "读取全局基础配置");
        // When the base profile is the global one, it is listed only once.
        return baseProfile == global
            ? [("全局设置", new(this, global))]
            : [("全局设置", new(this, global)), ("全局基础设置", new(this, baseProfile))];
    }

    public void Save() => Check(_api.SaveSettings(_session), "保存驱动配置数据库");

    public void Dispose()
    {
        // Dispose can be called repeatedly. Once _session is zeroed, later calls do nothing.
        if (_session == 0) return;
        _api.DestroySession(_session);
        _session = 0;
    }

    private static void Check(int status, string what)
    {
        if (status != NvShaderInspection.StatusOk)
            throw new InvalidOperationException(what + "失败：" + NvShaderInspection.DescribeStatus(status) + "。");
    }

    /// <summary>
    /// A DWORD setting stored on the current profile. Only the first four bytes of the value
    /// buffers are read or written here.
    /// </summary>
    private static NvDrsSetting NewSetting(uint id) => new()
    {
        version = (uint)(Marshal.SizeOf<NvDrsSetting>() | (1 << 16)),
        settingName = "",
        settingId = id,
        settingType = (int)NvDrsSetting.TypeDword,
        settingLocation = (int)NvDrsSetting.LocationCurrentProfile,
        predefinedValue = new byte[4100],
        currentValue = new byte[4100],
    };

    /// <summary>一个配置的 DWORD 设置。</summary>
    internal sealed class Profile(NvDrsSession owner, nint handle) : INvDrsProfile
    {
        /// <summary>
        /// Exists 只在设置写在本配置、且不是驱动预置值时为真；Value 是当前生效值（设置不存在时为 0）。
        /// </summary>
        public (bool Exists, uint Value) Read(uint id)
        {
            var setting = NewSetting(id);
            uint reserved = 0;
            var status = owner._api.GetSetting(owner._session, handle, id, ref setting, ref reserved);
            // A setting that is not found is not an error; it reads as absent with value 0.
            if (status == NvShaderInspection.StatusSettingNotFound) return (false, 0);
            Check(status, $"读取设置 0x{id:X8}");
            // An inherited or predefined value still comes back as Value, but with Exists false.
            return (setting.settingLocation == NvDrsSetting.LocationCurrentProfile && setting.isCurrentPredefined == 0,
                BitConverter.ToUInt32(setting.currentValue, 0));
        }

        /// <summary>null 删除本配置的覆盖；本来就没有覆盖时即已是驱动默认。</summary>
        public void Write(uint id, uint? value)
        {
            if (value is not { } v)
            {
                var status = owner._api.DeleteProfileSetting(owner._session, handle, id);
                // Deleting a setting that is not there is accepted as success.
                if (status != NvShaderInspection.StatusSettingNotFound) Check(status, $"删除设置 0x{id:X8}");
                return;
            }
            var setting = NewSetting(id);
            // The value goes into the first four bytes of currentValue in machine byte order.
            BitConverter.TryWriteBytes(setting.currentValue, v);
            // The trailing zeros fill the reserved arguments. The change stays in the session
            // until Save.
            Check(owner._api.SetSetting(owner._session, handle, ref setting, 0, 0), $"写入设置 0x{id:X8}");
        }

        public void Save() => owner.Save();

        /// <summary>按驱动预设重置本配置；工具新建的配置会被删除，此时返回 true。</summary>
        public bool RestoreDefault()
        {
            var status = owner._api.RestoreProfileDefault(owner._session, handle);
            // A removed profile counts as success. The handle should not be used after this.
            if (status == StatusProfileRemoved) return true;
            Check(status, "重置三角洲配置");
            return false;
        }
    }

    /// <summary>
    /// The numbers are nvapi_QueryInterface ids; the second id of GetSetting and SetSetting is the
    /// older entry point of drivers that lack the newer one.
    /// </summary>
    private sealed record Api(CreateSessionFn CreateSession, SessionFn DestroySession, SessionFn LoadSettings,
        SessionFn SaveSettings, FindAppFn FindApplication, ProfileOfSessionFn GetCurrentGlobalProfile,
        ProfileOfSessionFn GetBaseProfile, GetSettingFn GetSetting, SetSettingFn SetSetting,
        DeleteSettingFn DeleteProfileSetting, ProfileFn RestoreProfileDefault, CreateProfileFn CreateProfile,
        CreateAppFn CreateApplication)
    {
        /// <summary>
        /// Either every entry point resolves or null is returned. A partial set is never handed
        /// out.
        /// </summary>
        public static Api? Load()
        {
            try
            {
                return new(R<CreateSessionFn>(0x0694D52E), R<SessionFn>(0xDAD9CFF8), R<SessionFn>(0x375DBD6B),
                    R<SessionFn>(0xFCBC7E14), R<FindAppFn>(0xEEE566B2), R<ProfileOfSessionFn>(0x617BFF9F),
                    R<ProfileOfSessionFn>(0xDA8466A0), R<GetSettingFn>(0xEA99498D, 0x73BF8338),
                    R<SetSettingFn>(0x8A2CF5F5, 0x577DD202), R<DeleteSettingFn>(0xE4A26362), R<ProfileFn>(0xFA5B6166),
                    R<CreateProfileFn>(0xCC176068), R<CreateAppFn>(0x4347A9DE));
            }
            catch (EntryPointNotFoundException ex)
            {
                Log.Warn("NVAPI 驱动设置入口不可用：" + ex.Message);
                return null;
            }

            // A fallbackId of 0 means no older entry point is tried.
            static T R<T>(uint id, uint fallbackId = 0) where T : Delegate =>
                NvShaderInspection.Resolve<T>(id, fallbackId) ?? throw new EntryPointNotFoundException($"0x{id:X8}");
        }
    }

    /// <summary>
    /// All NVAPI entry points here are called as cdecl.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateSessionFn(ref nint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SessionFn(nint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FindAppFn(nint session, [MarshalAs(UnmanagedType.LPWStr)] string appName, ref nint profile, ref NvDrsApplication application);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ProfileOfSessionFn(nint session, ref nint profile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetSettingFn(nint session, nint profile, uint settingId, ref NvDrsSetting setting, ref uint reserved);

    // SetSetting(NVDRS_SESSION, NVDRS_PROFILE, NVDRS_SETTING*, NvU32, NvU32); the older entry point takes the first three.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetSettingFn(nint session, nint profile, ref NvDrsSetting setting, uint reserved1, uint reserved2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DeleteSettingFn(nint session, nint profile, uint settingId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ProfileFn(nint session, nint profile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateProfileFn(nint session, ref NvDrsProfile profileInfo, ref nint profile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateAppFn(nint session, nint profile, ref NvDrsApplication application);
}
