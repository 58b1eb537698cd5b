using Garvora.Business.PhotoEnhance;

namespace Garvora.Business.Images;

/// <summary>The operations areas for one card (task cvr_ios_screens_01.screen_build.ep_tile_image_card).</summary>
/// <param name="Primary">The photo kind's browser-verified action, or absent.</param>
/// <param name="Chips">At most three, in the maintained order.</param>
/// <param name="More">The remaining non-background operations.</param>
/// <param name="Backgrounds">The background operations; the selected one is marked by the caller.</param>
public sealed record PhotoEnhanceOpsLayout(
    string? Primary,
    IReadOnlyList<string> Chips,
    IReadOnlyList<string> More,
    IReadOnlyList<string> Backgrounds);

/// <summary>The primary trigger the screen renders (contract image.click_ep_tile_image_card: the primary trigger; image.js supplies the state/version context).</summary>
public sealed record PhotoEnhancePrimary(string Action, string? VersionId = null, bool Disabled = false);

/// <summary>Which state the card is in, with its primary action (highest card priority: starting/conflict/processing/slow/error/offline/update_required/insufficient_funds over ready/version/frame_only).</summary>
public sealed record PhotoEnhanceScreenView(string State, PhotoEnhancePrimary? Primary, bool Compare, bool Running);

/// <summary>Pure screen decisions (cvr_image_js.image_ts_screens.screen_match), consuming the VM records — so the real device drives it, not the mirror.</summary>
public static class PhotoEnhanceScreenModel
{
    /// <summary>Sensors evidence: the three chips stay inside the isolated image card's bounding box.</summary>
    public const int VisibleChips = 3;

    /// <summary>The card already shows the enhanced frame (or one of its versions).</summary>
    public const string StateVersion = "version";

    /// <summary>A framing conclusion with nothing to apply yet — apply is still available.</summary>
    public const string StateFrameOnly = "frame_only";

    /// <summary>
    /// Background ids that are not chips go to Backgrounds rather than More, and SelectedBackground
    /// uses the same set.
    /// </summary>
    private static readonly HashSet<string> BackgroundOps = ["bg_white", "bg_transparent", "bg_blur"];

    /// <summary>The maintained operations list for <paramref name="kind"/>, partitioned. <paramref name="hideTransparent"/> suppresses the transparent background operation, except for a logo.</summary>
    public static PhotoEnhanceOpsLayout OpsLayout(
        PhotoEnhanceCapabilities caps, string? kind, bool hideTransparent = false)
    {
        // With hideTransparent set, only bg_transparent is dropped, and a logo keeps it. The
        // filter runs before the empty check, so hiding the only operation yields the empty
        // layout.
        List<string> ops = PhotoEnhanceDrafts.UsableOperations(caps, kind)
            .Where(id => !hideTransparent || id != "bg_transparent" || kind == "logo")
            .ToList();
        // Without capabilities or usable operations there is no primary and every list is empty.
        if (caps is null || ops.Count == 0)
        {
            return new PhotoEnhanceOpsLayout(null, [], [], []);
        }
        // The card's OWN browser-verified primary, not the resolved job's (`red_*.envelope_fc_background_picker`):
        // the job's capability snapshot carries no `red_*` operations, so the ops list this surface can render
        // never contains one — deriving the expression from the tile's kind (else the capabilities' primary) is
        // what keeps it visible. Membership in the current ops list is checked first, so a revoked entitlement
        // still drops the operation back into `More` rather than rendering an unusable trigger.
        string? kindPrimary = PhotoEnhanceContractData.Kind(kind ?? caps.PhotoKind)?.Primary ?? caps.Primary;
        // A primary outside the current ops list becomes null and stays in the rest, so it lands
        // in Chips, More or Backgrounds.
        string? primary = ops.Contains(kindPrimary) ? kindPrimary : null;
        // The rest keep the maintained order.
        List<string> others = ops.Where(id => id != primary).ToList();
        // The chips are capped at VisibleChips and never reorder operations. The capabilities supply the chip
        // flags, not a hardcoded expression list. When any operation carries a chip flag, only flagged operations
        // become chips; without explicit flags every usable operation may. Whatever is not a chip goes to
        // `More` or the backgrounds.
        HashSet<string> chipable = caps.Operations.Where(o => o.Chip).Select(o => o.Id).ToHashSet();
        // With no chip flags, every remaining operation competes for a chip, backgrounds included.
        // Example: rest [a, b, c, d, bg_white] gives chips [a, b, c], More [d], Backgrounds
        // [bg_white].
        List<string> followers = chipable.Count > 0 ? others.Where(chipable.Contains).ToList() : others;
        List<string> chips = [.. followers.Take(VisibleChips)];
        // Each operation ends up in exactly one of Primary, Chips, More or Backgrounds, in its
        // original order.
        List<string> chipFree = others.Where(id => !chips.Contains(id)).ToList();
        return new PhotoEnhanceOpsLayout(
            primary,
            chips,
            chipFree.Where(id => !BackgroundOps.Contains(id)).ToList(),
            chipFree.Where(BackgroundOps.Contains).ToList());
    }

    /// <summary>The one selected background among the draft's operations, if any (radio semantics).</summary>
    public static string? SelectedBackground(PhotoEnhanceDraft d) => d.Ops.FirstOrDefault(BackgroundOps.Contains);

    /// <summary>A draft operation the server calls risky for a person — the honest caption before the result exists.</summary>
    public static bool HasAppealWarning(PhotoEnhanceDraft d) =>
        d.Ops.Any(id => PhotoEnhanceContractData.Operation(id)?.AppealWarning == true);

    /// <summary>
    /// Resolve a version the user browsed: this item's history (originals included), else a loaded result.
    /// Reviewing an OLDER version needs this — the in-card version and the latest result by themselves would
    /// otherwise label every old entry "Improved version" and pin the preview to the newest result.
    /// </summary>
    public static PhotoEnhanceVersion? FindVersion(PhotoEnhanceHistoryPage? history, PhotoEnhanceJob? job, string? versionId)
    {
        // No selection resolves to nothing, not to the latest result.
        if (versionId is null)
        {
            return null;
        }
        // "original" is looked up only in the history; job results are never checked for it.
        if (versionId == "original")
        {
            return history?.Original;
        }
        // The history wins over job results when both hold the same id.
        return history?.Versions.FirstOrDefault(v => v.VersionId == versionId)
            ?? job?.Results.FirstOrDefault(v => v.VersionId == versionId);
    }

    /// <summary>The id of the version the card is showing now (its chosen standard, or the original).</summary>
    public static string InCardVersionId(PhotoEnhanceHistoryPage? history) => history?.InCardVersionId ?? "original";

    /// <summary>
    /// The screen model (cvr_image_js.image_ts_screens.screen_match's decision, from the VM records).
    /// <paramref name="reviewed"/> = the operator opened «Проверить отличия».
    /// </summary>
    public static PhotoEnhanceScreenView Model(
        PhotoEnhanceWindowView view, PhotoEnhanceDraft draft, PhotoEnhanceJob? job,
        PhotoEnhanceHistoryPage? history, bool hasQuote, string? selectedVersionId, bool reviewed)
    {
        // Computed once and carried unchanged into every view, whichever branch returns.
        bool running = view.State is "processing" or "slow" or "starting";
        PhotoEnhanceVersion? latest = PhotoEnhanceJobFacts.LatestResult(job);
        // No selection counts as the latest, so result and needs_review apply the newest result.
        // When no result exists, the apply has a null version id.
        bool latestSelected = selectedVersionId is null || selectedVersionId == latest?.VersionId;

        // Only the states the contract names as editor blockers keep their own trigger; every other window
        // state takes the card's primary, and a version already bound to the item shows the version card.
        switch (view.State)
        {
            case "no_photo":
            case "starting":
            case "conflict":
            case "processing":
            case "slow":
            case "offline":
            case "update_required":
            case "insufficient_funds":
            case "error":
            case "apply_failed":
                // These states show no comparison and no version card, even when an older version
                // is selected.
                return new PhotoEnhanceScreenView(view.State, PinnedAction(view), false, running);
            case "result":
                if (latestSelected)
                {
                    return new PhotoEnhanceScreenView(
                        "result", new PhotoEnhancePrimary("apply", latest?.VersionId), true, running);
                }
                // An older version selected in a result state falls through to the version check
                // below.
                break;
            case "needs_review":
                if (latestSelected)
                {
                    // After the operator reviews, needs_review renders exactly like result. Before
                    // that, only check_differences is offered.
                    return reviewed
                        ? new PhotoEnhanceScreenView(
                            "result", new PhotoEnhancePrimary("apply", latest?.VersionId), true, running)
                        : new PhotoEnhanceScreenView("needs_review", new PhotoEnhancePrimary("check_differences"), true, running);
                }
                break;
        }

        // Selecting the version already in the card, or an id that resolves nowhere, falls
        // through. Selecting "original" while a standard is in the card shows the version card
        // applying "original".
        if (selectedVersionId is not null && selectedVersionId != InCardVersionId(history)
            && FindVersion(history, job, selectedVersionId) is not null)
        {
            return new PhotoEnhanceScreenView(StateVersion, new("apply", selectedVersionId), false, running);
        }

        // Only geometry changed and no operation is chosen, so the primary applies the framing to
        // the original with nothing to run.
        if (PhotoEnhanceDrafts.HasUnsavedGeometry(draft) && draft.Ops.Count == 0 && view.State is "ready" or "unavailable" or "no_permission")
        {
            return new PhotoEnhanceScreenView(StateFrameOnly, new("apply", "original"), false, running);
        }

        // Run stays visible but disabled until at least one operation is chosen and a quote
        // exists.
        return view.State == "ready"
            ? new PhotoEnhanceScreenView(
                "ready", new PhotoEnhancePrimary("run", null, draft.Ops.Count == 0 || !hasQuote), false, running)
            : new PhotoEnhanceScreenView(view.State, PinnedAction(view), false, running);
    }

    /// <summary>Whether this trigger spends money — opens the spend sheet, is locked by the funds gate.</summary>
    public static bool IsPaid(string action) =>
        action is "run" or "redo_paid" or "retry_paid";

    /// <summary>
    /// The window's action is carried without a version id and never disabled; no window primary
    /// means no trigger.
    /// </summary>
    private static PhotoEnhancePrimary? PinnedAction(PhotoEnhanceWindowView view)
        => view.Primary is { } p ? new PhotoEnhancePrimary(p) : null;
}
