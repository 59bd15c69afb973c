using System;
using System.Collections.Generic;

namespace RaldeTix.Backends;

/// <summary>一种后端模块的协议规格。</summary>
public sealed record BackendModuleSpec(
    string Id,
    string DisplayName,
    string ExecutableName,
    IReadOnlySet<string> Commands,
    IReadOnlyDictionary<string, TimeSpan> CommandTimeouts,
    TimeSpan DefaultTimeout,
    IReadOnlySet<string> ExitAfterCommands,
    bool Persistent);
