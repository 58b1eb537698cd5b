using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders;

namespace Garvora.Pos.ShiftClose;

/// <summary>Checklist line kinds, in render order.</summary>
public enum CloseChecklistKind
{
	/// <summary>
	/// Items builds its rows in its own array order, which matches this order, so reordering
	/// members here alone does not change rendering.
	/// </summary>
	OfflineQueue,
	FailedWrites,
	RefundPayouts,
	PartialBills,
	OpenBills,
	FiscalDebts,
}

/// <summary>A kind with its current non-zero count.</summary>
public sealed record CloseChecklistItem(CloseChecklistKind Kind, int Count)
{
}

/// <summary>Raw observable blocker counts from the subsystems.</summary>
public sealed record CloseChecklistInput(int OpenBills = 0, int PartialBills = 0, int PendingWrites = 0, int FailedWrites = 0, int FiscalDebts = 0, int RefundPayOuts = 0)
{
}

/// <summary>
/// Items drops zero and negative counts. Undefined kind values get the fiscal debts wire key and
/// text.
/// </summary>
public static class CloseChecklist
{
	/// <summary>Snake handle for the test ID and i18n key segment.</summary>
	public static string Wire(CloseChecklistKind k) => k switch
	{
		CloseChecklistKind.OfflineQueue => "offline_queue",
		CloseChecklistKind.FailedWrites => "failed_writes",
		CloseChecklistKind.RefundPayouts => "refund_payouts",
		CloseChecklistKind.PartialBills => "partial_bills",
		CloseChecklistKind.OpenBills => "open_bills",
		CloseChecklistKind.FiscalDebts => "fiscal_debts",
		_ => "fiscal_debts",
	};

	/// <summary>Test ID for a row.</summary>
	public static string TestId(CloseChecklistKind k) => $"pos-close-checklist-{Wire(k)}";

	/// <summary>Non-zero lines in render order: offline, failed, refund, partial, open, fiscal.</summary>
	public static IReadOnlyList<CloseChecklistItem> Items(CloseChecklistInput i) => (new[]
	{
		new CloseChecklistItem(CloseChecklistKind.OfflineQueue, i.PendingWrites),
		new CloseChecklistItem(CloseChecklistKind.FailedWrites, i.FailedWrites),
		new CloseChecklistItem(CloseChecklistKind.RefundPayouts, i.RefundPayOuts),
		new CloseChecklistItem(CloseChecklistKind.PartialBills, i.PartialBills),
		new CloseChecklistItem(CloseChecklistKind.OpenBills, i.OpenBills),
		new CloseChecklistItem(CloseChecklistKind.FiscalDebts, i.FiscalDebts),
	}).Where(x => x.Count > 0).ToList();

	/// <summary>Fill a row's <c>{n}</c> with the count.</summary>
	public static string Label(CloseChecklistItem item, CloseChecklistTexts t) => CloseChecklistTexts.Fill(item.Kind switch
	{
		CloseChecklistKind.OpenBills => t.OpenBills,
		CloseChecklistKind.PartialBills => t.PartialBills,
		CloseChecklistKind.OfflineQueue => t.Offline,
		CloseChecklistKind.FailedWrites => t.Failed,
		CloseChecklistKind.RefundPayouts => t.Refunds,
		CloseChecklistKind.FiscalDebts => t.Fiscal,
		_ => t.Fiscal,
	}, ("n", item.Count.ToString(CultureInfo.InvariantCulture)));

	/// <summary>
	/// Whether a live counted-vs-expected difference still requires explicit confirmation.
	/// Blind counts, a missing expected amount and missing, negative or NaN tolerances need no confirmation.
	/// </summary>
	public static bool ConfirmDiff(double counted, double? expected, double? tolerance, bool blind)
	{
		// NaN fails the "< 0" pattern, so it needs its own check.
		if (blind || expected is null || tolerance is null or < 0 || double.IsNaN(tolerance.Value))
			return false;
		// Rounds the difference to whole cents, halves upward, before taking the magnitude:
		// counted 10.126 against expected 10 gives 12.6 + 0.5 = 13.1, floored to 13, so 0.13.
		var diff = Math.Abs(Math.Floor((counted - expected.Value) * 100 + 0.5) / 100);
		// The half-cent slack keeps a difference equal to the tolerance from needing confirmation
		// despite binary rounding: with tolerance 0.10, a diff of 0.10 passes and 0.11 exceeds
		// 0.105.
		return diff > tolerance.Value + 0.005;
	}

	/// <summary>Whether the local shift report says the actual KKT shift is open or expired and therefore still requires Z-close confirmation.</summary>
	public static bool KktShiftOpen(string? state) => state is "open" or "expired";

	/// <summary>Whether a local shift-status payload says the actual KKT shift is open or expired and therefore still requires Z-close confirmation.</summary>
	public static bool KktShiftOpen(JsonNode? status)
		=> (status?["ops"]?["shift"]?["state"] as JsonValue)?.TryGetValue<string>(out var v) == true ? KktShiftOpen(v) : false;

	/// <summary>The order number, or else the last four chars of the order ID.</summary>
	public static string BillLabel(string orderId, string? orderNumber)
		=> string.IsNullOrWhiteSpace(orderNumber) ? (orderId.Length <= 4 ? orderId : orderId.Substring(orderId.Length - 4)) : orderNumber!;
}
