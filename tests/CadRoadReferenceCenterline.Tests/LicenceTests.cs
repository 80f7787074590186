/*
 * Checks that LicenseAccessService.EvaluateBusiness denies business use and names the right reason
 * for each fault in the stored licence or its envelope. The fakes are hand-written: a store, a
 * clock, a trusted-time source and a device-digest source, together with a verifier that holds no
 * keys. Every evaluation runs at one fixed UTC instant with one fixed 64-character device digest,
 * so only the store's content changes between cases.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CadRoadReferenceCenterline.Licensing;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    /// <summary>The licence service's refusals only: no key, store or time source of the product is made here.</summary>
    public class LicenceTests
    {
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Serves both as the digest the device reports and as the device field of the test
        /// envelope, so the two always agree.
        /// </summary>
        private static readonly string Device = new string('a', 64);

        [Fact]
        public void EachFaultInTheStoreOrTheEnvelopeIsRefused()
        {
            // With an empty key table no licence can pass, so every case is a refusal. The cases
            // run from store status through schema and read failure to the envelope's shape,
            // format tag and key id.
            var noKeys = new RsaLicenseVerifier(new Dictionary<string, RSAParameters>());
            Assert.Equal(LicenseReason.Unactivated, Evaluate(noKeys, new Store(LicenseStoreStatus.Missing, 1, "e")));
            Assert.Equal(LicenseReason.StorageDenied, Evaluate(noKeys, new Store(LicenseStoreStatus.AccessDenied, 1, "e")));
            // Schema 2 with a Ready status is reported as corrupt storage, not as an unsupported
            // format.
            Assert.Equal(LicenseReason.StorageCorrupt, Evaluate(noKeys, new Store(LicenseStoreStatus.Ready, 2, "e")));
            // Throws makes Read raise IOException, which the service reports as a dependency
            // failure instead of letting it escape.
            Assert.Equal(LicenseReason.DependencyFailure, Evaluate(noKeys, new Store(LicenseStoreStatus.Ready, 1, null) { Throws = true }));
            Assert.Equal(LicenseReason.InvalidLicense, Evaluate(noKeys, new Store(LicenseStoreStatus.Ready, 1, "not-a-licence")));
            Assert.Equal(LicenseReason.UnsupportedFormat, Evaluate(noKeys, new Store(LicenseStoreStatus.Ready, 1, Envelope("CADLIC2"))));
            // A well-formed CADLIC1 envelope gets as far as the key check, where key id k1 is
            // absent from the empty table.
            Assert.Equal(LicenseReason.UnknownKey, Evaluate(noKeys, new Store(LicenseStoreStatus.Ready, 1, Envelope("CADLIC1"))));
            // The constructor itself rejects a product id containing a space and an exclamation
            // mark.
            Assert.Throws<ArgumentException>(() => new LicenseAccessService("bad id!", noKeys, new Clock(), new Time(TrustedTimeStatus.Available, Now), new Digest(), new Store(LicenseStoreStatus.Missing, 1, "")));
        }

        private static LicenseReason Evaluate(ILicenseVerifier verifier, Store store, Time time = null)
        {
            // Each call builds a fresh service for product ROADCAD, and every decision must deny
            // business before its reason is returned.
            LicenseDecision decision = new LicenseAccessService("ROADCAD", verifier, new Clock(), time ?? new Time(TrustedTimeStatus.Available, Now), new Digest(), store).EvaluateBusiness();
            Assert.False(decision.AllowsBusiness);
            return decision.Reason;
        }

        private static string Envelope(string format)
        {
            // Pipe-separated payload whose first field is the format tag under test, and whose
            // product and device fields match the service and Digest.
            string payload = format + "|ROADCAD|RSA-SHA256-PKCS1|k1|Paid|20260101T000000Z|20270101T000000Z|DeviceSha256V1|" + Device + "|Production|Full|L1";
            // Base64 payload, a dot, then a base64 block of 256 bytes in the signature position.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(payload)) + "." + Convert.ToBase64String(new byte[256]);
        }

        private sealed class Store : ILicenseStore
        {
            private readonly LicenseStoreStatus _status;
            private readonly int _schema;
            private readonly string _envelope;
            public Store(LicenseStoreStatus status, int schema, string envelope) { _status = status; _schema = schema; _envelope = envelope; }
            public bool Throws;
            public DateTime LastLocal = Now.AddDays(-1);
            public CheckpointWriteStatus Advance = CheckpointWriteStatus.Written;
            /// <summary>
            /// Each snapshot carries revision r1 and checkpoint times one day before Now.
            /// </summary>
            public LicenseSnapshot Read() => Throws ? throw new System.IO.IOException("locked") : new LicenseSnapshot(_status, _schema, "r1", _envelope, LastLocal, Now.AddDays(-1));
            /// <summary>
            /// Returns whatever Advance is set to and ignores its arguments.
            /// </summary>
            public CheckpointWriteStatus TryAdvance(string expectedRevision, DateTime localUtc, DateTime trustedUtc) => Advance;
        }

        private sealed class Clock : IUtcClock { public DateTime UtcNow => Now; }

        private sealed class Time : ITrustedTimeSource
        {
            private readonly TrustedTimeReading _reading;
            public Time(TrustedTimeStatus status, DateTime now) { _reading = new TrustedTimeReading(status, now); }
            public TrustedTimeReading Read() => _reading;
        }

        private sealed class Digest : IDeviceDigestSource { public string ReadDigest() => Device; }
    }
}
