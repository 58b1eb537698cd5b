using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;
using PosPermissionsConfig = Garvora.Pos.Permissions.PosPermissionsConfig;

namespace Garvora.Pos.Controller;

/// <summary>The P.O.S. order screen's contract with its host.
/// <para>Everything this class does — reading shifts and receipts, issuing a receipt's loyalty claim code,
/// resuming or discarding a refund, appending to an order's P.O.S. log, moving lines — is a call into the
/// host's order, receipt, shift and PIN clients, not an implementation of one.</para>
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>The locally open shift from the ledger first, else the cached remote shift when it is
    /// open; null otherwise.</summary>
    private async Task<CashShiftRecord?> CurrentShiftReadAsyncLocal(string locationId, CancellationToken ct)
    {
        // The shift this register opened itself wins over the cached remote shift, even when the
        // cache shows a different one as open.
        var own = OwnOpenShiftFromLedger(locationId);
        if (own is not null) return ShiftLedger.ToRecord(own);
        var remote = await CachedShiftAsync(locationId, ct);
        // A cached shift that is closed counts as no current shift.
        return remote is { IsOpen: true } ? remote : null;
    }

    /// <summary>The shift summaries of a location, at most <paramref name="limit"/> of them.</summary>
    public Task<IReadOnlyList<CashShiftRecord>> ListShiftHistoryAsync(string locationId, int limit = 30,
        CancellationToken ct = default) => _shifts.ListShiftsAsync(locationId, limit, ct: ct);

    /// <summary>The date-ranged overload — limit, window and cashier taken from the query.</summary>
    public Task<IReadOnlyList<CashShiftRecord>> ListShiftHistoryAsync(string locationId,
        ShiftHistoryQuery q, CancellationToken ct = default) =>
        _shifts.ListShiftsAsync(locationId, q.Limit, q.From, q.To, ct, q.CashierSub);

    /// <summary>The customer-facing table label for a receipt row: the code's name from the cached
    /// catalogue, else the receipt's own code name, else the plain code, else nothing.</summary>
    public string? ReceiptTableLabel(string qrCodeName, string qrCode)
    {
        // Ids match case-insensitively, and the first catalogue entry with that id supplies the
        // name.
        var named = _codeCache.FirstOrDefault(c =>
            string.Equals(c.Id, qrCode, StringComparison.OrdinalIgnoreCase))?.Name;
        // A blank or whitespace-only name counts as absent, so it falls through to the next
        // source.
        if (!string.IsNullOrWhiteSpace(named)) return named;
        if (!string.IsNullOrWhiteSpace(qrCodeName)) return qrCodeName;
        return string.IsNullOrWhiteSpace(qrCode) ? null : qrCode;
    }

    public Task<IReadOnlyList<Receipt>> LoadReceiptsAsync(string locationId, CancellationToken ct = default)
        => _receipts.LoadReceiptsAsync(locationId, ct);

    /// <summary>The locally mirrored receipt ledger for a register.</summary>
    public Task<ReceiptsHistory?> OpenReceiptsHistoryAsync(string locationId, CancellationToken ct = default)
        => _receipts.OpenHistoryAsync(locationId, ct);

    /// <summary>The register's order folder — where a receipt's loyalty claim writes its own fields
    /// (<see cref="LoyaltyClaimQrAsync"/>).</summary>
    public string OrderFolderOf(string locationId) => _orders.OrderFolder(locationId);

    /// <summary>A receipt's footer claim code, read and minted through the order folder. Null when the
    /// write gate refuses or no code is issued — printing simply omits it.</summary>
    public async Task<Garvora.Orders.Bill.BillCodeLine?> LoyaltyClaimQrAsync(Receipt rc, string locationId,
        LoyaltyClaimConfig cfg, string brandDomain, string caption, CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Print, nameof(LoyaltyClaimQrAsync))) return null;
        var folder = _orders.OrderFolder(locationId);
        var line = await LoyaltyClaim.FooterQrAsync(
            cfg, rc.Type, rc.OrderId, rc.IssuedAt, folder, brandDomain, caption,
            (id, t) => _orders.FetchOrderCanonAsync(folder, id, t),
            async (id, key, t) => (await _orders.Actions.UpdateOrderFieldsAsync(folder, id,
                new JsonObject { ["loyaltyClaimKey"] = key }, t).ConfigureAwait(false)).Success,
            ct: ct).ConfigureAwait(false);
        return line is { } q ? new Garvora.Orders.Bill.BillCodeLine(q.Qr, q.Footer) : null;
    }

    /// <summary>A stored-value settlement's refund quote (or, when not a preview, its write) for the
    /// remaining lines of the original sale, keyed by the original sale so a retry never settles twice.</summary>
    public async Task<StoredValueRefundQuote> StoredValueRefundAsync(string locationId, Receipt sale,
        StoredValueKind kind, IReadOnlyDictionary<int, double> remainingByIdx, bool preview,
        CancellationToken ct = default)
    {
        // Only the write is gated; a preview never is.
        if (!preview) PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, nameof(StoredValueRefundAsync));
        return await _svRefund.CloseAsync(
            await OwnerAsync(ct), locationId, kind, StoredValueRefund.RefundKey(kind, sale.Id),
            StoredValueRefund.RefundableMinor(sale, remainingByIdx), preview, ct);
    }

    /// <summary>Unfinished refund sagas for a register — this owner's only. A store fault reads as the
    /// empty list.</summary>
    public async Task<IReadOnlyList<RefundSaga>> UnfinishedRefundsAsync(string locationId,
        CancellationToken ct = default)
    {
        if (_s.RefundSagas is not { } store) return [];
        // The owner lookup sits outside the try, so a failure there reaches the caller instead of
        // becoming the empty list.
        var owner = await _s.OwnerId(ct);
        try
        {
            // The list is built inside the try so that a fault raised while enumerating the store
            // is caught too.
            return [.. store.All().Where(x => x.OwnerId == owner && x.LocationId == locationId && !x.Complete)];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "refund sagas read failed");
            return [];
        }
    }

    public async Task<RefundOutcome?> ResumeRefundAsync(string sagaId, bool acceptedOnly = false,
        CancellationToken ct = default)
    {
        var saga = _s.RefundSagas?.Get(sagaId);
        // A missing or already completed saga has nothing left to run.
        if (saga is null || saga.Complete) return null;
        // With acceptedOnly, only sagas whose registry write was already accepted are resumed.
        if (acceptedOnly && !saga.RegistryAccepted) return null;
        // A saga is resumed only by the owner that created it.
        if (saga.OwnerId != await _s.OwnerId(ct)) return null;
        // A saga already being run elsewhere is not an error here; the caller just gets no
        // outcome.
        try { return await RunRefundSagaAsync(saga, ct); }
        catch (RefundInFlightException) { return null; } // another loop already runs this saga
    }

    /// <summary>Resumes every unfinished saga of the register whose registry write was already accepted;
    /// a failing resume is reported and the next one is tried.</summary>
    public async Task ResumeAcceptedRefundsAsync(string locationId, CancellationToken ct = default)
    {
        foreach (var saga in await UnfinishedRefundsAsync(locationId, ct))
        {
            // Sagas not yet accepted by the registry are left for an explicit resume or discard.
            if (saga.RegistryAccepted)
            {
                // The saga is read again by id, so one completed or changed since the list was
                // taken is skipped there.
                try { await ResumeRefundAsync(saga.Id, acceptedOnly: true, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _o.OnError?.Invoke(ex, "refund resume failed");
                }
            }
        }
    }

    /// <summary>Drops a saga that was never accepted by the registry and has no loop running; false when
    /// there is no such saga.</summary>
    public bool DiscardRefund(string sagaId)
    {
        if (_s.RefundSagas is not { } store || store.Get(sagaId) is not { } saga) return false;
        // An accepted saga must be finished, not dropped, and one with a running loop would be
        // written back by that loop.
        if (saga.RegistryAccepted || _refundsInFlight.ContainsKey(sagaId)) return false;
        // Unlike RemoveSaga, a store failure here reaches the caller.
        store.Remove(sagaId);
        return true;
    }

    /// <summary>A refund receipt's delivery line, read from the order's details within
    /// <see cref="MergedCanonTimeout"/>. Null for a refund without an order or without a fiscal residual,
    /// and when the read fails.</summary>
    private async Task<FiscalDeliveryLine?> RefundDeliveryLineAsync(Receipt refund, CancellationToken ct)
    {
        // Without an order or a positive fiscal residual there is no delivery line, so the read is
        // skipped.
        if (string.IsNullOrWhiteSpace(refund.OrderId) || PosReceiptIssuer.RefundFiscalResidualMinor(refund) <= 0)
            return null;
        try
        {
            // The linked source stops the read at the timeout or at the caller's cancellation,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(MergedCanonTimeout);
            return PosReceiptIssuer.RefundDeliveryOf(
                await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(refund.LocationId), refund.OrderId,
                    cts.Token),
                Texts.DeliveryLine);
        }
        // Only the caller's own cancellation propagates; the timeout and any failure give no line.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>A refund's provisional receipt row, built only from the saga's persisted fields so a
    /// resumed run derives the same row as the original one.</summary>
    private Receipt ProvisionalRefund(RefundSaga saga)
    {
        var actor = Actor();
        // Without an active actor the row still carries a cashier, with an empty id.
        var at = actor is { } a ? new CashierRef(a.Sub, a.Name) : new CashierRef("");
        // Item indexes must be unique; ToDictionary throws on a duplicate.
        var qty = saga.Items.ToDictionary(l => l.Idx, l => l.Qty);
        if (saga.Sale is { } sale)
            return ReceiptsMath.ProvisionalRefund(sale, qty, saga.Full, saga.HadPriorRefunds,
                saga.RefundOpId, ReceiptWire.Wire(saga.Method), saga.ShiftId, saga.Reason, saga.Audit,
                at, saga.CreatedAt);
        // No sale: the row carries the stored amount as a negative total.
        return new Receipt
        {
            Id = saga.RefundOpId, Type = "refund", LocationId = saga.LocationId,
            ShiftId = saga.ShiftId, Cashier = at, IssuedAt = saga.CreatedAt,
            Date = saga.CreatedAt.Length >= 10 ? saga.CreatedAt[..10] : saga.CreatedAt,
            Total = -saga.Amount, PayMethod = ReceiptWire.Wire(saga.Method),
            OriginalReceiptId = saga.OriginalReceiptId, Reason = saga.Reason, Audit = saga.Audit,
            Pending = true,
        };
    }

    /// <summary>Persist a saga and hand it back. A store failure is reported, never thrown.</summary>
    private RefundSaga PersistSaga(RefundSaga saga)
    {
        // A failed save is only reported; the saga is still returned, so the run continues on its
        // in-memory state.
        try { _s.RefundSagas?.Save(saga); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "refund saga write failed"); }
        return saga;
    }

    private void RemoveSaga(string id)
    {
        try { _s.RefundSagas?.Remove(id); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "refund saga remove failed"); }
    }

    public Task<Receipt> RecordBackfillReceiptAsync(RecordReceiptInput input, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Receipt, nameof(RecordBackfillReceiptAsync));
        return _receipts.RecordReceiptAsync(input, ct);
    }

    /// <summary>Appends an entry to the order's P.O.S. log, stamped with time, source, operator and
    /// station, and writes it together with the optional extra fields. An unreadable log fails the append.</summary>
    public async Task<SignalResult> AppendPosLogAsync(string domainFolder, string orderId, JsonObject entry,
        JsonObject? extra = null, CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Audit, nameof(AppendPosLogAsync)))
            return PosWriteGate.RefusedSignal;
        IReadOnlyList<JsonNode?> existing;
        try
        {
            var details = await _orders.FetchOrderDetailsAsync(domainFolder, orderId, ct);
            // Nodes are cloned because a JsonNode can belong to only one parent, and these go into
            // a new array.
            existing = [.. (details.PosLog ?? new JsonArray()).Select(n => n?.DeepClone())];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "pos log read failed");
            throw;
        }

        // The stamped fields are set first, so a key of the same name in the entry overrides them.
        var row = new JsonObject { ["at"] = NowIso(), ["source"] = "pos" };
        if (Actor() is { } actor)
        {
            var (sub, name, _) = actor;
            var by = new JsonObject { ["sub"] = sub };
            if (!string.IsNullOrWhiteSpace(name)) by["name"] = name;
            row["by"] = by;
        }
        row["station"] = _s.StationId;
        // Entry values are cloned so the caller's object keeps its nodes and the row can own the
        // copies.
        foreach (var (key, value) in entry) row[key] = value?.DeepClone();

        // The whole log is written back as the existing entries followed by this one row.
        var patch = new JsonObject { ["posLog"] = new JsonArray([.. existing, row]) };
        if (extra is not null)
        {
            // Extra fields are written after the log, so an extra "posLog" key would replace the
            // built log.
            foreach (var (key, value) in extra) patch[key] = value?.DeepClone();
        }
        return await _orders.Actions.UpdateOrderFieldsAsync(domainFolder, orderId, patch, ct);
    }

    /// <summary>The register's permissions, loaded once and cached; the default set when the host
    /// supplies no loader.</summary>
    public async Task<PosPermissionsConfig> LoadPosPermissionsAsync(CancellationToken ct = default)
    {
        // Once a load has completed, later calls never reach the loader again.
        if (_permissions is { } cached) return cached;
        var loaded = _s.Permissions is { } load ? await load(ct) : PosPermissions.Parse(null);
        _permissions = loaded;
        return loaded;
    }

    public Task<PinOperator?> VerifyPinAsync(string pin, CancellationToken ct = default)
        => _pins.VerifyPinAsync(pin, ct);

    public Task<PinOperator?> VerifyBadgeAsync(string badge, CancellationToken ct = default)
        => _pins.VerifyBadgeAsync(badge, ct);

    public Task SetStaffPinAsync(string targetSub, string pin, string managerTicket, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Staff, nameof(SetStaffPinAsync));
        return _pins.SetPinAsync(targetSub, pin, managerTicket, ct);
    }

    public Task SetStaffBadgeAsync(string targetSub, string badge, string managerTicket, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Staff, nameof(SetStaffBadgeAsync));
        return _pins.SetBadgeAsync(targetSub, badge, managerTicket, ct);
    }

    public void SetActiveOperator(PinOperator? op) => ActiveOperator.Value = op;

    public void StartExchange(string receiptId) => ExchangeForReceiptId.Value = receiptId;

    public Func<string, Task<ReceiptApproval>>? MoveApproval { get; set; }

    /// <summary>The lines of an order that can be moved elsewhere; an unreadable order gives no lines and
    /// the not-found block.</summary>
    public async Task<MoveSource> LoadMoveSourceAsync(OrderSummary o, CancellationToken ct = default)
    {
        JsonObject? canon;
        // A failed read is treated the same as an order that does not exist.
        try { canon = await _orders.FetchOrderCanonAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { canon = null; }
        // With no canon, nothing can be moved and the source is blocked as not found.
        if (canon is null) return new MoveSource(Array.Empty<MovableLine>(), MergeBlock.NotFound);
        return new MoveSource(LineTransfer.MovableLines(canon), LineTransfer.SourceBlock(canon));
    }

    public MoveTargets MoveTargetsFor(OrderSummary o) =>
        MoveTargetsLogic.Targets(o, _orders.Orders.Orders, _codeCache);
}
