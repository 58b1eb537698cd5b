using System.Text.Json.Nodes;
using Garvora.Core.DataAccess;

namespace Garvora.Sync;

//  Mirror of immutable {kind:"order"} documents keyed by orderId, pull-only: a doc.sub is answered with
//  doc, doc.gone or doc.err. A doc.err with code "forbidden" marks the link refused and drops every
//  held copy.

/// <summary>Feed metadata an order doc reports about itself, with its revision and its current and
/// local flags.</summary>
public sealed record LanOrderDocMeta(LanFeedMeta Feed, long Rev, bool Current, bool Local)
{
    /// <summary>Current, not stale, not local, with no included operations and nothing pending.</summary>
    public bool Canon => Current && !Feed.Stale && !Local
                         && Feed.IncludedOperationIds.Count == 0 && Feed.PendingCount == 0;

    public static LanOrderDocMeta? FromJson(JsonObject? o)
    {
        var feed = o is null ? null : LanFeedMeta.FromJson(o);
        // A missing rev decodes to 0.
        return feed is null ? null : new LanOrderDocMeta(feed, LanJson.LanLong(o!, "rev") ?? 0,
            LanJson.LanBool(o!, "current") ?? false, LanJson.LanBool(o!, "local") ?? false);
    }
}

/// <summary>One held doc: its tag, metadata and data, the node it came from and when it was
/// received.</summary>
public sealed record LanOrderDoc(string OrderId, string Tag, LanOrderDocMeta Meta,
    JsonObject Data, string FromNode, long ReceivedAtMs);

/// <summary>The mirror's store, keyed by orderId with the held tag: <c>doc</c> installs or replaces a
/// copy with a different tag, <c>doc.gone</c> erases one, and <c>doc.err</c> "forbidden" drops
/// them all.</summary>
public sealed class LanOrderDocStore
{
    public static readonly System.Text.RegularExpressions.Regex OrderIdForm
        = new("^[A-Za-z0-9_-]{1,80}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly Dictionary<string, LanOrderDoc> _byId = new(StringComparer.Ordinal);

    /// <summary><c>doc.err</c> code "forbidden": the producer refused this peer. Cleared by the next
    /// accepted doc or by <see cref="Clear"/>.</summary>
    public bool Forbidden { get; private set; }
    /// <summary>
    /// Returns a copy, so callers can enumerate while Accept keeps changing the store.
    /// </summary>
    public IReadOnlyDictionary<string, LanOrderDoc> Docs => new Dictionary<string, LanOrderDoc>(_byId, StringComparer.Ordinal);
    public IReadOnlyDictionary<string, string> Have()
        => _byId.ToDictionary(kv => kv.Key, kv => kv.Value.Tag, StringComparer.Ordinal);

    /// <returns>True when the store changed.</returns>
    public bool Accept(JsonObject frame, long nowMs, string from)
    {
        switch (JsonText.Str(frame, "t"))
        {
            case "doc":
            {
                // Ids are upper-cased before the format check and the lookup, so ids differing
                // only in case share one entry; the reader upper-cases the same way.
                var id = JsonText.Str(frame, "orderId")?.ToUpperInvariant();
                if (id is null || !OrderIdForm.IsMatch(id)) return false;
                var tag = JsonText.Str(frame, "tag");
                if (tag is null || frame["data"] is not JsonObject data) return false;
                var meta = LanOrderDocMeta.FromJson(frame["meta"] as JsonObject);
                if (meta is null) return false;
                var inner = JsonText.Str(data, "orderId");
                // The id inside the data, when present, must match the frame's id ignoring case,
                // else the frame is dropped whole.
                if (inner is not null && !string.Equals(inner, id, StringComparison.OrdinalIgnoreCase)) return false;
                // Any well-formed doc lifts the forbidden marker, even one whose tag is already
                // held.
                Forbidden = false;
                // Only the tag is compared: a resent copy with the same tag keeps the first
                // receive time and source node.
                if (_byId.TryGetValue(id, out var held) && held.Tag == tag) return false;  // already held
                // Deep-cloned so later edits to the incoming frame cannot change the stored copy.
                _byId[id] = new LanOrderDoc(id, tag, meta, (JsonObject)data.DeepClone(), from, nowMs);
                return true;
            }
            case "doc.gone":
            {
                var id = JsonText.Str(frame, "orderId")?.ToUpperInvariant();
                return id is not null && _byId.Remove(id);
            }
            case "doc.err":
            {
                // Only a store-wide "forbidden" (no orderId) counts; per-order errors and other
                // codes change nothing.
                if (JsonText.Str(frame, "orderId") is not null || JsonText.Str(frame, "code") != "forbidden") return false;
                Forbidden = true;
                // The marker is set even when nothing is held, but the return value reports only
                // whether docs were dropped.
                if (_byId.Count == 0) return false;
                _byId.Clear();
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Drops every held doc and the forbidden marker, so the mirror re-syncs from clean.</summary>
    public void Clear()
    {
        _byId.Clear();
        Forbidden = false;
    }

    public static JsonObject Sub(IReadOnlyDictionary<string, string> have)
    {
        var h = new JsonObject();
        // Sends tag per held id, which lets the producer skip docs the mirror already has.
        foreach (var (k, v) in have) h[k] = v;
        return new JsonObject { ["t"] = "doc.sub", ["have"] = h };
    }

    public static JsonObject Unsub() => new() { ["t"] = "doc.unsub" };
    public static bool IsFrame(string? t) => t is "doc" or "doc.gone" or "doc.err";
}

/// <summary>The consumer's read side of the mirror: which bridged doc tag was served per order, and
/// whether a bridged doc is newer than the cloud copy.</summary>
public sealed class LanOrderDocReader
{
    private Func<IReadOnlyDictionary<string, LanOrderDoc>?> _docs;
    private long _slowMs;
    private readonly Func<long> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _cloudAt = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _served = new(StringComparer.Ordinal);

    /// <param name="docs">The current mirrored store; null until installed.</param>
    /// <param name="now">Injectable clock (UTC ms).</param>
    /// <param name="slowMs">Time budget in milliseconds.</param>
    /// <param name="delay">Injectable async wait.</param>
    public LanOrderDocReader(Func<IReadOnlyDictionary<string, LanOrderDoc>?> docs, Func<long>? now = null,
        long slowMs = 1500, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _docs = docs;
        _slowMs = slowMs;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? Task.Delay;
    }

    /// <summary>The bridged docs for the given orders whose tag has not been served yet and that are
    /// newer than the cloud copy; each one returned is marked served. Empty off the Bridge.</summary>
    public IReadOnlyList<(string Id, LanOrderDoc Doc)> Fresh(IEnumerable<string> orderIds, bool onBridge)
    {
        // Off the Bridge the served map is left untouched, so the same docs can still be returned
        // later.
        if (!onBridge) return Array.Empty<(string, LanOrderDoc)>();
        var docs = Docs();
        if (docs is null) return Array.Empty<(string, LanOrderDoc)>();
        var fresh = new List<(string, LanOrderDoc)>();
        foreach (var id in orderIds)
        {
            // The lookup key is upper-cased to match the store, but the caller's own spelling of
            // the id is returned.
            var key = id.ToUpperInvariant();
            if (!docs.TryGetValue(key, out var doc)) continue;
            // A doc is returned once per tag; a new tag for the same order makes it eligible
            // again.
            if (_served.TryGetValue(key, out var s) && s == doc.Tag) continue;
            if (!Newer(key, doc)) continue;
            _served[key] = doc.Tag;
            fresh.Add((id, doc));
        }
        return fresh;
    }

    /// <summary>The bridged doc last served for the order while the mirror still holds that tag, else
    /// null.</summary>
    public LanOrderDoc? ServedFromBridge(string orderId)
    {
        var key = orderId.ToUpperInvariant();
        if (!_served.TryGetValue(key, out var tag)) return null;
        var docs = Docs();
        return docs is not null && docs.TryGetValue(key, out var doc) && doc.Tag == tag ? doc : null;
    }

    /// <summary>Whether an exception is a transient cloud outage: a transport error or an HTTP status of
    /// 5xx or 429 (a storage write error also with status 0), else a storage read failure classified as
    /// empty or transient.</summary>
    public static bool CloudOutage(Exception e)
    {
        for (Exception? cur = e; cur is not null; cur = cur.InnerException)
        {
            // The first recognised exception in the inner chain decides; later inner exceptions
            // are not checked.
            if (cur is Garvora.Core.Support.GarvoraCoreException c && c.Kind == Garvora.Core.Support.CoreErrorKind.Transport)
                return c.StatusCode >= 500 || c.StatusCode == 429;
            if (cur is Garvora.Core.Storage.S3WriteError s)
                return s.Status == 0 || s.Status >= 500 || s.Status == 429;
            if (cur is System.Net.Http.HttpRequestException h && h.StatusCode is { } code)
            {
                var k = (int)code;
                return k >= 500 || k == 429;
            }
        }
        // Runs only when no exception in the chain matched above, and classifies the outermost
        // exception.
        return Garvora.Core.Storage.StorageReadFailures.Classify(e) is Garvora.Core.Storage.StorageReadFailure.Empty
            or Garvora.Core.Storage.StorageReadFailure.Transient;
    }

    private IReadOnlyDictionary<string, LanOrderDoc>? Docs()
    {
        // The lookup delegate can throw; that degrades to "no bridge evidence".
        try { return _docs(); } catch (Exception) { return null; }
    }

    private LanOrderDoc? Candidate(string id)
    {
        var docs = Docs();
        return docs is not null && docs.TryGetValue(id, out var doc) && Newer(id, doc) ? doc : null;
    }

    /// <summary>Whether the doc's announce time (else its receive time) is later than the cloud read
    /// recorded for the order.</summary>
    private bool Newer(string id, LanOrderDoc doc)
    {
        // With no announce time the receive time stands in; for example announced 1,000 against a
        // cloud read at 900 counts as newer.
        var announced = doc.Meta.Feed.AsOfMs ?? doc.ReceivedAtMs;
        // With no cloud read recorded for the order, any held doc counts as newer.
        return !_cloudAt.TryGetValue(id, out var served) || announced > served;
    }

    private string Serve(LanOrderDoc doc)
    {
        // Keyed by the doc's stored id, already upper-cased by the store, so it matches the keys
        // Fresh uses.
        _served[doc.OrderId] = doc.Tag;
        return doc.Data.ToJsonString();
    }
}
