using System;

namespace CadRoadReferenceCenterline.Licensing
{
	public interface ILicenseVerifier
	{
		bool Verify(string envelope, out LicenseClaims claims, out LicenseReason failure);
	}

	/// <summary>The system clock; UtcNow is of kind Utc.</summary>
	public interface IUtcClock
	{
		DateTime UtcNow { get; }
	}

	public interface ITrustedTimeSource
	{
		TrustedTimeReading Read();
	}

	/// <summary>The device digest: 64 lowercase hex characters (DeviceSha256V1).</summary>
	public interface IDeviceDigestSource
	{
		string ReadDigest();
	}

	/// <summary>The stored licence and its time checkpoint; TryAdvance is a compare-and-swap on the revision.</summary>
	public interface ILicenseStore
	{
		LicenseSnapshot Read();
		CheckpointWriteStatus TryAdvance(string expectedRevision, DateTime localUtc, DateTime trustedUtc);
	}

	public enum LicenseReason
	{
		DependencyFailure,
		StorageCorrupt,
		Unactivated,
		StorageDenied,
		StorageConflict,
		InvalidLicense,
		UnsupportedFormat,
		UnknownAlgorithm,
		UnknownKey,
		InvalidSignature,
		WrongProduct,
		TestOnly,
		WrongDevice,
		RecoveryRequired,
		TrustedTimeRequired,
		TrustedTimeTimeout,
		TrustedTimeUnavailable,
		ClockRollback,
		NotYetValid,
		Expired,
		TrialActive,
		PaidActive
	}

	public enum LicenseStoreStatus
	{
		Missing,
		AccessDenied,
		Ready
	}

	public enum TrustedTimeStatus
	{
		Available,
		Timeout
	}

	public enum CheckpointWriteStatus
	{
		Written,
		AccessDenied,
		Conflict
	}

	public enum IssuanceStatus
	{
	}
}
