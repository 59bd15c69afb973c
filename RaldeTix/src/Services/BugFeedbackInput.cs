using System.IO.Compression;
using System.Management;
using System.Text.Encodings.Web;

namespace RaldeTix.Services;

/// <summary>本地反馈包输入。</summary>
public sealed record BugFeedbackInput(string Title, string Area, string Description, string Contact, bool IncludeLogs);
