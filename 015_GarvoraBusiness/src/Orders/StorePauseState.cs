using System.Collections.Generic;
using Garvora.Core;

namespace Garvora.Business.Orders;

/// <summary>
/// Always-populated projection of the store-level pause. When not paused the
/// values are the sentinels below.
/// </summary>
public sealed record StorePauseState(
    bool Paused,
    PauseMode Mode,
    string? Until,
    int ExtraPrepMinutes,
    IReadOnlySet<PauseChannel> Channels,
    string Reason,
    string SetBy,
    string SetAt)
{
    /// <summary>Sentinel for "not paused".</summary>
    public static readonly StorePauseState OpenState = new(
        Paused: false,
        Mode: PauseMode.Open,
        Until: null,
        ExtraPrepMinutes: 0,
        Channels: new HashSet<PauseChannel>(),
        Reason: "",
        SetBy: "",
        SetAt: "");

    /// <summary>Pause applies to every sales channel — the empty set.</summary>
    public bool AllChannels => Channels.Count == 0;

    /// <summary>The parsed <see cref="Until"/> instant, or <c>null</c>.</summary>
    public DateTimeOffset? UntilAt => StorePauseCodec.ParseInstant(Until);
}
