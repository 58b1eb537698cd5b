using Garvora.Voice;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// The courier console's voice context: the locale only. The courier surface speaks no
/// menus and has no locations. App id "courier".
/// </summary>
public sealed class CourierVoiceContext(Func<string> locale) : IVoiceContextProvider
{
    /// <summary>
    /// Used as both the page and the app context, so the voice service always sees the same value
    /// for this console.
    /// </summary>
    public const string App = "courier";

    public string Locale() => locale();
    /// <summary>
    /// No menus or locations on this surface, so both lists are always empty.
    /// </summary>
    public IReadOnlyList<CategoryCompact> MenuData() => [];
    public IReadOnlyList<LocationCompact> Locations() => [];
    public string CurrentPage() => App;
    public string AppContext() => App;
}

/// <summary>
/// Resolves a voice target ("current" / "next" / "order:N") against the console's own
/// queue, so the handler can run the mutation directly instead of through a UI press.
/// </summary>
public static class CourierVoiceLogic
{
    public static CourierOrder? ResolveOrder(string? target, IReadOnlyList<CourierOrder> orders)
    {
        // Empty queue: every target resolves to null, so the handler reports a failure.
        if (orders.Count == 0) return null;
        if (string.IsNullOrWhiteSpace(target) || target == "current")
            return orders.FirstOrDefault(o => o.Status == "delivering") ?? orders[0];
        // "next" is the first row not yet delivering; when all are delivering it falls back to the
        // first row.
        if (target == "next") return orders.FirstOrDefault(o => o.Status != "delivering") ?? orders[0];
        if (target.StartsWith("order:", StringComparison.Ordinal))
        {
            // "order:#12" and "order: 12" both reduce to "12".
            var n = target["order:".Length..].Trim();
            if (n.StartsWith('#')) n = n[1..];
            // Matched against the invariant-culture display number; no match returns null, unlike
            // the other targets.
            return orders.FirstOrDefault(o => o.OrderNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) == n);
        }
        // An unrecognised target falls back to the first row rather than failing.
        return orders[0];
    }
}

/// <summary>
/// App intents in the courier console's own vocabulary: accept | start_route | delivered |
/// next. NotSupportedHere for any other action; a missing intent fails.
/// </summary>
public sealed class CourierVoiceHandler(ICourierVoiceActions actions) : IVoiceActionHandler
{
    public Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default)
    {
        // Any non-intent action is left for another handler.
        if (command.Action != "app_intent") return Task.FromResult<VoiceOutcome>(VoiceOutcome.NotSupportedHere);
        if (command.Intent == null) return Task.FromResult<VoiceOutcome>(new VoiceOutcome.Failed(""));
        var order = CourierVoiceLogic.ResolveOrder(command.Target, actions.Orders);
        VoiceOutcome outcome = command.Intent switch
        {
            "accept" => order is { } o1 && CourierFeed.Claimable(o1.Status)
                ? Run(() => actions.TakeOrder(o1)) : new VoiceOutcome.Failed(""),
            "start_route" => order is { } o2 ? Run(() => actions.MarkPickedUp(o2)) : new VoiceOutcome.Failed(""),
            "delivered" => order is { } o3 ? Run(() => actions.DeliverAsync(o3)) : new VoiceOutcome.Failed(""),
            "next" => new VoiceOutcome.Navigated(null),
            _ => VoiceOutcome.NotSupportedHere,
        };
        return Task.FromResult(outcome);
    }

    /// <summary>
    /// Fire-and-forget: the action is started and Ok is returned without waiting; an async action's
    /// result or failure does not reach the outcome.
    /// </summary>
    private static VoiceOutcome Run(Action a)
    {
        a();
        return new VoiceOutcome.Ok("");
    }
}
