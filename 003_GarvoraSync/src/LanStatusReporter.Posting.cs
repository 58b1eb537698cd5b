using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Session;
namespace Garvora.Sync;
/// <summary>
/// Pushes a device's LAN membership to the Team server: on a state change at most every 15
/// seconds, and at least every five minutes otherwise.
/// </summary>
public sealed partial class LanStatusReporter
{
	/// <summary>
	/// This client is shared by every reporter created without one. It is built only on first use.
	/// </summary>
	static readonly Lazy<HttpClient> DefaultHttp = new Lazy<HttpClient>(() => new HttpClient
	{
		Timeout = TimeSpan.FromSeconds(10L)
	});
	readonly Func<ValueTask<string>> _apiBase;
	readonly Func<ValueTask<string?>>? _idToken;
	readonly HttpClient _http;
	readonly Func<long> _clock;
	readonly object _lock = new object();
	/// <summary>
	/// Starting at half of long.MinValue keeps now minus this value from overflowing, while still
	/// making the first report due at once.
	/// </summary>
	long _lastSentAt = long.MinValue / 2;
	string? _lastStateKey;
	/// <param name="apiBase">Resolved per report, never captured.</param>
	public LanStatusReporter(Func<ValueTask<string>> apiBase, Func<ValueTask<string?>>? idToken = null, HttpClient? http = null, Func<long>? clock = null)
	{
		_apiBase = apiBase;
		_idToken = idToken;
		_http = http ?? DefaultHttp.Value;
		_clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
	}
	/// <summary>
	/// Wires a reporter to the user's single session store, so it always reports the vault the user
	/// is actually signed into and the token that authorizes it.
	/// </summary>
	public static LanStatusReporter ForSession(ISessionProviding sessions, HttpClient? http = null)
	{
		return new LanStatusReporter(() => ValueTask.FromResult(sessions.Brand.ApiBase), async delegate
		{
			try
			{
				return await sessions.CurrentIdTokenAsync(CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception)
			{
				// If getting the token fails, the report is still posted, without an Authorization
				// header.
				return (string?)null;
			}
		}, http);
	}
	/// <summary>True when the status is new, changed, or due for its periodic refresh.</summary>
	public bool ShouldSend(LanStatus status, long? nowMs = null)
	{
		long now = nowMs ?? _clock();
		string stateKey = StateKey(status);
		lock (_lock)
		{
			long elapsed = now - _lastSentAt;
			if (elapsed >= 300000L)
			{
				return true;
			}
			// A changed state still waits until 15 seconds have passed since the last send. An
			// unchanged state waits the full five minutes.
			return stateKey != _lastStateKey && elapsed >= 15000L;
		}
	}
	/// <summary>
	/// Posts the report if one is due; returns the server's reply, or null when nothing needed
	/// sending or the request failed.
	/// </summary>
	/// <param name="force">Posts regardless of the cadence gate.</param>
	public async Task<LanStatusReportReply?> ReportAsync(string grant, string? locationId, LanStatus status, string deviceLabel, string appVersion, IReadOnlyList<string> caps, bool force = false, CancellationToken ct = default(CancellationToken))
	{
		if (!force && !ShouldSend(status))
		{
			return null;
		}
		JsonArray jsonArray = new JsonArray();
		foreach (LanRegistryPeer peer in status.Peers)
		{
			jsonArray.Add(new JsonObject { ["id"] = peer.Id, ["ip"] = peer.Ip, ["port"] = peer.Port });
		}
		JsonObject jsonObject = new JsonObject
		{
			["enabled"] = !status.Isolated,
			["self"] = ((locationId == null) ? null : new JsonObject { ["locationId"] = locationId }),
			["peers"] = ((jsonArray.Count == 0) ? null : jsonArray),
			["device"] = new JsonObject { ["label"] = deviceLabel, ["appVersion"] = appVersion, ["caps"] = new JsonArray(caps.Select((c) => JsonValue.Create(c)).ToArray()) }
		};
		string apiBase = await _apiBase().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			string bearer = ((_idToken != null) ? (await _idToken().ConfigureAwait(continueOnCapturedContext: false)) : null);
			var (statusCode, json) = await PostOnceAsync(apiBase, jsonObject, bearer, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (!HttpReplies.IsResponsive(statusCode))
			{
				return null;
			}
			lock (_lock)
			{
				// The cadence is recorded only after a responsive reply, so a failed or rejected
				// post leaves the next call due and it retries. The time is read from the clock
				// even when the caller passed nowMs.
				_lastSentAt = _clock();
				_lastStateKey = StateKey(status);
			}
			return ParseReply(json);
		}
		catch (Exception)
		{
			return null;
		}
	}
	async Task<(HttpStatusCode StatusCode, string? Json)> PostOnceAsync(string apiBase, JsonObject payload, string? bearer, CancellationToken ct)
	{
		HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiBase + "/admin/storage/lan-status")
		{
			Content = new StringContent(LanJson.Write(payload), Encoding.UTF8, "application/json")
		};
		try
		{
			if (bearer != null)
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
			}
			using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
			string? body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			return (response.StatusCode, body);
		}
		finally
		{
			request.Dispose();
		}
	}
	static string StateKey(LanStatus s)
	{
		// Peers count only by number, and errors only by presence. A peer changing address, or an
		// error text changing, is sent only at the five-minute refresh.
		return $"{s.Role}|{s.LeaderId}|{s.BridgeId}|{s.Isolated}|{s.Reason}|{s.Peers.Count}|{s.StorageError != null}|{s.DiscoveryError != null}";
	}
}
/// <summary>
/// What the Team server returned for one membership report.
/// </summary>
public sealed record LanStatusReportReply(bool Ok, bool Enabled, string? ServerNow, int OnlineOtherPeers, bool ActiveBridge, bool Revoked = false);
