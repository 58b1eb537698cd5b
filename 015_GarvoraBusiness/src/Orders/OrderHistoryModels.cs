/*
 * Immutable records describing an order-history page (rows, a continuation cursor, flags and
 * phone-search state), plus period totals split by currency and an exception carrying a numeric
 * status and code.
 */
using System.Collections.Generic;
using System.IO;
namespace Garvora.Business.Orders;

public sealed record HistoryRow(
    string OrderId,
    string LocationId,
    string Domain,
    string OrderNumber,
    string Status,
    string OrderType,
    string Source,
    string Channel,
    double Total,
    int ItemsCount,
    string PaymentStatus,
    string PaymentMethod,
    string CreatedAt,
    string UpdatedAt);

public sealed record PhoneSearchState(bool Applied, string Reason);

public sealed record HistoryPage(
    IReadOnlyList<HistoryRow> Rows,
    string NextCursor,
    bool Partial,
    bool IndexMissing,
    IReadOnlyList<string> Denied,
    PhoneSearchState PhoneSearch);

/// <summary>
/// Because this derives from IOException, existing IOException handlers also catch it; Status and
/// Code come straight from constructor arguments.
/// </summary>
public sealed class HistoryException(int status, string code, string message)
    : IOException(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>
/// Amounts are keyed by currency string rather than summed into one double.
/// </summary>
public sealed record PeriodTotal(
    int Count,
    IReadOnlyDictionary<string, double> ByCurrency);
