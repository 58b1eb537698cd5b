namespace Garvora.Chat.Guest;

using System;
using System.Collections.Generic;

/// <summary>Branding routing hints for the guest widget (server subset).</summary>
public sealed record GuestRouting
{
    /// <summary>
    /// Defaults to an empty list, but the property is nullable, so callers must still handle an
    /// explicit null.
    /// </summary>
    public IReadOnlyList<string>? Operators { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Lite, channel-agnostic public settings returned to the bootstrap (canned responses, labels,
/// routing hints for the help-centre widget). NOT an entity: built server-side from the public
/// projection.
/// </summary>
public sealed record GuestChatSettingsLite
{
    public bool Enabled { get; init; }
    /// <summary>
    /// The list defaults below are empty rather than null. A payload that omits them still yields
    /// enumerable lists unless it sends null explicitly.
    /// </summary>
    public IReadOnlyList<GuestCannedResponse>? CannedResponses { get; init; } = Array.Empty<GuestCannedResponse>();
    public IReadOnlyList<GuestChatLabel>? Labels { get; init; } = Array.Empty<GuestChatLabel>();
    /// <summary>
    /// Defaults to a fresh empty routing object, so an omitted field gives no operators rather than
    /// null.
    /// </summary>
    public GuestRouting? Routing { get; init; } = new GuestRouting();
    /// <summary>The location's ticket categories; null when tickets are off.</summary>
    public GuestSupportSettings? Support { get; init; }
}

/// <summary>Public settings response (bootstrap merge target).</summary>
/// <remarks>
/// <c>settings</c> carries the consumer's public-settings projection (the server-safe subset -
/// enabled + the canned-response / label lists + routing hints), already mapped to
/// <see cref="GuestChatSettingsLite"/>. The projection itself is a consumer concern; the server
/// only describes the channel-agnostic fields in the lite shape.
/// </remarks>
public sealed record GuestChatSettingsResponse
{
    public GuestChatSettingsLite? Settings { get; init; }
}

/// <summary>One shared operator-status row (list shape; display names resolved on settings). <c>source</c> ("auto"|"manual") drives auto-online/away.</summary>
public sealed record OperatorStatusRow
{
    public string Email { get; init; } = "";
    /// <summary>
    /// A row built without a status reads as offline, never as online.
    /// </summary>
    public string Status { get; init; } = "offline";
    public string Reason { get; init; } = "";
    public string Chosen { get; init; } = "";
    public string ChangedAt { get; init; } = "";
    public string LastSeenAt { get; init; } = "";
    public string Source { get; init; } = "";
}

/// <summary>Public read-only operator-presence list, ordered by (status, chosen). AutoOfflineSec lets the browser auto-away from heartbeat recency; heartbeat cadence is enforced server-side.</summary>
public sealed record OperatorStatusList
{
    public IReadOnlyList<OperatorStatusRow>? Operators { get; init; } = Array.Empty<OperatorStatusRow>();
    public bool AnyOnline { get; init; }
    /// <summary>
    /// Allows 300 / 120 = 2.5 heartbeat intervals of silence before the browser treats an operator
    /// as away. Keep this value above HeartbeatSec.
    /// </summary>
    public int AutoOfflineSec { get; init; } = 300;
    public int HeartbeatSec { get; init; } = 120;
}

/// <summary>The caller's own operator-status row.</summary>
public sealed record OperatorStatusMe
{
    /// <summary>
    /// Defaults to an empty row, so a missing caller record reads as offline with an empty email.
    /// </summary>
    public OperatorStatusRow? Me { get; init; } = new OperatorStatusRow();
}

/// <summary>Upload response. <c>key</c> as seen by the browser: the media id (relay)
/// or /uploads/&lt;file&gt; (Competitor). Returned as-is (not under <c>data</c>): a
/// <c>{ key }</c> envelope is exempt from the fetch <c>{ data }</c> unwrapping.</summary>
public sealed record GuestUploadResult
{
    /// <summary>
    /// Stays empty when no key is supplied, so an empty string means no usable upload.
    /// </summary>
    public string Key { get; init; } = "";
}
