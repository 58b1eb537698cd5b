using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Service.Training;

/// Training mode: one entity per process.
///
/// On, every escape hatch that could reach real money or real fiscal state is switched
/// off through one write gate. Off, everything is thrown away and back to real.
///
/// Persistent wrapper + AsyncLocal scope: a scope opened on another async flow never
/// reaches this one.
/// </summary>
public sealed class PosTrainingMode
{
    private readonly Func<PosWriteGate> _gate;
    private readonly TimeProvider _time;

    public PosTrainingMode(Func<PosWriteGate> gate = null, TimeProvider time = null)
    {
        // The gate is fetched on each ApplyGate rather than captured once.
        _gate = gate ?? (() => PosWriteGate.Shared);
        _time = time ?? TimeProvider.System;
    }

    private readonly Lock _lock = new();

    // Binding: which location, which store. Null until Bind is called — a till that has
    // not been resolved against a location yet works, it just remembers nothing.
    private PosTrainingStore _store;
    private string _location;

    // Memory is a fallback for the unresolved/unwritable cases only, keyed by location.
    private readonly Dictionary<string, PosTrainingState> _memory = new(StringComparer.Ordinal);

    private PosTrainingState _state;

    /// Raised on every change, outside the lock.
    public event Action Changed;

    public bool Active { get { using (_lock.EnterScope()) return _state is not null; } }
    public PosTrainingState State { get { using (_lock.EnterScope()) return _state; } }
    public string LocationId { get { using (_lock.EnterScope()) return _location; } }

    /// The process-wide instance, used when no scope is open.
    public static PosTrainingMode Shared { get; } = new();

    /// <summary>
    /// A value set inside an async flow flows down into what it awaits or starts, but never back up
    /// to the caller.
    /// </summary>
    private static readonly AsyncLocal<PosTrainingMode> Scoped = new();
    public static PosTrainingMode Current => Scoped.Value ?? Shared;
    public static IDisposable Use(PosTrainingMode mode)
    {
        PosTrainingMode prev = Scoped.Value;
        Scoped.Value = mode;
        // Disposing restores the previous scope, so nested Use calls unwind in order.
        return new Undo(() => Scoped.Value = prev);
    }

    /// Attach to a (directory, location). `directory` is the shared per-installation
    /// path, already resolved upstream — this layer never touches Environment, which is
    /// exactly what keeps it unit-testable. Null ⇒ memory only.
    ///
    /// Rebinding loads that location's own blob, so two locations do not share a
    /// fictional history, and a till before login stays off as it always was.
    public void Bind(string directory, string locationId)
    {
        bool changed;
        using (_lock.EnterScope())
        {
            // A null directory and an empty one count as the same; both mean memory only.
            bool dirSame = (directory ?? "") == (_store?.Directory ?? "");
            if (dirSame && locationId == _location) return; // refresh after login runs every action
            if (!dirSame)
                _store = string.IsNullOrEmpty(directory) ? null : new PosTrainingStore(directory);
            _location = locationId;
            // The disk blob wins. Memory is used when there is no store or the store has nothing
            // for this location.
            PosTrainingState loaded = locationId is null
                ? null
                : (_store?.Load(locationId) ?? _memory.GetValueOrDefault(locationId));
            changed = !Equals(loaded, _state);
            _state = loaded;
            // The gate follows the loaded state: binding to a location with training on freezes,
            // and binding to one without it releases.
            ApplyGate();
        }
        // Raised outside the lock, so a handler that reads State or calls back in never runs while
        // the lock is held.
        if (changed) Changed?.Invoke();
    }

    /// Off→on. False if training is already on, or there is no bound location to turn it
    /// on for. `audit` runs first and outside the lock.
    public bool Enable(PosTrainingBy by, Action audit = null)
    {
        string loc;
        using (_lock.EnterScope())
        {
            if (_location is null || _state is not null) return false;
            loc = _location;
        }
        // Audit may be slow or re-enter this object, so it runs unlocked; the state is then
        // checked again below.
        audit?.Invoke();
        using (_lock.EnterScope())
        {
            // The binding may have moved while `audit` ran; a start meant for one
            // location must not switch on another one's till.
            if (_location != loc || _state is not null) return false;
            _state = new PosTrainingState(
                _time.GetUtcNow().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                by is { Sub: null, Name: null } ? null : by,
                []);
            Persist(loc, _state);
            ApplyGate();
        }
        Changed?.Invoke();
        return true;
    }

    /// On→off. Returns the fictional work that just ended (for audit and the one-line
    /// note), or null when it was not on. There is nothing to confirm and nothing to
    /// keep.
    public PosTrainingSummary? Disable(Action<PosTrainingSummary> audit = null)
    {
        PosTrainingSummary summary;
        using (_lock.EnterScope())
        {
            if (_location is not { } l || _state is not { } s) return null;
            summary = PosTrainingRules.Summary(s);
            _state = null;
            // Clears the memory copy and deletes the file.
            Persist(l, null);
            ApplyGate();
        }
        Changed?.Invoke();
        // Audit runs after Changed, with the summary taken before the sales were discarded.
        audit?.Invoke(summary);
        return summary;
    }

    /// One fictional sale. A no-op while off, so an execution path built for real is safe
    /// to run now — it simply records nothing here. Disable(), not this, is the only
    /// thing that clears.
    public void RecordSale(double total, string method, int lines)
    {
        using (_lock.EnterScope())
        {
            if (_location is not { } loc || _state is not { } s) return;
            _state = PosTrainingRules.AddSale(s, new PosTrainingSale(
                _time.GetUtcNow().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                total, method, lines));
            Persist(loc, _state);
        }
        Changed?.Invoke();
    }

    /// Caller holds the lock.
    private void Persist(string loc, PosTrainingState s)
    {
        // Memory is always updated, so a failed save still leaves the state for this process and
        // for a later Bind back.
        if (s is null) _memory.Remove(loc); else _memory[loc] = s;
        _store?.Save(loc, s); // false only loses restart survival: the gate still stands
    }

    /// Caller holds the lock. One reason, one freeze.
    private void ApplyGate()
    {
        if (_state is not null)
        {
            // ??= keeps it to one freeze per instance, so repeated calls while on never stack a
            // second one.
            _freeze ??= _gate().Freeze(PosTrainingRules.GateReason);
        }
        else
        {
            IDisposable f = _freeze;
            // The field is cleared before Dispose, so a later call cannot release the same freeze
            // twice.
            if (f is not null) { _freeze = null; f.Dispose(); }
        }
    }

    private IDisposable _freeze;

    private sealed class Undo(System.Action undo) : System.IDisposable
    {
        public void Dispose() => undo();
    }
}
