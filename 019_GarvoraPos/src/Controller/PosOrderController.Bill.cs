/*
 * Builds a table bill for an order from its paper file, filling the header from location, table,
 * number and waiter, and translating it only when both langs and baseLang are given.
 */
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
	public async Task<BillData?> TableBillAsync(OrderSummary o, CancellationToken ct = default,
		ReceiptLang.Langs? langs = null, string? baseLang = null)
	{
		var file = await PaperCanonAsync(o, ct);
		if (file == null) return null;
		var loc = LocationFor(o.LocationId);
		// The table label falls back in turn to the file's QR name, the summary's QR name, the
		// cached code whose Id matches o.QrCode ignoring case, then a non-blank tab name.
		var table = !string.IsNullOrWhiteSpace(file.QrCodeName) ? file.QrCodeName
			: !string.IsNullOrWhiteSpace(o.QrCodeName) ? o.QrCodeName
			: _codeCache.FirstOrDefault(c => string.Equals(c.Id, o.QrCode, StringComparison.OrdinalIgnoreCase))?.Name
				?? (string.IsNullOrWhiteSpace(file.TabName) ? null : file.TabName);
		var number = file.OrderNumber ?? (o.OrderNumber > 0 ? o.OrderNumber : default(int?));
		var header = new BillHeader(loc?.DisplayName ?? "", table, number, file.Waiter?.Name ?? o.WaiterName);
		var bill = BillBuilder.Build(file, header, CurrencyFor(o.LocationId), _orders.Orders.MenuNames, loc?.TaxOnTop ?? false);
		return langs == null || baseLang == null
			? bill
			: ReceiptLang.BillIn(bill, BillBuilder.ActiveItems(file), _orders.Orders.MenuNames, langs, baseLang, loc?.Language);
	}
}
