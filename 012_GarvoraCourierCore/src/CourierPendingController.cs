using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Canon;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>The single owner of courier pending actions. Confirmation runs off the caller's
/// thread by construction.</summary>
public sealed class CourierPendingController
{
    private readonly object _stateLock = new();
    private ImmutableDictionary<string, CourierPending.Entry> _pending = ImmutableDictionary<string, CourierPending.Entry>.Empty;
    // The allocator-owned identity, guarded with pending. A readable pending snapshot never
    // grants authority without yielding the same command instance right now.
    private readonly Dictionary<string, CourierPending.CommandContext> _commands = [];

    /// <summary>
    /// Takes domain, order id and token; null means the canon file was not found.
    /// </summary>
    private readonly Func<string?, string, CancellationToken, Task<OrderFile?>> _fetchCanon;
    private readonly Func<long, CancellationToken, Task> _sleep;
    /// <param name="fetchCanon">Fetches one order's canon file by domain and order id;
    /// null on miss.</param>
    public CourierPendingController(
        Func<string?, string, CancellationToken, Task<OrderFile?>> fetchCanon,
        Func<long, CancellationToken, Task>? sleep = null)
    {
        _fetchCanon = fetchCanon;
        // The default sleep honours cancellation, so cancelling ct ends a poll wait early.
        _sleep = sleep ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
    }

    /// <summary>
    /// Readers get the published immutable snapshot without taking the lock; writes happen only
    /// under _stateLock.
    /// </summary>
    public IReadOnlyDictionary<string, CourierPending.Entry> Pending => System.Threading.Volatile.Read(ref _pending);
    /// <summary>Snapshot transitions only. A caller must yield current authority before
    /// starting a request. Completion handlers must still discard results if not current.</summary>
    public event System.Action? Changed;

    /// <summary>True only while this exact allocator-owned command instance remains the one
    /// permitted to settle its identified order.</summary>
    public bool IsCurrent(string orderId, CourierPending.CommandContext context)
    {
        // Equality is record equality, so the GUID command id must match as well as the courier
        // fields.
        lock (_stateLock)
            return _commands.TryGetValue(orderId, out var current) && current == context;
    }

    /// <summary>The owner's current settle-up decision (render-side observation only).</summary>
    public CourierPending.Entry? EntryFor(string orderId) => Pending.GetValueOrDefault(orderId);

    /// <summary>True while a local pending entry blocks server recomputation of this order.
    /// Lifecycle is read from the controller, never reconstructed from UI fields.</summary>
    public bool IsBlocked(string orderId, CourierPending.CommandContext now)
        => CourierPending.Blocks(Pending.GetValueOrDefault(orderId), now);

    /// <summary>Atomically starts one server command against any published local pending.
    /// False means another fire, failure record, or success record still owns the outcome.</summary>
    public bool Begin(CourierPending.Entry entry)
    {
        lock (_stateLock)
        {
            // A pending entry with the same delivery context blocks any new command, including one
            // left by a failure or success record, until it is cleared or dropped as stale.
            if (CourierPending.Blocks(_pending.GetValueOrDefault(entry.Order.OrderId), entry.Context))
                return false;
            // Makes this context the authority before publishing, so a late result from an older
            // command fails its current-command check.
            _commands[entry.Order.OrderId] = entry.Context;
            // Sending keeps confirmation and recheck out until SendFinished closes the window.
            PutLocked(entry with { Sending = true });
            return true;
        }
    }

    /// <summary>Atomically makes this command current for its order and publishes its entry.</summary>
    public void Register(CourierPending.Entry entry)
    {
        lock (_stateLock)
        {
            // Unlike Begin, this overrides any existing pending entry without a blocking check.
            _commands[entry.Order.OrderId] = entry.Context;
            PutLocked(entry);
        }
    }

    /// <summary>Atomically closes the exact transport window. False means this command is no
    /// longer authority for the order, so the caller must not register any result or clear.</summary>
    public bool SendFinished(string orderId, CourierPending.CommandContext context)
    {
        lock (_stateLock)
        {
            if (!_commands.TryGetValue(orderId, out var current) || current != context) return false;
            var entry = _pending.GetValueOrDefault(orderId);
            // The published entry must belong to this exact command too; the command table alone
            // is not enough.
            if (entry is null || entry.Context != context) return false;
            if (entry.Sending)
                PutLocked(entry with { Sending = false });
            return true;
        }
    }

    /// <summary>Clears the order only while this exact command is still current.</summary>
    public bool ClearIfCurrent(string orderId, CourierPending.CommandContext context)
    {
        lock (_stateLock)
        {
            if (!_commands.TryGetValue(orderId, out var current) || current != context)
                return false;
            Clear(orderId);
            return true;
        }
    }

    /// <summary>Drops the order's pending entry and its current command.</summary>
    public void Clear(string orderId)
    {
        lock (_stateLock)
        {
            // Both maps are cleared together so no command survives without its entry.
            _commands.Remove(orderId);
            Publish(_pending.Remove(orderId));
        }
    }

    /// <summary>Logout/account wipe. A later read defaults to Unknown rather than inheriting
    /// the previous operator's settlement state.</summary>
    public void ClearAll()
    {
        lock (_stateLock)
        {
            _commands.Clear();
            Publish(ImmutableDictionary<string, CourierPending.Entry>.Empty);
        }
    }

    /// <summary>Drops pending entries whose live order now carries a different delivery
    /// context.</summary>
    public void DropStaleWith(IReadOnlyList<CourierOrder> liveOrders)
    {
        lock (_stateLock)
        {
            var byId = new Dictionary<string, CourierOrder>();
            // When an id repeats in the live list, the last order wins.
            foreach (var o in liveOrders) byId[o.OrderId] = o;
            var next = _pending;
            foreach (var (id, entry) in _pending)
            {
                // Orders missing from the live list are kept; only a positive context change drops
                // an entry.
                if (!byId.TryGetValue(entry.Order.OrderId, out var live)) continue;
                if (!CourierPending.SameContext(
                    entry.Context,
                    new CourierPending.CommandContext(
                        live.CourierSub,
                        live.TakenAt,
                        entry.Context.ExpectedPaidMethod)))
                {
                    next = next.Remove(id);
                    _commands.Remove(id);
                }
            }
            Publish(next);
        }
    }

    /// <summary>Polls canon under the same courierSub until Success / Superseded /
    /// NotDelivered, otherwise Unknown.</summary>
    public async Task<CourierCodConfirm.Completion> ConfirmSimpleAsync(
        CourierOrder order,
        CourierPending.Kind kind,
        CourierPending.CommandContext context,
        IReadOnlyList<long>? delaysMs = null,
        CancellationToken ct = default)
    {
        // Kinds without a verdict, such as Deliver or an actor-less Take, return Unknown and leave
        // the pending entry untouched.
        var verdict = CourierPending.SimpleVerdict(kind, context);
        if (verdict is null) return CourierCodConfirm.Completion.Unknown.Instance;
        // The captured entry instance serves as a token; Settle accepts the result only if that
        // exact instance is still published.
        var token = Capture(order.OrderId, context);
        if (token is null) return CourierCodConfirm.Completion.Stale.Instance;
        var outcome = await CanonConfirm.AwaitAsync(async () =>
        {
            var det = await ReadCanonAsync(order.Domain, order.OrderId, ct).ConfigureAwait(false);
            // A failed or missing fetch becomes null, which the poller treats as having no verdict
            // yet.
            return det is null ? null : verdict(det);
        }, delaysMs ?? CanonConfirm.VerifyDelaysMs, _sleep, ct).ConfigureAwait(false);
        return Settle(order, kind, context, ToCompletion(outcome), token);
    }

    /// <summary>Delivery confirmation through the COD-aware poll. The Unknown path keeps the
    /// entry pending; it never auto-marks delivered.</summary>
    public async Task<CourierCodConfirm.Completion> ConfirmDeliverAsync(
        CourierOrder order,
        CourierPending.CommandContext context,
        IReadOnlyList<long>? delaysMs = null,
        CancellationToken ct = default)
    {
        var token = Capture(order.OrderId, context);
        if (token is null) return CourierCodConfirm.Completion.Stale.Instance;
        var completion = await CourierCodConfirm.AwaitCompletionAsync(
            order, context.CourierSub ?? "", context.ExpectedPaidMethod,
            () => ReadCanonAsync(order.Domain, order.OrderId, ct),
            delaysMs ?? CanonConfirm.VerifyDelaysMs, _sleep, ct).ConfigureAwait(false);
        return Settle(order, CourierPending.Kind.Deliver, context, completion, token);
    }

    /// <summary>Re-polls canon for an existing pending entry whose send has finished, then
    /// settles it.</summary>
    public async Task<CourierCodConfirm.Completion> RecheckAsync(
        string orderId,
        CourierPending.CommandContext? context = null,
        CancellationToken ct = default)
    {
        // The entry is read under the lock, but polling happens outside it, so the result passes
        // Settle's reference check to count.
        CourierPending.Entry entry;
        lock (_stateLock)
        {
            // With no context given, any settled entry may be rechecked; with one, it must be the
            // current command.
            if (context is not null
                && (!_commands.TryGetValue(orderId, out var expected) || expected != context))
                return CourierCodConfirm.Completion.Stale.Instance;
            var pending = _pending.GetValueOrDefault(orderId);
            // Nothing pending means there is nothing to recheck.
            if (pending is null) return CourierCodConfirm.Completion.Unknown.Instance;
            // An open send window is still owned by the sender and is not rechecked.
            if (pending.Sending || (context is not null && pending.Context != context))
                return CourierCodConfirm.Completion.Stale.Instance;
            entry = pending;
        }
        CourierCodConfirm.Completion completion;
        // Deliver uses the COD-aware poll with the recheck schedule; other kinds use their canon
        // verdict.
        if (entry.Kind == CourierPending.Kind.Deliver)
            completion = await CourierCodConfirm.AwaitCompletionAsync(
                entry.Order,
                entry.Context.CourierSub ?? "",
                entry.Context.ExpectedPaidMethod,
                () => ReadCanonAsync(entry.Order.Domain, orderId, ct),
                CourierCodConfirm.RecheckTicksMs, _sleep, ct).ConfigureAwait(false);
        else
        {
            var verdict = CourierPending.SimpleVerdict(entry.Kind, entry.Context);
            if (verdict is null)
                completion = CourierCodConfirm.Completion.Unknown.Instance;
            else
            {
                var outcome = await CanonConfirm.AwaitAsync(async () =>
                {
                    var det = await ReadCanonAsync(entry.Order.Domain, orderId, ct)
                        .ConfigureAwait(false);
                    return det is null ? null : verdict(det);
                }, CourierCodConfirm.RecheckTicksMs, _sleep, ct).ConfigureAwait(false);
                completion = ToCompletion(outcome);
            }
        }
        return Settle(entry.Order, entry.Kind, entry.Context, completion, entry);
    }

    /// <summary>
    /// Returns null while sending or when the entry or current command belongs to a different
    /// context.
    /// </summary>
    private CourierPending.Entry? Capture(string orderId, CourierPending.CommandContext context)
    {
        lock (_stateLock)
        {
            var entry = _pending.GetValueOrDefault(orderId);
            return entry is null
                || entry.Sending
                || entry.Context != context
                || !_commands.TryGetValue(orderId, out var current)
                || current != context
                ? null
                : entry;
        }
    }
    private async Task<OrderFile?> ReadCanonAsync(string? domain, string orderId, CancellationToken ct)
    {
        // Fetch errors count as a miss so polling continues; cancellation is rethrown only when
        // this token requested it.
        try
        { return await _fetchCanon(domain, orderId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }

    private CourierCodConfirm.Completion Settle(
        CourierOrder order,
        CourierPending.Kind kind,
        CourierPending.CommandContext context,
        CourierCodConfirm.Completion completion,
        CourierPending.Entry tokenEntry)
    {
        lock (_stateLock)
        {
            var pendingNow = _pending.GetValueOrDefault(order.OrderId);
            // Reference equality ensures no other transition republished the entry while polling
            // ran outside the lock.
            if (!ReferenceEquals(pendingNow, tokenEntry)
                || !_commands.TryGetValue(order.OrderId, out var current)
                || current != context)
                return CourierCodConfirm.Completion.Stale.Instance;
            switch (completion)
            {
                // Unknown keeps the action pending, and each PutLocked clears Sending and any
                // earlier payment flags.
                case CourierCodConfirm.Completion.Unknown:
                    PutLocked(new CourierPending.Entry(
                        order,
                        kind,
                        context));
                    break;
                case CourierCodConfirm.Completion.PaymentUnchecked:
                    PutLocked(new CourierPending.Entry(
                        order,
                        kind,
                        context,
                        PaymentUnchecked: true));
                    break;
                case CourierCodConfirm.Completion.PaymentRejected:
                    PutLocked(new CourierPending.Entry(
                        order,
                        kind,
                        context,
                        PaymentRejected: true));
                    break;
                // Definitive outcomes remove the entry but keep the command in _commands, so
                // IsCurrent stays true until something clears or replaces it.
                default:
                    Publish(_pending.Remove(order.OrderId));
                    break;
            }
            return completion;
        }
    }

    // Caller owns _stateLock, making read/check/write one serialized section.
    private void PutLocked(CourierPending.Entry entry)
        => Publish(_pending.SetItem(entry.Order.OrderId, entry));

    private void Publish(ImmutableDictionary<string, CourierPending.Entry> next)
    {
        // Unchanged maps publish nothing, so Changed fires only on a real transition.
        if (ReferenceEquals(next, _pending)) return;
        System.Threading.Volatile.Write(ref _pending, next);
        // Changed fires while _stateLock is held, so handlers run inside the serialized section.
        Changed?.Invoke();
    }

    /// <summary>
    /// Any outcome other than Confirmed, Superseded or Unconfirmed becomes Unknown, which keeps the
    /// entry pending.
    /// </summary>
    private static CourierCodConfirm.Completion ToCompletion(CanonOutcome outcome) => outcome switch
    {
        CanonOutcome.Confirmed => CourierCodConfirm.Completion.Success.Instance,
        CanonOutcome.Superseded => CourierCodConfirm.Completion.Superseded.Instance,
        CanonOutcome.Unconfirmed => CourierCodConfirm.Completion.NotDelivered.Instance,
        _ => CourierCodConfirm.Completion.Unknown.Instance,
    };
}
