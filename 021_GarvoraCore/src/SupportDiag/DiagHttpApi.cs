/*
 * Wraps the diag HTTP endpoints for listing pending requests, answering one, starting a
 * self-initiated diag, uploading parts and completing the upload. Pending, answer and self first
 * resolve auth through the injected callback and send the bearer token and Origin from DiagAuth.
 * Part upload and completion authenticate with the ticket header against the uploadBase returned
 * by answer or self. Every request goes through CallAsync, which sends, parses the JSON body and
 * turns a non-2xx status or a transport failure into DiagHttpException. The parsing helpers drop
 * malformed entries and cut long strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Core.SupportDiag;

/// <summary>Thin client über <c>/remote/diag/*</c> (Spec „Minimale API“). Die Token-Behandlung (Lokal-Read, 401-Retry) gehört in die konkrete Auth-Schicht — hier kommt sie als Callback herein. Unerreichbar ≠ Kundendaten weg: Netzwerkfehler werfen, den Verstoß pro Event/Marker hält der Aufrufer (Sensor-Runner bzw. Agent).</summary>
public sealed class DiagHttpApi : IDiagApi
{
    /// <summary>
    /// Called on each request; AuthAsync turns a null result or a non-cancellation throw into a
    /// 401.
    /// </summary>
    private readonly Func<CancellationToken, Task<DiagAuth?>> _auth;
    private readonly HttpClient _http;

    public DiagHttpApi(Func<CancellationToken, Task<DiagAuth?>> auth, HttpClient? http = null)
    {
        _auth = auth;
        // Eigener Client mit Timeout — teilt sich NICHT den statischen HttpClient des
        // vorhandenen Cloud-Clients (einmal konfiguriere ich keine fremde Instanz um).
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// A 2xx response with an empty or non-object body gives a null root, which ParsePending
    /// returns as an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DiagPending>> PendingAsync(CancellationToken ct = default)
    {
        var auth = await AuthAsync(ct).ConfigureAwait(false);
        // TrimEnd avoids a double slash when ApiBase ends with '/'.
        var root = await CallAsync(HttpMethod.Get, auth.ApiBase.TrimEnd('/') + "/remote/diag/pending", Bearer(auth), auth.Origin, body: null, ct).ConfigureAwait(false);
        return ParsePending(root);
    }

    public async Task<DiagAnswerReply> AnswerAsync(string id, bool accept, DiagDevice? device, CancellationToken ct = default)
    {
        // The id is checked before auth or network because it is placed into the URL path.
        if (!DiagContract.IsDiagId(id)) throw new ArgumentException("bad id", nameof(id));
        var auth = await AuthAsync(ct).ConfigureAwait(false);
        var body = new JsonObject { ["decision"] = accept ? "accept" : "decline" };
        if (device is not null) body["device"] = DeviceJson(device);
        // A 2xx response without a JSON object falls back to an empty object, so every reply field
        // is null instead of throwing.
        var root = await CallAsync(HttpMethod.Post, auth.ApiBase.TrimEnd('/') + $"/remote/diag/{id}/answer", Bearer(auth), auth.Origin, body.ToJsonString(), ct).ConfigureAwait(false) ?? new JsonObject();
        return new DiagAnswerReply(Str(root, "state"), Str(root, "uploadTicket"), Str(root, "uploadBase"), Str(root, "uploadExpiresAt"));
    }

    public async Task<DiagSelfReply> SelfAsync(string? note, IReadOnlyList<string> parts, DiagDevice device, CancellationToken ct = default)
    {
        var auth = await AuthAsync(ct).ConfigureAwait(false);
        var body = new JsonObject();
        var n = note?.Trim();
        // A note that is null or whitespace is omitted, and a trimmed note over 200 chars keeps
        // its first 200.
        if (!string.IsNullOrEmpty(n)) body["note"] = n.Length > 200 ? n[..200] : n;
        var ps = new JsonArray();
        // Part names are sent as given and are not checked against DiagContract here.
        foreach (var p in parts) ps.Add(p);
        body["parts"] = ps;
        if (device is not null) body["device"] = DeviceJson(device);
        var root = await CallAsync(HttpMethod.Post, auth.ApiBase.TrimEnd('/') + "/remote/diag/self", Bearer(auth), auth.Origin, body.ToJsonString(), ct).ConfigureAwait(false) ?? new JsonObject();
        var id = Str(root, "id");
        if (!DiagContract.IsDiagId(id)) throw new DiagHttpException("bad_reply", 200); // 200 OK ≠ Erfolg
        // A missing "ref" becomes an empty string, while the upload fields may stay null.
        return new DiagSelfReply(id!, Str(root, "ref") ?? "", Str(root, "uploadTicket"), Str(root, "uploadBase"), Str(root, "uploadExpiresAt"));
    }

    /// <summary>
    /// Part uploads send no bearer token and no Origin, only the ticket header, and the part name
    /// is validated before it goes into the path.
    /// </summary>
    public async Task PutPartAsync(string uploadBase, string part, string ticket, string body, CancellationToken ct = default)
    {
        if (!DiagContract.IsPartName(part)) throw new ArgumentException("bad part", nameof(part));
        await CallAsync(HttpMethod.Put, uploadBase.TrimEnd('/') + "/part/" + part, Ticket(ticket), origin: null, body, ct).ConfigureAwait(false);
    }

    public async Task CompleteAsync(string uploadBase, string ticket, IReadOnlyDictionary<string, string> parts, CancellationToken ct = default)
    {
        var ps = new JsonObject();
        // Each entry becomes a string property, giving a body of the form
        // {"parts":{name:value,...}}.
        foreach (var (k, v) in parts) ps[k] = v;
        await CallAsync(HttpMethod.Post, uploadBase.TrimEnd('/') + "/complete", Ticket(ticket), origin: null, new JsonObject { ["parts"] = ps }.ToJsonString(), ct).ConfigureAwait(false);
    }

    private static JsonObject DeviceJson(DiagDevice d)
    {
        // A blank name is omitted, and a longer name is cut to 80 chars.
        var o = new JsonObject { ["kind"] = d.Kind };
        if (!string.IsNullOrWhiteSpace(d.Name)) o["name"] = d.Name.Length > 80 ? d.Name[..80] : d.Name;
        return o;
    }

    private async Task<DiagAuth> AuthAsync(CancellationToken ct)
    {
        DiagAuth? auth;
        try { auth = await _auth(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { auth = null; }
        return auth ?? throw new DiagHttpException("unauthorized", 401);
    }

    /// <summary>
    /// A blank token throws 401 while the headers are built, so no request is sent.
    /// </summary>
    private static Dictionary<string, string> Bearer(DiagAuth a)
        => new() { ["Authorization"] = "Bearer " + (string.IsNullOrWhiteSpace(a.Token) ? throw new DiagHttpException("unauthorized", 401) : a.Token) };

    private static Dictionary<string, string> Ticket(string ticket) => new() { ["X-Diag-Ticket"] = ticket };

    private async Task<JsonObject?> CallAsync(HttpMethod method, string url, Dictionary<string, string> headers, string? origin, string? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        foreach (var (k, v) in headers)
            if (k == "Authorization") req.Headers.Authorization = AuthenticationHeaderValue.Parse(v);
            else req.Headers.TryAddWithoutValidation(k, v);
        var o = origin?.Trim().TrimEnd('/');
        if (!string.IsNullOrEmpty(o) && (o.StartsWith("https://", StringComparison.Ordinal) || o.StartsWith("http://", StringComparison.Ordinal)))
            req.Headers.TryAddWithoutValidation("Origin", o);
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        HttpResponseMessage resp;
        try
        {
            // A transport failure not caused by ct, including an HttpClient timeout that surfaces
            // as TaskCanceledException, becomes network/0. If ct was cancelled, the original
            // exception propagates.
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException) && !ct.IsCancellationRequested)
        {
            // Timeout/Host zu: unerreichbar ≠ Kundendaten weg
            throw new DiagHttpException("network", 0);
        }
        using (resp)
        {
            string raw;
            // A failed body read is treated as an empty body, so the status code still decides the
            // outcome.
            try { raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or IOException) { raw = ""; }
            JsonObject? root = null;
            // Malformed JSON and JSON that is not an object both leave root null.
            try { root = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw) as JsonObject; } catch (System.Text.Json.JsonException) { }
            var code = (int)resp.StatusCode;
            if (code is < 200 or > 299)
            {
                // Netzwerkfehler ist „unerreichbar“ (darf die Daten behalten) — niemals 0!
                var err = Str(root, "error") ?? (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "unauthorized" : "http_" + code);
                // The body's integer retryAfterSec wins. Otherwise the Retry-After header is used
                // only in its delta form, truncated to whole seconds, and the date form leaves it
                // null.
                int? ra = (root?["retryAfterSec"] as JsonValue)?.TryGetValue<int>(out var s) == true ? s : null;
                ra ??= resp.Headers.RetryAfter?.Delta is { } d ? (int)d.TotalSeconds : null;
                throw new DiagHttpException(err, code, ra);
            }
            // A 2xx response returns root, which may be null.
            return root;
        }
    }

    // ---- Parsing ----
    private static string? Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    public static IReadOnlyList<DiagPending> ParsePending(JsonObject? o)
    {
        // A missing or non-array "requests" yields an empty list.
        if (o?["requests"] is not JsonArray arr) return Array.Empty<DiagPending>();
        var list = new List<DiagPending>(arr.Count);
        foreach (var node in arr)
        {
            if (node is not JsonObject r) continue;
            var id = Str(r, "id");
            if (!DiagContract.IsDiagId(id)) continue;
            // Non-string or invalid part names are dropped, and if none remain the request falls
            // back to the full DiagContract.Parts list.
            var parts = r["parts"] is JsonArray pa ? pa.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).Where(DiagContract.IsPartName).Select(s => s!).ToList() : new List<string>();
            if (parts.Count == 0) parts = DiagContract.Parts.ToList();
            var note = Str(r, "note");
            list.Add(new DiagPending(
                id!,
                Cut(Str(r, "operatorName") ?? "Garvora", 120),
                note is null ? null : Cut(note, 200),
                parts,
                Str(r, "locationId"),
                Str(r, "createdAt"),
                ParseIso(Str(r, "expiresAt"))));
        }
        return list;
    }

    private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// Null or unparsable input gives null. A string without an offset is taken as UTC, and one
    /// with an offset such as +02:00 is converted to offset zero.
    /// </summary>
    public static DateTimeOffset? ParseIso(string? s) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}
