/*
 * Holds one photo's enhance-window state as an immutable record, which changes by with-copies of
 * its init-only properties. View turns part of that state into a PhotoEnhanceWindowInput and
 * leaves the display decisions to PhotoEnhanceWindow.View.
 */
using Garvora.Business.PhotoEnhance;

namespace Garvora.Business.Images;

/// <summary>
/// Desktop orchestration per Photo window. Domain decisions come from
/// <see cref="PhotoEnhanceWindow.View(PhotoEnhanceWindowInput, long?)"/>.
/// </summary>
public sealed record PhotoEnhanceUi(PhotoEnhancePhotoRef Photo)
{
    /// <summary>Window opens busy until first data settles.</summary>
    public bool Loading { get; init; } = true;

    public PhotoEnhanceCapabilities? Caps { get; init; }
    public PhotoEnhanceHistoryPage? History { get; init; }

    /// <summary>
    /// The default draft has no selections and PeopleConsent set to false, so a new window starts
    /// without consent until the draft is replaced.
    /// </summary>
    public PhotoEnhanceDraft Draft { get; init; } = new(
        PhotoKind: null,
        Operations: null,
        Params: null,
        Geometry: null,
        Wish: "",
        ParentVersionId: null,
        PeopleConsent: false);

    public PhotoEnhanceQuote? Quote { get; init; }
    public bool Quoting { get; init; }
    public PhotoEnhanceJob? Job { get; init; }
    public bool Starting { get; init; }
    public bool PendingStart { get; init; }
    public bool Offline { get; init; }
    public PhotoEnhanceProblem? Problem { get; init; }
    public PhotoEnhanceProblem? ApplyProblem { get; init; }
    public bool Applying { get; init; }
    public string? AppliedVersionId { get; init; }
    public PhotoEnhanceApplyResult? LastApply { get; init; }
    public string? CanceledJobId { get; init; }

    /// <summary>
    /// Loading, History, Quote, Quoting, Applying, LastApply, CanceledJobId and Photo are not
    /// copied, so they never influence View; HasPhoto is always true here.
    /// </summary>
    public PhotoEnhanceWindowInput Input() => new()
    {
        HasPhoto = true,
        Capabilities = Caps,
        Draft = Draft,
        Job = Job,
        Starting = Starting,
        PendingStart = PendingStart,
        Offline = Offline,
        Problem = Problem,
        ApplyProblem = ApplyProblem,
        AppliedVersionId = AppliedVersionId,
    };

    /// <summary>
    /// Builds a fresh input on each call and passes nowMs through unchanged.
    /// </summary>
    public PhotoEnhanceWindowView View(long nowMs) =>
        PhotoEnhanceWindow.View(Input(), nowMs);

    /// <summary>True while a local run is holding UI busy (desktop Busy slot).</summary>
    public bool Running => Starting || Job is { State: var st } && !PhotoEnhanceJobFacts.IsTerminal(st);
}
