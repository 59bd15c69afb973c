namespace RaldeTix.Services;

/// <summary>自启动登记的系统接口：阻断条件、发现、读取、移除和按备份重建。</summary>
public interface IStartupItemEnvironment
{
    string? Blocker();
    IReadOnlyList<StartupItemOriginal> Discover();
    StartupItemOriginal? Read(StartupItemScope scope, string name);
    void Remove(StartupItemOriginal original);
    void Create(StartupItemOriginal original);
}
