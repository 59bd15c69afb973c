using System.Text.Json;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// 把当前启动项的 disabledynamictick / useplatformtick 覆盖删回系统默认。改动前先写恢复记录（含改前状态），
/// 每步后更新，复检通过才标记完成；重启前由 TimerConfigurationInspection 报告待重启。
/// </summary>
public static class TimerConfigurationRecovery
{
    /// <summary>
    /// WaitAsync(0) rejects a second concurrent run instead of queueing it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<OperationResult> RunAsync(TimerRecoveryArgs args, CancellationToken token)
    {
        if (!await Gate.WaitAsync(0, token)) return OperationResult.Fail("计时器恢复正在进行，请等待结束。");
        try
        {
            var before = TimerConfigurationInspection.Read();
            // 指纹必须与用户确认时一致，否则状态已变化，不执行。
            if (args.Fingerprint != before.Fingerprint) return OperationResult.Fail("计时器状态已变化，请重新检测并确认。");
            if (!before.BcdReadable) return OperationResult.Fail("无法读取当前启动项，未修改：" + before.Error);
            // Only overrides that are currently enabled are deleted.
            var targets = new[] { "disabledynamictick", "useplatformtick" }
                .Where(n => TimerRecoveryStatus.IsEnabled(n == "disabledynamictick" ? before.DynamicTick : before.PlatformTick)).ToList();
            // Devices are included only on request, and only disabled HPET devices.
            var devices = args.RestoreDisabledDevices ? before.Devices.Where(d => d.Disabled && TimerConfigurationInspection.IsHpetDevice(d.InstanceId)).ToList() : [];
            if (targets.Count == 0 && devices.Count == 0) return OperationResult.Skip("两项计时器启动覆盖均未开启，无需恢复。");
            token.ThrowIfCancellationRequested();
            var record = new TimerRecoveryRecord { Before = before };
            // Written before any change, so an interruption leaves the before-state on disk.
            Save(record);
            foreach (var name in targets)
            {
                // Set before each command runs, so the record shows a change may have happened
                // even if the command fails.
                record.Changed = true;
                var r = await SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), "/deletevalue {current} " + name);
                record.Steps.Add($"{name}：退出码 {r.Code}");
                Save(record);
                if (r.Code != 0) return Unconfirmed(name + " 删除失败：" + r.StandardOutput.Trim());
            }
            foreach (var device in devices)
            {
                record.Changed = true;
                var r = await SystemProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), $"/enable-device \"{device.InstanceId}\"");
                record.Steps.Add($"{device.InstanceId}：退出码 {r.Code}");
                Save(record);
                if (r.Code != 0) return Unconfirmed(device.InstanceId + " 启用失败。");
            }
            var after = TimerConfigurationInspection.Read();
            if (!after.BcdReadable || after.HasOverride) return Unconfirmed("复检仍发现启动覆盖。");
            record.Completed = true;
            Save(record);
            return OperationResult.Ok("计时器启动配置已恢复为系统默认，请重启电脑后重新检测。", requiresReboot: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Unconfirmed(ex.Message); }
        finally { Gate.Release(); }
    }

    private static OperationResult Unconfirmed(string message)
        => new() { OutcomeUnknown = true, Message = "计时器恢复未完成，恢复记录保留：" + message };

    private static void Save(TimerRecoveryRecord record)
    {
        var path = TimerConfigurationInspection.RecordPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a .tmp file and then moved over the record, so the record file is never left
        // half-written.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(record));
        File.Move(tmp, path, overwrite: true);
    }
}
