using Garvora.Core.Storage;

namespace Garvora.Sync;

/// <summary>
/// The outcome of a read that may have degraded to the last known copy.
/// </summary>
public sealed record CanonText(CopyState State, string? Text, long? FetchedAtMs)
{
    /// <summary>Not fresh: served from the last-known copy, or no copy
    /// was available at all.</summary>
    public bool IsOffline => State is CopyState.Cached or CopyState.Failed;
}

/// <summary>
/// Reads never throw except on cancellation of the caller's token; every other fault becomes an
/// Empty, Cached or Failed result.
/// </summary>
public static class CanonRead
{
    /// <summary>A storage read that degrades to the last known copy rather than failing.</summary>
    public static async Task<CanonText> ReadAsync(Garvora.Core.Storage.IS3Storing s3, string bucket,
        string key, long? nowMs = null, CancellationToken ct = default)
    {
        // The instant is taken before the download, so a fresh read is stamped with its start
        // time; passing nowMs makes it deterministic.
        var now = nowMs ?? NowMillis();
        try
        {
            var text = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
            return new CanonText(CopyState.Fresh, text, now);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A missing object is a real answer, not a fault: falling back to a
            // local copy here would show deleted objects as offline.
            if (StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
                return new CanonText(CopyState.Empty, null, now);
            // Any other fault degrades to the copy.
            return FromCopy(await CopyStorage.PeekCopyAsync(s3, bucket, key, ct).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Same fallback rules as ReadAsync, but for a public URL, with copies looked up by URL.
    /// </summary>
    public static async Task<CanonText> ReadPublicAsync(Garvora.Core.Storage.IS3Storing s3, string url,
        long? nowMs = null, CancellationToken ct = default)
    {
        var now = nowMs ?? NowMillis();
        try
        {
            var text = await s3.GetPublicAsync(url, ct).ConfigureAwait(false);
            return new CanonText(CopyState.Fresh, text, now);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // As in ReadAsync, a missing object is reported as Empty rather than served from a
            // copy.
            if (StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
                return new CanonText(CopyState.Empty, null, now);
            return FromCopy(await CopyStorage.PeekCopyPublicAsync(s3, url, ct).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// No copy means Failed with no text and no time, which keeps it out of OldestCopyAt.
    /// </summary>
    internal static CanonText FromCopy(CopyEntry? entry) => entry is null
        ? new CanonText(CopyState.Failed, null, null)
        : new CanonText(CopyState.Cached, entry.Text, entry.FetchedAtMs);

    /// <summary>The oldest fetch time among several reads. Fresh reads carry
    /// the current instant.</summary>
    public static long? OldestCopyAt(IEnumerable<CanonText> reads) =>
        reads.Select(r => r.FetchedAtMs).Where(t => t is not null).Min();

    /// <summary>
    /// Unix epoch milliseconds in UTC, the unit used by every FetchedAtMs.
    /// </summary>
    public static long NowMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
