namespace RaldeTix.ViewModels;

/// <summary>控制面板健康卡片的状态等级。</summary>
internal enum DashboardHealthState
{
    Normal,
    Information,
    Uncertain,
    CheckFailed,
    Warning,
    Abnormal,
    NotApplicable
}
