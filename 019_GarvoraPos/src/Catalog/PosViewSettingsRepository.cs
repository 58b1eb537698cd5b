namespace Garvora.Pos.Catalog;

using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Pos.SettingsSync;

/// <summary>
/// Loads a location's cashier view-settings straight from storage,
/// bypassing the local mirror so a change publishes at once.
///
/// The cashier file is <c>users/{owner}/locations/{loc}/pos-settings.json</c>,
/// the owner-wide fallback is <c>users/{owner}/pos-settings.json</c>, and coursing is the
/// K.D.S's.
/// </summary>
public sealed class PosViewSettingsRepository(IS3Storing storage, ISessionProviding sessions)
{
    /// <summary>
    /// The location's file.
    /// </summary>
    public static string LocationPath(string ownerId, string locationId) =>
        $"users/{ownerId}/locations/{locationId}/pos-settings.json";

    /// <summary>
    /// The owner-wide file: one change reaches every till, unless that till has its
    /// own file.
    /// </summary>
    public static string OwnerPath(string ownerId) => $"users/{ownerId}/pos-settings.json";

    /// <summary>
    /// The K.D.S's file, read for the coursing held alongside the till's appearance.
    /// </summary>
    public static string KdsPath(string ownerId) => $"users/{ownerId}/kds-settings.json";

    /// <summary>The brand's registered data bucket.</summary>
    private string Bucket => sessions.Brand.DataBucket;

    private async Task<string?> OwnerAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation propagates. Any other failure to resolve the owner yields null, and
            // every public read then returns its empty result.
            return await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // No owner means nothing a file can be read under.
            return null;
        }
    }

    /// <summary>
    /// The live new-point revision for a location, asked for when a fetch found
    /// neither the location file nor the owner file.
    /// </summary>
    public Func<string, CancellationToken, Task<int?>>? NewPointRev { get; init; }

    /// <summary>
    /// The newest new-point revision the process has ever seen for a location —
    /// synchronous and cache-only.
    /// </summary>
    public Func<string, int?>? KnownNewPointRev { get; init; }

    /// <summary>
    /// Settings from the on-disk cache only — nothing fetched for the settings
    /// themselves.
    /// </summary>
    public async Task<PosViewSettings?> PeekAsync(string locationId, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is null)
        {
            return null;
        }

        // The token only stops the work from starting. Once the synchronous mirror reads run, they
        // finish.
        return await Task.Run(() => PeekCached(owner, locationId), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The three seeds straight off the mirror — synchronous file reads composed
    /// the way <see cref="FetchAsync"/> composes its downloads.
    /// </summary>
    private PosViewSettings? PeekCached(string owner, string locationId)
    {
        var locText = PeekText(LocationPath(owner, locationId));
        // As in FetchAsync, the owner-wide file is looked at only when the location file is
        // absent, so a location file always wins.
        var ownerText = locText is null ? PeekText(OwnerPath(owner)) : null;
        var kdsText = PeekText(KdsPath(owner));

        // Nothing on the mirror at all is "not seeded yet" — let the consumer fetch.
        if (locText is null && ownerText is null && kdsText is null)
        {
            return null;
        }

        var source = locText is not null ? PosSettingsSource.Own
            : ownerText is not null ? PosSettingsSource.Shared
            : PosSettingsSource.None;
        // The settings text is the location's if present, otherwise the owner's. The K.D.S text
        // only ever feeds Coursing.
        var view = Combine(locText ?? ownerText, kdsText) with { Source = source };

        if (source != PosSettingsSource.None)
        {
            return view;
        }

        // No settings file cached: defaults, pinned to the newest known revision.
        return view with { DefaultsRev = KnownNewPointRev?.Invoke(locationId) ?? 1 };
    }

    /// <summary>
    /// Fetches a location's view-settings from the network, straight from storage.
    /// </summary>
    /// <remarks>
    /// Bypasses the local mirror entirely, so a published change is on the next
    /// fetch. The owner-wide file is read only when the location file is not
    /// there. The K.D.S file is read as well but applies only to coursing; it is
    /// never part of point appearance.
    /// </remarks>
    public async Task<PosViewSettings?> FetchAsync(string locationId, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is null)
        {
            return null;
        }

        var (locationText, locationError) = await TryDownloadAsync(LocationPath(owner, locationId), ct).ConfigureAwait(false);
        // Only a success or a confirmed absence is reported. A forbidden or failed read says
        // nothing about the file. The ETag is null because a plain download offers none.
        if (locationText is not null || IsNotFound(locationError))
        {
            // A read that SUCCEEDED — or genuinely found the file absent — IS the
            // picture. A FORBIDDEN or offline read proves nothing.
            NotifyObserved(locationId, locationText is null ? null : RevisionOf(locationText), null);
        }

        // When the location file was read, ownerError stays null, so the IsNotFound check further
        // down is false and no live revision is asked for.
        var (ownerText, ownerError) = locationText is null
            ? await TryDownloadAsync(OwnerPath(owner), ct).ConfigureAwait(false)
            : (null, null);
        var posText = locationText ?? ownerText;

        // The coursing shared from the K.D.S.
        var (kdsText, _) = await TryDownloadAsync(KdsPath(owner), ct).ConfigureAwait(false);

        // An unreadable location file alone does not void the result. A readable owner file or
        // K.D.S file still yields a view.
        if (posText is null && kdsText is null
            && locationError is not null && StorageReadFailures.Classify(locationError) != StorageReadFailure.NotFound)
        {
            // Nothing readable and the location read failed for a reason other than
            // absence: no settings.
            return null;
        }

        var source = locationText is not null ? PosSettingsSource.Own
            : ownerText is not null ? PosSettingsSource.Shared
            : PosSettingsSource.None;
        var view = Combine(posText, kdsText) with { Source = source };

        if (source != PosSettingsSource.None)
        {
            return view;
        }

        // Defaults carry a revision: the live one when both files are known absent,
        // otherwise the newest known one.
        int? rev = null;
        // The live revision is asked for only when both files are confirmed absent. If it throws,
        // the chain below decides: live, then newest known, then 1.
        if (IsNotFound(locationError) && IsNotFound(ownerError) && NewPointRev is { } newPointRev)
        {
            try
            {
                rev = await newPointRev(locationId, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                rev = null;
            }
        }

        return view with { DefaultsRev = rev ?? KnownNewPointRev?.Invoke(locationId) ?? 1 };
    }

    /// <summary>
    /// Told of each live read of a location file: the location, the file's
    /// revision and its ETag (either may be null).
    /// </summary>
    public Action<string, string?, string?>? Observed { get; init; }

    private void NotifyObserved(string locationId, string? rev, string? etag)
    {
        try
        {
            // Observer exceptions are swallowed so the read's result still reaches the caller.
            Observed?.Invoke(locationId, rev, etag);
        }
        catch (Exception)
        {
            // An observer never breaks a read.
        }
    }

    /// <summary>
    /// The file's <c>updatedAt</c> string, or null when absent, empty or unreadable.
    /// </summary>
    public static string? RevisionOf(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            // updatedAt must be a non-empty JSON string. A number, an empty string or a non-object
            // root such as a JSON array yields null.
            return JsonNode.Parse(raw) is JsonObject root
                && root["updatedAt"] is JsonValue value
                && value.GetValueKind() == JsonValueKind.String
                && value.GetValue<string>() is { Length: > 0 } revision
                ? revision
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON counts as having no revision rather than failing the read.
            return null;
        }
    }

    /// <summary>
    /// Reads the location file live, with its ETag where the storage offers one;
    /// a matching <paramref name="ifNoneMatch"/> reports the file unchanged.
    /// </summary>
    public async Task<PosSettingsRead> ReadLiveAsync(string locationId, string? ifNoneMatch, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is null)
        {
            // Without an owner no key can be built, so the status is Error, not NotFound.
            return new PosSettingsRead(RereadStatus.Error, null, null, null);
        }

        var key = LocationPath(owner, locationId);
        string? text;
        string? etag;
        try
        {
            if (storage is IS3ConditionalStoring conditional)
            {
                (text, etag) = await conditional.DownloadTextWithEtagAsync(Bucket, key, ct).ConfigureAwait(false);
            }
            else
            {
                text = await storage.DownloadTextAsync(Bucket, key, ct).ConfigureAwait(false);
                etag = null;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var status = StorageReadFailures.Classify(e) switch
            {
                StorageReadFailure.NotFound => RereadStatus.NotFound,
                StorageReadFailure.Denied => RereadStatus.Forbidden,
                _ => RereadStatus.Error,
            };
            if (status == RereadStatus.NotFound)
            {
                // Only absence is reported. Forbidden and other errors leave observers untouched.
                NotifyObserved(locationId, null, null);
            }

            return new PosSettingsRead(status, null, null, null);
        }

        // Without this, an empty ETag would equal an empty ifNoneMatch and falsely report the file
        // unchanged.
        etag = string.IsNullOrEmpty(etag) ? null : etag;
        var revision = RevisionOf(text);
        // Observers hear of every successful read, including one about to be answered NotModified.
        NotifyObserved(locationId, revision, etag);
        // A null ETag never matches, so storage without ETags always returns the full text.
        if (etag is not null && etag == ifNoneMatch)
        {
            return new PosSettingsRead(RereadStatus.NotModified, etag, null, null);
        }

        return new PosSettingsRead(RereadStatus.Ok, etag, revision, text);
    }

    /// <summary>
    /// Combines a live-read settings text with the K.D.S coursing, taken from the
    /// mirror or else downloaded.
    /// </summary>
    public async Task<PosViewSettings> ComposeLiveAsync(string? posText, CancellationToken ct = default)
    {
        string? kds = null;
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        if (owner is not null)
        {
            var key = KdsPath(owner);
            kds = PeekText(key);
            // A recent confirmed absence skips the download, so repeated live reads without a
            // K.D.S file cost one request per window.
            if (kds is null && !KdsRecentlyMissing(key))
            {
                var (text, error) = await TryDownloadAsync(key, ct).ConfigureAwait(false);
                kds = text;
                // Only NotFound is remembered. A forbidden or offline read is retried on the next
                // call.
                if (text is null && IsNotFound(error))
                {
                    lock (_kdsMissingLock)
                    {
                        // A single slot holds one key. A miss for another owner's key replaces it.
                        _kdsMissing = (key, LiveNow());
                    }
                }
            }
        }

        // Source is Own whether or not posText is null. The caller chose this text, so no fallback
        // applies.
        return Combine(posText, kds) with { Source = PosSettingsSource.Own };
    }

    /// <summary>
    /// How long a missing K.D.S file is remembered before another download is
    /// tried.
    /// </summary>
    public TimeSpan KdsMissingFor { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The clock behind <see cref="KdsMissingFor"/>, injectable for tests.
    /// </summary>
    public Func<long> LiveClockMs { get; init; } = () => Environment.TickCount64;

    private long LiveNow() => LiveClockMs();

    private bool KdsRecentlyMissing(string key)
    {
        lock (_kdsMissingLock)
        {
            // With the default window of 60000 ms, a miss recorded at tick 1000 suppresses
            // downloads while the clock reads below 61000. Environment.TickCount64 does not follow
            // wall-clock changes.
            return _kdsMissing is { } missing
                && missing.Key == key
                && LiveNow() - missing.MissingAt < (long)KdsMissingFor.TotalMilliseconds;
        }
    }

    private readonly object _kdsMissingLock = new();

    private (string Key, long MissingAt)? _kdsMissing;

    /// <summary>
    /// Whether a download failure merely is a MISSING file.
    /// </summary>
    private static bool IsNotFound(Exception? e) =>
        e is not null && StorageReadFailures.Classify(e) == StorageReadFailure.NotFound;

    private async Task<(string? Text, Exception? Error)> TryDownloadAsync(string key, CancellationToken ct)
    {
        try
        {
            var text = await storage.DownloadTextAsync(Bucket, key, ct).ConfigureAwait(false);
            return (text, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (null, e);
        }
    }

    /// <summary>
    /// A file read off the device mirror — no task, no blocking.
    /// </summary>
    private string? PeekText(string key)
    {
        try
        {
            // Any exception from the mirror reads as "not cached", the same as an absent file.
            return storage.PeekText(Bucket, key);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static PosViewSettings Combine(string? pos, string? kds) =>
        PosViewSettingsParser.ParseAppearance(pos) with
        {
            Coursing = PosViewSettingsParser.ParseCoursing(kds),
        };
}
