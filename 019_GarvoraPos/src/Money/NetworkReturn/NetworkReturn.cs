using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.NetworkReturn
{
    /// <summary>A receipt found in one location, with its remaining quantities, the refunded
    /// amount, and the refund and claim receipts behind it.</summary>
    public sealed record NetworkMatch(string LocationId, Receipt Receipt, IReadOnlyDictionary<int, double> Remaining, double Refunded, IReadOnlyList<Receipt> Refunds, IReadOnlyList<Receipt> Claims);

    /// <summary>Matches, how many were searched, which ids failed, and whether the result was
    /// truncated.</summary>
    public sealed record NetworkLookupResult(IReadOnlyList<NetworkMatch> Matches, int Searched, IReadOnlyList<string> Failed, bool Truncated);

    /// <summary>The lookup gave no usable answer.</summary>
    public sealed class NetworkLookupFailure(NetworkLookupError reason) : Exception($"network return lookup failed: {reason}")
    {
        /// <summary>
        /// Callers can branch on this reason instead of parsing the exception message.
        /// </summary>
        public NetworkLookupError Reason { get; } = reason;
    }
}
