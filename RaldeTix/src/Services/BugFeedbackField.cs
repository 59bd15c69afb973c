namespace RaldeTix.Services;

/// <summary>反馈表单中可单独提示错误的字段。</summary>
public enum BugFeedbackField
{
    Title,
    Area,
    Description,
    Contact
}
