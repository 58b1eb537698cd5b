using System.Text.Json.Nodes;

namespace Garvora.Sync;

public sealed partial class LanStatusReporter
{
	/// <summary>
	/// Reads the server's reply to a membership report. A revoked membership comes back as an
	/// error code; any other error, or a body that is not a JSON object, gives null. Absent fields
	/// keep the device as it is: enabled, no peers, no bridge.
	/// </summary>
	static LanStatusReportReply? ParseReply(string? json)
	{
		JsonObject? o;
		try { o = json is null ? null : JsonNode.Parse(json) as JsonObject; }
		catch (System.Text.Json.JsonException) { return null; }
		if (o is null) return null;
		var error = JsonText.Str(o, "error");
		if (error is "revoked" or "not_a_member") return new LanStatusReportReply(false, false, null, 0, false, Revoked: true);
		if (error is not null) return null;
		return new LanStatusReportReply(
			Flag(o["ok"]) ?? true,
			Flag(o["enabled"]) ?? true,
			JsonText.Str(o, "serverNow"),
			o["onlineOtherPeers"] is JsonValue n && n.TryGetValue<int>(out var peers) ? peers : 0,
			Flag(o["activeBridge"]) ?? false);
	}

	static bool? Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}

/// <summary>One peer of a membership report, as the registry lists it: the node id, and its
/// address when known. A status names its peers by node id alone.</summary>
public sealed record LanRegistryPeer(string Id, string? Ip = null, int? Port = null)
{
	public static explicit operator LanRegistryPeer(string nodeId) => new(nodeId);
}

/// <summary>HTTP reply classes.</summary>
static class HttpReplies
{
	/// <summary>The server answered the request itself: a success, or a 403 refusal that carries
	/// its reason.</summary>
	public static bool IsResponsive(System.Net.HttpStatusCode code) =>
		(int)code is >= 200 and <= 299 or 403;
}
