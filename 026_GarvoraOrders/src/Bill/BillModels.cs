using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garvora.Orders.Bill;

/// <summary>The document header: location / table / order number / waiter.</summary>
public sealed record BillHeader(string? LocationName, string? TableName, int? OrderNumber, string? WaiterName);

/// <summary>The assembled bill document body.</summary>
public sealed record BillData(BillHeader Header, string Currency,
    IReadOnlyList<BillLine> Lines,
    double Subtotal, double Discount, double ServiceFee, double Tip, double Total, double Paid, double Remaining,
    bool FullyPaid, string? PrecheckAt, double DeliveryFee = 0,
    IReadOnlyList<GuestBillDiff>? GuestDiffs = null,
    double Tax = 0, string? TaxCaption = null,
    double Packaging = 0, int PackagingQty = 0, string? PackagingName = null)
{
    /// <summary>
    /// The packaging row caption, with the order's packaging name in place of the word,
    /// and a count badge when more than one was supplied.
    /// </summary>
    public string PackagingCaption(string word)
    {
        // PackagingQty of zero or one shows only the name; above one, the unit price is Packaging
        // divided by the count, e.g. 3.00 over 2 gives "1.50".
        var name = PackagingName ?? word;
        return PackagingQty <= 1
            ? name
            : $"{name} {PackagingQty} × {BillMoney.Format(Packaging / PackagingQty, Currency)}";
    }

    /// <summary>The guest seat changes, never null.</summary>
    public IReadOnlyList<GuestBillDiff> GuestDiffList => GuestDiffs ?? Array.Empty<GuestBillDiff>();

    /// <summary>Whether there is any payment, so that the paid/remaining rows are shown.</summary>
    public bool HasPayments => Paid > 0;
}

/// <summary>Money shared by the server and the client: minor units and the currency's decimal count.</summary>
public static class BillMoney
{
    /// <summary>Currencies with no minor units.</summary>
    public static readonly IReadOnlySet<string> ZeroDecimal = new HashSet<string>
        { "JPY", "KRW", "VND", "CLP", "ISK", "HUF", "TWD", "UGX", "XAF", "XOF", "BIF", "DJF", "GNF", "KMF", "PYG", "RWF", "VUV", "XPF" };

    /// <summary>The coverage equality tolerance: at most one last sub-unit.</summary>
    public const long CoverageToleranceMinor = 1;

    /// <summary>
    /// Trim and upper-casing let " jpy" match the set; a null currency throws here.
    /// </summary>
    public static bool IsZeroDecimal(string currency) => ZeroDecimal.Contains(currency.Trim().ToUpperInvariant());

    /// <summary>
    /// Zero-decimal currencies keep whole units, so 1500 JPY stays 1500 while 12.34 USD becomes
    /// 1234.
    /// </summary>
    public static long ToMinor(double major, string currency)
        => IsZeroDecimal(currency) ? RoundLong(major) : RoundLong(major * 100);

    public static double FromMinor(long minor, string currency)
        => IsZeroDecimal(currency) ? minor : minor / 100.0;

    public static string Symbol(string currency) => currency.ToUpperInvariant() switch
    {
        "GEL" => "₾", "USD" => "$", "EUR" => "€", "RUB" => "₽", _ => currency,
    };

    public static string Format(double amount, string currency)
    {
        // The invariant pattern groups with commas, which are then swapped for spaces, so 1234.5
        // in USD prints as "1 234.50 $".
        var text = amount.ToString(IsZeroDecimal(currency) ? "#,0" : "#,0.00", CultureInfo.InvariantCulture).Replace(',', ' ');
        // Trim drops the trailing space when the symbol is empty.
        return $"{text} {Symbol(currency)}".Trim();
    }

    /// <summary>
    /// Rounds half up toward positive infinity, not to even: 2.5 gives 3 and -2.5 gives -2, so
    /// negative amounts round asymmetrically.
    /// </summary>
    public static long RoundLong(double v) => (long)Math.Floor(v + 0.5);
    public static double Round2(double v) => RoundLong(v * 100) / 100.0;
}
