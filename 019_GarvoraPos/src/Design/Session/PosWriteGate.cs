using System.Runtime.CompilerServices;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Pos.Design.Session;

/// One refused write, as the journal keeps it
public sealed record PosWriteRefusal(PosWritePoint Point, string Member, DateTimeOffset At)
{
    public override string ToString() => $"{PosWriteGate.Code} refused {Point} {Member}";
}

/// A write refused while the store is being designed — not an error, and not a failure
/// to retry. `Code` is `design_mode`
public sealed class PosWriteFrozenException(PosWritePoint point, string member)
    : InvalidOperationException("design_mode: " + member + " refused")
{
    public PosWritePoint Point { get; } = point;

    /// Caller member name
    public string Member { get; } = member;

    public string Code => PosWriteGate.Code;
}

/// Refusal of derived writes while the store is being designed. A refusal is journaled
/// and raised through `Refused`
public sealed class PosWriteGate
{
    public const string Code = "design_mode";

    /// Ring bound for the refusal journal
    public const int JournalMax = 200;

    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly Queue<PosWriteRefusal> _journal = new();
    private int _depth;
    private string? _reason;

    public PosWriteGate(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// The fallback gate when no scope installed one
    public static PosWriteGate Shared { get; } = new();

    /// <summary>
    /// The value flows into awaited calls and tasks started afterwards. A change made inside a
    /// callee does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<PosWriteGate?> Scoped = new();

    /// The gate of the current logical call chain, or the shared one
    public static PosWriteGate Current => Scoped.Value ?? Shared;

    /// Routes this logical call chain to `gate` until disposed
    public static IDisposable Use(PosWriteGate gate)
    {
        var prev = Scoped.Value;
        Scoped.Value = gate;
        // This writes back whatever was current when Use ran, so nested scopes must be disposed in
        // reverse order.
        return new Restore(() => Scoped.Value = prev);
    }

    /// True while any freeze is held
    public bool Frozen
    {
        get { using var g = _lock.EnterScope(); return _depth > 0; }
    }

    /// Why the store is frozen, or null
    public string? Reason
    {
        get { using var g = _lock.EnterScope(); return _depth > 0 ? _reason : null; }
    }

    /// Raised once per refusal recorded, after the lock is released, synchronously on the
    /// refusing call
    public event Action<PosWriteRefusal>? Refused;

    /// Refuse writes until disposed. Freezes nest; the first one names the reason
    public IDisposable Freeze(string reason = "design")
    {
        // Only the outermost freeze sets the reason, so inner freezes do not overwrite it.
        using (_lock.EnterScope()) { if (_depth++ == 0) _reason = reason; }
        int released = 0;
        return new Restore(() =>
        {
            // Each handle counts once. Disposing one handle twice cannot end another holder's
            // freeze.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            using var g = _lock.EnterScope();
            if (_depth > 0 && --_depth == 0) _reason = null;
        });
    }

    public IReadOnlyList<PosWriteRefusal> Journal
    {
        get { using var g = _lock.EnterScope(); return [.. _journal]; }
    }

    /// Record a refusal when frozen and report whether the write must not proceed
    public bool Refuses(PosWritePoint point, [CallerMemberName] string member = "")
    {
        PosWriteRefusal r;
        using (_lock.EnterScope())
        {
            if (_depth == 0) return false;
            r = new(point, member, _time.GetUtcNow());
            // Oldest entries are dropped, so the journal keeps the newest JournalMax refusals.
            _journal.Enqueue(r);
            while (_journal.Count > JournalMax) _journal.Dequeue();
        }
        // Handler exceptions are swallowed, so a failing subscriber cannot turn a refusal into a
        // throw or change the result.
        try { Refused?.Invoke(r); } catch { }
        return true;
    }

    /// The throwing form of `Refuses`
    public void Ensure(PosWritePoint point, [CallerMemberName] string member = "")
    {
        if (Refuses(point, member)) throw new PosWriteFrozenException(point, member);
    }

    /// The reply a refusing sink returns
    public static SignalResult RefusedSignal => new(false, "failed", null, Code);

    /// Wrap `sink` in a gated sink, unless it already is one
    public static ISignalCommandSink Guard(ISignalCommandSink sink)
        => sink is null or PosGatedSignalSink ? sink : new PosGatedSignalSink(sink);

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// An `ISignalCommandSink` that refuses signals while the current gate is frozen, except
/// the kitchen-print first claim
public sealed class PosGatedSignalSink(ISignalCommandSink inner) : ISignalCommandSink
{
    public ISignalCommandSink Inner { get; } = inner;

    /// True for the one `kitchen_print` op that carries the persisted first-claim
    public static bool IsKitchenPrintClaim(SignalCommand command)
        => command.Target is SignalTarget.Order { Action: "update" }
            && command.Payload.Count == 1
            && command.Payload.ContainsKey("kitchenPrintOp");

    public Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
    {
        var action = command.Target switch
        {
            SignalTarget.Order o => "order." + o.Action,
            SignalTarget.Signal s => "signal." + s.Action,
            SignalTarget.Put => "put",
            _ => "signal",
        };
        // The claim passes before the gate is consulted, so it is neither refused nor journaled.
        if (IsKitchenPrintClaim(command)) return Inner.SubmitAsync(command, ct);
        // The gate is read per call, so the scope active at submit time decides, not the one at
        // construction.
        return PosWriteGate.Current.Refuses(PosWritePoint.OrderSignal, action)
            ? Task.FromResult(PosWriteGate.RefusedSignal)
            : Inner.SubmitAsync(command, ct);
    }
}
