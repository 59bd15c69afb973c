namespace RaldeTix.Services;

/// <summary>
/// gpu.driver.apply 的参数：批量写入的设置（Value 为 null = 删除覆盖）以及用户是否已在 N 卡设置页确认 ReBAR 驱动版本警告。
/// </summary>
public sealed class NvDriverApplyArgs
{
    public List<NvSettingChangeDto> Changes { get; set; } = [];
    public bool RebarWarningAccepted { get; set; }
}
