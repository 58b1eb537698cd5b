using System.Globalization;
using System.Linq;

namespace Garvora.Orders.Bill;

/// <summary>
/// Builds the thermal-receipt print document for a guest bill — the
/// paper twin of the on-screen pre-bill sheet.
/// </summary>
public static class PrecheckDocument
{
    /// <summary>42-column paper (80 mm at Font A).</summary>
    public const int DefaultWidth = 42;

    // Paper-native shapes: money carries no thin-space grouping
    // (thermal firmwares mis-render non-breaking spaces); quantities stay plain.
    internal static string PaperAmount(double n, string currency) =>
        n.ToString(BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture);

    internal static string? PaperQty(BillLine l)
    {
        // Weighed lines always show three decimals and a unit, so 1.25 prints as "1.250 kg", and
        // they skip the single-item rule below.
        if (l.SoldByWeight) return l.Quantity.ToString("0.000", CultureInfo.InvariantCulture) + " kg";
        // Zero, fractional quantities below one and negative quantities also print no prefix, so a
        // 0.5 portion shows only its name.
        if (l.Quantity <= 1) return null; // single items carry no prefix
        // A whole count prints without a decimal point, so 3.0 becomes "3"; a fractional count
        // such as 2.5 keeps its invariant-culture digits.
        return l.Quantity % 1 != 0 ? l.Quantity.ToString(CultureInfo.InvariantCulture)
            : ((long)l.Quantity).ToString(CultureInfo.InvariantCulture);
    }

    internal static string LineName(BillLine l) =>
        (l.Options != null ? $"{l.Name} ({l.Options})" : l.Name) + (l.Note != null ? $" · {l.Note}" : "");

    /// <summary>Render the grouped bill to a print document: title, table +
    /// timestamp, an item table with per-line totals, then the subtotal /
    /// discount / service / tax / delivery / packaging / tip / total block.</summary>
    public static PrintDocument Build(
        BillData bill, PrecheckText s, string dateText,
        ReceiptBrandingLines? brand = null, BillCodeLine? billCode = null)
    {
        // Trim drops the trailing space when the currency symbol is empty, leaving just the
        // number.
        string Money(double h) => (PaperAmount(h, bill.Currency) + " " + BillMoney.Symbol(bill.Currency)).Trim();

        // Logo and site-authored free lines.
        brand ??= ReceiptBrandingLines.None;

        // Branding header lines come first, then the title, so the whole block centres as one
        // multi-line entry.
        var lines = new System.Collections.Generic.List<string>(brand.Header) { s.PaperTitle };
        if (bill.Header.OrderNumber is { } orderNum)
            lines.Add($"{s.OrderLabel} #{orderNum}");
        if (!string.IsNullOrWhiteSpace(bill.Header.TableName))
            lines.Add(s.TableLabel + ": " + bill.Header.TableName);
        lines.Add(s.PaperDate + ": " + dateText);

        var printLines = new System.Collections.Generic.List<PrintLine>();
        // The logo, when present, prints above the venue name.
        if (brand.Logo is { } logo) printLines.Add(new PrintLine("image", null, "center", false, null, null, null, logo, null, null, null));
        printLines.Add(new PrintLine(null, bill.Header.LocationName, "center", true, 2, null, null, null, null, null, null));
        printLines.Add(new PrintLine(null, string.Join("\n", lines), "center"));
        printLines.Add(new PrintLine("rule"));

        foreach (var l in bill.Lines)
        {
            var q = PaperQty(l);
            // Weighed quantities are joined with a plain space and counts with a multiplication
            // sign, giving "1.250 kg Soup" against "2× Soup".
            var name = q == null ? LineName(l) : l.SoldByWeight ? $"{q} {LineName(l)}" : $"{q}× {LineName(l)}";
            // Item totals print the bare amount without a currency symbol; only the summary rows
            // below go through Money.
            printLines.Add(new("cols", null, null, false, null, name, PaperAmount(l.LineTotal, bill.Currency), null, null, null, null));
        }
        printLines.Add(new("rule"));
        printLines.Add(new("cols", null, null, false, null, s.Subtotal, Money(bill.Subtotal), null, null, null, null));
        // The discount is stored positive and gets its minus sign only here; zero or negative
        // discounts print no row.
        if (bill.Discount > 0) printLines.Add(new("cols", null, null, false, null, s.Discount, "-" + Money(bill.Discount), null, null, null, null));
        if (bill.ServiceFee > 0) printLines.Add(new("cols", null, null, false, null, s.ServiceFee, Money(bill.ServiceFee), null, null, null, null));
        // Falls back to an English caption when the bill names no tax caption.
        if (bill.Tax > 0) printLines.Add(new("cols", null, null, false, null, bill.TaxCaption ?? "Sales tax", Money(bill.Tax), null, null, null, null));
        if (bill.DeliveryFee > 0) printLines.Add(new("cols", null, null, false, null, s.DeliveryFee, Money(bill.DeliveryFee), null, null, null, null));
        if (bill.Packaging > 0) printLines.Add(new("cols", null, null, false, null, bill.PackagingCaption(s.PackagingFee), Money(bill.Packaging), null, null, null, null));
        if (bill.Tip > 0) printLines.Add(new("cols", null, null, false, null, s.Tip, Money(bill.Tip), null, null, null, null));
        // Subtotal and total always print, even at zero; every other summary row appears only when
        // its amount is above zero.
        printLines.Add(new("cols", null, null, true, null, s.Total, Money(bill.Total), null, null, null, null));
        // The not-fiscal notice always ends the footer, after any site-authored footer lines.
        printLines.Add(new(null, string.Join("\n", brand.Footer.Append(s.PaperNotFiscal)), "center"));

        // A code with blank data is skipped altogether, so no empty QR line or orphan caption is
        // ever printed.
        if (billCode is { } code && !string.IsNullOrWhiteSpace(code.Data))
        {
            // One line of feed separates the QR from the footer text above it.
            printLines.Add(new("feed", null, null, false, null, null, null, null, null, null, 1));
            printLines.Add(new("qr", null, "center", false, null, null, null, null, code.Data, 4, null));
            if (!string.IsNullOrWhiteSpace(code.Caption))
                printLines.Add(new(null, code.Caption, "center"));
        }

        return new(DefaultWidth, printLines);
    }
}

/// <summary>The scannable bill identity carried as a QR line — the order id
/// encoded by <see cref="Garvora.Orders.Logic.BillScanCode"/>. <see cref="Caption"/>
/// is the guest-facing line printed under the code. Built only when the
/// operator opted in (<see cref="Of"/>).</summary>
public sealed record BillCodeLine(string Data, string? Caption = null)
{
    /// <summary>The gated minting point: the code only when both the opt-in
    /// and an encodable order identity are present.</summary>
    public static BillCodeLine? Of(bool enabled, string? orderId, string? caption)
    {
        // Returns null when the operator has not opted in or the order id cannot be encoded, so
        // callers pass null straight into Build.
        if (!enabled || Logic.BillScanCode.Encode(orderId) is not { } data) return null;
        return new(data, caption);
    }
}

