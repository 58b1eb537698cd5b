namespace Garvora.Pos.Service.PrintQueue;

using System.Globalization;
using System.Text.Json;

/// <summary>One row of the Print Bridge's bounded `/jobs` dead-letter inspection view. Field names
/// mirror the bridge's wire contract (`PrintBridge.JobsView`).
/// </summary>
public sealed record BridgePrintJob(
    string OpId,
    string? DeviceId,
    string? Role,
    bool OpenDrawer,
    DateTimeOffset? Created,
    int Attempts,
    string? LastErr,
    string? Status);

/// <summary>The dead-letter jobs the Bridge is currently holding for an operator's decision, plus
/// the two availability facts a fail-visible view needs to distinguish.
///
/// CRITICAL: `Reachable` and "legacy, unsupported" must stay DISTINCT from an empty `Jobs` — folding
/// either into "0 jobs" would tell the operator nothing is waiting when in fact the Bridge is down
/// or simply this build is talking to one that predates `/jobs`.
/// </summary>
public sealed record BridgeJobsRead(
    IReadOnlyList<BridgePrintJob> Jobs,
    bool Reachable,
    bool Unsupported = false)
{
    /// <summary>No fingerprint, no answer — cannot prove the Bridge even saw this request. The callers
    /// MUST treat this as unreachable/stale, never as an empty inspection list.</summary>
    public static BridgeJobsRead NoBridge { get; } = new(Array.Empty<BridgePrintJob>(), Reachable: false);
}

/// <summary>Pure parse of the Bridge's `/jobs` JSON and the count/oldest/stuck arithmetic over it —
/// no transport, no UI. A parse that cannot recognise the body reads as "no jobs" rather than
/// throwing into the caller's render loop.
/// </summary>
public static class BridgePrintJobs
{
    /// <summary>The bridge's own stuck threshold (`PrintBridge.StuckMinutes`). Duplicated as a named
    /// constant here rather than a literal at each caller.</summary>
    public const int StuckMinutes = 3;

    /// <summary>Parse a `/jobs` response body. Unknown fields are ignored, so a future bridge that
    /// adds a field on this same contract still reads.</summary>
    public static IReadOnlyList<BridgePrintJob> Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return Array.Empty<BridgePrintJob>();

        System.Text.Json.Nodes.JsonNode? root;
        // Only malformed JSON is caught here; the method itself never throws on bad input.
        try { root = System.Text.Json.Nodes.JsonNode.Parse(body); }
        catch (JsonException) { return Array.Empty<BridgePrintJob>(); }

        // Valid JSON that is not an object with a "pending" array reads as no jobs, the same as an
        // empty body.
        if (root is not System.Text.Json.Nodes.JsonObject obj
            || obj["pending"] is not System.Text.Json.Nodes.JsonArray pending)
            return Array.Empty<BridgePrintJob>();

        var list = new List<BridgePrintJob>();
        foreach (var node in pending)
        {
            // A malformed entry is skipped on its own; the remaining rows are still read.
            if (node is not System.Text.Json.Nodes.JsonObject o) continue;
            var opId = Str(o, "opId");
            if (opId is null || opId.Length == 0) continue; // an identity-less row cannot be discarded on

            DateTimeOffset? created = null;
            var createdStr = Str(o, "created");
            // An unparsable stamp leaves Created null, which WaitedMinutes reads as 0 and IsStuck
            // as not stuck.
            if (createdStr is not null
                && DateTimeOffset.TryParse(createdStr, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed))
                created = parsed;

            // Anything not readable as an int, such as a fraction, a string or an out-of-range
            // number, counts as 0 attempts.
            int attempts = o["attempts"] is System.Text.Json.Nodes.JsonValue av
                && av.TryGetValue<int>(out var a) ? a : 0;
            // Only a JSON boolean true opens the drawer; a missing or non-boolean value reads as
            // false.
            bool openDrawer = o["openDrawer"] is System.Text.Json.Nodes.JsonValue dv
                && dv.TryGetValue<bool>(out var d) && d;

            list.Add(new BridgePrintJob(
                OpId: opId,
                DeviceId: Str(o, "deviceId"),
                Role: Str(o, "role"),
                OpenDrawer: openDrawer,
                Created: created,
                Attempts: attempts,
                LastErr: Str(o, "lastErr"),
                Status: Str(o, "status")));
        }
        return list;
    }

    /// <summary>
    /// An empty string or a non-string JSON value reads as absent (null), exactly like a missing
    /// field.
    /// </summary>
    private static string? Str(System.Text.Json.Nodes.JsonObject o, string k)
        => o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>How long a job has been sitting, in whole minutes — `0` when `Created` is absent rather
    /// than "forever", so a malformed stamp reads as freshly-queued, not permanently stuck.</summary>
    public static int WaitedMinutes(BridgePrintJob job, DateTimeOffset now)
        => job.Created is { } created ? (int)Math.Max(0, Math.Floor((now - created).TotalMinutes)) : 0;

    /// <summary>True when a job has been in the dead-letter queue at least `minutes` (default 3 — the
    /// bridge's own stuck threshold). An unknown `Created` is NOT called stuck.</summary>
    public static bool IsStuck(BridgePrintJob job, DateTimeOffset now, int minutes = StuckMinutes)
        => job.Created is { } created && created <= now.AddMinutes(-minutes);

    /// <summary>What a `DELETE /jobs/{opId}` answered. 200 means the bridge cancelled the job; 409 that
    /// it is printing it; 404 is the bridge explicitly telling us it holds nothing of that opId to discard.
    ///
    /// NOTE: a transport that answers NOTHING reads as BridgeJobCancel.Offline here, never as
    /// Cancelled. The caller must never treat a transport failure as permission to proceed with the
    /// action that was awaiting the discard.
    /// </summary>
    public static BridgeJobCancel CancelOf(int? status) => status switch
    {
        200 => BridgeJobCancel.Cancelled,
        409 => BridgeJobCancel.Printing,
        404 => BridgeJobCancel.NotFound,
        _   => BridgeJobCancel.Offline, // a status we do not recognise, or no answer at all — read it as a failure, the caller's conservative default
    };
}

/// <summary>The production transport: resolves the bridge link through the supplied delegate, then
/// one HTTPS call carrying the stored bearer. A status code is returned as-is alongside the body, so
/// a caller can tell "reachable, 401 wrong token" apart from "could not connect at all".
/// </summary>
public sealed class BridgeLinkJobsTransport : IBridgeJobsTransport
{
    private readonly Func<CancellationToken, Task<Garvora.Print.Bridge.BridgeLink?>> _link;
    private readonly TimeSpan _timeout;

    public BridgeLinkJobsTransport(
        Func<CancellationToken, Task<Garvora.Print.Bridge.BridgeLink?>> link,
        TimeSpan? timeout = null)
    {
        _link = link;
        _timeout = timeout ?? TimeSpan.FromSeconds(6);
    }

    public async Task<(int Status, string Body)?> SendAsync(HttpMethod method, string path, CancellationToken ct = default)
    {
        var link = await _link(ct).ConfigureAwait(false);
        // No link means no fingerprint to pin, so the result is the same null as a failed
        // connection.
        if (link is null) return null;
        try
        {
            using var handler = Garvora.Print.Bridge.LanTls.CreateHandler(link.Fingerprint, TimeSpan.FromSeconds(3));
            using var http = new HttpClient(handler) { Timeout = _timeout };
            using var req = new HttpRequestMessage(method, link.BaseUrl + path);
            // With an empty token no Authorization header is sent, and the Bridge's status, such
            // as a 401, is passed back unchanged.
            if (link.Token.Length > 0) req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", link.Token);
            using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read for every status, not only for success, so the caller gets both.
            return ((int)r.StatusCode, await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // HttpClient's own timeout also surfaces as TaskCanceledException, so this rethrows
            // only when the caller cancelled; a timeout or connect failure still returns null and
            // reads as unreachable.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }
}

/// <summary>Thin co-ordinator over the Bridge's two job-inspection verbs. Talks the transport and
/// NOTHING else — no UI, no storage, no receipt logic — so the whole "which job is stuck / what did
/// the discard actually commit to" reasoning lives in a pure `BridgePrintJobs` static instead.
/// </summary>
public sealed class BridgeJobsClient
{
    private readonly IBridgeJobsTransport _transport;
    public BridgeJobsClient(IBridgeJobsTransport transport) => _transport = transport;

    /// <summary>`GET /jobs` → what the Bridge's dead-letter queue currently holds. `NoBridge` (NOT an
    /// empty `Jobs`) is the answer to "no fingerprint" / "unreachable" — those are two distinct facts
    /// and both must surface as exactly that, never as "None waiting".</summary>
    public async Task<BridgeJobsRead> ListAsync(CancellationToken ct = default)
    {
        var r = await _transport.SendAsync(HttpMethod.Get, "/jobs", ct).ConfigureAwait(false);
        if (r is null) return BridgeJobsRead.NoBridge;
        // This check must come before the generic non-2xx check below, or a legacy Bridge would be
        // reported as unreachable instead of unsupported.
        if (r.Value.Status == 404) // a legacy Bridge that predates /jobs — reachable, nothing to show
            return new BridgeJobsRead(Array.Empty<BridgePrintJob>(), Reachable: true, Unsupported: true);
        // Any other non-2xx status, such as 401 for a wrong token or 500, proves no list, so it
        // reads as NoBridge rather than as an empty queue.
        if (r.Value.Status is < 200 or >= 300) return BridgeJobsRead.NoBridge;
        return new BridgeJobsRead(BridgePrintJobs.Parse(r.Value.Body), Reachable: true);
    }

    /// <summary>`DELETE /jobs/{opId}`.
    ///
    /// NOTE: a transport failure/null is Offline — never a confirmed cancel.
    /// </summary>
    public async Task<BridgeJobCancel> CancelAsync(string opId, CancellationToken ct = default)
    {
        // A blank opId never reaches the transport or the write gate.
        if (string.IsNullOrWhiteSpace(opId)) return BridgeJobCancel.NotFound;
        // A job discard is a print write; the workstation write gate is consulted so that write can
        // never commit from a workstation that refuses it.
        if (Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Print, nameof(CancelAsync)))
            return BridgeJobCancel.Offline;
        // Escaping keeps an opId containing '/', '?' or '#' inside one path segment, so the DELETE
        // cannot hit a different route.
        var r = await _transport.SendAsync(HttpMethod.Delete, "/jobs/" + Uri.EscapeDataString(opId), ct).ConfigureAwait(false);
        return BridgePrintJobs.CancelOf(r?.Status);
    }
}

/// <summary>What a `DELETE /jobs/{opId}` committed to (<see cref="BridgePrintJobs.CancelOf"/>).</summary>
public enum BridgeJobCancel { Cancelled, Printing, NotFound, Offline }

/// <summary>One call to the Bridge: the status and body it answered, or null when it could not be reached.</summary>
public interface IBridgeJobsTransport
{
    Task<(int Status, string Body)?> SendAsync(HttpMethod method, string path, CancellationToken ct = default);
}
