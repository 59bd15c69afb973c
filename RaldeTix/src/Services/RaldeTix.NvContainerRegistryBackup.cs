/*
 * Keeps a backup of a service's original start settings as one binary value under a dedicated
 * 64-bit registry key. The key's ACL grants full control only to the admin SID and SYSTEM. Every
 * public operation opens the key with RegOpenKeyExW so that a link is not followed. It then checks
 * the owner and DACL through InspectAcl, and ReadValue checks that the key holds nothing but the
 * one expected value before anything is read or changed. Save creates the key when it is missing,
 * tightens the ACL, writes, flushes and reads back. PrepareRestore only tightens the ACL, and
 * Clear deletes the value after confirming it still matches the caller's backup. Encode and Decode
 * define the byte format these paths share.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Services;

internal sealed class NvContainerRegistryBackup : INvContainerBackupStore
{
    /// <summary>
    /// Path relative to the hive; the parameterless constructor uses HKLM.
    /// </summary>
    internal const string KeyName =
        @"SOFTWARE\RaldeTix.NVIDIA-Display-Container-Switch";
    internal const string ValueName = "OriginalServiceState-v1";

    /// <summary>
    /// ReadPermissions lets InspectAcl read the descriptor and ChangePermissions lets
    /// ProtectVerifiedKey rewrite the DACL; ownership rights are not requested, so the owner is
    /// never changed on an existing key.
    /// </summary>
    private const RegistryRights WriteRights =
        RegistryRights.QueryValues
        | RegistryRights.SetValue
        | RegistryRights.EnumerateSubKeys
        | RegistryRights.Notify
        | RegistryRights.ReadPermissions
        | RegistryRights.ChangePermissions;
    /// <summary>
    /// REG_OPTION_OPEN_LINK opens a symbolic-link key itself rather than its target, and
    /// KEY_WOW64_64KEY selects the 64-bit view; 5 is OWNER_SECURITY_INFORMATION (1) plus
    /// DACL_SECURITY_INFORMATION (4).
    /// </summary>
    private const int OpenLink = 8;
    private const int Wow64Key64 = 0x0100;
    private const int FileNotFound = 2;
    private const int InsufficientBuffer = 122;
    private const int OwnerAndDaclInformation = 5;
    private static readonly SecurityIdentifier Admins =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier SystemAccount =
        new(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so Decode fails on malformed UTF-8 instead of
    /// substituting characters.
    /// </summary>
    private static readonly System.Text.Encoding Utf8 =
        new System.Text.UTF8Encoding(false, true);

    private readonly RegistryHive hive;
    private readonly string keyName;
    private readonly SecurityIdentifier admin;

    /// <summary>
    /// Mirrors the native SECURITY_ATTRIBUTES; Descriptor must point at memory that stays pinned
    /// for the whole RegCreateKeyExW call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        internal int Length;
        internal IntPtr Descriptor;
        internal int InheritHandle;
    }

    [DllImport("advapi32.dll", EntryPoint = "RegFlushKey", ExactSpelling = true)]
    private static extern int RegFlushKey(SafeRegistryHandle handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegOpenKeyExW(
        SafeRegistryHandle key, string subKey, int options, int rights,
        out SafeRegistryHandle result);

    [DllImport("advapi32.dll", EntryPoint = "RegGetKeySecurity", ExactSpelling = true)]
    private static extern int RegGetKeySecurity(
        SafeRegistryHandle key, int information,
        [Out] byte[] descriptor, ref int length);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegCreateKeyExW(
        SafeRegistryHandle key, string subKey, int reserved, IntPtr className,
        int options, int rights, ref SecurityAttributes security,
        out SafeRegistryHandle result, out int disposition);

    internal NvContainerRegistryBackup()
        : this(RegistryHive.LocalMachine, KeyName, Admins) { }

    internal NvContainerRegistryBackup(
        RegistryHive hive, string keyName, SecurityIdentifier admin)
    {
        this.hive = hive;
        this.keyName = keyName;
        this.admin = admin;
    }

    /// <summary>
    /// Builds a protected DACL (inheritance blocked, inherited entries discarded) with exactly the
    /// two full-control rules that IsCanonicalAcl treats as canonical; the owner is set only for
    /// CreateKey, because the handles used for re-locking lack rights to change the owner.
    /// </summary>
    private RegistrySecurity LockedAcl(bool setOwner)
    {
        RegistrySecurity rules = new RegistrySecurity();
        if (setOwner) rules.SetOwner(admin);
        rules.SetAccessRuleProtection(true, false);
        rules.AddAccessRule(new RegistryAccessRule(
            admin, RegistryRights.FullControl, AccessControlType.Allow));
        rules.AddAccessRule(new RegistryAccessRule(
            SystemAccount, RegistryRights.FullControl, AccessControlType.Allow));
        return rules;
    }

    private bool IsTrusted(SecurityIdentifier sid)
        => sid != null && (admin.Equals(sid) || SystemAccount.Equals(sid));

    /// <summary>
    /// Throws when the ACL is unsafe, and returns false when it is tolerable but should be
    /// re-locked. Example: an inherited read-only Users rule passes the checks, but the ACE flags
    /// are nonzero and the count is 3, so the result is false and ProtectVerifiedKey rewrites the
    /// DACL. A Users rule granting SetValue throws.
    /// </summary>
    internal bool IsCanonicalAcl(RawSecurityDescriptor descriptor)
    {
        if (!IsTrusted(descriptor.Owner))
        {
            throw new InvalidOperationException("恢复备份的所有者不是受信任的管理员组或 SYSTEM。");
        }

        RawAcl acl = descriptor.DiscretionaryAcl;
        if (acl == null || !descriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclPresent))
        {
            throw new InvalidOperationException("恢复备份缺少有效的访问控制列表。");
        }

        bool canonical = descriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclProtected)
            && acl.Count == 2;
        bool allowsAdministrators = false;
        bool allowsSystem = false;
        AceEnumerator rules = acl.GetEnumerator();
        while (rules.MoveNext())
        {
            GenericAce generic = rules.Current;
            CommonAce rule = generic as CommonAce;
            if (rule == null || generic.AceType != AceType.AccessAllowed)
            {
                throw new InvalidOperationException("恢复备份含有无法安全整理的访问规则。");
            }

            // Inherit-only entries do not apply to the key itself, so only effective rules for
            // other accounts are limited to ReadKey bits.
            if (!rule.AceFlags.HasFlag(AceFlags.InheritOnly)
                && !IsTrusted(rule.SecurityIdentifier)
                && (rule.AccessMask
                    & ~(int)RegistryRights.ReadKey) != 0)
            {
                throw new InvalidOperationException("恢复备份允许其他账号修改，已保留原记录。");
            }

            // Any ACE flag, including Inherited, or any mask other than FullControl makes the ACL
            // non-canonical without throwing.
            canonical &= (byte)rule.AceFlags == 0
                && rule.AccessMask == (int)RegistryRights.FullControl;
            allowsAdministrators |= admin.Equals(rule.SecurityIdentifier);
            allowsSystem |= SystemAccount.Equals(rule.SecurityIdentifier);
        }

        return canonical && allowsAdministrators && allowsSystem;
    }

    /// <summary>
    /// The first call passes no buffer and must report ERROR_INSUFFICIENT_BUFFER with the needed
    /// size. The size is bounded (20 bytes is the self-relative descriptor header) before the
    /// second call fills the buffer. The result is IsCanonicalAcl's verdict.
    /// </summary>
    private bool InspectAcl(RegistryKey key)
    {
        int length = 0;
        int status = RegGetKeySecurity(
            key.Handle, OwnerAndDaclInformation, null, ref length);
        if (status != InsufficientBuffer)
        {
            throw NvContainerScm.Error("查询恢复备份权限大小", status);
        }
        if (length < 20 || length > 128 * 1024)
        {
            throw new InvalidOperationException("恢复备份权限描述符长度异常。");
        }

        byte[] descriptor = new byte[length];
        status = RegGetKeySecurity(
            key.Handle, OwnerAndDaclInformation, descriptor, ref length);
        if (status != 0)
        {
            throw NvContainerScm.Error("读取恢复备份权限", status);
        }

        return IsCanonicalAcl(new RawSecurityDescriptor(descriptor, 0));
    }

    /// <summary>
    /// A key with subkeys or more than one value is rejected. An empty key yields null. A link key
    /// opened by OpenKey shows its link value here and fails the name check. The value must be
    /// REG_BINARY and is read without environment expansion.
    /// </summary>
    private static NvContainerBackup ReadValue(RegistryKey key)
    {
        if (key.SubKeyCount != 0 || key.ValueCount > 1)
        {
            throw new InvalidOperationException("恢复备份键含有其他数据，保留原状。");
        }

        string[] names = key.GetValueNames();
        if (names.Length == 0) return null;
        if (names.Length != 1
            || !ValueName.Equals(names[0], StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("恢复备份键含有未知数据或注册表链接，保留原状。");
        }
        if (key.GetValueKind(ValueName) != RegistryValueKind.Binary
            || !(key.GetValue(ValueName, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is byte[] bytes))
        {
            throw new InvalidOperationException("恢复备份的类型不正确，已保留原记录。");
        }

        return Decode(bytes);
    }

    /// <summary>
    /// Opens keyName relative to root in the 64-bit view without following links.
    /// ERROR_FILE_NOT_FOUND yields null and any other status throws. On success the returned
    /// RegistryKey takes ownership of the handle.
    /// </summary>
    private RegistryKey OpenKey(RegistryKey root, RegistryRights rights)
    {
        SafeRegistryHandle handle;
        int status = RegOpenKeyExW(
            root.Handle, keyName, OpenLink,
            (int)rights | Wow64Key64, out handle);
        if (status != 0)
        {
            handle?.Dispose();
            if (status == FileNotFound) return null;
            throw NvContainerScm.Error("打开显示容器专用恢复备份键", status);
        }
        return RegistryKey.FromHandle(handle, RegistryView.Registry64);
    }

    /// <summary>
    /// Checks the ACL before comparing the value, so an unsafe key throws before its contents are
    /// trusted. A canonical key is left as is. Otherwise the DACL is replaced, flushed and fully
    /// re-verified. Save passes null here, so it proceeds only while the key holds no backup value.
    /// </summary>
    private void ProtectVerifiedKey(
        RegistryKey key, NvContainerBackup expected)
    {
        bool wasCanonical = InspectAcl(key);
        if (ReadValue(key) != expected)
        {
            throw new InvalidOperationException("恢复备份已变化，未操作服务。");
        }
        if (wasCanonical) return;

        // 旧版留下的继承条目必须一起去掉。
        key.SetAccessControl(LockedAcl(false));
        Flush(key);
        if (!InspectAcl(key) || ReadValue(key) != expected)
        {
            throw new InvalidOperationException("恢复备份权限整理后未通过回读，已保留原记录。");
        }
        Log.Info("NVIDIA 显示容器备份键：旧版继承或额外的只读权限已收紧；原备份内容保持。");
    }

    /// <summary>
    /// Opens read-only, so the canonical flag from InspectAcl is not required here; only its throws
    /// apply. Null means that neither the key nor the value exists.
    /// </summary>
    public NvContainerBackup Read()
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (RegistryKey key = OpenKey(root, RegistryRights.ExecuteKey))
        {
            if (key == null) return null;
            InspectAcl(key);
            return ReadValue(key);
        }
    }

    /// <summary>
    /// Fails if a backup already exists, because ProtectVerifiedKey is given null. After writing
    /// and flushing, it requires both a canonical ACL and a value that reads back equal to the
    /// input.
    /// </summary>
    public void Save(NvContainerBackup backup)
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (RegistryKey key = OpenKey(root, WriteRights) ?? CreateKey(root))
        {
            ProtectVerifiedKey(key, null);
            key.SetValue(ValueName, Encode(backup), RegistryValueKind.Binary);
            Flush(key);
            if (!InspectAcl(key) || ReadValue(key) != backup)
            {
                throw new InvalidOperationException("恢复备份内容或权限回读不一致。");
            }
        }
    }

    /// <summary>
    /// The locked descriptor is applied by RegCreateKeyExW itself, so the key never exists with
    /// inherited permissions. The creation handle is closed and the key is reopened through
    /// OpenKey, so whether it was created here or already existed, it goes through the same
    /// link-safe open and later checks.
    /// </summary>
    private RegistryKey CreateKey(RegistryKey root)
    {
        byte[] secured = LockedAcl(true).GetSecurityDescriptorBinaryForm();
        GCHandle pinned = GCHandle.Alloc(secured, GCHandleType.Pinned);
        try
        {
            SecurityAttributes attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                Descriptor = pinned.AddrOfPinnedObject(),
                InheritHandle = 0
            };
            int disposition;
            SafeRegistryHandle handle;
            int status = RegCreateKeyExW(
                root.Handle, keyName, 0, IntPtr.Zero, 0,
                (int)WriteRights | Wow64Key64, ref attributes,
                out handle, out disposition);
            using (handle)
            {
                if (status != 0)
                {
                    throw NvContainerScm.Error("创建受保护的恢复备份键", status);
                }
                return OpenKey(root, WriteRights)
                    ?? throw new InvalidOperationException("无法回读管理员恢复备份键。");
            }
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Requires the key to exist and to hold exactly this backup, and re-locks a non-canonical ACL
    /// without touching the value.
    /// </summary>
    public void PrepareRestore(NvContainerBackup backup)
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (RegistryKey key = OpenKey(root, WriteRights)
            ?? throw new InvalidOperationException("未找到原恢复记录。"))
        {
            ProtectVerifiedKey(key, backup);
        }
    }

    /// <summary>
    /// Opens without ChangePermissions, so a non-canonical ACL is refused rather than repaired. The
    /// value must still match before it is deleted, and after the flush the key must read back
    /// empty.
    /// </summary>
    public void Clear(NvContainerBackup backup)
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (RegistryKey key = OpenKey(root,
            RegistryRights.QueryValues | RegistryRights.SetValue
            | RegistryRights.EnumerateSubKeys | RegistryRights.Notify
            | RegistryRights.ReadPermissions)
            ?? throw new InvalidOperationException("未找到原恢复记录，请核对当前状态。"))
        {
            if (!InspectAcl(key) || ReadValue(key) != backup)
            {
                throw new InvalidOperationException("恢复备份或权限已变化，保留原记录。");
            }
            key.DeleteValue(ValueName, true);
            Flush(key);
            if (ReadValue(key) != null)
            {
                throw new InvalidOperationException("恢复备份未确认清除。");
            }
        }
    }

    /// <summary>
    /// Layout is a 4-byte little-endian header constant, a mode byte, a flags byte (bit 0 Delayed,
    /// bit 1 WasRunning) and the image as a length-prefixed UTF-8 string. Example: Delayed true and
    /// WasRunning false gives flags 1. An empty image gives 4+1+1+1 = 7 bytes, Decode's minimum.
    /// </summary>
    internal static byte[] Encode(NvContainerBackup backup)
    {
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream, Utf8))
        {
            writer.Write(0x3153444E);
            writer.Write((byte)backup.Mode);
            writer.Write((byte)((backup.Delayed ? 1 : 0)
                | (backup.WasRunning ? 2 : 0)));
            writer.Write(backup.Image);
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Rejects wrong sizes, an unknown header, flag bits above 3, trailing bytes, an image that
    /// does not parse, and any mode except Automatic or Manual. Truncated data makes the reader
    /// throw EndOfStreamException.
    /// </summary>
    internal static NvContainerBackup Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 7 || bytes.Length > 4096)
        {
            throw new InvalidOperationException("恢复备份长度异常，未继续。");
        }
        using (MemoryStream stream = new MemoryStream(bytes, false))
        using (BinaryReader reader = new BinaryReader(stream, Utf8))
        {
            if (reader.ReadUInt32() != 0x3153444Eu)
            {
                throw new InvalidOperationException("无法识别恢复备份，未继续。");
            }
            NvContainerMode mode = (NvContainerMode)reader.ReadByte();
            byte flags = reader.ReadByte();
            if (flags > 3)
            {
                throw new InvalidOperationException("恢复备份标记无效，未继续。");
            }
            string image = reader.ReadString();
            if (stream.Position != stream.Length)
            {
                throw new InvalidOperationException("恢复备份含多余数据，未继续。");
            }
            if (NvDisplayContainerService.ParseImage(image) == null
                || (mode != NvContainerMode.Automatic
                    && mode != NvContainerMode.Manual))
            {
                throw new InvalidOperationException("备份中的服务身份或启动类型不受支持。");
            }
            return new NvContainerBackup(
                image, mode, (flags & 1) != 0, (flags & 2) != 0);
        }
    }

    /// <summary>
    /// RegFlushKey writes the key to disk before callers read it back; its return value is a Win32
    /// error code, not last-error.
    /// </summary>
    private static void Flush(RegistryKey key)
    {
        int status = RegFlushKey(key.Handle);
        if (status != 0)
        {
            throw NvContainerScm.Error("确认恢复备份已写入磁盘", status);
        }
    }
}
