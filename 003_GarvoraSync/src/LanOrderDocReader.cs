using System.Collections.Concurrent;
using System.Net.Http;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using global::System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// The fast-channel read path over the bridge's held order docs. Pure policy over injected
/// docs, clock and delay. A doc serves while its tag is held and it is newer than the order's
/// last cloud-confirmed read. Granularity is the whole order: every method here speaks
/// orderId only.
/// </summary>
public sealed class LanOrderDocReader {
    /// <summary>
    /// Per canonical orderId, the last cloud-confirmed time that Newer compares against. A missing
    /// entry counts as never confirmed.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _cloudAt = new(System.StringComparer.Ordinal);
    private readonly Func<IReadOnlyDictionary<string, LanOrderDoc>?> _docs;
    private readonly ConcurrentDictionary<string, string> _served = new(System.StringComparer.Ordinal);
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<long> _now;
    private long _slowMs;

    public LanOrderDocReader(
        Func<IReadOnlyDictionary<string, LanOrderDoc>?> docs,
        Func<long>? now = null,
        long slowMs = 1500,
        Func<TimeSpan, CancellationToken, Task>? delay = null) {
        _docs = docs;
        _slowMs = slowMs;
        // Unix milliseconds, the unit of AsOfMs and ReceivedAtMs.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? Task.Delay;
    }

    /// <summary>The infrastructure classifier: HTTP I/O failures with status 5xx or 429, S3
    /// write errors with status 0, 5xx or 429, and refused or timed-out storage reads.</summary>
    public static bool CloudOutage(Exception e) {
        // The first recognised HTTP or S3 failure in the inner chain decides. A 404 wrapping a 503
        // yields false.
        for (var x = e; x is not null; x = x.InnerException) {
            if (x is GarvoraCoreException core && core.Kind == CoreErrorKind.HttpIO) {
                return core.StatusCode >= 500 || core.StatusCode == 429;
            }
            if (x is S3WriteError s3) {
                // Status 0 counts as an outage for S3 writes only, not for HTTP failures.
                return s3.Status >= 500 || s3.Status == 0 || s3.Status == 429;
            }
            if (x is HttpRequestException { StatusCode: { } sc }) {
                return (int)sc >= 500 || (int)sc == 429;
            }
        }

        // This is reached only when no exception in the chain matched above. The storage
        // classifier then runs on the outermost exception.
        var kind = StorageReadFailures.Classify(e);
        return kind is StorageReadFailure.Offline;
    }

    /// <summary>Docs strictly newer than the order's last cloud-confirmed read, for exactly the
    /// id set asked about. Each tag is served once; off the bridge nothing is returned. The
    /// returned id keeps the caller's spelling.</summary>
    public IReadOnlyList<(string OrderId, LanOrderDoc Doc)> Fresh(
        IEnumerable<string> orderIds, bool onBridge) {
        if (!onBridge) {
            return Array.Empty<(string, LanOrderDoc)>();
        }

        var docs = Docs();
        if (docs is null) {
            return Array.Empty<(string, LanOrderDoc)>();
        }

        var result = new List<(string, LanOrderDoc)>();
        foreach (var raw in orderIds) {
            // The id is uppercased only to match the canonical keys. The caller's raw spelling is
            // what gets returned.
            var id = raw.ToUpperInvariant();
            if (!docs.TryGetValue(id, out var doc)) {
                continue;
            }

            // A duplicate id in orderIds, in any spelling, is returned once, because the first
            // occurrence marks its tag as served.
            var served = _served.TryGetValue(id, out var s) ? s : null;
            if (served == doc.Tag) {
                continue; // this tag already painted
            }

            // A doc that fails here is not marked served, so the same tag is checked again on the
            // next call.
            if (!Newer(id, doc)) {
                continue; // already cloud-confirmed at that level or newer
            }

            _served[id] = doc.Tag;
            result.Add((raw, doc));
        }

        return result;
    }

    /// <summary>The held doc whose exact tag was last served for this order, or null.
    /// Docs keys are canonical, the request id is not.</summary>
    public LanOrderDoc? ServedFromBridge(string orderId) {
        var id = orderId.ToUpperInvariant();
        if (_served.TryGetValue(id, out var tag) &&
            Docs() is { } docs &&
            docs.TryGetValue(id, out var doc) &&
            doc.Tag == tag) {
            return doc;
        }

        return null;
    }

    /// <summary>
    /// Any exception from the docs source reads as no docs, so Fresh returns empty and
    /// ServedFromBridge returns null.
    /// </summary>
    private IReadOnlyDictionary<string, LanOrderDoc>? Docs() {
        try {
            return _docs();
        } catch (Exception) {
            return null;
        }
    }

    private LanOrderDoc? Candidate(string id) =>
        Docs() is { } docs && docs.TryGetValue(id, out var doc) && Newer(id, doc) ? doc : null;

    private bool Newer(string id, LanOrderDoc doc) {
        // Equal times count as already confirmed because the comparison below is strict. Without a
        // feed time, the local receive time stands in.
        var confirmed = doc.Meta.Feed.AsOfMs ?? doc.ReceivedAtMs;
        return !_cloudAt.TryGetValue(id, out var at) || confirmed > at;
    }

    private string Serve(LanOrderDoc doc) {
        _served[doc.OrderId] = doc.Tag;
        return doc.Data.ToJsonString();
    }
}
