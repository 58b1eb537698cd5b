/*
 * Sends queued commands to cloud storage and reads back their receipts. An order route becomes a
 * signal file in the orders bucket, with the command envelope embedded in the payload under the
 * command field. If an order was already marked stored, its receipt is checked first: within the
 * grace window the stored answer is reused, and after it the signal is written again. Signal and
 * put routes are uploaded after id substitution and answered at once with no receipt. SendAsync
 * and ReadReceiptAsync share one receipt reader and clock, and StorageWriteErrors keeps a
 * signed-out user from looking like a missing receipt.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

// Order commands are written as signal files the home agent picks up. Before writing, a command that was
// already stored is checked against its receipt: a receipt found answers it, and a missing receipt keeps the
// stored answer until the grace window ends, after which the signal is written again. Other routes are plain
// uploads without a receipt.
public sealed class SignalTransport : ICommandTransport
{
    /// <summary>
    /// Key under which the envelope is embedded in every uploaded order signal.
    /// </summary>
    public const string CmdField = "_cmd";
    /// <summary>
    /// Code of the Uncertain outcome for a written order; StoredAt reads a storedAt only from
    /// receipts carrying this code.
    /// </summary>
    public const string SignalStored = "signal_stored";
    public const string NoReceipt = "no_receipt";

    /// <summary>
    /// The writer-trust gate refused the write, so the order signal is not uploaded.
    /// </summary>
    public const string WriterUntrusted = "writer_untrusted";

    private readonly IS3Storing _s3;
    private readonly IReceiptReading _receipts;
    private readonly Func<string> _ordersBucket;
    private readonly Func<long> _clock;
    /// <summary>
    /// Defaults to 120,000 ms, so an order with no receipt keeps its stored answer for two minutes
    /// before it is written again.
    /// </summary>
    private readonly long _storedGraceMs;
    /// <summary>
    /// Carried unchanged in every Uncertain outcome this class returns; it defaults to 1,500 ms.
    /// </summary>
    private readonly long _checkAfterMs;
    private readonly Func<string, string, string> _orderSignalPath;
    /// <summary>
    /// Null means no gate, and orders are written without a trust check.
    /// </summary>
    private readonly Func<ValueTask<bool>>? _writerTrusted;

    public SignalTransport(IS3Storing s3, IReceiptReading receipts, Func<string>? ordersBucket = null,
        Func<long>? clock = null, long storedGraceMs = 120_000, long checkAfterMs = 1_500,
        Func<string, string, string>? orderSignalPath = null, Func<ValueTask<bool>>? writerTrusted = null)
    {
        _s3 = s3;
        _receipts = receipts;
        _ordersBucket = ordersBucket ?? (static () => AwsConstants.OrdersBucket);
        _clock = clock ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _storedGraceMs = storedGraceMs;
        _checkAfterMs = checkAfterMs;
        _orderSignalPath = orderSignalPath
            ?? ((target, action) => SignalFile.SignalPath(target, action));
        _writerTrusted = writerTrusted;
    }

    public async Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct)
    {
        var rec = command.Record;
        switch (SignalRoutes.Parse(rec.Route))
        {
            case SignalRoutes.Route.Order order:
            {
                // Non-null only when an earlier send stored this order, meaning the record has
                // code signal_stored and its receipt JSON has a numeric storedAt.
                var storedAt = StoredAt(rec.Code, rec.ReceiptJson);
                if (storedAt is { } at)
                {
                    switch (await ReadRawAsync(command.OperationId, ct).ConfigureAwait(false))
                    {
                        case Raw.Found f:
                            return new SendResult.Answered(f.Outcome);
                        case Raw.Missing:
                            // With storedAt 1,000,000 and a grace of 120,000, a clock of 1,119,999
                            // returns the stored answer, while 1,120,000 reaches the break and the
                            // signal is rewritten.
                            if (_clock() - at >= _storedGraceMs)
                            {
                                // This break leaves only the inner switch, so control falls
                                // through to building and uploading the body.
                                break;
                            }
                            return new SendResult.Answered(Stored(at, rec.ReceiptJson));
                        case Raw.Unavailable:
                            // An unreadable receipt store gives a retry instead of a rewrite, so
                            // an outage does not cause a second signal write.
                            return new SendResult.Retryable("receipt_unavailable");
                        case Raw.Unauthorized:
                            return new SendResult.Unauthorized("unauthorized");
                        case Raw.Network n:
                            return new SendResult.NotDelivered(n.Error);
                    }
                }

                string body;
                try
                {
                    // SignalBody throws when the payload or envelope is not a JSON object; that is
                    // reported as Unreadable and not retried.
                    body = SignalBody(command);
                }
                catch (Exception e)
                {
                    return new SendResult.Unreadable("unreadable command body: " + e.Message);
                }

                // §1.38 hard gate. Last check before the byte the home agent acts on is written.
                if (await UntrustedAsync().ConfigureAwait(false))
                {
                    return new SendResult.Unauthorized(WriterUntrusted);
                }

                // The target is DomainFolder/OrderId.order.json, and the path function combines it
                // with the action to give the upload key.
                var path = _orderSignalPath($"{order.DomainFolder}/{order.OrderId}.order.json", order.Action);
                try
                {
                    await _s3.UploadTextAsync(_ordersBucket(), path, body, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception e)
                {
                    return StorageWriteErrors.SendResultOf(e);
                }

                // The storedAt taken here is what StoredAt reads back when this record returns
                // with code signal_stored, and it starts the grace window.
                var now = _clock();
                return new SendResult.Answered(
                    new ServerOutcome.Uncertain(SignalStored, _checkAfterMs, StoredRaw(now, path)));
            }

            case SignalRoutes.Route.Signal or SignalRoutes.Route.Put:
            {
                // The route is parsed again to get bucket and key; the case label already limits
                // it to these two shapes.
                var (bucket, key) = SignalRoutes.Parse(rec.Route) switch
                {
                    SignalRoutes.Route.Signal s => (s.Bucket, s.Key),
                    SignalRoutes.Route.Put p => (p.Bucket, p.Key),
                    _ => throw new InvalidOperationException(),
                };
                string body2;
                try
                {
                    // Plain routes get only id substitution, with no envelope and no object check.
                    body2 = IdSubstitution.Apply(command.PayloadJson, command.ResolvedIds);
                }
                catch (Exception e)
                {
                    return new SendResult.Unreadable("unreadable command body: " + e.Message);
                }

                try
                {
                    await _s3.UploadTextAsync(bucket, key, body2, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception e)
                {
                    return StorageWriteErrors.SendResultOf(e);
                }

                // These uploads are final at once because no receipt will ever be written for
                // them.
                return new SendResult.Answered(new ServerOutcome.Applied(null, null, NoReceipt, null));
            }
            default:
                return new SendResult.Unreadable("bad route " + rec.Route);
        }
    }

    /// <summary>
    /// Makes the same receipt decisions as SendAsync but never writes anything.
    /// </summary>
    public async Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct)
    {
        var rec = command.Record;
        // Only order signals have a receipt.
        if (SignalRoutes.Parse(rec.Route) is not SignalRoutes.Route.Order)
        {
            return ReceiptRead.NotFoundValue;
        }

        // A stored order whose receipt is still missing within the grace window is reported as
        // Found with the stored outcome; once past the window, or if it was never stored, it is
        // NotFound.
        var storedAt = StoredAt(rec.Code, rec.ReceiptJson);
        return await ReadRawAsync(command.OperationId, ct).ConfigureAwait(false) switch
        {
            Raw.Found f => new ReceiptRead.Found(f.Outcome),
            Raw.Missing => storedAt is { } at && _clock() - at < _storedGraceMs
                ? new ReceiptRead.Found(Stored(at, rec.ReceiptJson))
                : ReceiptRead.NotFoundValue,
            Raw.Unavailable => storedAt is not null ? new ReceiptRead.Failed("receipt_unavailable", false) : ReceiptRead.NotFoundValue,
            Raw.Unauthorized => ReceiptRead.UnauthorizedValue,
            Raw.Network n => new ReceiptRead.Failed(n.Error, true),
            _ => ReceiptRead.NotFoundValue,
        };
    }

    // A missing gate is "trusted"; a throwing gate counts as untrusted, so no order is written on it.
    private async ValueTask<bool> UntrustedAsync()
    {
        if (_writerTrusted is null)
        {
            return false;
        }

        try
        {
            // A gate that returns false makes this return true, and the order is refused.
            return !await _writerTrusted().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// With payload {"a":1} and envelope {"op":"x"}, this gives {"a":1,"_cmd":{"op":"x"}}; payload
    /// {} gives {"_cmd":{"op":"x"}}. A v2 envelope skips the payload and both object checks.
    /// </summary>
    internal static string SignalBody(OutgoingCommand command)
    {
        // A v2 envelope is sent on its own under the command field.
        if (V2Wire.LooksLike(command.EnvelopeJson))
        {
            return "{" + JsonText.Quote(CmdField) + ":" + command.EnvelopeJson + "}";
        }
        // The home pipeline's JSON decoder is lenient about an empty payload but needs an object.
        var payload = IdSubstitution.Apply(command.PayloadJson, command.ResolvedIds).Trim();
        // The brace checks guarantee that slicing off the first and last characters removes
        // exactly the outer braces.
        if (!payload.StartsWith('{') || !payload.EndsWith('}') || !JsonText.IsObject(payload))
        {
            throw new CommandInputException("payload is not a JSON object");
        }
        if (!JsonText.IsObject(command.EnvelopeJson))
        {
            throw new CommandInputException("envelope is not a JSON object");
        }

        // Trimming makes a whitespace-only object count as empty, so no leading comma is written.
        var inner = payload[1..^1].Trim();
        var receipt = JsonText.Quote(CmdField) + ":" + command.EnvelopeJson;
        return inner.Length > 0 ? "{" + inner + "," + receipt + "}" : "{" + receipt + "}";
    }

    /// <summary>
    /// Folds both reader results and reader exceptions into the five Raw cases that the callers
    /// switch on.
    /// </summary>
    private async Task<Raw> ReadRawAsync(string operationId, CancellationToken ct)
    {
        ReceiptRead read;
        try
        {
            read = await _receipts.ReadAsync(operationId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            // A missing credential is not a fresh-account miss (a signed-out wait must never become no_receipt).
            return StorageWriteErrors.IsNotSignedIn(e) ? new Raw.Unauthorized() : new Raw.Unavailable();
        }

        return read switch
        {
            ReceiptRead.Found f => new Raw.Found(f.Outcome),
            ReceiptRead.NotFound => new Raw.Missing(),
            ReceiptRead.Unauthorized => new Raw.Unauthorized(),
            ReceiptRead.Failed { Network: true } fl => new Raw.Network(fl.Error),
            _ => new Raw.Unavailable(),
        };
    }

    /// <summary>
    /// Reuses the existing receipt JSON when there is one, so the original storedAt and signal path
    /// are kept; otherwise it rebuilds a minimal receipt from at.
    /// </summary>
    private ServerOutcome Stored(long at, string? raw) =>
        new ServerOutcome.Uncertain(SignalStored, _checkAfterMs, raw ?? StoredRaw(at, null));

    /// <summary>
    /// storedAt is written as a raw invariant-culture number so that StoredAt finds a JSON number:
    /// at 5000 with path p gives storedAt 5000 and signalPath p, and a null path gives storedAt
    /// alone.
    /// </summary>
    internal static string StoredRaw(long at, string? path)
    {
        var o = new OrderedJsonObject();
        o.PutRaw("storedAt", at.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (path is not null)
        {
            o.Put("signalPath", path);
        }

        return o.Text;
    }

    /// <summary>
    /// After the code and number checks, the value is tried as a long, then as an Int64 element,
    /// and last as a double truncated toward zero, so 1500.7 becomes 1500.
    /// </summary>
    public static long? StoredAt(string? code, string? receiptJson)
    {
        if (code != SignalStored || JsonText.ParseObject(receiptJson)?["storedAt"] is not JsonValue v ||
            v.GetValueKind() != JsonValueKind.Number)
        {
            return null;
        }

        if (v.TryGetValue<long>(out var l))
        {
            return l;
        }

        if (v.TryGetValue<JsonElement>(out var jp) && jp.TryGetInt64(out var ll))
        {
            return ll;
        }

        return v.TryGetValue<double>(out var d) ? (long)d : null;
    }

    private abstract record Raw
    {
        public sealed record Found(ServerOutcome Outcome) : Raw;
        public sealed record Missing : Raw;
        public sealed record Unavailable : Raw;
        public sealed record Unauthorized : Raw;
        public sealed record Network(string Error) : Raw;
    }
}

/// <summary>
/// Maps a storage write exception to a SendResult. The switch arms are taken in order, so the
/// Unauthorized and Credentials kinds and HTTP 401 or 403 must come before the catch-all core arm
/// that retries.
/// </summary>
public static class StorageWriteErrors
{
    public static SendResult SendResultOf(Exception error)
    {
        var message = error.Message;
        // A typed storage error already carries the status; any other typed error is retried.
        switch (error)
        {
            case GarvoraCoreException core when core.Kind is CoreErrorKind.Unauthorized or CoreErrorKind.Credentials:
                return new SendResult.Unauthorized(message);
            case GarvoraCoreException { Kind: CoreErrorKind.Http } http when http.StatusCode is 401 or 403:
                return new SendResult.Unauthorized(message);
            // A cancelled core error is reported as Unreadable, not Retryable.
            case GarvoraCoreException { Kind: CoreErrorKind.Cancelled }:
                return new SendResult.Unreadable(message);
            case GarvoraCoreException:
                return new SendResult.Retryable(message);
            // A write error counts as an auth failure by its status or by an exact match of its
            // code against AuthCodes.
            case Garvora.Core.Storage.S3WriteError w when w.Status is 401 or 403
                || (w.Code is { } code && AuthCodes.Contains(code)):
                return new SendResult.Unauthorized(message);
            case Garvora.Core.Storage.S3WriteError:
                return new SendResult.Retryable(message);
            case NotSupportedException:
                return new SendResult.Unreadable(message);
        }

        // The match uses the simple type name, so a type with this name in any namespace
        // qualifies.
        if (error.GetType().Name == "StorageUnsupportedException")
        {
            return new SendResult.Unreadable(message);
        }

        if (error.GetType().Name == "WriterUntrustedException")
        {
            return new SendResult.Unauthorized(message);
        }

        if (IsNotSignedIn(error))
        {
            return new SendResult.Unauthorized(message);
        }

        if (NetworkErrors.IsOffline(error))
        {
            return new SendResult.NotDelivered(message);
        }

        // As a last resort, the full text including inner exceptions is searched for any auth
        // code, so text containing ExpiredToken gives Unauthorized and anything else is Lost.
        var full = error.ToString();
        return AuthCodes.Any(c => full.Contains(c, StringComparison.Ordinal))
            ? new SendResult.Unauthorized(message)
            : new SendResult.Lost(message);
    }

    // walk the inner chain: the credential resolver and the S3 signer can both wrap the error the
    // credential source threw, and a missing session is Unauthorized.
    public static bool IsNotSignedIn(Exception error)
    {
        // Each link of the inner chain is checked, and an AggregateException sends every one of
        // its inner exceptions through the same check recursively.
        for (Exception? cur = error; cur is not null; cur = cur.InnerException)
        {
            if (cur.GetType().Name == "NotSignedInException")
            {
                return true;
            }

            if (cur is AggregateException ag && ag.InnerExceptions.Any(IsNotSignedIn))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matched exactly against S3 error codes and as ordinal substrings against full exception
    /// text.
    /// </summary>
    private static readonly string[] AuthCodes =
        ["AccessDenied", "ExpiredToken", "InvalidToken", "TokenRefreshRequired", "InvalidAccessKeyId",
            "ExpiredTokenException", "UnrecognizedClientException", "NotAuthorized"];
}
