using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

/// <summary>One receiving's participant as the snapshot shows it: the sub, how many lines
/// they keyed and on how many stations.</summary>
public sealed record Participant(string Sub, int Lines, int Stations);

/// <summary>
/// A snapshot of a receiving session: its summary; whether it is blind; its basis (type,
/// purchase order, invoice and extra purchase orders); the planned quantity per product;
/// the participants; the line ops already applied; the posted document ids; how many
/// lines came after the last submit; which products substitute for which; and whether
/// the session may be posted or reopened.
/// </summary>
public sealed record ReceivingSessionInfo(
	TsdSessionSummary Summary,
	bool Blind,
	string BasisType,
	string? PurchaseOrderId,
	string? InvoiceId,
	IReadOnlyDictionary<string, double> Plan,
	IReadOnlyList<Participant> Participants,
	IReadOnlySet<string> AppliedLineOps,
	IReadOnlyList<string> DocIds,
	int LateAfterSubmit,
	bool CanPost,
	bool CanReopen,
	IReadOnlyList<string>? ExtraPurchaseOrderIds = null,
	IReadOnlyDictionary<string, string>? Substitutes = null)
{
	/// <summary>The session status, as the summary carries it.</summary>
	public TsdSessionStatus Status => Summary.Status;

	/// <summary>
	/// Reads the snapshot from its session and permission blocks; null when the session
	/// block yields no summary.
	/// </summary>
	public static ReceivingSessionInfo? Parse(JsonObject o)
	{
		// The session block is taken as present; the null-forgiving operator only silences the
		// compiler.
		var s = TsdJson.Obj(o, "session")!;
		var sum = TsdSessionSummary.Parse(s);
		if (sum == null) return null;

		var basis = TsdJson.Obj(s, "basis");
		OrderedQty? orderedQty = null;
		// The plan stays null when the session carries no plan array, which is distinct from an
		// empty plan; the non-null Plan parameter still receives it.
		if (TsdJson.Arr(s, "plan") is { } planArr)
		{
			orderedQty = new OrderedQty();
			foreach (var planNode in planArr)
				if (planNode is JsonObject p && TsdJson.Str(p, "productId") is { } pId)
					orderedQty[pId] = orderedQty.Get(pId) + (TsdJson.Num(p, "qty") ?? 0);
		}

		var participants = new List<Participant>();
		foreach (var parNode in TsdJson.Arr(s, "participants") ?? new JsonArray())
			if (parNode is JsonObject part && TsdJson.Str(part, "sub") is { } pSub)
				participants.Add(new Participant(pSub, TsdJson.Int(part, "lines") ?? 0, (TsdJson.Arr(part, "stationIds") is { } a) ? a.Count : 0));

		var opsApplied = new HashSet<string>(StringComparer.Ordinal);
		var substitutes = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var lineNode in TsdJson.Arr(s, "lines") ?? new JsonArray())
		{
			// A non-object line gives null here, and TsdJson.Str is then asked to read from null.
			var l = lineNode as JsonObject;
			if (TsdJson.Str(l, "lineOpId") is { } op)
				opsApplied.Add(op);
			if (TsdJson.Str(l, "productId") is { } lineProductId
				&& TsdJson.Str(l, "substituteFor") is { } base_)
				substitutes[lineProductId] = base_;
		}

		// The permission block is taken as present; post and reopen default to false when their
		// flags are absent.
		var can = TsdJson.Obj(o, "can")!;
		return new ReceivingSessionInfo(
			sum,
			TsdJson.Bool(s, "blind") ?? false,
			TsdJson.Str(basis, "type") ?? "none",
			TsdJson.Str(basis, "purchaseOrderId"),
			TsdJson.Str(basis, "invoiceId"),
			orderedQty!,
			participants,
			opsApplied,
			TsdJson.Strings(TsdJson.Arr(TsdJson.Obj(s, "posted"), "docIds")),
			TsdJson.Int(s, "lateAfterSubmit") ?? 0,
			TsdJson.Bool(can, "post") ?? false,
			TsdJson.Bool(can, "reopen") ?? false,
			TsdJson.Strings(TsdJson.Arr(basis, "extraPurchaseOrderIds")),
			substitutes);
	}
}
