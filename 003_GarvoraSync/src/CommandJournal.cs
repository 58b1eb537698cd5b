using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Garvora.Sync;

/// <summary>
/// The durable command journal over an <see cref="ICommandStore"/>: a command is written before
/// the UI hears "submitted", delivered by <see cref="DrainAsync"/> in seq order under the identity
/// it was made under, and followed until the server applies (the row leaves the journal), rejects
/// or conflicts with it. Every write runs in one serial lane, so a decision and its write see one
/// picture of the journal.
/// </summary>
public sealed class CommandJournal
{
    /// <summary>How many passes one drain call runs when new work keeps arriving during it.</summary>
    private const int MaxPassesPerDrain = 4;

    private readonly ICommandStore _store;
    private readonly ICommandIndex _index;
    private readonly CommandDevice _device;
    private readonly Func<ValueTask<CommandActor?>> _actor;
    private readonly Func<long> _clock;
    private readonly SyncPolicy _policy;
    private readonly IJitterSource _jitter;
    private readonly SerialLane _lane = new();
    private readonly SemaphoreSlim _drain = new(1, 1);
    private volatile bool _passRequested;
    private volatile bool _nudged;
    private string? _lastError;

    public CommandJournal(ICommandStore store, CommandDevice device, Func<ValueTask<CommandActor?>> actor,
        Func<long>? clock = null, SyncPolicy? policy = null, IJitterSource? jitter = null)
    {
        _store = store;
        _index = store as ICommandIndex ?? new ScanCommandIndex(store);
        _device = device;
        _actor = actor;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _policy = policy ?? new SyncPolicy();
        _jitter = jitter ?? SystemJitter.Instance;
    }

    /// <summary>Signs a command's @2 intent as it is recorded (a provisioned till's station); none, or a null
    /// answer, records the unsigned envelope.</summary>
    public Autonomy.IStationCommandSigner? Signer { get; set; }

    /// <summary>Raised after every change of the journal, with the new status.</summary>
    public event Action<SyncStatus>? StatusChanged;

    /// <summary>The queue's counts by bucket.</summary>
    public SyncStatus Status
    {
        get
        {
            int pending = 0, submitted = 0, uncertain = 0, uncertainFinancial = 0, conflict = 0, rejected = 0, quarantined = 0;
            foreach (var b in _index.Buckets())
            {
                int n = (int)b.Count;
                if (b.Quarantined) { quarantined += n; continue; }
                switch (b.State)
                {
                    case CommandState.Pending: pending += n; break;
                    case CommandState.Submitted: submitted += n; break;
                    case CommandState.Uncertain when b.Financial: uncertainFinancial += n; break;
                    case CommandState.Uncertain: uncertain += n; break;
                    case CommandState.Conflict: conflict += n; break;
                    case CommandState.Rejected: rejected += n; break;
                }
            }
            long? oldest = new[] { CommandState.Pending, CommandState.Submitted, CommandState.Uncertain }
                .SelectMany(s => _index.ByAge(s, long.MinValue, long.MinValue, 1))
                .Select(r => (long?)r.CreatedAtMs).Min();
            return new SyncStatus
            {
                Pending = pending, Submitted = submitted, Uncertain = uncertain, UncertainFinancial = uncertainFinancial,
                Conflict = conflict, Rejected = rejected, Quarantined = quarantined,
                LastError = _lastError, OldestWaitingCreatedAtMs = oldest,
            };
        }
    }

    /// <summary>The current status, then each change until <paramref name="ct"/> ends.</summary>
    public async IAsyncEnumerable<SyncStatus> StatusUpdates([EnumeratorCancellation] CancellationToken ct = default)
    {
        var channel = Channel.CreateUnbounded<SyncStatus>(new UnboundedChannelOptions { SingleReader = true });
        void OnChanged(SyncStatus s) => channel.Writer.TryWrite(s);
        StatusChanged += OnChanged;
        try
        {
            yield return Status;
            while (true)
            {
                SyncStatus next;
                try { next = await channel.Reader.ReadAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { yield break; }
                yield return next;
            }
        }
        finally { StatusChanged -= OnChanged; }
    }

    /// <summary>Runs <paramref name="work"/> alone in the journal's lane; journal calls inside it run inline.</summary>
    public Task<T> AcceptSerialAsync<T>(Func<Task<T>> work) => _lane.RunAsync(work);

    /// <summary>
    /// Records one command durably. A financial command on an entity whose earlier payment may
    /// have reached the server is refused with <see cref="FinancialUncertainException"/>.
    /// </summary>
    public Task<CommandRecord> SubmitAsync(CommandRequest request) => _lane.RunAsync(async () =>
    {
        if (!JsonText.IsObject(request.PayloadJson)) throw new CommandInputException("payload is not a JSON object");
        if (request.Financial && request.Entity is { } entity && FinancialUncertain(entity) is { } blocking)
            throw new FinancialUncertainException(entity, blocking.OperationId);
        var actor = await _actor().ConfigureAwait(false);
        var record = Insert(request, actor, _clock(), null);
        Changed();
        return record;
    });

    /// <summary>Imports a command from an older queue once, keyed by its operation id; a <paramref name="reason"/> quarantines it.</summary>
    public Task ImportLegacyAsync(CommandRequest request, CommandActor? actor, long at, string? reason = null) => _lane.RunAsync(async () =>
    {
        if (reason is null && !JsonText.IsObject(request.PayloadJson)) throw new CommandInputException("payload is not a JSON object");
        if (request.OperationId.Length > 0 && Read(() => _store.Get(request.OperationId)) is not null) return true;
        Insert(request, actor, at, reason);
        Changed();
        await Task.CompletedTask.ConfigureAwait(false);
        return true;
    });

    private CommandRecord Insert(CommandRequest request, CommandActor? actor, long at, string? quarantine)
    {
        var operationId = request.OperationId.Length > 0 ? request.OperationId : Uuid7.Generate(at);
        return Write(() => _store.InsertWithSeq(seq => Signed(request, new CommandRecord
        {
            OperationId = operationId,
            Seq = seq,
            Type = request.Type,
            Route = request.Route,
            Entity = request.Entity,
            Financial = request.Financial,
            EnvelopeJson = Envelope.Build(operationId, request.Type, actor, _device, request.Scope, request.BaseVersion,
                at, seq, request.Deps, request.Fact),
            PayloadJson = request.PayloadJson,
            Deps = request.Deps,
            Actor = actor,
            State = CommandState.Pending,
            NextAttemptAtMs = at,
            CreatedAtMs = at,
            UpdatedAtMs = at,
            Quarantine = quarantine,
        })));
    }

    /// <summary>The record with its @2 intent signed by <see cref="Signer"/>: the signed wire is its envelope and
    /// the signer its actor.</summary>
    private CommandRecord Signed(CommandRequest request, CommandRecord record) =>
        request.V2 is not null && Signer?.Sign(request, record.Seq, record.OperationId) is { } signed
            ? record with { EnvelopeJson = signed.Wire, Actor = signed.Actor ?? record.Actor }
            : record;

    /// <summary>Asks for another pass once the running one ends.</summary>
    public void RequestPass() => _passRequested = true;

    /// <summary>The network is back: the next pass ignores every row's backoff.</summary>
    public void Nudge()
    {
        _nudged = true;
        _passRequested = true;
    }

    /// <summary>Startup: every waiting row is due at once, and the status is published.</summary>
    public Task RecoverAsync()
    {
        Nudge();
        Changed();
        return Task.CompletedTask;
    }

    /// <summary>The signed-in person changed: rows made under them become due.</summary>
    public Task RefreshAsync() => RecoverAsync();

    public Task<bool> HasWaitingAsync()
    {
        var s = Status;
        return Task.FromResult(s.Waiting + s.UncertainFinancial > 0);
    }

    public CommandRecord? Get(string operationId) => Read(() => _store.Get(operationId));

    /// <summary>The ids of <paramref name="operationIds"/> still in the journal (an applied command leaves it).</summary>
    public IReadOnlySet<string> StillOpen(IReadOnlySet<string> operationIds) => Read(() => _index.Present(operationIds));

    /// <summary>The records the current person may see, in seq order.</summary>
    public async Task<IReadOnlyList<CommandRecord>> SnapshotAsync()
    {
        var current = await _actor().ConfigureAwait(false);
        return Read(() => _store.All()).Where(r => ActorAccess.MayView(r, current)).ToList();
    }

    /// <summary>The records on <paramref name="entity"/>, in seq order.</summary>
    public Task<IReadOnlyList<CommandRecord>> EntityRecordsAsync(string entity)
        => Task.FromResult<IReadOnlyList<CommandRecord>>(Read(() => _index.OfEntity(entity))
            .Select(h => _store.Get(h.OperationId)).OfType<CommandRecord>().ToList());

    /// <summary>The financial command on <paramref name="entity"/> that may have reached the server without a verdict.</summary>
    public CommandRecord? FinancialUncertain(string entity)
        => Read(() => _index.OfEntity(entity))
            .Where(h => h.Financial && h.State == CommandState.Uncertain && !h.IsQuarantined)
            .Select(h => _store.Get(h.OperationId)).FirstOrDefault(r => r is not null);

    /// <summary>Walks the heads of this account's journal page by page, opening the rows <paramref name="needsBody"/> asks for.</summary>
    public async Task ForEachAccountHeadAsync(int pageSize,
        Func<JournalRow, ActorAccess.Relation, bool> needsBody,
        Action<IReadOnlyList<(JournalRow Row, ActorAccess.Relation Relation, CommandRecord? Record)>> page)
    {
        var current = await _actor().ConfigureAwait(false);
        await WalkAsync(pageSize, rows =>
        {
            var list = new List<(JournalRow, ActorAccess.Relation, CommandRecord?)>();
            foreach (var row in rows)
            {
                var relation = ActorAccess.RelationOf(row.Actor, current);
                if (relation == ActorAccess.Relation.OtherAccount) continue;
                list.Add((row, relation, needsBody(row, relation) ? _store.Get(row.OperationId) : null));
            }
            page(list);
        }).ConfigureAwait(false);
    }

    /// <summary>Walks the heads the current person may see, page by page, opening the rows <paramref name="needsBody"/> asks for.</summary>
    public async Task ForEachVisibleHeadAsync(int pageSize, Func<JournalRow, bool> needsBody,
        Action<IReadOnlyList<(JournalRow Head, CommandRecord? Record)>> page)
    {
        var current = await _actor().ConfigureAwait(false);
        await WalkAsync(pageSize, rows =>
        {
            var list = new List<(JournalRow, CommandRecord?)>();
            foreach (var row in rows)
            {
                var relation = ActorAccess.RelationOf(row.Actor, current);
                if (relation == ActorAccess.Relation.OtherAccount) continue;
                var record = needsBody(row) || relation == ActorAccess.Relation.SameAccountOtherPerson ? _store.Get(row.OperationId) : null;
                if (relation == ActorAccess.Relation.SameAccountOtherPerson && (record is null || !ActorAccess.MayView(record, current))) continue;
                list.Add((row, needsBody(row) ? record : null));
            }
            page(list);
        }).ConfigureAwait(false);
    }

    private Task WalkAsync(int pageSize, Action<IReadOnlyList<JournalRow>> visit)
    {
        long after = long.MinValue;
        while (true)
        {
            var rows = Read(() => _index.Page(after, pageSize));
            if (rows.Count == 0) break;
            visit(rows);
            after = rows[^1].Seq;
            if (rows.Count < pageSize) break;
        }
        return Task.CompletedTask;
    }

    /// <summary>The venue's point applied the command for us: it leaves the journal as applied.</summary>
    public Task<bool> SettleByPointAsync(string operationId) => _lane.RunAsync(() =>
    {
        var r = Read(() => _store.Get(operationId));
        if (r is null || r.State is CommandState.Rejected or CommandState.Conflict) return Task.FromResult(false);
        Write(() => { _store.CompleteApplied(operationId, new Dictionary<string, string>()); return true; });
        Changed();
        return Task.FromResult(true);
    });

    /// <summary>Cancels a waiting, never-sent, non-financial command and every command that depends on it; returns the ids removed.</summary>
    public Task<IReadOnlyList<string>> CancelPendingAsync(string operationId) => _lane.RunAsync(() =>
    {
        var r = Read(() => _store.Get(operationId));
        if (r is null || r.Financial || r.State != CommandState.Pending || r.Attempts > 0)
            return Task.FromResult<IReadOnlyList<string>>([]);
        var removed = new List<string>();
        var todo = new Stack<string>([operationId]);
        while (todo.Count > 0)
        {
            var id = todo.Pop();
            if (removed.Contains(id)) continue;
            foreach (var d in Read(() => _index.Dependents(id))) todo.Push(d);
            Write(() => { _store.Delete(id); return true; });
            removed.Add(id);
        }
        Changed();
        return Task.FromResult<IReadOnlyList<string>>(removed);
    });

    /// <summary>Dismisses a rejected command.</summary>
    public Task<bool> AcknowledgeAsync(string operationId) => DismissAsync(operationId, r => r.State == CommandState.Rejected);

    /// <summary>Dismisses a command that ended in a conflict.</summary>
    public Task<bool> ResolveConflictAsync(string operationId) => DismissAsync(operationId, r => r.State == CommandState.Conflict);

    /// <summary>Discards a quarantined command.</summary>
    public Task<bool> DiscardQuarantinedAsync(string operationId) => DismissAsync(operationId, r => r.IsQuarantined);

    private Task<bool> DismissAsync(string operationId, Func<CommandRecord, bool> allowed) => _lane.RunAsync(() =>
    {
        var r = Read(() => _store.Get(operationId));
        if (r is null || !allowed(r)) return Task.FromResult(false);
        Write(() => { _store.Delete(operationId); return true; });
        Changed();
        return Task.FromResult(true);
    });

    /// <summary>Makes a waiting command due now.</summary>
    public Task RetryNowAsync(string operationId) => _lane.RunAsync(() =>
    {
        var r = Read(() => _store.Get(operationId));
        if (r is not null && r.State is CommandState.Pending or CommandState.Submitted or CommandState.Uncertain)
        {
            Write(() => { _store.Update(r with { NextAttemptAtMs = _clock(), UpdatedAtMs = _clock() }); return true; });
            Changed();
        }
        _passRequested = true;
        return Task.FromResult(true);
    });

    /// <summary>
    /// Delivers the due commands in seq order. A command waits for the commands it depends on; a
    /// lost link stops the pass offline, a refused session stops it for sign-in; a command whose
    /// delivery may have reached the server is read back before it is ever sent again.
    /// </summary>
    public async Task<DrainReport> DrainAsync(ICommandTransport transport, CancellationToken ct = default)
    {
        var report = new DrainReport();
        if (!await _drain.WaitAsync(0, ct).ConfigureAwait(false))
        {
            report.Busy = true;
            _passRequested = true;
            return report;
        }
        try
        {
            for (int pass = 0; pass < MaxPassesPerDrain; pass++)
            {
                _passRequested = false;
                bool ignoreBackoff = _nudged;
                _nudged = false;
                report.NextWakeAtMs = null;
                await PassAsync(transport, report, ignoreBackoff, ct).ConfigureAwait(false);
                if (report.StoppedOffline || report.StoppedAuth || !_passRequested) break;
            }
        }
        finally
        {
            _drain.Release();
            Changed();
        }
        return report;
    }

    private async Task PassAsync(ICommandTransport transport, DrainReport report, bool ignoreBackoff, CancellationToken ct)
    {
        var current = await _actor().ConfigureAwait(false);
        foreach (var head in Read(() => _store.All()))
        {
            ct.ThrowIfCancellationRequested();
            var r = Read(() => _store.Get(head.OperationId));
            if (r is null || r.IsQuarantined || r.State is CommandState.Rejected or CommandState.Conflict) continue;
            if (!ActorAccess.MayTransport(r, current, _policy)) continue;
            long now = _clock();
            if (!ignoreBackoff && r.NextAttemptAtMs > now)
            {
                Wake(report, r.NextAttemptAtMs);
                continue;
            }
            if (r.Actor is not null && current is null)
            {
                report.StoppedAuth = true;
                return;
            }
            // A dependency still in the journal has not applied yet.
            if (r.Deps.Count > 0 && Read(() => _index.Present(r.Deps)).Count > 0) continue;
            var outgoing = new OutgoingCommand(r, Read(() => _store.ResolvedIds(r.Deps)));

            if (r.State == CommandState.Uncertain)
            {
                ReceiptRead read;
                try { read = await transport.ReadReceiptAsync(outgoing, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { read = new ReceiptRead.Failed(e.Message, true); }
                switch (read)
                {
                    case ReceiptRead.Found f:
                        Apply(r, f.Outcome, report);
                        continue;
                    case ReceiptRead.Unauthorized:
                        report.StoppedAuth = true;
                        return;
                    case ReceiptRead.Failed { Network: true } failed:
                        Save(r with { LastError = failed.Error, UpdatedAtMs = _clock() });
                        report.StoppedOffline = true;
                        return;
                    case ReceiptRead.Failed failed:
                        Retry(r, r.State, failed.Error, null, report);
                        continue;
                }
                // Not found: it never arrived, so it is sent again.
            }

            SendResult sent;
            try { sent = await transport.SendAsync(outgoing, ct).ConfigureAwait(false); }
            catch (CommandInputException e)
            {
                Save(r with { Quarantine = e.Message, UpdatedAtMs = _clock() });
                report.Quarantined++;
                continue;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                sent = new SendResult.Lost(e.Message);
            }
            switch (sent)
            {
                case SendResult.Answered a:
                    Apply(r with { Attempts = r.Attempts + 1 }, a.Outcome, report);
                    break;
                case SendResult.NotDelivered nd:
                    Save(r with { Attempts = r.Attempts + 1, LastError = nd.Error, UpdatedAtMs = _clock() });
                    _lastError = nd.Error;
                    report.StoppedOffline = true;
                    return;
                case SendResult.Lost lost:
                    Save(r with { State = CommandState.Uncertain, Attempts = r.Attempts + 1, LastError = lost.Error, UpdatedAtMs = _clock() });
                    _lastError = lost.Error;
                    report.Uncertain++;
                    report.StoppedOffline = true;
                    return;
                case SendResult.Retryable retry:
                    Retry(r with { Attempts = r.Attempts + 1 }, r.State, retry.Error, retry.RetryAfterMs, report);
                    break;
                case SendResult.Unauthorized:
                    report.StoppedAuth = true;
                    return;
                case SendResult.Unreadable bad:
                    Save(r with { Quarantine = bad.Error, Attempts = r.Attempts + 1, UpdatedAtMs = _clock() });
                    report.Quarantined++;
                    break;
            }
        }
    }

    /// <summary>Records the server's verdict: applied leaves the journal, rejected and conflict stay for the user, uncertain is read back later.</summary>
    private void Apply(CommandRecord r, ServerOutcome outcome, DrainReport report)
    {
        long now = _clock();
        switch (outcome)
        {
            case ServerOutcome.Applied applied:
                Write(() => { _store.CompleteApplied(r.OperationId, applied.IdMap); return true; });
                report.Applied++;
                break;
            case ServerOutcome.Rejected rejected:
                Save(r with { State = CommandState.Rejected, Code = rejected.Code, ReceiptJson = rejected.Raw, UpdatedAtMs = now });
                report.Rejected++;
                break;
            case ServerOutcome.Conflict conflict:
                Save(r with { State = CommandState.Conflict, Code = conflict.Code, ReceiptJson = conflict.Raw, UpdatedAtMs = now });
                report.Conflicts++;
                break;
            case ServerOutcome.Uncertain uncertain:
                long at = now + (uncertain.CheckAfterMs ?? _policy.DefaultCheckAfterMs);
                Save(r with
                {
                    State = CommandState.Submitted, Code = uncertain.Code, ReceiptJson = uncertain.Raw,
                    NextAttemptAtMs = at, UpdatedAtMs = now,
                });
                Wake(report, at);
                report.Uncertain++;
                break;
        }
        Changed();
    }

    private void Retry(CommandRecord r, CommandState state, string error, long? afterMs, DrainReport report)
    {
        long at = _clock() + (afterMs ?? _policy.Backoff.DelayMs(Math.Max(1, r.Attempts), _jitter));
        Save(r with { State = state, LastError = error, NextAttemptAtMs = at, UpdatedAtMs = _clock() });
        _lastError = error;
        Wake(report, at);
    }

    private static void Wake(DrainReport report, long at)
        => report.NextWakeAtMs = report.NextWakeAtMs is { } w ? Math.Min(w, at) : at;

    private void Save(CommandRecord r)
    {
        Write(() => { _store.Update(r); return true; });
        Changed();
    }

    private void Changed()
    {
        var handler = StatusChanged;
        if (handler is null) return;
        SyncStatus status;
        try { status = Status; }
        catch (Exception) { return; }
        try { handler(status); } catch (Exception) { /* an observer never breaks the journal */ }
    }

    /// <summary>A store failure on a write surfaces as <see cref="JournalWriteException"/>.</summary>
    private static T Write<T>(Func<T> write)
    {
        try { return write(); }
        catch (Exception e) when (e is not (JournalWriteException or CommandInputException or OperationCanceledException
            or Autonomy.StationRefusedException))
        {
            throw new JournalWriteException("command journal write failed: " + e.Message, e);
        }
    }

    private static T Read<T>(Func<T> read) => read();
}
