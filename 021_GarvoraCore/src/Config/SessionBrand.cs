namespace Garvora.Core.Config;

/// <summary>
/// The brand of the session in flight — a user picks the brand when one build
/// serves several, so it cannot be the build's own (<see cref="Brands.Current"/>).
/// Write-through to an injected <see cref="Persistence"/>, so the value can
/// outlive restarts. An untagged store reads as <see cref="Brands.Legacy"/>.
/// </summary>
public sealed class SessionBrand
{
    /// <summary>The store behind a <see cref="SessionBrand"/>. Each build binds
    /// its own.</summary>
    public sealed record Persistence(Func<string?> Read, Action<string?> Write)
    {
        /// <summary>In-memory, for tests.</summary>
        public static Persistence Memory()
        {
            // The lock keeps this store consistent across threads even without the caller's lock.
            string? value = null;
            object gate = new();
            return new(() => { lock (gate) return value; }, v => { lock (gate) value = v; });
        }
    }

    /// <summary>The process-wide instance, in-memory until a persistence is
    /// installed.</summary>
    public static SessionBrand Shared { get; } = new();

    public SessionBrand(Persistence? persistence = null)
    {
        _persistence = persistence ?? Persistence.Memory();
    }

    /// <summary>Install before anything reads <see cref="Current"/>; reads are
    /// cached.</summary>
    public void Install(Persistence persistence)
    {
        // Dropping the cache makes the next Current read the new store, not a value from the old
        // one.
        lock (_lock) { _persistence = persistence; _cached = null; }
    }

    /// <summary>
    /// The session brand, read from the persistence once and cached per
    /// process (<see cref="Set"/> and <see cref="Clear"/> invalidate).
    /// </summary>
    public BrandInfo Current
    {
        get
        {
            lock (_lock)
            {
                if (_cached != null)
                    return _cached;
                // A null from ByDomain, including an untagged store, becomes Legacy, and that
                // fallback is cached too.
                var brand = Brands.ByDomain(_persistence.Read()) ?? Brands.Legacy;
                return _cached = brand;
            }
        }
    }

    /// <summary>Whether a session brand was explicitly written (vs inferred).</summary>
    public bool IsTagged
    {
        // Reads the store on every call without the cache, so it sees outside writes that Current
        // does not.
        get { lock (_lock) return Brands.ByDomain(_persistence.Read()) != null; }
    }

    /// <summary>Write-through for a sign-in or profile fetch.</summary>
    public void Set(BrandInfo brand)
    {
        lock (_lock)
        {
            // The store is written before the cache, so a throwing Write leaves the cached brand
            // unchanged.
            _persistence.Write(brand.Domain);
            _cached = brand;
        }
    }

    /// <summary>Sign-out: a different user must not inherit a brand tag.</summary>
    public void Clear()
    {
        lock (_lock) { _persistence.Write(null); _cached = null; }
    }

    private Persistence _persistence;
    private BrandInfo? _cached;
    private readonly object _lock = new();
}
