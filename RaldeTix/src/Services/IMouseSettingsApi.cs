using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>鼠标加速运行参数的读取与写入；persist 时同时写入用户配置。</summary>
internal interface IMouseSettingsApi
{
    MouseParameters Read();
    void Write(MouseParameters parameters, bool persist);
}
