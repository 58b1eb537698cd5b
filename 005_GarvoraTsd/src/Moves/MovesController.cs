/*
 * Drives a stock-move form (transfer out, transfer in, write-off, return) on top of a session
 * journal reached through the deps' client and a move store. The controller holds only draft state
 * (setup, reason choice, typed quantity, pending photo, message) and derives rows, plan,
 * discrepancy and photo needs by re-reading journal lines and store metadata on each access.
 * StartAsync subscribes to client and store change events and relays them as Changed; Dispose
 * unsubscribes. A scan goes through OnScanAsync, code resolution and the FEFO check to
 * AddProductAsync, which either writes a line into a lazily opened session or parks it as a
 * pending photo that PhotoCapturedAsync or PhotoSkippedAsync settles. FinishAsync submits the
 * session and then posts it when online.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd.Batches;
using Garvora.Tsd.Lookup;

namespace Garvora.Tsd.Moves;

/// The stock-move form's controller. The session journal is the source of truth:
/// the controller keeps only draft UI state (qty text, setup, message) and re-reads the
/// rest on every change event, so it works offline as well as online.
public sealed class MovesController : System.IDisposable
{
    /// <summary>
    /// Tolerance for double quantities: a row counts as non-empty only above 1e-9, and a scan is
    /// over plan only when it exceeds the planned total by more than this.
    /// </summary>
    const double Eps = 1e-9;

    /// <summary>
    /// The four operation kinds this form handles; FinishLabel and Ready treat write-off and return
    /// alike as the default case.
    /// </summary>
    public static IReadOnlyList<TsdOperationKind> Kinds { get; } =
        new[] { TsdOperationKind.TransferOut, TsdOperationKind.TransferIn, TsdOperationKind.Writeoff, TsdOperationKind.Return };

    readonly MovesDeps _d;
    string _sessionId;
    /// <summary>
    /// Product records cached by id with ordinal keys, filled from the snapshot by Rows and
    /// ProductOf and directly from scan matches; nothing here removes entries, and keys the
    /// snapshot does not know are not cached.
    /// </summary>
    readonly Dictionary<string, TsdProduct> _products = new(System.StringComparer.Ordinal);
    /// <summary>
    /// The empty setup: no counterpart, supplier or receipt, and NoReceipt false; ResetSetup
    /// restores this same value.
    /// </summary>
    MovesSetup _setup = new(null, null, null, false);
    MovesNote _message;
    string _customReason;
    WriteoffReason _reason;
    string _accountReasonId;
    /// <summary>
    /// While set, OnScanAsync blocks every scan; AddProductAsync and RequestPhotoFor set it, and
    /// PhotoCapturedAsync and PhotoSkippedAsync clear it before doing their work.
    /// </summary>
    PendingPhoto _pendingPhoto;
    /// <summary>
    /// _started keeps StartAsync from subscribing twice; Dispose clears it so the form can start
    /// again.
    /// </summary>
    bool _busy, _started;
    /// <summary>
    /// The in-flight session-open task, shared by concurrent EnsureSessionAsync callers so that
    /// several quick scans open one session rather than several.
    /// </summary>
    Task<string> _opening;

    public MovesController(MovesDeps deps)
    {
        _d = deps;
        // A resumed form starts with the given session id; a new form starts with null and gets
        // its id from OpenSessionAsync or PickIncomingAsync.
        _sessionId = deps.SessionId;
        // The outbox gets its upload targets by reading "sessions/photo" with the warehouse and
        // session id it passes in.
        Outbox = new PhotoOutbox(deps.Store,
            (wh, sid) => deps.Read("sessions/photo", PhotoOutbox.PresignBody(wh, sid)),
            deps.Uploader, deps.Clock);
        // When resuming a session that has stored meta, the reason choices are restored from it; a
        // reason id WriteoffReasons.ById does not map falls back to the enum's default value.
        var meta = Meta;
        if (meta != null)
        {
            _reason = WriteoffReasons.ById(meta.ReasonId) ?? default;
            _customReason = meta.CustomReason;
            _accountReasonId = meta.AccountReasonId;
        }
    }

    public event System.Action Changed;
    public PhotoOutbox Outbox { get; }

    public TsdOperationKind Kind => _d.Kind;
    public TsdSessionClient.Who Who => _d.Who;
    public string SessionId => _sessionId;
    public MovesSetup Setup => _setup;
    public MovesState StoreState => _d.Store.State;
    /// <summary>
    /// Read from the store on every access, so it reflects patches made by SetReason and the others
    /// at once.
    /// </summary>
    public MoveSessionMeta Meta => _d.Store.Meta(_sessionId);
    public TsdLocalSession Session => _sessionId == null ? null : _d.Client.Session(_d.Who, _sessionId);
    public IReadOnlyList<TsdLocalLine> Lines => _sessionId == null ? System.Array.Empty<TsdLocalLine>() : _d.Client.Lines(_d.Who, _sessionId);
    /// <summary>
    /// Without device meta, settings are built from null, so every setting read through them falls
    /// back to its default.
    /// </summary>
    public TsdSettings Settings => _d.Meta()?.Settings ?? new TsdSettings(null);
    public bool Online => _d.Online();
    public bool Busy => _busy;
    public PendingPhoto PendingPhoto => _pendingPhoto;

    public WriteoffReason Reason => _reason;
    public string CustomReason => _customReason ?? "";
    public IReadOnlyList<AccountWriteoffReason> AccountReasons => AccountWriteoffReason.Parse(Settings);

    /// <summary>
    /// The stored id is matched against the list parsed from the current settings on each read; an
    /// id the settings no longer carry gives null, and the line reason falls back to the plain
    /// reason.
    /// </summary>
    public AccountWriteoffReason AccountReason =>
        _accountReasonId is { } id ? AccountReasons.FirstOrDefault(a => a.Id == id) : null;

    /// Whether the typed quantity is taken for the next scan.
    public bool AllowManualQty => Settings.AllowManualQty;

    /// <summary>
    /// Precedence: the session meta's plan, then, before any session exists, the chosen return
    /// receipt's lines, else an empty plan.
    /// </summary>
    public IReadOnlyList<PlanLine> Plan => Meta?.PlanList ?? _setup.Receipt?.Lines ?? System.Array.Empty<PlanLine>();

    public IReadOnlyList<MoveRow> Rows
    {
        get
        {
            // Lines is read once so the name cache and the rows are built from the same journal
            // state.
            var lines = Lines;
            // Names are fetched for every product in the lines and the plan before the rows are
            // built, so the name lookup below is only a dictionary hit.
            foreach (var key in lines.Select(l => l.ProductId).Concat(Plan.Select(p => p.ProductId)))
                if (key != null && !_products.ContainsKey(key))
                {
                    var p = _d.Snapshot.Product(_d.Scope, key);
                    if (p != null) _products[key] = p;
                }
            return MovesModel.Rows(lines, Plan, id => _products.TryGetValue(id, out var p) ? p.Name : null);
        }
    }

    /// <summary>
    /// With no session yet, the form behaves as an open session.
    /// </summary>
    public TsdSessionStatus Status => Session?.StatusValue ?? TsdSessionStatus.Open;
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
    /// <summary>
    /// Receiving is blind only while the session is still open and the setting asks for it; once
    /// submitted, the counts show.
    /// </summary>
    public bool Blind => Kind == TsdOperationKind.TransferIn && Settings.ReceiptBlind && Status == TsdSessionStatus.Open;
    /// <summary>
    /// Without the setting the threshold is 0, which PhotoNeeded and PhotoNeededFor receive as is.
    /// </summary>
    public double PhotoThreshold => Settings.Number("writeoff.photoRequiredAboveMinor", 0d);

    /// Queued photo lines of this session on this device.
    public IReadOnlyList<PhotoItem> MyOutbox =>
        StoreState.OutboxList.Where(i => i.Identity == _d.Who.Identity && i.SessionId == _sessionId).ToList();

    /// Lines with a saved photo, the one in the outbox waiting for delivery included.
    public IReadOnlySet<string> WithPhoto =>
        (Meta?.PhotoSet ?? new HashSet<string>()).Concat(MyOutbox.Select(i => i.ProductId)).ToHashSet(System.StringComparer.Ordinal);

    /// <summary>
    /// Only write-offs carry photos, so every other kind reports none needed.
    /// </summary>
    public IReadOnlyList<string> NeedPhoto =>
        Kind == TsdOperationKind.Writeoff
            ? MovesModel.PhotoNeeded(Rows, PhotoThreshold, PriceOf, WithPhoto)
            : System.Array.Empty<string>();

    /// <summary>
    /// True only before a session exists and while setup is missing; transfer-in with no session is
    /// always true, since Ready refuses it until an incoming transfer is picked.
    /// </summary>
    public bool NeedsStep => _sessionId == null && !Ready(Kind, null, _setup);

    /// The status note; an offline or pending note turns into the posted note once the session is posted.
    public MovesNote Message =>
        Status == TsdSessionStatus.Posted && _message?.Kind is MovesNoteKind.PostNeedsNetwork or MovesNoteKind.SubmittedOffline
            ? PostedNote()
            : _message;

    /// <summary>
    /// A submitted session's button posts; otherwise the label follows the kind, with write-off and
    /// return both using Submit.
    /// </summary>
    public MovesFinishLabel FinishLabel =>
        Status == TsdSessionStatus.Submitted
            ? MovesFinishLabel.Post
            : Kind switch
            {
                TsdOperationKind.TransferOut => MovesFinishLabel.Send,
                TsdOperationKind.TransferIn => MovesFinishLabel.Accept,
                _ => MovesFinishLabel.Submit
            };

    public bool CanFinish
    {
        get
        {
            // Photos still required or still queued for this session both hold back finishing, so
            // a session is not posted with undelivered photos.
            var pendingPhoto = NeedPhoto.Count > 0 || MyOutbox.Count > 0;
            // An open session can be submitted offline, but a submitted one needs the network to
            // post; at least one row must have a quantity above Eps.
            return _sessionId != null && !Closed && Rows.Any(r => r.Qty > Eps) && !pendingPhoto
                && (Status == TsdSessionStatus.Open || Online);
        }
    }

    /// <summary>
    /// Only an open receiving session asks for confirmation, since accepting also ends blind
    /// counting.
    /// </summary>
    public bool NeedsAcceptConfirm => Kind == TsdOperationKind.TransferIn && Status == TsdSessionStatus.Open;

    /// The difference between the move and its plan.
    public Discrepancy CurrentDiscrepancy => MovesModel.DiscrepancyOf(Rows, Plan);

    /// Expired lots the device knows of, with the product records the form shows.
    public IReadOnlyList<(LotHint Lot, TsdProduct Product)> ExpiredHints
    {
        get
        {
            var list = new List<(LotHint, TsdProduct)>();
            // Lots from the device meta's lot JSON are judged against the clock; hints whose
            // product the catalogue does not know are left out of the list.
            foreach (var h in MovesModel.ExpiredLots(_d.Meta()?.LotsJson, _d.Clock()))
            {
                var p = ProductOf(h.ProductId);
                if (p != null) list.Add((h, p));
            }
            return list;
        }
    }

    public TsdProduct ProductOf(string id)
    {
        // Cache hit first; otherwise the snapshot is asked and a found record is cached for later
        // calls.
        if (_products.TryGetValue(id, out var p)) return p;
        var found = _d.Snapshot.Product(_d.Scope, id);
        if (found != null) _products[id] = found;
        return found;
    }

    /// The product's name, or the key without its leading '?' when the catalogue doesn't know it.
    public string NameOf(string key) => ProductOf(key)?.Name ?? key.TrimStart('?');

    /// <summary>
    /// A null id gives null, and an id not in the loaded warehouse list is shown as the id itself.
    /// </summary>
    public string WarehouseName(string id) =>
        id == null ? null : StoreState.WarehouseList.FirstOrDefault(w => w.Id == id)?.Name ?? id;

    /// Subscribes and, for a new write-off, writes the batches handed off to it.
    public async Task StartAsync()
    {
        if (_started) return;
        _started = true;
        _d.Client.Changed += OnSessionChanged;
        _d.Store.Changed += OnStoreChanged;
        // Only a fresh write-off form (no session id handed in) takes batch handoffs; resumed
        // sessions and other kinds just subscribe.
        if (Kind != TsdOperationKind.Writeoff || _d.SessionId != null) return;
        var handoff = Garvora.Tsd.Batches.BatchHandoff.Take(_d.Scope);
        if (handoff == null) return;
        // Handed-off batches are written off as expired, and the account reason is cleared so
        // LineReason returns Expired's wire form rather than an account base.
        _reason = WriteoffReason.Expired;
        _accountReasonId = null;
        try
        {
            var n = 0;
            foreach (var b in handoff)
            {
                var p = ProductOf(b.ProductId);
                // Batches whose product the catalogue does not know are skipped and not counted.
                if (p == null) continue;
                // The session opens on the first known product, so a handoff with only unknown
                // products opens none and reports a count of 0.
                var sid = await EnsureSessionAsync().ConfigureAwait(false);
                await _d.Client.AddLineAsync(_d.Who, sid, p.Id, null, b.Qty, p.Name, p.Unit, null,
                    MovesModel.LineExtra(LineReason(WriteoffReason.Expired), MovesModel.BatchJson(b.LotCode, b.Expiry))).ConfigureAwait(false);
                n++;
            }
            _d.Feedback(TsdScanEventClass.Ok);
            // The note carries the number of written lines, e.g. three known batches give "3".
            _message = new MovesNote(MovesNoteKind.HandedOff, false, n.ToString(CultureInfo.InvariantCulture));
        }
        catch (JournalWriteException ex) { _d.Feedback(TsdScanEventClass.Blocked); _message = new MovesNote(MovesNoteKind.Raw, true, ex.Message); }
        Raise();
    }

    void OnSessionChanged(string id)
    {
        // The client raises changes for every session; only this form's session matters here.
        if (id != _sessionId) return;
        Raise();
        // A journal change while online also starts a background flush of this session's queued
        // photos, without awaiting it.
        if (Online && MyOutbox.Count > 0) _ = FlushPhotosQuietAsync();
    }
    void OnStoreChanged(MovesState _) => Raise();

    void Raise() => Changed?.Invoke();

    /// Unsubscribes; a later StartAsync subscribes again, so a screen that is unloaded and loaded
    /// again keeps following its session.
    public void Dispose()
    {
        _d.Client.Changed -= OnSessionChanged;
        _d.Store.Changed -= OnStoreChanged;
        // Clearing the flag lets a later StartAsync subscribe again.
        _started = false;
    }

    /// <summary>
    /// A transfer cannot go to the operator's own warehouse, so it is left out.
    /// </summary>
    public IReadOnlyList<TsdWarehouse> Destinations => StoreState.WarehouseList.Where(w => w.Id != _d.Who.WarehouseId).ToList();

    /// <summary>
    /// Incoming transfers are stored per receiving warehouse; a warehouse with none loaded gets an
    /// empty list.
    /// </summary>
    public IReadOnlyList<IncomingTransfer> Incoming =>
        StoreState.IncomingMap.TryGetValue(_d.Who.WarehouseId, out var l) ? l : System.Array.Empty<IncomingTransfer>();

    public ReturnBases ReturnBases =>
        StoreState.ReturnBasesMap.TryGetValue(_d.Who.WarehouseId, out var b) ? b : ReturnBases.Empty;

    public async Task LoadWarehousesAsync()
    {
        var r = await _d.Warehouses().ConfigureAwait(false);
        // Any non-Ok answer leaves the stored warehouse list as it was.
        if (r is TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok)
            _d.Store.Update(st => st with { Warehouses = ok.Value });
    }

    public async Task<bool> LoadIncomingAsync()
    {
        // Warehouse names are loaded first when the list is empty, so incoming transfers can show
        // their source by name.
        if (StoreState.WarehouseList.Count == 0) await LoadWarehousesAsync().ConfigureAwait(false);
        var r = await _d.Read("moves/incoming", new JsonObject { ["warehouseId"] = _d.Who.WarehouseId }).ConfigureAwait(false);
        // On a failed read the stored list is kept and the caller learns of the failure from
        // false.
        if (r is not TsdApiResult<JsonObject>.Ok ok) return false;
        var list = IncomingTransfer.ParseResponse(ok.Value);
        // Only this warehouse's entry in the map is replaced; other warehouses' lists stay.
        _d.Store.Update(st => st with { Incoming = MovesStore.With(st.IncomingMap, _d.Who.WarehouseId, list) });
        return true;
    }

    /// Return bases for this warehouse, kept in the store when the server answers.
    public async Task LoadReturnBasesAsync()
    {
        var r = await _d.Read("moves/return-bases", new JsonObject { ["warehouseId"] = _d.Who.WarehouseId }).ConfigureAwait(false);
        // A failed read leaves the stored bases unchanged.
        if (r is TsdApiResult<JsonObject>.Ok ok)
            _d.Store.Update(st => st with { ReturnBasesBy = MovesStore.With(st.ReturnBasesMap, _d.Who.WarehouseId, ReturnBases.Parse(ok.Value)) });
    }

    /// <summary>
    /// Setup is read by OpenSessionAsync, so changing it after the session exists does not touch
    /// that session's meta.
    /// </summary>
    public void PickDestination(TsdWarehouse w) { _setup = _setup with { Counterpart = w }; Raise(); }

    /// <summary>
    /// Choosing a supplier without a receipt sets NoReceipt true; with a receipt, its lines become
    /// the plan until a session exists.
    /// </summary>
    public void PickSupplier(SupplierRef supplier, ReturnReceipt receipt)
    { _setup = _setup with { Supplier = supplier, Receipt = receipt, NoReceipt = receipt == null }; Raise(); }

    public void ResetSetup() { _setup = new MovesSetup(null, null, null, false); Raise(); }

    /// Opens (or resumes) the receiving session of an incoming transfer and marks the transfer open in the list.
    public async Task PickIncomingAsync(IncomingTransfer t)
    {
        // A transfer already being received resumes its recorded session; one in that state
        // without a session id, or one not yet started, opens a new transfer-in session carrying
        // the transfer's context.
        var sid = t.State == IncomingState.Receiving
            ? t.ReceivedSessionId ?? await _d.Client.OpenAsync(_d.Who, TsdOperationKind.TransferIn,
                new JsonObject { ["type"] = "transfer", ["transferId"] = t.TransferId, ["fromWarehouseId"] = t.FromWarehouseId }).ConfigureAwait(false)
            : await _d.Client.OpenAsync(_d.Who, TsdOperationKind.TransferIn,
                new JsonObject { ["type"] = "transfer", ["transferId"] = t.TransferId, ["fromWarehouseId"] = t.FromWarehouseId }).ConfigureAwait(false);
        var id = sid;
        // The meta keeps the transfer's lines as the plan along with its source warehouse and
        // transfer id, so Plan and discrepancy work for this session.
        _d.Store.PutMeta(new MoveSessionMeta(id, t.Lines, t.FromWarehouseId, t.TransferId));
        // Entries for this transfer that have no session yet are marked open with the new id in
        // every warehouse's list; entries already tied to a session are left as they are.
        _d.Store.Update(st => st with {
            Incoming = st.IncomingMap.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<IncomingTransfer>)kv.Value
                .Select(x => x.TransferId == t.TransferId && x.ReceivedSessionId == null
                    ? x with { ReceivedSessionId = id, ReceivedStatus = "open" } : x).ToList(), System.StringComparer.Ordinal)
        });
        // The id is set after the meta is written, so Plan reads the transfer's lines as soon as
        // the session becomes current.
        _sessionId = id;
        Raise();
    }

    public void SetReason(WriteoffReason r)
    {
        // A new base reason drops the account reason, since an account reason is tied to the
        // reason it was picked under.
        _reason = r; _accountReasonId = null;
        // With a session, the choice is also stored in its meta so the constructor restores it
        // when the form is reopened.
        if (_sessionId is { } id) _d.Store.PatchMeta(id, m => m with
        {
            ReasonId = WriteoffReasons.Id(r),
            AccountReasonId = null
        });
        Raise();
    }

    public void SetAccountReason(AccountWriteoffReason a)
    {
        // Stored in the meta as well when a session exists, so a resumed form keeps it.
        _accountReasonId = a.Id;
        if (_sessionId is { } id) _d.Store.PatchMeta(id, m => m with { AccountReasonId = a.Id });
        Raise();
    }

    public void SetCustomReason(string text)
    {
        // The text is cut to its first 60 characters, e.g. a 75-character note keeps characters 0
        // to 59.
        _customReason = text.Length > 60 ? text[..60] : text;
        if (_sessionId is { } id) _d.Store.PatchMeta(id, m => m with { CustomReason = _customReason });
        Raise();
    }

    /// Null outside write-offs; the account reason's base when it applies to the reason, else the reason's wire form.
    string LineReason(WriteoffReason? r = default) =>
        Kind != TsdOperationKind.Writeoff ? null
        : (r ?? _reason) == _reason && AccountReason is { } account ? account.Base
        : WriteoffReasons.Wire(r ?? _reason, _customReason);

    /// The account reason's id goes only with the form's current reason.
    string LineReasonId(WriteoffReason? r = default) =>
        Kind != TsdOperationKind.Writeoff || (r ?? _reason) != _reason ? null : AccountReason?.Id;

    public async Task OnScanAsync(ScanEvent e)
    {
        // Scans are refused while the session is closed, while setup is missing, and while a photo
        // decision is pending.
        if (Closed || !Ready(Kind, _sessionId, _setup) || _pendingPhoto != null)
        {
            _d.Feedback(TsdScanEventClass.Blocked);
            return;
        }
        var cls = e.Classify(CodeResolver.OptionsFor(_d.Meta()?.Settings));
        try
        {
            switch (CodeResolver.Resolve(_d.Snapshot, _d.Scope, cls))
            {
                case CodeMatch.Product m:
                    // A marking code already in the session on balance is a duplicate and writes
                    // nothing.
                    if (m.MarkingCode is { } mk && NetHasCode(Lines, mk)) { _d.Feedback(TsdScanEventClass.Duplicate); break; }
                    // An incomplete marking only gives a warning signal; the scan still goes on.
                    if (m.Scan.Incomplete == true) _d.Feedback(TsdScanEventClass.MarkingIncomplete);
                    // A marked piece is always one item; otherwise the code's own quantity wins,
                    // and only without it is the typed quantity taken and reset.
                    var qty = m.MarkingCode == null ? m.Qty ?? TakeQty() : 1d;
                    // Receiving lines carry no batch; the other kinds keep the scanned lot and
                    // expiry.
                    var batch = Kind == TsdOperationKind.TransferIn ? null : MovesModel.BatchJson(m.Scan.Lot, m.Scan.Expiry);
                    var verdict = FefoGuard.Check(Kind, m.Item.Id, m.Scan.Lot, m.Scan.Expiry, _d.Meta(), _d.Clock());
                    var hint = FefoGuard.Hint(verdict);
                    // A blocking verdict writes nothing and leaves the FEFO note as the message.
                    if (verdict.Blocks)
                    {
                        _d.Feedback(verdict.Event ?? TsdScanEventClass.Blocked);
                        _message = new MovesNote(MovesNoteKind.Fefo, Error: true, Fefo: hint);
                        break;
                    }
                    // The matched record is cached so Rows and ProductOf need no snapshot read for
                    // it.
                    _products[m.Item.Id] = m.Item;
                    await AddProductAsync(m.Item, qty, m.MarkingCode is { } c ? new[] { c } : System.Array.Empty<string>(), batch).ConfigureAwait(false);
                    // A non-blocking hint replaces the message AddProductAsync set; warning hints
                    // are shown with the error flag.
                    if (hint != null)
                    {
                        if (verdict.Event is { } sev) _d.Feedback(sev);
                        _message = new MovesNote(MovesNoteKind.Fefo, Error: hint.Warning, Fefo: hint);
                    }
                    break;
                case CodeMatch.Unknown u:
                    {
                        // Unknown codes are still written, with no product id and the code as the
                        // name, so the counted quantity is not lost.
                        var sid = await EnsureSessionAsync().ConfigureAwait(false);
                        await _d.Client.AddLineAsync(_d.Who, sid, null, u.Code, TakeQty(), u.Code, null, null,
                            MovesModel.LineExtra(LineReason(), null, null, LineReasonId())).ConfigureAwait(false);
                        _d.Feedback(TsdScanEventClass.NotFound);
                        _message = new MovesNote(MovesNoteKind.UnknownCode, Error: true, Arg: u.Code);
                        break;
                    }
                // Nothing is written when a code matches several products; the note lists their
                // names, comma-separated.
                case CodeMatch.Ambiguous a:
                    _d.Feedback(TsdScanEventClass.Blocked);
                    _message = new MovesNote(MovesNoteKind.SeveralProducts, Error: true, Arg: string.Join(", ", a.Products.Select(p => p.Name)));
                    break;
                // Codes recognised as labels are refused.
                case CodeMatch.Label:
                    _d.Feedback(TsdScanEventClass.Blocked);
                    _message = new MovesNote(MovesNoteKind.NotProductCode, Error: true);
                    break;
                // Any other resolution is a bad scan and writes nothing.
                default:
                    _d.Feedback(TsdScanEventClass.Blocked);
                    _message = new MovesNote(MovesNoteKind.BadScan, Error: true);
                    break;
            }
        }
        catch (JournalWriteException ex) { _d.Feedback(TsdScanEventClass.Blocked); _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        finally { Raise(); }
    }

    /// Writes off an expired lot from a hint row: its known quantity, else one piece.
    public async Task WriteOffHintAsync(LotHint hint, TsdProduct p)
    {
        try
        {
            // A positive known lot quantity is used, else 1; the reason is forced to Expired, so
            // the account reason id goes along only when the form's reason is Expired too.
            await AddProductAsync(p, hint.Qty is > 0 ? hint.Qty.Value : 1, System.Array.Empty<string>(),
                MovesModel.BatchJson(hint.LotCode, hint.Expiry), WriteoffReason.Expired).ConfigureAwait(false);
        }
        catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        Raise();
    }

    public async Task UndoLastAsync()
    {
        // Before any session exists there is nothing to undo.
        if (_sessionId == null) return;
        try { await _d.Client.UndoLastAsync(_d.Who, _sessionId).ConfigureAwait(false); }
        catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        Raise();
    }

    double TakeQty()
    {
        var q = 1d;
        // A comma is read as a decimal point, so "2,5" gives 2.5; zero, negative, non-finite or
        // unparsable text, or manual quantity turned off, leaves 1.
        if (AllowManualQty && double.TryParse(QtyText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 && double.IsFinite(v)) q = v;
        // The text is reset on every call, so a typed quantity applies to a single scan.
        QtyText = "1";
        return q;
    }

    public string QtyText { get; set; } = "1";

    async Task<string> EnsureSessionAsync()
    {
        // Once the id is known, no open is attempted.
        if (_sessionId != null) return _sessionId;
        // The first caller starts the open; concurrent callers await the same task.
        var t = _opening ??= OpenSessionAsync();
        try { return await t.ConfigureAwait(false); }
        catch
        {
            // The stored task is cleared only if it is still this one, so the next call can retry;
            // the failure still reaches the caller.
            if (_opening == t) _opening = null;
            throw;
        }
    }

    async Task<string> OpenSessionAsync()
    {
        // Only a return to a chosen supplier sends a context, naming the supplier and, when a
        // receipt was picked, its purchase order.
        var context = Kind == TsdOperationKind.Return && _setup.Supplier is { } s
            ? new JsonObject { ["type"] = "supplier", ["supplierId"] = s.Id, ["purchaseOrderId"] = _setup.Receipt?.PurchaseOrderId }
            : null;
        // The chosen destination, if any, goes to the client as the counterpart warehouse.
        var id = await _d.Client.OpenAsync(_d.Who, Kind, context, counterpartWarehouseId: _setup.Counterpart?.Id).ConfigureAwait(false);
        // The meta is written straight after opening with the setup, the reason id, the custom
        // reason only when it is not blank, and the account reason id.
        _d.Store.PutMeta(new MoveSessionMeta(id, _setup.Receipt?.Lines ?? System.Array.Empty<PlanLine>(), _setup.Counterpart?.Id, null,
            _setup.Supplier?.Id, _setup.Supplier?.Name, _setup.Receipt?.PurchaseOrderId,
            WriteoffReasons.Id(_reason), string.IsNullOrWhiteSpace(_customReason) ? null : _customReason,
            AccountReasonId: AccountReason?.Id));
        _sessionId = id;
        return id;
    }

    TsdScanEventClass PlanEvent(string productId, double add, IReadOnlyList<MoveRow> rows)
    {
        var plan = Plan;
        // Without a plan every scan counts as fine.
        if (plan.Count == 0) return TsdScanEventClass.Ok;
        // Several plan lines for one product are summed.
        var planned = plan.Where(p => p.ProductId == productId).Sum(p => p.Qty);
        // A product with no planned quantity is extra to the plan.
        if (planned <= 0) return TsdScanEventClass.Extra;
        var have = rows.FirstOrDefault(r => r.ProductId == productId)?.Qty ?? 0d;
        // Example: planned 10 and 8 counted; adding 3 gives 11, over plan, while adding 2 gives
        // exactly 10, which is fine.
        return have + add > planned + Eps ? TsdScanEventClass.OverPlan : TsdScanEventClass.Ok;
    }

    async Task AddProductAsync(TsdProduct p, double qty, IReadOnlyList<string> codes, JsonObject batch,
        WriteoffReason? r = default(WriteoffReason?))
    {
        // Rows are taken before the write, so the photo check and PlanEvent judge the scan against
        // the earlier state.
        var rows = Rows; // before the write
        // A write-off that needs a photo writes nothing yet: one line with a fresh id is parked as
        // a pending photo, and no session is opened until the photo is taken or skipped.
        if (Kind == TsdOperationKind.Writeoff &&
            MovesModel.PhotoNeededFor(p.Id, qty, rows, PhotoThreshold, p.Price, WithPhoto))
        {
            _pendingPhoto = new PendingPhoto(p, new[]
            {
                new PhotoLine(Uuid7.Generate(_d.Clock()), qty, codes, LineReason(r ?? _reason),
                    batch?.ToJsonString(), true, LineReasonId(r ?? _reason))
            }, false);
            return;
        }
        var sid = await EnsureSessionAsync().ConfigureAwait(false);
        // The signal is computed from the pre-write rows and played only after the write succeeds.
        var ev = PlanEvent(p.Id, qty, rows);
        await _d.Client.AddLineAsync(_d.Who, sid, p.Id, null, qty, p.Name, p.Unit, codes,
            MovesModel.LineExtra(LineReason(r ?? _reason), batch, null, LineReasonId(r ?? _reason))).ConfigureAwait(false);
        _d.Feedback(ev);
        // Rows are re-read after the write; a receiving scan of an unplanned product shows
        // NotInPlan, and any other successful scan clears the message.
        _message = PlanEvent(p.Id, 0, Rows) == TsdScanEventClass.Extra && Kind == TsdOperationKind.TransferIn
            ? new MovesNote(MovesNoteKind.NotInPlan, Error: true) : null;
    }

    double? PriceOf(string id) => ProductOf(id)?.Price;

    /// Operator-initiated remediation for a line written off without a photo.
    public void RequestPhotoFor(MoveRow row)
    {
        // Rows without a product id, or with one the catalogue does not know, are ignored.
        if (row.ProductId is not { } pid || ProductOf(pid) is not { } p) return;
        // The remediation uses the form's current reason; AttachPhoto gives null when nothing is
        // left on balance, leaving no photo pending.
        _pendingPhoto = AttachPhoto(Lines, p, LineReason(), _d.Clock(), LineReasonId());
        Raise();
    }

    /// Only the writeoff kind carries photos.
    public bool CanAttachPhoto(MoveRow r) =>
        Kind == TsdOperationKind.Writeoff && !Closed && r.ProductId is { } && r.Qty > Eps && !WithPhoto.Contains(r.ProductId);

    // --- photos ------------------------------------------------------------

    public async Task PhotoCapturedAsync(byte[] jpeg)
    {
        // The pending request is cleared before any await, so a second capture call returns
        // without enqueuing again.
        var pp = _pendingPhoto;
        if (pp == null) return;
        _pendingPhoto = null;
        try
        {
            // The session opens here when the parked line was the form's first.
            var sid = await EnsureSessionAsync().ConfigureAwait(false);
            Outbox.Enqueue(_d.Who, sid, pp.Product.Id, pp.Product.Name, pp.Product.Unit, jpeg, pp.Lines);
            _d.Feedback(TsdScanEventClass.Ok);
            // When online the outbox is flushed at once; the errors FlushPhotosQuietAsync swallows
            // leave the message untouched.
            if (Online) await FlushPhotosQuietAsync().ConfigureAwait(false);
        }
        catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        Raise();
    }

    public async Task PhotoSkippedAsync()
    {
        var pp = _pendingPhoto;
        if (pp == null) return;
        _pendingPhoto = null;
        // An attach request keeps the lines already written;
        // otherwise the scanned line is written without a photo.
        if (!pp.Attach)
        {
            try
            {
                var sid = await EnsureSessionAsync().ConfigureAwait(false);
                // A non-attach request comes from AddProductAsync, which parks exactly one line.
                var l = pp.Lines[0];
                // The batch was stored as a JSON string and is parsed back to an object for the
                // line extra.
                await _d.Client.AddLineAsync(_d.Who, sid, pp.Product.Id, null, l.QtyDelta, pp.Product.Name, pp.Product.Unit, l.CodeList,
                    MovesModel.LineExtra(l.Reason, TsdJson.ParseObject(l.BatchJson), null, l.WriteoffReasonId)).ConfigureAwait(false);
                _d.Feedback(TsdScanEventClass.Ok);
            }
            catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        }
        Raise();
    }

    // --- forgetting undelivered photos ---------------------------------------

    public void DropPhoto(string itemId) => Outbox.Drop(itemId);

    public async Task FlushPhotosQuietAsync()
    {
        // Only journal, I/O and HTTP errors are swallowed; any other exception reaches the caller.
        try { await Outbox.FlushAsync(_d.Who, _d.Client).ConfigureAwait(false); }
        catch (System.Exception ex) when (ex is JournalWriteException or System.IO.IOException or System.Net.Http.HttpRequestException) { }
    }

    /// Photo-later: take the written-off quantity back out and write it off again, both lines
    /// going with the photo.
    public static PendingPhoto AttachPhoto(IReadOnlyList<TsdLocalLine> lines, TsdProduct p, string reason, long nowMs,
        string reasonId = null)
    {
        // Rejected lines are left out, so only lines still in force count.
        var active = lines.Where(l => l.ProductId == p.Id && l.State != "rejected").ToList();
        var total = active.Sum(l => l.QtyDelta);
        if (total <= Eps) return null; // nothing left to attach a photo to
        // The last marking code among added lines is the piece the photo goes with.
        var code = active.Where(l => l.QtyDelta > 0).SelectMany(l => l.Codes).LastOrDefault();
        // Example: lines +3, +2 and -1 without codes net 4, giving -4 and +4; with a marking code
        // the pair is -1 and +1.
        var q = code != null ? 1 : MovesModel.Round(total); // a marked piece counts as one item
        // The re-add's id is generated from one millisecond later than the reversal's.
        return new PendingPhoto(p, new[]
        {
            new PhotoLine(Uuid7.Generate(nowMs), -q, code is { } ? new[] { code } : System.Array.Empty<string>(), reason,
                null, false, reasonId),
            new PhotoLine(Uuid7.Generate(nowMs + 1), q, code is { } ? new[] { code } : System.Array.Empty<string>(), reason,
                null, true, reasonId)
        }, true);
    }

    // --- finish: submit (+ post) -------------------------------------------

    MovesNote PostedNote() => Kind switch
    {
        TsdOperationKind.TransferOut => new MovesNote(MovesNoteKind.Sent),
        TsdOperationKind.TransferIn => new MovesNote(MovesNoteKind.Accepted),
        _ => new MovesNote(MovesNoteKind.Posted)
    };

    public async Task FinishAsync()
    {
        // Without a session there is nothing to finish.
        if (_sessionId is not { } id) return;
        // Busy is raised before the first await so the form shows it while submitting and posting.
        _busy = true; Raise();
        try
        {
            // Only an open session is submitted; an already submitted one goes straight to
            // posting, which retries a post that did not go through.
            if (Status == TsdSessionStatus.Open) await _d.Client.SubmitAsync(_d.Who, id).ConfigureAwait(false);
            var s = Session;
            // If the client no longer has the session, nothing more is done.
            if (s == null) return;
            // Offline, the session stays submitted; Message turns this note into the posted note
            // once the status becomes Posted.
            if (!Online)
            {
                _message = new MovesNote(MovesNoteKind.SubmittedOffline);
                return;
            }
            AwaitOutcome outcome;
            // The session is posted as a copy with Rev 0; any exception other than running out of
            // memory becomes a null outcome, shown as a raw "?" note.
            try { outcome = await _d.Post(s with { Rev = 0 }).ConfigureAwait(false); }
            catch (System.Exception ex) when (ex is not System.OutOfMemoryException) { outcome = null; }
            // A forbidden rejection is shown as submitted for posting rather than as a failure;
            // other rejections show their code, and pending shows the needs-network note with the
            // error flag.
            _message = outcome switch
            {
                AwaitOutcome.Applied => PostedNote(),
                AwaitOutcome.Rejected { Code: "forbidden" } => new MovesNote(MovesNoteKind.SubmittedForPost),
                AwaitOutcome.Rejected r => new MovesNote(MovesNoteKind.PostFailed, Error: true, Arg: r.Code),
                AwaitOutcome.Pending => new MovesNote(MovesNoteKind.PostNeedsNetwork, true, null),
                _ => new MovesNote(MovesNoteKind.Raw, Error: true, Arg: outcome?.ToString() ?? "?")
            };
        }
        catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        finally { _busy = false; Raise(); }
    }

    public async Task CancelAsync()
    {
        if (_sessionId is not { } id) return;
        try
        {
            // After the cancel, queued photos of this session are dropped, matched by session id
            // alone.
            await _d.Client.CancelAsync(_d.Who, id).ConfigureAwait(false);
            // The matching items are copied to a list first, since dropping changes the outbox
            // being read.
            foreach (var it in _d.Store.Load().OutboxList.Where(i => i.SessionId == id).ToList()) Outbox.Drop(it.Id);
        }
        catch (JournalWriteException ex) { _message = new MovesNote(MovesNoteKind.Raw, Error: true, Arg: ex.Message); }
        Raise();
    }

    /// Whether the form can take scans: an open session needs nothing more; otherwise
    /// transfer-out needs its destination, return needs its supplier, transfer-in opens
    /// only from the incoming list, and the rest need no setup.
    public static bool Ready(TsdOperationKind kind, string sessionId, MovesSetup setup) =>
        sessionId != null || kind switch
        {
            TsdOperationKind.TransferOut => setup.Counterpart != null,
            TsdOperationKind.TransferIn => false,
            TsdOperationKind.Return => setup.Supplier != null,
            _ => true
        };

    /// Whether a marking code is in the session on balance: added more times than taken back.
    public static bool NetHasCode(IReadOnlyList<TsdLocalLine> lines, string code)
    {
        // Each added line with the code counts +1 and each removal -1, e.g. add, remove, add gives
        // 1 and true, while add, remove gives 0 and false.
        var n = 0;
        foreach (var l in lines)
            if (l.State != "rejected" && l.Codes.Contains(code))
                n += l.QtyDelta > 0 ? 1 : -1;
        return n > 0;
    }

}
