/*
 * Builds the text rows for a customer-facing ticket board. There is one row per active item, then
 * optional discount, service fee, tax and tip rows, and always a closing total row. The TicketLine
 * overload maps each line to a CustomerDisplayItem and delegates to the item overload. That
 * overload also sums the line totals into the subtotal that the total row is based on.
 */
using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Display;

public sealed record CustomerDisplayItem(string Name, double Quantity, bool SoldByWeight, double LineTotal, string? WorkflowStatus = null)
{
    public static CustomerDisplayItem From(TicketLine l) =>
        new(l.Name, l.Quantity, l.SoldByWeight, l.LineTotal, l.WorkflowStatus);
}

/// <summary>The ticket as a close-up customer board: line rows + service /
/// discount / tax / tip / total rows.</summary>
public static class CustomerDisplay
{
    public static IReadOnlyList<string> Lines(
        IEnumerable<TicketLine> ticket, string currency, Labels labels,
        double serviceFee = 0, double tip = 0, AddOnTaxAmount? tax = null, double discount = 0, string discountLabel = "")
        => Lines(ticket.Select(CustomerDisplayItem.From),
            currency, labels, serviceFee, tip, tax, discount, discountLabel);

    public static IReadOnlyList<string> Lines(
        IEnumerable<CustomerDisplayItem> ticket, string currency, Labels labels,
        double serviceFee = 0, double tip = 0, AddOnTaxAmount? tax = null, double discount = 0, string discountLabel = "")
    {
        // Cancelled and rejected lines are dropped before both display and summing, so they never
        // reach the total; if nothing remains, no rows are returned at all, not even a zero total.
        var items = ticket.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected")).ToList();
        if (items.Count == 0) return Array.Empty<string>();
        var rows = new List<string>(items.Count + 3);
        double subtotal = 0;
        foreach (var l in items)
        {
            // Weighed items get a formatted weight prefix, while counted items show "N× " only
            // above one. For example, quantity 2 gives "2× Name  price", but quantity 1 shows just
            // the name.
            var qty = l.SoldByWeight ? QtyFormat.FormatLineQty(l.Quantity, true) + " "
                : l.Quantity > 1 ? QtyFormat.FormatQty(l.Quantity) + "× " : "";
            rows.Add(qty + l.Name + "  " + OrderDisplay.FormatPrice(l.LineTotal, currency));
            subtotal += l.LineTotal;
        }
        // This row's caption comes from the discountLabel argument, not from labels.Discount.
        if (discount > 0) rows.Add(discountLabel + "  −" + OrderDisplay.FormatPrice(discount, currency));
        if (serviceFee > 0) rows.Add(labels.ServiceFee + "  " + OrderDisplay.FormatPrice(serviceFee, currency));
        // A null tax or a non-positive amount counts as zero, so no tax row appears and the total
        // is unaffected.
        var taxAmount = tax is { Amount: > 0 } ? tax.Amount : 0;
        if (taxAmount > 0) rows.Add(tax!.Caption + "  " + OrderDisplay.FormatPrice(taxAmount, currency));
        if (tip > 0) rows.Add(labels.Tip + "  " + OrderDisplay.FormatPrice(tip, currency));
        // Example: lines of 10 and 5, discount 3, fee 2, tax 1 and tip 4 give 15 − 3 + 2 + 1 + 4 =
        // 19.
        rows.Add(labels.Total + "  " + OrderDisplay.FormatPrice(subtotal - discount + serviceFee + taxAmount + tip, currency));
        return rows;
    }

    public sealed record Labels(string Total, string ServiceFee, string Tip, string Discount = "Discount · {label} −{percent}%")
    {
        public static Labels From(PosText text) => new(
            text["PosTotal", "Total"], text["PosFiscalServiceLine", "Service charge"],
            text["PosTip", "Tip"], text["ServiceScheduledDiscountLine", "Discount · {label} −{percent}%"]);
    }
}
