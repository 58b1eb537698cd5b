using Garvora.Core.Models;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>
    /// Fires the course for the given item lines of an order. The open detail sheet shows the
    /// items as released at once (until the override deadline); a failed request restores them.
    /// Without staff access nothing is sent and the operator is warned.
    /// </summary>
    public async Task FireCourseAsync(OrderSummary o, IReadOnlyList<string> lineIds)
    {
        // Duplicate line ids collapse here; an empty selection returns before anything is held or
        // sent.
        var ids = lineIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }
        var set = ids.ToHashSet();
        var current = Detail.Order;
        var open = current != null && string.Equals(current.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? current : null;
        // Snapshot of the open sheet's items taken before the override, so a failed request can
        // restore them; empty when another order is open.
        var before = open?.Items
            .Where(i => set.Contains(i.LineId))
            .GroupBy(i => i.LineId)
            .ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<string, OrderItem>();
        var held = new ItemHeldOverride(false, NowMs + ItemOverrideTtlMs);
        // Items show as held only on the sheet of this same order, and only until the override
        // deadline.
        SetDetail(d => open is null ? d : d with { ItemOverrides = ids.Aggregate(d.ItemOverrides, (acc, id) => With(acc, id, held)) });

        SignalResult result;
        if (await EnsureWriterTrustAsync())
        {
            result = await Actions.FireCourseAsync(OrderFolder(o.LocationId), o.OrderId, ids, default);
        }
        else
        {
            // The retry passes the deduplicated ids, so a later retry repeats this same selection.
            NoteNoStaffAccess(o, () => _ = FireCourseAsync(o, ids));
            result = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }

        var flash = HandleResult(result, Strings["FlashCourseFired"]);
        if (result.Success)
        {
            SetDetail(d => d with { Flash = flash });
        }
        else
        {
            // Restores the snapshotted items and shows the failure message; also reached when
            // staff access is missing.
            RevertItems(ids, before, flash);
        }
    }
}
