/*
 * Runs the global timer-resolution change as a checked sequence against an environment interface.
 * It checks preconditions, status and the confirmed fingerprint, then saves a backup and a pending
 * record. It checks preconditions again and compares the value with the first read, writes only
 * when needed, and lets a read-back decide the outcome. The record is marked Completed only after
 * the read-back confirms the target value.
 */
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Inspection;
using System.Security.Cryptography;

namespace RaldeTix.Services;

internal static class PendulumGlobalSettingsEngine
{
    internal static OperationResult Configure(IPendulumGlobalEnvironment env, PendulumGlobalArgs args)
    {
        var writeStarted = false;
        try
        {
            var blocker = env.Blocker();
            if (blocker != null)
                return OperationResult.Fail(blocker);
            var status = env.Read();
            if (status.ExperimentalWindows10)
                return OperationResult.Fail("Windows 10 实验路径通过实测确认能力，不提供 Win11 全局精度注册表设置。");
            if (!status.Supported || !status.Readable)
                return OperationResult.Fail(status.Message);
            // An empty fingerprint never matches, so the caller must pass the one it was shown;
            // any change since then is rejected.
            if (args.Fingerprint.Length == 0 || args.Fingerprint != status.Fingerprint)
                return OperationResult.Fail("全局精度配置已变化，请刷新后重新确认。");
            var original = env.ReadValue();
            var previousRecord = env.ReadRecord();
            // An existing record keeps its Id, creation time and Original, so repeated runs back
            // up the first value seen, not a value an earlier run wrote.
            var record = new PendulumGlobalRecord
            {
                Id = previousRecord?.Id ?? Guid.NewGuid().ToString("N"),
                CreatedUtc = previousRecord?.CreatedUtc ?? DateTimeOffset.UtcNow,
                Original = previousRecord?.Original ?? original,
                WrittenBootId = status.BootId,
                TargetEnabled = args.Enabled
            };
            env.Backup(record.Original);
            env.Save(record);
            var beforeWrite = env.Blocker();
            if (beforeWrite != null)
                return OperationResult.Fail(beforeWrite);
            // Catches a change between the first read and now; the backup and the record saved
            // above remain.
            if (env.ReadValue() != original)
                return OperationResult.Fail("配置发生外部变化，未写入；操作记录保留。");
            // Example: original 1 with Enabled true skips the write; a missing value is always
            // written.
            if (!original.Exists || (original.Value == 1) != args.Enabled)
            {
                writeStarted = true;
                env.Write(args.Enabled);
            }
            var readBack = env.ReadValue();
            // A read-back mismatch leaves the outcome unknown; partial and reboot are reported
            // only if a write was started.
            if (!readBack.Exists || readBack.Value != (args.Enabled ? 1 : 0))
                return new OperationResult
                {
                    OutcomeUnknown = true,
                    IsPartial = writeStarted,
                    RequiresReboot = writeStarted,
                    Message = "全局精度配置回读未确认，记录保留，请重新核对。"
                };
            record.Completed = true;
            env.Save(record);
            return OperationResult.Ok(args.Enabled
                ? "全局生效精度已开启并登记；请手动重启电脑后使用钟摆计划。"
                : "全局生效精度已关闭；钟摆计划已停止准入，请手动重启电脑使系统设置生效。",
                requiresReboot: true);
        }
        catch (Exception ex)
        {
            // An exception before writeStarted is a plain failure; after it, the registry state is
            // reported as unknown.
            return new OperationResult
            {
                IsPartial = writeStarted,
                OutcomeUnknown = writeStarted,
                RequiresReboot = writeStarted,
                Message = "全局精度设置未完成：" + ex.Message + "；已有备份与记录继续保留。"
            };
        }
    }
}
