using System.Globalization;
using System.Security.Cryptography;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.School;

/// <summary>
/// School Pay — pure decisions: the payment sign computed from (invoice, amount),
/// op keys, receipt line names and the cash/card split, all without IO or UI.
/// </summary>
public static class PosSchoolPay
{
    /// <summary>Ticket-taking domain command; rendered only when the shop has an education account.</summary>
    public const string CommandId = "schoolPay";

    /// <summary>Device business_type (/auth/me) — the only marker.</summary>
    public const string Education = "education";

    /// <summary>scp_&lt;code&gt;&lt;hex&gt; — the code letter carries the sign.</summary>
    public const string PayKey = "scp_";

    /// <summary>scr_&lt;hex&gt; — the refund op key.</summary>
    public const string RefundKey = "scr_";

    /// <summary>The three system signs; invoice_type and subject follow from the sign.</summary>
    public const string FullPrepayment = "full_prepayment";
    public const string PartialPrepayment = "partial_prepayment";
    public const string Advance = "advance";

    /// <summary>Whether this shop does school payments — only then does the ticket gain the command; nothing renders without it.</summary>
    public static bool IsSchool(string? businessType) =>
        string.Equals(businessType?.Trim(), Education, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every sign that is not full or partial maps to "a", so SignOfOpId reads any such key back as
    /// advance.
    /// </summary>
    static string CodeOf(string sign) => sign switch
    {
        FullPrepayment => "f",
        PartialPrepayment => "p",
        _ => "a",
    };

    /// <summary>24 hex = 96 bits of entropy for the op key.</summary>
    public static string RandomPart()
    {
        // 12 random bytes give 24 lowercase hex chars.
        var bytes = RandomNumberGenerator.GetBytes(12);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Passing rnd makes the id deterministic. NewOpId(PartialPrepayment, "ab") gives "scp_pab".
    /// </summary>
    public static string NewOpId(string sign, string? rnd = null) => PayKey + CodeOf(sign) + (rnd ?? RandomPart());

    public static string NewRefundOpId(string? rnd = null) => RefundKey + (rnd ?? RandomPart());

    /// <summary>scp_&lt;f|p|a&gt;&lt;hex&gt; → the sign; null = not school.</summary>
    public static string? SignOfOpId(string? opId)
    {
        var id = opId ?? "";
        // The length check makes the indexing below safe. A null id is read as empty, and a bare
        // "scp_" returns null.
        if (!id.StartsWith(PayKey, StringComparison.Ordinal) || id.Length <= PayKey.Length) return null;
        return id[PayKey.Length] switch
        {
            'f' => FullPrepayment,
            'p' => PartialPrepayment,
            'a' => Advance,
            _ => null,
        };
    }

    /// <summary>The movement key = "mv_" + the op key — 1-to-1 with the op key.</summary>
    public static string MovementOpId(string opId) => "mv_" + opId;

    /// <summary>cash_receipts.order_id = "school-" + the op key. Used for dedupe, the reprint and the return.</summary>
    public static string ReceiptOrderId(string opId) => "school-" + opId;

    /// <summary>
    /// A null order id is not a school receipt.
    /// </summary>
    public static bool IsSchoolReceipt(string? orderId) => orderId?.StartsWith("school-", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// The sign from (invoice, amount) at the moment of WRITE. No invoice, a top-up
    /// or an amount above the remainder is advance; full_prepayment = the first
    /// payment of an unpaid invoice and the whole of it; everything else is partial.
    /// </summary>
    public static string Sign(SchoolPosInvoiceRef? invoice, long amountMinor)
    {
        // Order matters here: a missing invoice, a top-up or an overpayment is advance before the
        // full-payment test runs, so an amount above the remainder never counts as
        // full_prepayment.
        if (invoice is null || invoice.Kind == "topup" || amountMinor > invoice.RemainingMinor) return Advance;
        // Full only when nothing is paid yet and the amount equals the total exactly. Paying 500
        // of an unpaid 1000 invoice gives partial_prepayment.
        if (invoice.PaidMinor == 0 && amountMinor == invoice.TotalMinor) return FullPrepayment;
        return PartialPrepayment;
    }

    /// <summary>An advance = payment; otherwise a service.</summary>
    public static string Subject(string sign) => sign == Advance ? "payment" : "service";

    /// <summary>
    /// The line name on the till: <paramref name="lessons"/> is the template
    /// ({number} = the invoice number, cut to 40 chars), <paramref name="advance"/>
    /// is the advance name. No number → the advance name; the result is cut to 128 chars.
    /// </summary>
    public static string LineName(string lessons, string advance, string sign, string? invoiceNumber)
    {
        if (sign == Advance || string.IsNullOrEmpty(invoiceNumber)) return advance;
        // The number is cut before substitution, and the whole name is cut again afterwards.
        var number = invoiceNumber.Length > 40 ? invoiceNumber[..40] : invoiceNumber;
        var name = lessons.Replace("{number}", number, StringComparison.Ordinal);
        return name.Length > 128 ? name[..128] : name;
    }

    /// <summary>
    /// The fiscal-print fingerprint: account|invoice|amount|tender.
    /// </summary>
    public static string Fingerprint(SchoolPosDraft d)
    {
        // A split carries its cash part, so 300 cash and 400 cash on the same total give different
        // fingerprints, e.g. "split:300".
        var tender = d.Tender.Kind == "split" ? "split:" + d.Tender.CashMinor.ToString(CultureInfo.InvariantCulture) : d.Tender.Kind;
        return string.Join('|', d.AccountId, d.Invoice?.Id ?? "-", d.AmountMinor.ToString(CultureInfo.InvariantCulture), tender);
    }

    /// <summary>
    /// The fiscal channel of the till: "pos" when the till has one, otherwise "none".
    /// </summary>
    public static string Fiscal(bool hasFiscalChannel) => hasFiscalChannel ? "pos" : "none";

    /// <summary>
    /// Decompose the payment into cash and card parts by the tender. A split
    /// whose cash part is not strictly inside the total → null.
    /// </summary>
    public static SchoolPosSplit? Split(SchoolPosTender tender, long totalMinor)
    {
        // A zero or negative total gives null even for plain cash or card.
        if (totalMinor <= 0) return null;
        return tender.Kind switch
        {
            "cash" => new SchoolPosSplit(totalMinor, 0),
            "card" => new SchoolPosSplit(0, totalMinor),
            "split" when tender.CashMinor > 0 && tender.CashMinor < totalMinor =>
                new SchoolPosSplit(tender.CashMinor, totalMinor - tender.CashMinor),
            _ => null,
        };
    }

    /// <summary>The split till payments; the amount echoes the fiscal document.</summary>
    public static IReadOnlyList<(string Kind, long Minor)> FiscalPayments(SchoolPosSplit split)
    {
        var list = new List<(string Kind, long Minor)>();
        // Zero parts are left out, so a cash-only split yields a single entry.
        if (split.CashMinor > 0) list.Add(("cash", split.CashMinor));
        if (split.CardMinor > 0) list.Add(("card", split.CardMinor));
        return list;
    }

    public static double Major(long minor) => (double)((decimal)minor / 100m);

    /// <summary>
    /// Free → minor: accepts "," or ".", rounded to 2 decimal places (invariant culture).
    /// </summary>
    public static long? ToMinor(string? text)
    {
        // "12,50" becomes 1250. Float style also admits a sign and an exponent. "0.005" rounds
        // away from zero to 1.
        var raw = (text ?? "").Trim().Replace(',', '.');
        if (raw.Length == 0) return null;
        return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var major)
            ? (long)Math.Round(major * 100m, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// Always two decimals with a point: 5 gives "0.05".
    /// </summary>
    public static string MajorText(long minor) => ((decimal)minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Ticket-taking command; renders ONLY when the device's business_type = education.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(CommandId, c => !c.Taking || !c.Has(Facts.School) ? null : new PosCommandState(CommandId, !c.TicketBusy)),
    };

    public static class Facts
    {
        /// <summary>business_type = education — the only marker; nothing renders without it.</summary>
        public const string School = "school.education";
    }
}
