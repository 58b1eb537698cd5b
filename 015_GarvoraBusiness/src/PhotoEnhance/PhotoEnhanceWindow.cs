
namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Render decision for one photo's enhance window, as data: the window state, its primary
/// action, the failure code behind it and the job stage it belongs to.
/// </summary>
public static class PhotoEnhanceWindow
{
    /// <summary>
    /// A running job counts as slow once it is this old, in milliseconds.
    /// </summary>
    const long SlowAfterMs = 90_000;

    /// <summary>
    /// The primary action of a window state, by its contract state name.
    /// </summary>
    static string? PrimaryOf(string state) => PhotoEnhanceContractData.WindowState(state)?.Primary;

    // A state with the contract's primary action for it.
    static PhotoEnhanceWindowView Plain(string state, string? code = null, string? stage = null) =>
        new(state, PrimaryOf(state), code, stage);

    /// <summary>
    /// A failed call's view, by its code. A code the contract does not carry falls to the
    /// scope: an Apply failure is the apply's retry, a Job failure is the job's canned retry,
    /// a Request or a Quote one is the quote's.
    /// </summary>
    public static PhotoEnhanceWindowView ProblemView(PhotoEnhanceProblem p, string? stage = null)
    {
        // Network failures show offline whatever code they carry, before the contract is
        // consulted.
        if (p.IsNetwork) return Plain("offline", p.Code, stage);
        var spec = PhotoEnhanceContractData.Error(p.Code);
        if (spec is null)
        {
            if (p.Scope is PhotoEnhanceProblemScope.Apply)
                return new PhotoEnhanceWindowView("apply_failed", "retry_apply", p.Code, stage);
            // A job failure is the job's canned retry; a request or a quote one is the quote's.
            var action = p.Scope is PhotoEnhanceProblemScope.Job ? "retry_paid" : "retry_quote";
            return new PhotoEnhanceWindowView("error", action, p.Code, stage);
        }
        // The lookup uses the contract's code, and a code missing from CodeState lands in "error".
        var state = CodeState.GetValueOrDefault(spec.Code);
        // The contract copy names the action; without one, the state's primary action stands.
        return new PhotoEnhanceWindowView(state ?? "error",
            spec.Action ?? (state is not null ? PrimaryOf(state) : null), p.Code, stage);
    }

    /// <summary>
    /// The window for the current input: apply failures first, then a start in flight, a
    /// running job, an unapplied result, a reported problem, and last the capabilities.
    /// </summary>
    public static PhotoEnhanceWindowView View(PhotoEnhanceWindowInput s, long? nowMs = null)
    {
        // The slow check measures against this clock, so passing nowMs fixes it.
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!s.HasPhoto) return Plain("no_photo");

        var job = s.Job;
        var running = job is not null && !PhotoEnhanceJobFacts.IsTerminal(job.State);
        var stage = job is null ? null : PhotoEnhanceJobFacts.Stage(job.State);

        // Apply failures outrank even a running job. Only a photo changed elsewhere goes through
        // the contract and lands in "conflict"; every other apply code shows apply_failed.
        if (s.ApplyProblem is { } applyProblem)
            return applyProblem.Code == "photo_changed_elsewhere"
                ? ProblemView(applyProblem, "done")
                : Plain("apply_failed", applyProblem.Code, "done");

        // An offline start still pending shows offline, not starting.
        if (s.PendingStart && s.Offline) return Plain("offline");
        if (s.Starting) return Plain("starting", stage: "queued");

        if (running)
        {
            if (s.Offline) return Plain("offline", stage: stage);
            // A creation time that does not parse never counts as slow. For a job created 90,000
            // ms before now the state is slow; at 89,999 ms it is processing.
            var slow = PhotoEnhanceWire.EpochMs(job!.CreatedAt) is { } createdMs && now - createdMs >= SlowAfterMs;
            return Plain(slow ? "slow" : "processing", stage: stage);
        }

        // A ready job whose latest result is already applied falls through to the problem and
        // capability checks.
        if (job is not null && job.State == "ready")
        {
            var latest = PhotoEnhanceJobFacts.LatestResult(job);
            if (latest?.Quality == "needs_review") return Plain("needs_review", stage: "done");
            if (latest is not null && s.AppliedVersionId != latest.VersionId) return Plain("result", stage: "done");
        }

        // A job-scoped problem is shown at the done stage; other scopes carry no stage.
        if (s.Problem is { } problem)
            return ProblemView(problem, problem.Scope is PhotoEnhanceProblemScope.Job ? "done" : null);

        // A start still pending here, with no offline flag, also shows offline.
        if (s.PendingStart) return Plain("offline");
        if (s.Offline && s.Capabilities is null) return Plain("offline");

        if (s.Capabilities is { } caps)
        {
            // This goes through ProblemView as feature_disabled, which CodeState maps to
            // unavailable.
            if (caps.Feature == "off")
                return ProblemView(new PhotoEnhanceProblem("feature_disabled", true, PhotoEnhanceProblemScope.Request, 503, null));
            // Strict storage leaves only free operations; with none paid available there is nothing to offer.
            if (caps.StorageMode == "strict" && !caps.Operations.Any(o => o.Available && o.Billing != "free"))
                return ProblemView(new PhotoEnhanceProblem("storage_mode_restricted", true, PhotoEnhanceProblemScope.Request, 403, null));
            // ToDictionary throws on two operations with the same Id.
            var ops = caps.Operations.ToDictionary(o => o.Id);
            // A draft operation missing from the capabilities counts as paid, so without spending
            // rights it also gives no_permission.
            if (!caps.CanSpend && s.Draft.Ops.Any(id => !ops.TryGetValue(id, out var op) || op.Billing != "free"))
                return Plain("no_permission");
        }

        return Plain("ready");
    }

    // The contract states the failure codes land in.
    static readonly Dictionary<string, string> CodeState = new()
    {
        ["network"] = "offline",
        ["insufficient_credits"] = "insufficient_funds",
        ["no_spend_permission"] = "no_permission",
        ["storage_mode_restricted"] = "unavailable",
        ["route_disabled"] = "unavailable",
        ["feature_disabled"] = "unavailable",
        // Both mean a newer build on the other side than this one, and the only escape is to update.
        ["update_required"] = "update_required",
        ["client_field_forbidden"] = "update_required",
        ["photo_changed_elsewhere"] = "conflict",
        ["apply_failed"] = "apply_failed",
        // The quote is stale, or the photo or consent changed: back to ready for a new quote.
        ["quote_expired"] = "ready",
        ["source_changed"] = "ready",
        ["people_consent_required"] = "ready",
    };
}
