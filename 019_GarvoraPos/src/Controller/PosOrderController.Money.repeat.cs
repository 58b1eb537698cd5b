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

	// ---------------- cash shift ----------------

	/// <summary>Current OPEN shifts at the site from the server; when the listing fails, the
	/// shifts this terminal knows locally.</summary>
	public async Task<IReadOnlyList<CashShiftRecord>> LoadOpenShiftsAsync(
		string locationId, CancellationToken ct = default)
	{
		try
		{
			return await _shifts.ListOpenShiftsAsync(locationId, ct);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			_o.OnError?.Invoke(e, "listOpenShifts failed");
			// Only a non-cancellation failure falls back to local shifts.
			return await LocalOpenShiftsAsync(locationId, ct);
		}
	}

	/// <summary>This terminal's known OPEN shifts — the ledger's open rows plus the cached copy
	/// when it is open and not already among them.</summary>
	public async Task<IReadOnlyList<CashShiftRecord>> LocalOpenShiftsAsync(
		string locationId, CancellationToken ct = default)
	{
		var out_ = new List<CashShiftRecord>();
		var ledger = _s.ShiftLedger;
		if (ledger != null)
		{
			// A failed ledger read still lets the cached copy answer.
			try { out_.AddRange(ledger.OpenShifts(locationId).Select(ShiftLedger.ToRecord)); }
			catch (ShiftLedgerException e) { _o.OnError?.Invoke(e, "shift ledger read failed"); }
		}
		var cached = await CachedShiftAsync(locationId, ct);
		// The match also compares operation ids, so a shift the ledger knows under its server id
		// is not listed twice under its local id.
		if (cached is { IsOpen: true }
			&& !out_.Any(s => SameShiftRecord(s, cached))) out_.Add(cached);
		return out_;
	}

	// One shift may go by its own id or by the id its operation id resolves to.
	private static bool SameShiftRecord(CashShiftRecord a, CashShiftRecord b) =>
		a.Id == b.Id || ShiftOps.SameShift(a.Id, b.Id, b.OpId) || ShiftOps.SameShift(b.Id, a.Id, a.OpId);

	/// <summary>
	/// Without a staff member the cashier sub is empty, and an empty label becomes null.
	/// </summary>
	private CashShiftRecord ProvisionalShift(string id, string locationId,
			double openingFloat, string? note) => new()
	{
        Id = id,
        LocationId = locationId,
        Cashier = new CashierRef(_s.Staff()?.Sub ?? "", CashierLabel() is { Length: > 0 } c ? c : null),
        Status = "open",
        OpenedAt = NowIso(),
        OpeningFloat = openingFloat,
        OpenNote = note,
        Pending = true,
    };

	/// <summary>The shift this device knows under <paramref name="shiftId"/> — ledger first,
	/// the cached copy behind it. Null when neither has it.</summary>
	private async Task<CashShiftRecord?> KnownShiftAsync(string locationId,
			string shiftId, CancellationToken ct)
	{
		var ledger = _s.ShiftLedger;
		if (ledger != null)
		{
			try
			{
				// The ledger wins over the cached copy. A ledger read failure falls through to the
				// copy.
				var shift = ledger.Shift(shiftId);
				if (shift != null) return ShiftLedger.ToRecord(shift);
			}
			catch (ShiftLedgerException e) { _o.OnError?.Invoke(e, "shift ledger read failed"); }
		}
		var cached = await CachedShiftAsync(locationId, ct);
		// The copy may hold the shift under its local id, so it also matches through its operation
		// id.
		return cached != null && (cached.Id == shiftId || ShiftOps.SameShift(shiftId, cached.Id, cached.OpId))
			? cached : null;
	}

	/// <summary>The ledger builds the report from its own rows (null without a ledger or when
	/// the ledger cannot be read).</summary>
	private CashReport? LocalReport(CashShiftRecord shift, double? counted)
	{
		var ledger = _s.ShiftLedger;
		if (ledger == null) return null;
		try
		{
			// The report is stamped with the current time in Unix milliseconds.
			return ShiftLedger.CashReportOf(shift, ledger.Report(shift, counted),
				_time.GetUtcNow().ToUnixTimeMilliseconds());
		}
		catch (ShiftLedgerException e)
		{
			_o.OnError?.Invoke(e, "shift ledger read failed");
			return null;
		}
	}

	/// <summary>Shift copy JSON with the shift under a <c>shift</c> key (null when there is no shift).</summary>
	private static string ShiftCopyText(CashShiftRecord? shift) =>
		new System.Text.Json.Nodes.JsonObject { ["shift"] = shift == null ? null : MoneyApi.Encode(shift) }
			.ToJsonString();

	/// <summary>False when the text is absent or not a shift copy.</summary>
	private static bool TryParseShiftCopy(string? text, out CashShiftRecord? shift)
	{
		shift = null;
		if (text == null) return false;
		try
		{
			if (System.Text.Json.Nodes.JsonNode.Parse(text) is not System.Text.Json.Nodes.JsonObject o) return false;
			// A copy whose shift key is null parses as true with a null shift. It records that no
			// shift is open, which is different from an absent copy.
			shift = MoneyApi.Decode<CashShiftRecord>(o["shift"]);
			return true;
		}
		catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
		{
			return false;
		}
	}

	/// <summary>Last-good cash-shift copy. Null when the copy is absent, unreadable or foreign.</summary>
	private async Task<CashShiftRecord?> CachedShiftAsync(string locationId, CancellationToken ct)
	{
		var copy = _s.Copy;
		if (copy == null) return null;
		CopyEntry? e;
		try { e = await copy.PeekAsync(CopyDomains.CashShiftKey(locationId), ct); }
		catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
		return TryParseShiftCopy(e?.Text, out var shift) ? shift : null;
	}

	/// <summary>Keeps the shift in this terminal's ledger, when there is one.</summary>
	private void RememberInLedger(CashShiftRecord? shift)
	{
		// A null shift is never written to the ledger, although RememberShiftAsync still clears
		// the copy.
		if (shift == null) return;
		var ledger = _s.ShiftLedger;
		if (ledger == null) return;
		try { ledger.RememberShift(shift); }
		catch (ShiftLedgerException e) { _o.OnError?.Invoke(e, "shift ledger write failed"); }
	}

	// Current shift straight from the server.
	public Task<CashShiftRecord?> CurrentShiftAsync(string locationId, CancellationToken ct = default) =>
		_shifts.GetCurrentShiftAsync(locationId, ct);

	/// <summary>Current shift as a copy read: fresh from the server, else the cached copy or this
	/// cashier's open ledger row as stale, else absent.</summary>
	public async Task<CopyRead<CashShiftRecord?>> CurrentShiftReadAsync(string locationId,
			CancellationToken ct = default)
	{
		var key = CopyDomains.CashShiftKey(locationId);
		// While the journal still has pending commands, the cached copy answers before the server is read.
		if (_s.ShiftJournal?.Invoke() is { } sj)
		{
			// The early answer needs both a journal and a copy. A failed pending check counts as
			// not pending.
			if (_s.Copy is { } localTail)
			{
				var localPending = false;
				try { localPending = await sj.HasPendingAsync(locationId); }
				catch (Exception e) when (e is not OperationCanceledException) { localPending = false; }
				if (localPending)
				{
					CopyEntry? localEntry;
					try { localEntry = await localTail.PeekAsync(key, ct); }
					catch (Exception e) when (e is not OperationCanceledException) { localEntry = null; }
					// A copy that records no shift answers as a STALE null and does not fall
					// through to the server.
					if (localEntry != null && TryParseShiftCopy(localEntry.Text, out var localShift))
						return new CopyRead<CashShiftRecord?>(CopyState.STALE, localShift,
							localEntry.FetchedAtMs, null);
				}
			}
		}
		Exception? failure;
		try
		{
			var shift = await _shifts.GetCurrentShiftAsync(locationId, ct);
			RememberInLedger(shift);
			if (_s.Copy is { } localWrite)
				try { await localWrite.OnFetchedAsync(key, ShiftCopyText(shift), ct); }
				catch (Exception e) when (e is not OperationCanceledException)
				{ _o.OnError?.Invoke(e, "cash shift copy write failed"); }
			return new CopyRead<CashShiftRecord?>(CopyState.FRESH, shift,
				_time.GetUtcNow().ToUnixTimeMilliseconds(), null);
		}
		catch (Exception e) when (e is not OperationCanceledException) { failure = e; }
		CopyEntry? entry = null;
		if (_s.Copy is { } copy)
		{
			try { entry = await copy.PeekAsync(key, ct); }
			catch (Exception e) when (e is not OperationCanceledException) { entry = null; }
		}
		// A copy that records no shift returns a STALE null here, so the ledger below is read only
		// when the copy is absent or unreadable.
		if (entry != null && TryParseShiftCopy(entry.Text, out var cachedShift))
			return new CopyRead<CashShiftRecord?>(CopyState.STALE, cachedShift, entry.FetchedAtMs, failure);
		var own = OwnOpenShiftFromLedger(locationId);
		if (own != null)
			return new CopyRead<CashShiftRecord?>(CopyState.STALE, ShiftLedger.ToRecord(own),
				own.UpdatedAtMs, failure);
		return new CopyRead<CashShiftRecord?>(CopyState.ABSENT, null, null, failure);
	}

	/// <summary>This cashier's open ledger row; without a known cashier, the only open row.</summary>
	private LedgerShift? OwnOpenShiftFromLedger(string locationId)
	{
		var ledger = _s.ShiftLedger;
		if (ledger == null) return null;
		var me = _s.Staff()?.Sub;
		try
		{
			var open = ledger.OpenShifts(locationId);
			// With a known cashier, only that cashier's row counts. Without one, a row is used
			// only when it is the sole open row; two open rows give null.
			return open.FirstOrDefault(s => !string.IsNullOrEmpty(me) && s.CashierSub == me)
				?? (open.Count == 1 && string.IsNullOrEmpty(me) ? open[0] : null);
		}
		catch (ShiftLedgerException e)
		{
			_o.OnError?.Invoke(e, "shift ledger read failed");
			return null;
		}
	}

	// Add a cash movement, through the shift journal when the host provides one.
	public async Task<CashShiftRecord?> AddShiftMovementAsync(string locationId, string shiftId, CashMovementType type, double amount,
			string? reason = null, string? opId = null, CancellationToken ct = default, SupplierPayout? payout = null)
	{
		PosWriteGate.Current.Ensure(PosWritePoint.CashMovement, "AddShiftMovementAsync");
		// The payout is narrowed to the movement type before either path uses it.
		var po = payout?.ForType(type);
		if (_s.ShiftJournal?.Invoke() is not { } sj)
		{
			var moved = await _shifts.AddMovementAsync(locationId, shiftId, type, amount,
				reason, opId, ct, po);
			await RememberShiftAsync(locationId, moved, ct);
			return moved;
		}
		CashShiftRecord? shift;
		switch (await sj.MovementAsync(locationId, shiftId, CashMovementTypes.Wire(type), amount, reason, opId, ct, null, po))
		{
			case ShiftJournal.Result.Applied a:
				// An unparseable Applied body falls back to the same offline result as a pending
				// command.
				shift = CashShiftClient.ParseShiftResponse(a.Body)
					?? await MovedOfflineAsync(locationId, shiftId, a.OperationId,
						type, amount, reason, ct, po);
				break;
			case ShiftJournal.Result.Pending p:
				shift = await MovedOfflineAsync(locationId, shiftId, p.OperationId,
					type, amount, reason, ct, po);
				break;
			case ShiftJournal.Result.Failed f:
				throw new ShiftCommandException(f.Code);
			default:
				throw new ShiftCommandException("unknown");
		}
		await RememberShiftAsync(locationId, shift, ct);
		return shift;
	}

	/// <summary>True for an open shift when a journal is present and the terminal is offline
	/// or the shift is still pending.</summary>
	public bool ShiftCanCloseOffline(CashShiftRecord? shift, bool online)
	{
		// Status must be exactly "open". An online, non-pending shift returns false and uses the
		// normal close.
		if (shift is not { Status: "open" } || _s.ShiftJournal?.Invoke() == null) return false;
		return !online || shift.Pending;
	}

	/// <summary>Interim shift report. A pending shift known to this terminal is answered from the
	/// local ledger; otherwise the server answers, and when it cannot be reached an open shift
	/// gets a report built from the ledger rows.</summary>
	public async Task<ShiftWithReport> XReportAsync(string locationId, CancellationToken ct = default)
	{
		var known = _s.ShiftLedger is not null
			? await CurrentShiftReadAsyncLocal(locationId, ct)
			: (CashShiftRecord?)null;
		// A pending shift is never asked of the server when the ledger can build its report. The
		// report is flagged as provisional.
		if (known is { Pending: true })
		{
			var report = LocalReport(known, null);
			if (report != null) return new ShiftWithReport(known, report, true);
		}
		try
		{
			var shift = await _shifts.GetXReportAsync(locationId, ct);
			RememberInLedger(shift.Shift);
			return shift;
		}
		catch (Exception e) when (e is not OperationCanceledException && _s.ShiftLedger is not null)
		{
			// Without a known shift, this read goes to the server again and then falls back to the
			// copy or the ledger.
			var live = known ?? (await CurrentShiftReadAsync(locationId, ct)).Value;
			if (live is { IsOpen: true } && LocalReport(live, null) is { } report)
			{
				_o.OnError?.Invoke(e, "x_report offline — local provisional X");
				return new ShiftWithReport(live, report, true);
			}
			// A closed or unknown shift, or a ledger that cannot build the report, rethrows the
			// original failure.
			throw;
		}
	}

	/// <summary>Records the shift in the ledger and refreshes the cached copy, which only keeps
	/// a shift that is open.</summary>
	private async Task RememberShiftAsync(string locationId, CashShiftRecord? shift, CancellationToken ct)
	{
		RememberInLedger(shift);
		var copy = _s.Copy;
		if (copy == null) return;
		try
		{
			// A closed shift is written as a null shift, so the copy stops offering it as open.
			await copy.OnFetchedAsync(CopyDomains.CashShiftKey(locationId),
				ShiftCopyText(shift is { IsOpen: true } ? shift : null), ct);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			_o.OnError?.Invoke(e, "cash shift copy write failed");
		}
	}

	/// <summary>Best-effort PAY-IN for a card the customer bought with cash; the card itself is
	/// already issued, so a failed movement is reported and yields null.</summary>
	private async Task<CashShiftRecord?> MovementBestEffortAsync(string locationId,
			string? shiftId, double amount, string reason, string opId, CancellationToken ct)
	{
		// The card already exists at this point, so a failed PAY-IN must not fail the sale.
		// Cancellation still propagates.
		try
		{
			return await AddShiftMovementAsync(locationId, shiftId, CashMovementType.PayIn,
				amount, reason, opId, ct);
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			_o.OnError?.Invoke(e, "stored value cash movement failed");
			return null;
		}
	}
	// ---------------- gift cards ----------------

	/// <summary>Sells a stored-value card and signs its receipt. A cash sale also records a
	/// PAY-IN of its amount on the cash shift.</summary>
	public async Task<(IssuedGiftCard, StandaloneSaleResult)> SellGiftCardAsync(string locationId,
			string shiftId, double amountMajor, string method, string? email, string lang,
			string saleKey,
			string lineName,
			ReceiptAudit? audit = null,
			System.Text.Json.Nodes.JsonObject? terminal = null,
			CancellationToken ct = default)
	{
		// The gate is checked before the card is issued, so a refused write leaves no card behind.
		PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, "SellGiftCardAsync");
		// Normalise the amount to two decimals before it is issued and printed.
		var cur = CurrencyFor(locationId);
		// Rounds to whole cents before anything is issued, so the card and the receipt carry the
		// same amount: 19.999 gives 2000 cents, printed as 20.00.
		var amount = KotlinMath.RoundToLong(amountMajor * 100d) / 100d;
		var owner = await OwnerAsync(ct);
		var card = await _giftCards.IssueAsync(owner, locationId, BillMoney.ToMinor(amount, cur),
			cur.ToUpperInvariant(), "POS " + shiftId, email, lang, saleKey, ct);
		var res = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
			StandaloneReceiptKind.GiftCardSale, locationId, "gcs_" + card.CardId, lineName, amount,
			(int)KotlinMath.RoundToLong(amount * 100d), cur, method, shiftId, audit, terminal, 20000), ct);
		// Cash paid for the card goes into the drawer: record it as a PAY-IN naming the card's last four.
		var movement = method == "cash" && !res.Refused
			? await MovementBestEffortAsync(locationId, shiftId, amount, lineName + " ••" + card.Last4,
				"mv_gcs_" + card.CardId, ct)
			: null;
		// The movement is null for a non-cash sale, a refused receipt, or a PAY-IN that failed
		// after the card was already issued.
		return (card, new StandaloneSaleResult(res.Receipt, res.Fiscal, movement, null));
	}
}
