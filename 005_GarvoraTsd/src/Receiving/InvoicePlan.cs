using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// The invoice import as a per-line choice. Every line starts from the service's own
/// verdict: a matched line starts on its product, with its quantity in product units; an
/// unmatched one starts with nothing chosen. The operator then picks, per line, which of
/// its candidates is counted and how much. The plan is derived from the choices, so it
/// shows exactly what would be counted.
/// </summary>
public static class InvoicePlan
{
	/// <summary>
	/// Each line's starting choice: the matched product for a matched line (at the invoice
	/// quantity re-read in product units); nothing chosen yet for an unmatched one. A
	/// product the device has no catalog entry for is dropped.
	/// </summary>
	public static Dictionary<int, InvoiceChoice> InitialChoices(InvoiceResult result, Func<string, bool> known) =>
		result.Lines.ToDictionary(l => l.Index, l => new InvoiceChoice(
			l.Match == InvoiceMatch.Matched && l.ProductId is { } p && known(p) ? p : null,
			Math.Max(0, l.QtyInProductUnit ?? l.Qty ?? 0)));

	/// <summary>
	/// Picks a product for the line (an id not among its candidates has nothing to convert
	/// from); the quantity is the candidate's re-read in product units when there is one,
	/// else the previous positive quantity, else the invoice quantity.
	/// </summary>
	public static InvoiceChoice Choose(InvoiceLine line, string productId, InvoiceChoice? prev)
	{
		// An id absent from the candidates leaves c null, so the quantity falls back to the
		// previous choice and then to the invoice line.
		var c = line.Candidates.FirstOrDefault(x => x.ProductId == productId);
		// A previous quantity of zero or below is skipped, so re-picking a product never carries
		// an empty count forward; with no invoice quantity either the line starts at 0.
		return new InvoiceChoice(productId, c?.Qty ?? (prev?.Qty is > 0 and var q ? (double?)q : null) ?? line.Qty ?? 0);
	}

	/// <summary>
	/// The plan the choices yield: each line's chosen product and quantity, merged per
	/// product in line order; a line with nothing chosen or nothing to count contributes
	/// nothing.
	/// </summary>
	public static IReadOnlyList<(string ProductId, double Qty)> Plan(IReadOnlyDictionary<int, InvoiceChoice> choices)
	{
		var res = new OrderedQty();
		// Lines are walked in index order so a product's first line fixes its place in the plan,
		// whatever order the dictionary holds.
		foreach (var (_, (productId, qty)) in choices.OrderBy(kv => kv.Key))
		{
			// Unmatched lines and zero or negative quantities are skipped, so they never put an
			// empty entry in the plan.
			if (productId is null || qty <= 0)
				continue;
			// Each merge rounds to six places, so two lines of 0.1 and 0.2 sum to 0.3, not
			// 0.30000000000000004.
			res[productId] = ReceivingMath.Round6(res.Get(productId) + qty);
		}
		return res.Select(kv => (kv.Key, kv.Value)).ToList();
	}

	/// <summary>The plan as JSON: product + qty pairs.</summary>
	public static JsonArray PlanJson(IEnumerable<(string ProductId, double Qty)> plan)
		=> new([.. plan.Select(p => (JsonNode?)new JsonObject { ["productId"] = p.ProductId, ["qty"] = p.Qty })]);
}
