/*
 * Turns a backend ACE cleanup reply into an OperationResult by combining the top-level status with
 * any JSON payload in Data. A run succeeds only when the status is "ok" and nothing marks it
 * partial or of unknown outcome. Otherwise the message gets a partial-completion prefix and the
 * per-item messages appended.
 */
using System.Linq;
using System.Text.Json;
using RaldeTix.Backends;

namespace RaldeTix.Services;

public static class AceCleanupResults
{
    public static OperationResult ToOperationResult(BackendResult result)
    {
        var data = result.Data is JsonElement element
            ? BackendJson.Deserialize<OperationResult>(element)
            : null;
        // Any non-ok status that has items counts as partial. For example, status "error" with two
        // items gives partial true and success false.
        var partial = result.Status == "partial" || data?.IsPartial == true || result.Status != "ok" && result.Items.Count > 0;
        var unknown = result.PendingRestore || data?.OutcomeUnknown == true;
        // A missing or non-JSON payload does not block success, because Success then defaults to
        // true.
        var success = result.Status == "ok" && !partial && !unknown && (data?.Success ?? true);
        var message = string.IsNullOrWhiteSpace(result.Message)
            ? data?.Message ?? "ACE 清理未返回结果说明。"
            : result.Message;
        if (partial)
        {
            message = "ACE 清理仅部分完成，不能视为已全部清理。\n" + message;
        }
        var completed = result.Items
            .Where(i => !string.IsNullOrWhiteSpace(i.Message))
            .Select(i => i.Message!)
            .ToArray();
        if (!success && completed.Length > 0)
        {
            message += "\n已完成项：" + string.Join("；", completed);
        }
        return new OperationResult
        {
            Success = success,
            IsPartial = partial,
            OutcomeUnknown = unknown,
            Message = message,
            IsSkipped = success && data?.IsSkipped == true,
            RequiresReboot = data?.RequiresReboot == true,
            RequiresLogoff = data?.RequiresLogoff == true,
            RequiresDisplayConfirm = data?.RequiresDisplayConfirm == true
        };
    }
}
