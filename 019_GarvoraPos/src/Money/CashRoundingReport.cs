using System.Globalization;

namespace Garvora.Pos.Money;

/// <summary>
/// One printable row of the optional round-up reporting block — already textified and signed
/// (rounding "+£0.05" up / "-£0.05" down; donation "£1.00"). <see cref="Fund"/> marks the Z-report
/// per-fund breakdown rows (printed smaller/italic so the block's main totals stay the focus);
/// X/Bank Lodgement ignore it.
/// </summary>
public sealed record CashRoundingReportRow(string Label, string Value, bool Fund = false);

/// <summary>
/// Builds the optional round-up rows for the X / Z reports from a <see cref="CashReport"/>
/// snapshot — single source for the teller printout AND the headless exports so the
/// three outputs can't drift. A section with zero rounds on the shift is omitted (no empty
/// clutter on the common day); the donation count also rides free (the same int the cash
/// Received block reads). The per-fund breakdown (trader asked: "breakdown per round up charity,
/// as a donation report section") lists each charity's donated total + count BELOW the Charity
/// Donated line — Z reports only, indented, named as labelled (by name at charge time; the
/// recorded code beside it when they differ).
/// </summary>
public static class CashRoundingReport
{
    /// <summary>Rows in print order: Cash Rounding (its net-rounding count on the shift), then
    /// Charity Donated (count), then the Z-only per-fund donation breakdown (biggest fund first,
    /// name tie-break). <paramref name="money"/> renders the £-denominated values (PosReceipt.Money bound). The
    /// count is appended with the invariant F0 format (no locale digit-shaping or thousands
    /// grouping) — the same shape the .txt report, the CSVs, the web sale card and the receipt
    /// chit use, so the six report faces agree character-for-character instead of each os
    /// borrowing its device language for one count.</summary>
    public static IReadOnlyList<CashRoundingReportRow> Rows(CashReport r,
        string roundingLabel, string donationsLabel, Func<double, string> money)
    {
        var rows = new List<CashRoundingReportRow>();
        var cr = r.CashRounding;
        // A null snapshot, a zero count or an empty label each skip the whole rounding line.
        if (cr is { Count: > 0 } && roundingLabel.Length > 0)
        {
            // Absolute count (Cash Count), not the net — the net Total is the next line; a negative-then-
            // positive shift would otherwise print "Rounding (0) +£0.13" (contradictory) — trader 2026-05-19.
            rows.Add(new(CountedLabel(roundingLabel, cr.Count), PosCashRounding.Signed(cr.Total, money)));
        }
        var dn = r.Donations;
        // The same three skip rules apply here, and skipping also drops every per-fund row below.
        if (dn is { Count: > 0 } && donationsLabel.Length > 0)
        {
            rows.Add(new(CountedLabel(donationsLabel, dn.Count), money(dn.Total)));
            // A null ByFund is read as no funds, so only the Charity Donated line prints. Funds
            // sort by total, largest first, then by shown name. A fund with an empty name sorts by
            // its code.
            foreach (var (code, f) in (dn.ByFund ?? new Dictionary<string, DonationFundAgg>())
                .Select(kv => (kv.Key, kv.Value))
                .OrderByDescending(x => x.Value.Total).ThenBy(x => string.IsNullOrEmpty(x.Value.Name) ? x.Key : x.Value.Name,
                    StringComparer.CurrentCulture)) // alphabetical tie-break, never ordinal — matches the sales charities report (locale-stable A-order)
            {
                // The two leading spaces and the dot indent the fund rows under Charity Donated.
                // Fund: true lets the Z printout style them apart.
                rows.Add(new($"  · {(string.IsNullOrEmpty(f.Name) ? code : f.Name)} ({f.Count})", money(f.Total), Fund: true));
            }
        }
        // Empty when neither section qualifies; callers print nothing for the block.
        return rows;
    }

    /// <summary>The label with its count: a "{n}" placeholder is replaced with the invariant
    /// count, otherwise " (n)" is appended.</summary>
    internal static string CountedLabel(string label, int n)
    {
        // Ordinal match, so only the exact "{n}" counts as a placeholder.
        if (!label.Contains("{n}", StringComparison.Ordinal))
            return $"{label} ({n})";
        // Every "{n}" is replaced, e.g. "Rounds {n}:" with 4 gives "Rounds 4:".
        return label.Replace("{n}", n.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
