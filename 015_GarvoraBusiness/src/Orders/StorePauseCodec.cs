using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Garvora.Business.Orders;

/// <summary>Wire codec for the store pause switch: request bodies, state parsing and failure mapping.
///
/// Wire: GET/POST `/admin/integrations/pause` with body
/// `{ locationId, mode, until?, minutes?, extraPrepMinutes?, scope, reason? }`, response/state
/// `{ paused, mode, until, extraPrepMinutes, scope, reason, setBy, setAt }`.</summary>
public static class StorePauseCodec
{
	public const string Path = "/admin/integrations/pause";

	/// <summary>Decodes a server pause object; anything absent or null reads as Open, so the switch never
	/// turns a store off by itself.</summary>
	public static StorePauseState Parse(JsonObject? o)
	{
		if (o is null) return StorePauseState.OpenState;
		// Whitespace-only strings count as absent.
		static string? Str(JsonObject p, string k) => p[k] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s) ? s : null;
		// Only a JSON true pauses. A string "true" or a number does not.
		bool paused = o["paused"] is JsonValue pv && pv.TryGetValue(out bool pb) && pb;
		PauseMode mode = PauseWire.ModeOf(Str(o, "mode"));
		int extra = 0;
		// Fractional minutes are truncated and then clamped: 250.7 gives 240 and -3 gives 0. A
		// non-number leaves 0.
		if (o["extraPrepMinutes"] is JsonValue ev && ev.TryGetValue(out double ed) && double.IsFinite(ed)) extra = Math.Clamp((int)ed, 0, 240);
		HashSet<PauseChannel> scope = [];
		if (o["scope"] is JsonArray arr)
		{
			List<string> wires = arr.OfType<JsonValue>().Select(x => x.TryGetValue(out string? s) ? s : null).OfType<string>().ToList();
			// "all" anywhere in the scope yields an empty channel set, which Body sends back as
			// "all". Unknown channel names are dropped.
			if (!wires.Any(x => x.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)))
				foreach (string w in wires)
				{
					if (PauseWire.ChannelOf(w) is { } ch) scope.Add(ch);
				}
		}
		// When not paused, every pause field resets. SetBy and SetAt are kept either way.
		return new StorePauseState(
			Paused: paused,
			Mode: paused ? mode : PauseMode.Open,
			Until: paused ? Str(o, "until") : null,
			ExtraPrepMinutes: paused && mode == PauseMode.Busy ? extra : 0,
			Channels: paused ? scope : [],
			Reason: paused ? (Str(o, "reason") ?? "") : "",
			SetBy: Str(o, "setBy") ?? "",
			SetAt: Str(o, "setAt") ?? "");
	}

	/// <summary>True while the state is an honoured, open-ended-or-future pause. An expired `until`
	/// reads as Open at once; an unreadable one keeps the pause.</summary>
	public static bool Active(StorePauseState? s, DateTimeOffset now) =>
		s is not null && s.Paused && s.Mode != PauseMode.Open
		&& (string.IsNullOrWhiteSpace(s.Until) || s.UntilAt is not { } u || u > now);

	/// <summary>End of the local day (23:59) in the given zone as a UTC instant, DST-safe.</summary>
	public static DateTimeOffset EndOfDay(DateTimeOffset now, TimeZoneInfo zone)
	{
		DateTimeOffset local = TimeZoneInfo.ConvertTime(now, zone);
		// The 23:59 wall time is built with Unspecified kind so ConvertTimeToUtc reads it in the
		// given zone rather than as local or UTC.
		return new(TimeZoneInfo.ConvertTimeToUtc(new DateTime(local.Year, local.Month, local.Day, 23, 59, 0, DateTimeKind.Unspecified), zone), TimeSpan.Zero);
	}

	/// <summary>Builds the write the operator asked for from one of the term choices. Minute terms are
	/// clamped to a day; 'until close' resolves to the end of the local working day (the device zone when no
	/// zone is given) on the `until` wire, or a 1-minute term when that day is already past.</summary>
	public static PauseRequest RequestFor(string locationId, PauseMode mode, PauseTerm term, IReadOnlySet<PauseChannel> channels, int busyExtra, string? reason, DateTimeOffset now, TimeZoneInfo? zone = null)
	{
		int? minutes = null;
		string? until = null;
		switch (term)
		{
			case PauseTerm.MinutesTerm m: minutes = Math.Clamp(m.Minutes, 1, 1440); break;
			case PauseTerm.CustomTerm c: minutes = Math.Clamp(c.Minutes, 1, 1440); break;
			default:
				DateTimeOffset eod = EndOfDay(now, zone ?? TimeZoneInfo.Local);
				// At or within 60 s of 23:59 local, an until would already be past or nearly so. A
				// 1-minute term is sent instead, for example at 23:58:30.
				if (eod <= now.AddSeconds(60)) minutes = 1; else until = FormatInstant(eod);
				break;
		}
		string? trimmed = reason?.Trim();
		// The reason is trimmed and cut to 200 characters. A blank reason becomes null.
		if (trimmed is not null && trimmed.Length > 200) trimmed = trimmed[..200];
		// Extra prep is sent only for Busy, kept within 0–240.
		return new PauseRequest(locationId, mode, minutes, until, mode == PauseMode.Busy ? Math.Clamp(busyExtra, 0, 240) : null, channels, string.IsNullOrEmpty(trimmed) ? null : trimmed);
	}

	/// <summary>Back to Open for the location.</summary>
	public static PauseRequest ResumeRequest(string locationId) => new(locationId, PauseMode.Open, null, null, null, null, null);

	/// <summary>POST body for a pause request.</summary>
	public static JsonObject Body(PauseRequest r)
	{
		JsonObject o = new() { ["locationId"] = r.LocationId, ["mode"] = PauseWire.Wire(r.Mode) };
		// An Open request carries only location, mode and scope.
		if (r.Mode != PauseMode.Open)
		{
			// An until wins over minutes when both are set.
			if (!string.IsNullOrWhiteSpace(r.UntilIso)) o["until"] = r.UntilIso!;
			else if (r.Minutes is { } mi) o["minutes"] = mi;
			// Busy without extra prep sends 15, matching the optimistic display.
			if (r.Mode == PauseMode.Busy) o["extraPrepMinutes"] = r.ExtraPrepMinutes ?? 15;
			if (r.Reason is not null) o["reason"] = r.Reason;
		}
		// An empty channel set means every channel. Otherwise channels follow PauseWire.Channels
		// order, and any channel not listed there is left out.
		if (r.Channels.Count == 0) o["scope"] = "all";
		else
		{
			JsonArray scope = new();
			foreach (PauseChannel c in PauseWire.Channels.Where(r.Channels.Contains)) scope.Add(PauseWire.Wire(c));
			o["scope"] = scope;
		}
		return o;
	}

	/// <summary>What the switch reads if the settle call has not landed yet: the change shows at once,
	/// the server state replaces it when the call resolves.</summary>
	public static StorePauseState Optimistic(PauseRequest r, DateTimeOffset now)
	{
		if (r.Mode == PauseMode.Open) return StorePauseState.OpenState;
		// With neither until nor minutes, the display assumes 30 minutes from now.
		string until = r.UntilIso ?? FormatInstant(now.AddMinutes(r.Minutes ?? 30));
		return new StorePauseState(true, r.Mode, until, r.Mode == PauseMode.Busy ? r.ExtraPrepMinutes ?? 15 : 0, r.Channels, r.Reason ?? "", "", FormatInstant(now));
	}

	// ── undo / restore semantics ───────────────────────────

	/// <summary>An instant as a UTC ISO wire string, with milliseconds only when it has any.</summary>
	public static string FormatInstant(DateTimeOffset at)
	{
		DateTimeOffset u = at.ToUniversalTime();
		// Example: 12:00:00.000 gives "…T12:00:00Z" and 12:00:00.250 gives "…T12:00:00.250Z".
		return u.Millisecond == 0
			? u.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
			: u.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
	}

	/// <summary>Parses an optional `until` wire instant; empty or unparseable strings give null.</summary>
	public static DateTimeOffset? ParseInstant(string? s)
	{
		string t = s?.Trim() ?? "";
		// Strings without an offset are read as UTC.
		return t.Length > 0 && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d) ? d.ToUniversalTime() : null;
	}

	/// <summary>The request that restores the previous switch state for undo: null when the previous
	/// state had nothing to honour, otherwise the same mode/until/channels/reason/extra re-written
	/// (a pause without a readable end is re-sent as a fresh +30min from now).</summary>
	public static PauseRequest? RestoreRequest(string locationId, StorePauseState prev, DateTimeOffset now)
	{
		if (!Active(prev, now)) return null;
		// A readable end is re-sent as the same absolute instant, so an undo never extends the
		// original pause.
		return new PauseRequest(locationId, prev.Mode, prev.UntilAt is null ? 30 : null, prev.UntilAt is { } u ? FormatInstant(u) : null,
			prev.Mode == PauseMode.Busy ? prev.ExtraPrepMinutes : null, prev.Channels,
			string.IsNullOrWhiteSpace(prev.Reason) ? null : prev.Reason);
	}

	/// <summary>Reach failures are "please try again"; a 501/404/405 is the server action not being
	/// available; 401/403 own their sections.</summary>
	public static PauseFailure FailureOf(Exception e) => e switch
	{
		PauseApiException { Status: 0 } => PauseFailure.Offline,
		PauseApiException { Status: 401 } => PauseFailure.Session,
		PauseApiException { Status: 403 } => PauseFailure.Forbidden,
		PauseApiException { Status: 404 or 405 or 501 } => PauseFailure.Unavailable,
		PauseApiException { Status: >= 500 } => PauseFailure.Server,
		PauseApiException => PauseFailure.Rejected,
		HttpRequestException { StatusCode: null } => PauseFailure.Offline,
		SocketException or TaskCanceledException => PauseFailure.Offline,
		_ => PauseFailure.Server,
	};

	/// <summary>`HH:mm` for inline "until 19:42" wording, in the given zone or else the device's.</summary>
	public static string LocalTime(DateTimeOffset at, TimeZoneInfo? zone = null) => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("HH:mm", CultureInfo.InvariantCulture);
}
