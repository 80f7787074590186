/*
 * Decides whether business features may run by checking a stored signed license against the
 * product, the device and a trusted time reading. LicenseAccessService reads a LicenseSnapshot
 * from the store and hands its envelope to an ILicenseVerifier, such as RsaLicenseVerifier, which
 * parses and signature-checks it into LicenseClaims. The service then compares the claims with its
 * product id, the device digest and trusted time. Only after all of these checks pass does it ask
 * the store to advance its time checkpoints, and only a Written result grants access. Denials come
 * back as a LicenseDecision carrying a specific LicenseReason rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CadRoadReferenceCenterline.Licensing
{
	public sealed class LicenseAccessService
	{
		/// <summary>
		/// product is the id that the claims must match ordinally. The other five dependencies are
		/// all required, and the constructor rejects any null.
		/// </summary>
		private readonly string product;
		private readonly ILicenseVerifier verifier;
		private readonly IUtcClock clock;
		private readonly ITrustedTimeSource time;
		private readonly IDeviceDigestSource device;
		private readonly ILicenseStore store;
		/// <summary>
		/// productId must pass the same identifier rule used for envelope fields. Any failed check
		/// throws one ArgumentException that does not name the bad argument.
		/// </summary>
		public LicenseAccessService(string productId, ILicenseVerifier verifier, IUtcClock clock, ITrustedTimeSource time, IDeviceDigestSource device, ILicenseStore store)
		{
			if (!RsaLicenseVerifier.IsIdentifier(productId) || verifier == null || clock == null || time == null || device == null || store == null) throw new ArgumentException("Complete licensing dependencies are required.");
			product = productId; this.verifier = verifier; this.clock = clock; this.time = time; this.device = device; this.store = store;
		}
		/// <summary>
		/// Any exception from a dependency or from the checks becomes a DependencyFailure denial,
		/// so callers of this method never see an exception.
		/// </summary>
		public LicenseDecision EvaluateBusiness()
		{
			try { return EvaluateLocal(); }
			catch (Exception) { return Deny(LicenseReason.DependencyFailure); }
		}
		/// <summary>
		/// The checks run in a fixed order: storage, verification, product, audience, device,
		/// checkpoints, system clock, trusted time, validity window, and finally the checkpoint
		/// write. The first failure decides the reason.
		/// </summary>
		private LicenseDecision EvaluateLocal()
		{
			// A null snapshot is treated the same as corrupt storage.
			LicenseSnapshot local = store.Read(); if (local == null) return Deny(LicenseReason.StorageCorrupt);
			if (local.Status == LicenseStoreStatus.Missing) return Deny(LicenseReason.Unactivated);
			if (local.Status == LicenseStoreStatus.AccessDenied) return Deny(LicenseReason.StorageDenied);
			// Any status other than Ready, or any schema other than 1, counts as corrupt.
			if (local.Status != LicenseStoreStatus.Ready || local.SchemaVersion != 1) return Deny(LicenseReason.StorageCorrupt);

			LicenseClaims claims; LicenseReason verified;
			// If the verifier fails but reports an allowing reason, that reason is mapped to
			// InvalidLicense, so a failed verification can never yield an allowing decision.
			if (!verifier.Verify(local.Envelope, out claims, out verified)) return Deny(verified == LicenseReason.TrialActive || verified == LicenseReason.PaidActive ? LicenseReason.InvalidLicense : verified);
			if (claims == null) return Deny(LicenseReason.InvalidLicense);
			if (!string.Equals(claims.ProductId, product, StringComparison.Ordinal)) return Deny(LicenseReason.WrongProduct);
			// The verifier also accepts TestOnly envelopes; this check denies them.
			if (claims.Audience != "Production") return Deny(LicenseReason.TestOnly);
			// A device reading that is not 64 lowercase hex characters counts as a wrong device,
			// just like a digest mismatch.
			string actualDevice = device.ReadDigest(); if (!RsaLicenseVerifier.IsDigest(actualDevice) || !string.Equals(claims.DeviceDigest, actualDevice, StringComparison.Ordinal)) return Deny(LicenseReason.WrongDevice);

			// The checkpoints must be present, nonzero and of UTC kind. If any is absent, the
			// result is RecoveryRequired rather than a fresh start.
			if (string.IsNullOrEmpty(local.Revision) || local.LastLocalUtc.Kind != DateTimeKind.Utc || local.LastTrustedUtc.Kind != DateTimeKind.Utc || local.LastLocalUtc.Ticks == 0 || local.LastTrustedUtc.Ticks == 0) return Deny(LicenseReason.RecoveryRequired);
			DateTime system = clock.UtcNow; if (system.Kind != DateTimeKind.Utc) return Deny(LicenseReason.TrustedTimeRequired);
			// A system clock behind the last recorded local time means rollback. For example, a
			// last local time of 10:00 and a current time of 09:59 gives ClockRollback.
			if (system < local.LastLocalUtc) return Deny(LicenseReason.ClockRollback);
			// A timeout gets its own reason. A null reading, any other status, or a non-UTC value
			// becomes TrustedTimeUnavailable.
			TrustedTimeReading proof = time.Read(); if (proof == null || proof.Status != TrustedTimeStatus.Available || proof.UtcNow.Kind != DateTimeKind.Utc) return Deny(proof != null && proof.Status == TrustedTimeStatus.Timeout ? LicenseReason.TrustedTimeTimeout : LicenseReason.TrustedTimeUnavailable);
			if (proof.UtcNow < local.LastTrustedUtc) return Deny(LicenseReason.ClockRollback);
			// The validity window is judged by trusted time, not the system clock. It is
			// half-open: ActivatedUtc is inclusive and ExpiresUtc is exclusive.
			if (proof.UtcNow < claims.ActivatedUtc) return Deny(LicenseReason.NotYetValid);
			if (proof.UtcNow >= claims.ExpiresUtc) return Deny(LicenseReason.Expired);
			// The revision read at the start is passed back with both new times. A Conflict,
			// denied or unknown write result refuses access even though every license check
			// passed.
			switch (store.TryAdvance(local.Revision, system, proof.UtcNow))
			{
				// Kind "Trial" maps to TrialActive; any other kind maps to PaidActive.
				case CheckpointWriteStatus.Written: return new LicenseDecision(claims.Kind == "Trial" ? LicenseReason.TrialActive : LicenseReason.PaidActive);
				case CheckpointWriteStatus.AccessDenied: return Deny(LicenseReason.StorageDenied);
				case CheckpointWriteStatus.Conflict: return Deny(LicenseReason.StorageConflict);
				default: return Deny(LicenseReason.StorageCorrupt);
			}
		}
		private static LicenseDecision Deny(LicenseReason reason) { return new LicenseDecision(reason); }
	}
	/// <summary>
	/// AllowsBusiness is derived from Reason: only TrialActive and PaidActive allow.
	/// </summary>
	public sealed class LicenseDecision
	{
		public LicenseReason Reason { get; private set; }
		public bool AllowsBusiness { get { return Reason == LicenseReason.TrialActive || Reason == LicenseReason.PaidActive; } }
		internal LicenseDecision(LicenseReason reason) { Reason = reason; }
	}
	/// <summary>
	/// Holds the fields of a verified envelope. The constructor is internal, so these are only
	/// built inside the assembly, by the verifier.
	/// </summary>
	public sealed class LicenseClaims
	{
		public string ProductId { get; private set; }
		public string LicenseId { get; private set; }
		public string Kind { get; private set; }
		public string Audience { get; private set; }
		public string DeviceDigest { get; private set; }
		public DateTime ActivatedUtc { get; private set; }
		public DateTime ExpiresUtc { get; private set; }
		internal LicenseClaims(string product, string id, string kind, string audience, string device, DateTime start, DateTime end) { ProductId = product; LicenseId = id; Kind = kind; Audience = audience; DeviceDigest = device; ActivatedUtc = start; ExpiresUtc = end; }
	}
	public sealed class TrustedTimeReading
	{
		public TrustedTimeStatus Status { get; private set; }
		public DateTime UtcNow { get; private set; }
		public TrustedTimeReading(TrustedTimeStatus status, DateTime utcNow) { Status = status; UtcNow = utcNow; }
	}
	/// <summary>
	/// Holds raw store contents without validation. EvaluateLocal checks the status, schema,
	/// revision and UTC kinds.
	/// </summary>
	public sealed class LicenseSnapshot
	{
		public LicenseStoreStatus Status { get; private set; }
		public int SchemaVersion { get; private set; }
		public string Revision { get; private set; }
		public string Envelope { get; private set; }
		public DateTime LastLocalUtc { get; private set; }
		public DateTime LastTrustedUtc { get; private set; }
		public LicenseSnapshot(LicenseStoreStatus status, int schema, string revision, string envelope, DateTime local, DateTime trusted) { Status = status; SchemaVersion = schema; Revision = revision; Envelope = envelope; LastLocalUtc = local; LastTrustedUtc = trusted; }
	}
	public sealed class IssuanceRequest
	{
		public string ProductId { get; private set; }
		public string DeviceDigest { get; private set; }
		public string RequestId { get; private set; }
		public IssuanceRequest(string productId, string deviceDigest, string requestId) { ProductId = productId; DeviceDigest = deviceDigest; RequestId = requestId; }
	}
	public sealed class IssuanceResponse
	{
		public IssuanceStatus Status { get; private set; }
		public string SignedEnvelope { get; private set; }
		public IssuanceResponse(IssuanceStatus status, string signedEnvelope) { Status = status; SignedEnvelope = signedEnvelope; }
	}
	/// <summary>
	/// An envelope is two standard Base64 segments joined by '.'. The first is a payload of 12
	/// '|'-separated printable ASCII fields, and the second is an RSA signature over the payload's
	/// SHA-256 hash, checked with one of the named public keys.
	/// </summary>
	public sealed class RsaLicenseVerifier : ILicenseVerifier
	{
		public const string Algorithm = "RSA-SHA256-PKCS1";
		public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
		/// <summary>
		/// This limit applies to the whole envelope string and is checked before any splitting or
		/// decoding.
		/// </summary>
		public const int MaximumEnvelopeLength = 4096;
		/// <summary>
		/// Keys are indexed by the key id in payload field 3, compared ordinally.
		/// </summary>
		private readonly Dictionary<string, RSAParameters> keys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
		public RsaLicenseVerifier(IDictionary<string, RSAParameters> publicKeys)
		{
			// More than 16 keys is rejected. An empty set is allowed, but then every envelope that
			// reaches the key lookup fails with UnknownKey.
			if (publicKeys == null || publicKeys.Count > 16) throw new ArgumentException("Invalid public key set.");
			foreach (KeyValuePair<string,RSAParameters> item in publicKeys)
			{
				RSAParameters p = item.Value;
				// Only public keys are accepted: a modulus of 256, 384 or 512 bytes with the top
				// bit of its first byte set, exponent bytes exactly 01 00 01, and no private
				// components.
				if (!IsIdentifier(item.Key) || p.Modulus == null || (p.Modulus.Length != 256 && p.Modulus.Length != 384 && p.Modulus.Length != 512) || (p.Modulus[0] & 0x80) == 0 || p.Exponent == null || p.Exponent.Length != 3 || p.Exponent[0] != 1 || p.Exponent[1] != 0 || p.Exponent[2] != 1 || p.D != null || p.P != null || p.Q != null || p.DP != null || p.DQ != null || p.InverseQ != null) throw new ArgumentException("Only public RSA 2048/3072/4096 keys with exponent 65537 are accepted.");
				// Only the modulus and exponent are cloned, so later changes to the caller's
				// arrays cannot alter the stored keys.
				keys.Add(item.Key, new RSAParameters { Modulus = (byte[])p.Modulus.Clone(), Exponent = (byte[])p.Exponent.Clone() });
			}
		}
		public bool Verify(string envelope, out LicenseClaims claims, out LicenseReason failure)
		{
			// On every false return, claims stays null. The failure reason stays InvalidLicense
			// unless a format, algorithm, key or signature check sets a narrower reason.
			claims = null; failure = LicenseReason.InvalidLicense;
			if (string.IsNullOrEmpty(envelope) || envelope.Length > MaximumEnvelopeLength) return false;
			try
			{
				string[] segments = envelope.Split('.'); if (segments.Length != 2) return false;
				byte[] payload = Convert.FromBase64String(segments[0]); byte[] signature = Convert.FromBase64String(segments[1]);
				// Re-encoding both parts and comparing them with the input rejects any
				// non-canonical Base64, such as embedded whitespace. The 256–512 byte signature
				// range spans the accepted modulus sizes.
				if (payload.Length == 0 || payload.Length > 1024 || signature.Length < 256 || signature.Length > 512 || Convert.ToBase64String(payload) != segments[0] || Convert.ToBase64String(signature) != segments[1]) return false;
				// Allowing only bytes 33 to 126 keeps the ASCII decode lossless and keeps spaces
				// out of the fields.
				for (int i = 0; i < payload.Length; i++) if (payload[i] < 33 || payload[i] > 126) return false;
				string[] f = Encoding.ASCII.GetString(payload).Split('|'); if (f.Length != 12) return false;
				if (f[0] != "CADLIC1") { failure = LicenseReason.UnsupportedFormat; return false; }
				if (f[2] != Algorithm) { failure = LicenseReason.UnknownAlgorithm; return false; }
				RSAParameters key; if (!keys.TryGetValue(f[3], out key)) { failure = LicenseReason.UnknownKey; return false; }
				DateTime start, end;
				// These field checks report plain InvalidLicense. The end time must be strictly
				// after the start time.
				if (!IsIdentifier(f[1]) || !IsIdentifier(f[11]) || (f[4] != "Trial" && f[4] != "Paid") || f[7] != "DeviceSha256V1" || !IsDigest(f[8]) || (f[9] != "Production" && f[9] != "TestOnly") || f[10] != "Full" || !ParseUtc(f[5], out start) || !ParseUtc(f[6], out end) || end <= start) return false;
				// A trial must span exactly 14 days to the tick: a start at 08:00:00 needs an end
				// 14 days later at 08:00:00, and one second off fails.
				if (f[4] == "Trial" && end.Ticks - start.Ticks != TimeSpan.FromDays(14).Ticks) return false;
				// The signature must be exactly as long as the chosen key's modulus.
				if (signature.Length != key.Modulus.Length) return false;
				// PersistKeyInCsp is set to false so that the imported key is not kept in the
				// provider's key container.
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
				{ rsa.PersistKeyInCsp = false; rsa.ImportParameters(key); if (!rsa.VerifyHash(sha.ComputeHash(payload), Sha256Oid, signature)) { failure = LicenseReason.InvalidSignature; return false; } }
				// Claims take field 1 as the product, 11 as the license id, 4 as the kind, 9 as
				// the audience and 8 as the device digest.
				claims = new LicenseClaims(f[1], f[11], f[4], f[9], f[8], start, end); return true;
			}
			catch (FormatException) { return false; }
			catch (CryptographicException) { failure = LicenseReason.InvalidSignature; return false; }
			catch (ArgumentException) { return false; }
		}
		/// <summary>
		/// Accepts only the compact form yyyyMMddTHHmmssZ, read as UTC and returned with Kind Utc.
		/// </summary>
		private static bool ParseUtc(string s, out DateTime value) { return DateTime.TryParseExact(s, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value); }
		/// <summary>
		/// Requires 1 to 64 ASCII letters, digits, '_' or '-'. Null and empty fail.
		/// </summary>
		internal static bool IsIdentifier(string s) { if (string.IsNullOrEmpty(s) || s.Length > 64) return false; foreach (char c in s) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-')) return false; return true; }
		/// <summary>
		/// Requires exactly 64 lowercase hex characters; uppercase is rejected.
		/// </summary>
		internal static bool IsDigest(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
	}
}
