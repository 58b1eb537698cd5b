/*
 * Builds the customer-display text lines for a ticket and, alongside them, a structured
 * CustomerScreenTicket describing the same rows and amounts. The TicketLine overload turns each
 * line into a CustomerDisplayItem using the optional photo and second-line selectors, then calls
 * the item overload. The structure is attached to the returned list instance in a weak table, so
 * TicketOf finds it only when given that same list reference, and it is released once the list is
 * no longer referenced.
 */
using System.Runtime.CompilerServices;

using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Display;

/// <summary>Customer-display formatters (order currency).</summary>
public static class CustomerDisplay
{
    /// <summary>Money for the customer line (order currency).</summary>
    public static string Money(double amount, string currency) => OrderDisplay.FormatPrice(amount, currency);

    /// <summary>The customer-facing lines — items, discount, service charge, tax, tip and total — localised.</summary>
    public static IReadOnlyList<string> Lines(IEnumerable<TicketLine> ticket, string currency, Labels labels,
        double serviceFee = 0, double tip = 0, AddOnTaxAmount? tax = null,
        double discount = 0, string discountLabel = "",
        Func<TicketLine, string?>? photo = null,
        Func<TicketLine, string?>? second = null)
        => Lines(ticket.Select(l => CustomerDisplayItem.From(l, photo, second)),
            currency, labels, serviceFee, tip, tax, discount, discountLabel);

    public static IReadOnlyList<string> Lines(IEnumerable<CustomerDisplayItem> ticket, string currency, Labels labels,
        double serviceFee = 0, double tip = 0, AddOnTaxAmount? tax = null,
        double discount = 0, string discountLabel = "")
    {
        // Cancelled and rejected items are dropped before anything else, so they count neither as
        // rows nor towards the subtotal.
        var items = ticket.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected")).ToList();
        // An empty ticket returns the shared empty array with no structure attached, which is why
        // TicketOf treats an empty list as having none.
        if (items.Count == 0)
            return Array.Empty<string>();
        var lines = new List<string>(items.Count + 3);
        var rows = new List<CustomerScreenRow>(items.Count);
        var discountRows = new List<CustomerScreenAmount>();
        var adjustments = new List<CustomerScreenAmount>();
        var tips = new List<CustomerScreenAmount>();
        double sub = 0;
        foreach (var l in items)
        {
            // A weight-sold item always gets its formatted quantity; a counted item gets a prefix
            // only above one, so 2 gives "2× " and 1 gives nothing.
            var qty = l.SoldByWeight
                ? $"{QtyFormat.FormatLineQty(l.Quantity, true)} "
                : l.Quantity > 1 ? $"{QtyFormat.FormatQty(l.Quantity)}× " : "";
            var lineTotal = Money(l.LineTotal, currency);
            lines.Add($"{qty}{l.Name}  {lineTotal}");
            rows.Add(new CustomerScreenRow(qty, l.Name, lineTotal, l.ImageUrl));
            if (!string.IsNullOrWhiteSpace(l.Second))
            {
                lines.Add($"  {l.Second}");
                // The extra row has no quantity or amount, and its name is indented by a leading
                // space.
                rows.Add(new CustomerScreenRow("", $" {l.Second}", ""));
            }
            // Only the line totals of kept items make up the subtotal; the second lines add
            // nothing.
            sub += l.LineTotal;
        }
        var discountText = "";
        if (discount > 0)
        {
            discountText = Money(discount, currency);
            lines.Add($"{discountLabel}  −{discountText}");
            discountRows.Add(new CustomerScreenAmount(discountLabel, $"−{discountText}"));
        }
        if (serviceFee > 0)
        {
            var serviceFeeLine = Money(serviceFee, currency);
            lines.Add($"{labels.ServiceFee}  {serviceFeeLine}");
            adjustments.Add(new CustomerScreenAmount(labels.ServiceFee, serviceFeeLine));
        }
        // A null tax or a non-positive tax amount both count as zero, so no tax line is shown and
        // the total is unaffected.
        var taxAmount = tax?.Amount > 0 ? tax.Amount : 0;
        if (taxAmount > 0)
        {
            var taxLine = Money(taxAmount, currency);
            lines.Add($"{tax!.Caption}  {taxLine}");
            adjustments.Add(new CustomerScreenAmount(tax.Caption, taxLine));
        }
        if (tip > 0)
        {
            var tipLine = Money(tip, currency);
            lines.Add($"{labels.Tip}  {tipLine}");
            tips.Add(new CustomerScreenAmount(labels.Tip, tipLine));
        }
        // For example, a subtotal of 20, discount 2, service charge 1.5, tax 0.8 and tip 1 gives
        // 20 − 2 + 1.5 + 0.8 + 1 = 21.3.
        var total = Money(sub - discount + serviceFee + taxAmount + tip, currency);
        lines.Add($"{labels.Total}  {total}");
        // The read-only wrapper is both the weak-table key and the return value, so the caller
        // must keep this exact instance for TicketOf to find the structure.
        var readOnlyLines = lines.AsReadOnly();
        Structures.AddOrUpdate(readOnlyLines, new CustomerScreenTicket(
            "ticket", rows, discountRows, discountText, adjustments, tips,
            new CustomerScreenAmount(labels.Total, total)));
        return readOnlyLines;
    }

    /// <summary>Structure attached to a line snapshot, if one (weak: released with the snapshot).</summary>
    public static CustomerScreenTicket? TicketOf(IReadOnlyList<string> lines)
        => lines.Count > 0 && Structures.TryGetValue(lines, out var structure) ? structure : null;

    /// <summary>Weak line-snapshot → structure attachment (see TicketOf).</summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<string>, CustomerScreenTicket> Structures = new();

    /// <summary>The operator-UI words the customer receipt reuses (PosTotal / PosFiscalServiceLine /
    /// PosTip / ServiceScheduledDiscountLine), localised.</summary>
    public sealed record Labels(string Total, string ServiceFee, string Tip,
        string Discount = "Discount · {label} −{percent}%")
    {
        /// <summary>
        /// Each key is paired with English wording, and the discount wording matches the record's
        /// own default.
        /// </summary>
        public static Labels From(PosText text) => new(
            text["PosTotal", "Total"],
            text["PosFiscalServiceLine", "Service charge"],
            text["PosTip", "Tip"],
            text["ServiceScheduledDiscountLine", "Discount · {label} −{percent}%"]);
    }
}
