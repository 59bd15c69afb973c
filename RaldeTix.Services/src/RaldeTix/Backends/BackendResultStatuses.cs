using System;
using System.Collections.Generic;

namespace RaldeTix.Backends;

/// <summary>result 帧允许的整体状态（序数比较，仅小写）。</summary>
public static class BackendResultStatuses
{
    /// <summary>
    /// Reuses the item status strings, so overall and per-item statuses spell alike.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        BackendItemStatuses.Ok, BackendItemStatuses.Failed, BackendItemStatuses.Partial, BackendItemStatuses.Cancelled
    };
}
