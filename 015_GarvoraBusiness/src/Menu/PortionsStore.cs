using System.IO;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Config;
using Garvora.Core.Storage;

namespace Garvora.Business.Menu;

/// <summary>Parsed shared counters + exact ETag for a conditional write. Raw is null when the file does not exist or is empty.</summary>
public sealed record PortionsSnapshot(JsonObject? Raw, string? ETag, bool Exists);

/// <summary>412: counters moved since the dialog read — reopen, re-read, decide again.</summary>
public sealed class PortionsConflictException : IOException
{
    public PortionsConflictException() : base("portion counters: precondition failed") { }
}

/// <summary>No conditional write is available, or the store did not apply it.</summary>
public sealed class PortionsUnavailableException : IOException
{
    public PortionsUnavailableException() : base("portion counters: conditional write unavailable") { }
}

/// <summary>
/// The counters file's read/conditional-write seam: the POS portion dialog reads the exact
/// ETag at dialog open and writes with If-Match. Driven by <see cref="BusinessEnv"/>.
/// </summary>
public sealed class SessionPortionsStore(BusinessEnv env) : IPortionsStore
{
    /// <summary>
    /// The Sandbox circuit never gets a conditional store, so its reads carry no ETag and its
    /// writes always throw.
    /// </summary>
    IS3ConditionalStoring? Cas
        => env.Brand.Circuit == BrandCircuit.Yc ? null : env.Storage as IS3ConditionalStoring;

    public async Task<PortionsSnapshot> ReadAsync(string locationId, CancellationToken ct = default)
    {
        var path = Portions.Path(await env.OwnerIdAsync(ct).ConfigureAwait(false), locationId);
        // Only a remote-missing failure maps to empty counters; cancellation and other failures
        // propagate.
        try
        {
            string? etag = null;
            string? body;
            // Without a conditional store there is no ETag — plain download.
            if (Cas is { } cas)
                (body, etag) = await cas.DownloadTextWithEtagAsync(env.DataBucket, path, ct).ConfigureAwait(false);
            else
                body = await env.Storage.DownloadTextAsync(env.DataBucket, path, ct).ConfigureAwait(false);
            var raw = Portions.ParseText(body);
            // 200 but unreadable (truncated/non-JSON) must not pass as an empty file.
            if (raw is null && !string.IsNullOrWhiteSpace(body))
                throw new IOException("portion counters: unreadable file");
            // An existing but empty file gives Exists true with a null Raw.
            return new PortionsSnapshot(raw, etag, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
        {
            // Absent file == empty counters.
            return new PortionsSnapshot(null, null, false);
        }
    }

    public async Task WriteAsync(string locationId, string content, string? etag, CancellationToken ct = default)
    {
        // No conditional store → explicit throw rather than an unconditional overwrite.
        if (Cas is not { } cas) throw new PortionsUnavailableException();
        var path = Portions.Path(await env.OwnerIdAsync(ct).ConfigureAwait(false), locationId);
        try
        {
            // Returning false maps to Unavailable, not Conflict, so the caller tells the two
            // apart.
            var applied = await cas.UploadTextConditionalAsync(env.DataBucket, path, content, etag, ct).ConfigureAwait(false);
            if (!applied) throw new PortionsUnavailableException();
        }
        catch (S3PreconditionFailedException)
        {
            // A failed If-Match becomes a conflict, so the dialog re-reads before deciding again.
            throw new PortionsConflictException();
        }
    }
}
