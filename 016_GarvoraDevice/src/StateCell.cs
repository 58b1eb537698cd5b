namespace Garvora.Device;

/// <summary>
/// A tiny thread-safe observable value cell: "a value + change notification".
/// Read it directly with .Value; subscribe with .Changed.
/// </summary>
public sealed class StateCell<T>
{
    private T _value;
    private readonly object _lock = new();

    public StateCell(T initial) => _value = initial;

    public T Value
    {
        get { lock (_lock) return _value; }
        set => Set(value);
    }

    /// <summary>
    /// Replace the value; notifies <see cref="Changed"/> only when it actually changes
    /// (value equality). Returns true when it changed.
    /// </summary>
    public bool Set(T value)
    {
        // Handlers run after the lock is released, so a slow or re-entrant handler never holds up
        // other threads reading or writing the value.
        lock (_lock)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(_value, value)) return false;
            _value = value;
        }
        Changed?.Invoke(value);
        return true;
    }

    /// <summary>
    /// Compute a new value from the current one and set it in ONE locked step —
    /// a concurrent Set can't slip in between the read and the write (the race a
    /// Value-get-then-Set has). Notifies <see cref="Changed"/> only on a real change.
    /// </summary>
    public T Update(System.Func<T, T> change)
    {
        T next;
        bool changed;
        lock (_lock)
        {
            // The delegate runs while the lock is held, so keep it short and free of blocking
            // calls; if it throws, the value stays as it was.
            next = change(_value);
            changed = !System.Collections.Generic.EqualityComparer<T>.Default.Equals(_value, next);
            _value = next;
        }
        if (changed) Changed?.Invoke(next);
        return next;
    }

    public event System.Action<T>? Changed;
}
