using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.Data;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

/// <summary>
/// Page-level controller for the POS hall panel. Holds the UI state,
/// owns the data loading and the reservation CRUD, and exposes small
/// intent methods the page calls.
///
/// Optimistic-confirm rule: every intent sets busy → applies the state
/// change in memory → calls the service → clears busy (in finally).
/// On a service failure the error is put into the UI state.
/// </summary>
public sealed class HallPanelController
{
	private IHallPanelData _data;
	private Func<string, string> _orderFolder;
	private Func<OrderSummary, Task> _dismissWaiter;
	private Action<string>? _log;
	/// <summary>
	/// Count of MarkTableAsync saves in flight, changed only through Interlocked and read with
	/// Volatile.Read, since the awaits can resume on other threads.
	/// </summary>
	private int _writing;

	public HallPanelController(
		IHallPanelData data,
		Func<string, string> orderFolder,
		Func<OrderSummary, Task> dismissWaiter,
		Action<string>? log = null)
	{
		_data = data;
		_orderFolder = orderFolder;
		_dismissWaiter = dismissWaiter;
		_log = log;
		State = new StateCell<HallPanelUiState>(new HallPanelUiState());
	}

	/// <summary>Wire the controller to the orders-monitor instance the surface uses.</summary>
	public static HallPanelController For(
		OrdersMonitorController orders,
		IHallPanelData data,
		Action<string>? log = null)
		=> new HallPanelController(data, orders.OrderFolder, orders.DismissWaiterAsync, log);

	public StateCell<HallPanelUiState> State { get; }

	private void Log(string message) => _log?.Invoke(message);


	/// <summary>Switch tab without changing the data.</summary>
	public void SetTab(HallTab tab) =>
		State.Update(s => s with { Tab = tab });


	/// <summary>
	/// Load (or reload) floorplan + table codes + waiters + reservations
	/// for <paramref name="locationId"/>. Resets UI state fields that
	/// belong to the previously-shown location. Use
	/// <see cref="RefreshAsync"/> to re-read the same location.
	///
	/// Each file loads independently: a file that fails reads as
	/// "unavailable", so one broken file doesn't zero the whole panel.
	/// </summary>
	public async Task OpenAsync(string locationId, CancellationToken ct = default)
	{
		// Captured before LocationId is overwritten below; it decides whether a failed read falls
		// back to what is already shown or to an empty value.
		bool sameLocation = State.Value.LocationId == locationId;

		State.Update(s => s with
		{
			LocationId = locationId,
			Loading = true,
			Error = null,
		});

		// The four reads run one after another, and each Safe turns any failure except caller
		// cancellation into a Failed copy, so a broken file leaves its field on the fallback.
		var plan = await ResetLoadingOnCancel(Safe(() => _data.ReadFloorPlanAsync(ct), ct), locationId, ct).ConfigureAwait(false);
		var codes = await ResetLoadingOnCancel(Safe(() => _data.ReadTableCodesAsync(locationId, ct), ct), locationId, ct).ConfigureAwait(false);
		var waiters = await ResetLoadingOnCancel(Safe(() => _data.ReadTableWaitersAsync(ct), ct), locationId, ct).ConfigureAwait(false);
		var reservations = await ResetLoadingOnCancel(Safe(() => _data.ReadReservationsAsync(locationId, ct), ct), locationId, ct).ConfigureAwait(false);

		bool anyFailed = plan.State == CopyState.Failed
			|| codes.State == CopyState.Failed
			|| waiters.State == CopyState.Failed
			|| reservations.State == CopyState.Failed;
		if (anyFailed)
			Log($"hall panel: часть данных точки {locationId} не загрузилась и копии нет");

		State.Update(prev =>
		{
			// Reads are awaited, so another location may have been opened meanwhile; applying this
			// result then would show another location's data, so it is dropped.
			if (prev.LocationId != locationId) return prev;  // staleness guard
			var doc = plan.Value;
			return prev with
			{
				Loading = false,
				// When THIS read failed, keep the plan already shown for
				// the same location, so the panel doesn't blink the chrome.
				Floorplan = plan.State == CopyState.Failed
					? (sameLocation ? prev.Floorplan : null)
					: doc?.Locations.GetValueOrDefault(locationId),
				// A failed read keeps what was shown for the same location.
				TableCodes = codes.Value ?? (sameLocation ? prev.TableCodes : []),
				TableWaiters = waiters.Value ?? (sameLocation ? prev.TableWaiters : new()),
				Reservations = reservations.Value ?? (sameLocation ? prev.Reservations : []),
				// The oldest successful read — data on screen is only as
				// fresh as its oldest contributor.
				CopyAtMs = PosCanonRead.OldestCopyAt(
					PosCanonRead.Stamp(plan), PosCanonRead.Stamp(codes),
					PosCanonRead.Stamp(waiters), PosCanonRead.Stamp(reservations)),
				// Drives the red banner; a refresh that fully succeeds
				// clears it, a partial one keeps it.
				LoadFailed = anyFailed,
				// Table-status map is per-location too: a location
				// switch resets it.
				TableStatusDoc = sameLocation ? prev.TableStatusDoc : new TableStatusFile(),
			};
		});

		// Table marks live in their own file with their own write
		// cadence (GM POS agent); load them separately, non-fatal.
		await ReloadTableStatusAsync(ct).ConfigureAwait(false);
	}

	/// <summary>Load table marks for the open location (non-fatal).</summary>
	public async Task ReloadTableStatusAsync(CancellationToken ct = default)
	{
		string? loc = State.Value.LocationId;
		if (loc is null) return;
		try
		{
			var fresh = await _data.ReadTableStatusAsync(loc, ct).ConfigureAwait(false);
			// The location is checked again after the await so a slow read for the old location
			// never lands on a newly opened one.
			State.Update(s => s.LocationId != loc
				? s
				// A tap in flight wins — holding edits is what makes
				// them survive a refresh before GM pulls them.
				: s with
				{
					TableStatusDoc = Volatile.Read(ref _writing) == 0 ? fresh : s.TableStatusDoc,
					TableStatusLoadFailed = false,
				});
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			Log($"hall: статусы столов точки {loc} не прочитались: {ex.Message}");
			State.Update(s => s.LocationId != loc ? s : s with { TableStatusLoadFailed = true });
		}
	}


	/// <summary>
	/// Apply a housekeeping mark optimistically, persist, adopt the saved map.
	/// Concurrent taps for the same table are dropped (busy set).
	/// </summary>
	public async Task MarkTableAsync(string codeId, TableMarkStatus status, long? paidAt,
		CancellationToken ct = default)
	{
		string? loc = State.Value.LocationId;
		// A second tap on a table whose save is still running is ignored, so at most one save per
		// table is in flight.
		if (loc is null || State.Value.MarkingCodeIds.Contains(codeId)) return;

		// Snapshot used to roll back only this table's mark on failure; marks other taps applied
		// in the meantime are kept.
		var before = State.Value.TableStatusDoc;
		Interlocked.Increment(ref _writing);
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		State.Update(s => s with
		{
			TableStatusDoc = TableHousekeepingLogic.Apply(s.TableStatusDoc, codeId, status, paidAt, now),
			MarkingCodeIds = new HashSet<string>(s.MarkingCodeIds) { codeId },
			TableStatusSaveFailed = false,
		});

		TableStatusFile? saved = null;
		try { saved = await _data.MarkTableAsync(loc, codeId, status, paidAt, ct).ConfigureAwait(false); }
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{ Log($"hall: отметка стола {codeId} не сохранилась: {ex.Message}"); }
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			Interlocked.Decrement(ref _writing);
			State.Update(s => s.LocationId != loc ? s : s with
			{
				MarkingCodeIds = new HashSet<string>(s.MarkingCodeIds.Where(c => c != codeId)),
			});
			throw;
		}

		// Decremented before the outcome is applied; a reload finishing after this point may again
		// replace the map.
		Interlocked.Decrement(ref _writing);
		State.Update(s =>
		{
			// After a location switch the map belongs to another location, so neither the saved
			// map nor the rollback is applied, and this table stays out of the new location's busy
			// set.
			if (s.LocationId != loc) return s;
			var m = new HashSet<string>(s.MarkingCodeIds);
			m.Remove(codeId);
			if (saved is not null)
				return s with { TableStatusDoc = saved, MarkingCodeIds = m };
			var marks = new Dictionary<string, TableMark>(s.TableStatusDoc.Marks);
			// The table returns to its mark from before the tap, or loses its mark if it had none;
			// a failed save then raises the save banner.
			if (before.Marks.TryGetValue(codeId, out var prev)) marks[codeId] = prev;
			else marks.Remove(codeId);
			return s with
			{
				TableStatusDoc = s.TableStatusDoc with { Marks = marks },
				MarkingCodeIds = m,
				TableStatusSaveFailed = true,
			};
		});
	}

	/// <summary>Dismiss the red banner that reports a failed save.</summary>
	public void ClearTableStatusSaveFailed() =>
		State.Update(s => s with { TableStatusSaveFailed = false });


	/// <summary>
	/// Only cancellation requested through ct escapes; every other exception, including a timeout's
	/// OperationCanceledException, becomes a Failed copy so the other reads still apply.
	/// </summary>
	private static async Task<CopyRead<T>> Safe<T>(Func<Task<CopyRead<T>>> read, CancellationToken ct)
	{
		try { return await read().ConfigureAwait(false); }
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (Exception ex) { return PosCanonRead.Failed<T>(ex); }
	}

	private async Task<T> ResetLoadingOnCancel<T>(Task<T> read, string locationId, CancellationToken ct)
	{
		try { return await read.ConfigureAwait(false); }
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			State.Update(s => s.LocationId != locationId ? s : s with { Loading = false });
			throw;
		}
	}

	/// <summary>Refresh the currently-open location (or no-op if none open).</summary>
	public Task RefreshAsync(CancellationToken ct = default)
	{
		string? loc = State.Value.LocationId;
		// Re-opening the same location keeps what is shown for any read that fails.
		return loc is null ? Task.CompletedTask : OpenAsync(loc, ct);
	}

	public void ClearError() => State.Update(s => s with { Error = null });
	public void ClearMessage() => State.Update(s => s with { Message = null });

	private string? Domain()
	{
		var loc = State.Value.LocationId;
		return loc is null ? null : _orderFolder(loc);
	}

	/// <summary>
	/// Replace the matching reservation in the in-memory list. Used
	/// instead of waiting for the next GM pull when the user clicks
	/// "Подтвердить / Посадить / etc.".
	/// </summary>
	private void OptimisticPatch(string id, Func<Reservation, Reservation> patch)
	{
		State.Update(s =>
		{
			// An empty with-expression clones the state, so the assignment below does not mutate
			// the record other readers hold.
			var next = s with { };
			var copy = new List<Reservation>(s.Reservations.Count);
			copy.AddRange(s.Reservations.Select(r => r.Id == id ? patch(r) : r));
			next.Reservations = copy;
			return next;
		});
	}

	private async Task RunBusyAsync(string id, Func<Task> block)
	{
		// Marks the reservation busy for the UI; finally always clears it, even when the block
		// throws.
		State.Update(s => s with { BusyReservationIds = new HashSet<string>(s.BusyReservationIds) { id } });
		try { await block().ConfigureAwait(false); }
		finally
		{
			State.Update(s =>
			{
				var set = new HashSet<string>(s.BusyReservationIds);
				set.Remove(id);
				return s with { BusyReservationIds = set };
			});
		}
	}


	private void Failed(string what, string? error)
	{
		Log($"hall: {what} failed: {error}");
		State.Update(s => s with { Error = error ?? "failed" });
	}

	/// <summary>
	/// Set a reservation's status. Optimistic update, then the service
	/// write. Returns whether the write was accepted — callers
	/// (POS hall UI) use that to decide whether to flip into the order
	/// view; without this they'd navigate on a failed status update.
	/// </summary>
	public async Task<bool> ChangeReservationStatusAsync(Reservation r, string status, CancellationToken ct = default)
	{
		var dom = Domain();
		// No open location means no domain; the call reports false without touching state.
		if (dom is null) return false;
		var loc = State.Value.LocationId;
		bool ok = false;
		await RunBusyAsync(r.Id, async () =>
		{
			// The patch is never reverted on failure; the screen keeps the new status until the
			// next load, and only Error is set.
			OptimisticPatch(r.Id, x => x with { Status = status });
			SignalResult result;
			try { result = await _data.UpdateReservationStatusAsync(dom, r.Id, status, loc, ct).ConfigureAwait(false); }
			catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
			{ result = new SignalResult(false, "failed", null, ex.Message, null); }
			if (!result.Success) Failed("reservation status update", result.Error);
			ok = result.Success;
		}).ConfigureAwait(false);
		return ok;
	}

	public Task ConfirmReservationAsync(Reservation r, CancellationToken ct = default)
		=> ChangeReservationStatusAsync(r, "confirmed", ct);
	public Task<bool> SeatReservationAsync(Reservation r, CancellationToken ct = default)
		=> ChangeReservationStatusAsync(r, "seated", ct);
	public Task CompleteReservationAsync(Reservation r, CancellationToken ct = default)
		=> ChangeReservationStatusAsync(r, "completed", ct);
	public Task NoShowReservationAsync(Reservation r, CancellationToken ct = default)
		=> ChangeReservationStatusAsync(r, "no-show", ct);
	public Task CancelReservationAsync(Reservation r, CancellationToken ct = default)
		=> ChangeReservationStatusAsync(r, "cancelled", ct);

	public async Task AssignReservationTableAsync(Reservation r, TableCode? table, CancellationToken ct = default)
	{
		var dom = Domain();
		if (dom is null) return;
		var loc = State.Value.LocationId;
		// A null table clears the assignment by sending empty id and label.
		var codeId = table?.Id ?? "";
		var label = table?.Name ?? "";
		await RunBusyAsync(r.Id, async () =>
		{
			OptimisticPatch(r.Id, x => x with { CodeId = codeId, TableLabel = label });
			SignalResult result;
			try { result = await _data.AssignReservationTableAsync(dom, r.Id, codeId, label, loc, ct).ConfigureAwait(false); }
			catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
			{ result = new SignalResult(false, "failed", null, ex.Message, null); }
			if (!result.Success) Failed("reservation table assign", result.Error);
		}).ConfigureAwait(false);
	}


	/// <summary>
	/// Create a reservation, return the created record so the page can
	/// navigate into it. Returns null on failure (the error is put into
	/// the UI state). The created row is appended to the list; the next
	/// GM pull will overwrite it with the authoritative version.
	/// </summary>
	public async Task<Reservation?> CreateReservationAsync(NewReservationInput input, CancellationToken ct = default)
	{
		string? loc = State.Value.LocationId;
		if (loc is null) return null;
		var dom = Domain();
		if (dom is null) return null;
		// Error is cleared at the start so a stale message does not remain beside a new attempt.
		State.Update(s => s with { CreatingReservation = true, Error = null });
		ReservationCreateResult? result;
		try
		{
			result = await _data.CreateReservationAsync(dom, loc, input, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// The spinner flag is cleared before rethrowing, otherwise a cancelled create would
			// leave the form stuck in its creating state.
			State.Update(s => s with { CreatingReservation = false });
			throw;
		}
		catch (Exception) { result = null; }
		if (result is not null && result.Signal is { Success: true })
		{
			State.Update(s =>
			{
				var next = s with { };
				next.CreatingReservation = false;
				// New array one slot longer: existing rows keep their order and the created one
				// goes last, e.g. 3 rows become 4 with the new row at index 3.
				var copy = new Reservation[s.Reservations.Count + 1];
				int i = 0;
				foreach (var r in s.Reservations) copy[i++] = r;
				copy[i] = result.Reservation;
				next.Reservations = copy;
				return next;
			});
			return result.Reservation;
		}
		Log($"hall: create reservation failed: {result?.Signal.Error}");
		State.Update(s => s with { CreatingReservation = false, Error = result?.Signal.Error ?? "failed" });
		return null;
	}

	/// <summary>
	/// Helper for the UI: would this reservation's table and time overlap
	/// any other active reservation? Pass-through to <c>HallLogic.TableOverlaps</c>
	/// with the loaded state.
	/// </summary>
	public bool Overlaps(Reservation r)
	{
		// A reservation without a table cannot overlap; its own Id is passed so it is not compared
		// with itself.
		if (string.IsNullOrEmpty(r.CodeId)) return false;
		return HallLogic.TableOverlaps(State.Value.Reservations, null, r.CodeId, r.Start, r.DurationMinutes, r.Id);
	}


	// ---- Waiter calls ----
	// Calls are dismissed through the orders controller (dismissWaiter seam).

	public Task DismissCallAsync(OrderSummary o) => _dismissWaiter(o);
}
