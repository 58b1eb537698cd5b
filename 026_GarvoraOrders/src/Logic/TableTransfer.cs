using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// Why a source→target table pairing can't be transferred (from
/// WAITER_TABLE_TRANSFER_FLOW.md §5). Mirrors the server's
/// <c>orderTransferBlockReason</c> so the puller can explain a "Change table" tap
/// before sending — the server stays the authority and re-validates.
/// </summary>
public enum TransferBlockReason
{
    Terminal,
    Paid,
    Aggregator,
    NoTable,
    SameTable,
    DifferentLocation
}

/// <summary>
/// Pure planning for transferring an order to another table: which order you can
/// move, where to, and why something is blocked.
/// </summary>
public static class TableTransfer
{
    private static readonly HashSet<string> Terminal = new(StringComparer.Ordinal)
    {
        "completed", "paid", "closed",
        "delivered", "cancelled", "rejected", "canceled", "superseded"
    };

    /// <summary>Delivery/pickup orders carry no dining table.</summary>
    private static readonly HashSet<string> TablelessTypes = new(StringComparer.Ordinal)
    {
        "delivery", "pickup"
    };

    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The source-side block reason, independent of any target: terminal status,
    /// paid, channel-sourced, or no table to move from. These mean
    /// "this order can't be moved anywhere". Null when the order is movable; the
    /// reason for any specific target is <see cref="Block"/>.
    /// </summary>
    public static TransferBlockReason? SourceBlock(OrderSummary o)
    {
        // Statuses are trimmed and lower-cased before lookup, so " Paid " matches. Both spellings
        // of cancelled are listed.
        if (Terminal.Contains(Norm(o.Status)))
        {
            return TransferBlockReason.Terminal;
        }

        // Payment is checked separately, since an order can be paid while its status is still
        // open.
        if (Norm(o.PaymentStatus) == "paid")
        {
            return TransferBlockReason.Paid;
        }

        // Any channel source blocks the transfer.
        if (!string.IsNullOrWhiteSpace(o.Source))
        {
            return TransferBlockReason.Aggregator;
        }

        // An order with no QR code, or of a delivery or pickup type, has no table to move from.
        if (string.IsNullOrWhiteSpace(o.QrCode) || TablelessTypes.Contains(Norm(o.OrderType)))
        {
            return TransferBlockReason.NoTable;
        }

        return null;
    }

    /// <summary>
    /// Block reason for moving <paramref name="o"/> to the target table
    /// (<paramref name="targetCode"/> in <paramref name="targetLocationId"/>), or null when
    /// allowed. Compares case-insensitively.
    /// </summary>
    public static TransferBlockReason? Block(
        OrderSummary o, string targetCode, string targetLocationId)
    {
        // Source-side reasons take precedence over target checks, so a terminal order reports
        // Terminal even for its own table.
        if (SourceBlock(o) is { } source)
        {
            return source;
        }

        // Table and location comparisons ignore case, unlike the ordinal status sets, which rely
        // on Norm lower-casing.
        if (string.Equals(targetCode, o.QrCode, StringComparison.OrdinalIgnoreCase))
        {
            return TransferBlockReason.SameTable;
        }

        if (!string.Equals(targetLocationId, o.LocationId, StringComparison.OrdinalIgnoreCase))
        {
            return TransferBlockReason.DifferentLocation;
        }

        return null;
    }

    /// <summary>True for every status that is not terminal — the order still holds its
    /// table.</summary>
    public static bool IsOpen(string? status) => !Terminal.Contains(Norm(status));
}
