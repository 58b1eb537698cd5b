using System.Text.Json;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

// A manager's approval taken on another device. Three boundaries around it,
// on purpose: transport (RemoteApprovalApi), state (here — the wait, the
// cancel and who lands on) and UI.
//
// The server consumes once. So the wait happens inside the confirm, and the
// button gates on Ready: with no connection there is no approval and the
// operation waits.
public sealed class RemoteApprovalFlow
{
    // 2.5s between reads of the request while waiting.
    public const int PollMs = 2500;
    public const int NoteMax = 300;

    public const string ViaRemote = "remote";

    // Why a wait ended for good.
    public enum Reason { Denied, TakenOver, Expired, CheckChanged, Cancelled, Error, TooMany }

    public abstract record Phase
    {
        public sealed record Idle : Phase;
        public sealed record Sending : Phase;
        public sealed record Waiting(RemoteApprovalRequest Request, bool Unsaved) : Phase;
        public sealed record Applying(RemoteApprovalRequest Request) : Phase;

        // Consuming failed on the network. The server may already have taken
        // it, so this is never a plain `rejected` — retry asks the server
        // again and adopts whatever it answers.
        public sealed record ApplyFailed(RemoteApprovalRequest Request) : Phase;

        // Terminal. Which reason it is decides the buttons.
        public sealed record Final(Reason Why, RemoteApprovalPerson? By = null, string? Note = null) : Phase
        {
            /// <summary>
            /// Denied and TakenOver are a manager's decision, so only the other reasons offer a
            /// retry.
            /// </summary>
            public bool CanRetry => Why is not (Reason.Denied or Reason.TakenOver);
            public bool IsError => Why is Reason.Expired or Reason.CheckChanged or Reason.Error or Reason.TooMany;
        }
    }

    // What the panel decided, ready to post.
    public sealed record Ask(
        string LocationId,
        string Kind,
        string Detail,
        string? OperatorTicket,
        Func<System.Threading.CancellationToken, Task<RemoteApprovalContext>> Context);

    public RemoteApprovalFlow(
        RemoteApprovalApi api,
        TimeSpan? poll = null,
        Func<DateTimeOffset>? now = null,
        Func<string>? newOpId = null,
        Func<TimeSpan, System.Threading.CancellationToken, Task>? delay = null)
    {
        _api = api;
        _poll = poll ?? TimeSpan.FromMilliseconds(PollMs);
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _newOpId = newOpId ?? (() => "op-" + Guid.NewGuid().ToString("D"));
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    readonly RemoteApprovalApi _api;
    readonly TimeSpan _poll;
    readonly Func<DateTimeOffset> _now;
    readonly Func<string> _newOpId;
    readonly Func<TimeSpan, System.Threading.CancellationToken, Task> _delay;

    readonly object _gate = new();
    Ask? _ask;
    CancellationTokenSource? _job;
    string _opId = "";
    Phase _phase = new Phase.Idle();
    public Phase Current { get { lock (_gate) return _phase; } }
    public event Action<Phase>? Changed;
    public event Action<ReceiptApproval>? Approved;
    public event Action? Finished;

    // The optional message the manager reads on their phone, at most NoteMax
    // characters.
    public string Note { get; private set; } = "";
    public bool Ready { get { lock (_gate) return _ask is not null; } }

    // True while a request is being sent, waited on or consumed.
    public bool Active => Current is Phase.Sending or Phase.Waiting or Phase.Applying or Phase.ApplyFailed;

    public void Start(Ask ask)
    {
        // Starting a new ask first drops the old one, including its row on the server.
        Abandon();
        lock (_gate) _ask = ask;
        Note = "";
        Set(new Phase.Idle());
    }

    /// <summary>
    /// Longer text is cut, not rejected: 350 characters keep the first 300.
    /// </summary>
    public void SetNote(string text) =>
        Note = text.Length <= NoteMax ? text : text[..NoteMax];

    public Task SendAsync()
    {
        Ask? ask;
        CancellationToken ct;
        lock (_gate)
        {
            ask = _ask;
            if (ask is null || _phase is not (Phase.Idle or Phase.Final)) return Task.CompletedTask;
            // Stops any loop left from an earlier send before this one starts, so two waits never
            // poll at once.
            _job?.Cancel();
            _job = new CancellationTokenSource();
            ct = _job.Token;
            _phase = new Phase.Sending();
        }
        // Raised after the gate is released, like in Set, so handlers never run while holding the
        // lock.
        Changed?.Invoke(new Phase.Sending());
        return RunAsync(ask, ct);
    }

    // Sends, then waits. Each hop re-checks Still: after a Cancel nobody is
    // at this sheet any more, so a late answer lands nowhere.
    async Task RunAsync(Ask a, CancellationToken ct)
    {
        RemoteApprovalRequest req;
        bool unsaved;
        try
        {
            var ctx = await a.Context(ct).ConfigureAwait(false);
            var wire = RemoteApprovalFingerprint.Wire(a.Kind, a.Detail, ctx);
            var created = await _api.CreateAsync(
                a.LocationId, a.Kind, a.Detail, Note, wire, a.OperatorTicket, ct).ConfigureAwait(false);
            req = created;
            // No order id in the fingerprint means the check was not saved yet.
            unsaved = wire.OrderId is null;
            // Made once per created request and reused by every consume attempt, including
            // RetryApplyAsync, so a retry after a lost answer sends the same op id as the first
            // try.
            _opId = _newOpId();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (Still(a)) Set(new Phase.Final(
                RemoteApprovalApi.ErrorCode(ex) == "too_many_open_requests" ? Reason.TooMany : Reason.Error));
            return;
        }
        if (!Still(a)) return;
        Set(new Phase.Waiting(req, unsaved));

        while (!ct.IsCancellationRequested)
        {
            try { await _delay(_poll, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Another path may have moved the phase on during the delay; polling only continues
            // while it is still Waiting.
            if (!Still(a) || Current is not Phase.Waiting) return;

            RemoteApprovalRequest row;
            try { row = await _api.GetAsync(req.LocationId, req.Id, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // The error carries the request and it is no longer pending.
                // Stop asking; there is nothing to wait for.
                var fin = RemoteApprovalApi.RequestFromError(ex);
                // Any non-pending status found in the error ends as Cancelled, whatever that
                // status is.
                if (fin is not null && fin.Status != "pending")
                {
                    Set(new Phase.Final(Reason.Cancelled));
                    break;
                }
                // No retry limit: a failed read just waits another poll interval.
                continue; // one bad read is not worth giving up the wait
            }
            if (!Still(a)) return;
            switch (row.Status)
            {
                case "pending": continue;
                case "approved": await ApplyAsync(a, row, ct).ConfigureAwait(false); return;
                case "denied": Set(new Phase.Final(Reason.Denied, row.DecidedBy, row.DecisionNote)); return;
                case "taken_over": Set(new Phase.Final(Reason.TakenOver, row.DecidedBy)); return;
                case "expired": Set(new Phase.Final(Reason.Expired)); return;
                default: Set(new Phase.Final(Reason.Cancelled)); return;
            }
        }
    }

    // If there is no answer the result is unknown, NOT rejected — the server
    // may already have taken it. Only a clean failure from the server ends it.
    async Task ApplyAsync(Ask a, RemoteApprovalRequest req, CancellationToken ct)
    {
        Set(new Phase.Applying(req));
        try
        {
            // The context is read again at consume time, so the fingerprint describes the check as
            // it is now, not as it was when the request was sent; a difference comes back as
            // check_changed.
            var ctx = await a.Context(ct).ConfigureAwait(false);
            var wire = RemoteApprovalFingerprint.Wire(a.Kind, a.Detail, ctx);
            var (row, ticket) = await _api.ConsumeAsync(req.LocationId, req.Id, _opId, wire, ct)
                .ConfigureAwait(false);

            Action<ReceiptApproval>? ok;
            lock (_gate)
            {
                if (_ask != a) return; // Cancel is deliberate; nobody is here to settle for
                // Clearing the ask before Approved fires makes Ready false and Still fail, so no
                // later read or retry for this sheet can consume or settle again.
                _ask = null;
                _phase = new Phase.Idle();
            }
            Changed?.Invoke(new Phase.Idle());

            // The decider from the consume answer wins, falling back to the row seen while
            // polling; with neither, BySub is empty.
            var by = row.DecidedBy ?? req.DecidedBy;
            ok = Approved;
            ok?.Invoke(new ReceiptApproval
            {
                BySub = by?.Sub ?? "",
                ByName = by?.Name,
                ByRole = by?.Role,
                Kind = a.Kind,
                Detail = a.Detail,
                At = _now().ToUniversalTime().ToString("O"),
                Ticket = string.IsNullOrWhiteSpace(ticket) ? null : ticket,
                Via = ViaRemote,
                RequestId = req.Id,
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!Still(a)) return;
            Set(RemoteApprovalApi.ErrorCode(ex) switch
            {
                "check_changed" => new Phase.Final(Reason.CheckChanged),
                "expired" => new Phase.Final(Reason.Expired),
                "already_consumed" or "not_approved" => new Phase.Final(Reason.Cancelled),
                _ => new Phase.ApplyFailed(req), // network or a real fault: ask again
            });
        }
    }

    public Task RetryApplyAsync()
    {
        Ask? a;
        CancellationToken ct;
        RemoteApprovalRequest req;
        lock (_gate)
        {
            a = _ask;
            // Retry is only allowed from ApplyFailed; the phase stays there until ApplyAsync sets
            // Applying.
            if (a is null || _phase is not Phase.ApplyFailed f) return Task.CompletedTask;
            req = f.Request;
            _job?.Cancel();
            _job = new CancellationTokenSource();
            ct = _job.Token;
        }
        return ApplyAsync(a, req, ct);
    }

    // A fresh remote approval without closing the sheet.
    public void Again() { if (Current is Phase.Final) Set(new Phase.Idle()); }

    public void Cancel()
    {
        Abandon();
        // Finished fires even when nothing was active.
        var f = Finished;
        f?.Invoke();
    }

    // Dropping the flow entirely. Cancels the wait and, once a row exists,
    // takes it off the server too — otherwise closing the sheet leaves a live
    // request a manager can approve after nobody needs it, which is exactly
    // what cancel exists for.
    public void Abandon()
    {
        RemoteApprovalRequest? req;
        bool was;
        lock (_gate)
        {
            _job?.Cancel();
            _job = null;
            // Only Waiting and ApplyFailed carry a row to take off the server.
            req = _phase is Phase.Waiting w ? w.Request : _phase is Phase.ApplyFailed f ? f.Request : null;
            // Changed fires only if there was something live, so repeated Abandon calls stay
            // quiet.
            was = _ask is not null || _phase is not Phase.Idle;
            _ask = null;
            _phase = new Phase.Idle();
        }
        if (was) Changed?.Invoke(new Phase.Idle());
        // A vanished sheet cancels its own row. Best effort and detached: it has
        // to get past the wait's cancellation, and a failure is not anyone's to
        // see.
        if (req is not null)
            Task.Run(async () =>
            {
                try { await _api.CancelAsync(req.LocationId, req.Id, CancellationToken.None).ConfigureAwait(false); }
                catch { }
            });
    }

    bool Still(Ask a) { lock (_gate) return _ask == a; }

    void Set(Phase p)
    {
        lock (_gate) _phase = p;
        Changed?.Invoke(p);
    }

    // "M:SS" left until expiry, held at 0:00 once past so a lag between the
    // server's clock and ours does not show a negative countdown; null when
    // the time does not parse.
    public static string? LeftLabel(string expiresAt, DateTimeOffset now)
    {
        // A time with no offset is read as UTC.
        if (!DateTimeOffset.TryParse(expiresAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var exp)) return null;
        // The cast drops fractional seconds: 95.7 seconds left gives 95, shown as "1:35".
        var secs = Math.Max(0, (long)(exp - now).TotalSeconds);
        return $"{secs / 60}:{secs % 60:00}";
    }
}
