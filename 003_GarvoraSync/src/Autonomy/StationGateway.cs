using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// A signed wire event with its creation time, optional actor, commit callback and review list.
/// </summary>
public sealed record StationSigned(
	string Wire,
	long CreatedAtMs,
	CommandActor? Actor = null,
	Action? OnCommitted = null,
	IReadOnlyList<string>? Review = null);

public sealed class StationRefusedException(string code) : Exception("station_refused:" + code)
{
	public string Code { get; } = code;
}
