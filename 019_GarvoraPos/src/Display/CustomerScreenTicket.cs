namespace Garvora.Pos.Display;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What the customer screen shows at the till.
///
/// It lists the lines being rung up, the reductions, fees and tips, the total, the QR to be scanned, and the cash
/// change once it is known. Money is kept as strings on purpose: nothing here adds figures, so a cent is never lost
/// to a float.
/// </summary>
public sealed record CustomerScreenTicket(
    string Phase,
    IReadOnlyList<CustomerScreenRow> Items,
    IReadOnlyList<CustomerScreenAmount> Savings,
    string Saved,
    IReadOnlyList<CustomerScreenAmount> Fees,
    IReadOnlyList<CustomerScreenAmount> Tips,
    CustomerScreenAmount Total,
    CustomerScreenPayQr PayQr = null,
    CustomerScreenChange Change = null)
{
    /// <summary>
    /// A ticket with the given phase and nothing else: no lines, no figures, no QR and no change.
    /// </summary>
    public static CustomerScreenTicket Empty(string phase) => new(
        phase,
        Array.Empty<CustomerScreenRow>(),
        Array.Empty<CustomerScreenAmount>(),
        "",
        Array.Empty<CustomerScreenAmount>(),
        Array.Empty<CustomerScreenAmount>(),
        null,
        null,
        null);

    /// <summary>Compares the lists by their contents rather than by reference, so two tickets holding the same
    /// state are equal.</summary>
    public bool Equals(CustomerScreenTicket o) =>
        o is not null && Phase == o.Phase && Items.SequenceEqual(o.Items)
        && Savings.SequenceEqual(o.Savings) && Saved == o.Saved && Fees.SequenceEqual(o.Fees) && Tips.SequenceEqual(o.Tips)
        && Equals(Total, o.Total) && Equals(PayQr, o.PayQr) && Equals(Change, o.Change);

    /// <summary>
    /// Hashes only the parts that Equals compares by value. Equal tickets can hold different list
    /// objects, so hashing the lists themselves would break the rule that equal values hash equal.
    /// Items.Count is consistent with SequenceEqual, because equal sequences have equal length.
    /// Tickets that differ only in list contents may collide, which is allowed.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Phase, Items.Count, Total);
}
