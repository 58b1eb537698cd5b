/*
 * Builds, merges, stores and checks stop-list changes for single menu options that were queued
 * while offline. Of records each location's target together with the prior state from the inverse
 * edit. Enqueue folds a new change into any entry for the same item, owner and key, and drops
 * changes that end as no-ops. Encode and Decode match OfflineQueueStore's delegate shapes, and
 * VerdictOf compares entries with canon to choose Stale, Already or Send.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

public static class OptionStopOutbox
{
	/// <summary>
	/// WasStopped per location comes from the inverse edit's On; a location missing from the
	/// inverse counts as not stopped.
	/// </summary>
	public static QueuedOptionStop Of(
		string itemId,
		string owner,
		string name,
		string label,
		string? categoryId,
		OptionStopEdit edit,
		OptionStopEdit inverse,
		long nowMs
	) =>
		new()
		{
			ItemId = itemId,
			Owner = owner,
			Name = name,
			Label = label,
			CategoryId = categoryId,
			Key = edit.Key,
			Locs = edit.Locs.ToDictionary(
				kv => kv.Key,
				kv => new QueuedStop(
					kv.Value.On,
					kv.Value.Until,
					inverse.Locs.TryGetValue(kv.Key, out var w) && w.On
				)
			),
			QueuedAtMs = nowMs,
		};

	/// <summary>
	/// Only the option key and each location's stop and until pair survive; WasStopped, names and
	/// the timestamp are dropped.
	/// </summary>
	public static OptionStopEdit ToEdit(QueuedOptionStop q) =>
		new(
			q.Key,
			q.Locs.ToDictionary(
				kv => kv.Key,
				kv => ((bool Stop, string? Until))(kv.Value.Stop, kv.Value.Until)
			)
		);

	/// <summary>
	/// Name, label and location set take no part in identity, so a relabelled option still merges
	/// with its earlier entry.
	/// </summary>
	private static bool Same(QueuedOptionStop a, QueuedOptionStop b) =>
		a.ItemId == b.ItemId && a.Owner == b.Owner && a.Key == b.Key;

	/// <summary>Same option twice while offline?</summary>
	public static QueuedOptionStop Merge(QueuedOptionStop old, QueuedOptionStop newer)
	{
		if (old == null || !Same(old, newer))
		{
			return newer;
		}
		var locs = new Dictionary<string, QueuedStop>();
		// A location found on one side keeps that side's entry. A location found on both takes the
		// newer target but the older WasStopped, which is the server state seen before the first
		// queued change.
		foreach (var loc in old.Locs.Keys.Union(newer.Locs.Keys))
		{
			old.Locs.TryGetValue(loc, out var a);
			newer.Locs.TryGetValue(loc, out var b);
			locs[loc] =
				a != null && b != null ? b with { WasStopped = a.WasStopped }
				: b ?? a!;
		}
		// Keeping old.QueuedAtMs makes staleness count from the first change, so repeated edits do
		// not extend an entry's life.
		return newer with { Locs = locs, QueuedAtMs = old.QueuedAtMs };
	}

	/// <summary>
	/// For example, a stop and then an unstop while offline merge to Stop=false, WasStopped=false,
	/// which counts as a no-op and is dropped. An empty Locs also counts as a no-op.
	/// </summary>
	public static bool IsNoop(QueuedOptionStop q) => q.Locs.Values.All(s => s.Stop == s.WasStopped && !s.Stop);

	public static IReadOnlyList<QueuedOptionStop> Enqueue(
		IReadOnlyList<QueuedOptionStop> list,
		QueuedOptionStop q
	)
	{
		var merged = Merge(list.FirstOrDefault(x => Same(x, q)), q);
		// Every matching entry is removed, and a kept merged entry goes to the end of the list.
		var next = list.Where(x => !Same(x, q)).ToList();
		if (!IsNoop(merged))
		{
			// One queued change per option. Having both stop and unstop queued for the same thing is confusing overkill.
			next.Add(merged);
		}
		return next;
	}

	public static MenuOutbox.Verdict VerdictOf(
		QueuedOptionStop q,
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> canon,
		long nowMs
	)
	{
		// 43200000 ms is 12 hours; older entries are Stale without looking at canon.
		if (nowMs - q.QueuedAtMs > 43200000L)
		{
			return MenuOutbox.Verdict.Stale;
		}
		var byLoc = canon.TryGetValue(q.Key, out var m) ? m : new Dictionary<string, string>();
		var at = DateTimeOffset.FromUnixTimeMilliseconds(nowMs);
		// Already needs every location's canon state to equal the target Stop, and a stop also
		// needs the canon string to equal Until. A location missing from canon reads as not
		// stopped, so an unstop there counts as done.
		var done = q.Locs.All(kv =>
			(byLoc.TryGetValue(kv.Key, out var orig) && MenuAvailability.IsStoplisted(true, orig, at))
				== kv.Value.Stop
			&& (!kv.Value.Stop || byLoc.GetValueOrDefault(kv.Key) == kv.Value.Until)
		);
		return done ? MenuOutbox.Verdict.Already : MenuOutbox.Verdict.Send;
	}

	public static string Encode(IEnumerable<QueuedOptionStop> list) =>
		new JsonArray(
				list.Select(x =>
					{
						var o = new JsonObject
						{
							["itemId"] = x.ItemId,
							["owner"] = x.Owner,
							["name"] = x.Name,
							["label"] = x.Label,
						};
						// categoryId and until are written only when they are non-null.
						if (x.CategoryId != null)
						{
							o["categoryId"] = x.CategoryId;
						}
						o["key"] = x.Key;
						o["queuedAtMs"] = x.QueuedAtMs;
						var l = new JsonObject();
						foreach (var (loc, s) in x.Locs)
						{
							var sj = new JsonObject { ["stop"] = s.Stop };
							if (s.Until != null)
							{
								sj["until"] = s.Until;
							}
							sj["wasStopped"] = s.WasStopped;
							l[loc] = sj;
						}
						o["locs"] = l;
						return o;
					}
				)
				.ToArray()
		)
		.ToJsonString();

	public static IReadOnlyList<QueuedOptionStop> Decode(string text)
	{
		var r = new List<QueuedOptionStop>();
		foreach (var o in OfflineQueueJson.Objects(text))
		{
			// Entries without an itemId or key, or whose key IsValidKey rejects, are skipped
			// rather than failing the whole load.
			if (Wire.Str(o, "itemId") is not string i || Wire.Str(o, "key") is not string key || !OptionStops.IsValidKey(key))
			{
				continue;
			}
			Dictionary<string, QueuedStop> locs = [];
			if (o["locs"] is JsonObject lo)
			{
				foreach (var (loc, sn) in lo)
				{
					if (sn is JsonObject so)
					{
						locs[loc] = new QueuedStop(
							Wire.Bool(so, "stop"),
							Wire.Str(so, "until"),
							Wire.Bool(so, "wasStopped")
						);
					}
				}
			}
			// Non-object location values are ignored; an entry left with no locations has nothing
			// to send and is skipped.
			if (locs.Count == 0)
			{
				continue;
			}
			// A null queuedAtMs becomes 0, which VerdictOf then treats as Stale.
			r.Add(new QueuedOptionStop
			{
				ItemId = i,
				Owner = Wire.Str(o, "owner") ?? "",
				Name = Wire.Str(o, "name") ?? "",
				Label = Wire.Str(o, "label") ?? "",
				CategoryId = Wire.Str(o, "categoryId"),
				Key = key,
				Locs = locs,
				QueuedAtMs = Wire.Lng(o, "queuedAtMs") ?? 0,
			});
		}
		return r;
	}
}
