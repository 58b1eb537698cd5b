using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Предзаказ по броне: открыть черновик под визитный заказ брони. Заказа нет — новый черновик с привязкой;
    /// есть открытый — дозаказ в него; пустой (отменённый) визит — следующий номер визита; оплаченный — отказ.
    /// </summary>
    public void OpenPreorder(Reservation r, TableCode table, string locationId)
    {
        // Without a known location the taking panel opens with an error, and no fetch starts.
        if (LocationFor(locationId) is null)
        {
            Taking.Value = new TakingUi { Active = true, Error = Texts.ErrorNoLocation };
            return;
        }
        Launch(async ct =>
        {
            string folder = _orders.OrderFolder(locationId);
            IReadOnlyList<OrderSummary> listed = _orders.Orders.Orders;
            // Up to six visit numbers are tried. A void visit moves on to the next one, so six
            // void visits end in PreorderOpenFailed.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                string id = ReservationPreorder.VisitOrderId(r.Id, attempt);
                OrderSummary? inList = listed.FirstOrDefault(x => string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase));
                OrderFile? order;
                // A failed fetch counts as no details, and the list entry is still consulted.
                // Cancellation is not caught.
                try { order = await _orders.FetchOrderDetailsAsync(folder, id, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { order = null; }
                // Only when neither the server nor the list knows this visit id is a new draft
                // bound to it.
                if (order is null && inList is null)
                { StartNewOrder(table, locationId, new PreorderContext(r, locationId, id)); return; }
                // Status from the fetched details wins over the list entry.
                string? status = order?.Status ?? inList?.Status;
                if (ReservationPreorder.Void(status))
                {
                    continue; // визит пустой — пробуем следующий номер визита.
                }
                if (ReservationPreorder.Settled(status, order?.PaymentStatus ?? inList?.PaymentStatus))
                { _orders.ShowFlash(Texts.PreorderAlreadyPaid); return; }
                // When the order is known only from its details, a summary is built from them.
                // Status defaults to "new", and the QR code falls back to the table id.
                inList ??= new OrderSummary(id, order?.OrderNumber ?? 0, locationId, status ?? "new",
                    order?.TotalAmount ?? 0, 0, order?.SessionStart, order?.UpdatedAt,
                    order?.QrCode ?? table?.Id, order?.QrCodeName, order?.Items.Count ?? 0, false,
                    [], _o.Locale, order?.OrderType);
                StartAddItems(inList, new PreorderContext(r, locationId, id));
                return;
            }
            _orders.ShowFlash(Texts.PreorderOpenFailed);
        });
    }

    /// <summary>
    /// Отпустить удержанные строки предзаказа: локально снять удержание и дату предзаказа, затем
    /// отправить состав на сервер. <paramref name="arrival"/> — вызов при посадке гостя (без сообщения «нечего отпускать»).
    /// </summary>
    public void ReleasePreorder(bool arrival = false)
    {
        TakingUi t = T;
        IReadOnlyList<string> ids = ReservationPreorder.ReleaseLineIds(t.SavedLines);
        int? course = ReservationPreorder.FirstHeldCourse(t.SavedLines);
        if (t.Preorder is null || t.TargetOrder is null || t.Location is null || ids.Count == 0 || course is null)
        { if (!arrival) _orders.ShowFlash(Texts.PreorderNothingToRelease); return; }
        HashSet<string> want = ids.ToHashSet(StringComparer.Ordinal);
        // This is read from the state captured before the update below sets ScheduledFor to null.
        // Reading it afterwards would always give false.
        bool clear = !string.IsNullOrWhiteSpace(t.ScheduledFor); // «на месте» — предзаказ уже не предзаказ: снять календарную дату.
        TakingUi before = t;
        // The local state is updated before the server call, so the UI shows the lines as released
        // at once. In draft mode only SentLines lose Held; otherwise only Lines do. The schedule
        // date is always dropped.
        Taking.Value = before with
        {
            Lines = before.DraftMode ? before.Lines : before.Lines.Select(l => ids.Contains(l.LineId) ? l with { Held = false } : l).ToArray(),
            SentLines = before.DraftMode ? before.SentLines.Select(l => ids.Contains(l.LineId) ? l with { Held = false } : l).ToArray() : before.SentLines,
            ScheduledFor = null,
        };
        Launch(async ct =>
        {
            string folder = _orders.OrderFolder(before.Location!.Id);
            bool released;
            // The held lines are released on the server once writer trust holds; the schedule
            // date is cleared with them when it was set.
            try
            {
                released = await _orders.EnsureWriterTrustAsync()
                    && (await _orders.Actions.UpdateOrderFieldsAsync(folder, before.TargetOrder!.OrderId,
                        ReservationPreorder.ReleasePayload(ids, clear), ct)).Success;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { released = false; }
            if (!released)
            {
                _orders.ShowFlash(Texts.PreorderReleaseFailed);
                return;
            }
            // An arrival release names no course; a manual one names the first held course.
            if (!arrival)
                _orders.ShowFlash(Texts.PreorderReleased.Replace("{n}", course.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Посадка брони: гость пришёл — удержанные строки его предзаказа отпускаются. Открытый черновик этой
    /// брони — через <see cref="ReleasePreorder"/>; иначе — обновлением визитного заказа на сервере.
    /// </summary>
    public void ReleasePreorderOnArrival(Reservation r, string locationId)
    {
        // The seated copy, not the incoming status, decides whether auto-release applies.
        Reservation seated = r with { Status = "seated" };
        TakingUi t = T;
        // An open draft for the same reservation gets the seated status in its context. The
        // release goes through ReleasePreorder with arrival set, so no "nothing to release"
        // message appears.
        if (t.Active && t.Preorder is { } ctxL && ctxL.Reservation.Id == r.Id)
        {
            Taking.Value = t with { Preorder = ctxL with { Reservation = seated } };
            if (t.TargetOrder is not null && ReservationPreorder.ShouldAutoRelease(seated, t.OrderType, t.SavedLines))
                ReleasePreorder(arrival: true);
            return;
        }
        OrderSummary? order = OpenVisitOrder(r.Id);
        if (order is null) return; // открытого визитного заказа брони нет.
        Launch(async ct =>
        {
            string folder = _orders.OrderFolder(locationId);
            OrderFile detailed;
            // If the order can't be fetched, the arrival release is dropped silently.
            try { detailed = await _orders.FetchOrderDetailsAsync(folder, order.OrderId, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return; }
            IReadOnlyList<TicketLine> lines = Ticket.FromOrder(detailed);
            string baseType = PosOrderTypes.BaseOf(detailed.OrderType ?? order.OrderType);
            if (!ReservationPreorder.ShouldAutoRelease(seated, baseType, lines)) return;
            IReadOnlyList<string> ids = ReservationPreorder.ReleaseLineIds(lines);
            bool clear = !string.IsNullOrWhiteSpace(detailed.DineIn?.ScheduledFor);
            bool released = false;
            try
            {
                // The fields are written only after writer trust succeeds. Any failure here shows
                // PreorderReleaseFailed.
                bool ok = await _orders.EnsureWriterTrustAsync();
                if (ok) ok = (await _orders.Actions.UpdateOrderFieldsAsync(folder, order.OrderId, ReservationPreorder.ReleasePayload(ids, clear), ct)).Success;
                released = ok;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { released = false; }
            // A blank guest name is shown as "—".
            _orders.ShowFlash(released
                ? Texts.PreorderReleasedOnArrival.Replace("{name}", string.IsNullOrWhiteSpace(r.Name) ? "—" : r.Name)
                : Texts.PreorderReleaseFailed);
        });
    }

    public PosQuickTileNames QuickTileNames => new(_o.Locale, _orders.Orders.MenuNames,
        id => MenuItem(id)?.Name);

    /// <summary>Тап быстрой плитки; задача отслеживается контроллером.</summary>
    public Task<PosQuickTileTap> ApplyQuickTileAsync(string tileId, int times = 1)
    {
        // The tap isn't cancellable from here. Track registers the task with the controller.
        Task<PosQuickTileTap> work = HandleQuickTileAsync(tileId, times, CancellationToken.None);
        Track(work);
        return work;
    }

    /// <summary>Страна, в которой чек несёт коды маркировки позиций.</summary>
    internal static bool RuCzInReceipt(string? country)
        => Garvora.Orders.RuSale.RuSaleGate.IsRuMarkingCountry(country);

    /// <summary>Отказ с просьбой отсканировать код маркировки позиции.</summary>
    internal string MarkScanRequiredTemplate
        => Texts.Text["PosScanMarkingRequired", "{name} — scan the marking (DataMatrix) code"];

    /// <summary>
    /// Отказ быстрого тапа по маркированной позиции: в стране с маркировкой — просьба сканировать код
    /// (весовой товар — отдельный отказ); в остальных — общий отказ продажи.
    /// </summary>
    internal string MarkingTapTemplate(string? country, bool soldByWeight = false)
        => RuCzInReceipt(country)
            ? (soldByWeight ? Texts.Text["PosMarkingWeighedRefused", "{name}: weighed goods with a Chestny ZNAK code can't be sold on this till yet — the code with the weight isn't read"] : MarkScanRequiredTemplate)
            : Texts.MarkingSaleRefused;

    /// <summary>Запомнить код маркировки строки заказа.</summary>
    internal void NoteLineMark(string? lineId, string markingCode)
    {
        if (string.IsNullOrWhiteSpace(lineId) || string.IsNullOrWhiteSpace(markingCode)) return;
        // A later mark for the same line replaces the earlier one.
        _lineMarks[lineId] = markingCode;
    }
    /// <summary>Код маркировки строки или null.</summary>
    internal string? LineMarkOf(string? lineId)
        => lineId is not null && _lineMarks.TryGetValue(lineId, out string? code) ? code : null;
    /// <summary>Снимок маркировок строк.</summary>
    internal IReadOnlyDictionary<string, string> LineMarksSnapshot() => new Dictionary<string, string>(_lineMarks, StringComparer.Ordinal);

    /// <summary>Позиции чека без кода (по одной штуке) получают запомненную маркировку своей строки.</summary>
    internal IReadOnlyList<ReceiptItemInput> WithLineMarks(IReadOnlyList<ReceiptItemInput> items)
    {
        if (_lineMarks.IsEmpty) return items;
        // Only single-unit items without their own code receive the remembered mark. One code
        // covers one unit, so multi-quantity items stay untouched.
        return items.Select(i => i.MarkingCode is null && i.Qty == 1 && LineMarkOf(i.LineId) is { } code ? i with { MarkingCode = code } : i).ToArray();
    }

    /// <summary>Код маркировки уже лежит в живой (не отменённой и не отклонённой) строке заказа или черновика.</summary>
    internal bool MarkAlreadyInTicket(string markingCode)
        => T.SentLines.Concat(T.Lines).Where(l => !IsDeadLine(l))
            .Any(l => string.Equals(l.MarkingCode ?? LineMarkOf(l.LineId), markingCode, StringComparison.Ordinal));

    /// <summary>
    /// Cancelled or rejected lines don't count, so a code from such a line can be scanned again.
    /// </summary>
    private static bool IsDeadLine(TicketLine l) => l.WorkflowStatus is "cancelled" or "rejected";

    internal string MarkingKktUnsupportedTemplate
        => Texts.Text["PosMarkingKktUnsupported", "{name}: the fiscal register doesn't accept marking codes — a Chestny ZNAK receipt can't be printed, the payment was not taken. A register in FFD 1.2 marking mode is needed."];

    internal string MarkingSplitRefusedTemplate
        => Texts.Text["PosMarkingSplitRefused", "{name}: a marked unit can't be split between payers — its code belongs to one unit. Assign it to one guest or pay the whole bill."];

    /// <summary>
    /// Отказ продажи маркированных позиций, если регистр не принимает коды маркировки. Признак регистра
    /// кэшируется на <see cref="MarkingCapsTtl"/>; неизвестный признак — не блокируем.
    /// </summary>
    internal async Task<string?> MarkingCapsRefusalAsync(string locationId, IReadOnlyCollection<string> markedNames, bool lanOnly, CancellationToken ct)
    {
        // With no marked items, the register isn't queried at all.
        if (markedNames.Count == 0) return null;
        bool? marking = null;
        // A cached flag is reused while it is younger than MarkingCapsTtl.
        if (_markingCaps.TryGetValue(locationId, out (bool Marking, DateTimeOffset At) cached)
            && _time.GetUtcNow() - cached.At < MarkingCapsTtl)
            marking = cached.Marking;
        else if (await MarkingCapsAsync(locationId, lanOnly, ct) is { } fetched)
        {
            marking = fetched.Marking;
            _markingCaps[locationId] = (fetched.Marking, _time.GetUtcNow());
        }
        // Only an explicit false blocks the sale. An unknown capability (null) or true lets it
        // through.
        if (marking != false) return null;
        // Names are de-duplicated and comma-joined, so two marked lines of the same product are
        // named once.
        return MarkingKktUnsupportedTemplate.Replace("{name}", string.Join(", ", markedNames.Distinct()), StringComparison.Ordinal);
    }
    private async Task<FiscalPayCaps?> MarkingCapsAsync(string locationId, bool lanOnly, CancellationToken ct)
    {
        if (!lanOnly) return await AdvanceCapsAsync(locationId, ct);
        // A LAN-only check without a configured LAN status gives an unknown capability.
        if (_s.Fiscal.LanStatus is not { } status) return null;
        try { return StoredValueWire.FiscalPayCapsOf(await status(locationId, ct)); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Заказ без деталей в стране с маркировкой: если среди его позиций есть такие, что нельзя продать тапом, — отказ.
    /// </summary>
    internal async Task<string?> NoDetailsCzRefusalAsync(OrderSummary o, CancellationToken ct)
    {
        if (!RuCzInReceipt(LocationFor(o.LocationId)?.Country) || o.ItemIds is not { Count: > 0 } ids) return null;
        InventoryIndex index = await _s.Products.InventoryIndexAsync(ct);
        // One item that can't be sold by tap refuses the whole order.
        return ids.Any(r => Garvora.Orders.RuSale.RuSaleGate.MarkingRefusesTap(r.Id, index.Ru, true))
            ? Texts.FlashActionFailed : null;
    }
    /// <summary>Имена штучных позиций с кодом маркировки.</summary>
    internal IReadOnlyList<string> MarkedNamesOf(IEnumerable<OrderItem> items)
        => items.Where(i => i.Quantity == 1 && LineMarkOf(i.LineId) is not null).Select(i => i.ItemName ?? i.ItemId).ToArray();
    /// <summary>
    /// The line's own marking code counts as well as a remembered one, and only lines of quantity 1
    /// are named.
    /// </summary>
    internal IReadOnlyList<string> MarkedNamesOf(IEnumerable<TicketLine> lines)
        => lines.Where(l => l.Quantity == 1 && (l.MarkingCode ?? LineMarkOf(l.LineId)) is not null).Select(l => l.Name).ToArray();

    /// <summary>Строка продажи с кодом маркировки строки.</summary>
    internal RuSaleLine RuLineOf(OrderItem i) => new(i.ItemId, i.VariantId, i.ItemName ?? i.ItemId);

    /// <summary>
    /// The line's own code is preferred over a remembered one.
    /// </summary>
    internal RuSaleLine RuLineOf(TicketLine l) => new(l.ItemId, l.VariantId, l.Name);

    /// <summary>
    /// Обработать скан: перехват хоста → разбор кода по индексу скана → марка ЕГАИС, отказ алкоголя,
    /// повтор кода маркировки, привязка кода к строке без кода → добавление строки в приём.
    /// </summary>
    public async Task<ScanFeedback> HandleScanAsync(string code, CancellationToken ct = default)
    {
        // A host intercept takes the scan first and skips all catalog handling.
        if (ScanIntercept?.Invoke(code) is { } mark) return mark;
        InventoryIndex cat = await _s.Products.InventoryIndexAsync(ct);
        InventoryIndex index = ScanIndexOf(cat);
        TakingUi t = T;
        ScanGates gates = ScanGatesBuilder.Build(t.Categories, t.Location, t.TargetOrder, null, _time) with { RuCzInReceipt = RuCzInReceipt(t.Location?.Country), RuEgaisInReceipt = RuEgaisInReceipt(t.Location?.Country) };
        ScanOutcome outcome = ScanDispatch.Dispatch(code, index, gates);
        // An EGAIS mark is attached before any refusal check and ends the scan.
        if (outcome is ScanOutcome.EgaisMarkScanned em) return AttachEgaisMark(em.Mark, cat.Ru);
        // The alcohol refusal is checked before the duplicate-code check, so a refused item never
        // reaches the ticket.
        ScanFeedback? remoteRefusal = AlcoholRemoteScanRefusal(outcome, cat.Ru, t);
        if (remoteRefusal is not null) return remoteRefusal;
        // Один код — одна единица: код, уже лежащий в заказе или черновике, повторно не добавляется.
        if (outcome is ScanOutcome.AddMarkedLine am && MarkAlreadyInTicket(am.MarkingCode))
            return new ScanFeedback(MarkScanRequiredTemplate.Replace("{name}", ScanProductName(am.Product), StringComparison.Ordinal), ScanTone.Error, false);
        // A code that fits an existing line without a code is attached to it instead of adding a
        // new line.
        if (outcome is ScanOutcome.AddMarkedLine am2 && AttachMarkToCodelessLine(am2) is { } attachedName)
            return new ScanFeedback(Texts.Text["PosScanAddedMarked", "{name} added (marked unit)"].Replace("{name}", attachedName, StringComparison.Ordinal), ScanTone.Ok, true);
        ApplyScanOutcome(outcome);
        return ScanFeedback.Of(outcome, Texts.Text, ScanProductName);
    }

    /// <summary>
    /// Отказ алкогольного скана в заказе, если продажа алкоголя по этому заказу не разрешена.
    /// </summary>
    private ScanFeedback? AlcoholRemoteScanRefusal(ScanOutcome outcome, Garvora.Orders.RuSale.RuSaleIndex ru, TakingUi t)
    {
        // This applies only to scans into an existing order in a marking country.
        if (t.TargetOrder is null || !Garvora.Orders.RuSale.RuSaleGate.IsRuMarkingCountry(t.Location?.Country)) return null;
        (string? itemId, string? variantId) = outcome switch
        {
            ScanOutcome.AddOrMergeLine add => (add.Ref.ItemId, add.Ref.VariantId),
            ScanOutcome.AddMarkedLine mark => (mark.Ref.ItemId, mark.Ref.VariantId),
            ScanOutcome.AddEgaisLine ega => (ega.Ref.ItemId, ega.Ref.VariantId),
            ScanOutcome.AddWeighedLine weighed => (Scan.BarcodeIndex.CatalogRefOf(weighed.Product).ItemId, Scan.BarcodeIndex.CatalogRefOf(weighed.Product).VariantId),
            _ => (null, null),
        };
        if (itemId is null || !Garvora.Orders.RuSale.AlcoholRemoteSale.Refuses(itemId, variantId, ru, true, Garvora.Orders.RuSale.AlcoholRemoteSale.Of(t.TargetOrder))) return null;
        string? name = ScanGatesBuilder.MenuItemOf(t.Categories, itemId)?.Name;
        // If the menu name is missing or blank, the item id is used.
        string itemName = name is { Length: > 0 } && !string.IsNullOrWhiteSpace(name) ? name : itemId;
        return new ScanFeedback(Texts.AlcoholRemoteRefused.Replace("{name}", itemName), ScanTone.Error, false);
    }

    /// <summary>Применить исход скана: добавить строку в приём.</summary>
    private void ApplyScanOutcome(ScanOutcome outcome)
    {
        switch (outcome)
        {
            // If the scanned item isn't in the current menu categories, no case matches and
            // nothing is added.
            case ScanOutcome.AddOrMergeLine add when ScanGatesBuilder.MenuItemOf(T.Categories, add.Ref.ItemId) is { } pick:
                AddLine(pick, EmptyVariants, [], 1, false, null, false, Scan.BarcodeIndex.ScanSkuOf(add.Product, add.Ref, pick.Name)); // вариант — из SKU скана.
                break;
            case ScanOutcome.AddMarkedLine am when ScanGatesBuilder.MenuItemOf(T.Categories, am.Ref.ItemId) is { } marked:
                // строка несёт код маркировки.
                AddLine(marked, EmptyVariants, [], 1, true, am.MarkingCode, false, Scan.BarcodeIndex.ScanSkuOf(am.Product, am.Ref, marked.Name)); break;
            case ScanOutcome.AddEgaisLine eg when ScanGatesBuilder.MenuItemOf(T.Categories, eg.Ref.ItemId) is { } egm:
                // The line ids are captured before adding, so the lines that AddLine creates can
                // be found and noted as EGAIS lines.
                HashSet<string> egmBefore = T.Lines.Select(l => l.LineId).ToHashSet(StringComparer.Ordinal);
                AddLine(egm, EmptyVariants, [], 1, true, null, false, Scan.BarcodeIndex.ScanSkuOf(eg.Product, eg.Ref, egm.Name));
                foreach (TicketLine l in T.Lines) if (!egmBefore.Contains(l.LineId)) NoteEgaisLine(l.LineId);
                break;
            case ScanOutcome.AddWeighedLine w when ScanGatesBuilder.MenuItemOf(T.Categories, w.Product.Id) is { } pick:
                // The quantity is the scanned weight in kilograms.
                AddLine(pick, EmptyVariants, [], w.QuantityKg, soldByWeight: true); break;
        }
    }

    /// <summary>
    /// Привязать штрихкод к позиции локально (живёт в памяти); индекс скана после этого пересобирается.
    /// </summary>
    public void ApplyBarcodeBind(string code, string itemId, bool bound)
    {
        // The code is trimmed, and an empty code or a blank item id is ignored.
        string normalized = code.Trim();
        if (normalized.Length == 0 || string.IsNullOrWhiteSpace(itemId)) return;
        // Dropping the cached source and index under the lock forces the next scan to rebuild them
        // with this binding. Binding the same code again replaces the earlier entry.
        lock (_boundLock) { _boundCodes[normalized] = new(itemId, bound); _scanSource = null; _scanIndex = null; }
    }
}
