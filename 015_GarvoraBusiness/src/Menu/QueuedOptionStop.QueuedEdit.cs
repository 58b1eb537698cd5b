namespace Garvora.Business.Menu;

/// <summary>Per location target. Until decides temp vs permanent. WasStopped is the server state captured at queue time so we can tell whether another device has flipped the same option in the meantime.</summary>
public sealed record QueuedStop(bool Stop, string? Until, bool WasStopped);

public sealed record QueuedEdit
{
	public required string ItemId { get; init; }
	public string Name { get; init; } = "";
	public string Owner { get; init; } = "";
	public string? CategoryId { get; init; }

	public bool HasPrice { get; init; }
	public double? Price { get; init; }
	public string? PriceLoc { get; init; }

	/// <summary>Canon at queue time so another device changing it meanwhile is not clobbered.</summary>
	public double? PriceBefore { get; init; }

	public bool HasGlobalStop { get; init; }
	public bool Stoplist { get; init; }
	public string? StoplistUntil { get; init; }

	/// <summary>Global state captured at queue time.</summary>
	public bool GlobalWasStopped { get; init; }

	public IReadOnlyDictionary<string, QueuedStop> LocalStops { get; init; } = new Dictionary<string, QueuedStop>();

	/// <summary>
	/// This takes part in SameAs, so identical edits queued at different times differ.
	/// </summary>
	public long QueuedAtMs { get; init; }

	public bool SameAs(QueuedEdit o)
	{
		// Record equality compares LocalStops by reference, so o's dictionary is swapped in first.
		// The contents are then compared by count and per-key value.
		var a = this with { LocalStops = o.LocalStops };
		return a == o && LocalStops.Count == o.LocalStops.Count && LocalStops.All(kv => o.LocalStops.TryGetValue(kv.Key, out var w) && w == kv.Value);
	}
}
