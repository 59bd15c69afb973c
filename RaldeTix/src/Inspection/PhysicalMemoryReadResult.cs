namespace RaldeTix.Inspection;

/// <summary>一次物理内存读取：成功时带读数，失败时 Reading 为 null 并附错误说明。</summary>
public sealed record PhysicalMemoryReadResult(PhysicalMemoryReading? Reading, string Error);
