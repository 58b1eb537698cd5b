namespace Garvora.Orders.Logic;

/// <summary>The waiter-app half of a location's acceptance settings.</summary>
public sealed record AcceptanceWaiterApp(
    bool Enabled,
    string Who,
    IReadOnlyList<string> PositionIds,
    IReadOnlyList<string> StaffSubs,
    int TableFirstSec,
    IReadOnlyList<string> Channels,
    bool RejectRequiresCancelRight)
{
    /// <summary>True when the gate applies to <paramref name="channel"/>.</summary>
    public bool ChannelEnabled(string channel) => Channels.Contains(channel);
}
