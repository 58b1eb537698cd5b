using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Moves;

/// <summary>
/// Photo evidence for write-off lines, queued in the <see cref="MovesStore"/> until it is delivered:
/// the JPEG waits in a file, and a flush asks for an upload URL (<c>sessions/photo</c>), PUTs the
/// bytes there and only then writes the item's lines into the session with the photo key. A failed
/// step keeps the item queued with its error; nothing is written without its photo.
/// </summary>
public sealed class PhotoOutbox
{
    public const string ContentType = "image/jpeg";

    private static readonly Lazy<HttpClient> UploadHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(90) });

    private readonly MovesStore _store;
    private readonly Func<string, string, Task<TsdApiResult<JsonObject>>> _presign;
    private readonly IPhotoUploader? _uploader;
    private readonly Func<long> _clock;
    private readonly SemaphoreSlim _flush = new(1, 1);

    public PhotoOutbox(MovesStore store, Func<string, string, Task<TsdApiResult<JsonObject>>> presign,
        IPhotoUploader? uploader, Func<long> clock)
    {
        _store = store;
        _presign = presign;
        _uploader = uploader;
        _clock = clock;
    }

    public static JsonObject PresignBody(string warehouseId, string sessionId)
        => new() { ["warehouseId"] = warehouseId, ["sessionId"] = sessionId, ["contentType"] = ContentType };

    private string PhotoDir => Path.Combine(
        Path.GetDirectoryName(_store.FilePath) is { Length: > 0 } d ? d : Path.Combine(Path.GetTempPath(), "garvora-tsd-moves"),
        "photos");

    /// <summary>Keeps the photo on disk and queues it with the lines it proves.</summary>
    public PhotoItem Enqueue(TsdSessionClient.Who who, string sessionId, string productId, string name, string? unit,
        byte[] jpeg, IReadOnlyList<PhotoLine> lines)
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(PhotoDir);
        var file = Path.Combine(PhotoDir, id + ".jpg");
        File.WriteAllBytes(file, jpeg);
        var item = new PhotoItem(id, who.Identity, who.WarehouseId, sessionId, productId, name, unit, file, lines, _clock());
        _store.Update(s => s with { Outbox = [.. s.OutboxList, item] });
        return item;
    }

    /// <summary>Forgets a queued photo and its file; its lines are never written.</summary>
    public void Drop(string itemId)
    {
        var item = _store.Load().OutboxList.FirstOrDefault(i => i.Id == itemId);
        _store.Update(s => s with { Outbox = s.OutboxList.Where(i => i.Id != itemId).ToList() });
        if (item is not null) TryDelete(item.File);
    }

    /// <summary>Delivers this identity's queued photos in order; stops at the first failure.</summary>
    public async Task<int> FlushAsync(TsdSessionClient.Who who, TsdSessionClient client)
    {
        await _flush.WaitAsync().ConfigureAwait(false);
        try
        {
            var sent = 0;
            foreach (var item in _store.Load().OutboxList.Where(i => i.Identity == who.Identity).ToList())
            {
                if (await SendAsync(who, client, item).ConfigureAwait(false) is { } error)
                {
                    _store.Update(s => s with
                    {
                        Outbox = s.OutboxList.Select(i => i.Id == item.Id ? i with { LastError = error } : i).ToList(),
                    });
                    break;
                }
                sent++;
            }
            return sent;
        }
        finally { _flush.Release(); }
    }

    /// <summary>Null when delivered, else the error that kept the item queued.</summary>
    private async Task<string?> SendAsync(TsdSessionClient.Who who, TsdSessionClient client, PhotoItem item)
    {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(item.File).ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "photo_missing"; }

        var lease = await _presign(item.WarehouseId, item.SessionId).ConfigureAwait(false);
        if (lease is not TsdApiResult<JsonObject>.Ok ok)
            return lease is TsdApiResult<JsonObject>.Failed f ? f.Code : "network";
        if (MovesModel.ParsePresign(ok.Value) is not { } target) return "bad_response";
        if (!await PutAsync(target.UploadUrl, bytes).ConfigureAwait(false)) return "upload";

        foreach (var l in item.Lines)
            await client.AddLineAsync(who, item.SessionId, item.ProductId, null, l.QtyDelta, item.Name, item.Unit, l.CodeList,
                MovesModel.LineExtra(l.Reason, TsdJson.ParseObject(l.BatchJson), target.PhotoKey, l.WriteoffReasonId)).ConfigureAwait(false);

        _store.Update(s =>
        {
            var meta = s.SessionMap.GetValueOrDefault(item.SessionId) ?? new MoveSessionMeta(item.SessionId);
            var photos = new HashSet<string>(meta.PhotoSet, StringComparer.Ordinal) { item.ProductId };
            return s with
            {
                Outbox = s.OutboxList.Where(i => i.Id != item.Id).ToList(),
                Sessions = MovesStore.With(s.SessionMap, item.SessionId, meta with { PhotoProducts = photos }),
            };
        });
        TryDelete(item.File);
        return null;
    }

    private async Task<bool> PutAsync(string url, byte[] bytes)
    {
        if (_uploader is not null) return await _uploader.PutAsync(url, bytes, ContentType).ConfigureAwait(false);
        try
        {
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
            using var resp = await UploadHttp.Value.PutAsync(url, content).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
