/*
 * Builds fixed preview data from a menu. It keeps only visible, non-stoplisted items with a name,
 * takes at most PlaceCount of them, and fills ticket lines, bills, receipts and an online order by
 * index through the local Line helper. When no usable item remains, Line produces placeholder
 * lines with generated ids, an empty name, a price of 10 times their position and the last flag
 * set to true.
 */
using Garvora.Orders.Hall;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Sample;

/// <summary>Builds sample tickets, bills, receipts and an online order from a menu. No fetch/nav/DB access.</summary>
public static class PosDesignSample
{
    public const int TicketLines = 3;
    public const int Bills = 3;
    public const int Receipts = 4;
    public const int PlaceCount = 6;

    public static PosDesignSampleData Build(string businessType, CdnMenu? menu, string currency)
    {
        var terms = PosDesignSampleTerms.Of(businessType);
        var items = Items(menu).Take(PlaceCount).ToList();

        // The index wraps by modulo: with 2 items, i=3 picks items[1]. Placeholder price for i=2
        // is 30.
        PosDesignSampleLine Line(int i, double qty)
        {
            if (items.Count == 0)
            {
                return new PosDesignSampleLine($"sample_item{i + 1}", "", qty, 10 * (i + 1), true);
            }
            var m = items[i % items.Count];
            return new PosDesignSampleLine(m.Id, m.Name, qty, m.Price, false);
        }

        // Only the second ticket line (i=1) has quantity 2.
        var ticketLines = Enumerable.Range(0, TicketLines).Select(i => Line(i, i == 1 ? 2 : 1)).ToList();
        var bills = Enumerable.Range(0, Bills).Select(b =>
        {
            var lines = new List<PosDesignSampleLine> { Line(b, 1) };
            // Even b gets a second line, so bills 1 and 3 have two lines and bill 2 has one.
            if (b % 2 == 0) lines.Add(Line(b + 1, 2));
            return new PosDesignSampleBill($"sample_bill{b + 1}", b + 1, b + 1, lines);
        }).ToList();
        // Receipts alternate cash and card, starting with cash. Each amount sums the Totals of
        // lines r and r+1 at quantity 1, rounded to 2 decimals.
        var receipts = Enumerable.Range(0, Receipts).Select(r => new PosDesignSampleReceipt(
            $"sample_rc{r + 1}", r + 1, r % 2 == 0 ? "cash" : "card",
            Math.Round(Line(r, 1).Total + Line(r + 1, 1).Total, 2, MidpointRounding.AwayFromZero))).ToList();
        var online = new PosDesignSampleOnlineOrder(
            "sample_online1", "W-1", 1,
            [Line(2, 1), Line(0, 1)]);

        return new PosDesignSampleData(businessType?.Trim() ?? "", terms, currency, ticketLines, bills, receipts,
            Enumerable.Range(1, PlaceCount).ToList(), online);
    }

    static IEnumerable<CdnMenuItem> Items(CdnMenu? menu)
    {
        if (menu is null) yield break;
        // Hidden categories are skipped whole, while uncategorized items follow the category items
        // and pass only the per-item checks.
        foreach (var item in menu.Categories.Where(c => !Hidden(c.Status)).SelectMany(c => c.Items)
                     .Concat(menu.Uncategorized))
        {
            if (!item.Stoplist && !Hidden(item.Status) && !string.IsNullOrWhiteSpace(item.Name))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// The match ignores case, and a null status counts as visible.
    /// </summary>
    static bool Hidden(string? status) =>
        status is not null && (status.Equals("hidden", StringComparison.OrdinalIgnoreCase) ||
                               status.Equals("inactive", StringComparison.OrdinalIgnoreCase) ||
                               status.Equals("archived", StringComparison.OrdinalIgnoreCase));
}
