using Garvora.Business.Data;
using System.Text.Json.Nodes;

namespace Garvora.Business.Orders;

/// <summary>Thin repository over the admin pause endpoints.</summary>
public sealed class StorePauseRepository(BusinessEnv env) : IStorePauseApi
{
	/// <summary>
	/// The location id is escaped because it travels in the query string.
	/// </summary>
	public Task<StorePauseState> ReadAsync(string locationId, CancellationToken ct = default) =>
		CallAsync(HttpMethod.Get, $"{StorePauseCodec.Path}?locationId={Uri.EscapeDataString(locationId)}", null, ct);

	public Task<StorePauseState> SetAsync(PauseRequest req, CancellationToken ct = default) =>
		CallAsync(HttpMethod.Post, StorePauseCodec.Path, StorePauseCodec.Body(req), ct);

	private async Task<StorePauseState> CallAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
	{
		ApiResponse r = await env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
		// An unsuccessful response or a non-object payload reads as Open instead of throwing.
		return (r.Ok && BusinessEnv.ParseObject(r.Body) is JsonObject o) ? StorePauseCodec.Parse(o) : StorePauseState.OpenState;
	}
}

/// <summary>Who may act on the switch: owners always; staff with a manager section only while
/// <see cref="StaffServerReady"/> is on.</summary>
public static class StorePauseRights
{
	public static readonly IReadOnlySet<string> ManagerSections = new HashSet<string> { "orders", "pos" };

	/// <summary>Whether staff sections may act; off, so only the owner can.</summary>
	public const bool StaffServerReady = false;

	/// <summary>
	/// Owners pass outright. Staff need the flag and a section that matches after trimming and
	/// lowercasing. Null sections deny staff.
	/// </summary>
	public static bool CanPause(bool isOwner, IReadOnlyCollection<string>? sections, bool staffServerReady = StaffServerReady) =>
		isOwner || (staffServerReady && sections is not null && sections.Any(s => ManagerSections.Contains(s.Trim().ToLowerInvariant())));
}
