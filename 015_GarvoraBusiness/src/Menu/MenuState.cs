namespace Garvora.Business.Menu;

/// <summary>
/// Co-model: per-channel write sync state, parallel to the profile entry.
/// Pending = queued write; Failure = last server-rejected write (click-to-retry affordance).
/// </summary>
public sealed record ChannelWrite(
    bool Pending = false,
    ChannelFailure? Failure = null,
    Func<Task>? Retry = null);

/// <summary>
/// Channel-settings cache + per-channel write co-model.
/// </summary>
public sealed record ChannelsEntry(
    LocationChannels Data,
    bool Loading = false,
    bool Partial = false,
    IReadOnlyDictionary<string, ChannelWrite>? Writes = null) {
    public static readonly ChannelsEntry Empty = new(
        new LocationChannels(null!, false, null, null));

    /// <summary>
    /// Never null: a missing Writes map yields a new empty dictionary on each read, so callers need
    /// no null check.
    /// </summary>
    public IReadOnlyDictionary<string, ChannelWrite> WritesMap =>
        Writes ?? new Dictionary<string, ChannelWrite>();
}
