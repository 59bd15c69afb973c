/*
 * Sets the ShowDlssIndicator DWORD under the NGXCore key in 64-bit HKLM after checking elevation.
 * Commit reads the current status, skips a write that would change nothing, writes, then reads
 * back. It reports failures before the write as plain failures and those after it as unconfirmed.
 */
using RaldeTix.Inspection;

namespace RaldeTix.Services;

public static class NvDlssIndicatorService
{
    public static OperationResult Set(bool enabled)
    {
        if (!ElevationHelper.IsElevated)
            return OperationResult.Fail("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        try
        {
            // The 64-bit view reaches the same key whether the process is 32- or 64-bit.
            using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = local.OpenSubKey(@"SOFTWARE\NVIDIA Corporation\Global\NGXCore", true);
            if (key is null) return OperationResult.Fail("未找到 NVIDIA NGXCore 注册表项，未写入。");
            // The pre-write read uses the opened writable key; the read-back goes through the
            // separate keyless Read overload.
            return Commit(enabled, () => NvDlssIndicatorInspection.Read(key),
                value => key.SetValue("ShowDlssIndicator", value, Microsoft.Win32.RegistryValueKind.DWord),
                NvDlssIndicatorInspection.Read);
        }
        catch (Exception ex) { return OperationResult.Fail("无法打开 DLSS 指示器设定，未写入：" + ex.Message); }
    }

    internal static OperationResult Commit(bool enabled, Func<NvDlssIndicatorStatus> readBefore,
        Action<int> write, Func<NvDlssIndicatorStatus> readAfter)
    {
        // Marks the outcome unknown, since the value may already be stored.
        OperationResult Unconfirmed(string detail) => new()
        {
            OutcomeUnknown = true,
            Message = "未能确认 DLSS 指示器保存结果。请刷新核对，不要重复提交。" + detail
        };

        bool attempted = false;
        var targetText = enabled ? "开启" : "关闭";
        try
        {
            var before = readBefore();
            if (!before.CanSet) return OperationResult.Fail(before.Detail + " 未写入。");
            // Success needs both the enabled flag and the raw stored value to match; e.g. enabling
            // requires 0x00000400 read back.
            var value = enabled ? 0x00000400 : 0;
            if (before.Enabled == enabled) return OperationResult.Skip("DLSS 指示器已" + targetText + "，未重复写入。若游戏已打开，请完整退出后重进。");
            // Set before the write, so any later exception is reported as unconfirmed rather than
            // as "not written".
            attempted = true;
            write(value);
            var after = readAfter();
            return after.Enabled == enabled && after.StoredValue == value
                ? OperationResult.Ok("已保存并核验 DLSS 指示器：" + targetText + "。若游戏已打开，请完整退出后重进。")
                : Unconfirmed(after.Detail);
        }
        catch (Exception ex)
        {
            return attempted ? Unconfirmed(ex.Message) : OperationResult.Fail("DLSS 指示器原状态读取失败，未写入：" + ex.Message);
        }
    }
}
