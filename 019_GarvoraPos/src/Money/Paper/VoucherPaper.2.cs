/*
 * Turns voucher data into a print document in three steps. Applied lets a resolved print document
 * override the header lines, footer lines, top logo and big-total flag. ToInput maps the result to
 * a PaperInput: the header lines and receipt info become the subtitle, each sale line becomes an
 * item, money rows become totals, and the footer gets an optional coupon block. Build runs both
 * and then hands the same print document to PaperInput.Build for its own decoration pass.
 */
using System.Linq;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>
/// Turns the voucher tokens into a <see cref="PrintDocument"/>.
/// </summary>
public static class VoucherPaper
{
    public const string Doc = "pos.voucher";

    /// <summary>
    /// Any method code other than card, cash or giftcard, including an empty one, falls back to the
    /// PayOther label.
    /// </summary>
    static string PayLabel(string m, VoucherLabels l) => m switch
    {
        "card" => l.PayCard,
        "cash" => l.PayCash,
        "giftcard" => l.PayGiftCard,
        _ => l.PayOther,
    };

    /// <summary>
    /// The coupon block lines.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> CouponLines(VoucherCoupon c, string currency)
    {
        // The block opens with a blank line and a 32-dash rule, so the coupon stands apart from
        // the footer text it is appended to.
        var l = new System.Collections.Generic.List<string>
        {
            "",
            new string('-', 32),
            "🎁 " + c.Title,
            c.CodeLabel + ": " + c.Code,
            c.AmountLabel + ": " + ShiftPaper.Money(c.Amount, currency),
        };
        // The expiry line needs both a label and a date. The closing rule is always added, even
        // when there is no expiry line and no hint.
        if (!string.IsNullOrEmpty(c.ExpiresLabel) && !string.IsNullOrEmpty(c.ExpiresAt))
            l.Add(c.ExpiresLabel + ": " + c.ExpiresAt);
        if (!string.IsNullOrEmpty(c.Hint)) l.Add(c.Hint);
        l.Add(new string('-', 32));
        return l;
    }

    /// <summary>
    /// Apply a resolved printDoc application onto the layout tokens: remote
    /// header/footer/logoTop/blocks replace the built-ins.
    /// </summary>
    public static VoucherData Applied(VoucherData v, PrintDocApplied? ap)
    {
        // Each override applies only when the document supplies it. The "large" font check runs
        // last, so it forces BigTotal on even if a bigTotal block set it false.
        if (ap is null || !ap.Resolved) return v;
        var d = v;
        if (ap.Header is { } h) d = d with { HeaderLines = h };
        if (ap.Footer is { } f) d = d with { FooterLines = f };
        if (ap.LogoTopSet) d = d with { Logo = ap.LogoTop };
        if (ap.Blocks.TryGetValue("bigTotal", out var bt)) d = d with { BigTotal = bt };
        if (ap.FontSize == "large") d = d with { BigTotal = true };
        return d;
    }

    public static PaperInput ToInput(VoucherData v)
    {
        string M(double n) => ShiftPaper.Money(n, v.Currency);
        var l = v.Labels;

        // Info lines: header, receipt#, order#, date.
        var info = new System.Collections.Generic.List<string>(v.HeaderLines)
        {
            $"{l.ReceiptNumber} {v.Number ?? "—"}"
        };
        // The info list starts with the header lines and then the receipt number, shown as "—"
        // when Number is null.
        if (!string.IsNullOrEmpty(v.OrderNumber)) info.Add($"{l.Order} #{v.OrderNumber}");
        if (!string.IsNullOrEmpty(v.DateText)) info.Add($"{l.Date}: {v.DateText}");

        var totals = new System.Collections.Generic.List<PaperTotal>
        {
            new(l.Subtotal, M(v.Subtotal)),
            new(l.Total, M(v.Total), Bold: true, Big: v.BigTotal),
            new(l.Payment, PayLabel(v.PayMethod, l)),
        };
        // A change row is added only for cash payments with positive change; it keeps the same Big
        // flag as the total.
        if (v.PayMethod == "cash" && v.Change > 0)
            totals.Add(new(l.Change, M(v.Change), Big: v.BigTotal));

        // Footer lines, when present, replace the Thanks label. The coupon block is always
        // appended after them.
        var footer = (v.FooterLines.Count > 0 ? v.FooterLines : [l.Thanks])
            .Concat(v.Coupon is null ? System.Array.Empty<string>() : CouponLines(v.Coupon, v.Currency));

        // Each item price is rounded to cents away from zero and printed invariantly, for example
        // 4.125 → 412.5 → 413 → "4.13".
        return new PaperInput
        {
            Logo = v.Logo,
            Title = v.LocationName,
            Subtitle = string.Join("\n", info),
            Items = [.. v.Items.Select(i => new PaperItem(
                string.IsNullOrEmpty(i.Options) ? i.Name : $"{i.Name} ({i.Options})",
                Price: (System.Math.Round(i.LineTotal * 100d, System.MidpointRounding.AwayFromZero) / 100d).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                Qty: i.Qty))],
            Totals = totals,
            Footer = string.Join("\n", footer),
        };
    }

    /// <summary>
    /// The same document drives both Applied here and PaperInput.Build, which then sets font,
    /// width, copies and feed.
    /// </summary>
    public static PrintDocument Build(VoucherData v, PrintDocApplied? ap)
        => ToInput(Applied(v, ap)).Build(ap);
}
