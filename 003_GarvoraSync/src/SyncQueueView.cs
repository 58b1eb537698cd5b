/*
 * Turns command records into display rows for the sync queue. Each record gets a kind chosen by
 * precedence, a label from Label, a reason from the first non-null of quarantine, code or last
 * error, and a cancel flag. Label tries payload strings, then an order route, then the entity id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

public sealed record SyncQueueItem(
	string   OperationId,
	SyncQueueKind Kind,
	string   Label,
	string   Type,
	string?  Reason,
	long     CreatedAtMs,
	bool     Cancellable);

public static class SyncQueueView {
	public static IReadOnlyList<SyncQueueItem> Items(IEnumerable<CommandRecord> records) => records
		.Select(r => {
			// Order matters: quarantine beats any state, and financial commands in Submitted or
			// Uncertain show as CheckingPayment. Anything unmatched falls through to Confirming.
			var kind =
				r.IsQuarantined                                                      ? SyncQueueKind.Quarantined  :
				r.State == CommandState.Rejected                                     ? SyncQueueKind.Rejected     :
				r.State == CommandState.Conflict                                     ? SyncQueueKind.Conflict     :
				r.Financial && (r.State == CommandState.Submitted || r.State == CommandState.Uncertain)
				                                                                     ? SyncQueueKind.CheckingPayment :
				r.State == CommandState.Pending                                      ? SyncQueueKind.Waiting      :
				                                  SyncQueueKind.Confirming;
			// Only non-financial Waiting rows are cancellable.
			return new SyncQueueItem(r.OperationId, kind, Label(r), r.Type,
				r.Quarantine ?? r.Code ?? r.LastError, r.CreatedAtMs,
				kind == SyncQueueKind.Waiting && !r.Financial);
		})
		.ToList();

	/// <summary>
	/// Human label for one command.
	/// </summary>
	public static string Label(CommandRecord r) {
		var o = JsonText.ParseObject(r.PayloadJson);
		// offlineRef wins over every other label source; each lookup tolerates a null payload
		// object.
		if (NonEmpty(o,"offlineRef") is {} head) return head;
		foreach (var k in new[]{"name","tableLabel","categoryName"})
			if (NonEmpty(o,k) is {} v) return v;
		foreach (var k in new[]{"menuItem","updates"}) {
			if (NonEmpty(o?[k] as JsonObject,"name") is {} v) return v;
		}
		// An order route gives "#" plus the id's last six characters, e.g. "ord-12345678" becomes
		// "#345678".
		if (SignalRoutes.Parse(r.Route) is SignalRoutes.Route.Order oo) return "#"+Tail(oo.OrderId,6);
		// Last-ditch: the entity's id.
		if (r.Entity is {} e && e.Split(':') is var p && p.Length>0 && p[^1].Length>0)
			return Tail(p[^1],12);
		return "—"; // never blank: an empty row looks like a rendering bug, not a queue
	}

	/// <summary>
	/// Only a non-empty JSON string counts; numbers, nulls and "" give null so the next source is
	/// tried.
	/// </summary>
	static string? NonEmpty(JsonObject? o, string key) =>
		o?[key] is JsonValue v && v.GetValueKind()==JsonValueKind.String && v.GetValue<string>() is {Length:>0} s ? s : null;

	static string Tail(string s, int n) => s.Length<=n ? s : s[^n..];
}
