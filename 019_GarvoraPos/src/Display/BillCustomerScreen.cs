/*
 * Turns a bill into what the customer-facing screen shows. Ticket builds structured item rows,
 * discount, fees, tip, total and a pay QR, while Lines renders the same bill as flat text strings,
 * and QrPayInput bundles both. Fees and Total are shared by both paths, so the text and the
 * structured ticket list the same amounts in the same order.
 */
using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Display;

public static class BillCustomerScreen
{
	public sealed record Labels(
		string Discount = "Discount",
		string ServiceFee = "Service charge",
		string DeliveryFee = "Delivery",
		string PackagingFee = "Packaging",
		string Tip = "Tip",
		string Total = "TOTAL",
		string Remaining = "Remaining",
		string QrTitle = "Scan to pay"
	);

	public static CustomerScreenTicket? Ticket(
		BillData bill,
		Labels s,
		string url,
		string? hint = null
	)
	{
		var u = url.Trim();
		if (!u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || bill.Lines.Count == 0)
		{
			return null;
		}

		var cur = bill.Currency;
		string phase = "payment";
		var rows = new List<CustomerScreenRow>();
		rows.AddRange(bill.Lines.Select(l => new CustomerScreenRow(
			Qty(l),
			l.Name,
			OrderDisplay.FormatPrice(l.LineTotal, cur)
		)));

		var discount = bill.Discount > 0
			? new List<CustomerScreenAmount>
			{
				new(s.Discount, "−" + OrderDisplay.FormatPrice(bill.Discount, cur)),
			}
			: [];
		var fees = Fees(bill, s);
		var tip = bill.Tip > 0
			? new List<CustomerScreenAmount>
				{
					new(s.Tip, OrderDisplay.FormatPrice(bill.Tip, cur)),
				}
			: [];
		var total = Total(bill, s);
		// The discount goes in twice: once as a labelled amount with a minus sign, and once as the
		// bare formatted value, or "" when there is no discount.
		return new CustomerScreenTicket(
			phase,
			rows,
			discount,
			bill.Discount > 0 ? OrderDisplay.FormatPrice(bill.Discount, cur) : "",
			fees,
			tip,
			total,
			new CustomerScreenPayQr(u, (hint ?? s.QrTitle).Trim())
		);
	}

	/// <summary>
	/// The ticket can be null when Ticket rejects the URL or the bill is empty. PayQr still gets
	/// url and hint exactly as passed, without trimming.
	/// </summary>
	public static CustomerScreenInput QrPayInput(
		BillData bill,
		Labels s,
		string url,
		string hint,
		CustomerScreenSiteSource site,
		string? workspaceId,
		string? placeName,
		string? locale
	) => new(
		Lines(bill, s),
		Ticket(bill, s, url, hint),
		Site: site,
		WorkspaceId: workspaceId,
		PlaceName: placeName,
		Locale: locale,
		PayQr: new(url, hint)
	);

	public static IReadOnlyList<string> Lines(BillData bill, Labels s)
	{
		if (bill.Lines.Count == 0)
		{
			return [];
		}

		var cur = bill.Currency;
		var o = new List<string>();
		foreach (var l in bill.Lines)
		{
			o.Add(
				Qty(l)
					+ l.Name
					+ "  "
					+ OrderDisplay.FormatPrice(l.LineTotal, cur)
			);
		}

		if (bill.Discount > 0)
		{
			o.Add(s.Discount + "  −" + OrderDisplay.FormatPrice(bill.Discount, cur));
		}

		foreach (var a in Fees(bill, s))
		{
			o.Add(a.Label + "  " + a.Amount);
		}

		if (bill.Tip > 0)
		{
			o.Add(s.Tip + "  " + OrderDisplay.FormatPrice(bill.Tip, cur));
		}

		var tot = Total(bill, s);
		o.Add(tot.Label + "  " + tot.Amount);
		return o;
	}

	/// <summary>
	/// Weighed lines always get a quantity prefix. Counted lines get one only above 1: quantity 3
	/// gives "3× " and quantity 1 gives "".
	/// </summary>
	private static string Qty(BillLine l) => l.SoldByWeight
		? QtyFormat.FormatLineQty(l.Quantity, true) + " "
		: l.Quantity > 1 ? QtyFormat.FormatQty(l.Quantity) + "× " : "";

	/// <summary>
	/// Only positive amounts are listed, always in the order service, tax, delivery, packaging. A
	/// null TaxCaption leaves the tax row with an empty label.
	/// </summary>
	private static List<CustomerScreenAmount> Fees(BillData bill, Labels s)
	{
		var cur = bill.Currency;
		var o = new List<CustomerScreenAmount>();
		if (bill.ServiceFee > 0)
		{
			o.Add(new(s.ServiceFee, OrderDisplay.FormatPrice(bill.ServiceFee, cur)));
		}

		if (bill.Tax > 0)
		{
			o.Add(new(bill.TaxCaption ?? "", OrderDisplay.FormatPrice(bill.Tax, cur)));
		}

		if (bill.DeliveryFee > 0)
		{
			o.Add(new(s.DeliveryFee, OrderDisplay.FormatPrice(bill.DeliveryFee, cur)));
		}

		if (bill.Packaging > 0)
		{
			o.Add(new(
				bill.PackagingCaption(s.PackagingFee),
				OrderDisplay.FormatPrice(bill.Packaging, cur)
			));
		}

		return o;
	}

	/// <summary>
	/// Once any payment exists, the final row shows the Remaining amount under the Remaining label
	/// instead of the full total.
	/// </summary>
	private static CustomerScreenAmount Total(BillData bill, Labels s) => bill.HasPayments
		? new(s.Remaining, OrderDisplay.FormatPrice(bill.Remaining, bill.Currency))
		: new(s.Total, OrderDisplay.FormatPrice(bill.Total, bill.Currency));
}
