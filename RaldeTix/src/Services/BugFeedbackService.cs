/*
 * Validates a bug report form, packs it with recent redacted app logs into a size-capped zip, and
 * posts that zip over HTTP. Callers run ValidateFields or Validate first for form errors. Prepare
 * runs Validate again and throws on the first error. Prepare then reads up to three newest log
 * tails, serializes report.json, zips it, and returns the archive plus a text preview. SubmitAsync
 * sends that archive once and maps the status code, Location header and a capped JSON body to a
 * user message. A receipt is returned only when the Location path passes a prefix check.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

public sealed record BugFeedbackValidationIssue(BugFeedbackField Field, string Message);
public sealed record BugFeedbackPackage(Guid RequestId, byte[] Archive, string Preview, int LogCount);
public sealed record BugFeedbackResult(bool Success, string Message, string Receipt = "");

/// <summary>Sends a bounded bug report to the feedback endpoint.</summary>
public static class BugFeedbackService
{
    public const string Endpoint = "https://feedback.example/api/feedback";
    public const int MaximumArchiveBytes = 4 * 1024 * 1024;
    internal const int MaximumLogBytes = 256 * 1024;
    public const int MinimumTitleCharacters = 2;
    public const int MaximumTitleCharacters = 100;
    public const int MinimumDescriptionCharacters = 10;
    public const int MaximumDescriptionCharacters = 8000;
    public static readonly string[] Areas = ["运行库", "内存回收", "帧格", "ACE相关", "着色器", "NVIDIA设置", "进程管理", "自动更新", "其他"];
    /// <summary>
    /// Shared by every default submit. Redirects are off, so a 3xx response comes back to
    /// SubmitAsync as a failure instead of being followed.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>Counts UI characters rather than UTF-16 storage positions, so emoji and CJK ideographs are counted consistently.</summary>
    public static int CharacterCount(string text) => text.Trim().EnumerateRunes().Count();

    /// <summary>
    /// MaxLength stops typing only: pasted or automated text can still carry line breaks, control
    /// and invisible format characters. Single keeps one line of visible text, a line break turning
    /// into a space; Multi keeps the line breaks as "\n" and tabs.
    /// </summary>
    public static string Single(string text) => Visible(text.ReplaceLineEndings(" "), "");
    public static string Multi(string text) => Visible(text.ReplaceLineEndings("\n"), "\n\t");

    /// <summary>
    /// A rune is kept if it is a BMP character listed in kept, or if its category is neither
    /// Control nor Format. For example, a zero-width space (Format) is dropped, and Single drops a
    /// tab while Multi keeps it.
    /// </summary>
    private static string Visible(string text, string kept) => string.Concat(text.EnumerateRunes()
        .Where(r => r.IsBmp && kept.Contains((char)r.Value) || Rune.GetUnicodeCategory(r) is not (System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format))
        .Select(r => r.ToString()));

    /// <summary>
    /// Counts trimmed runes as CharacterCount does; a count of 7 adds the "3 more needed" clause,
    /// and 10 or more ends with a plain full stop.
    /// </summary>
    public static string DescriptionProgress(string text)
    {
        var count = CharacterCount(text);
        return $"已填写 {count}/{MaximumDescriptionCharacters} 字（首尾空白不计）" +
            (count < MinimumDescriptionCharacters ? $"，至少需要 {MinimumDescriptionCharacters} 字，还差 {MinimumDescriptionCharacters - count} 字。" : "。");
    }

    /// <summary>
    /// Collects every problem in field order (title, area, description, contact), so a form can
    /// mark several fields at once; Validate and Prepare use only the first.
    /// </summary>
    public static IReadOnlyList<BugFeedbackValidationIssue> ValidateFields(BugFeedbackInput input)
    {
        var issues = new List<BugFeedbackValidationIssue>();
        var titleCount = CharacterCount(input.Title);
        if (titleCount < MinimumTitleCharacters)
            issues.Add(new(BugFeedbackField.Title, $"问题标题至少需要 {MinimumTitleCharacters} 个字，当前 {titleCount} 个字。请概括遇到的问题。"));
        else if (titleCount > MaximumTitleCharacters)
            issues.Add(new(BugFeedbackField.Title, $"问题标题最多 {MaximumTitleCharacters} 个字，当前 {titleCount} 个字。请缩短标题。"));
        // The area must equal one of the Areas entries exactly; a null or edited value is not
        // found and is reported.
        if (Array.IndexOf(Areas, input.Area) < 0) issues.Add(new(BugFeedbackField.Area, "请选择问题所在模块；不确定时可以选择“其他”。"));
        var descriptionCount = CharacterCount(input.Description);
        if (descriptionCount < MinimumDescriptionCharacters)
            issues.Add(new(BugFeedbackField.Description, $"问题描述至少需要 {MinimumDescriptionCharacters} 个字，当前 {descriptionCount} 个字，还差 {MinimumDescriptionCharacters - descriptionCount} 个字。请补充操作步骤、实际结果和预期结果。"));
        else if (descriptionCount > MaximumDescriptionCharacters)
            issues.Add(new(BugFeedbackField.Description, $"问题描述最多 {MaximumDescriptionCharacters} 个字，当前 {descriptionCount} 个字。请删减后再试。"));
        // Contact is measured in raw UTF-16 length before trimming, unlike the rune counts used
        // for title and description.
        if (input.Contact.Length > 200) issues.Add(new(BugFeedbackField.Contact, "联系方式最多 200 字，请缩短或留空。"));
        return issues;
    }

    public static string Validate(BugFeedbackInput input) =>
        ValidateFields(input).FirstOrDefault()?.Message ?? "";

    public static BugFeedbackPackage Prepare(BugFeedbackInput input) => Prepare(input, Log.LogDirectory);

    /// <summary>
    /// Throws ArgumentException carrying the first validation message, so callers need not validate
    /// separately to stay safe.
    /// </summary>
    internal static BugFeedbackPackage Prepare(BugFeedbackInput input, string logDirectory)
    {
        var validation = Validate(input);
        if (validation.Length > 0) throw new ArgumentException(validation);
        var id = Guid.NewGuid();
        var logs = new List<(string Name, string Text)>();
        var missing = new List<string>();
        if (input.IncludeLogs)
        {
            if (Directory.Exists(logDirectory))
            {
                // Walks from the log folder up to the root; a reparse point at any level aborts
                // the whole Prepare with an IOException, not just the log collection.
                for (var current = new DirectoryInfo(logDirectory); current != null; current = current.Parent)
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("日志目录含链接，请先打开日志文件夹核对。未收集日志。");
                // Takes the three most recently written app_*.log files; ToArray fixes the list
                // before any file is read.
                foreach (var file in new DirectoryInfo(logDirectory).EnumerateFiles("app_*.log", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(static f => f.LastWriteTimeUtc).Take(3).ToArray())
                    try
                    {
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            missing.Add("跳过链接日志文件。");
                            continue;
                        }
                        // Sharing write and delete lets the file be read while the logger still
                        // has it open.
                        using var reader = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                        var length = reader.Length;
                        // Reads only the tail: for a 300 KiB file the read starts at 44 KiB and
                        // fills a 256 KiB buffer.
                        reader.Position = Math.Max(0, length - MaximumLogBytes);
                        // Length is taken once, so bytes added later are not read; if the file
                        // shrinks, Read returns 0 and only offset bytes are decoded.
                        var buffer = new byte[(int)Math.Min(length, MaximumLogBytes)];
                        var offset = 0;
                        while (offset < buffer.Length)
                        {
                            var read = reader.Read(buffer, offset, buffer.Length - offset);
                            if (read == 0) break;
                            offset += read;
                        }
                        // A tail cut mid-character decodes its broken leading bytes as replacement
                        // characters rather than failing.
                        var text = Encoding.UTF8.GetString(buffer, 0, offset);
                        if (length > MaximumLogBytes) text = "[日志过大，仅包含末尾 256 KiB]\n" + text;
                        // Entries are named by collection order (log-01, log-02, …), so original
                        // file names are not sent; text is redacted before it is stored.
                        logs.Add(($"logs/log-{logs.Count + 1:00}.txt", Redact(text)));
                    }
                    catch (IOException) { missing.Add("一份日志无法读取，已跳过。"); }
                    catch (UnauthorizedAccessException) { missing.Add("一份日志无读取权限，已跳过。"); }
            }
            // Also reached when the folder does not exist, so report.json always explains a zero
            // logCount.
            if (logs.Count == 0) missing.Add("未收集到可读取的应用日志，本次只发送问题描述。");
        }
        var report = JsonSerializer.Serialize(new
        {
            schema = 1, requestId = id.ToString("D"), createdAt = DateTime.UtcNow, version = AppVersion.Text,
            os = Environment.OSVersion.VersionString, title = input.Title.Trim(), area = input.Area,
            description = input.Description.Trim(), contact = input.Contact.Trim(), logCount = logs.Count, missing
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposal must
        // finish before ToArray so the zip directory is written.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in new[] { ("report.json", report) }.Concat(logs))
            {
                // UTF-8 without a BOM, so report.json starts directly with "{".
                using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        var archive = stream.ToArray();
        // The limit applies to the compressed archive, after all content has been added.
        if (archive.Length > MaximumArchiveBytes) throw new IOException("反馈包超过 4 MiB，请取消附带日志后重新提交。");
        var logText = logs.Select(l => "\n\n--- " + l.Name + " ---\n" + l.Text).ToArray();
        // The preview holds the same report and log text that were zipped, each log under a "---
        // name ---" header.
        return new BugFeedbackPackage(id, archive, report + string.Concat(logText), logs.Count);
    }

    /// <summary>
    /// Order matters: the exact profile path is replaced first, then any drive:\Users\name path,
    /// then labelled machine and user values, then key-value secrets.
    /// </summary>
    internal static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        // For example "C:/Users/someone/app" becomes "%USERPROFILE%/app"; the name stops at a
        // slash, quote, angle bracket or whitespace.
        text = Regex.Replace(text, @"(?i)[a-z]:[\\/]Users[\\/][^\\/\r\n\s""<>]+", "%USERPROFILE%");
        // Hides each labelled value up to a "·" separator or line end, keeping the label; "用户：x ·
        // y" becomes "用户：[已隐藏] · y".
        text = Regex.Replace(text, @"(?m)(机器：|用户：)[^·\r\n]+", "$1[已隐藏] ");
        // Everything after the separator to line end is hidden, so "token=abc def" becomes
        // "token=[已隐藏]".
        return Regex.Replace(text, @"(?i)(\b(?:access_token|token|password|passwd|secret|api_key|authorization)\b[""']?\s*[:=]\s*)[^\r\n]+", "$1[已隐藏]");
    }
    public static Task<BugFeedbackResult> SubmitAsync(BugFeedbackPackage package, CancellationToken cancellationToken) =>
        SubmitAsync(package, Client, cancellationToken);

    /// <summary>
    /// Takes the client as a parameter so a caller can pass another HttpClient; the public overload
    /// uses the shared one.
    /// </summary>
    internal static async Task<BugFeedbackResult> SubmitAsync(BugFeedbackPackage package, HttpClient client, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        // Sends the same id as requestId in report.json.
        request.Headers.TryAddWithoutValidation("X-Request-Id", package.RequestId.ToString("D"));
        request.Content = new ByteArrayContent(package.Archive);
        request.Content.Headers.ContentType = new("application/zip");
        // ResponseHeadersRead leaves the body unbuffered, which lets the bounded read below cap
        // it.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Created)
        {
            // A 201 counts as success even without a usable receipt; only a Location starting with
            // "/feedback/" is passed back.
            if (response.Headers.Location is not { OriginalString: var receipt }) return new(true, "反馈已提交，但服务未返回回执。");
            if (!receipt.StartsWith("/feedback/", StringComparison.Ordinal)) return new(true, "反馈已提交，但服务返回了异常收据，已隐藏。");
            return new(true, "反馈已提交，谢谢。请保留收据便于跟进。", receipt);
        }
        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) return new(false, "服务要求跳转，请稍后重试。");
        // Read at most a small response body. A misbehaving service must not exhaust memory.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[4096];
        var used = 0;
        while (used < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(used), cancellationToken);
            if (read == 0) break;
            used += read;
        }
        // A non-JSON media type yields an empty string, which JsonDocument.Parse rejects. That
        // JsonException, like one from a body cut at 4096 bytes, is swallowed, leaving box and
        // message null.
        var json = response.Content.Headers.ContentType?.MediaType == "application/json" ? Encoding.UTF8.GetString(buffer, 0, used) : "";
        string? box = null, boxMessage = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("message", out var element) && element.ValueKind == JsonValueKind.String) boxMessage = element.GetString();
            if (document.RootElement.TryGetProperty("box", out element) && element.ValueKind == JsonValueKind.String) box = element.GetString();
        }
        catch (JsonException) { }
        string[] messages = ["反馈包无效，请重新生成。", "提交过快，请稍后再试。", "请求过大或描述过长，请缩短。", "反馈收件箱暂不可用，请再次尝试。", "反馈服务器暂时有问题，请稍后重试。"];
        // Statuses 400–403 map to their offset, 413 to 2, 429 to 1 and any 5xx to 4; for example
        // 503 gives index 4, and 404 gives -1.
        var index = (int)response.StatusCode - 400 is >= 0 and < 4 ? (int)response.StatusCode - 400 : (int)response.StatusCode == 429 ? 1 : (int)response.StatusCode == 413 ? 2 : (int)response.StatusCode >= 500 ? 4 : -1;
        if (index < 0) return new(false, "服务返回未预期的状态，请稍后重试。");
        var safeBox = box?.Trim();
        // "inbox_full" forces the inbox message for any status, while "full" counts only when the
        // status already gave index 3. Any other box value that fails the prefix, length and
        // character checks is cleared to null.
        if (string.Equals(safeBox, "inbox_full", StringComparison.OrdinalIgnoreCase) || (safeBox == "full" && index == 3)) index = 3;
        else if (safeBox != null && (!safeBox.StartsWith("inbox-", StringComparison.Ordinal) || safeBox.Length is <= 8 or > 32 || !safeBox.All(char.IsAsciiLetterOrDigit))) safeBox = null;
        // The inbox case ignores the server message; other cases prefer a non-blank server message
        // over the fixed table entry.
        return new(false, index == 3 && safeBox == null ? "反馈收件箱暂不可用，请再次尝试。" : index == 3 ? $"{safeBox} 暂时无法接收，请再次尝试或改用 QQ 交流群反馈。" :
            string.IsNullOrWhiteSpace(boxMessage) ? messages[index] : boxMessage);
    }
}
