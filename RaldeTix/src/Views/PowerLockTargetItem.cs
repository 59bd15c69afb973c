/*
 * A list item that pairs a display label with a GUID, and ToString returns the label.
 */
using System;

namespace RaldeTix.Views;

public sealed class PowerLockTargetItem
{
    public string Label { get; set; } = string.Empty;
    public string Guid { get; set; } = string.Empty;
    public override string ToString() => Label;
}
