using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Sync;

namespace Garvora.Tsd;

/// <summary>
/// The runtime behind scanner commands: builds and enqueues <c>tsd.*</c> records through the journal,
/// keeps the local sessions and lines current (optimistically, then reconciled when the server answers).
/// </summary>
public sealed class TsdSessionClient
{
    public const string LinePending = "pending", LineApplied = "applied", LineReplayed = "replayed", LineRejected = "rejected";

    private readonly ITsdJournalPort _journal;
    private readonly ILocalSessions _local;
    private readonly Func<long> _clock;

    public TsdSessionClient(ITsdJournalPort journal, ILocalSessions local, Func<long>? clock = null)
    {
        _journal = journal;
        _local = local;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public ILocalSessions Local => _local;

    /// <summary>Something changed locally. The argument is the session id.</summary>
    public event Action<string?>? Changed;

    public TsdCommands.Target Target(Who who, string sessionId) => new(who.OwnerId, who.WarehouseId, sessionId, who.LocationId);

    // ------------------------------------------------------------------ session lifecycle

    /// <summary>
    /// Opens a session. Returns its sessionId; the session is stored locally right away, so
    /// offline the user keeps working (the sessionId is minted on the terminal).
    /// </summary>
    public async Task<string> OpenAsync(Who who, TsdOperationKind kind,
        JsonObject? basis = null, bool? blind = null, string? counterpartWarehouseId = null, string? countRule = null, JsonArray? plan = null)
    {
        var now = _clock();
        // The session id is generated on the terminal from the same clock reading, so the session
        // exists locally before the server has seen it.
        var sessionId = Uuid7.Generate(now);
        var record = await _journal.SubmitAsync(TsdCommands.Open(Target(who, sessionId), kind, basis, blind, counterpartWarehouseId, countRule, plan)).ConfigureAwait(false);
        // Stored as open with revision 0 and zero lines; the open operation id is kept so later
        // commands can be ordered after it.
        _local.PutSession(new TsdLocalSession(
            who.Identity, sessionId, who.WarehouseId, TsdOperationKinds.Wire(kind),
            TsdSessionStatuses.Wire(TsdSessionStatus.Open), 0, now,
            who.Sub, Mine: true, record.OperationId, 0, null, now, null));
        Changed?.Invoke(sessionId);
        return sessionId;
    }

    /// <summary>Caches a server summary over the local one.</summary>
    public void Remember(Who who, TsdSessionSummary s)
    {
        var local = _local.Session(who.Identity, s.Id);
        _local.PutSession(new TsdLocalSession(
            who.Identity, s.Id, string.IsNullOrEmpty(s.WarehouseId) ? who.WarehouseId : s.WarehouseId,
            TsdOperationKinds.Wire(s.Kind), TsdSessionStatuses.Wire(s.Status), s.Rev,
            ParseIso(s.CreatedAt) ?? local?.CreatedAtMs ?? _clock(), s.CreatedBySub ?? local?.CreatedBySub,
            Mine: local?.Mine == true || s.CreatedBySub == who.Sub, local?.OpenOperationId,
            s.LinesCount ?? local?.LinesCount, s.TotalsMap.Count > 0 ? TotalsJson(s.TotalsMap) : local?.TotalsJson,
            _clock(), local?.Error));
        Changed?.Invoke(s.Id);
    }

    // ------------------------------------------------------------------ commands

    /// <summary>Lines (a batch). Each one becomes a "pending" local line, then a server outcome.</summary>
    public async Task<CommandRecord> AddLinesAsync(Who who, string sessionId, IReadOnlyList<TsdCommands.LineDraft> lines,
        IReadOnlyDictionary<string, string>? names = null)
    {
        // The journal entry is created first so every local line can carry its operation id for
        // later settling.
        var record = await _journal.SubmitAsync(TsdCommands.Lines(Target(who, sessionId), lines, DepsFor(who, sessionId))).ConfigureAwait(false);
        var now = _clock();
        foreach (var l in lines)
        {
            _local.PutLine(new TsdLocalLine(
                l.LineOpId, who.Identity, sessionId, l.ProductId, l.UnknownCode,
                names?.GetValueOrDefault(l.LineOpId) ?? l.ProductId ?? l.UnknownCode ?? "",
                l.QtyDelta, l.Unit, l.Codes, l.BySub, l.StationId, now, LinePending, null, Array.Empty<string>(), record.OperationId));
        }
        var session = _local.Session(who.Identity, sessionId);
        if (session != null)
            _local.PutSession(session with { UpdatedAtMs = _clock(), LinesCount = (session.LinesCount ?? 0) + lines.Count });
        Changed?.Invoke(sessionId);
        return record;
    }

    public Task<CommandRecord> AddLineAsync(Who who, string sessionId, string? productId, string? unknownCode, double qtyDelta, string name,
        string? unit = null, IReadOnlyList<string>? codes = null, JsonObject? extra = null)
    {
        var l = NewLine(who, productId, unknownCode, qtyDelta, unit, codes, extra);
        return AddLinesAsync(who, sessionId, [l], new Dictionary<string, string> { [l.LineOpId] = name });
    }

    public TsdCommands.LineDraft NewLine(Who who, string? productId, string? unknownCode, double qtyDelta,
        string? unit = null, IReadOnlyList<string>? codes = null, JsonObject? extra = null)
    {
        var now = _clock();
        return new TsdCommands.LineDraft(Uuid7.Generate(now), productId, unknownCode, qtyDelta, Envelope.IsoUtc(now),
            who.Sub, who.StationId, unit, codes, extra);
    }

    /// <summary>
    /// Undo posts the compensating line for the latest positive line (per product/unknown code) that the
    /// negative lines have not cancelled yet. Returns null when nothing is left to undo.
    /// </summary>
    public async Task<CommandRecord?> UndoLastAsync(Who who, string sessionId)
    {
        // Rejected lines never reached the server's totals, so neither they nor reversals of them
        // count toward what can be undone.
        var all = _local.Lines(who.Identity, sessionId).Where(l => l.State != LineRejected).ToList();
        var reverseRemaining = new Dictionary<string, double>();
        foreach (var l in all.Where(l => l.QtyDelta < 0))
        {
            var key = KeyOf(l);
            // Subtracting a negative delta accumulates the total reversed quantity per key as a
            // positive number, so a -2 and a -1 give 3.
            reverseRemaining[key] = reverseRemaining.GetValueOrDefault(key) - l.QtyDelta;
        }
        // Newest first, by timestamp and then by line op id ordinal, so two lines in the same
        // millisecond still have a fixed order.
        foreach (var bad in all.Where(l => l.QtyDelta > 0).OrderByDescending(l => l.AtMs).ThenByDescending(l => l.LineOpId, StringComparer.Ordinal))
        {
            var key = KeyOf(bad);
            var cancelled = reverseRemaining.GetValueOrDefault(key);
            // A line counts as already undone when the remaining reversals cover it within 1e-9,
            // and that coverage is consumed before older lines are checked. Example: lines +5 then
            // +3 with one -3 reversal; the +3 is covered, leaving 0, so undo posts -5 for the
            // older line.
            if (cancelled >= bad.QtyDelta - 1e-9) { reverseRemaining[key] = cancelled - bad.QtyDelta; continue; }
            // Only the part not yet cancelled is reversed: a +5 line with 2 already reversed
            // yields -3.
            return await AddLineAsync(who, sessionId, bad.ProductId, bad.UnknownCode, -(bad.QtyDelta - cancelled), bad.Name, bad.Unit, bad.Codes).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Counting batch.</summary>
    public async Task<CommandRecord> AddCountsAsync(Who who, string sessionId, IReadOnlyList<JsonObject> counts)
    {
        var record = await _journal.SubmitAsync(TsdCommands.Counts(Target(who, sessionId), counts, DepsFor(who, sessionId))).ConfigureAwait(false);
        Changed?.Invoke(sessionId);
        return record;
    }

    /// <summary>Resolution batch.</summary>
    public async Task<CommandRecord> ResolveAsync(Who who, string sessionId, IReadOnlyList<JsonObject> resolutions)
    {
        var record = await _journal.SubmitAsync(TsdCommands.Resolve(Target(who, sessionId), resolutions, DepsFor(who, sessionId))).ConfigureAwait(false);
        Changed?.Invoke(sessionId);
        return record;
    }

    /// <summary>The commands of one session still waiting on the device (neither finished nor quarantined).</summary>
    public async Task<IReadOnlyList<CommandRecord>> QueuedAsync(string sessionId)
    {
        var pending = await _journal.PendingAsync(TsdCommands.Entity(sessionId)).ConfigureAwait(false);
        // Finished, failed and quarantined records are filtered out, so only commands still able
        // to be sent are returned.
        return pending.Where(r => r.State is not (CommandState.Rejected or CommandState.Conflict) && !r.IsQuarantined).ToList();
    }

    public async Task<CommandRecord> SubmitAsync(Who who, string sessionId)
    {
        var record = await _journal.SubmitAsync(TsdCommands.Submit(Target(who, sessionId), DepsFor(who, sessionId))).ConfigureAwait(false);
        // Status is set optimistically once the command is queued; the server's answer may later
        // override it.
        SetStatus(who, sessionId, TsdSessionStatus.Submitted);
        return record;
    }

    public async Task<CommandRecord> ReopenAsync(Who who, string sessionId, string? reason = null)
    {
        // Reopen is queued without dependencies on the open command, unlike submit and cancel.
        var record = await _journal.SubmitAsync(TsdCommands.Reopen(Target(who, sessionId), reason)).ConfigureAwait(false);
        SetStatus(who, sessionId, TsdSessionStatus.Open);
        return record;
    }

    public async Task<CommandRecord> CancelAsync(Who who, string sessionId, string? reason = null)
    {
        var record = await _journal.SubmitAsync(TsdCommands.Cancel(Target(who, sessionId), reason, DepsFor(who, sessionId))).ConfigureAwait(false);
        SetStatus(who, sessionId, TsdSessionStatus.Cancelled);
        return record;
    }

    /// <summary>
    /// The post request for a local session. The session revision goes along as the base only when
    /// <c>withBase</c> is set and the revision is positive.
    /// </summary>
    public CommandRequest PostRequest(Who who, TsdLocalSession session, bool withBase = true)
    {
        // A revision of 0 means the server has never confirmed the session, so no base is sent.
        long? baseRevision = withBase && session.Rev > 0 ? session.Rev : null;
        return TsdCommands.Post(Target(who, session.Id), baseRevision);
    }

    // ------------------------------------------------------------------ local queries

    public TsdLocalSession? Session(Who who, string id) => _local.Session(who.Identity, id);
    public IReadOnlyList<TsdLocalSession> Sessions(Who who) => _local.Sessions(who.Identity, who.WarehouseId);
    public IReadOnlyList<TsdLocalLine> Lines(Who who, string sessionId) => _local.Lines(who.Identity, sessionId);

    // ------------------------------------------------------------------ reconciliation from an outcome/response

    /// <summary>
    /// Applies an outcome to the local model. Lines take their states from the command's item results;
    /// the session takes status, revision, line count and totals from the answer's session summary.
    /// Uncertain changes nothing until a drain or a read verifies.
    /// </summary>
    public Task OnAnswerAsync(OutgoingCommand command, ServerOutcome outcome)
    {
        var raw = outcome switch
        {
            ServerOutcome.Applied a => a.Raw,
            ServerOutcome.Rejected j => j.Raw,
            ServerOutcome.Conflict c => c.Raw,
            _ => null,
        };
        // An uncertain answer may or may not have applied, so lines stay pending and the session
        // is untouched until a later read or drain settles it.
        if (outcome is ServerOutcome.Uncertain) return Task.CompletedTask;

        var body = TsdJson.ParseObject(raw);
        var lines = _local.LinesOf(command.OperationId);
        if (outcome is ServerOutcome.Applied)
        {
            // When an op id appears more than once in the item results, the last entry wins.
            var itemResults = TsdItemResult.ParseAll(body).GroupBy(r => r.OpId).ToDictionary(g => g.Key, g => g.Last());
            foreach (var line in lines)
            {
                var result = itemResults.GetValueOrDefault(line.LineOpId);
                // Any item state other than rejected or replayed, including a missing result for
                // the line, is treated as applied because the command as a whole was applied.
                var state = result?.State switch
                {
                    LineRejected => LineRejected,
                    LineReplayed => LineReplayed,
                    _ => LineApplied,
                };
                _local.SettleLine(line.LineOpId, state, result?.Code, result?.EventList ?? Array.Empty<string>());
            }
        }
        else if (outcome is ServerOutcome.Rejected rejected)
            foreach (var line in lines)
                _local.SettleLine(line.LineOpId, LineRejected, rejected.Code, Array.Empty<string>()); // a session-level denial sinks the whole batch
        else if (outcome is ServerOutcome.Conflict conflict)
            foreach (var line in lines)
                _local.SettleLine(line.LineOpId, LineRejected, conflict.Code, Array.Empty<string>());

        var summary = TsdSessionSummary.Parse(TsdJson.Obj(body, "session"));
        var sessionId = summary?.Id
            ?? TsdJson.Str(TsdJson.ParseObject(command.PayloadJson), "sessionId");     // conflict on a command that carries it
        if (sessionId == null) return Task.CompletedTask;

        var error = outcome switch
        {
            ServerOutcome.Rejected j => j.Code,
            ServerOutcome.Conflict c => c.Code,
            _ => null,
        };
        // Line and count batches leave the session-level error as it is.
        var sessionLevel = command.Record.Type is not ("tsd.line" or "tsd.count");
        foreach (var existing in _local.SessionsById(sessionId))
        {
            _local.PutSession(existing with
            {
                Status = summary is null ? existing.Status : TsdSessionStatuses.Wire(summary.Status) ?? existing.Status,
                Rev = Math.Max(existing.Rev, summary?.Rev ?? 0),
                LinesCount = summary?.LinesCount ?? existing.LinesCount,
                TotalsJson = summary != null && summary.TotalsMap.Count > 0 ? TotalsJson(summary.TotalsMap) : existing.TotalsJson,
                Error = sessionLevel ? error : existing.Error,
                UpdatedAtMs = _clock()
            });
        }
        Changed?.Invoke(sessionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Settles pending local lines from the journal: a command that is gone counts as applied, a finished
    /// or failed one as rejected, a quarantined one as rejected with "quarantine".
    /// </summary>
    public void Reconcile()
    {
        var touched = new HashSet<string>();
        foreach (var line in _local.PendingLines())
        {
            var record = _journal.Record(line.OperationId);
            // The journal drops a record once it has been fully handled, so a line whose command
            // is gone is taken as applied.
            if (record == null) { _local.SettleLine(line.LineOpId, LineApplied, null, Array.Empty<string>()); }
            else if (record.State is CommandState.Rejected or CommandState.Conflict) { _local.SettleLine(line.LineOpId, LineRejected, record.Code, Array.Empty<string>()); }
            else if (record.IsQuarantined) { _local.SettleLine(line.LineOpId, LineRejected, "quarantine", Array.Empty<string>()); }
            else continue;
            touched.Add(line.SessionId);
        }
        // Change events are raised after the loop, once per session, not once per line.
        foreach (var id in touched) Changed?.Invoke(id);
    }

    /// <summary>Purges the local cache of every identity but the given one.</summary>
    public void Purge(string exceptIdentity) => _local.Purge(exceptIdentity);

    // ------------------------------------------------------------------ helpers

    /// <summary>The session's open command while the journal still holds it — what the next one orders after.</summary>
    private IReadOnlyList<string> DepsFor(Who who, string sessionId)
    {
        var openOp = _local.Session(who.Identity, sessionId)?.OpenOperationId;
        // Later commands depend on the open command only while it is still in the journal; once it
        // is gone the server has it and no ordering is needed.
        return openOp != null && _journal.Record(openOp) != null ? [openOp] : Array.Empty<string>();
    }

    /// <summary>
    /// The "?" prefix separates unknown codes from product ids so the two never share a key; a line
    /// with neither falls back to "?" alone.
    /// </summary>
    private static string KeyOf(TsdLocalLine l) => l.ProductId ?? "?" + l.UnknownCode;

    private void SetStatus(Who who, string sessionId, TsdSessionStatus status)
    {
        var s = _local.Session(who.Identity, sessionId);
        if (s == null) return;
        _local.PutSession(s with { Status = TsdSessionStatuses.Wire(status), UpdatedAtMs = _clock() });
        Changed?.Invoke(sessionId);
    }

    public static string TotalsJson(IReadOnlyDictionary<string, double> t)
    {
        var j = new JsonObject();
        foreach (var (k, v) in t) j[k] = TsdJson.Number(v);
        return j.ToJsonString();
    }

    public static IReadOnlyDictionary<string, double> ParseTotals(string? json)
    {
        var result = new Dictionary<string, double>();
        var obj = TsdJson.ParseObject(json);
        // Values that cannot be read as numbers are stored as 0 rather than dropped.
        if (obj != null) foreach (var (k, v) in obj) result[k] = TsdJson.AsDouble(v) ?? 0;
        return result;
    }

    internal static long? ParseIso(string? s) =>
        string.IsNullOrEmpty(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? null : d.ToUnixTimeMilliseconds();

    /// <summary>The operator, station and store a command is issued for.</summary>
    public sealed record Who(string Identity, string OwnerId, string Sub, string StationId, string WarehouseId, string LocationId);
}
