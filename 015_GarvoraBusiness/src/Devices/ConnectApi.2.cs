/*
 * Sends authenticated requests to the brand's API and hands back every HTTP reply, whatever its
 * status, as a ConnectReply. It throws ConnectApiException in only two cases: when the bearer
 * delegate yields no token, or when the transport fails. The brand delegate is called again on
 * each request, so a brand change applies to the next call. Callers either branch on
 * ConnectReply.Ok or turn a failed reply into an exception with Fail. ConnectErrors.Of then sorts
 * exception codes into ConnectError categories, and Retryable picks the ones worth retrying.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Config;

namespace Garvora.Business.Devices;

/// <summary>
/// The connect request seam: sends authenticated requests to the brand's API base and returns
/// the status AND body for every reply. A missing session or a transport failure is thrown as
/// a <see cref="ConnectApiException"/>.
/// </summary>
public sealed class ConnectApi(IBusinessTransport transport, Func<BrandInfo> brand,
	Func<CancellationToken, Task<string?>> bearer) {
	/// <summary>The brand's request limiter.</summary>
	public BrandCircuit Circuit => brand().Circuit;

	public Task<ConnectReply> PostAsync(string path, JsonObject body, CancellationToken ct = default) =>
		SendAsync(HttpMethod.Post, path, body, ct);
	public Task<ConnectReply> GetAsync(string path, CancellationToken ct = default) =>
		SendAsync(HttpMethod.Get, path, null, ct);

	private async Task<ConnectReply> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct) {
		string? token;
		// A bearer failure other than cancellation counts as no token, so it surfaces as
		// "not_authenticated" with status 401, which Of maps to SessionEnded. Cancellation
		// propagates unchanged.
		try { token = await bearer(ct).ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) { token = null; }
		if (string.IsNullOrEmpty(token)) throw new ConnectApiException("not_authenticated", 401);

		ApiResponse raw;
		// TrimEnd keeps a base ending in "/" plus a path such as "/devices" joined by a single
		// slash. Every non-cancellation transport exception is replaced here, so its original type
		// and message are not kept.
		try { raw = await transport.SendAsync(method, brand().ApiBase.TrimEnd('/') + path, body?.ToJsonString(), token, ct).ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) {
			// Transport failure: thrown with status 0.
			throw new ConnectApiException("network_error", 0);
		}
		// When ParseObject yields null, an empty object stands in, so Body is never null and field
		// reads simply return null.
		var obj = BusinessEnv.ParseObject(raw.Body) ?? new JsonObject();
		return new ConnectReply(raw.Status, obj, raw.RetryAfterSec);
	}

	/// <summary>A failed reply → wire error (for callers that translate instead of branching).</summary>
	internal static ConnectApiException Fail(ConnectReply r) {
		// Lookup order is body "code", then "error", then the status. An empty 404 or 501 body
		// gives "unavailable", which Of maps to Unavailable. An empty 500 body gives "http_500",
		// which Of maps to Generic, and Generic is retryable.
		var code = ConnectJson.S(r.Body, "code") ?? ConnectJson.S(r.Body, "error") ?? (r.Status is 404 or 501 ? "unavailable" : $"http_{r.Status}");
		return new ConnectApiException(code, r.Status, r.RetryAfter, ConnectJson.S(r.Body, "message"));
	}
}

public sealed record ConnectReply(int Status, JsonObject Body, int? RetryAfter = null) {
	/// <summary>
	/// Any 2xx status counts as success; 3xx and above do not.
	/// </summary>
	public bool Ok => Status is >= 200 and < 300;
	/// <summary>code ?? error ?? http_N.</summary>
	public string ErrorCode() => ConnectJson.S(Body, "code") ?? ConnectJson.S(Body, "error") ?? $"http_{Status}";
}

public sealed class ConnectApiException(string code, int status, int? retryAfter = null, string? detail = null) : Exception(code) {
	public string Code { get; } = code;
	public int Status { get; } = status;
	public int? RetryAfter { get; } = retryAfter;
	public string? Detail { get; } = detail;
}

public static class ConnectErrors {
	/// <summary>
	/// Detail is the body's "message" as set by Fail, so "location_forbidden" with message
	/// "owner_only" maps to Generic. Any unlisted code, including every "http_N", also maps to
	/// Generic.
	/// </summary>
	public static ConnectError Of(ConnectApiException e) => e.Code switch {
		"not_found" => ConnectError.NotFound,
		"rate_limited" or "too_many_requests" => ConnectError.RateLimited,
		"link_session_not_allowed" => ConnectError.SessionNotAllowed,
		"not_authenticated" or "invalid_token" or "missing_token" or "no_session" => ConnectError.SessionEnded,
		"already_decided" => ConnectError.AlreadyDecided,
		"mfa_enabled" => ConnectError.Mfa,
		"password_reset_required" => ConnectError.PasswordReset,
		"as_not_allowed" => ConnectError.AsNotAllowed,
		"location_required" => ConnectError.LocationRequired,
		"location_forbidden" => e.Detail == "owner_only" ? ConnectError.Generic : ConnectError.LocationForbidden,
		"device_identity_unavailable" => ConnectError.DeviceIdentity,
		"device_employee_inactive" => ConnectError.DeviceInactive,
		"unavailable" or "device_code_unavailable" or "phone_link_unavailable" => ConnectError.Unavailable,
		"network_error" => ConnectError.Network,
		"link_code_not_used" or "device_code_not_used" => ConnectError.NotUsed,
		"session_unknown" or "link_session_unknown" => ConnectError.SessionUnknown,
		_ => ConnectError.Generic
	};

	/// <summary>
	/// Because Generic is included, unknown server codes are retried. Session, decision and account
	/// errors are not.
	/// </summary>
	public static bool Retryable(ConnectError e) => e is ConnectError.RateLimited or ConnectError.DeviceIdentity or ConnectError.Network or ConnectError.Generic;
}

/// <summary>Body field shorthands over <see cref="Wire"/>.</summary>
internal static class ConnectJson {
	/// <summary>Absent-or-empty reads null.</summary>
	public static string? S(this JsonObject o, string k) => Wire.Str(o, k) is { Length: > 0 } s ? s : null;
}

/// <summary>
/// A caller app for a device code.
/// </summary>
public sealed record DeviceCodeApp(string AppId, string Name, string Platform, string? AppVersion = null);

/// <summary>A location of the approved session.</summary>
public sealed record DeviceCodeLocation(string Id, string Name);
