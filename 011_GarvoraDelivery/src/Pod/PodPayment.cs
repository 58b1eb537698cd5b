namespace Garvora.Delivery.Pod;

using System.Collections.Generic;
using Garvora.Delivery.Models;

/// Logic-free functional core for the “How did the customer pay?” step.
/// Pure decisions over the record + CodCollection the courier already holds — no I/O, no
/// client, no state of its own. The screen supplies the current plan (null = deferred/unknown)
/// and the current record; everything here is a deterministic fold over those.
///
/// The state key includes TakenAt, not just (OrderId, CourierSub), so that a courier who accepts
/// the same order again after releasing it does not start out already-selected/-acknowledged.
public static class PodPayment
{
    /// Identity of one POD attempt: the order's id, courier and taken time, the amount of a
    /// Collect plan, and the order's currency and canonical payment method.
    public sealed record StateKey(
        string OrderId,
        double? Amount,
        string CourierSub,
        string TakenAt,
        string Currency,
        string CanonicalMethod);

    /// <summary>
    /// Both fields start cleared, so a fresh StateKey begins with no method chosen and nothing
    /// acknowledged.
    /// </summary>
    public sealed record State(string SelectedMethod = null, bool Acknowledged = false);

    /// Builds the StateKey for one (order, plan) — Amount comes from a Collect plan (null
    /// otherwise); Currency and CanonicalMethod (trimmed, lowercased) come from the order.
    public static StateKey StateKeyOf(CourierOrder order, CodCollection plan)
    {
        // A non-Collect or null plan makes collect null, which gives the key a null Amount.
        CodCollection.Collect collect = plan as CodCollection.Collect;
        return new StateKey(
            OrderId: order.OrderId,
            Amount: collect?.Amount,
            CourierSub: order.CourierSub,
            TakenAt: order.TakenAt,
            Currency: order.Currency,
            CanonicalMethod: order.PaymentMethod?.Trim().ToLowerInvariant() ?? "");
    }

    /// Set of method keys the Pays dropdown offers: "cash", "card-on-delivery".
    public static readonly IReadOnlySet<string> SelectableMethods = new HashSet<string> { "cash", "card-on-delivery" };

    /// Picks a method and resets the acknowledgment checkbox unconditionally — a method switch
    /// must be re-asserted for the NEW method, it never silently inherits the previous one.
    public static State SelectMethod(State state, string method) => state with { SelectedMethod = method, Acknowledged = false };

    /// <summary>
    /// The selected method is left as it is, so unchecking and then rechecking restores
    /// confirmability without picking the method again.
    /// </summary>
    public static State Acknowledge(State state, bool acknowledged) => state with { Acknowledged = acknowledged };

    /// Any plan other than Collect (including a null, deferred plan) confirms directly; a Collect
    /// plan needs a selectable SelectedMethod AND Acknowledged, or Confirm stays disabled.
    public static bool CanConfirm(CodCollection plan, State state)
    {
        // Only a Collect plan needs a method and acknowledgment; every other plan, including null,
        // skips this check and confirms.
        if (plan is CodCollection.Collect)
        {
            // Trimming and lowercasing first means " Cash " still matches "cash" in
            // SelectableMethods, and a null selection stays null instead of throwing.
            string method = Normalized(state.SelectedMethod);
            return method is not null && SelectableMethods.Contains(method) && state.Acknowledged;
        }
        return true;
    }

    /// The method to emit on POD upload, or null if none should be sent (not a Collect plan,
    /// unacknowledged, or no selectable method). Normalized (trimmed, lowercased) before
    /// validating against SelectableMethods.
    public static string EmittedMethod(CodCollection plan, State state)
    {
        if (plan is not CodCollection.Collect)
        {
            return null;
        }
        // Acknowledgment is checked before the method, so an acknowledged state with no method and
        // an unacknowledged one with a valid method both emit nothing.
        if (!state.Acknowledged)
        {
            return null;
        }
        string method = Normalized(state.SelectedMethod);
        // A method the dropdown doesn't offer, such as "bank", is dropped rather than sent, so
        // upload only ever carries "cash" or "card-on-delivery".
        if (method is null || !SelectableMethods.Contains(method))
        {
            return null;
        }
        return method;
    }

    private static string Normalized(string method) => method?.Trim().ToLowerInvariant();
}
