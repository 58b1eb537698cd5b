using Garvora.Business.PhotoEnhance;

namespace Garvora.Business.Images;

/// <summary>What the card area renders next (cvr_image_js.image_ts_composer.tile_decision's tile_state, computed from the VM records rather than mirrored).</summary>
public static class PhotoEnhanceTileModel
{
    /// <summary>The card-area decision (cvr_image_js.image_ts_composer.tile_decision, from the VM records).</summary>
    public static PhotoEnhanceTileState State(PhotoEnhanceUi u, bool isNewItem)
    {
        PhotoEnhanceJob? job = u.Job;
        // A running or pending start wins over every job, cancel, loading or capability state.
        if (u.Running || u.PendingStart)
        {
            return PhotoEnhanceTileState.Running;
        }
        // The backend may still report the canceled job (cancel's side effect can land after the request), or a
        // cancel may only have run locally while offline: the LOCAL cancel record outlives both, so neither reads
        // as ready/failed.
        if (job is not null && job.JobId != u.CanceledJobId)
        {
            // Once any version is applied, a finished job no longer offers Ready.
            if (job.State == "ready" && PhotoEnhanceJobFacts.LatestResult(job) is not null && u.AppliedVersionId is null)
            {
                return PhotoEnhanceTileState.Ready;
            }
            // A failed job only shows as failed while `u.Problem` is still set — only its owner clears it, and
            // the spend gate reads the same field.
            if (job.State == "failed" && u.AppliedVersionId is null && u.Problem is not null)
            {
                return PhotoEnhanceTileState.Failed;
            }
        }
        // Loading hides the tile only after the job checks, so a ready or failed job still shows
        // while loading.
        if (u.Loading)
        {
            return PhotoEnhanceTileState.Hidden;
        }
        PhotoEnhanceProblem? problem = u.Problem;
        PhotoEnhanceCapabilities? caps = u.Caps;
        if (caps is null)
        {
            // Save-first needs both a new item and photo_not_found. Any other problem leaves
            // tuning available, and no problem hides the tile.
            if (problem?.Code == "photo_not_found" && isNewItem)
            {
                return PhotoEnhanceTileState.SaveFirst;
            }
            return problem is not null ? PhotoEnhanceTileState.TuneOnly : PhotoEnhanceTileState.Hidden;
        }
        if (caps.Feature == "off")
        {
            return PhotoEnhanceTileState.Hidden;
        }
        // The quick tile is one-tap ONLY when the draft is exactly the preselected primary operation, that
        // operation offers a quick tile, it can be spent and a quote exists. Anything else opens the card itself
        // (tune_only), so the card's spend sheet stays the only place a changed selection is charged.
        bool quickTile = PhotoEnhanceContractData.Operation(caps.Primary)?.QuickTile == true;
        // True only for a single-operation draft. Example: [primary] is true; [primary, bg_white]
        // or [] is false.
        bool primaryOnly = u.Draft.Ops is [var only] && only == caps.Primary;
        if (quickTile && primaryOnly && caps.CanSpend && u.Quote is not null)
        {
            return PhotoEnhanceTileState.Offer;
        }
        return PhotoEnhanceTileState.TuneOnly;
    }
}
