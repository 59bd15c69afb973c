/*
 * Parses a JSON worker status file into a state and detail pair, and turns a status, exit code and
 * standard error into one failure message.
 */
using System.Text.Json;

namespace RaldeTix.Updates;

public sealed record FileWorkerStatus(string State, string Detail)
{
    public static FileWorkerStatus Read(string path)
    {
        // The read share flags let the writer keep the file open, overwrite it or delete it while
        // it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var document = JsonDocument.Parse(stream);
        // A missing "state" or "detail" property throws, while a JSON null becomes an empty
        // string.
        return new(document.RootElement.GetProperty("state").GetString() ?? "", document.RootElement.GetProperty("detail").GetString() ?? "");
    }

    public static string Failure(FileWorkerStatus? status, int exitCode, string standardError)
    {
        // A "Failed" state with a non-blank detail takes priority over the exit code and standard
        // error.
        if (status?.State == "Failed" && !string.IsNullOrWhiteSpace(status.Detail)) return status.Detail;
        var error = standardError.Trim();
        // Overlong standard error is cut to its first 16,000 characters.
        if (error.Length > 16_000) error = error[..16_000];
        return $"独立更新器退出（退出码 {exitCode}，状态 {status?.State ?? "未报告"}）" + (error.Length > 0 ? "：" + error : "；未完成安全交接，请查看本次会话的 handover.txt。");
    }
}
