using System;
using System.Threading.Tasks;

namespace Garvora.Sync;

/// <summary>A local copy of a remote entity: its text, when it was fetched (ms) and an optional version.</summary>
public sealed record CopyEntry(string Text, long FetchedAtMs, string? Version = null);

/// <summary>
/// Extension helpers over the copy door: they reach the local copy only when the storage is a
/// <see cref="CopyingStorage"/>, and do nothing otherwise.
/// </summary>
public static class CopyStorage
{
    /// <summary>The current local copy (stale included), or <c>null</c> — it never fetches: absence means "not fetched yet".</summary>
    public static Task<CopyEntry?> PeekCopyAsync(this Garvora.Core.Storage.IS3Storing s, string bucket, string key, System.Threading.CancellationToken ct = default)
        => s is CopyingStorage c ? c.Copy.PeekAsync($"{bucket}/{key}", ct) : Task.FromResult<CopyEntry?>(null);

    /// <summary>The current local public-URL copy (stale included), or <c>null</c>.</summary>
    public static Task<CopyEntry?> PeekCopyPublicAsync(this Garvora.Core.Storage.IS3Storing s, string url, System.Threading.CancellationToken ct = default)
        => s is CopyingStorage c ? c.Copy.PeekAsync(url, ct) : Task.FromResult<CopyEntry?>(null);

    /// <summary>Reports fresh bytes for a key that bypassed the read door, so the local copy doesn't keep serving the pre-write bytes. No-op when the storage is not a <see cref="CopyingStorage"/>.</summary>
    public static Task CopyFetchedAsync(this Garvora.Core.Storage.IS3Storing s, string key, string text, System.Threading.CancellationToken ct = default)
        => s is CopyingStorage c ? c.Copy.OnFetchedAsync(key, text, ct) : Task.CompletedTask;
}

/// <summary>
/// Decorator that attributes every remote fetch to the copy door, by delegation.
///
/// A read failure classified as MISSING is the only outcome that asserts absence → <c>OnMissingAsync</c>; any other
/// failure passes through untouched. A get that returned non-empty text fires <c>OnFetchedAsync</c>. The original
/// exception is RE-THROWN after the marking, as-is — the decorator never swallows. A successful write refreshes the
/// copy too: the door has just learned the new bytes.
/// </summary>
public sealed class CopyingStorage : Garvora.Core.Storage.IS3Storing, Garvora.Core.Storage.IS3ConditionalStoring
{
    public CopyingStorage(Garvora.Core.Storage.IS3Storing inner, ILocalCopyPort copy)
    {
        Inner = inner; Copy = copy;
    }

    public Garvora.Core.Storage.IS3Storing Inner { get; }
    public ILocalCopyPort Copy { get; }

    public async Task<string> DownloadTextAsync(string bucket, string key, System.Threading.CancellationToken ct = default)
    {
        // Copy entries for bucket reads use the key "bucket/key", the same shape PeekCopyAsync and
        // PeekText look up: "b1" and "users/u/a.json" give "b1/users/u/a.json".
        var fullKey = $"{bucket}/{key}";
        string text;
        try
        {
            text = await Inner.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Garvora.Core.Storage.StorageReadFailures.Classify(ex) == Garvora.Core.Storage.StorageReadFailure.NotFound)
        {
            // MISSING: the key is gone — mark it, then rethrow.
            await Copy.OnMissingAsync(fullKey, ct).ConfigureAwait(false);
            // `throw;` keeps the original stack trace; if OnMissingAsync throws, that exception
            // propagates instead.
            throw;
        }
        // Empty text is returned to the caller but not recorded, so the previous copy stays as it
        // was.
        if (text.Length > 0) await Copy.OnFetchedAsync(fullKey, text, ct).ConfigureAwait(false);
        return text;
    }

    public async Task UploadTextAsync(string bucket, string key, string content, System.Threading.CancellationToken ct = default)
    {
        // The copy is refreshed only after the upload returns; an upload that throws leaves the
        // copy untouched.
        await Inner.UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
        await Copy.OnFetchedAsync($"{bucket}/{key}", content, ct).ConfigureAwait(false);
    }

    /// Forwards the optimistic-concurrency door; falls back to a plain download when the inner storage has none.
    public async Task<(string Text, string? Etag)> DownloadTextWithEtagAsync(string bucket, string key, System.Threading.CancellationToken ct = default)
    {
        if (Inner is not Garvora.Core.Storage.IS3ConditionalStoring conditional)
        {
            // Going through this class's own download keeps the missing-marking and the copy
            // refresh; no etag is available, so it is null.
            var t = await DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
            return (t, null);
        }
        // This path has no catch, so a missing key is not marked here; only non-empty text
        // refreshes the copy.
        var result = await conditional.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
        if (result.Text.Length > 0) await Copy.OnFetchedAsync($"{bucket}/{key}", result.Text, ct).ConfigureAwait(false);
        return result;
    }

    public async Task<bool> UploadTextConditionalAsync(string bucket, string key, string content, string? etag, System.Threading.CancellationToken ct = default)
    {
        if (Inner is not Garvora.Core.Storage.IS3ConditionalStoring conditional)
        {
            // Without conditional support the write goes through unconditionally, the etag is not
            // checked, and the result is always false.
            await UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
            return false;
        }
        var accepted = await conditional.UploadTextConditionalAsync(bucket, key, content, etag, ct).ConfigureAwait(false);
        await Copy.OnFetchedAsync($"{bucket}/{key}", content, ct).ConfigureAwait(false);
        return accepted;
    }

    public async Task<string> GetPublicAsync(string url, System.Threading.CancellationToken ct = default)
    {
        string text;
        try
        {
            text = await Inner.GetPublicAsync(url, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Garvora.Core.Storage.StorageReadFailures.Classify(ex) == Garvora.Core.Storage.StorageReadFailure.NotFound)
        {
            // Only an explicit miss marks the copy; other failures just rethrow.
            await Copy.OnMissingAsync(url, ct).ConfigureAwait(false);
            throw;
        }
        if (text.Length > 0) await Copy.OnFetchedAsync(url, text, ct).ConfigureAwait(false);
        return text;
    }

    /// <summary>
    /// The inner storage's peek takes priority; the local copy, possibly stale, answers only when
    /// the inner peek returns null.
    /// </summary>
    public string? PeekText(string bucket, string key) => Inner.PeekText(bucket, key) ?? Copy.Peek($"{bucket}/{key}")?.Text;
    /// <summary>
    /// Public URLs serve as copy keys as they stand, with no bucket prefix.
    /// </summary>
    public string? PeekPublic(string url) => Inner.PeekPublic(url) ?? Copy.Peek(url)?.Text;
}
