using System;

namespace Garvora.Auth.Login
{
    /// <summary>
    /// Outcome of <see cref="LoginClient.StartDeviceCodeAsync"/>: the pairing was
    /// <see cref="Started"/>, <see cref="RateLimited"/>, <see cref="Unavailable"/>,
    /// or <see cref="Failed"/>.
    /// </summary>
    public abstract record DeviceCodeStartResult
    {
        /// <summary>The pairing session was created.</summary>
        public sealed record Started(DeviceCodePairing Pairing) : DeviceCodeStartResult;

        /// <summary>
        /// The request was rate limited and not accepted. Retry after
        /// <paramref name="RetryAfter"/> elapses, when given.
        /// </summary>
        public sealed record RateLimited(TimeSpan? RetryAfter) : DeviceCodeStartResult;

        /// <summary>
        /// The pairing could not be opened because the service is unavailable or the
        /// transport failed. Surface a retry affordance.
        /// </summary>
        public sealed record Unavailable(string Error) : DeviceCodeStartResult;

        /// <summary>
        /// Any other non-success response or malformed pairing payload, with its status
        /// and error text.
        /// </summary>
        public sealed record Failed(int Status, string Error) : DeviceCodeStartResult;
    }
}
