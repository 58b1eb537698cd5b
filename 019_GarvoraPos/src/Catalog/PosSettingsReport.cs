/*
 * Carries a POS settings status as JSON through one immutable record whose properties get
 * camelCase names from System.Text.Json attributes. Only State is required; the other members
 * default to null, and WhenWritingNull drops them on write, so a report built from State alone
 * serializes to just a state member.
 */
using System.Text.Json.Serialization;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The attributes use the property: target so they land on the generated properties, which are what
/// the serializer reads. Revisions and timestamps are strings here, but WorkspaceRev is an int? and
/// is written as a JSON number; an empty Unknown or Overrides list is not null, so it is still
/// written as [].
/// </summary>
public sealed record PosSettingsReport(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null,
    [property: JsonPropertyName("appliedRev"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AppliedRev = null,
    [property: JsonPropertyName("appliedAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AppliedAt = null,
    [property: JsonPropertyName("appliedVia"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AppliedVia = null,
    [property: JsonPropertyName("receivedRev"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReceivedRev = null,
    [property: JsonPropertyName("receivedAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReceivedAt = null,
    [property: JsonPropertyName("workspaceId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceId = null,
    [property: JsonPropertyName("workspaceRev"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? WorkspaceRev = null,
    [property: JsonPropertyName("workspaceSource"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkspaceSource = null,
    [property: JsonPropertyName("unknown"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Unknown = null,
    [property: JsonPropertyName("checkedAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CheckedAt = null,
    [property: JsonPropertyName("overrides"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Overrides = null);
