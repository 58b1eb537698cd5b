namespace Garvora.Device.Bridge;

using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>One Gym Bridge paired to the signed-in user: its stable
/// id, the name the bridge reported, and its private LAN ip.</summary>
public sealed record LanBridgeSuggestion(string BridgeId, string Name, string Host);

/// <summary>Gym Bridges paired to the signed-in user, suggested by
/// their private LAN addresses.
///
/// <para>The server reports the LAN addresses each paired bridge
/// last sent; only private IPv4 addresses are kept.</para></summary>
public static class LanBridgeSuggest
{
	/// <summary>Parse the server's lan-endpoints roster, keeping one
	/// entry per distinct private ip. Pure: the server's <c>lanAddrs</c>
	/// are dotted quads, and only private ones are kept — anything else
	/// is dropped, as are malformed rows and entries with no usable ip.
	/// A body that is not JSON yields an empty list.</summary>
	public static IReadOnlyList<LanBridgeSuggestion> Parse(string body)
	{
		var result = new List<LanBridgeSuggestion>();
		try
		{
			using var doc = JsonDocument.Parse(body);
			if (doc.RootElement.ValueKind != JsonValueKind.Object ||
			    !doc.RootElement.TryGetProperty("bridges", out var bridges) ||
			    bridges.ValueKind != JsonValueKind.Array)
				return result;
			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (var item in bridges.EnumerateArray())
			{
				if (item.ValueKind != JsonValueKind.Object ||
				    !item.TryGetProperty("lanAddrs", out var addrsEl) ||
				    addrsEl.ValueKind != JsonValueKind.Array)
					continue;
				// Only the first private address of a bridge is used; later ones are ignored even
				// if the first duplicates another bridge.
				var host = addrsEl.EnumerateArray()
					.Where(a => a.ValueKind == JsonValueKind.String)
					.Select(a => a.GetString()!)
					.FirstOrDefault(IsPrivateIp4);
				// A bridge whose address is already taken by an earlier bridge is dropped, so the
				// first bridge listed wins.
				if (host is null || !seen.Add(host)) continue;
				result.Add(new LanBridgeSuggestion(
					Str(item, "bridgeId"), Str(item, "name").Trim(), host));
			}
		}
		catch (JsonException)
		{
			// Not JSON: nothing to suggest.
		}
		return result;
	}

	/// <summary>GET <c>/bridge/lan-endpoints</c> as the signed-in user,
	/// sending the ID token as the bearer. Null when the call failed.</summary>
	public static async Task<IReadOnlyList<LanBridgeSuggestion>?> FetchAsync(
		HttpClient http, string apiBase, string idToken,
		string? locationId = null, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(http);
		var url = $"{apiBase.TrimEnd('/')}/bridge/lan-endpoints";
		// Blank or whitespace-only location ids add no query parameter.
		if (!string.IsNullOrWhiteSpace(locationId))
			url += "?locationId=" + Uri.EscapeDataString(locationId);
		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Get, url);
			// Added without validation so an unusual token does not throw on header parsing.
			req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
			using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
			// Non-success responses return null, kept apart from a successful empty list.
			if (!resp.IsSuccessStatusCode) return null;
			return Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
		}
		catch (Exception ex) when (ex is HttpRequestException
		                              or TaskCanceledException
		                              or UriFormatException
		                              or InvalidOperationException)
		{
			// Unreachable / timed out.
			return null;
		}
	}

	/// <summary>True for the private ranges: RFC 1918.</summary>
	public static bool IsPrivateIp4(string s)
	{
		var parts = s.Trim().Split('.');
		if (parts.Length != 4) return false;
		var o = new int[4];
		for (var i = 0; i < 4; i++)
			if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out o[i])
			    || o[i] > 255 || parts[i] != o[i].ToString(CultureInfo.InvariantCulture))
				return false;
		return o[0] == 10
			|| (o[0] == 172 && o[1] is >= 16 and <= 31)
			|| (o[0] == 192 && o[1] == 168);
	}

	private static string Str(JsonElement o, string name) =>
		o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
			? v.GetString()!
			: "";
}
