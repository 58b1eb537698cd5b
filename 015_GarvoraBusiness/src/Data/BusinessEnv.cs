using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Config;

namespace Garvora.Business.Data;

/// <summary>The byte-level boundary of the business layer: objects are read from the brand's data bucket through
/// <see cref="IS3Storing"/>, writes and commands go out as signal commands, and calls to the platform's own API go
/// through the injected <see cref="IBusinessTransport"/>. This class depends on abstractions only.</summary>
public sealed class BusinessEnv
{
    /// <param name="clock">Stamps for records this layer creates — injected so tests are deterministic.</param>
    public BusinessEnv(
        ISessionProviding sessions, IS3Storing storage, ISignalCommandSink signals, IBusinessTransport transport,
        TimeProvider? clock = null)
    {
        // Dependencies are stored as given, with no null checks.
        Sessions = sessions;
        Storage = storage;
        Signals = signals;
        Transport = transport;
        // With no clock given, stamps come from the system clock.
        Clock = clock ?? TimeProvider.System;
    }

    public ISessionProviding Sessions { get; }

    public IS3Storing Storage { get; }

    public ISignalCommandSink Signals { get; }

    public IBusinessTransport Transport { get; }

    public TimeProvider Clock { get; }

    /// <summary>The current brand — <c>DataBucket</c> and the API base are read from it, never from a literal.</summary>
    public BrandInfo Brand => Sessions.Brand;

    /// <summary>The one data bucket every read and write below targets.</summary>
    public string DataBucket => Brand.DataBucket;

    /// <summary>The current owner's id from the session; null when there is no current session.</summary>
    public Task<string?> OwnerIdAsync(CancellationToken ct = default) => Sessions.CurrentOwnerIdAsync(ct);

    /// <summary>Now as ISO-8601 text, from the injected <see cref="Clock"/>.</summary>
    public string NowIso() => Wire.IsoNow(Clock);

    /// <summary>Now as epoch milliseconds, from the injected <see cref="Clock"/>.</summary>
    public long NowMs() => Wire.NowMs(Clock);

    // ---------------- Reads ----------------

    /// <summary>Object read, stale-while-revalidate: emits the locally cached copy first when one exists
    /// (<see cref="ReadSource.Cache"/>), then the downloaded object (<see cref="ReadSource.Network"/>). A missing
    /// object (<see cref="StorageReadFailure.NotFound"/>) is emitted as a network read of <c>null</c>; any other
    /// failure re-emits the cached text (or <c>null</c>) as a cache read carrying the failure class.
    /// <see cref="OperationCanceledException"/> propagates.</summary>
    public async Task ReadSwrAsync<T>(
        string key, Func<string?, T> parse, Action<Snapshot<T>> emit, CancellationToken ct = default)
    {
        // This is a synchronous local peek, with no download. When it finds text, emit is called
        // twice for one read: first the cache, then the network or failure result.
        string? cached = Storage.PeekText(DataBucket, key);
        // Parse and emit on the cached copy run outside the try. An exception there propagates
        // before any download starts.
        if (cached is not null)
            emit(new Snapshot<T>(parse(cached), ReadSource.Cache));
        try
        {
            string text = await Storage.DownloadTextAsync(DataBucket, key, ct).ConfigureAwait(false);
            emit(new Snapshot<T>(parse(text), ReadSource.Network));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            var failure = StorageReadFailures.Classify(e);
            // A missing object is treated as a real answer. It is emitted as a Network null
            // without failure, so it supersedes any cached value emitted before.
            if (failure == StorageReadFailure.NotFound)
            {
                emit(new Snapshot<T>(parse(null), ReadSource.Network));
                return;
            }
            // The cached text may be null here, so parse must accept null. This re-emission
            // carries the failure class, which Snapshot.IsStale reads.
            emit(new Snapshot<T>(parse(cached), ReadSource.Cache, failure));
        }
    }

    /// <summary>Plain object read, never SWR — <c>null</c> when the object does not exist. Any other failure, and
    /// <see cref="OperationCanceledException"/>, propagates.</summary>
    public async Task<string?> ReadOrNullAsync(string key, CancellationToken ct = default)
    {
        // Unlike ReadSwrAsync, this never consults the local cache and emits nothing.
        try { return await Storage.DownloadTextAsync(DataBucket, key, ct).ConfigureAwait(false); }
        catch (Exception e) when (
            e is not OperationCanceledException && StorageReadFailures.Classify(e) == StorageReadFailure.NotFound)
        {
            return null;
        }
    }

    /// <summary>One call to the platform's own API. Without a session token it answers 401 with an empty body and
    /// sends nothing; otherwise the token is handed to the transport as is, with the body serialized once here
    /// (null = no body).</summary>
    public async Task<ApiResponse> ApiAsync(HttpMethod method, string path, JsonNode? body = null, CancellationToken ct = default)
    {
        string? token = await Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        // Null and empty tokens are treated alike. The synthetic 401 has Ok false and
        // RetryAfterSec null.
        if (string.IsNullOrEmpty(token)) return new ApiResponse(401, "");
        // Trimming the base's trailing slashes keeps one separator when path starts with '/'. For
        // example, base "…/api/" plus "/orders" gives "…/api/orders". The token is passed with no
        // scheme prefix added.
        return await Transport.SendAsync(method, Brand.ApiBase.TrimEnd('/') + path, body?.ToJsonString(), token, ct)
            .ConfigureAwait(false);
    }

    // ---------------- Writes ----------------

    /// <summary>Sends one Signal command and returns the standard relay result.</summary>
    public Task<SignalResult> SignalAsync(
        string targetPath, string action, JsonObject data, string type, string entity, string? locationId = null,
        CancellationToken ct = default) =>
        Signals.SubmitAsync(new SignalCommand(new SignalTarget.Signal(DataBucket, targetPath, action), type, data, entity, locationId), ct);

    /// <summary>Writes a complete object at <paramref name="key"/>. <paramref name="content"/> is the final object —
    /// callers read, modify and then write it whole.</summary>
    public Task<SignalResult> PutAsync(string key, JsonObject content, string type, string entity, CancellationToken ct = default) =>
        Signals.SubmitAsync(new SignalCommand(new SignalTarget.Put(DataBucket, key), type, content, entity), ct);

    // ---------------- Shared parsing helpers ----------------

    /// <summary>Parses <paramref name="raw"/> as a JSON object — null on null/empty/malformed/non-object.</summary>
    public static JsonObject? ParseObject(string? raw)
    {
        // Whitespace-only text counts as absent. Only JsonException is caught.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Valid JSON that is not an object, such as "[1]" or "5", parses but yields null through
        // the cast.
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>Parses <paramref name="raw"/> as any JSON node (object or array) — null on null/empty/malformed.</summary>
    public static JsonNode? ParseNode(string? raw)
    {
        // Whitespace-only text counts as absent. A bare JSON literal such as "5" returns a value
        // node, not only objects or arrays.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>The image content type for a file extension: png and webp as such, everything else jpeg.</summary>
    public static string ContentTypeOf(string ext) => ext switch { "png" => "image/png", "webp" => "image/webp", _ => "image/jpeg" };

    /// <summary>The extension lowercased without leading dots; <c>jpg</c> when none is given.</summary>
    public static string SafeExt(string? ext) => string.IsNullOrWhiteSpace(ext) ? "jpg" : ext.ToLowerInvariant().TrimStart('.');
}
