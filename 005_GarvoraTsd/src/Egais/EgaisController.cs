/*
 * Drives the EGAIS screen of the handheld terminal and keeps everything the view shows in one
 * immutable state record. Every change goes through Update, which swaps the record under a lock
 * and then raises Changed. On start the stored pairing decides the path: no pairing shows the
 * pairing screen, an unverified one asks for re-verification, and a verified one gets a bridge
 * client and a status check. Pairing moves from search or manual host, through fingerprint probe
 * and confirmation, to the pairer, and then persists. Waybill scans and write-off edits are
 * serialized by a semaphore and saved to the store after each change. Any bridge-level problem
 * from a call is routed to SetBridgeProblem, which can drop the pairing back to re-verification.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

/// <summary>
/// Store + bridge client → one immutable state. A half-reconciled act is
/// saved as a draft, so it survives navigation and process death.
/// </summary>
public sealed class EgaisController
{
    /// <summary>
    /// Persists the pairing, per-waybill reconciliation drafts, the write-off list and the mark
    /// lookup data used when adding write-off items.
    /// </summary>
    private readonly IEgaisStore _store;
    /// <summary>
    /// Builds a bridge client for a pairing; it is called only for a verified stored pairing or
    /// right after a successful pair.
    /// </summary>
    private readonly Func<EgaisPairing, IEgaisBridgeApi> _apiFor;
    private readonly IEgaisPairer _pairer;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly Func<Task<IReadOnlyList<EgaisDiscovery.Candidate>>> _discover;
    /// <summary>
    /// Takes host and port and returns the fingerprint the node presents, or null.
    /// </summary>
    private readonly Func<string, int, Task<string?>> _probe;
    /// <summary>
    /// Millisecond clock used for the pairing's VerifiedAt and for write-off item timestamps.
    /// </summary>
    private readonly Func<long> _now;
    private readonly Action<TsdScanEventClass> _feedback;

    /// <summary>
    /// Serializes the async read-modify-save sequences (scans, reconciliation edits, write-off list
    /// changes) so that two awaits cannot interleave. _gate, by contrast, only guards the _state
    /// reference.
    /// </summary>
    private readonly SemaphoreSlim _mu = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Never mutated in place; each transition replaces it with a new record built by a `with`
    /// expression.
    /// </summary>
    private EgaisUiState _state = new();

    public EgaisController(IEgaisStore store, Func<EgaisPairing, IEgaisBridgeApi> apiFor,
        IEgaisPairer pairer, string deviceId, string deviceName,
        Func<Task<IReadOnlyList<EgaisDiscovery.Candidate>>>? discover = null,
        Func<string, int, Task<string?>>? probe = null,
        Func<long>? now = null, Action<TsdScanEventClass>? feedback = null)
    {
        _store = store; _apiFor = apiFor; _pairer = pairer;
        _deviceId = deviceId; _deviceName = deviceName;
        // Each hook left null falls back to the real discovery, the real probe, the real clock or
        // a no-op feedback.
        _discover = discover ?? (() => EgaisDiscovery.ScanAsync());
        _probe = probe ?? EgaisDiscovery.ProbeFingerprintAsync;
        _now = now ?? EgaisRules.NowMs;
        _feedback = feedback ?? (static _ => { });
    }

    /// <summary>
    /// Returns the current record. Because records are replaced and never changed, the caller gets
    /// a consistent snapshot.
    /// </summary>
    public EgaisUiState State { get { lock (_gate) return _state; } }
    /// <summary>Fired after every state transition (the shell re-renders).</summary>
    public event Action<EgaisUiState>? Changed;

    /// <summary>
    /// A null _api means there is no usable pairing, and every bridge-calling method returns early.
    /// </summary>
    private IEgaisBridgeApi? _api;
    private EgaisPairing? _pairing;
    /// <summary>
    /// Mutable and kept outside the state record. The view is told to re-read it through RecRev
    /// bumps.
    /// </summary>
    private WaybillReconciliation? _rec;

    /// <summary>The open document's reconciliation, for the view to render.</summary>
    public WaybillReconciliation? Reconciliation => _rec;

    /// <summary>
    /// Runs fn under the lock so concurrent transitions compose instead of overwriting each other.
    /// Changed fires outside the lock with the exact record this call produced.
    /// </summary>
    private void Update(Func<EgaisUiState, EgaisUiState> fn)
    {
        EgaisUiState next;
        lock (_gate) next = _state = fn(_state);
        Changed?.Invoke(next);
    }

    // ── boot ────────────────────────────────────────────────────────

    public async Task StartAsync()
    {
        var pairing = await _store.PairingAsync().ConfigureAwait(false);
        // The write-off list is loaded before the pairing check, so it is shown even while
        // unpaired.
        var items = await _store.WriteoffListAsync().ConfigureAwait(false);
        Update(s => s with { Writeoff = items });
        if (pairing == null)
        {
            Update(s => s with { Bridge = new BridgeState.NotPaired() });
            return;
        }
        // Only step 1 of pairing was stored. The stored host and port prefill the draft, and the
        // node's current fingerprint is probed so the user can compare it.
        if (!pairing.Verified)
        {
            // Step 1 persisted, step 2 never finished: re-introduce (pinned).
            _pairing = pairing;
            NeedReverify(new EgaisProblem(EgaisProblemKind.Unverified, "pairing.paired_not_verified"), null);
            await ReadFingerprintAsync().ConfigureAwait(false);
            return;
        }
        _pairing = pairing;
        // Verified pairing: build the client, show the host, then ask the bridge for its status.
        _api = _apiFor(pairing);
        Update(s => s with { PairedHost = pairing.Host });
        await CheckBridgeAsync().ConfigureAwait(false);
    }

    /// <summary>Asks the bridge whether the UTM is connected.</summary>
    public async Task CheckBridgeAsync()
    {
        // Taken into a local so that a concurrent NeedReverify nulling _api cannot change which
        // client this call uses.
        var api = _api;
        if (api == null) return;
        Update(s => s with { Bridge = BridgeState.Checking.Instance });
        var st = await api.StatusAsync().ConfigureAwait(false);
        switch (st)
        {
            case EgaisOk<JsonObject> ok:
            {
                // Only the exact string "true" counts as connected. Anything else, including a
                // missing field, becomes a UtmDown problem carrying the bridge's message.
                var connected = TsdJson.Str(ok.Value, "connected") == "true";
                Update(s => s with
                {
                    Bridge = connected
                        ? BridgeState.Ready.Instance
                        : new BridgeState.Problem(new EgaisProblem(
                            EgaisProblemKind.UtmDown, EgaisRules.S(ok.Value, "message")))
                });
                break;
            }
            // Resolve-time failures are problems of the same kind either way.
            default:
                // EgaisProblem.Of can yield null, so a generic failure is used when no specific
                // problem is recognised.
                SetBridgeProblem(EgaisProblem.Of(st) ?? new EgaisProblem(EgaisProblemKind.Failed, "common.error_generic"));
                break;
        }
    }

    /// <summary>Cert changed → pairing no good → introduce again on the same
    /// node. Unpaired/missing → screen. Everything else is readable state.</summary>
    private void SetBridgeProblem(EgaisProblem p)
    {
        // The detail of a CertChanged problem is passed as the presented fingerprint; an empty
        // detail leaves it null.
        if (p.Kind == EgaisProblemKind.CertChanged)
        {
            NeedReverify(p, p.Detail.Length > 0 ? p.Detail : null);
            return;
        }
        Update(s => s with
        {
            Bridge = p.Kind == EgaisProblemKind.NotPaired
                ? new BridgeState.NotPaired(p) : new BridgeState.Problem(p),
        });
    }

    /// <summary>
    /// Drops the client and the open reconciliation, closes the document and starts a fresh pairing
    /// draft. Host and port come from the stored pairing if there is one, otherwise from the
    /// current draft. A new PairDraft also clears PIN and confirmation.
    /// </summary>
    private void NeedReverify(EgaisProblem why, string? presented)
    {
        var p = _pairing;
        _api = null;
        _rec = null;
        Update(s => s with
        {
            Bridge = new BridgeState.NotPaired(why),
            Open = null,
            Pair = new PairDraft
            {
                Host = p?.Host ?? s.Pair.Host, Port = p?.Port ?? s.Pair.Port,
                Fingerprint = presented?.ToUpperInvariant(),
            },
        });
    }

    // ── pairing ─────────────────────────────────────────────────────

    public async Task SearchBridgesAsync()
    {
        // Resets the search flags and any old error before the scan starts.
        Update(s => s with { Pair = s.Pair with { Searching = true, Searched = false, Error = null } });
        IReadOnlyList<EgaisDiscovery.Candidate> found;
        // Only IO, socket and cancellation errors turn into an empty result; other exceptions
        // propagate to the caller.
        try { found = await _discover().ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        { found = Array.Empty<EgaisDiscovery.Candidate>(); }
        // Exactly one candidate is filled in directly, but its fingerprint still needs
        // confirmation. With zero or two or more, only the candidate list is updated and the host
        // stays as it was.
        Update(s => s with
        {
            Pair = found.Count == 1
                ? s.Pair with
                {
                    Searching = false, Searched = true, Candidates = found,
                    Host = found[0].Host, Port = found[0].Port,
                    Fingerprint = found[0].Fingerprint, FingerprintConfirmed = false,
                }
                : s.Pair with { Searching = false, Searched = true, Candidates = found },
        });
    }

    /// <summary>
    /// The candidate's fingerprint replaces the draft's, and confirmation is reset so it must be
    /// checked again.
    /// </summary>
    public void ChooseCandidate(EgaisDiscovery.Candidate c)
        => Update(s => s with
        {
            Pair = s.Pair with
            {
                Host = c.Host, Port = c.Port, Fingerprint = c.Fingerprint,
                FingerprintConfirmed = false, Error = null,
            },
        });

    /// <summary>
    /// A new host invalidates the fingerprint, because it belonged to the previous host.
    /// </summary>
    public void SetHost(string host)
        => Update(s => s with
        {
            Pair = s.Pair with { Host = host.Trim(), Fingerprint = null, FingerprintConfirmed = false, Error = null },
        });

    /// <summary>Keeps at most 8 ASCII digits.</summary>
    public void SetPin(string pin)
    {
        // Non-digits are dropped before the cut, so "12-34 5678 90" becomes "12345678".
        var digits = new string(pin.Where(char.IsAsciiDigit).Take(8).ToArray());
        Update(s => s with { Pair = s.Pair with { Pin = digits, Error = null } });
    }

    public async Task ReadFingerprintAsync()
    {
        // Works on a snapshot of the draft; with no host there is nothing to probe.
        var d = State.Pair;
        if (d.Host.Length == 0) return;
        string? fp;
        try { fp = (await _probe(d.Host, d.Port).ConfigureAwait(false))?.ToUpperInvariant(); }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        { fp = null; }
        // The result applies only if the host is still the one probed. If the user changed it
        // during the probe, the result is discarded. A null fingerprint becomes the NoTls error.
        Update(s => s.Pair.Host == d.Host
            ? s with { Pair = s.Pair with { Fingerprint = fp, FingerprintConfirmed = false, Error = fp == null ? PairError.NoTls : null } }
            : s);
    }

    /// <summary>
    /// Does nothing until a fingerprint is shown. Rejecting it sets FpMismatch and blocks
    /// PairAsync.
    /// </summary>
    public void ConfirmFingerprint(bool matches)
        => Update(s => s.Pair.Fingerprint == null ? s : s with
        {
            Pair = s.Pair with
            {
                FingerprintConfirmed = matches,
                Error = matches ? null : PairError.FpMismatch,
            },
        });

    /// <summary>Confirm (PIN + pinned fingerprint + token), pin, persist, go.</summary>
    public async Task PairAsync()
    {
        var d = State.Pair;
        // Returns early without a host or PIN, or while a pairing request is already in progress.
        if (d.Host.Length == 0 || d.Pin.Length == 0 || d.Pairing) return;
        var fp = d.Fingerprint;
        // With no fingerprint yet, this call only probes; the user must confirm and call again.
        if (fp == null) { await ReadFingerprintAsync().ConfigureAwait(false); return; }
        if (!d.FingerprintConfirmed)
        {
            Update(s => s with { Pair = s.Pair with { Error = PairError.FpMismatch } });
            return;
        }
        Update(s => s with { Pair = s.Pair with { Pairing = true, Error = null } });
        // Uses the snapshot d, so draft edits made after this point do not change the request.
        var result = await _pairer.PairAsync(d.Host, d.Port, d.Pin, fp, _deviceId, _deviceName).ConfigureAwait(false);
        switch (result)
        {
            case EgaisPairResult.Success ok:
                // VerifiedAt is clamped to at least 1, so a clock reading of 0 or below still
                // stores 1.
                var p = ok.Pairing with { Fingerprint = fp.ToUpperInvariant(), VerifiedAt = Math.Max(1, _now()) };
                await _store.SavePairingAsync(p).ConfigureAwait(false);
                _pairing = p;
                _api = _apiFor(p);
                // A fresh draft clears PIN and fingerprint from the screen once the pairing is
                // stored.
                Update(s => s with { Pair = new PairDraft(), PairedHost = p.Host });
                await CheckBridgeAsync().ConfigureAwait(false);
                break;
            // The node presented a different certificate; that fingerprint is shown for a fresh
            // confirmation.
            case EgaisPairResult.FingerprintChanged fc:
                Update(s => s with { Pair = s.Pair with
                {
                    Pairing = false, Fingerprint = fc.Presented?.ToUpperInvariant(),
                    FingerprintConfirmed = false, Error = PairError.FpChanged,
                } });
                break;
            // Clears PIN and fingerprint so the whole sequence must restart. TokenLeft selects
            // which of the two messages is shown.
            case EgaisPairResult.EchoMismatch em:
                Update(s => s with { Pair = s.Pair with
                {
                    Pairing = false, Pin = "", Fingerprint = null, FingerprintConfirmed = false,
                    Error = em.TokenLeft ? PairError.FpEchoLeft : PairError.FpEchoAbandoned,
                } });
                break;
            case EgaisPairResult.InvalidPin:
                Update(s => s with { Pair = s.Pair with { Pairing = false, Error = PairError.BadPin } });
                break;
            case EgaisPairResult.RateLimited:
                Update(s => s with { Pair = s.Pair with { Pairing = false, Error = PairError.RateLimited } });
                break;
            case EgaisPairResult.NoTls:
                Update(s => s with { Pair = s.Pair with { Pairing = false, Error = PairError.NoTls } });
                break;
            // Keeps the exception message as detail next to the generic failure.
            case EgaisPairResult.NetworkError ne:
                Update(s => s with { Pair = s.Pair with { Pairing = false, Error = PairError.Failed, ErrorDetail = ne.Message } });
                break;
        }
    }

    public async Task UnpairAsync()
    {
        // The store is cleared before the in-memory pairing, client and reconciliation are
        // dropped.
        await _store.SavePairingAsync(null).ConfigureAwait(false);
        _api = null;
        _pairing = null;
        _rec = null;
        // An unpair wipes an in-flight half-reconciled document by design.
        Update(s => new EgaisUiState { Bridge = new BridgeState.NotPaired(), Writeoff = s.Writeoff });
    }

    // ── nav ─────────────────────────────────────────────────────────

    public void SetTab(EgaisTab tab)
        => Update(s => s with { Tab = tab, ScanNote = null });

    // ── waybills ────────────────────────────────────────────────────

    public async Task LoadWaybillsAsync()
    {
        var api = _api;
        if (api == null) return;
        // Clears the previous problem while loading, but keeps the previous list visible.
        Update(s => s with { WaybillsLoading = true, WaybillsProblem = null });
        switch (await api.WaybillsAsync().ConfigureAwait(false))
        {
            case EgaisOk<IReadOnlyList<EgaisWaybill>> ok:
                // An IO failure while remembering marks is swallowed, so the waybill list still
                // appears.
                try { await _store.RememberMarksAsync(ok.Value).ConfigureAwait(false); }
                catch (IOException) { /* best-effort guard data */ }
                Update(s => s with { Waybills = ok.Value, WaybillsLoading = false, WaybillsLoaded = true });
                break;
            case var call:
                var p = EgaisProblem.Of(call) ?? new EgaisProblem(EgaisProblemKind.Failed, "common.error_generic");
                Update(s => s with { WaybillsLoading = false, WaybillsProblem = p });
                // A bridge-level failure also updates the bridge state, which may force
                // re-verification.
                if (p.IsBridgeLevel) SetBridgeProblem(p);
                break;
        }
    }

    /// <summary>Restore the saved draft; a different document never inherits it.</summary>
    public async Task OpenWaybillAsync(EgaisWaybill wb)
    {
        // Each open builds a new reconciliation and restores only the draft stored under this
        // waybill's key.
        var r = new WaybillReconciliation(wb);
        r.Restore(await _store.DraftAsync(wb.Key).ConfigureAwait(false));
        _rec = r;
        // RecRev is bumped because _rec is not in the state record; the bump is the view's signal
        // to re-render it.
        Update(s => s with { Open = wb, RecRev = s.RecRev + 1, ScanNote = null, SendResult = null, DocStatus = null });
    }

    public void CloseWaybill()
    {
        _rec = null;
        Update(s => s with { Open = null, ScanNote = null, SendResult = null, DocStatus = null });
    }

    /// <summary>Reconcile or write off — always inside the open document.</summary>
    public async Task OnScanAsync(string raw)
    {
        var r = _rec;
        var state = State;
        // A scan reconciles only when a reconciliation exists and the state still shows an open
        // document.
        if (r != null && state.Open != null)
        {
            await LockedAsync(async () =>
            {
                // Runs under _mu, so scans are applied and saved in the order they arrive.
                var v = r.Scan(raw);
                // Any verdict other than the three listed gives NotFound feedback.
                _feedback(v switch
                {
                    MarkVerdict.Accepted => TsdScanEventClass.Ok,
                    MarkVerdict.Duplicate => TsdScanEventClass.Duplicate,
                    MarkVerdict.Extra => TsdScanEventClass.Extra,
                    _ => TsdScanEventClass.NotFound,
                });
                // Saved immediately so scans survive process death.
                await _store.SaveDraftAsync(r.Waybill.Key, r.Snapshot()).ConfigureAwait(false);
                Update(x => x with { RecRev = x.RecRev + 1, ScanNote = v });
            }).ConfigureAwait(false);
        }
        else if (state.Tab == EgaisTab.Writeoff && state.Bridge is not BridgeState.NotPaired)
        {
            await AddWriteoffAsync(raw).ConfigureAwait(false);
        }
    }

    public Task UnscanAsync(string mark)
        => EditRecAsync(r => r.Unscan(mark));

    public Task SetManualAsync(string identity, double qty)
        => EditRecAsync(r => r.SetManual(identity, qty));

    public Task AcceptUnmarkedAsListedAsync()
        => EditRecAsync(r => r.AcceptUnmarkedAsListed());

    /// <summary>
    /// Shared path for reconciliation edits: apply, save the snapshot as the draft, then bump
    /// RecRev, all under _mu.
    /// </summary>
    private async Task EditRecAsync(Action<WaybillReconciliation> f)
    {
        var r = _rec;
        if (r == null) return;
        await LockedAsync(async () =>
        {
            f(r);
            await _store.SaveDraftAsync(r.Waybill.Key, r.Snapshot()).ConfigureAwait(false);
            Update(x => x with { RecRev = x.RecRev + 1 });
        }).ConfigureAwait(false);
    }

    /// <summary>Sends the act; the draft is cleared only on success, so a
    /// failed send leaves the document intact for a retry.</summary>
    public async Task SendActAsync(bool reject)
    {
        // Needs both a bridge client and an open reconciliation.
        if (_api is not { } api || _rec is not { } r) return;
        if (!TryBeginSend()) return;
        var body = r.BuildAct(reject);
        var res = await api.ActAsync(body).ConfigureAwait(false);
        // Only a successful send clears the draft; on failure it stays for a retry.
        if (res is EgaisOk<EgaisDocResult>)
            await _store.SaveDraftAsync(r.Waybill.Key, null).ConfigureAwait(false);
        Update(s => s with
        {
            Sending = false,
            SendResult = SendOutcome.Of(res),
            LastAct = res is EgaisOk<EgaisDocResult> ? body : null,
        });
        if (BridgeProblem(res) is { } p) SetBridgeProblem(p);
    }

    /// <summary>Queries the status of the last sent document.</summary>
    public async Task CheckDocStatusAsync()
    {
        // Runs only when the last outcome is Sent, using that result's identity and transport id.
        if (_api is not { } api || State.SendResult is not SendOutcome.Sent s) return;
        var res = await api.DocStatusAsync(s.Result.Identity, s.Result.TransportId).ConfigureAwait(false);
        Update(x => x with
        {
            DocStatus = (res as EgaisOk<EgaisDocStatus>)?.Value,
            DocStatusProblem = EgaisProblem.Of(res),
        });
        if (BridgeProblem(res) is { } p) SetBridgeProblem(p);
    }

    // ── write-off ───────────────────────────────────────────────────

    public Task AddWriteoffAsync(string raw) => LockedAsync(async () =>
    {
        // The mark is normalised first, so the shape check and duplicate check see the same form
        // that is stored.
        var mark = EgaisRules.NormalizeMark(raw);
        if (!EgaisRules.LooksLikeExciseMark(mark))
        {
            _feedback(TsdScanEventClass.NotFound);
            Update(s => s with { WriteoffNote = WriteoffRefusal.NotAMark, PendingMark = null });
            return;
        }
        // Duplicates are compared against the current list while _mu is held.
        if (State.Writeoff.Any(i => i.Mark == mark))
        {
            _feedback(TsdScanEventClass.Duplicate);
            Update(s => s with { WriteoffNote = WriteoffRefusal.AlreadyListed, PendingMark = null });
            return;
        }
        // A mark with no batch can never reach the doc; refuse and open the picker.
        if (await _store.MarkInfoAsync(mark).ConfigureAwait(false) is not { F2RegId.Length: > 0 } info)
        {
            _feedback(TsdScanEventClass.BatchRequired);
            Update(s => s with { WriteoffNote = WriteoffRefusal.NoBatch, PendingMark = mark });
            return;
        }
        _feedback(TsdScanEventClass.Ok);
        // Appended at the end, stamped with the current clock.
        var list = State.Writeoff.Append(new WriteoffItem(mark, info.F2RegId, info.AlcCode, info.Name, _now())).ToList();
        await _store.SaveWriteoffListAsync(list).ConfigureAwait(false);
        Update(s => s with { Writeoff = list, WriteoffNote = null, PendingMark = null });
    });

    public async Task LoadRestsAsync()
    {
        if (_api is not { } api) return;
        Update(s => s with { RestsLoading = true, RestsProblem = null });
        var res = await api.RestsAsync().ConfigureAwait(false);
        Update(s => s with
        {
            RestsLoading = false,
            Rests = (res as EgaisOk<IReadOnlyList<EgaisRest>>)?.Value.Where(x => x.F2RegId.Length > 0).ToList(),
            RestsProblem = EgaisProblem.Of(res),
        });
        if (BridgeProblem(res) is { } p) SetBridgeProblem(p);
    }

    /// <summary>The user names the virtual batch for the pending unknown mark.</summary>
    public Task PickRestAsync(EgaisRest rest) => LockedAsync(async () =>
    {
        // Does nothing unless a mark is waiting for a batch.
        if (State.PendingMark is not { } mark) return;
        var list = State.Writeoff.Append(new WriteoffItem(mark, rest.F2RegId, rest.AlcCode, rest.FullName, _now())).ToList();
        await _store.SaveWriteoffListAsync(list).ConfigureAwait(false);
        // Clears the pending mark, the note and the rests list along with the append.
        Update(s => s with { Writeoff = list, PendingMark = null, WriteoffNote = null, Rests = null });
    });

    public void DismissPending()
        => Update(s => s with { PendingMark = null, WriteoffNote = null, Rests = null });

    public Task RemoveWriteoffAsync(string mark) => LockedAsync(async () =>
    {
        // Drops every item whose mark equals the given one (ordinal string comparison).
        var list = State.Writeoff.Where(i => i.Mark != mark).ToList();
        await _store.SaveWriteoffListAsync(list).ConfigureAwait(false);
        Update(s => s with { Writeoff = list });
    });

    public void SetReason(string r) => Update(s => s with { Reason = r });

    /// <summary>On success the sent marks are removed. On a send error the
    /// list stays for a retry.</summary>
    public async Task SendWriteoffAsync()
    {
        if (_api is not { } api) return;
        var items = State.Writeoff;
        // Returns early on an empty list or while another send is in flight.
        if (items.Count == 0 || !TryBeginSend()) return;
        // Sends the items snapshot taken above, not whatever the list holds when the reply
        // arrives.
        var res = await api.WriteoffAsync(EgaisRules.BuildWriteoff(items, State.Reason)).ConfigureAwait(false);
        if (res is EgaisOk<EgaisDocResult>)
        {
            await LockedAsync(async () =>
            {
                // Removes only the marks that were sent. If A and B were sent and C was added
                // meanwhile, the saved list becomes just C.
                var sent = items.Select(i => i.Mark).ToHashSet(StringComparer.Ordinal);
                var left = State.Writeoff.Where(i => !sent.Contains(i.Mark)).ToList();
                await _store.SaveWriteoffListAsync(left).ConfigureAwait(false);
                Update(s => s with { Writeoff = left });
            }).ConfigureAwait(false);
        }
        // Sending is cleared on success and on failure alike.
        Update(s => s with { Sending = false, SendResult = SendOutcome.Of(res) });
        if (BridgeProblem(res) is { } p) SetBridgeProblem(p);
    }

    public void DismissResult()
        => Update(s => s with { SendResult = null, DocStatus = null, DocStatusProblem = null });

    /// <summary>True when accepted (only one send at a time).</summary>
    private bool TryBeginSend()
    {
        // Refuses when a send is already flagged; otherwise it sets Sending and clears the
        // previous outcome.
        lock (_gate) if (_state.Sending) return false;
        Update(s => s with { Sending = true, SendResult = null, DocStatus = null });
        return true;
    }

    /// <summary>
    /// Returns a problem only when it is bridge-level; document-level failures stay in the send
    /// result.
    /// </summary>
    private static EgaisProblem? BridgeProblem(EgaisCall c)
    {
        var p = EgaisProblem.Of(c);
        return p is { IsBridgeLevel: true } ? p : null;
    }

    /// <summary>
    /// Single-permit semaphore. It is released in finally, so an exception in f does not leave it
    /// held.
    /// </summary>
    private async Task LockedAsync(Func<Task> f)
    {
        await _mu.WaitAsync().ConfigureAwait(false);
        try { await f().ConfigureAwait(false); }
        finally { _mu.Release(); }
    }
}
