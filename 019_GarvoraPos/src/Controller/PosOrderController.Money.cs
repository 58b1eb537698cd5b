using System.Globalization;
using System.Linq;
using System.Text.Json;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Orders.Bill;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

// The till money surface of the controller: gift cards and cash shifts with their drawer
// movements. Shift commands go through the shift journal when the host provides one, and the
// local shift ledger and the cached shift copy are kept in step with every answer.
public sealed partial class PosOrderController
{

	/// <summary>Opens the cashier's shift, through the shift journal when the host provides one.</summary>
	public async Task<CashShiftRecord> OpenShiftAsync(string locationId,
			double openingFloat, string? note = null, CancellationToken ct = default,
			CashCount? count = null)
	{
		PosWriteGate.Current.Ensure(PosWritePoint.Shift, "OpenShiftAsync");
		if (_s.ShiftJournal?.Invoke() is not { } sj)
		{
			// No journal: direct online call.
			var open = await _shifts.OpenShiftAsync(locationId, openingFloat, note, CashierLabel(), ct, count);
			await RememberShiftAsync(locationId, open, ct);
			return open;
		}
		CashShiftRecord shift;
		switch (await sj.OpenWithCountAsync(locationId, openingFloat, note, count, ct))
		{
			case ShiftJournal.Result.Applied a:
				// An Applied answer whose body does not parse still yields a shift, under the
				// local id derived from its operation id.
				shift = CashShiftClient.ParseShiftResponse(a.Body)
					?? ProvisionalShift(ShiftJournal.LocalShiftId(a.OperationId), locationId, openingFloat, note);
				break;
			case ShiftJournal.Result.Pending p:
				// The provisional shift has Pending = true. This keeps later closes on the journal
				// path and makes XReportAsync answer from the ledger.
				shift = ProvisionalShift(ShiftJournal.LocalShiftId(p.OperationId), locationId, openingFloat, note);
				break;
			case ShiftJournal.Result.Failed f:
				// A failed command throws before anything is remembered.
				throw new ShiftCommandException(f.Code);
			default:
				throw new ShiftCommandException("unknown");
		}
		// Only the journal path mirrors the open day; the direct path above does not. A throwing
		// mirror also skips RememberShiftAsync.
		await _shifts.MirrorOpenDayAsync(CashierLabel(), ct);
		await RememberShiftAsync(locationId, shift, ct);
		return shift;
	}

	private async Task<CurrentShiftRead?> CurrentShiftReadOrNullAsync(string locationId, CancellationToken ct)
	{
		try
		{
			// Null here means the read failed. Callers must not take it as the shift being closed.
			return await _shifts.GetCurrentShiftReadAsync(locationId, ct);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			// A failed re-read is not an answer that the shift is gone.
			_o.OnError?.Invoke(e, "shift re-read after a lost close answer failed — journal");
			return null;
		}
	}

	private async Task<double?> CountToleranceOrNullAsync(string locationId, CancellationToken ct)
	{
		var read = _s.DataText;
		if (read == null) return null;
		try
		{
			var owner = await _s.OwnerId(ct);
			if (string.IsNullOrWhiteSpace(owner)) return null;
			var raw = await read(TakingLocationSettings.KeyOf(owner, locationId), ct);
			return TakingLocationSettings.Parse(raw).CountTolerance;
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			_o.OnError?.Invoke(e, "location count tolerance read failed");
			return null;
		}
	}

	private async Task<CashShiftRecord> AfterCloseAsync(string locationId, CashShiftRecord closed,
			double countedCash, bool mirror, CancellationToken ct)
	{
		// The mirror runs before the ledger and copy are updated. If it throws, the closed shift
		// is not remembered locally.
		if (mirror) await _shifts.MirrorCloseDayAsync(CashierLabel(), ct);
		// The report comes back from the close; a discrepancy beyond half a cent is recorded as a risk.
		await RememberShiftAsync(locationId, closed, ct);
		var report = closed.Report;
		// A missing discrepancy counts as 0. With a limit of 0.005, a discrepancy of -0.004 is
		// ignored and one of -0.01 is recorded as 0.01, so the sign is lost.
		if (report != null && Math.Abs(report.Discrepancy ?? 0) > 0.005)
			RecordRisk("cash_shift_discrepancy", locationId, Math.Abs(report.Discrepancy ?? 0),
				$"{Texts.ExpectedCash}: {report.ExpectedCash.ToString("F2", CultureInfo.InvariantCulture)} / "
					+ $"{Texts.CountedCash}: {countedCash.ToString("F2", CultureInfo.InvariantCulture)}");
		return closed;
	}

	private async Task<bool> DirectCloseAllowedAsync(IPosShiftCommands sj,
			string locationId, string shiftId, CancellationToken ct)
	{
		try
		{
			// A shift whose open is still an operation, a shift known pending, or pending
			// journal commands keep the journal path.
			if (ShiftOps.OpenOpOf(shiftId).Length > 0) return false;
			if ((await KnownShiftAsync(locationId, shiftId, ct))?.Pending == true)
				return false;
			return !await sj.HasPendingAsync(locationId);
		}
		catch (Exception e) when (e is not OperationCanceledException) { return false; }
	}
}
