using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd;

/// <summary>
/// The command path (garvora-tsd §4–§5, api.md "Command contract"): POST one queued command to
/// <c>POST /v1/ops/{namespace}/commands/{command}</c>; read the verdict back.
/// Garvora.Sync owns durability, retry timing and idempotency-key generation; this type never
/// regenerates a key and never rewrites bytes (Core.md §1.3).
///
/// Classification is deliberately strict: a timeout, 408/429/5xx,
/// broken TLS, a corrupt body after an accepted status or a cancelled session is never "definitely
/// rejected" — Garvora.Sync then asks <see cref="ReadReceiptAsync"/> for the durable verdict.
/// </summary>
public sealed class TsdCommandTransport : ICommandTransport
{
    public const string IdempotencyHeader = "Idempotency-Key";
    public const string CommandHeader = "X-Garvora-Command";

    private readonly ITsdAuth _auth;
    private readonly IReceiptSource _receipts;

    /// <summary>Invoked when the server answered with a durable business verdict (applied /
    /// rejected / conflict), from the queue-worker thread. The app uses it for "needs supervisor
    /// attention" lines. Exceptions are contained.</summary>
    private readonly Func<OutgoingCommand, ServerOutcome, Task>? _onAnswer;

    private readonly HttpClient _http;
    private readonly Func<long> _clock;

    public TsdCommandTransport(ITsdAuth auth, IReceiptSource receipts,
        Func<OutgoingCommand, ServerOutcome, Task>? onAnswer = null,
        HttpClient? http = null, Func<long>? clock = null)
    {
        _auth = auth;
        _receipts = receipts;
        _onAnswer = onAnswer;
        _http = http ?? DefaultHttp.Value;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// ONE http client for the whole process: reuses sockets and, more
    /// importantly, TLS sessions — a brand-new <c>HttpClient</c> every few seconds re-handshakes in a
    /// loop and, behind the load-balancer mTLS, that's what each timeout in the TSD session looked like.
    /// Bounded connect + overall timeouts instead of the 100 s default, so a dead route is a clean
    /// Temporary (the queue then reads a receipt) and not a hang.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() =>
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10), // a dead route → fast Temporary, not a hang
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    });

    public async Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct)
    {
        var path = TsdCommands.PathOf(command.Record.Route);
        if (path is null) return new SendResult.Unreadable("bad route " + command.Record.Route);

        // A failure to resolve the API base counts as NotDelivered, because nothing left the
        // device and the same command can be sent again unchanged.
        string apiBase;
        try { apiBase = await _auth.ApiBaseAsync().ConfigureAwait(false); }
        catch (Exception ex) { return new SendResult.NotDelivered(ex.Message); }

        string? id;
        try { id = await _auth.IdTokenAsync().ConfigureAwait(false); }
        catch (Exception) { id = null; }
        // An empty or whitespace token is treated like a failed token read: the command is
        // reported as Unauthorized and no request is sent, so the queue never posts without a
        // bearer.
        if (string.IsNullOrWhiteSpace(id)) return new SendResult.Unauthorized("not_signed_in");

        using var req = new HttpRequestMessage(HttpMethod.Post, TsdApi.Url(apiBase, path))
        {
            Content = new StringContent(command.PayloadJson, System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", id);
        // The SAME key re-sent verbatim (core-api.md §1.2); the type suffix lets the worker sanity-check
        // which queued row answered (Envelope.Header).
        req.Headers.TryAddWithoutValidation(IdempotencyHeader, command.OperationId);
        req.Headers.TryAddWithoutValidation(CommandHeader, Envelope.Header(command.EnvelopeJson));

        int code;
        string? text;
        string? retryAfter;
        try
        {
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            code = (int)resp.StatusCode;
            // The body is read inside the try, so a stream that breaks halfway through is
            // classified as a transport error rather than as a status with an empty body.
            text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            retryAfter = resp.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return ClassifyError(ex); }

        SendResult result = Classify(code, text, retryAfter);

        // A business answer (applied / rejected / conflict) is fed back so a rejected command can say
        // so and the supervisor can retry/cancel it. Exceptions are
        // contained — the callback must never block the queue worker.
        if (result is SendResult.Answered ans && ans.Outcome is not ServerOutcome.Uncertain && _onAnswer is not null)
        {
            try { await _onAnswer(command, ans.Outcome).ConfigureAwait(false); } catch (Exception) { }
        }

        return result;
    }

    public async Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct)
    {
        (int Status, string? Text) read;
        try
        {
            read = await _receipts.ReadAsync(command.OperationId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException
                                   or IOException or TaskCanceledException)
        { return new ReceiptRead.Failed(ex.Message, true); }
        catch (Exception) { return ReceiptRead.NotFoundValue; } // unreadable body ≠ unknown (TSD-14); live retry next time

        return read.Status switch
        {
            200 => OpsReceipt.Parse(read.Text, _clock()) is { } outcome &&
                   outcome is ServerOutcome.Applied or ServerOutcome.Rejected or ServerOutcome.Conflict
                ? new ReceiptRead.Found(outcome)
                : ReceiptRead.NotFoundValue,            // 200 but useless — uncertain, never "found" (TSD-14)
            401 => ReceiptRead.UnauthorizedValue,
            _ => ReceiptRead.NotFoundValue,
        };
    }

    /// <summary>Classify a <b>definite</b> verdict — the status AND a readable body. Anything else
    /// (transport trouble, a 5xx, an unreadable body after an accepted status) is answered by
    /// <see cref="ReadReceiptAsync"/>, never guessed here.</summary>
    public static SendResult Classify(int code, string? text, string? retryAfter = null)
    {
        var body = TsdJson.ParseObject(text);
        // Stable wire code, with the bare short error kept for rows stored by an older build.
        var wireCode = TsdJson.Str(body, "code") ?? TsdJson.Str(body, "error");

        if (code == 401)
            return new SendResult.Unauthorized(wireCode ?? "HTTP 401");

        if (code is 408 or 429 || code >= 500)
            return new SendResult.Retryable(wireCode ?? $"HTTP {code}",
                long.TryParse(retryAfter, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s * 1000 : null);

        // Replay: the stored ops receipt rides along inside the replayed wrapper (api.md response shapes).
        if (TsdJson.Bool(body, "replayed") == true)
        {
            var receipt = TsdJson.Obj(body, "receipt");
            if (receipt is not null && OpsReceipt.Parse(receipt.ToJsonString(), 0) is { } stored)
                return new SendResult.Answered(WithRaw(stored, text));
        }

        // The body's "state" is checked before any 2xx status fallback, so a 200 that says
        // "rejected" is treated as a rejection.
        switch (TsdJson.Str(body, "state"))
        {
            case "applied" or "replayed":
                return new SendResult.Answered(new ServerOutcome.Applied(null, null, null, text));
            case "rejected":
                return new SendResult.Answered(new ServerOutcome.Rejected(wireCode ?? "rejected", text));
            case "conflict":
                return new SendResult.Answered(new ServerOutcome.Conflict(wireCode ?? "conflict", text));
            case "pending" or "uncertain":
                // Still NOT a verdict: the queue waits and then asks the receipt endpoint for the
                // durable truth, which may be applied/rejected/conflict (api.md "Async command" shapes).
                return new SendResult.Answered(new ServerOutcome.Uncertain(wireCode ?? "in_progress", null, text));
        }

        // A 202 with no recognised state is treated as still pending, and this check must come
        // before the general 2xx-as-applied rule.
        if (code == 202) return new SendResult.Answered(new ServerOutcome.Uncertain("in_progress", null, text));
        if (code is >= 200 and <= 299) return new SendResult.Answered(new ServerOutcome.Applied(null, null, null, text));
        // 403 is a refusal of this command and is never retried, unlike 401, which asks the caller
        // to sign in again.
        if (code == 403) return new SendResult.Answered(new ServerOutcome.Rejected(wireCode ?? "forbidden", text));

        // 4xx other than auth: a definite refusal of this very command (never retried).
        return new SendResult.Answered(new ServerOutcome.Rejected(wireCode ?? $"http_{code}", text));
    }

    /// <summary>Keep the observable land facts the inline body carried when the same verdict is
    /// later read from the durable receipt (restart recovery, TSD-14).</summary>
    private static ServerOutcome WithRaw(ServerOutcome o, string? raw) => o switch
    {
        ServerOutcome.Applied a => a with { Raw = raw },
        ServerOutcome.Rejected r => r with { Raw = raw },
        ServerOutcome.Conflict c => c with { Raw = raw },
        ServerOutcome.Uncertain u => u with { Raw = raw },
        _ => o,
    };

    public static SendResult ClassifyError(Exception e) => TsdNetErrors.Classify(e);
}
