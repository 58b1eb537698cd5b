using Garvora.Core.Models;

namespace Garvora.Orders.Attention;

/// <summary>
/// Resolves the orderId of a notification tap against the loaded order list.
/// If it's not there, it triggers a one-time refresh. If it's still not there after that,
/// the step gives up.
/// </summary>
public abstract record OpenOrderStep
{
    /// <summary>
    /// The private constructor keeps the four nested records as the only possible steps, so a
    /// switch over them is exhaustive.
    /// </summary>
    private OpenOrderStep() { }

    public sealed record Found(OrderSummary Order) : OpenOrderStep;

    public sealed record Wait : OpenOrderStep;
    public sealed record Refresh : OpenOrderStep;

    public sealed record GiveUp : OpenOrderStep;

    /// <summary> Pure: orders + orderId + loading/refresh flags -> step.</summary>
    public static OpenOrderStep Resolve(
        string orderId,
        IReadOnlyList<OrderSummary> orders,
        bool loading,
        bool refreshedOnce)
    {
        // Ids match case-insensitively, so "ABC" finds an order stored as "abc".
        var hit = orders.FirstOrDefault(o =>
            string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
        if (hit is not null) return new Found(hit);

        // A found order wins even while loading; otherwise loading is checked before refreshedOnce
        // so a refresh is never started mid-load.
        if (loading) return new Wait();
        // Refresh is offered only while refreshedOnce is false; the caller must set it after
        // refreshing, or this loops.
        if (!refreshedOnce) return new Refresh();
        return new GiveUp();
    }
}
