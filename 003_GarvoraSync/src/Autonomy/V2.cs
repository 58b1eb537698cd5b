/*
 * Holds the pinned constants of the autonomy v2 profile: the audience, two signature algorithm
 * names, a JOSE typ header value for each token kind, a local issuer, and size, time and freshness
 * limits.
 */
using System.Text.Json;

namespace Garvora.Sync.Autonomy
{
    /// <summary>Autonomy v2 profile constants — pinned. A change to any of these is a new protocol version.</summary>
    public static class V2
    {
        /// <summary>
        /// Because these are const, their values are copied into calling assemblies at compile
        /// time, so those assemblies must be rebuilt after a change.
        /// </summary>
        public const string Aud = "pos-autonomy-v2";
        public const string AlgEdDsa = "EdDSA";
        public const string AlgEs256 = "ES256";
        /// <summary>
        /// 65,536 is 64 × 1024.
        /// </summary>
        public const int MaxJwsSize = 65536;

        // JOSE typ strings (single source of truth)
        public const string TypDevice = "garvora-pos-device-v2+jwt";
        public const string TypPolicy = "garvora-pos-policy-v2+jwt";
        public const string TypTrust = "garvora-pos-trust-v2+jwt";
        public const string TypRevocation = "garvora-pos-revocation-v2+jwt";
        public const string TypCommand = "garvora-pos-cmd-v2+jws";
        public const string TypPop = "garvora-pos-pop-v2+jws";
        public const string TypGrant = "garvora-pos-grant-v2+jwt";
        public const string TypDelegated = "garvora-pos-delegated-v2+jwt";
        public const string TypRoster = "garvora-pos-roster-v2+jwt";
        public const string TypPin = "garvora-pos-pin-v2+jwt";
        public const string TypPinDelegated = "garvora-pos-pin-delegated-v2+jwt";
        public const string TypStaffOp = "garvora-pos-staffop-v2+jws";

        public const string IssLocal = "garvora:local";
        public const long MinPinKdf = 100_000;
        /// <summary>
        /// 86,400 is 24 × 60 × 60.
        /// </summary>
        public const long Day = 86_400;
        /// <summary>
        /// 31,536,000 is 365 × Day; MaxT holds the same value.
        /// </summary>
        public const long MaxL = 31_536_000;
        public const long MaxT = 31_536_000;

        // Freshness windows (v2)
        public const long LegacyMaxDays = 180;
        /// <summary>
        /// These two limits are counted in days, not in Day units.
        /// </summary>
        public const long AutonomyMaxDays = 365;
        /// <summary>
        /// 120,000 milliseconds is two minutes.
        /// </summary>
        public const long SkewMs = 120_000;
    }
}
