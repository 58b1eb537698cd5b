/*
 * Bundles the session, storage, signal sink, HTTP transport and clock that business operations
 * share, and adds helpers on top of them. Writes become signal commands aimed at the brand's data
 * bucket. Reads come from storage in one of two ways: as cache-then-network snapshots, or as a
 * plain download that maps a missing object to null. API calls carry the session's id token.
 * Static helpers turn raw text into JSON nodes, returning null on blank or malformed input, and
 * normalise image extensions and content types.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Storage;

namespace Garvora.Business.Data;

/// Ответ вызова /api/{path}: HTTP-статус и тело.
public sealed record ApiResponse(int Status, string Body)
{
    /// <summary>
    /// Any 2xx status counts as success; the synthetic 401 that ApiAsync returns when there is no
    /// token is not Ok.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
    /// Пауза перед повтором в секундах, если известна.
    public int? RetryAfterSec { get; init; }
}

/// Общая среда операций: сессия владельца, хранилище, сигналы, API-транспорт и часы.
public sealed class BusinessEnv
{
    public BusinessEnv(ISessionProviding sessions, IS3Storing storage,
        ISignalCommandSink signals, IBusinessTransport transport, TimeProvider? clock = null)
    {
        Sessions = sessions;
        Storage = storage;
        Signals = signals;
        Transport = transport;
        // A null clock falls back to the system clock, so callers may omit it; NowIso and NowMs
        // both read from this clock.
        Clock = clock ?? TimeProvider.System;
    }

    public ISessionProviding Sessions { get; }
    public IS3Storing Storage { get; }
    public ISignalCommandSink Signals { get; }
    public IBusinessTransport Transport { get; }
    public TimeProvider Clock { get; }

    public BrandInfo Brand => Sessions.Brand;
    public string DataBucket => Brand.DataBucket;

    public Task<string> OwnerIdAsync(CancellationToken ct = default) => Sessions.CurrentOwnerIdAsync(ct);

    public string NowIso() => Wire.IsoNow(Clock);
    public long NowMs() => Wire.NowMs(Clock);

    /// Сигнал-команда к файлу в data-бакете.
    public Task<SignalResult> SignalAsync(string targetPath, string action, JsonObject data,
        string type, string entity, string? locationId = null, CancellationToken ct = default) =>
        Signals.SubmitAsync(new SignalCommand(
            new SignalTarget.Signal(DataBucket, targetPath, action), type, data, entity, locationId), ct);

    /// Прямая запись объекта в data-бакет.
    public Task<SignalResult> PutAsync(string key, JsonObject content, string type, string entity,
        CancellationToken ct = default) =>
        Signals.SubmitAsync(new SignalCommand(new SignalTarget.Put(DataBucket, key),
            type, content, entity), ct);

    /// Чтение: кэш сразу, затем GET безусловно; сбой = кэш с признаком сбоя, 404 = пустое состояние.
    public async Task ReadSwrAsync<T>(string key, Func<string?, T> parse,
        Action<Snapshot<T>> emit, CancellationToken ct = default)
    {
        // PeekText reads the local copy without a network call; when it is null, no cache snapshot
        // is emitted and the caller sees only the network outcome.
        var cached = Storage.PeekText(DataBucket, key);
        if (cached is not null)
            emit(new Snapshot<T>(parse(cached), ReadSource.Cache));
        try
        {
            var net = await Storage.DownloadTextAsync(DataBucket, key, ct).ConfigureAwait(false);
            emit(new Snapshot<T>(parse(net), ReadSource.Network));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var failure = StorageReadFailures.Classify(ex);
            if (failure == StorageReadFailure.NotFound)
            {
                // A missing object is a valid empty state: parse receives null and the snapshot is
                // tagged Network, so it replaces any cached list the caller showed.
                emit(new Snapshot<T>(parse(null), ReadSource.Network));
                return;
            }
            // Сбой сети/прав не «пусто»: ok=false keeps the existing list,
            // but the screen reports that fresh data is unavailable.
            emit(new Snapshot<T>(parse(cached), ReadSource.Cache, failure));
        }
    }

    /// GET без кэша: отсутствующий объект → null.
    public async Task<string?> ReadOrNullAsync(string key, CancellationToken ct = default)
    {
        // Unlike ReadSwrAsync, failures other than NotFound propagate here, so callers must handle
        // network and permission errors themselves.
        try { return await Storage.DownloadTextAsync(DataBucket, key, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException &&
                                   StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
        { return null; }
    }

    /// Вызов /api/{path} с Bearer id_token; без токена — 401.
    public async Task<ApiResponse> ApiAsync(HttpMethod method, string path,
        JsonNode? body = null, CancellationToken ct = default)
    {
        var token = await Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        // A null or empty token short-circuits before any request is sent.
        if (string.IsNullOrEmpty(token))
            return new ApiResponse(401, "");
        // Trailing slashes are trimmed from ApiBase so that a path starting with '/' yields
        // exactly one separator; a null body is sent as a null string.
        return await Transport.SendAsync(method, Brand.ApiBase.TrimEnd('/') + path,
            body?.ToJsonString(), token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON, or valid JSON whose root is not an object, such
    /// as an array.
    /// </summary>
    public static JsonObject? ParseObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    public static JsonNode? ParseNode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// Content-Type изображения по расширению: png, webp, иначе jpeg.
    public static string ContentTypeOf(string? ext) => ext switch
    {
        "png" => "image/png",
        "webp" => "image/webp",
        _ => "image/jpeg",
    };

    /// Пусто → jpg, иначе нижний регистр без ведущих точек.
    public static string SafeExt(string? ext) => string.IsNullOrWhiteSpace(ext) ? "jpg" : ext.ToLowerInvariant().TrimStart('.');
}
