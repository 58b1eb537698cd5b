/*
 * Gathers order-side operations: payment status lookups that decide which online QR parts get the
 * point of sale's own receipt, a per-order cache of fresh online parts merged into loaded files, a
 * TTL cache of demo zone checks, a resumable refund without receipt, and kitchen rush and reprint
 * handling. The refund carries a NoReceiptProgress record so a caller can pass it back and repeat
 * only unfinished steps. Failed optional lookups are reported and a fallback value is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    public async Task<JsonObject> PaymentStatusesAsync(string locationId, CancellationToken ct = default)
    {
        var fetch = _s.PaymentStatuses;
        // Null when no status fetcher is configured.
        return fetch != null ? await fetch(locationId, ct) : null;
    }

    internal async Task<IReadOnlySet<string>> OwnReceiptOnlinePartIdsAsync(
        string locationId, IReadOnlyList<OrderPartialPayment> partials, CancellationToken ct)
    {
        // Null partials or no online parts give an empty set without any lookup.
        if (!(partials ?? Array.Empty<OrderPartialPayment>()).Any(QrPay.IsOnlinePart))
            return new HashSet<string>();
        var country = LocationFor(locationId)?.Country;
        var yookassa = false;
        // Statuses are fetched only outside KZ and only when online parts need them; a failure is
        // reported and leaves the provider flag false.
        if (!string.Equals(country, "KZ", StringComparison.OrdinalIgnoreCase)
            && QrPay.OnlinePartsNeedStatuses(partials))
        {
            try { yookassa = QrPayFlow.YookassaProviderReceipt(await PaymentStatusesAsync(locationId, ct)); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { _o.OnError?.Invoke(ex, "qr pay: payment statuses for receipt"); }
        }
        return QrPay.OwnReceiptOnlinePartIds(partials, country, yookassa);
    }

    private void NoteFreshOnlineParts(string orderId, OrderFile fresh)
    {
        if (fresh == null || string.IsNullOrEmpty(orderId)) return;
        // Lowercasing makes the cache key independent of the id's case.
        var key = orderId.ToLowerInvariant();
        var online = (fresh.PosPayment?.Partials ?? new List<OrderPartialPayment>())
            .Where(p => QrPay.IsOnlinePart(p) && p.Id != null)
            .ToList();
        if (online.Count > 0)
        {
            _freshOnlineParts[key] = online;
            return;
        }
        // An order whose file has no online parts with an id loses its entry.
        _freshOnlineParts.TryRemove(key, out _);
    }

    private OrderFile WithFreshOnlineParts(OrderFile file, string key)
    {
        if (!_freshOnlineParts.TryGetValue(key, out var fresh) || fresh.Count == 0) return file;
        var payment = file.PosPayment ?? new OrderPosPayment();
        var have = (payment.Partials ?? new List<OrderPartialPayment>())
            .Where(p => p.Id != null)
            .Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);
        // If every fresh part id is already present the file is returned as is; otherwise a copy
        // gets the partials merged by QrPay.MergePartials.
        if (fresh.All(p => have.Contains(p.Id))) return file;
        return file with
        {
            PosPayment = payment with { Partials = QrPay.MergePartials(payment.Partials, fresh).ToList() },
        };
    }

    private async Task<bool> DemoZoneAsync(string slug, string brand, CancellationToken ct)
    {
        if (!QrPayFlow.DemoZoneLive(brand)) return false;
        var profile = _s.PublicProfile;
        if (profile == null || string.IsNullOrWhiteSpace(slug)) return false;
        var code = slug.Trim().ToUpperInvariant();
        // Example: brand "Demo" and slug " ab1 " give key "demo:AB1".
        var key = brand.ToLowerInvariant() + ":" + code;
        if (_demoZone.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.Item2 <= DemoZoneTtl)
            return cached.Item1;
        try
        {
            var demo = QrPayFlow.IsDemoZoneProfile(await profile(code, ct));
            _demoZone[key] = (demo, DateTime.UtcNow);
            return demo;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _o.OnError?.Invoke(ex, "qr pay: public profile (demo zone)");
            // On failure the last cached answer is used even past its TTL; with none, the zone is
            // not demo.
            return _demoZone.TryGetValue(key, out var stale) && stale.Item1;
        }
    }

    public async Task<NoReceiptRefundOutcome> RefundWithoutReceiptAsync(
        NoReceiptRefundRequest req, NoReceiptProgress progress = null, CancellationToken ct = default)
    {
        var form = req.Form;
        // A null progress starts a fresh refund: the write gate is checked, the receipt body is
        // recorded, and cash and fiscal operation ids are derived from one base so retries reuse
        // them.
        if (progress == null)
        {
            PosWriteGate.Current.Ensure(PosWritePoint.Refund, "RefundWithoutReceiptAsync");
            // A missing or empty OpBase is replaced by a UUIDv7 from the current time.
            var opBase = form.OpBase is { Length: > 0 } given
                ? given
                : Uuid7.Generate(_time.GetUtcNow().ToUnixTimeMilliseconds());
            var opId = "rfn_" + opBase;
            var recorded = await _receipts.RecordReceiptBodyAsync(
                RefundNoReceipt.Body(req.LocationId, opId, form, req.ShiftId, req.Audit), ct);
            progress = new NoReceiptProgress(recorded, RefundSaga.DerivedOperationId(opBase, "nrcash"),
                "refund-" + opId, false, form.Method != default, false);
        }

        var refund = progress.Refund;
        // The total may be negative; its absolute value is recorded and paid out.
        var amount = Math.Abs(refund.Total);

        // Each step runs only while its flag is unset and sets it on success, so passing the
        // returned progress back repeats just the failed steps.
        if (!progress.RiskRecorded)
        {
            var given = req.Approval;
            var approval = given == null
                ? null
                : new Garvora.Orders.Taking.ReceiptApproval { BySub = given.BySub, ByName = given.ByName };
            RecordRisk("refund", req.LocationId, amount, req.RiskDetail, refund.OrderId, refund.OrderNumber,
                refund.Id, MoneyApproval(approval), 0d, form.Reason.Trim(), null);
            progress = progress with { RiskRecorded = true };
        }

        if (!progress.CashDone)
        {
            try
            {
                await AddShiftMovementAsync(req.LocationId, req.ShiftId, CashMovementType.PayOut, amount,
                    Texts.Refund + " #" + refund.Number.ToString(CultureInfo.InvariantCulture),
                    progress.CashOpId, ct, null);
                progress = progress with { CashDone = true };
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A failed pay-out leaves CashDone false; the fiscal step still runs.
                _o.OnError?.Invoke(ex, "refund without receipt pay_out failed");
            }
        }

        FiscalOutcome fiscal = null;
        if (!progress.FiscalDone)
        {
            var (lines, adjustment) = PosReceiptIssuer.RefundFiscalLines(refund, Texts.FiscalServiceLine, null);
            // No fiscal lines means nothing to print, so the step counts as done.
            if (lines.Count == 0)
            {
                progress = progress with { FiscalDone = true };
            }
            else
            {
                try
                {
                    fiscal = await _issuer.FiscalRefundAsync(req.LocationId, progress.FiscalOpId, lines,
                        form.Method == default ? "cash" : "card", adjustment, 20000, ct, null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A thrown error becomes a failed outcome carrying its message.
                    fiscal = new FiscalOutcome(false, false, ex.Message, null, null);
                }
                // Skipped counts as settled unless it went via cloud while a LAN sale path exists
                // and no cloud fiscal is configured; then, as on failure, FiscalDone stays false.
                if (fiscal.Ok
                    || fiscal.Skipped && (fiscal.Via != "cloud" || _s.Fiscal.LanSale == null || _s.Fiscal.Cloud != null))
                {
                    progress = progress with { FiscalDone = true };
                }
                else
                {
                    _o.OnError?.Invoke(new InvalidOperationException(fiscal.Error ?? "fiscal refund failed"),
                        "fiscal refund without receipt not settled");
                }
            }
        }
        // fiscal is null when that step was already done or had no lines.
        return new NoReceiptRefundOutcome(progress, fiscal);
    }

    public Task<InventoryIndex> RefundInventoryIndexAsync(CancellationToken ct = default) =>
        _s.Products.InventoryIndexAsync(ct);

    /// <summary>
    /// Null request gives null; a blank email becomes null, others are trimmed.
    /// </summary>
    private static StoreCreditState StoreCreditStateOf(StoreCreditRequest r) =>
        r == null
            ? null
            : new StoreCreditState
            {
                PayMode = r.PayMode,
                Email = string.IsNullOrWhiteSpace(r.Email) ? null : r.Email.Trim(),
                SaleNumber = r.SaleNumber,
                Lang = r.Lang,
            };

    public void ToggleKitchenRush()
    {
        var t = T;
        if (t == null || !t.Active || t.Submitting) return;
        SetTaking(x => x with { KitchenRush = !x.KitchenRush });
    }

    private void ApplyKitchenFromOrder(OrderFile file)
    {
        // The rush flag rides the order's wire fields (kitchenRush), which the order model keeps untyped.
        Taking.Value = PosKitchenRush.Loaded(T, file.UnknownFields?.GetValueOrDefault("kitchenRush") is { ValueKind: System.Text.Json.JsonValueKind.True });
        // Keys the remembered reprint by the file's order id, else the targeted order's id, else
        // an empty string.
        _kitchenReprintSeen = (file.OrderId ?? T.TargetOrder?.OrderId ?? "",
                               Coursing.KitchenReprintOf(file.KitchenReprint));
    }

    public async Task<LifecycleResult> RepeatTicketToKitchenAsync(CancellationToken ct = default)
    {
        var t = T;
        if (PosKitchenReprint.WhyOff(t) != default || t.TargetOrder is not { } target)
            return new LifecycleResult(LifecycleOutcome.Nothing, null);

        if (_s.IsOnline() && !await _orders.EnsureWriterTrustAsync())
            return new LifecycleResult(LifecycleOutcome.NoAccess, _orders.NoStaffAccessText);

        var folder = _orders.OrderFolder(target.LocationId);
        // The remembered reprint counts only if it belongs to this order, compared
        // case-insensitively.
        var prev = _kitchenReprintSeen is { } seen
                   && string.Equals(seen.Item1, target.OrderId, StringComparison.OrdinalIgnoreCase)
            ? seen.Item2
            : null;

        if (_s.IsOnline())
        {
            try
            {
                var file = await _orders.FetchOrderDetailsAsync(folder, target.OrderId, ct);
                if (file != null)
                {
                    var canon = Coursing.KitchenReprintOf(file.KitchenReprint);
                    // The server value wins unless missing or lower: local N 3 with server N 2
                    // keeps local; server N 3 or 4 replaces it.
                    prev = canon == null || canon.N < (prev?.N ?? 0) ? prev : canon;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "kitchen reprint canon read failed");
            }
        }

        var next = Coursing.NextKitchenReprint(prev, Actor()?.Item2, _time.GetUtcNow().ToUnixTimeMilliseconds());
        SignalResult result;
        try
        {
            result = await _orders.Actions.RepeatToKitchenAsync(folder, target.OrderId, next, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "kitchen reprint failed");
            return new LifecycleResult(LifecycleOutcome.Failed, ex.Message);
        }
        if (!result.Success)
            return new LifecycleResult(LifecycleOutcome.Failed, SyncErrorText(result.Error));

        // Only a successful send updates the remembered reprint, so a failed one is retried from
        // the same base.
        _kitchenReprintSeen = (target.OrderId, next);
        return new LifecycleResult(
            result.DeliveryStatus == "pending" ? LifecycleOutcome.Queued : LifecycleOutcome.Done, null);
    }
}
