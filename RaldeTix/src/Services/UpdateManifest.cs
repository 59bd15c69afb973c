using RaldeTix.Updates;

namespace RaldeTix.Services;

/// <summary>一个通道的发布清单：决定通道与版本比较的字段，以及文件替换清单和完整安装包。</summary>
internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string Channel { get; set; } = "";
    /// <summary>The file manifest (FileUpdateManifest) of a patch update, named with its hash.</summary>
    public FileUpdateReference? FileManifest { get; set; }
    /// <summary>The full installer, for the full update and the fallback after a failed patch.</summary>
    public FileUpdateReference? Installer { get; set; }
}
