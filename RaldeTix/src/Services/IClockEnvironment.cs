namespace RaldeTix.Services;

/// <summary>计时源与 HPET 修改所用的系统接口：阻断条件、读取、BCD 写入和设备启停。</summary>
internal interface IClockEnvironment
{
    string? Blocker(bool restoring);
    ClockEnvironmentSystem Read();
    void WriteSource(string entryId, string key, string value);
    void SetDevice(string id, string identity, bool disabled);
}
