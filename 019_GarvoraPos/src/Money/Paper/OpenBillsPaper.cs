/*
 * Turns a list of open bills into a PaperInput for the open bills slip, without touching a device.
 * Labels come from the Shift texts resolved for the given language. Each row becomes an amount
 * line, plus an optional indented line for the waiter and opening time. The totals show the bill
 * count and the rounded sum from Total, and every amount goes through ShiftPaper.Money, so rows
 * and total share one two-decimal format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Money.Paper;

public sealed record OpenBillPaperRow(
    string Number, double Total,
    string? Table = null, string? Tab = null, string? Waiter = null, string? OpenedAt = null);

/// <summary>Formatting rules for the open bills slip, without a device.</summary>
public static class OpenBillsPaper
{
    /// <summary>
    /// Rounds the sum, not each row, to cents away from zero. So two rows of 0.004 each print as
    /// 0.00, yet the total prints as 0.01.
    /// </summary>
    public static double Total(IEnumerable<OpenBillPaperRow> rows) =>
        Math.Round(rows.Sum(r => r.Total) * 100d, MidpointRounding.AwayFromZero) / 100d;

    public static PaperInput ToInput(
        IReadOnlyList<OpenBillPaperRow> rows,
        string day, string time, string currency, string lang,
        string? locationName = null)
    {
        var t = PaperTexts.For(PaperTexts.Shift, lang);
        var items = new List<PaperItem>();

        // An empty list still prints a count of 0 and a 0.00 total below this single line.
        if (rows.Count == 0)
        {
            items.Add(new PaperItem(t["noBills"], "", null));
        }
        foreach (var r in rows)
        {
            // Empty parts drop out. So Number 12 with Table 5 and no Tab gives the label 12 ·
            // Table 5.
            var where = string.Join(" · ", new[]
            {
                string.IsNullOrEmpty(r.Table) ? "" : $"{t["table"]} {r.Table}",
                string.IsNullOrEmpty(r.Tab) ? "" : $"{t["tab"]} {r.Tab}",
            }.Where(x => x.Length > 0));
            items.Add(new PaperItem(
                string.Join(" · ", new[] { r.Number, where }.Where(x => x.Length > 0)),
                ShiftPaper.Money(r.Total, currency),
                null));

            var meta = string.Join(" · ", new[]
            {
                r.Waiter ?? "",
                string.IsNullOrEmpty(r.OpenedAt)
                    ? "" : PaperNum.Fill(t["openedAt"], ("time", r.OpenedAt)),
            }.Where(x => x.Length > 0));
            // A null or empty waiter together with no opening time adds no second line.
            if (meta.Length > 0) items.Add(new PaperItem($"  {meta}", "", null));
        }

        return new PaperInput
        {
            Title = string.IsNullOrEmpty(locationName) ? null : locationName,
            Subtitle = string.Join("\n", t["openBillsTitle"],
                $"{day} · {PaperNum.Fill(t["asOf"], ("time", time))}"),
            Items = items,
            Totals = new[]
            {
                new PaperTotal(
                    PaperNum.Fill(t["billsCount"], ("n", rows.Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture))), ""),
                new PaperTotal(t["billsTotal"], ShiftPaper.Money(Total(rows), currency),
                    Bold: true),
            },
        };
    }
}
