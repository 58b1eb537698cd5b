using System.Text.Json;

namespace Garvora.Voice;

/// <summary>A single read-only field change.</summary>
public sealed record VoiceFieldChange
{
    /// <summary>
    /// <c>"primary"</c> for SVIX-native fields, otherwise the child `external_id` — the same
    /// label <c>effective_field</c> uses in its <c>source</c> field.
    /// </summary>
    public string TargetId { get; init; }
    /// <summary>
    /// Required with no default, so every change names its field even when TargetId is left unset.
    /// </summary>
    public required string Field { get; init; }

    /// <summary>Current value; null when the field is currently absent.</summary>
    public JsonElement? Before { get; init; }

    /// <summary>
    /// True when the field is currently absent on the target — the "field added" case (SVIX-3).
    /// <see cref="Before" /> is also null then, but a null-typed JSON document is the same
    /// shape, so this is the only thing that tells preview/consumer callers "you're adding this
    /// field" apart from a field that simply has a null value.
    /// </summary>
    public bool BeforeMissing { get; init; }

    /// <summary>
    /// Proposed value; null means "clear it back to unset" — a genuine upstream
    /// null, not the same thing as a tombstone.
    /// </summary>
    public JsonElement? After { get; init; }
}

/// <summary>
/// Preview of a pending overlay write. The overlay equivalent of
/// <c>dataverse-mutate match-preview</c>'s match receipt: the operator (or the model's
/// verification step) reads this before confirming, and a human gets the same diff they'd
/// have gotten from the debug portal. <see cref="Changes" /> are capped by <c>maxChanges</c>;
/// <see cref="TotalChanges" /> is the pre-cap count so a consumer can tell it saw a prefix.
/// <see cref="ExpiresAt" /> is explicit — a losing race and a genuinely staged confirm code
/// must never look the same, and the receipt store's TTL is exactly what distinguishes them.
/// </summary>
public sealed record VoiceFieldPreview
{
    /// <summary>
    /// Empty until a code is staged, so a default record never carries a usable confirm code.
    /// </summary>
    public string ConfirmCode { get; init; } = "";
    public List<VoiceFieldChange> Changes { get; init; } = new();
    /// <summary>
    /// Counts every proposed change before the cap, so it can exceed Changes.Count; for example, 40
    /// proposed changes under a cap of 25 give 25 entries with TotalChanges of 40.
    /// </summary>
    public int TotalChanges { get; init; }
    /// <summary>
    /// Set alongside the cap, so a consumer can detect a prefix without comparing TotalChanges to
    /// Changes.Count itself.
    /// </summary>
    public bool Truncated { get; init; }
    /// <summary>
    /// Kept as a string rather than a parsed time, so callers compare it in whatever form the store
    /// wrote it; empty means no expiry was set.
    /// </summary>
    public string ExpiresAt { get; init; } = "";
    /// <summary>
    /// Is <c>VOICE_WRITES_ENABLED</c> in effect right now? A truthful signal, not an error: this
    /// plugin's overlay writes already merge-confirm, so there is no disable switch.
    /// </summary>
    public bool WritesEnabled { get; init; }
}

/// <summary>
/// Confirmation of an applied overlay write. Never used as a disable switch — confirm is always
/// available. A write whose base has been replaced
/// out-of-band by an operator overlay (<c>place_on_roster</c>) is mirrored DOWN into
/// that overlay rather than rejected — <see cref="State" /> reports which path was taken.
/// </summary>
public sealed record VoiceMutationReceipt
{
    /// <summary>
    /// Required members must be set in the object initializer, so a receipt can never be built
    /// without an id and a state.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>"Applied" (local/test overlay), "MirroredDown" (SVIX already overlaid — written
    /// straight through), "PendingUp" (queued for the worker's next flush tick), or "Pushed"
    /// (the draining fast path completed the Dataverse write inline).</summary>
    public required string State { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so serialized receipts always carry the key.
    /// </summary>
    public string Entity { get; init; } = "";
    public string? TargetId { get; init; }
    /// <summary>
    /// Count of changed effective values, maintained separately from the Changes list.
    /// </summary>
    public int Changed { get; init; }
    /// <summary>
    /// Actual before/after deltas that changed an effective value (with
    /// <c>BeforeMissing</c>). Read-only trace, not reversible — confirm is the only write path,
    /// and a stateless server can't revert.
    /// </summary>
    public List<VoiceFieldChange> Changes { get; init; } = new();
    /// <summary>
    /// The `SvixSyncState.SyncKind` this receipt was applied
    /// under — observability for optimistic concurrency. <c>"sync_base"</c> marks an
    /// out-of-band BASE replacement (the place_on_roster path, class 1);
    /// <c>"external_operator_patch"</c> marks a class-2 overlay edit. Null when the
    /// change set itself is Garvora-authored (envelope apply) — <see cref="Changes" />
    /// already carries field-level before/after, so this is only the state LABEL.
    /// </summary>
    public string? SyncKind { get; init; }
    /// <summary>
    /// The SVIX <c>_garvora_svix_etag</c> the applied write was made against:
    /// handing it back lets the caller see WHAT it
    /// wrote against without a re-read. Additive and nullable: only the builtin invite/test
    /// path pins tokens, so only its receipts carry this.
    /// </summary>
    public string? Etag { get; init; }
    /// <summary>
    /// Nullable with no default, so it is omitted from a receipt unless the applying path sets it.
    /// </summary>
    public string? Link { get; init; }
}
