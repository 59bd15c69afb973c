/*
 * Defines the records backends use to report progress, per-item outcomes, final results and
 * current status, along with a fixed set of status strings. The BackendResult factory methods fill
 * in the status, supply empty item lists where none are given, and set default flags. Any data
 * object passed to them is turned into a JsonElement using the shared BackendJson serializer
 * options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RaldeTix.Backends
{
    public sealed record BackendProgress(int? Percent, string Message, string Stage);

    public static class BackendItemStatuses
    {
        public const string Ok = "ok";
        public const string Failed = "failed";
        public const string Partial = "partial";
        public const string Cancelled = "cancelled";
        public const string Applied = "applied";
        public const string Rejected = "rejected";
        public const string Restored = "restored";
        public const string Conflict = "conflict";
        public const string Exited = "exited";
        public const string Unknown = "unknown";
        public const string Skipped = "skipped";

        /// <summary>
        /// The comparison is ordinal, so status checks are case-sensitive: "ok" passes IsValid but
        /// "OK" fails.
        /// </summary>
        private static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Ok, Failed, Partial, Cancelled, Applied, Rejected, Restored, Conflict, Exited, Unknown, Skipped
        };

        public static bool IsValid(string status) => All.Contains(status);
    }

    public sealed record BackendResultItem(string Id, string Status, string Message);

    public sealed record BackendResult(
        string Status,
        string Code,
        string Message,
        IReadOnlyList<BackendResultItem> Items,
        bool PendingRestore,
        JsonElement? Data,
        bool RequiresReview = false)
    {
        /// <summary>
        /// Ok always sets RequiresReview to false. A null data argument leaves Data null instead of
        /// serializing to a JSON null value.
        /// </summary>
        public static BackendResult Ok(string code, string message, object? data = null, bool pendingRestore = false)
            => new(BackendItemStatuses.Ok, code, message, Array.Empty<BackendResultItem>(), pendingRestore, data is null ? null : ToElement(data), false);

        /// <summary>
        /// A failed result has no items, no Data and PendingRestore false, and RequiresReview takes
        /// its default of false.
        /// </summary>
        public static BackendResult Failed(string code, string message)
            => new(BackendItemStatuses.Failed, code, message, Array.Empty<BackendResultItem>(), false, null);

        /// <summary>
        /// A null items argument becomes an empty array, so Items is never null here.
        /// </summary>
        public static BackendResult Cancelled(string code, string message, IReadOnlyList<BackendResultItem>? items = null)
            => new(BackendItemStatuses.Cancelled, code, message, items ?? Array.Empty<BackendResultItem>(), false, null);

        /// <summary>
        /// Unlike Ok, RequiresReview defaults to true here, and the given items list is stored as
        /// passed.
        /// </summary>
        public static BackendResult PartialResult(string code, string message, IReadOnlyList<BackendResultItem> items, object? data = null, bool pendingRestore = false, bool requiresReview = true)
            => new(BackendItemStatuses.Partial, code, message, items, pendingRestore, data is null ? null : ToElement(data), requiresReview);

        private static JsonElement ToElement(object data) => JsonSerializer.SerializeToElement(data, BackendJson.SerializerOptions);
    }

    public sealed record BackendStatus(string State, Guid? CurrentRequestId, JsonElement? Data = null);
}
