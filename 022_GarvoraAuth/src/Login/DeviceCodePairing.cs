using Garvora.Core.Config;
using System;
using System.Collections.Generic;

namespace Garvora.Auth.Login
{
    /// <summary>
    /// An active device-code pairing session, returned by
    /// <see cref="LoginClient.StartDeviceCodeAsync"/>.
    /// Show <see cref="UserCodeDisplay"/> prominently as the primary affordance, render
    /// <see cref="VerificationUriComplete"/> as a QR code, and expose
    /// <see cref="VerificationUri"/> plus <see cref="UserCode"/> as fallback text. Then call
    /// <see cref="LoginClient.PollDeviceCodeAsync"/>.
    /// The poll credential is process-local: persist <see cref="PairingId"/> if you need to
    /// resume app UI, but do not write <c>poll_secret</c> to logs, UI, local storage, or
    /// browser history. Call <see cref="Forget"/> to discard the local credentials.
    /// </summary>
    public sealed class DeviceCodePairing
    {
        /// <summary>
        /// Internal so that pairings come only from the login client, which alone holds the poll
        /// secret and PKCE verifier this object carries.
        /// </summary>
        internal DeviceCodePairing(
            BrandInfo brand,
            string pairingId,
            string userCode,
            string userCodeDisplay,
            string verificationUri,
            string verificationUriComplete,
            int interval,
            int expiresIn,
            DateTimeOffset expiresAt,
            IReadOnlyList<string> @as,
            string pollSecret,
            string codeVerifier)
        {
            // ToString reads Brand.Domain, so a null brand here would make ToString throw.
            Brand = brand;
            PairingId = pairingId;
            UserCode = userCode;
            UserCodeDisplay = userCodeDisplay;
            VerificationUri = verificationUri;
            VerificationUriComplete = verificationUriComplete;
            Interval = interval;
            ExpiresIn = expiresIn;
            // ExpiresAt is passed in, not computed from ExpiresIn here, so the two are only as
            // consistent as the caller made them; for example, a start at 12:00:00 with ExpiresIn
            // 600 should give 12:10:00.
            ExpiresAt = expiresAt;
            // The list is stored as given, not copied, so it is the same list instance the caller
            // passed in.
            As = @as;
            PollSecret = pollSecret;
            CodeVerifier = codeVerifier;
        }

        /// <summary>The brand this pairing targets.</summary>
        public BrandInfo Brand { get; }

        /// <summary>Identifies the pairing to the website and to polling.</summary>
        public string PairingId { get; }

        /// <summary>Raw display code.</summary>
        public string UserCode { get; }

        /// <summary>
        /// Human enrollment text, usually <c>ABCD-EFGH</c>. It is display-only.
        /// </summary>
        public string UserCodeDisplay { get; }

        /// <summary>Base verification URL without the user code.</summary>
        public string VerificationUri { get; }

        /// <summary>
        /// Verification URL that includes the code, suitable for a QR code.
        /// </summary>
        public string VerificationUriComplete { get; }

        /// <summary>Minimum polling cadence, in seconds.</summary>
        public int Interval { get; }

        /// <summary>Lifetime of the pairing, in seconds.</summary>
        public int ExpiresIn { get; }

        /// <summary>Deadline derived from <see cref="ExpiresIn"/> at start time.</summary>
        public DateTimeOffset ExpiresAt { get; }

        /// <summary>
        /// Identity scopes this pairing requested in <see cref="DeviceCodeRequest.As"/>.
        /// </summary>
        public IReadOnlyList<string> As { get; }

        // Poll credential and PKCE verifier. Process-local only; cleared via Forget().
        internal string? PollSecret { get; private set; }
        /// <summary>
        /// Nullable only so Forget can clear it; the constructor always sets a non-null value, so
        /// null here means Forget already ran.
        /// </summary>
        internal string? CodeVerifier { get; private set; }

        /// <summary>
        /// Discards the local poll credential and PKCE verifier.
        /// </summary>
        public void Forget()
        {
            // Nulling both fields drops this object's references only; a poll started after Forget
            // finds PollSecret and CodeVerifier null. Calling Forget again is harmless.
            PollSecret = null;
            CodeVerifier = null;
        }

        /// <summary>Returns a concise, secret-free client-pairing summary.</summary>
        public override string ToString() =>
            $"DeviceCodePairing({Brand.Domain}, expiresAt={ExpiresAt:O})";
    }
}
