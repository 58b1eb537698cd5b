/*
 * Adds apply, revert, badges and app-wide resume to the same job coordinator. Apply mirrors start:
 * a pending apply with a fresh applyId is stored before the request. It is cleared on success,
 * which also marks the photo seen, or on a non-network rejection below 500. Otherwise it is kept
 * so RetryApplyAsync resends the identical request. Badges and ResumeAllAsync walk every stored
 * entry, deriving a badge from pending start, job state and the seen flag, or resending and
 * refreshing unfinished work.
 */
namespace Garvora.Business.PhotoEnhance;

public sealed partial class PhotoEnhanceJobs
{
    // ---- apply / revert -----------------------------------------------------
    // A new applyId is generated for THIS click and PERSISTED first. The
    // caller passes the photo revision the user saw. A retry after an
    // ambiguous failure reuses the same applyId.
    public Task<PhotoEnhanceApplyResult> ApplyAsync(
        PhotoEnhancePhotoRef photo,
        string versionId,
        string expectedPhotoRevision,
        PhotoEnhanceGeometry? geometry = null,
        CancellationToken ct = default
    )
    {
        // Unlike StartAsync, an existing pending apply is overwritten, so every call gets a new
        // applyId. Only RetryApplyAsync reuses one.
        var r = PhotoEnhanceWire.Normalize(photo);
        var p = new PhotoEnhancePendingApply(
            PhotoEnhanceWire.NewKey(),
            versionId,
            expectedPhotoRevision,
            versionId == "original" ? geometry : null
        );
        Store.Update(r, t => t with { PendingApply = p });
        return SendApplyAsync(r, p, ct);
    }

    public async Task<PhotoEnhanceApplyResult?> RetryApplyAsync(
        PhotoEnhancePhotoRef photo, CancellationToken ct = default)
    {
        var r = PhotoEnhanceWire.Normalize(photo);
        var p = Store.Get(r)?.PendingApply;
        return p is null ? null : await SendApplyAsync(r, p, ct).ConfigureAwait(false);
    }

    private async Task<PhotoEnhanceApplyResult> SendApplyAsync(
        PhotoEnhancePhotoRef r,
        PhotoEnhancePendingApply p,
        CancellationToken ct
    )
    {
        try
        {
            var res = await _api.ApplyAsync(new PhotoEnhanceApplyRequest
            {
                ApplyId = p.ApplyId,
                Photo = r,
                VersionId = p.VersionId,
                ExpectedPhotoRevision = p.ExpectedPhotoRevision,
                Geometry = p.Geometry,
            }, ct).ConfigureAwait(false);
            // Success also sets Seen, so Badges stops showing a ready or failed badge for this
            // photo.
            Store.Update(r, t => t with { PendingApply = null, Seen = true });
            return res;
        }
        catch (PhotoEnhanceException e)
        {
            // Same rule as SendAsync: network errors and 500 or above keep the pending apply for a
            // retry, and anything else clears it.
            if (!e.Problem.IsNetwork && e.Problem.Http < 500)
                Store.Update(r, t => t with { PendingApply = null });
            throw;
        }
    }

    /// <summary>
    /// Nothing is persisted here, and each call draws a new RevertId.
    /// </summary>
    public Task<PhotoEnhanceApplyResult> RevertAsync(
        string applyId, string expectedPhotoRevision, CancellationToken ct = default) =>
        _api.RevertAsync(new PhotoEnhanceRevertRequest
        {
            RevertId = PhotoEnhanceWire.NewKey(),
            ApplyId = applyId,
            ExpectedPhotoRevision = expectedPhotoRevision,
        }, ct);

    // ---- badges / the app's resume ------------------------------------------
    public IReadOnlyDictionary<string, PhotoEnhanceBadge> Badges()
    {
        // Only photos with a badge get a key. Badge rules: a pending start or a non-terminal job
        // shows Running. A terminal unseen job shows Ready for "ready" and Failed for "failed".
        // Any other terminal state, or a seen one, shows nothing.
        var output = new Dictionary<string, PhotoEnhanceBadge>();
        foreach (var (key, t) in Store.All())
        {
            PhotoEnhanceBadge? b = null;
            if (t.PendingStart is not null)
            {
                b = PhotoEnhanceBadge.Running;
            }
            else if (t.JobId is not null)
            {
                b = !PhotoEnhanceJobFacts.IsTerminal(t.JobState)
                    ? PhotoEnhanceBadge.Running
                    : !t.Seen ? t.JobState switch
                    {
                        "ready" => PhotoEnhanceBadge.Ready,
                        "failed" => PhotoEnhanceBadge.Failed,
                        _ => (PhotoEnhanceBadge?)null,
                    }
                : (PhotoEnhanceBadge?)null;
            }
            if (b is not null) output[key] = b.Value;
        }
        return output;
    }

    /// <summary>
    /// Seen flips only for a terminal job, so a running job keeps its Running badge.
    /// </summary>
    public void MarkSeen(PhotoEnhancePhotoRef photo) => Store.Update(photo, t =>
        PhotoEnhanceJobFacts.IsTerminal(t.JobState) ? t with { Seen = true } : t);

    public async Task<IReadOnlyList<PhotoEnhanceJob>> ResumeAllAsync(
        CancellationToken ct = default)
    {
        var live = new List<PhotoEnhanceJob>();
        // Entries are handled one at a time in store order. A pending start is resent in
        // preference to refreshing a stored jobId.
        foreach (var (_, t) in Store.All())
        {
            PhotoEnhanceJob? job = null;
            try
            {
                if (t.PendingStart is { } p)
                    job = await SendAsync(t.Photo, p, ct).ConfigureAwait(false);
                else if (t.JobId is { } j && !PhotoEnhanceJobFacts.IsTerminal(t.JobState))
                    job = await StatusAsync(j, ct).ConfigureAwait(false);
            }
            catch (PhotoEnhanceException)
            {
                // one photo's resume failure never stops the others
            }
            // Only jobs still non-terminal after the resend or refresh are returned. Failed
            // entries contribute nothing.
            if (job is not null && !PhotoEnhanceJobFacts.IsTerminal(job.State)) live.Add(job);
        }
        return live;
    }
}
