using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Sends Net API commands (route rpc:&lt;endpoint&gt;:&lt;action&gt;) by POST to the endpoint's
/// URL with the install's service JWT and the command's stable idempotency key.
/// A timeout or cancellation that mentions the connect phase is NotDelivered; otherwise a
/// failure that is not offline is Lost.
/// A send with no live session is Unauthorized, a rejected session maps from 401, and
/// 408/429/5xx are RETRYABLE. Other statuses consult the operation journal first, whose stored
/// outcome decides the row.
/// </summary>
public sealed partial class RpcHttpTransport : ICommandTransport
{
    /// <summary>
    /// Carries the operation id, which stays the same on every retry of a command, so the server
    /// can recognise a repeat.
    /// </summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>
    /// The code an in-progress outcome carries: a 202 means the request was accepted but the
    /// work was not finished yet.
    /// </summary>
    public const string InProgress = "in_progress";

    /// <summary>
    /// Shared across instances and built only when no HttpClient is injected, so one connection
    /// pool serves every transport.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() => new HttpClient(new SocketsHttpHandler
    {
        // Bounding the connect phase is what makes "server unreachable" a prompt failure
        // instead of one held for the whole overall timeout.
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    { Timeout = TimeSpan.FromSeconds(30) });

    private readonly HttpClient _http;
    private readonly Func<string, string?> _endpoints;
    private readonly Func<ValueTask<string?>> _tokenProvider;
    private readonly Func<long> _clock;
    private readonly IReceiptSource _receipts;
    // Per-action response enrichment: ids a later, dependent command still needs, read from
    // the success body. Applied when a command is accepted; no enricher changes nothing.
    private readonly Func<RpcCommands.Route, string, JsonObject, IReadOnlyDictionary<string, string>>? _idsOf;
    /// <summary>
    /// Keyed by operation id; filled when a command is applied and emptied by TakeResponse, so an
    /// untaken body stays until read.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _responses = new();

    /// <param name="endpoints">Endpoint name → URL. An unknown endpoint fails the one row.</param>
    /// <param name="tokenProvider">
    /// The live service JWT, or null when there is none — asked at SEND time, not a precondition.
    /// </param>
    /// <param name="receipts">
    /// Receipt-by-operation-id reads, so a command whose response was lost can learn its
    /// stored outcome.
    /// </param>
    /// <param name="idsOf">
    /// Per-action response enrichment. Returns the ids the accepted response's success body
    /// addresses, keyed by their client id.
    /// </param>
    public RpcHttpTransport(Func<string, string?> endpoints, Func<ValueTask<string?>> tokenProvider,
        IReceiptSource receipts,
        Func<RpcCommands.Route, string, JsonObject, IReadOnlyDictionary<string, string>>? idsOf = null,
        HttpClient? http = null, Func<long>? clock = null)
    {
        _endpoints = endpoints;
        _tokenProvider = tokenProvider;
        _receipts = receipts;
        _idsOf = idsOf;
        _http = http ?? DefaultHttp.Value;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// The body an applied command's response carried, exactly once: reading it removes it.
    /// Null when none was recorded for the operation id.
    /// </summary>
    public string? TakeResponse(string operationId) =>
        _responses.TryRemove(operationId, out var body) ? body : null;

    public async Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct)
    {
        // Route and endpoint faults are Unreadable: retrying cannot change them, so they fail only
        // this row.
        if (RpcCommands.ParseRoute(command.Record.Route) is not { } route)
            return new SendResult.Unreadable("bad route " + command.Record.Route);
        if (_endpoints(route.Endpoint) is not { } endpointUrl)
            return new SendResult.Unreadable("unknown endpoint " + route.Endpoint);

        // A V2 command carries its own wire body. Everything else travels its payload with
        // client-to-server id substitution applied to it.
        string body;
        // A V2 envelope goes out verbatim, with no id substitution, so its ids must already be
        // server ids.
        if (Autonomy.V2Wire.LooksLike(command.EnvelopeJson))
        {
            body = command.EnvelopeJson;
        }
        else
        {
            try { body = IdSubstitution.Apply(command.PayloadJson, command.ResolvedIds); }
            catch (Exception e) { return new SendResult.Unreadable("unreadable command body: " + e.Message); }
        }

        // Read once per attempt; a throwing provider counts as no session rather than
        // escaping the drain's vocabulary.
        string? jwt;
        try { jwt = await _tokenProvider().ConfigureAwait(false); }
        catch (Exception) { jwt = null; }
        // Checked after the body is built so a malformed command is reported as Unreadable rather
        // than hidden behind a sign-in prompt.
        if (string.IsNullOrWhiteSpace(jwt))
            return new SendResult.Unauthorized("not_signed_in");

        using var req = new HttpRequestMessage(HttpMethod.Post, endpointUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        // TryAddWithoutValidation keeps an operation id containing unusual characters from
        // throwing at header parsing.
        req.Headers.TryAddWithoutValidation(IdempotencyHeader, command.OperationId);

        int code;
        string text;
        string? retryAfter;
        try
        {
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            code = (int)resp.StatusCode;
            // The body is read inside the same try, so a failure while reading it is classified
            // like a send failure rather than escaping.
            text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Only the first Retry-After value is used; a date form fails the later integer parse
            // and leaves no wait.
            retryAfter = resp.Headers.TryGetValues("Retry-After", out var v) ? v.FirstOrDefault() : null;
        }
        // Cancellation is the caller's, not the network's: it must propagate.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // A timeout from HttpClient.Timeout arrives as a cancellation with ct not cancelled,
            // so it is classified here instead of rethrown.
            return ClassifyError(e);
        }

        return Classify(route, command.OperationId, code, text, retryAfter);
    }

    public async Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct)
    {
        (int Status, string Body) read;
        try
        {
            read = await _receipts.ReadAsync(command.OperationId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or SocketException or IOException or TaskCanceledException)
        {
            // Transport failures while reading a receipt are reported as failed, with true passed
            // to ReceiptRead.Failed; any other exception counts as no receipt.
            return new ReceiptRead.Failed(e.Message, true);
        }
        catch (Exception)
        {
            return ReceiptRead.NotFoundValue;
        }

        switch (read.Status)
        {
            case 200:
                // Only a refusal, a conflict or an in-progress receipt is reported as found.
                var outcome = OpsReceipt.Parse(read.Body, _clock());
                // An Applied receipt is deliberately not reported as found here.
                return outcome is ServerOutcome.Rejected or ServerOutcome.Conflict or ServerOutcome.Uncertain
                    ? new ReceiptRead.Found(outcome)
                    : ReceiptRead.NotFoundValue;
            case 401:
                return ReceiptRead.UnauthorizedValue;
            case >= 500:
                return new ReceiptRead.Failed($"HTTP {read.Status}", false);
            default:
                return ReceiptRead.NotFoundValue;
        }
    }

    /// <summary>
    /// Turns a status and body into the drain's vocabulary. Any status below 500 other than
    /// 401, 408 and 429 asks the operation journal first; a stored outcome wins.
    /// </summary>
    internal SendResult Classify(RpcCommands.Route route, string operationId, int code, string text, string? retryAfter)
    {
        var err = ErrorField(text);
        // 401, 408, 429 and 5xx skip the journal because their body is an auth or server error,
        // not an outcome; every other status, including a 2xx, lets a stored outcome decide, so a
        // retried command is never applied twice.
        if (code is not (401 or 408 or 429) && code < 500 && JournalOutcome(operationId, text) is { } journal)
        {
            // An applied journal entry still goes through Applied so its body is kept and its ids
            // are enriched.
            return journal is ServerOutcome.Applied applied
                ? Applied(route, operationId, text, applied.IdMap)
                : new SendResult.Answered(journal);
        }

        // Checked before the 2xx range, which would otherwise report it as applied.
        if (code == 202)
        {
            // Accepted but not finished: not a success and not applied — the queue advances
            // only once a later receipt records the real terminal outcome.
            return new SendResult.Answered(new ServerOutcome.Uncertain(InProgress, null, text));
        }

        if (code is >= 200 and <= 299)
        {
            // The ids a later command needs come from the success body; an unreadable body
            // leaves the map empty.
            return Applied(route, operationId, text, new Dictionary<string, string>());
        }
        if (code == (int)HttpStatusCode.Unauthorized)
            return new SendResult.Unauthorized(err ?? $"HTTP {code}");
        // Timeout, back-off, and any 5xx are retried; Retry-After is honoured in seconds.
        if (code is (int)HttpStatusCode.RequestTimeout or (int)HttpStatusCode.TooManyRequests or >= 500)
        {
            // "Retry-After: 5" becomes 5000 ms; a missing or non-integer value gives null, leaving
            // the wait to the queue.
            long? waitMs = long.TryParse(retryAfter, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds * 1000 : null;
            return new SendResult.Retryable(err ?? $"HTTP {code}", waitMs);
        }
        // Every remaining status, such as 400, 404 or 409, is a final refusal: 403 is stored as
        // "forbidden", and a 404 with no error field as "http_404".
        return new SendResult.Answered(new ServerOutcome.Rejected(
            RejectCode(code, err), text));
    }

    // The applied outcome: keep the body for TakeResponse, and fold in what the action's
    // enricher reads from the success body on top of the ids already known.
    SendResult Applied(RpcCommands.Route route, string operationId, string text,
        IReadOnlyDictionary<string, string> receiptIds)
    {
        // Stored before enrichment, so the body is kept even when the enricher throws.
        _responses[operationId] = text;
        var ids = new Dictionary<string, string>(receiptIds);
        if (_idsOf is not null)
        {
            // The enricher sees only a JSON object body; anything else adds no ids, and its
            // exceptions are swallowed so a bad enricher cannot turn an applied command into a
            // failure.
            if (JsonText.ParseObject(text) is { } data)
                try { foreach (var kv in _idsOf(route, operationId, data)) ids[kv.Key] = kv.Value; } catch (Exception) { }
        }
        return new SendResult.Answered(new ServerOutcome.Applied(null, ids, null, text));
    }

    /// <summary>The outcome the server's journal already holds for this operation, carried under "journal".</summary>
    private static ServerOutcome? JournalOutcome(string operationId, string text) =>
        JsonText.ParseObject(text)?["journal"] is System.Text.Json.Nodes.JsonObject j
        && (JsonText.Str(j, "operationId") ?? operationId) == operationId
        && OpsReceipt.Parse(j.ToJsonString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) is { } o
            ? WithRaw(o, text) : null;

    private static ServerOutcome WithRaw(ServerOutcome o, string raw) => o switch
    {
        ServerOutcome.Applied a => a with { Raw = raw },
        ServerOutcome.Rejected r => r with { Raw = raw },
        ServerOutcome.Conflict c => c with { Raw = raw },
        ServerOutcome.Uncertain u => u with { CheckAfterMs = null, Raw = raw },
        _ => o,
    };

    /// <summary>The body's "error" field, or null when it is missing or blank.</summary>
    private static string? ErrorField(string text) =>
        JsonText.Str(JsonText.ParseObject(text), "error") is { } err && !string.IsNullOrWhiteSpace(err) ? err : null;

    /// <summary>
    /// The code to remember a refusal under: "forbidden" for 403, otherwise what the body said
    /// is wrong, or the status alone when the body said nothing.
    /// </summary>
    internal static string RejectCode(int code, string? err) =>
        code is 403 ? "forbidden" : err ?? $"http_{code}";

    /// <summary>
    /// NotDelivered when the failure means offline, or when a timeout or cancellation names the
    /// connect phase; anything else may have reached the server and is Lost.
    /// </summary>
    internal static SendResult ClassifyError(Exception e)
    {
        // Offline is decided first so a connect-level failure is NotDelivered whatever its message
        // says.
        if (NetworkErrors.IsOffline(e))
            return new SendResult.NotDelivered(e.Message);
        // Relies on the message naming the connect phase; a timeout after connecting may already
        // have reached the server, so it is Lost and its receipt must be read before any resend.
        return (e is TimeoutException
            || e is OperationCanceledException)
            && e.Message.Contains("connect", StringComparison.OrdinalIgnoreCase)
            ? new SendResult.NotDelivered(e.Message)
            : new SendResult.Lost(e.Message);
    }
}
