/*
 * Runs one marking operation on the terminal. Each scan is first checked against a closed session
 * and the network. A box scan either sets the current box or expands the box into codes. A product
 * code is judged by the controller and then written as a session line through the session client.
 * The session is opened only when the first line must be added. The current box is mirrored into
 * the controller's store once a session id exists. Most state changes go through Set, which plays
 * scan feedback, replaces Message and raises Changed. Posting hands the local session to the
 * injected delegate and turns its outcome into a message.
 */
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd.Shell;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Marking;

public sealed class MarkingSession
{
    /// <summary>
    /// Supplies the operation kind, the store that remembers the current box and each line's box,
    /// code judging, box expansion and message texts.
    /// </summary>
    private readonly MarkingController _c;
    private readonly TsdSessionClient _client;
    private readonly TsdSessionClient.Who _who;
    private readonly ISnapshotStore _store;
    private readonly string _scope;
    /// <summary>
    /// Polled on every scan, so a scan made while offline is blocked with a NeedNetwork message and
    /// nothing is written.
    /// </summary>
    private readonly Func<bool> _online;
    private readonly Action<TsdScanEventClass> _feedback;
    /// <summary>
    /// Receives the whole local session and returns its outcome; For wires it to the context's
    /// PostAsync with withBase set.
    /// </summary>
    private readonly Func<TsdLocalSession, Task<AwaitOutcome>> _post;

    public MarkingSession(MarkingController controller, TsdSessionClient client, TsdSessionClient.Who who,
        ISnapshotStore store, string scope, Func<bool> online, Action<TsdScanEventClass> feedback,
        Func<TsdLocalSession, Task<AwaitOutcome>> post, string sessionId)
    {
        _c = controller;
        _client = client;
        _who = who;
        _store = store;
        _scope = scope;
        _online = online;
        _feedback = feedback;
        _post = post;
        SessionId = sessionId;
        // For an existing session the box is restored from the store; with no session the screen
        // starts with no box.
        Box = sessionId is not null ? _c.Store.BoxOf(sessionId) : null;
        // Binding happens even when the id is null; EnsureSessionAsync binds again once a session
        // is opened.
        _c.Bind(sessionId);
        // The lambda reads SessionId when the event fires, so it also follows a session opened
        // later by EnsureSessionAsync.
        _client.Changed += id =>
        {
            if (id == SessionId) { Changed?.Invoke(); }
        };
    }

    public static MarkingSession For(TsdOperationContext ctx, IMarkingTexts texts = null)
        => new(MarkingRuntime.Controller(ctx, texts), ctx.Client, ctx.Who, ctx.Snapshot, ctx.Scope, ctx.Online,
            ctx.Feedback, s => ctx.PostAsync(s, withBase: true), ctx.SessionId);

    public event Action Changed;

    public MarkingController Controller => _c;
    public TsdOperationKind Kind => _c.Kind;
    public string SessionId { get; private set; }
    public string Box { get; private set; }
    public MarkingMessage Message { get; private set; }
    public bool Posting { get; private set; }

    /// <summary>
    /// Re-read from the client on each access; before a session exists these give null and an empty
    /// list.
    /// </summary>
    public TsdLocalSession Session
        => SessionId is null ? null : _client.Session(_who, SessionId);

    public IReadOnlyList<TsdLocalLine> Lines
        => SessionId is null ? [] : _client.Lines(_who, SessionId);

    /// <summary>
    /// With no session the status counts as Open, so the first scan is not blocked as closed.
    /// </summary>
    public TsdSessionStatus Status => Session?.StatusValue ?? TsdSessionStatus.Open;
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
    public bool Online => _online();
    /// <summary>
    /// Counts net codes whose latest adding line is stored under the current box, so codes that were
    /// later removed (an undo's reversal line is stored under no box) do not count toward the box.
    /// </summary>
    public int BoxCount
    {
        get
        {
            // Lines is read once so every per-code lookup below uses the same list. For each net
            // code, MaxBy picks its newest adding line, and the code counts only if that line's
            // box equals Box. Example: a code is added in box A, undone, then added again in box
            // B; its newest adding line is in B, so it counts for B and not for A.
            var lines = Lines;
            return Box is null ? 0 : MarkingRules.NetCodes(lines).Count(c =>
                _c.Store.LineBox(lines.Where(l => l.QtyDelta > 0 && l.Codes.Contains(c)).MaxBy(l => l.AtMs)!.LineOpId) == Box);
        }
    }
    public string LineBox(string lineOpId) => _c.Store.LineBox(lineOpId);

    /// <summary>
    /// Feedback is played only when a class is given; the message is always replaced, so passing
    /// null clears the previous one.
    /// </summary>
    private void Set(MarkingMessage m, TsdScanEventClass? cls = null)
    {
        if (cls is { } c) { _feedback(c); }
        Message = m;
        Changed?.Invoke();
    }

    /// <summary>
    /// Clearing the box makes the next code scan in an aggregate operation ask for a box first. The
    /// null box is stored only when a session already exists.
    /// </summary>
    public void NextBox()
    {
        Box = null;
        if (SessionId is { } id) { _c.Store.SetBox(id, null); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Opens the session on first need. It also copies a box that was scanned before the session
    /// existed into the store, so the box survives a later restore.
    /// </summary>
    private async Task<string> EnsureSessionAsync()
    {
        if (SessionId is { } s) { return s; }
        s = await _client.OpenAsync(_who, _c.Kind).ConfigureAwait(false);
        SessionId = s;
        _c.Bind(s);
        if (Box is { } b) { _c.Store.SetBox(s, b); }
        return s;
    }

    private async Task<string> AddLineAsync(string sessionId, TsdProduct product, double qty,
        IReadOnlyList<string> codes, string sscc)
    {
        // Builds exactly one draft line. The SSCC, when given, goes into the line's JSON
        // attributes.
        var draft = _client.NewLine(_who, product.Id, null, qty, product.Unit, codes, sscc is null ? null : new JsonObject { ["sscc"] = sscc });
        // The product name is passed keyed by the draft's operation id.
        await _client.AddLinesAsync(_who, sessionId, [draft], new Dictionary<string, string> { [draft.LineOpId] = product.Name }).ConfigureAwait(false);
        // The line's box is recorded only for box-tagged lines; BoxCount and LineBox read it back.
        if (sscc is not null) { _c.Store.SetLineBox(draft.LineOpId, sscc); }
        return draft.LineOpId;
    }

    public Task ScanAsync(ScanEvent e, ScanClassifyOptions opts) => ScanAsync(e.Classify(opts));

    public async Task ScanAsync(ScanClass sc)
    {
        // A closed session only plays Blocked feedback and leaves the message as it was.
        if (Closed)
        {
            _feedback(TsdScanEventClass.Blocked);
            return;
        }

        if (!_online())
        {
            Set(new MarkingMessage(MarkingMessageKind.NeedNetwork, null, 0, true), TsdScanEventClass.Blocked);
            return;
        }

        // Only journal write failures are caught and shown as a message; any other exception
        // reaches the caller.
        try
        {
            // A box scan uses its SSCC when one was parsed and otherwise the raw code.
            if (sc.Kind == ScanKind.Box) { await BoxScanAsync(sc.Sscc ?? sc.Code).ConfigureAwait(false); return; }

            switch (CodeResolver.Resolve(_store, _scope, sc))
            {
                case CodeMatch.Product m:
                    // An unknown incomplete flag is treated as complete.
                    await CodeScanAsync(m.Item, m.MarkingCode, sc.Incomplete ?? false).ConfigureAwait(false);
                    return;
                case CodeMatch.Unknown u:
                    Set(new MarkingMessage(MarkingMessageKind.UnknownCode, u.Code, 0, true), TsdScanEventClass.Blocked);
                    return;
                default:
                    Set(new MarkingMessage(MarkingMessageKind.NotProductCode, null, 0, true), TsdScanEventClass.Blocked);
                    return;
            }
        }
        catch (JournalWriteException ex) { Set(new MarkingMessage(MarkingMessageKind.Journal, ex.Message, 0, true), TsdScanEventClass.Blocked); }
    }

    private async Task BoxScanAsync(string sscc)
    {
        switch (_c.Kind)
        {
            // In an aggregate operation the box scan only sets the target for the code scans that
            // follow; no line is written.
            case TsdOperationKind.MarkingAggregate:
                Box = sscc;
                if (SessionId is { } s) { _c.Store.SetBox(s, sscc); }
                Set(new MarkingMessage(MarkingMessageKind.CurrentBox, sscc), TsdScanEventClass.Ok);
                return;

            // In a disaggregate operation the box is expanded, and all of its codes go into one
            // line.
            case TsdOperationKind.MarkingDisaggregate:
                var (info, error) = await _c.ExpandAsync(sscc).ConfigureAwait(false);
                if (info is null || info.Codes.Count == 0)
                {
                    Set(new MarkingMessage(MarkingMessageKind.Text, error ?? _c.Texts.BoxUnknown(sscc), 0, true), TsdScanEventClass.Blocked);
                    return;
                }

                var codes = info.Codes.Select(c => c.Cis).ToList();
                var net = MarkingRules.NetCodes(Lines).ToHashSet(System.StringComparer.Ordinal);
                // The scan is a duplicate only when every code in the box is already counted, and
                // then only feedback is played. A box with just some codes counted is still added
                // in full.
                if (codes.All(net.Contains)) { _feedback(TsdScanEventClass.Duplicate); return; }
                // When no product comes back for the whole code list, the first code alone is
                // tried. The box is reported with the BoxMixed text only if that also gives none.
                var product = _c.ProductOf(info.Codes) ?? _c.ProductOf(info.Codes.Take(1));
                if (product is null)
                {
                    Set(new MarkingMessage(MarkingMessageKind.Text, _c.Texts.BoxMixed(info.Sscc), 0, true), TsdScanEventClass.Blocked);
                    return;
                }

                var sid = await EnsureSessionAsync().ConfigureAwait(false);
                // The quantity equals the code count: a box expanding to 12 codes gives a line of
                // quantity 12 tagged with that box's SSCC.
                await AddLineAsync(sid, product, codes.Count, codes, info.Sscc).ConfigureAwait(false);
                Set(new MarkingMessage(MarkingMessageKind.CurrentBox, info.Sscc, codes.Count), TsdScanEventClass.Ok);
                return;

            default:
                Set(new MarkingMessage(MarkingMessageKind.NotProductCode, null, 0, true), TsdScanEventClass.Blocked);
                return;
        }
    }

    private async Task CodeScanAsync(TsdProduct product, string km, bool incomplete)
    {
        // The code resolved to a product but carried no marking code.
        if (km is null)
        {
            Set(new MarkingMessage(MarkingMessageKind.NotProductCode, null, 0, true), TsdScanEventClass.Blocked);
            return;
        }

        // A disaggregate operation accepts only box scans, so a single code gets a hint instead.
        if (_c.Kind == TsdOperationKind.MarkingDisaggregate)
        {
            Set(new MarkingMessage(MarkingMessageKind.DisHint, null, 0, true), TsdScanEventClass.Blocked);
            return;
        }

        // Repeats are caught before judging, so a code that is already counted never reaches
        // JudgeAsync.
        var net = MarkingRules.NetCodes(Lines).ToHashSet(System.StringComparer.Ordinal);
        if (net.Contains(km)) { Set(null, TsdScanEventClass.Duplicate); return; }
        // The box is captured before the awaits, so the line goes into the box that was current
        // when the scan began.
        var target = Box;
        if (_c.Kind == TsdOperationKind.MarkingAggregate && target is null)
        {
            Set(new MarkingMessage(MarkingMessageKind.ScanBoxFirst, null, 0, true), TsdScanEventClass.Blocked);
            return;
        }

        var j = await _c.JudgeAsync(km, incomplete).ConfigureAwait(false);
        // A blocking verdict shows its text and its own event class, and no line is written.
        if (MarkingVerdictKinds.Block(j.Kind))
        {
            Set(new MarkingMessage(MarkingMessageKind.Text, _c.Text(j.Kind), 0, true), MarkingVerdictKinds.Event(j.Kind));
            return;
        }

        // The verdict may carry a code other than the scanned one; that code is checked against
        // the counted codes again.
        if (j.Code != km && net.Contains(j.Code)) { Set(null, TsdScanEventClass.Duplicate); return; }
        var s = await EnsureSessionAsync().ConfigureAwait(false);
        // Writes one line of quantity 1 with the judged code. In a plain marking operation target
        // is null, so no line box is stored.
        await AddLineAsync(s, product, 1, [j.Code], target).ConfigureAwait(false);
        // An Ok verdict clears the message. Any other non-blocking verdict still adds the line but
        // shows its text.
        Set(j.Kind == MarkingVerdictKind.Ok ? null : new MarkingMessage(MarkingMessageKind.Text, _c.Text(j.Kind)),
            MarkingVerdictKinds.Event(j.Kind));
    }

    /// <summary>
    /// These do nothing until a session exists, and they do not raise Changed themselves.
    /// </summary>
    public async Task UndoAsync() { if (SessionId is { } s) { await _client.UndoLastAsync(_who, s).ConfigureAwait(false); } }
    public async Task SubmitAsync() { if (SessionId is { } s) { await _client.SubmitAsync(_who, s).ConfigureAwait(false); } }
    public async Task CancelAsync() { if (SessionId is { } s) { await _client.CancelAsync(_who, s).ConfigureAwait(false); } }

    public async Task PostAsync()
    {
        if (Session is not { } sess) { return; }
        // Posting is raised and announced before the await, so the screen can show the busy state.
        Posting = true;
        Changed?.Invoke();
        AwaitOutcome outcome;
        try { outcome = await _post(sess).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { outcome = null; }
        var msg = outcome switch
        {
            AwaitOutcome.Applied => (await _c.PostedMarkingAsync(sess.Id).ConfigureAwait(false)) is { } pm
                ? new MarkingMessage(pm.AwaitingSubmission ? MarkingMessageKind.PostedAwaiting : MarkingMessageKind.PostedRecorded, null, pm.Rejected.Count, pm.Rejected.Count > 0)
                : new MarkingMessage(MarkingMessageKind.Posted),
            AwaitOutcome.Rejected r => new MarkingMessage(MarkingMessageKind.PostFailed, r.Code, 0, true),
            AwaitOutcome.Pending => new MarkingMessage(MarkingMessageKind.PostNeedsNetwork, null, 0, true),
            _ => new MarkingMessage(MarkingMessageKind.PostFailed, outcome?.ToString() ?? "?", 0, true),
        };
        // Posting is cleared before Set, so a single Changed announces both the end of posting and
        // the new message.
        Posting = false;
        Set(msg);
    }
}
