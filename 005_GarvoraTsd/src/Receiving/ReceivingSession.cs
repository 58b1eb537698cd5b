using System.Text.Json.Nodes;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;

namespace Garvora.Tsd.Receiving;

/// <summary>State of the receiving page for one operation: the server's view,
/// the local lines and what the storekeeper is entering.</summary>
public sealed class ReceivingSession
{
    readonly ReceivingDeps _d;
    readonly Dictionary<string, BatchInput> _batches = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);

    /// Swaps chosen on this device on a pending page: arrived product -> ordered
    /// product.
    readonly Dictionary<string, string> _localSubstitutes = new(StringComparer.Ordinal);

    readonly HashSet<string> _notSubstitutes = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _lineWarehouses = new(StringComparer.Ordinal);

    /// Storages of the base's location, fetched from the server once: the goods
    /// can be put away right there, without closing the receipt.
    public IReadOnlyList<TsdWarehouse> Warehouses { get; private set; } = Array.Empty<TsdWarehouse>();

    public ReceivingSession(
        ReceivingDeps deps,
        string sessionId,
        PurchaseOrderBasis? po = null,
        IReadOnlyDictionary<string, double>? provisionalPlan = null,
        string? invoiceNumber = null,
        IReadOnlyList<PurchaseOrderBasis>? extras = null)
    {
        _d = deps;
        SessionId = sessionId;
        Po = po;
        Extras = extras ?? Array.Empty<PurchaseOrderBasis>();
        ProvisionalPlan = provisionalPlan;
        InvoiceNumber = invoiceNumber;
        // The client raises Changed for any operation; only changes to this session reach the
        // page.
        _d.Client.Changed += id =>
        {
            if (id == SessionId) Changed?.Invoke();
        };
    }

    public event Action? Changed;

    // null before the first line opens the operation.
    public string? SessionId { get; private set; }
    public PurchaseOrderBasis? Po { get; }

    /// POs scanned besides `Po`: the one receipt carries goods of all of them.
    public IReadOnlyList<PurchaseOrderBasis> Extras { get; }

    /// The plan on an invoice before the operation's info comes from the server.
    public IReadOnlyDictionary<string, double>? ProvisionalPlan { get; }
    public string? InvoiceNumber { get; }
    public ReceivingSessionInfo? Info { get; private set; }
    public ReceivingMessage? Message { get; private set; }
    public PendingBatch? PendingBatch { get; private set; }
    public PendingSubstitute? PendingSubstitute { get; private set; }

    /// Storage the goods arrived in. null -- the default, the warehouse is set
    /// on opening.
    public string? LineWarehouseId { get; private set; }
    public bool PacksMode { get; set; }
    public bool Posting { get; private set; }
    public bool ActBusy { get; private set; }
    public IReadOnlyDictionary<string, BatchInput> Batches => _batches;

    /// <summary>Storage of a line journalized from this device. null when it's
    /// the default one -- the warehouse of the scope.</summary>
    public string? LineWarehouseOf(string lineOpId)
        => _lineWarehouses.GetValueOrDefault(lineOpId);

    public string WarehouseName(string id)
        => Warehouses.FirstOrDefault(w => w.Id == id)?.Name ?? id;

    /// The PO reference of every line, in the order they were scanned, duplicates
    /// out: the one receipt can carry goods of several purchase orders.
    public IReadOnlyList<string> OrderIds
    {
        get
        {
            // Extras chosen on this device take priority. The server's list is used only when none
            // were passed in, such as on an operation reopened from its id.
            var rest = Extras.Count > 0
                ? Extras.Select(e => e.Id).ToList()
                : (Info?.ExtraPurchaseOrderIds ?? (IReadOnlyList<string>)Array.Empty<string>()).ToList();
            // The first order comes first, then the others. A repeated id is kept once, in the
            // position where it first appears. With a first order "A" and extras "B", "A", "C" the
            // result is "A", "B", "C".
            var all = (Info?.PurchaseOrderId ?? Po?.Id) is { } first ? rest.Prepend(first) : rest;
            return all.Distinct(StringComparer.Ordinal).ToList();
        }
    }

    /// Offline mirror of the lines: it accepts scans without a network.
    public TsdLocalSession? Session
        => SessionId is { } id ? _d.Client.Session(_d.Who, id) : null;

    public IReadOnlyList<TsdLocalLine> Lines
        => SessionId is { } id ? _d.Client.Lines(_d.Who, id) : Array.Empty<TsdLocalLine>();

    public TsdSettings Settings => _d.Settings();
    public bool AllowManualQty => Settings.AllowManualQty;
    public string OverPlanPolicy => Settings.String("receipt.overPlan", "warn");
    /// <summary>
    /// Server status first, then the local mirror. A session not opened yet reads as Open.
    /// </summary>
    public TsdSessionStatus Status => Info?.Status ?? Session?.StatusValue ?? TsdSessionStatus.Open;
    public bool Closed => TsdSessionStatuses.IsClosed(Status);

    /// The plan is hidden from whoever counts the goods (`receipt.blind`); the
    /// page follows the server's flag, the local settings until it is known.
    public bool Blind => Info?.Blind ?? Settings.ReceiptBlind;

    public IReadOnlyDictionary<string, double>? Plan => Info?.Plan ?? ProvisionalPlan;

    /// Totals of the operation: the server's ones plus the local lines. Swap
    /// totals are credited onto the ordered product.
    public OrderedQty Fact => ReceivingMath.WithSubstitutes(
        ReceivingMath.Fact(Info?.Summary.TotalsMap, Lines, Info?.AppliedLineOps ?? new HashSet<string>()),
        Substitutes);

    /// Swaps decided so far, the server's and the ones chosen on this device:
    /// ArrivedId -> PlannedId.
    public IReadOnlyDictionary<string, string> Substitutes
    {
        get
        {
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            // Local swaps are written second, so for the same arrived product the choice made on
            // this device overrides the server's.
            foreach (var (arrived, planned) in Info?.Substitutes ?? new Dictionary<string, string>())
                merged[arrived] = planned;
            foreach (var (arrived, planned) in _localSubstitutes)
                merged[arrived] = planned;
            return merged;
        }
    }

    public IReadOnlyList<string> SubstituteOptions => ReceivingMath.SubstituteOptions(Plan, Fact);
    public ReceivingProgress Progress => ReceivingMath.Progress(Plan, Fact);

    /// Basis of the operation: a PO, an invoice or none. Until the operation's
    /// info comes from the server, Po and InvoiceNumber tell.
    public string BasisType =>
        Po is not null || Info?.BasisType == "purchase-order" ? "purchase-order"
        : InvoiceNumber is not null || Info?.BasisType == "invoice" ? "invoice"
        : "none";

    /// <summary>
    /// An invoice without a number on either side yields an empty string rather than null, so the
    /// invoice heading still shows.
    /// </summary>
    public string? BasisArg => BasisType switch
    {
        "purchase-order" => Po?.SupplierName ?? Info?.PurchaseOrderId,
        "invoice" => InvoiceNumber ?? Info?.InvoiceId ?? "",
        _ => null,
    };

    /// Number of POs of the operation besides the first one.
    public int ExtraOrders => Extras.Count > 0 ? Extras.Count : Info?.ExtraPurchaseOrderIds?.Count ?? 0;

    /// Other storages of the same location where the goods can be put away
    /// (only a PO operation offers them).
    public IReadOnlyList<TsdWarehouse> OtherWarehouses
    {
        get
        {
            if (BasisType is not "purchase-order") return Array.Empty<TsdWarehouse>();
            // A base with no location id uses its own warehouse id as the location, which normally
            // leaves only other warehouses that share that id as their location.
            var place = _d.Who.LocationId ?? _d.Who.WarehouseId;
            return Warehouses.Where(w => w.Id != _d.Who.WarehouseId && w.LocationId == place).ToList();
        }
    }

    public void SetLineWarehouse(string? id)
    {
        LineWarehouseId = id;
        Changed?.Invoke();
    }

    /// Storages of the base's location: once, for the life of the session.
    /// Without a PO, without a network or without a source nothing is loaded.
    public async Task LoadWarehousesAsync()
    {
        // Nothing is fetched once a list is loaded. A successful result with no storages leaves
        // the count at zero, so the fetch is tried again next time.
        if (BasisType is not "purchase-order" || Warehouses.Count > 0 || !_d.Online()) return;
        if (_d.Warehouses is null) return;
        if (await _d.Warehouses().ConfigureAwait(false) is TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok)
        {
            Warehouses = ok.Value;
            Changed?.Invoke();
        }
    }

    /// Product name for the page: from the catalog, else from the PO lines,
    /// else the id itself.
    public string NameOf(string productId)
        => _names.TryGetValue(productId, out var cached)
            ? cached
            : _names[productId] = _d.Store.Product(_d.Scope, productId)?.Name
                ?? (Po is { } po ? Extras.Prepend(po) : Extras).SelectMany(o => o.Lines).FirstOrDefault(l => l.ProductId == productId)?.Name
                ?? productId;

    public void ClearMessage()
    {
        Message = null;
        Changed?.Invoke();
    }

    public void SetMessage(ReceivingMessage m)
    {
        Message = m;
        Changed?.Invoke();
    }

    public async Task RefreshAsync()
    {
        var id = SessionId;
        if (id is null || !_d.Online()) return;
        if (await _d.Backend.SessionAsync(id).ConfigureAwait(false) is TsdApiResult<ReceivingSessionInfo>.Ok info)
        {
            Info = info.Value;

            // Keep the server's summary locally.
            try { _d.Client.Remember(_d.Who, info.Value.Summary); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
            Changed?.Invoke();
        }

        await LoadWarehousesAsync().ConfigureAwait(false);
    }

    /// A scanner target: one event or a line typed onto the keyboard page.
    public Task ScanAsync(ScanEvent e, string typedQty = "1")
        => ScanAsync(e.Classify(_d.ClassifyOptions), typedQty);

    /// <summary>True when the scan used the entered quantity, `false`
    /// otherwise.</summary>
    public async Task<bool> ScanAsync(ScanClass c, string typedQty = "1")
    {
        if (Closed)
        {
            _d.Feedback(TsdScanEventClass.Blocked);
            return false;
        }

        // While a batch or swap page is waiting for an answer, new scans are ignored so the
        // pending draft is not lost or overtaken.
        if (PendingBatch is not null || PendingSubstitute is not null) return false;

        var input = new ReceivingScanInput(
            Plan: Plan,
            Fact: Fact,
            Blind: Blind,
            Lines: Lines,
            Batches: _batches,
            Po: Po,
            TypedQty: ReceivingScan.TypedQty(typedQty, AllowManualQty),
            PacksMode: PacksMode,
            SessionId: SessionId,
            Extras: Extras);

        try
        {
            var decision = await ReceivingScan.DecideAsync(c, _d.Store, _d.Scope, input, _d.Marking).ConfigureAwait(false);
            return await ApplyAsync(decision).ConfigureAwait(false);
        }
        catch (JournalWriteException ex)
        {
            // The journal could not be written.
            Fail(TsdScanEventClass.Blocked, new ReceivingMessage(ReceivingMessageKind.Journal, ex.Message, true));
            return false;
        }
    }

    async Task<bool> ApplyAsync(ReceivingDecision decision)
    {
        switch (decision)
        {
            case ReceivingDecision.Add a:
                Remember(a.Draft);
                await AddLineAsync(a.Draft).ConfigureAwait(false);
                return a.Draft.UsedTyped;
            case ReceivingDecision.AskBatch b:
                _d.Feedback(TsdScanEventClass.BatchRequired);
                PendingBatch = new PendingBatch(b.Draft, b.Prefill);
                Changed?.Invoke();
                return b.Draft.UsedTyped;
            case ReceivingDecision.UnknownCode u:
            {
                // Written with the code only: the product is resolved later.
                var id = await EnsureSessionAsync().ConfigureAwait(false);
                // The product id is null. The raw code is written both as the code and as the
                // name, so the line stays visible until the product is resolved.
                await _d.Client.AddLineAsync(_d.Who, id, null, u.Code, u.Qty, u.Code, null).ConfigureAwait(false);
                Fail(TsdScanEventClass.NotFound, new ReceivingMessage(ReceivingMessageKind.UnknownCode, u.Code, true));
                return u.UsedTyped;
            }
            case ReceivingDecision.Ambiguous d:
                Fail(TsdScanEventClass.Blocked,
                    new ReceivingMessage(ReceivingMessageKind.SeveralProducts, string.Join(", ", d.Products.Select(p => p.Name)), true));
                return false;
            case ReceivingDecision.DuplicateMarking:
                _d.Feedback(TsdScanEventClass.Duplicate);
                SetMessage(null);
                return false;
            case ReceivingDecision.MarkingRejected e:
                Fail(e.Event, new ReceivingMessage(ReceivingMessageKind.Text, e.Message, true));
                return false;
            case ReceivingDecision.BoxLater:
                Fail(TsdScanEventClass.Blocked, new ReceivingMessage(ReceivingMessageKind.BoxLater, null, true));
                return false;
            case ReceivingDecision.BoxNotExpanded:
                _d.Feedback(TsdScanEventClass.Blocked);
                return false;
            case ReceivingDecision.BoxRejected f:
                Fail(f.Event, f.Message is { } em ? new(ReceivingMessageKind.Text, em, true) : new(ReceivingMessageKind.UnknownCode, f.Sscc, true));
                return false;
            case ReceivingDecision.BoxUnknownProduct u:
                Fail(TsdScanEventClass.NotFound, new ReceivingMessage(ReceivingMessageKind.UnknownCode, u.Sscc, true));
                return false;
            case ReceivingDecision.OpenSession o:
                // The box belongs to another operation: the page switches to it.
                _d.OpenSession(o.SessionId);
                return false;
            case ReceivingDecision.NotProductCode:
                Fail(TsdScanEventClass.Blocked, new ReceivingMessage(ReceivingMessageKind.NotProductCode, null, true));
                return false;
            case ReceivingDecision.Closed:
                _d.Feedback(TsdScanEventClass.Blocked);
                return false;
            default:
                Fail(TsdScanEventClass.Blocked, new ReceivingMessage(ReceivingMessageKind.BadScan, null, true));
                return false;
        }
    }

    void Remember(ReceivingLineDraft d)
    {
        // An empty batch is not stored, so the last non-empty batch for the product stays as the
        // prefill.
        if (d.Batch is { IsEmpty: false } b) _batches[d.Product.Id] = b;
    }

    public async Task SaveBatchAsync(BatchInput batch)
    {
        if (PendingBatch is not { } p) return;
        // The saved batch becomes the prefill for later scans of the same product.
        _batches[p.Draft.Product.Id] = batch;
        PendingBatch = null;
        try { await AddLineAsync(p.Draft with { Batch = batch }).ConfigureAwait(false); }
        catch (JournalWriteException ex) { SetMessage(new ReceivingMessage(ReceivingMessageKind.Journal, ex.Message, true)); }
    }

    public void DismissBatch()
    {
        PendingBatch = null;
        Changed?.Invoke();
    }

    async Task<string> EnsureSessionAsync()
        => SessionId ??= await ReceivingLines.EnsureSessionAsync(_d.Client, _d.Who).ConfigureAwait(false);

    /// Choice on a pending page: the arrived item is this swap, or an item of
    /// its own right away. Written like a normal item, with `substitute-of` -
    /// the count moves onto the ordered product and the total balances.
    public async Task ChooseSubstituteAsync(string? planned)
    {
        if (PendingSubstitute is not { } p) return;
        PendingSubstitute = null;
        var product = p.Draft.Product;
        // Refusing a swap is remembered for the product, so later scans of it are written as
        // extras without asking again.
        if (planned is not null) _localSubstitutes[product.Id] = planned;
        else _notSubstitutes.Add(product.Id);

        try
        {
            // decided: true skips the swap prompt in AddLineAsync, which would otherwise bring the
            // same page straight back. The message is set only when the line was actually written
            // and a swap was chosen.
            if (await AddLineAsync(p.Draft with { SubstituteFor = planned }, decided: true).ConfigureAwait(false)
                && planned is not null)
                SetMessage(new ReceivingMessage(ReceivingMessageKind.SubstituteDone, product.Name, Planned: NameOf(planned)));
        }
        catch (JournalWriteException ex) { SetMessage(new ReceivingMessage(ReceivingMessageKind.Journal, ex.Message, true)); }
    }

    async Task<bool> AddLineAsync(ReceivingLineDraft draft, bool decided = false)
    {
        var d = draft with
        {
            SubstituteFor = draft.SubstituteFor ?? Substitutes.GetValueOrDefault(draft.Product.Id),
            TargetWarehouseId = LineWarehouseId,
        };

        if (ReceivingLines.Check(d, Plan, Fact, Blind, OverPlanPolicy) is not { } localEvent)
        {
            Fail(TsdScanEventClass.Blocked, new ReceivingMessage(ReceivingMessageKind.OverPlanScan, d.Product.Name, true));
            return false;
        }

        // Un-ordered: item or swap is the storekeeper's call (PO operations only).
        if (localEvent is LocalEvent.Extra && BasisType == "purchase-order" && !decided
            && !_notSubstitutes.Contains(d.Product.Id) && SubstituteOptions.Count > 0)
        {
            _d.Feedback(TsdScanEventClass.Extra);
            PendingSubstitute = new PendingSubstitute(d);
            Changed?.Invoke();

            return false;
        }

        // A notice with empty text gives only its sound or vibration. One with text also replaces
        // the message chosen below.
        if (d.Notice is { Text: "" } silent) _d.Feedback(silent.Event);
        var id = await EnsureSessionAsync().ConfigureAwait(false);
        var opId = await ReceivingLines.WriteAsync(_d.Client, _d.Who, id, d).ConfigureAwait(false);
        // Only a storage other than the base's own is remembered, so a null from LineWarehouseOf
        // means the default warehouse.
        if (d.TargetWarehouseId is { } stored && stored != _d.Who.WarehouseId) _lineWarehouses[opId] = stored;
        _names[d.Product.Id] = d.Product.Name;

        var fb = ReceivingLines.Feedback(d, localEvent, _d.Today?.Invoke());
        _d.Feedback(fb);
        Message = fb switch
        {
            TsdScanEventClass.Extra => new ReceivingMessage(ReceivingMessageKind.ExtraScan, d.Product.Name, true),
            TsdScanEventClass.OverPlan => new ReceivingMessage(ReceivingMessageKind.OverPlanScan, d.Product.Name, true),
            TsdScanEventClass.Expired => new ReceivingMessage(ReceivingMessageKind.BatchExpired, null, true),
            _ => null,
        };

        // A text notice takes precedence over the extra, over-plan or expired message set just
        // above.
        if (d.Notice is { Text.Length: > 0 } n)
        {
            _d.Feedback(n.Event);
            Message = new ReceivingMessage(ReceivingMessageKind.Text, n.Text, true);
        }

        Changed?.Invoke();
        return true;
    }

    void Fail(TsdScanEventClass cls, ReceivingMessage m)
    {
        _d.Feedback(cls);
        SetMessage(m);
    }

    public async Task UndoAsync()
    {
        var id = SessionId;
        if (id is not null) await _d.Client.UndoLastAsync(_d.Who, id).ConfigureAwait(false);
    }

    public async Task SubmitAsync()
    {
        var id = SessionId;
        if (id is not null) await _d.Client.SubmitAsync(_d.Who, id).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    public async Task ReopenAsync()
    {
        var id = SessionId;
        if (id is not null) await _d.Client.ReopenAsync(_d.Who, id).ConfigureAwait(false);
        // Clearing Info makes the status, plan and blind flag fall back to the local session and
        // settings until the next refresh.
        Info = null;
        Changed?.Invoke();
    }

    public async Task CancelAsync()
    {
        var id = SessionId;
        if (id is not null) await _d.Client.CancelAsync(_d.Who, id).ConfigureAwait(false);
    }

    // ---- Posting ----

    /// Posts the operation and waits until the server has applied it.
    /// `Message` is the result: the coverage of the operation's POs after
    /// posting, or why the posting failed.
    public async Task PostAsync()
    {
        if (Session is not { } session) return;
        Posting = true;
        Changed?.Invoke();

        AwaitOutcome? outcome;
        try
        {
            // Post with the server's latest rev: the last read's, or the local one when the
            // server's answers since then carried a later one.
            var rev = Math.Max(Info?.Summary.Rev ?? 0, session.Rev);
            outcome = await _d.Post(session with { Rev = rev }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            outcome = null;
        }

        // Posting is reset on every path before the message is set, so the page never stays stuck
        // in the posting state.
        Posting = false;
        Message = outcome switch
        {
            AwaitOutcome.Applied => null,
            AwaitOutcome.Rejected r => new ReceivingMessage(ReceivingMessageKind.PostFailed, r.Code, true),
            AwaitOutcome.Pending => new ReceivingMessage(ReceivingMessageKind.PostNeedsNetwork, null, true),
            _ => new ReceivingMessage(ReceivingMessageKind.PostFailed, outcome?.ToString() ?? "?", true),
        };
        if (outcome is AwaitOutcome.Applied)
        {
            // The refresh runs first so that OrderIds can also take the order list from the
            // server's info.
            await RefreshAsync().ConfigureAwait(false);

            // Coverage of every PO of the operation, not only the first one.
            if (await PoOutcomeAsync(OrderIds).ConfigureAwait(false) is { } coverage) Message = coverage;
            else Message = new ReceivingMessage(ReceivingMessageKind.Posted);
        }

        Changed?.Invoke();
    }

    /// Coverage of the operation's POs once it has been posted: an order no
    /// longer among the open bases is fully received.
    async Task<ReceivingMessage?> PoOutcomeAsync(IReadOnlyList<string> orderIds)
    {
        if (orderIds.Count == 0) return null;
        if (await _d.Backend.BasesAsync().ConfigureAwait(false) is not TsdApiResult<ReceivingBases>.Ok bases)
            return null;
        // For one order: if it is no longer among the open bases it was fully received; otherwise
        // the lines left are shown, formatted with the invariant culture.
        if (orderIds.Count == 1)
        {
            var p = bases.Value.PurchaseOrders.FirstOrDefault(o => o.Id == orderIds[0]);
            return p is null
                ? new ReceivingMessage(ReceivingMessageKind.PoReceivedFull)
                : new ReceivingMessage(ReceivingMessageKind.PoReceivedPartial, p.LinesLeft.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The order details come from the bases passed in on this device; OrderIds may also hold
        // ids known only from the server.
        var orders = (Po is not null ? Extras.Prepend(Po) : Extras).ToList();
        return new ReceivingMessage(ReceivingMessageKind.PoOrders,
            Orders: ReceivingMath.OrderOutcomes(orderIds, orders, bases.Value.PurchaseOrders));
    }
    // ---- Discrepancy act ----

    /// The act is available once the operation's plan is known, the operation is
    /// on the server and a network client is there to carry it.
    public bool CanAct
        => Plan is not null && SessionId is not null && _d.Online()
            && Status is not (TsdSessionStatus.Open or TsdSessionStatus.Cancelled);

    /// The operation's act as a PDF; null when it can't be made (no plan /
    /// server error) -- the reason goes to the Message.
    public async Task<DiscrepancyActPdf?> ActAsync()
    {
        if (SessionId is not { } id) return null;
        ActBusy = true;
        Changed?.Invoke();
        // ActBusy frames the call so the page can show progress. On failure, SetMessage raises
        // Changed, so both paths end with the page notified.
        var result = await _d.Backend.ActAsync(id).ConfigureAwait(false);
        ActBusy = false;
        if (result is TsdApiResult<DiscrepancyActPdf>.Ok ok)
        {
            Changed?.Invoke();
            return ok.Value;
        }

        // A missing plan on the server gets its own message kind; every other failure carries the
        // reason text.
        SetMessage(result is TsdApiResult<DiscrepancyActPdf>.Failed { Code: "act_no_plan" }
            ? new ReceivingMessage(ReceivingMessageKind.ActNoPlan)
            : new ReceivingMessage(ReceivingMessageKind.ActFailed, TsdApiReason.Of(result)));

        return null;
    }

    public static async Task<ReceivingSession?> OpenPurchaseOrderAsync(ReceivingDeps d, PurchaseOrderBasis po, IReadOnlyList<PurchaseOrderBasis>? extras = null)
    {
        // The other orders ride with the first open. Up to ten orders all in all.
        var more = (extras ?? Array.Empty<PurchaseOrderBasis>()).Where(o => o.Id != po.Id).Take(9).ToList();
        var basis = new JsonObject
        {
            ["type"] = "purchase-order",
            ["purchaseOrderId"] = po.Id,
        };
        if (more.Count > 0)
            basis["extraPurchaseOrderIds"] = new JsonArray(more.Select(o => (JsonNode?)o.Id).ToArray());

        var id = await d.Client.OpenAsync(d.Who, TsdOperationKind.Receipt, basis).ConfigureAwait(false);

        // Until the server's info arrives, the plan is the merge of all the orders that rode with
        // the open, not only the first one.
        return new ReceivingSession(d, id, po, ReceivingMath.MergedPlan(more.Prepend(po)), extras: more);
    }

    /// The operation is opened with the invoice's plan at once: it is the plan
    /// the totals are counted from.
    public static async Task<ReceivingSession?> OpenInvoiceAsync(ReceivingDeps d, InvoiceResult result, IReadOnlyList<(string ProductId, double Qty)> plan, string? photoKey, string recognitionId)
    {
        // The operation is keyed by the invoice number; the recognition id is
        // the fallback when the number is missing.
        var invoiceId = result.DocNumber ?? recognitionId;
        var basis = new JsonObject
        {
            ["type"] = "invoice",
            ["invoiceId"] = invoiceId.Length > 200 ? invoiceId[..200] : invoiceId,
        };
        if (photoKey is not null) basis["photoKey"] = photoKey;

        var id = await d.Client.OpenAsync(d.Who, TsdOperationKind.Receipt, basis, plan: InvoicePlan.PlanJson(plan)).ConfigureAwait(false);
        return new ReceivingSession(d, id, invoiceNumber: result.DocNumber, provisionalPlan: new OrderedQty(plan.Select(p => new KeyValuePair<string, double>(p.ProductId, p.Qty))));
    }
}
