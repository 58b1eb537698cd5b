using System;
using System.Text.Json;

namespace Garvora.Voice;

/// <summary>
/// The applied / failed / skipped outcome for one row — the proof the user sees.
/// </summary>
public sealed record MultiChangeRow
{
    public int Index { get; init; }
    public string Kind { get; init; } = "";        // resource | field | delete | relation | create
    public string Entity { get; init; } = "";
    public string Section { get; init; } = "";
    public string? DocId { get; init; }
    public string? TargetId { get; init; }
    public string Field { get; init; } = "";
    public string Label { get; init; } = "";
    public string Op { get; init; } = "";
    public JsonElement? Before { get; init; }
    /// <summary>
    /// This flag is kept apart from Before, so a null Before and a flagged missing prior value can
    /// be told apart.
    /// </summary>
    public bool BeforeMissing { get; init; }
    public JsonElement? After { get; init; }
    /// <summary>
    /// Starts as pending, which is outside the listed outcomes, so a row that was never given a
    /// result stays distinguishable.
    /// </summary>
    public string Status { get; init; } = "pending"; // applied | failed | skipped | dry_run
    public string? ErrorCode { get; init; }
    public string? Message { get; init; }
    public string? Link { get; init; }
}

/// <summary>
/// A mutation the server resolved but could NOT apply — shown, never executed.
/// </summary>
public sealed record MultiChangeReject
{
    public string Entity { get; init; } = "";
    public string Section { get; init; } = "";
    public string? TargetId { get; init; }
    public string Field { get; init; } = "";
    public string Label { get; init; } = "";
    public string Op { get; init; } = "";
    public JsonElement? Value { get; init; }
    public string Reason { get; init; } = "";      // unknown_entity | stale | not_found | non_mutable | cross_tenant | value_invalid
    public string Message { get; init; } = "";
    public string? Link { get; init; }
}
/// <summary>
/// The window the user is looking at. <see cref="Key"/> is the open entity's
/// primary scope (the project, the order); keys with no open entity —
/// <c>home</c>, <c>calendar</c>, <c>metrics</c> — ride along too.
/// <para><see cref="Id"/> and <see cref="Tab"/> ride along for resolution too.</para>
/// </summary>
public sealed record WindowContextEntry
{
    /// <summary>
    /// Only Key is required. Id and Tab may stay null for keys such as home that have no open
    /// entity.
    /// </summary>
    public required string Key { get; init; }
    public string? Id { get; init; }
    public string? Tab { get; init; }
}

/// <summary>
/// The entity open in the foreground, forwarded as kind and id.
/// </summary>
public sealed record VoiceOpenEntity
{
    /// <summary>The entity's own vocabulary: "item", "row", "tracked", ...</summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Both members are required, so the object initializer must set an id alongside the kind.
    /// </summary>
    public required string Id { get; init; }
}
