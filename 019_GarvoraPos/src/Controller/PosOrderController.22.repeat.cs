using System.Text.Json;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Taking;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using System.Text.Json.Nodes;
using Garvora.Pos.Sync;

namespace Garvora.Pos.Controller;

/// <summary>
/// Owns the Pos order workflow behind the runner form: the new, sale, and payment UI frames,
/// their session state, and every render/action handler. The form keeps shell concerns only.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{

    /// <summary>
    /// Keeps a paint's draft current: the ticket, table, and guest count are saved the
    /// moment they change so a crash or restart loses none of them. An empty ticket leaves
    /// no pending draft. Pure storage — no catalog or custody reads here, so the record
    /// exists even on a device that never came online.
    /// </summary>
    public async Task CaptureDraftAsync(TakingUi t, CancellationToken ct)
    {
        var store = _s.Drafts;
        var location = t.Location;
        // Without a store or location nothing is saved and PendingDraft is left as it was.
        if (store is null || location is null)
        {
            return;
        }
        string? owner;
        try
        {
            owner = await _s.OwnerId(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No operator bound yet — there is nowhere safe to file the draft.
            return;
        }
        if (owner is null)
        {
            return;
        }
        var draft = new TicketDraft
        {
            OwnerId = owner,
            LocationId = location.Id,
            TableId = t.Table?.Id,
            TargetOrderId = t.TargetOrder?.OrderId,
            Lines = t.Lines,
            OrderNotes = t.NotesChanged ? t.OrderNotes : null,
            Guests = t.GuestsChanged && (t.Lines.Count > 0 || t.TargetOrder is not null)
                ? t.Guests : null,
            SavedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds()
        };
        try
        {
            await store.SaveAsync(draft, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A draft that cannot be filed must still show as held on the paint: resuming the
            // same ticket again stacks another copy at release time, exactly the duplication
            // the notice exists to prevent.
            _o.OnError?.Invoke(ex, "ticket draft save failed");
        }
        // Set even when the save failed; see the note above.
        PendingDraft.Value = draft.IsEmpty() ? null : draft;
    }
}
