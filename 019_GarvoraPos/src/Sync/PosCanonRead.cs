using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Sync;
using Garvora.Core.Storage;

namespace Garvora.Pos.Sync;

/// <summary>
/// POS read-path helpers. A copy is downloaded first. When the download fails, the read falls
/// back to the locally peeked copy, and the result is classified as connected, empty, cached
/// or faulted.
/// </summary>
public static class PosCanonRead
{
    /// <summary>The serving-layer read (brand data bucket): see <see cref="ReadWithAsync{T}"/>.</summary>
    public static Task<CopyRead<T>> ReadAsync<T>(IS3Storing s3, string bucket, string key, T empty,
        Func<string, T> parse, Func<long>? now = null, CancellationToken ct = default) =>
        ReadWithAsync(c => s3.DownloadTextAsync(bucket, key, c), c => CopyStorage.PeekCopyAsync(s3, bucket, key, c),
            empty, parse, now, ct);

    /// <summary>
    /// The read shape over download/peek seams (the testable core). A downloaded and parsed text
    /// is a connected read stamped with the current time. A confirmed absence is a connected
    /// empty read. Caller cancellation propagates. Any other download failure falls back to the
    /// peeked copy:
    /// <list type="bullet">
    /// <item>no copy, an unparsable copy or a null parse is a fault carrying the download failure;</item>
    /// <item>a copy without text is a cached empty read;</item>
    /// <item>a parsed copy is a cached read stamped with its fetch time, when that time is set.</item>
    /// </list>
    /// </summary>
    public static async Task<CopyRead<T>> ReadWithAsync<T>(
        Func<CancellationToken, Task<string>> download, Func<CancellationToken, Task<CopyEntry?>> peek,
        T empty, Func<string, T> parse, Func<long>? now = null, CancellationToken ct = default)
    {
        // Milliseconds since the Unix epoch; both connected and empty reads are stamped with this
        // clock.
        var clock = now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Exception failure;
        try
        {
            var text = await download(ct).ConfigureAwait(false);
            return new CopyRead<T>(CopyState.Fresh, parse(text), clock(), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a cancellation from a download
            // timeout falls through to the cached copy.
            throw;
        }
        catch (Exception e)
        {
            // A confirmed absence is an authoritative empty answer, so the cached copy is not
            // consulted.
            if (StorageReadFailures.Classify(e) == StorageReadFailure.NotFound)
            {
                return new CopyRead<T>(CopyState.Empty, empty, clock(), null);
            }
            failure = e;
        }

        CopyEntry? entry;
        try
        {
            entry = await peek(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A peek failure is treated like no copy; the reported fault keeps the original
            // download failure.
            entry = null;
        }
        if (entry is null)
        {
            return new CopyRead<T>(CopyState.Failed, default!, null, failure);
        }
        // A non-positive fetch time means unknown, so the cached read carries no stamp instead of
        // the epoch.
        var at = entry.FetchedAtMs <= 0 ? (long?)null : entry.FetchedAtMs;
        var cached = entry.Text;
        if (cached is null)
        {
            return new CopyRead<T>(CopyState.Cached, empty, at, failure);
        }
        T value;
        try
        {
            value = parse(cached);
        }
        catch (Exception)
        {
            // An unreadable cached copy is a fault, not an empty list, so the view does not show
            // stale data as truly empty.
            return new CopyRead<T>(CopyState.Failed, default!, null, failure);
        }
        if (value is null)
        {
            return new CopyRead<T>(CopyState.Failed, default!, null, failure);
        }
        return new CopyRead<T>(CopyState.Cached, value, at, failure);
    }

    /// <summary>One owner-file read (users/{sub}/{file}) through the same
    /// download/peek shape.</summary>
    public static async Task<CopyRead<T>> ReadOwnerFileAsync<T>(IS3Storing s3, ISessionProviding sessions,
        string file, T empty, Func<string, T> parse, Func<long>? now = null, CancellationToken ct = default)
    {
        // The owner id is resolved per call, so a session switch reads the new owner's file.
        var sub = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        return await ReadAsync(s3, sessions.Brand.DataBucket, $"users/{sub}/{file}",
            empty, parse, now, ct).ConfigureAwait(false);
    }

    /// <summary>The faulted read for a read-core throw: no cached data accompanies it.</summary>
    public static CopyRead<T> Failed<T>(Exception e) =>
        new(CopyState.Failed, default!, null, e);

    /// <summary>
    /// Oldest copy age across the connected reads only (<see cref="CopyState.Fresh"/> or
    /// <see cref="CopyState.Empty"/>).
    /// </summary>
    public static long? OldestCopyAt<T>(params CopyRead<T>[] reads) =>
        OldestCopyAt(reads.Select(static r => r.Stamp()).ToArray());

    /// <summary>
    /// Stamp-shaped core of <see cref="OldestCopyAt{T}(CopyRead{T}[])"/> (the testable seam).
    /// </summary>
    public static long? OldestCopyAt(params (CopyState State, long? FetchedAtMs)[] reads) =>
        reads.Where(static r => r.State is CopyState.Fresh or CopyState.Empty)
            .Select(static r => r.FetchedAtMs).Min();

    /// <summary>A read's (state, fetchedAtMs) stamp.</summary>
    public static (CopyState State, long? FetchedAtMs) Stamp<T>(this CopyRead<T> read) =>
        (read.State, read.FetchedAtMs);

    /// <summary>
    /// The copy-age label for dated views: today in the zone → <c>HH:mm</c>; otherwise
    /// <c>dd.MM HH:mm</c>.
    /// </summary>
    public static string CopyFromLabel(SyncStrings s, long atMs, long? nowMs = null, TimeZoneInfo? zone = null)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        var at = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(atMs), tz);
        var today = TimeZoneInfo.ConvertTime(
                DateTimeOffset.FromUnixTimeMilliseconds(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), tz)
            .Date;
        // Compared in the display zone, so an entry from late yesterday in that zone shows its
        // date even if UTC says today.
        var pattern = at.Date == today ? "HH:mm" : "dd.MM HH:mm";
        return s.CopyFromLabel(at.ToString(pattern, CultureInfo.InvariantCulture));
    }
}
