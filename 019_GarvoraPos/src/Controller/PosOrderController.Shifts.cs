#pragma warning disable IDE0260
using Garvora.Auth;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Print;
using Garvora.Scan;
using Garvora.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

/// <summary>
/// Order, shift and receipt façade for the till.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Sells one stored-value card: issues it, receipts the sale and, for a cash sale,
    /// books the amount on the shift.
    /// </summary>
    public async Task<(IssuedGiftCard Card, StandaloneSaleResult Sale)> SellGiftCardAsync(
        string locationId, string shiftId, double amountMajor, string method, string? email,
        string? lang, string saleKey, string lineName, ReceiptAudit? audit = null,
        JsonObject? terminal = null, CancellationToken ct = default)
    {
        // The gate is checked before the card is issued, so a refused write leaves no card behind.
        PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, nameof(SellGiftCardAsync));
        string cur = CurrencyFor(locationId);
        // Cents are rounded once here and the same rounded amount feeds the card, the receipt and
        // the shift movement, so all three agree. For example, 12.3449 becomes 1234.49 cents,
        // which rounds to 1234, giving 12.34.
        double amount = KotlinMath.RoundToLong(amountMajor * 100.0) / 100.0;
        IssuedGiftCard card = await _giftCards.IssueAsync(await OwnerAsync(ct), locationId, BillMoney.ToMinor(amount, cur),
            cur.ToUpperInvariant(), "POS " + shiftId, email, lang, saleKey, ct);
        PosReceiptResult res = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.GiftCardSale, locationId, "gcs_" + card.CardId,
            lineName, amount, (int)KotlinMath.RoundToLong(amount * 100.0), cur, method, shiftId,
            audit, terminal, 20000), ct);
        // Only a cash sale whose receipt was not refused touches the shift. A card sale or a
        // refused receipt returns a null shift in the result, although the card has still been
        // issued.
        CashShiftRecord? shift = method == "cash" && !res.Refused
            ? await MovementBestEffortAsync(locationId, shiftId, amount,
                lineName + " ••" + card.Last4, "mv_gcs_" + card.CardId, ct) : null;
        return (card, new StandaloneSaleResult(res.Receipt, res.Fiscal, shift, [], res.ReceiptPending));
    }

    /// <summary>The card rides a cash sale; a soft-failing movement must never strand
    /// a card already issued and receipted — warn, lose nothing.</summary>
    private async Task<CashShiftRecord?> MovementBestEffortAsync(
        string locationId, string shiftId, double amount, string reason, string opId, CancellationToken ct)
    {
        // Cancellation still propagates. Any other failure is reported and turned into null,
        // because the card and its receipt already exist and must not be lost.
        try { return await AddShiftMovementAsync(locationId, shiftId, CashMovementType.PayIn, amount, reason, opId, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "stored value cash movement failed");
            return null;
        }
    }

    /// <summary>Open shifts of the location; offline, the locally known ones.</summary>
    public async Task<IReadOnlyList<CashShiftRecord>> LoadOpenShiftsAsync(
        string locationId, CancellationToken ct = default)
    {
        try
        {
            IReadOnlyList<CashShiftRecord> online = await _shifts.ListOpenShiftsAsync(locationId, ct);
            return online;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "listOpenShifts failed");
            return await LocalOpenShiftsAsync(locationId, ct);
        }
    }

    /// <summary>Open shifts from the local ledger plus the cached open shift; nothing when unknown.</summary>
    public async Task<IReadOnlyList<CashShiftRecord>> LocalOpenShiftsAsync(
        string locationId, CancellationToken ct = default)
    {
        var rows = new List<CashShiftRecord>();
        if (_s.ShiftLedger != null)
            try { rows.AddRange(_s.ShiftLedger.OpenShifts(locationId).Select(ShiftLedger.ToRecord)); }
            catch (ShiftLedgerException e)
            {
                _o.OnError?.Invoke(e, "shift ledger read failed");
            }
        CashShiftRecord? cached = await CachedShiftAsync(locationId, ct);
        // The cached copy is added only when it is open and matches none of the ledger rows, so
        // one shift is not listed twice under its local and server ids.
        if (cached is { IsOpen: true } && !rows.Any(s => SameShiftRecord(s, cached)))
            rows.Add(cached);
        return rows;
    }

    private static bool SameShiftRecord(CashShiftRecord a, CashShiftRecord b)
        => a.Id == b.Id || ShiftOps.SameShift(a.Id, b.Id, b.OpId) || ShiftOps.SameShift(b.Id, a.Id, a.OpId);

    // ===================================================================
    // SHIFT / Z / X
    // ===================================================================

    /// <summary>
    /// Open a shift. Without the shift journal this is a direct call; with it the open
    /// goes through the journal and a pending open is answered with a provisional
    /// local record.
    /// </summary>
    public async Task<CashShiftRecord> OpenShiftAsync(
        string locationId, double openingFloat, string? note = null, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Shift, nameof(OpenShiftAsync));
        if (_s.ShiftJournal?.Invoke() is not { } sj)
        {
            CashShiftRecord direct = await _shifts.OpenShiftAsync(locationId, openingFloat, note, CashierLabel(), ct);
            await RememberShiftAsync(locationId, direct, ct);
            return direct;
        }
        // An applied result whose body does not parse still yields a provisional record under the
        // local id, the same as a pending result.
        CashShiftRecord shift = await sj.OpenAsync(locationId, openingFloat, note, ct) switch
        {
            ShiftJournal.Result.Applied a => CashShiftClient.ParseShiftResponse(a.Body)
                ?? ProvisionalShift(ShiftJournal.LocalShiftId(a.OperationId), locationId, openingFloat, note),
            ShiftJournal.Result.Pending pnd => ProvisionalShift(
                ShiftJournal.LocalShiftId(pnd.OperationId), locationId, openingFloat, note),
            ShiftJournal.Result.Failed f => throw new ShiftCommandException(f.Code),
            _ => throw new ShiftCommandException("unknown"),
        };
        // The day mirror runs only on the journal path, after the journal has accepted the open.
        await _shifts.MirrorOpenDayAsync(CashierLabel(), ct);
        await RememberShiftAsync(locationId, shift, ct);
        return shift;
    }

    /// <summary>The local record for a shift opened through the journal, flagged pending.</summary>
    private CashShiftRecord ProvisionalShift(string id, string locationId, double openingFloat = 0d, string? note = null)
    {
        string label = CashierLabel();
        return new CashShiftRecord
        {
            Id = id,
            LocationId = locationId,
            Cashier = new CashierRef(_s.Staff()?.Sub ?? "", label.Length == 0 ? null : label),
            Status = "open",
            OpenedAt = NowIso(),
            OpeningFloat = openingFloat,
            OpenNote = note,
            Pending = true,
        };
    }

    /// <summary>The shift for an id (open or closed) — the local ledger first, else the
    /// cached copy.</summary>
    private async Task<CashShiftRecord?> KnownShiftAsync(string locationId, string shiftId, CancellationToken ct)
    {
        if (_s.ShiftLedger is { } ledger)
        {
            try
            {
                LedgerShift? s = ledger.Shift(shiftId);
                if (s != null) return ShiftLedger.ToRecord(s);
            }
            catch (ShiftLedgerException e)
            {
                _o.OnError?.Invoke(e, "shift ledger read failed");
            }
        }
        CashShiftRecord? cached = await CachedShiftAsync(locationId, ct);
        // A cached shift is returned only when it is the same shift, by id or through its
        // operation id.
        return cached != null && (cached.Id == shiftId || ShiftOps.SameShift(shiftId, cached.Id, cached.OpId))
            ? cached : null;
    }

    /// <summary>The local ledger's cash report for a shift, else null.</summary>
    private CashReport? LocalReport(CashShiftRecord shift, double? counted)
    {
        if (_s.ShiftLedger is not { } ledger) return null;
        try
        {
            ShiftOps.Report r = ledger.Report(shift, counted);
            // The report is timestamped from the injected time source.
            return ShiftLedger.CashReportOf(shift, r, _time.GetUtcNow().ToUnixTimeMilliseconds());
        }
        catch (ShiftLedgerException e)
        {
            _o.OnError?.Invoke(e, "shift ledger read failed");
            return null;
        }
    }

    private static string ShiftCopyText(CashShiftRecord? shift)
        => new JsonObject
        {
            ["shift"] = shift == null ? null : MoneyApi.Encode(shift),
        }.ToJsonString();

    private static bool TryParseShiftCopy(string? text, out CashShiftRecord? shift)
    {
        shift = null;
        if (text == null) return false;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject o) return false;
            // A stored null shift parses successfully with a null result. This lets a cached "no
            // open shift" be told apart from having no copy at all.
            shift = MoneyApi.Decode<CashShiftRecord>(o["shift"]);
            return true;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private async Task<CashShiftRecord?> CachedShiftAsync(string locationId, CancellationToken ct)
    {
        ILocalCopyPort? copy = _s.Copy;
        if (copy == null) return null;
        CopyEntry? c;
        // A failed peek is treated as no copy and is not reported.
        try { c = await copy.PeekAsync(CopyDomains.CashShiftKey(locationId), ct); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
        return TryParseShiftCopy(c?.Text, out CashShiftRecord? shift) ? shift : null;
    }

    /// <summary>Last cash-shift canon, the exact warm copy plus the local ledger.</summary>
    private async Task RememberShiftAsync(string locationId, CashShiftRecord shift, CancellationToken ct)
    {
        RememberInLedger(shift);
        if (_s.Copy == null) return;
        try
        {
            // A closed shift is stored as a null shift, so the copy never presents a closed shift
            // as the current one.
            await _s.Copy.OnFetchedAsync(CopyDomains.CashShiftKey(locationId), ShiftCopyText(shift.IsOpen ? shift : null), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "cash shift copy write failed");
        }
    }

    private void RememberInLedger(CashShiftRecord? shift)
    {
        // A null shift or a missing ledger is skipped silently, and ledger write errors are only
        // reported.
        if (shift == null || _s.ShiftLedger is not { } ledger) return;
        try { ledger.RememberShift(shift); }
        catch (ShiftLedgerException e) { _o.OnError?.Invoke(e, "shift ledger write failed"); }
    }

    /// <summary>The open shift for the location, or null.</summary>
    public Task<CashShiftRecord?> CurrentShiftAsync(string locationId, CancellationToken ct = default)
        => _shifts.GetCurrentShiftAsync(locationId, ct);

    /// <summary>
    /// Current shift for the till screen. While a local shift operation is pending the
    /// cached copy answers as <see cref="CopyState.Cached"/>; else the live answer is
    /// <see cref="CopyState.Fresh"/> and refreshes the copy and the ledger; offline the
    /// cached copy, else this device's own open shift from the ledger, answers as
    /// <see cref="CopyState.Cached"/> with the failure kept.
    /// </summary>
    public async Task<CopyRead<CashShiftRecord?>> CurrentShiftReadAsync(
        string locationId, CancellationToken ct = default)
    {
        string key = CopyDomains.CashShiftKey(locationId);
        if (_s.ShiftJournal?.Invoke() is { } sj && _s.Copy is { } pendingPort)
        {
            bool hasPending;
            // If the pending check fails, it counts as "no pending" and the live read below
            // decides.
            try { hasPending = await sj.HasPendingAsync(locationId); }
            catch (Exception pe) when (pe is not OperationCanceledException) { hasPending = false; }
            if (hasPending)
            {
                CopyEntry? pendingCopy;
                try { pendingCopy = await pendingPort.PeekAsync(key, ct); }
                catch (Exception pe) when (pe is not OperationCanceledException) { pendingCopy = null; }
                // While a local operation is pending, the server cannot yet reflect it, so the
                // cached copy wins. With no usable copy, the code falls through to the live read.
                if (pendingCopy != null && TryParseShiftCopy(pendingCopy.Text, out CashShiftRecord? pendingShift))
                    return new CopyRead<CashShiftRecord?>(CopyState.Cached, pendingShift,
                        pendingCopy.FetchedAtMs, null);
            }
        }
        try
        {
            CashShiftRecord? shift = await _shifts.GetCurrentShiftAsync(locationId, ct);
            RememberInLedger(shift);
            if (_s.Copy != null)
                try
                {
                    await _s.Copy.OnFetchedAsync(key, ShiftCopyText(shift), ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _o.OnError?.Invoke(e, "cash shift copy write failed");
                }
            return new CopyRead<CashShiftRecord?>(CopyState.Fresh, shift,
                _time.GetUtcNow().ToUnixTimeMilliseconds(), null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Offline fallback: the cached copy, else this device's own open shift.
            CopyEntry? cached = null;
            if (_s.Copy != null)
                try { cached = await _s.Copy.PeekAsync(key, ct); }
                catch (Exception ce) when (ce is not OperationCanceledException) { cached = null; }
            // The offline fallback order is the cached copy, then the ledger, then Unavailable. In
            // every case the original failure is carried along.
            if (cached != null && TryParseShiftCopy(cached.Text, out CashShiftRecord? shift2))
                return new CopyRead<CashShiftRecord?>(CopyState.Cached, shift2, cached.FetchedAtMs, e);
            LedgerShift? local = OwnOpenShiftFromLedger(locationId);
            if (local != null)
                return new CopyRead<CashShiftRecord?>(CopyState.Cached,
                    ShiftLedger.ToRecord(local), local.UpdatedAtMs, e);
            return new CopyRead<CashShiftRecord?>(CopyState.Failed, null, null, e);
        }
    }

    /// <summary>The signed-in cashier's open shift from the local ledger; with no cashier
    /// signed in, the only open shift if there is exactly one.</summary>
    private LedgerShift? OwnOpenShiftFromLedger(string locationId)
    {
        if (_s.ShiftLedger is not { } ledger) return null;
        string? me = _s.Staff()?.Sub;
        try
        {
            IReadOnlyList<LedgerShift> open = ledger.OpenShifts(locationId);
            // A shift is matched to the signed-in cashier. With no cashier, a single open shift is
            // taken, but two or more give null rather than a guess.
            return open.FirstOrDefault(s => !string.IsNullOrEmpty(me) && s.CashierSub == me)
                ?? (open.Count == 1 && string.IsNullOrEmpty(me) ? open[0] : null);
        }
        catch (ShiftLedgerException e)
        {
            _o.OnError?.Invoke(e, "shift ledger read failed");
            return null;
        }
    }

    /// <summary>
    /// Add a cash movement to a shift — directly without the shift journal, else through it.
    /// </summary>
    public async Task<CashShiftRecord> AddShiftMovementAsync(
        string locationId, string shiftId, CashMovementType type, double amount,
        string? reason = null, string? opId = null, CancellationToken ct = default,
        SupplierPayout? payout = null)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.CashMovement, nameof(AddShiftMovementAsync));
        // A supplier payout rides along only for its own movement type.
        SupplierPayout? po = payout is { Category: { } category } && CashMovementCategories.ForType(type).Contains(category)
            ? payout : null;
        if (_s.ShiftJournal?.Invoke() is not { } sj)
        {
            CashShiftRecord direct = await _shifts.AddMovementAsync(locationId, shiftId, type, amount, reason, opId, ct, po);
            await RememberShiftAsync(locationId, direct, ct);
            return direct;
        }
        // The journal takes the wire name of the movement type, not the enum value.
        CashShiftRecord shift = await sj.MovementAsync(
                locationId, shiftId, CashMovementTypes.Wire(type), amount, reason, opId, ct, payout: po)
            switch
        {
            // As with opening, a body that cannot be parsed falls back to a locally built record
            // under the operation's local id.
            ShiftJournal.Result.Applied a => CashShiftClient.ParseShiftResponse(a.Body)
                ?? await MovedOfflineAsync(locationId, shiftId, a.OperationId, type, amount, reason, ct, po),
            ShiftJournal.Result.Pending pnd => await MovedOfflineAsync(
                locationId, shiftId, pnd.OperationId, type, amount, reason, ct, po),
            ShiftJournal.Result.Failed f => throw new ShiftCommandException(f.Code),
            _ => throw new ShiftCommandException("unknown"),
        };
        await RememberShiftAsync(locationId, shift, ct);
        return shift;
    }

    /// <summary>Whether an open shift may be closed through the shift journal: offline,
    /// or online while the shift is still pending locally.</summary>
    public bool ShiftCanCloseOffline(CashShiftRecord? shift, bool online)
    {
        // Only an open shift qualifies, and only when a shift journal is present. Online, it also
        // has to still be pending locally.
        if (shift != null && shift.Status == "open" && _s.ShiftJournal?.Invoke() != null)
            return !online || shift.Pending;
        return false;
    }

    /// <summary>
    /// X report. A pending local shift answers from the local ledger; else the live
    /// report; offline, an open shift answers a provisional X from the local ledger.
    /// </summary>
    public async Task<ShiftWithReport> XReportAsync(string locationId, CancellationToken ct = default)
    {
        CashShiftRecord? known = _s.ShiftLedger != null ? await CurrentShiftReadAsyncLocal(locationId, ct) : null;
        // A pending shift is reported from the ledger, since the server does not know it yet. If
        // the ledger has no report, the live report is tried.
        if (known is { Pending: true } && LocalReport(known, null) is { } pending)
            return new ShiftWithReport(known, pending, true);
        try
        {
            ShiftWithReport sr = await _shifts.GetXReportAsync(locationId, ct);
            RememberInLedger(sr.Shift);
            return sr;
        }
        catch (Exception e) when (e is not OperationCanceledException && _s.ShiftLedger != null)
        {
            // If nothing was known locally, this read may query the server again before falling
            // back to cached data.
            known ??= (await CurrentShiftReadAsync(locationId, ct)).Value;
            if (known is { IsOpen: true } && LocalReport(known, null) is { } local)
            {
                _o.OnError?.Invoke(e, "x_report offline — local provisional X");
                return new ShiftWithReport(known, local, true);
            }
            // If there is no open shift or no local report, the original exception is rethrown.
            throw;
        }
    }
}
