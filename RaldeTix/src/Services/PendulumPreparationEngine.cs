/*
 * Prepares the timer driver in resumable steps: test signing in the boot settings, then root and
 * publisher certificate trust, then driver install or start. Progress lives in a saved per-user
 * record whose Stage is saved before each side effect, so a failure leaves a trace of what was
 * attempted. A full run needs explicit confirmation and stops at AwaitRestart while test mode is
 * not yet active. A ResumeOnly run never imports trust or edits boot settings; it only continues
 * to the driver step.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Inspection;
using System.Text.Json;

namespace RaldeTix.Services;

internal static class PendulumPreparationEngine
{
    internal static OperationResult Run(IPendulumPreparationEnvironment env, PendulumPreparationArgs args)
    {
        PendulumPreparationRecord? record = null;
        try
        {
            var blocker = env.Blocker();
            if (blocker != null)
                return OperationResult.Fail(blocker);
            // The package id must match exactly, and VerifyPackage runs before any record or
            // system change.
            if (args.PackageId != "PendulumTimerV1/alpha0935")
                return OperationResult.Fail("驱动包身份不匹配。");
            if (!args.ResumeOnly && !args.ConfirmedSensitiveChanges)
                return OperationResult.Fail("尚未确认测试签名和证书信任改动，未执行准备。");
            env.VerifyPackage();
            // BootId must parse as a GUID, because it is stored as AuthorizedBootId and compared
            // on resume.
            if (!Guid.TryParse(env.BootId, out _))
                return OperationResult.Fail("无法核对本次启动身份，未执行自动准备。");
            record = env.Read();
            if (record != null)
            {
                // An existing record is validated and must match the current SID before
                // CheckPreviousChild inspects it.
                PendulumPreparationInspection.Validate(record);
                if (record.Sid != env.Sid)
                    return OperationResult.Fail("准备记录属于其他用户。");
                env.CheckPreviousChild(record);
            }

            if (args.ResumeOnly)
            {
                if (record == null)
                    return OperationResult.Fail("没有受保护的授权记录，不会自动导入证书或修改启动项。");
                // Without test mode, a resume succeeds only in the boot that authorized it, where
                // the restart is still pending; in any later boot it stops.
                if (!env.TestModeActive())
                    return record.Stage == "AwaitRestart" && record.AuthorizedBootId == env.BootId
                        ? OperationResult.Ok("测试模式已配置，仍需完成 Windows 重启；重开软件不能代替重启。", requiresReboot: true)
                        : OperationResult.Fail("本次启动未启用测试签名，停止自动续办；如需再次开启，请重新确认一键准备。");
                // Both the root (false) and the publisher (true) trust must still be present.
                if (!env.TrustPresent(false) || !env.TrustPresent(true))
                    return OperationResult.Fail("证书信任已变化，自动续办不会重新导入；请点击一键准备重新确认。");
                if (record.Stage == "Ready" && !env.Driver().DriverRegistered)
                    return OperationResult.Fail("已完成准备的驱动现已移除，自动续办不会重新安装；如需恢复，请重新确认一键准备。");
            }
            else
            {
                if (record == null)
                {
                    // A first run captures the prior state of test mode and both trusts, and saves
                    // it before any change.
                    record = new PendulumPreparationRecord
                    {
                        Sid = env.Sid,
                        AuthorizedBootId = env.BootId,
                        TestModeWasActive = env.TestModeActive(),
                        RootWasPresent = env.TrustPresent(false),
                        PublisherWasPresent = env.TrustPresent(true)
                    };
                    env.Save(record);
                }
                if (!env.TestModeActive())
                {
                    // An empty BootBackupSha means no boot backup yet. The stage is saved before
                    // BackupBoot so a throw still shows it, and saved again after.
                    if (record.BootBackupSha.Length == 0)
                    {
                        record.Stage = "BootBackup";
                        env.Save(record);
                        env.BackupBoot(record);
                        env.Save(record);
                    }
                    var afterSave = env.Blocker();
                    if (afterSave != null)
                        return OperationResult.Fail(afterSave);
                    // BootEditAttempted is saved before the edit, so a failure from here on
                    // reports that a reboot is required.
                    record.Stage = "BootSetting";
                    record.BootEditAttempted = true;
                    env.Save(record);
                    env.EnableTestSigning(record);
                }
                // Root first, then publisher, each only if missing: the Attempted flag is saved
                // before AddTrust, and the Confirmed flag only after a read-back.
                foreach (var trustPublisher in new[] { false, true })
                {
                    if (!env.TrustPresent(trustPublisher))
                    {
                        var current = env.Blocker();
                        if (current != null)
                            return OperationResult.Fail(current);
                        record.Stage = trustPublisher ? "PublisherTrust" : "RootTrust";
                        if (trustPublisher) record.PublisherAddAttempted = true;
                        else record.RootAddAttempted = true;
                        env.Save(record);
                        env.AddTrust(trustPublisher);
                        if (!env.TrustPresent(trustPublisher))
                            throw new IOException("证书信任回读未确认。");
                        if (trustPublisher) record.PublisherAddedConfirmed = true;
                        else record.RootAddedConfirmed = true;
                        env.Save(record);
                    }
                }
                // Freshly enabled test signing is not active until a reboot, so a full run
                // normally ends here at AwaitRestart.
                if (!env.TestModeActive())
                {
                    record.Stage = "AwaitRestart";
                    record.LastError = "";
                    env.Save(record);
                    return OperationResult.Ok("已自动配置测试签名和证书信任。请重启电脑；再次打开软件后将自动安装、启动驱动并检测持有值。", requiresReboot: true);
                }
            }

            var finalBlocker = env.Blocker();
            if (finalBlocker != null)
                return OperationResult.Fail(finalBlocker);
            // Reached by a resume, or by a full run whose test mode was already active.
            if (!env.Driver().Ready)
            {
                record.Stage = "Driver";
                env.Save(record);
                env.InstallOrStart(record);
            }
            var final = env.Driver();
            // A driver still not ready after install throws and takes the catch path.
            if (!final.Ready)
                throw new IOException("驱动准备后核对未通过：" + final.Message);
            record.Stage = "Ready";
            record.LastError = "";
            env.Save(record);
            return OperationResult.Ok("自研驱动已准备并通过身份与运行核对，可以自动检测持有值。");
        }
        catch (Exception ex)
        {
            if (record != null)
            {
                record.LastError = ex.Message;
                // A failed save is ignored here, so the original error message is returned.
                try { env.Save(record); } catch { }
            }
            return new OperationResult
            {
                Message = "自动准备未完成：" + ex.Message + "；准备记录与已有备份已保留。",
                IsPartial = record != null,
                OutcomeUnknown = !string.IsNullOrEmpty(record?.ChildKind),
                RequiresReboot = record?.BootEditAttempted == true
            };
        }
    }
}
