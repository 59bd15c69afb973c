/*
 * Records the state of a system-wide clock precision setting: a saved record of a registry write,
 * a combined readiness status, a Windows 10 driver check, and the arguments for a change.
 * Readiness differs by path: the experimental Windows 10 path needs a verified DPC file or a ready
 * driver, while the other path needs the setting configured and confirmed after a boot.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RaldeTix.Services;

public sealed record PendulumGlobalRecord
{
	public string Id { get; init; } = Guid.NewGuid().ToString("N");
	public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
	/// <summary>
	/// Holds the registry value seen before the write; defaults to (false, 0) when unset.
	/// </summary>
	public PendulumRegistryValue Original { get; init; } = new(false, 0);
	public string WrittenBootId { get; init; } = string.Empty;
	public bool TargetEnabled { get; init; }
	public bool Completed { get; set; }
}

public sealed record PendulumGlobalStatus
{
	public PendulumWin10DriverStatus? Win10Driver { get; init; }
	public DpcPendulumStatus? Win10Dpc { get; init; }
	public bool ExperimentalWindows10 { get; init; }
	public string PlatformId { get; init; } = string.Empty;
	public string ClockEnvironmentRevision { get; init; } = string.Empty;
	public bool Supported { get; init; }
	public bool Readable { get; init; }
	public bool Configured { get; init; }
	public bool BootConfirmed { get; init; }
	public bool NeedsRegistration { get; init; }
	public bool PendingRecovery { get; init; }
	/// <summary>
	/// Applies only off the Windows 10 path, so Configured true with BootConfirmed false gives
	/// true.
	/// </summary>
	public bool RequiresRestart => !ExperimentalWindows10 && Configured && !BootConfirmed;
	/// <summary>
	/// A pending recovery makes Ready false on either path.
	/// </summary>
	public bool Ready => Supported && Readable
		&& (ExperimentalWindows10 ? (Win10Dpc?.FileVerified == true || Win10Driver?.Ready == true) : Configured && BootConfirmed)
		&& !PendingRecovery;
	public string BootId { get; init; } = string.Empty;
	public string Fingerprint { get; init; } = string.Empty;
	public string Message { get; init; } = "尚未核对全局生效精度。";
}

public sealed record PendulumWin10DriverStatus
{
	public bool Readable { get; init; }
	public bool TestSigningEnabled { get; init; }
	public bool DriverRegistered { get; init; }
	public bool DriverRunning { get; init; }
	public bool DriverIdentityVerified { get; init; }
	/// <summary>
	/// Ready is true only when all five checks pass.
	/// </summary>
	public bool Ready => Readable && TestSigningEnabled && DriverRegistered && DriverRunning && DriverIdentityVerified;
	public string Message { get; init; } = "尚未核对测试签名模式和自研驱动。";
}

public sealed record PendulumGlobalArgs(bool Enabled, string Fingerprint);
