/*
 * Memory byte counts, valid when total is positive and available does not exceed it.
 */
namespace RaldeTix.Inspection;

public readonly record struct PhysicalMemoryReading(ulong TotalBytes, ulong AvailableBytes)
{
    public bool IsValid => TotalBytes > 0 && AvailableBytes <= TotalBytes;
}
