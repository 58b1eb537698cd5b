/*
 * Drives the hall panel for one location. It loads the floor plan, table codes, waiters,
 * reservations and table statuses through IHallPanelData and keeps everything the UI shows in one
 * StateCell of immutable records. Table marks and reservation edits are applied to that state
 * before the remote write. Table marks are rolled back if the write fails, as are reservation
 * status changes and edits. OpenAsync must set a location first; the other operations read
 * LocationId from State and do nothing while it is null. Load and mark results are applied only if
 * the location they started for is still current.
 */
using Garvora.Core.Models;
using Garvora.Device;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.Data;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

public sealed class HallPanelController
{
    private IHallPanelData data;
    /// <summary>
    /// Maps a location id to the domain string passed to every reservation write; see Domain().
    /// </summary>
    private Func<string, string> orderFolder;
    private Func<OrderSummary, Task> dismissWaiter;
    private Action<string>? log;
    /// <summary>
    /// Count of MarkTableAsync calls still waiting on the server. Interlocked and Volatile are used
    /// because continuations after ConfigureAwait(false) may run on other threads.
    /// </summary>
    private int _writing;

    public HallPanelController(IHallPanelData data, Func<string, string> orderFolder, Func<OrderSummary, Task> dismissWaiter, Action<string>? log = null)
    {
        this.data = data;
        this.orderFolder = orderFolder;
        this.dismissWaiter = dismissWaiter;
        this.log = log;
        State = new StateCell<HallPanelUiState>(new HallPanelUiState());
    }

    /// <summary>
    /// Takes the folder mapping and waiter dismissal from the orders controller as delegates, so
    /// this controller holds no reference to it.
    /// </summary>
    public static HallPanelController For(OrdersMonitorController orders, IHallPanelData data, Action<string>? log = null)
    {
        return new HallPanelController(data, orders.OrderFolder, orders.DismissWaiterAsync, log);
    }

    public StateCell<HallPanelUiState> State { get; }

    private void Log(string message)
    {
        log?.Invoke(message);
    }

    public void SetTab(HallTab tab)
    {
        State.Update(s => s with { Tab = tab });
    }

    public async Task OpenAsync(string locationId, CancellationToken ct = default)
    {
        // Read before the update below overwrites LocationId. It decides whether a failed read
        // keeps the old data or shows empty defaults. For example, refreshing A after its
        // reservations read fails keeps A's old list, while switching from A to B with the same
        // failure shows an empty list.
        var sameLocation = State.Value.LocationId == locationId;
        State.Update(s => s with { LocationId = locationId, Loading = true, Error = null });

        CopyRead<FloorPlanFile> plan;
        CopyRead<IReadOnlyList<TableCode>> codes;
        CopyRead<TableWaitersFile> waiters;
        CopyRead<IReadOnlyList<Reservation>> reservations;
        try
        {
            // The reads run one after another. Safe turns any failure except cancellation into a
            // Failed copy, so one broken source does not stop the other three.
            plan = await Safe(() => data.ReadFloorPlanAsync(ct), ct).ConfigureAwait(false);
            codes = await Safe(() => data.ReadTableCodesAsync(locationId, ct), ct).ConfigureAwait(false);
            waiters = await Safe(() => data.ReadTableWaitersAsync(ct), ct).ConfigureAwait(false);
            reservations = await Safe(() => data.ReadReservationsAsync(locationId, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled load ends the loading state; what the panel already shows stays.
            State.Update(s => s.LocationId != locationId ? s : s with { Loading = false });
            // Rethrown so the caller sees the cancellation; table statuses are not reloaded in
            // this case.
            throw;
        }

        var anyFailed = plan.State == CopyState.Failed
            || codes.State == CopyState.Failed
            || waiters.State == CopyState.Failed
            || reservations.State == CopyState.Failed;
        if (anyFailed)
        {
            Log("hall panel: часть данных точки " + locationId + " не загрузилась и копии нет");
        }

        State.Update(prev =>
        {
            // Another OpenAsync for a different location started while these reads ran, so this
            // result is stale and dropped.
            if (prev.LocationId != locationId)
            {
                return prev;
            }

            // Floorplan falls back only when its read is Failed. A successful read with no entry
            // for this location gives null. The other three fall back whenever Value is null.
            // TableStatusDoc is reset on a location change so marks from the old location are not
            // shown against the new tables.
            return prev with
            {
                Loading = false,
                Floorplan = plan.State != CopyState.Failed
                    ? plan.Value?.Locations.GetValueOrDefault(locationId)
                    : sameLocation ? prev.Floorplan : null,
                TableCodes = codes.Value
                    ?? (sameLocation ? prev.TableCodes : (IReadOnlyList<TableCode>)[]),
                TableWaiters = waiters.Value
                    ?? (sameLocation ? prev.TableWaiters : new TableWaitersFile()),
                Reservations = reservations.Value
                    ?? (sameLocation ? prev.Reservations : (IReadOnlyList<Reservation>)[]),
                CopyAtMs = PosCanonRead.OldestCopyAt(
                    PosCanonRead.Stamp(plan),
                    PosCanonRead.Stamp(codes),
                    PosCanonRead.Stamp(waiters),
                    PosCanonRead.Stamp(reservations)),
                LoadFailed = anyFailed,
                FloorplanFailed = plan.State == CopyState.Failed,
                TableStatusDoc = sameLocation ? prev.TableStatusDoc : new TableStatusFile(),
            };
        });

        // Runs after the state update so ReloadTableStatusAsync picks up the new LocationId.
        await ReloadTableStatusAsync(ct).ConfigureAwait(false);
    }

    public async Task ReloadTableStatusAsync(CancellationToken ct = default)
    {
        // Captured before the await so the result can be matched against the location it was read
        // for.
        var loc = State.Value.LocationId;
        if (loc is null)
        {
            return;
        }

        try
        {
            var fresh = await data.ReadTableStatusAsync(loc, ct).ConfigureAwait(false);
            State.Update(s => s.LocationId != loc
                ? s
                : s with
                {
                    TableStatusDoc = Volatile.Read(ref _writing) == 0 ? fresh : s.TableStatusDoc,
                    TableStatusLoadFailed = false,
                });
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Cancellation through ct propagates. Any other exception is logged and flagged,
            // including an OperationCanceledException that ct did not request.
            Log("hall: статусы столов точки " + loc + " не прочитались: " + e.Message);
            State.Update(s => s.LocationId != loc ? s : s with { TableStatusLoadFailed = true });
        }
    }

    public async Task MarkTableAsync(string codeId, TableMarkStatus status, long? paidAt, CancellationToken ct = default)
    {
        var loc = State.Value.LocationId;
        // A second mark for a code that is still saving is ignored. The rollback below relies on
        // at most one write per code at a time.
        if (loc is null || State.Value.MarkingCodeIds.Contains(codeId))
        {
            return;
        }

        // Snapshot used only to restore this code's earlier mark if the save does not return a
        // document.
        var before = State.Value.TableStatusDoc;
        // Incremented before the optimistic change so a concurrent reload cannot replace it with
        // an older server document.
        Interlocked.Increment(ref _writing);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        State.Update(s => s with
        {
            TableStatusDoc = TableHousekeepingLogic.Apply(s.TableStatusDoc, codeId, status, paidAt, now),
            MarkingCodeIds = new HashSet<string>(s.MarkingCodeIds) { codeId },
            TableStatusSaveFailed = false,
        });

        TableStatusFile? saved = null;
        var cancelled = false;
        try
        {
            saved = await data.MarkTableAsync(loc, codeId, status, paidAt, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is remembered rather than rethrown, so the counter and the rollback
            // below still run.
            cancelled = true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log("hall: отметка стола " + codeId + " не сохранилась: " + e.Message);
        }
        // The two catch filters together cover every exception, so each path reaches this
        // decrement.
        Interlocked.Decrement(ref _writing);

        State.Update(s =>
        {
            if (s.LocationId != loc)
            {
                return s;
            }

            var busy = new HashSet<string>(s.MarkingCodeIds);
            busy.Remove(codeId);

            // A saved document from the server replaces the whole local document.
            if (saved is not null)
            {
                return s with { TableStatusDoc = saved, MarkingCodeIds = busy };
            }

            // Only this code's mark is restored; marks on other codes stay as they are. For
            // example, if T1 and T2 are both saving and T1 fails, T1 returns to its value in
            // before and T2 keeps its optimistic mark. A cancelled save is rolled back the same
            // way.
            var restored = new Dictionary<string, TableMark>(s.TableStatusDoc.Marks);
            if (before.Marks.TryGetValue(codeId, out var prior))
            {
                restored[codeId] = prior;
            }
            else
            {
                restored.Remove(codeId);
            }

            return s with
            {
                TableStatusDoc = s.TableStatusDoc with { Marks = restored },
                MarkingCodeIds = busy,
                TableStatusSaveFailed = true,
            };
        });

        if (cancelled)
        {
            // Thrown only after the busy set and the marks are restored.
            throw new OperationCanceledException(ct);
        }
    }

    public void ClearTableStatusSaveFailed()
    {
        State.Update(s => s with { TableStatusSaveFailed = false });
    }

    /// <summary>
    /// Cancellation through ct is rethrown. Every other exception becomes a Failed copy, so callers
    /// only inspect State.
    /// </summary>
    private static async Task<CopyRead<T>> Safe<T>(Func<Task<CopyRead<T>>> read, CancellationToken ct)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            return PosCanonRead.Failed<T>(e);
        }
    }

    public Task RefreshAsync(CancellationToken ct = default)
    {
        var current = State.Value.LocationId;
        // OpenAsync runs with the same id, so sameLocation is true and failed sources keep their
        // previous data.
        return current is null ? Task.CompletedTask : OpenAsync(current, ct);
    }

    public void ClearError()
    {
        State.Update(s => s with { Error = null });
    }

    public void ClearMessage()
    {
        State.Update(s => s with { Message = null });
    }

    private string? Domain()
    {
        var current = State.Value.LocationId;
        // Null while no location is open; reservation actions then return without doing anything.
        return current is null ? null : orderFolder(current);
    }

    /// <summary>
    /// Swaps in the patched reservation by id in a new list. Nothing changes if the id is absent.
    /// The current location is not checked.
    /// </summary>
    private void OptimisticPatch(string id, Func<Reservation, Reservation> patch)
    {
        State.Update(s => s with
        {
            Reservations = [.. s.Reservations.Select(r => r.Id == id ? patch(r) : r)],
        });
    }

    /// <summary>
    /// Marks the reservation busy for the UI. The finally removes it on success, failure or
    /// cancellation. Each update builds a new set instead of changing the one held by the earlier
    /// state.
    /// </summary>
    private async Task RunBusyAsync(string id, Func<Task> block)
    {
        State.Update(s => s with { BusyReservationIds = new HashSet<string>(s.BusyReservationIds) { id } });
        try
        {
            await block().ConfigureAwait(false);
        }
        finally
        {
            State.Update(s =>
            {
                var next = new HashSet<string>(s.BusyReservationIds);
                next.Remove(id);
                return s with { BusyReservationIds = next };
            });
        }
    }

    private void Failed(string what, string? error)
    {
        Log("hall: " + what + " failed: " + error);
        // A null error is shown as "failed" so the UI always has text to display.
        State.Update(s => s with { Error = error ?? "failed" });
    }

    public async Task<bool> ChangeReservationStatusAsync(Reservation r, string status, CancellationToken ct = default)
    {
        var dom = Domain();
        if (dom is null)
        {
            return false;
        }

        var loc = State.Value.LocationId;
        var ok = false;
        await RunBusyAsync(r.Id, async () =>
        {
            OptimisticPatch(r.Id, x => x with { Status = status });
            SignalResult res;
            try
            {
                // loc is passed along with dom; it is the location read before the busy block
                // started.
                res = await data.UpdateReservationStatusAsync(dom, r.Id, status, loc, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A thrown error is turned into a failed result so it goes through the same
                // rollback as a rejected update.
                res = new SignalResult(false, "failed", null, e.Message);
            }

            if (!res.Success)
            {
                // Restores the status from the reservation the caller passed in, not from the
                // current list.
                OptimisticPatch(r.Id, x => x with { Status = r.Status });
                Failed("reservation status update", res.Error);
            }

            // Set inside the block because RunBusyAsync returns no value.
            ok = res.Success;
        }).ConfigureAwait(false);
        return ok;
    }

    public Task ConfirmReservationAsync(Reservation r, CancellationToken ct = default)
    {
        return ChangeReservationStatusAsync(r, "confirmed", ct);
    }

    public Task<bool> SeatReservationAsync(Reservation r, CancellationToken ct = default)
    {
        return ChangeReservationStatusAsync(r, "seated", ct);
    }

    public Task CompleteReservationAsync(Reservation r, CancellationToken ct = default)
    {
        return ChangeReservationStatusAsync(r, "completed", ct);
    }

    public Task NoShowReservationAsync(Reservation r, CancellationToken ct = default)
    {
        return ChangeReservationStatusAsync(r, "no-show", ct);
    }

    public Task CancelReservationAsync(Reservation r, CancellationToken ct = default)
    {
        return ChangeReservationStatusAsync(r, "cancelled", ct);
    }

    public async Task AssignReservationTableAsync(Reservation r, TableCode? table, CancellationToken ct = default)
    {
        var dom = Domain();
        if (dom is null)
        {
            return;
        }

        var loc = State.Value.LocationId;
        // A null table clears the assignment by sending an empty id and an empty label.
        var codeId = table?.Id ?? "";
        var label = table?.Name ?? "";
        await RunBusyAsync(r.Id, async () =>
        {
            OptimisticPatch(r.Id, x => x with { CodeId = codeId, TableLabel = label });
            SignalResult res;
            try
            {
                res = await data.AssignReservationTableAsync(dom, r.Id, codeId, label, loc, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                res = new SignalResult(false, "failed", null, e.Message);
            }

            if (!res.Success)
            {
                // Only the error is shown here; the patched table stays in the list.
                Failed("reservation table assign", res.Error);
            }
        }).ConfigureAwait(false);
    }

    public async Task<bool> EditReservationAsync(Reservation r, JsonObject patch, CancellationToken ct = default)
    {
        var dom = Domain();
        if (dom is null)
        {
            return false;
        }

        var loc = State.Value.LocationId;
        var ok = false;
        await RunBusyAsync(r.Id, async () =>
        {
            // The edit is applied locally with the same JSON patch that is sent to the server.
            OptimisticPatch(r.Id, x => TimelineBooking.ApplyEdit(x, patch));
            SignalResult res;
            try
            {
                res = await data.UpdateReservationAsync(dom, r.Id, patch, loc, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                res = new SignalResult(false, "failed", null, e.Message);
            }

            if (!res.Success)
            {
                // RollbackEdit gets the original reservation and the patch, so it can undo the
                // fields the patch touched.
                OptimisticPatch(r.Id, x => TimelineBooking.RollbackEdit(x, r, patch));
                Failed("reservation edit", res.Error);
            }

            ok = res.Success;
        }).ConfigureAwait(false);
        return ok;
    }

    public async Task<Reservation?> CreateReservationAsync(NewReservationInput input, CancellationToken ct = default)
    {
        var loc = State.Value.LocationId;
        if (loc is null)
        {
            return null;
        }

        var dom = Domain();
        if (dom is null)
        {
            return null;
        }

        // Creation is not optimistic; the list only changes after the server reports success.
        State.Update(s => s with { CreatingReservation = true, Error = null });

        ReservationCreateResult? result;
        try
        {
            result = await data.CreateReservationAsync(dom, loc, input, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            State.Update(s => s with { CreatingReservation = false });
            throw;
        }
        catch (Exception)
        {
            // Any failure other than cancellation is treated like a rejected create and ends in
            // the error below.
            result = null;
        }

        if (result?.Signal is { Success: true })
        {
            State.Update(s => s with
            {
                CreatingReservation = false,
                Reservations = [.. s.Reservations, result.Reservation!],
            });
            return result.Reservation;
        }

        Log("hall: create reservation failed: " + result?.Signal.Error);
        State.Update(s => s with { CreatingReservation = false, Error = result?.Signal.Error ?? "failed" });
        return null;
    }

    public bool Overlaps(Reservation r)
    {
        // An unassigned reservation never counts as overlapping.
        if (string.IsNullOrEmpty(r.CodeId))
        {
            return false;
        }

        // Checks the loaded reservations using this reservation's table, start, duration and its
        // own id.
        return HallLogic.TableOverlaps(State.Value.Reservations, null, r.CodeId, r.Start, r.DurationMinutes, r.Id);
    }

    public Task DismissCallAsync(OrderSummary order)
    {
        // Forwarded to the delegate supplied at construction.
        return dismissWaiter(order);
    }
}
