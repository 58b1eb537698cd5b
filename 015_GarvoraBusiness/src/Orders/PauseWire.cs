/*
 * Maps pause modes and channels to the lowercase strings they are stored under and back, reading
 * input leniently: an unknown mode falls back to Open, and an unknown channel to null.
 */
namespace Garvora.Business.Orders;

/// <summary>Wire codes for pause modes and channels — the same strings the server stores, used by the pickers and persisted setup.</summary>
public static class PauseWire
{
    public static readonly IReadOnlyList<PauseChannel> Channels =
    [
        PauseChannel.DineIn, PauseChannel.Pickup, PauseChannel.OwnDelivery,
        PauseChannel.Wolt, PauseChannel.Glovo, PauseChannel.YandexEda,
    ];

    public static string Wire(this PauseMode m) => m switch
    {
        PauseMode.Closed => "closed",
        PauseMode.Busy => "busy",
        _ => "open",
    };

    /// <summary>
    /// Trims and lowercases first, so " Busy " reads as Busy; null, blank or unknown text yields
    /// Open.
    /// </summary>
    public static PauseMode ModeOf(string? v) => v?.Trim().ToLowerInvariant() switch
    {
        "closed" => PauseMode.Closed,
        "busy" => PauseMode.Busy,
        _ => PauseMode.Open,
    };

    public static string Wire(this PauseChannel c) => c switch
    {
        PauseChannel.DineIn => "dinein",
        PauseChannel.Pickup => "pickup",
        PauseChannel.OwnDelivery => "own",
        PauseChannel.Wolt => "wolt",
        PauseChannel.Glovo => "glovo",
        _ => "yandexeda",
    };

    public static PauseChannel? ChannelOf(string? v)
    {
        var t = v?.Trim().ToLowerInvariant();
        // Matches against each listed channel's Wire code; the nullable cast makes FirstOrDefault
        // return null when nothing matches.
        return Channels.Cast<PauseChannel?>().FirstOrDefault(c => c!.Value.Wire() == t);
    }
}
