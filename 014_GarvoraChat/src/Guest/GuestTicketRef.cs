namespace Garvora.Chat.Guest;
#nullable enable


/// <summary>
/// A guest chat ticket's reference to a plugin object
/// (spec/chat/config.md §30.1–§30.2). `Id` is the opaque plugin id
/// (orderId, reservationId, …).
/// </summary>
public sealed record GuestTicketRef
{
    /// <summary>The reference kind — see {@link GuestTicketRefKind}.</summary>
    public string Kind { get; init; } = "";

    /// <summary>The plugin-own id of the referenced object.</summary>
    public string Id { get; init; } = "";

    /// <summary>The human label for the operator card.</summary>
    public string Label { get; init; } = "";

    /// <summary>Whether the ref itself was proven. `false` counts as a claim: reference only, no authority by itself (§30.4).</summary>
    public bool Verified { get; init; }
}
