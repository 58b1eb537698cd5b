/*
 * Coordinates photo-enhance jobs on top of an API client and a per-photo store. Opening a photo
 * fetches capabilities, history and active jobs concurrently and picks one job to show. Starting a
 * job stores a pending start before the network call; it is cleared on success or on a non-network
 * rejection below 500, and kept otherwise so RetryStartAsync or ResumeAllAsync can resend it.
 * Watching polls status with growing delays until a terminal state. Open, status, start and cancel
 * calls that return a job pass it to Store.Remember. Clock and sleep are injectable, so expiry
 * checks and polling waits can be driven by the caller.
 */
using System.Runtime.CompilerServices;
namespace Garvora.Business.PhotoEnhance;

// No I/O of its own — every item uses the API client. State only. A NEW
// photo enhance: remember the requestId + the body hash FIRST, persist, THEN
// send; on crash before the response the stored requestId lets the next send
// retry the same request. ONE pending start per photo.
public sealed partial class PhotoEnhanceJobs
{
    private readonly PhotoEnhanceApi _api;
    /// <summary>
    /// Returns Unix milliseconds. It is read for quote expiry, the cancel window and the
    /// pending-start timestamp.
    /// </summary>
    private readonly Func<long> _now;
    /// <summary>
    /// Used for every wait in WatchAsync. The token is passed so a cancellation can interrupt a
    /// wait; the default Task.Delay throws when the token is cancelled.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _sleep;

    public PhotoEnhanceJobs(
        PhotoEnhanceApi api,
        PhotoEnhanceJobStore store,
        Func<long>? nowMs = null,
        Func<TimeSpan, CancellationToken, Task>? sleep = null
    )
    {
        _api = api;
        Store = store;
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _sleep = sleep ?? Task.Delay;
    }

    public PhotoEnhanceJobStore Store { get; }

    /// <summary>
    /// Turns a PhotoEnhanceException into a (null, problem) pair, so OpenAsync can await several
    /// calls without one failure aborting the rest. Any other exception type still propagates.
    /// </summary>
    private static async Task<(T? Value, PhotoEnhanceProblem? Problem)> Try<T>(Task<T> t)
        where T : class
    {
        try
        {
            return (await t.ConfigureAwait(false), null);
        }
        catch (PhotoEnhanceException e)
        {
            return (null, e.Problem);
        }
    }

    // ---- use-case 1: open History for a photo ------------------------------
    public Task<PhotoEnhanceCapabilities> CapabilitiesAsync(
        PhotoEnhancePhotoRef photo,
        string? photoKind = null,
        CancellationToken ct = default
    ) => _api.CapabilitiesAsync(PhotoEnhanceWire.Normalize(photo), photoKind, ct);

    public async Task<PhotoEnhanceOpened> OpenAsync(
        PhotoEnhancePhotoRef photo,
        string? photoKind = null,
        CancellationToken ct = default
    )
    {
        var r = PhotoEnhanceWire.Normalize(photo);
        // All three tasks are created before any is awaited, so the calls run concurrently.
        // History and active-job problems are discarded and treated as missing data; only the
        // capabilities problem reaches the result.
        var capsT = Try(_api.CapabilitiesAsync(r, photoKind, ct));
        var histT = Try(_api.HistoryAsync(r, "all", null, ct));
        var actT = Try(_api.ActiveAsync(r, null, null, ct));
        var (caps, capsProblem) = await capsT.ConfigureAwait(false);
        var (hist, _) = await histT.ConfigureAwait(false);
        var (act, _) = await actT.ConfigureAwait(false);
        var active = (act?.Jobs ?? new List<PhotoEnhanceJob>())
            .Where(j => PhotoEnhanceKey.Same(j.Photo, r))
            .ToList();

        // resume the job THIS client asked for (first match wins)
        var tr = Store.Get(r);
        PhotoEnhanceJob? job = null;
        // Preference order: the job matching this client's pending requestId; then the stored
        // jobId, if its result is unseen or still non-terminal; then the capabilities' ActiveJobId
        // among live jobs; then the newest live job; and last a status fetch of ActiveJobId.
        if (tr?.PendingStart is { } ps)
            job = active.FirstOrDefault(j => j.RequestId == ps.RequestId);
        // When the stored job is absent from the active list, a status fetch is tried. A failed
        // fetch leaves job null, so selection falls through to the next rule.
        if (job is null && tr?.JobId is { } jid && (!tr.Seen || !PhotoEnhanceJobFacts.IsTerminal(tr.JobState)))
            job = active.FirstOrDefault(j => j.JobId == jid)
                ?? (await Try(_api.StatusAsync(jid, ct)).ConfigureAwait(false)).Value;
        if (job is null)
        {
            var wanted = caps?.ActiveJobId;
            var live = active.Where(j => !PhotoEnhanceJobFacts.IsTerminal(j.State)).ToList();
            job = live.FirstOrDefault(j => j.JobId == wanted)
                ?? live.OrderByDescending(j => j.CreatedAt, StringComparer.Ordinal).FirstOrDefault();
            if (job is null && wanted is not null)
                job = (await Try(_api.StatusAsync(wanted, ct)).ConfigureAwait(false)).Value;
        }
        // The store is read again afterwards so the pending flags reflect its state after
        // Remember.
        if (job is not null) Store.Remember(job);

        var trNow = Store.Get(r);
        return new PhotoEnhanceOpened(
            r, caps, hist, job,
            trNow?.PendingStart is not null,
            trNow?.PendingApply is not null,
            capsProblem
        );
    }

    // ---- use-case 2: quote, then start -------------------------------------
    public Task<PhotoEnhanceQuote> QuoteAsync(
        PhotoEnhancePhotoRef photo,
        PhotoEnhanceDraft draft,
        string? freeRedoOf = null,
        string? locale = null,
        CancellationToken ct = default
    )
    {
        // Drafts are checked locally first. A plan error throws as a Request-scoped problem with
        // Http 0, and no network call is made.
        var problem = PhotoEnhanceDrafts.PlanError(draft);
        if (problem is not null)
            throw new PhotoEnhanceException(new PhotoEnhanceProblem(
                problem, true, PhotoEnhanceProblemScope.Request, 0, null));
        return _api.QuoteAsync(
            PhotoEnhanceDrafts.QuoteRequest(photo, draft, freeRedoOf, locale), ct);
    }

    // Still worth starting? Within the cushion of expiry. Past it, quote
    // again.
    public bool QuoteUsable(PhotoEnhanceQuote? q) =>
        q is not null
        && PhotoEnhanceWire.EpochMs(q.ExpiresAt) is { } e
        && e - _now() > 5000;

    public Task<PhotoEnhanceJob> StartAsync(
        PhotoEnhancePhotoRef photo,
        PhotoEnhanceQuote quote,
        PhotoEnhanceGeometry? geometry = null,
        CancellationToken ct = default
    )
    {
        var r = PhotoEnhanceWire.Normalize(photo);
        // If a start is already pending for this photo, the new quote and geometry are ignored and
        // the stored request is resent. This keeps the requestId stable across repeated clicks.
        var existing = Store.Get(r)?.PendingStart;
        if (existing is not null)
            return SendAsync(r, existing, ct); // the SAME send
        var p = new PhotoEnhancePendingStart(
            PhotoEnhanceWire.NewKey(), quote.QuoteId, quote.BodyHash, geometry, _now());
        Store.Update(r, t => t with { PendingStart = p }); // BEFORE the send
        return SendAsync(r, p, ct);
    }

    // Resends the stored pending start (same requestId), if there is one.
    public async Task<PhotoEnhanceJob?> RetryStartAsync(
        PhotoEnhancePhotoRef photo, CancellationToken ct = default)
    {
        var r = PhotoEnhanceWire.Normalize(photo);
        var p = Store.Get(r)?.PendingStart;
        // Returns null when nothing is pending, without calling the API.
        return p is null ? null : await SendAsync(r, p, ct).ConfigureAwait(false);
    }

    public void DropPendingStart(PhotoEnhancePhotoRef photo) =>
        Store.Update(photo, t => t with { PendingStart = null });

    private async Task<PhotoEnhanceJob> SendAsync(
        PhotoEnhancePhotoRef r, PhotoEnhancePendingStart p, CancellationToken ct)
    {
        try
        {
            var job = await _api.StartAsync(new PhotoEnhanceStartJobRequest
            {
                RequestId = p.RequestId,
                QuoteId = p.QuoteId,
                BodyHash = p.BodyHash,
            }, ct).ConfigureAwait(false);
            // The job is remembered before the pending start is cleared.
            Store.Remember(job);
            Store.Update(r, t => t with { PendingStart = null });
            return job;
        }
        catch (PhotoEnhanceException e)
        {
            // rejected as invalid/mismatched — retrying would fail again ⇒
            // clear the pending start
            if (!e.Problem.IsNetwork && e.Problem.Http < 500)
                Store.Update(r, t => t with { PendingStart = null });
            // Network errors and HTTP 500 or above keep the pending start, so a later retry sends
            // the same requestId. For example, a 409 clears it while a 503 keeps it.
            throw;
        }
    }

    // ---- use-case 3: resume / one-shot status ------------------------------
    public async Task<PhotoEnhanceJob> StatusAsync(string jobId, CancellationToken ct = default)
    {
        // Every successful status fetch is remembered, so WatchAsync polling also keeps the store
        // current.
        var job = await _api.StatusAsync(jobId, ct).ConfigureAwait(false);
        Store.Remember(job);
        return job;
    }

    /// <summary>
    /// Indexed by WatchAsync's step counter. The wait is 1500 ms after a change and lengthens with
    /// each unchanged poll, capped at 8000 ms.
    /// </summary>
    public static readonly long[] PollDelaysMs = { 1500, 2000, 3000, 4000, 6000, 8000 };
    /// <summary>
    /// Indexed by the count of retryable failures in WatchAsync; the fourth and every later failure
    /// waits 15000 ms.
    /// </summary>
    public static readonly long[] OfflineDelaysMs = { 3000, 6000, 10000, 15000 };

    public async IAsyncEnumerable<PhotoEnhanceWatch> WatchAsync(
        string jobId,
        PhotoEnhanceJob? initial = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // These locals are shared with the Emit closure and persist across loop iterations.
        string lastFp = "", lastUpdatedAt = "";
        int step = 0;
        int offline = 0;
        bool offlineNotified = false;

        PhotoEnhanceWatch? Emit(PhotoEnhanceJob job)
        {
            // Returns null for another job's snapshot, for an older UpdatedAt (ordinal
            // comparison), or for an unchanged fingerprint. Only a changed fingerprint produces an
            // Update.
            if (job.JobId != jobId) return null;
            // An out-of-order older snapshot returns before the fingerprint and step are touched,
            // so it neither resets nor advances the backoff.
            if (lastUpdatedAt.Length > 0 && job.UpdatedAt.Length > 0
                && string.CompareOrdinal(job.UpdatedAt, lastUpdatedAt) < 0)
                return null;
            var fp = $"{job.State}|{job.UpdatedAt}|{job.Results.Count}|{job.Failure?.Code}";
            var changed = fp != lastFp;
            if (job.UpdatedAt.Length > 0) lastUpdatedAt = job.UpdatedAt;
            lastFp = fp;
            // Example: after a change step is 0 (1500 ms). After three unchanged polls step is 3
            // (4000 ms). It never goes past index 5 (8000 ms).
            step = changed ? 0 : Math.Min(step + 1, PollDelaysMs.Length - 1);
            if (!changed) return null;
            return new PhotoEnhanceWatch.Update(job);
        }

        // A caller-supplied snapshot is stored and emitted without a fetch. A terminal snapshot
        // ends the stream at once; otherwise the first poll waits 1500 ms.
        if (initial is not null && initial.JobId == jobId)
        {
            Store.Remember(initial);
            var em = Emit(initial);
            if (em is not null) { yield return em; }
            if (PhotoEnhanceJobFacts.IsTerminal(initial.State)) yield break;
            await _sleep(TimeSpan.FromMilliseconds(PollDelaysMs[0]), ct).ConfigureAwait(false);
        }

        while (!ct.IsCancellationRequested)
        {
            PhotoEnhanceJob? job = null;
            PhotoEnhanceProblem? problem = null;
            try
            {
                // Only PhotoEnhanceException is caught here; any other exception ends the
                // enumeration.
                job = await StatusAsync(jobId, ct).ConfigureAwait(false);
            }
            catch (PhotoEnhanceException e)
            {
                problem = e.Problem;
            }
            if (job is not null)
            {
                // The first success after a reported outage emits Offline(false) before the update
                // and resets the offline counter.
                if (offlineNotified)
                {
                    offlineNotified = false;
                    offline = 0;
                    yield return new PhotoEnhanceWatch.Offline(false);
                }
                var em = Emit(job);
                if (em is not null) { yield return em; }
                if (PhotoEnhanceJobFacts.IsTerminal(job.State)) yield break;
                await _sleep(TimeSpan.FromMilliseconds(PollDelaysMs[step]), ct).ConfigureAwait(false);
            }
            else
            {
                var p = problem!;
                // Network failures, 5xx and 429 are retried. Only network failures emit
                // Offline(true), and only once per outage. Any other problem is emitted and ends
                // the watch.
                if (p.IsNetwork || p.Http >= 500 || p.Http == 429)
                {
                    if (p.IsNetwork && !offlineNotified)
                    {
                        offlineNotified = true;
                        yield return new PhotoEnhanceWatch.Offline(true);
                    }
                    // Example: on the first retryable failure offline is 0, so the wait is 3000
                    // ms; the fifth failure clamps to index 3, so 15000 ms.
                    var delay = OfflineDelaysMs[Math.Min(offline, OfflineDelaysMs.Length - 1)];
                    offline++;
                    await _sleep(TimeSpan.FromMilliseconds(delay), ct).ConfigureAwait(false);
                    continue;
                }
                yield return new PhotoEnhanceWatch.Problem(p);
                yield break;
            }
        }
    }

    // ---- cancel ------------------------------------------------------------
    public bool CanCancel(PhotoEnhanceJob? job)
    {
        // True only for a reserved or queued job created less than 3000 ms ago by the injected
        // clock. For example, 2500 ms old gives true and 3000 ms gives false. A CreatedAt that
        // EpochMs yields no value for gives false.
        return job is not null
            && (job.State == "reserved" || job.State == "queued")
            && PhotoEnhanceWire.EpochMs(job.CreatedAt) is { } t
            && _now() - t < 3000;
    }

    public async Task<PhotoEnhanceJob> CancelAsync(
        string jobId, CancellationToken ct = default)
    {
        var job = await _api.CancelAsync(jobId, null, ct).ConfigureAwait(false);
        Store.Remember(job);
        return job;
    }

    // ---- decisions / History -----------------------------------------------
    public Task<PhotoEnhanceDecisionEvent> DecideAsync(
        string jobId,
        string type,
        string? versionId = null,
        string? reason = null,
        CancellationToken ct = default)
    {
        // The type must appear in Decision.All. rated_down additionally needs a reason from
        // DownReason.All, and the reason is dropped for every other type. A fresh EventId is drawn
        // per call, so repeating a call sends a distinct event.
        if (Array.IndexOf(PhotoEnhanceContract.Decision.All, type) < 0)
            throw new ArgumentException("photo-enhance: unknown decision " + type, nameof(type));
        if (type == "rated_down"
            && (reason is null || Array.IndexOf(PhotoEnhanceContract.DownReason.All, reason) < 0))
            throw new ArgumentException("photo-enhance: rated_down needs a reason", nameof(reason));
        return _api.DecisionAsync(jobId, new PhotoEnhanceDecisionRequest
        {
            EventId = PhotoEnhanceWire.NewKey(),
            Type = type,
            VersionId = versionId,
            Reason = type == "rated_down" ? reason : null,
        }, ct);
    }

    public Task<PhotoEnhanceHistoryPage> HistoryAsync(
        PhotoEnhancePhotoRef photo,
        string filter = "all",
        string? cursor = null,
        CancellationToken ct = default
    ) => _api.HistoryAsync(photo, filter, cursor, ct);

    public async Task<PhotoEnhanceHistoryPage> MoreHistoryAsync(
        PhotoEnhancePhotoRef photo,
        PhotoEnhanceHistoryPage prev,
        string filter = "all",
        CancellationToken ct = default)
    {
        // With no cursor, prev is returned unchanged and no request is made.
        if (prev.NextCursor is null) return prev; // last page already loaded
        var next = await _api.HistoryAsync(photo, filter, prev.NextCursor, ct).ConfigureAwait(false);
        // Earlier pages stay first, and only versionIds not already loaded are appended. Example:
        // prev v1,v2 plus next v2,v3 gives v1,v2,v3. The next page object is reused so its cursor
        // carries forward, and prev's Original wins when set.
        var seen = prev.Versions.Select(v => v.VersionId).ToHashSet();
        next.Original = prev.Original ?? next.Original;
        next.Versions = prev.Versions.Concat(next.Versions.Where(v => !seen.Contains(v.VersionId))).ToList();
        return next;
    }

    // ---- delete ------------------------------------------------------------
    public Task<PhotoEnhanceDeleteResult> DeleteVersionAsync(
        string versionId, CancellationToken ct = default) =>
        _api.DeleteVersionAsync(versionId, ct);

    public Task<PhotoEnhanceDeleteResult> DeleteHistoryAsync(
        PhotoEnhancePhotoRef photo, CancellationToken ct = default) =>
        _api.DeleteHistoryAsync(photo, ct);
}
