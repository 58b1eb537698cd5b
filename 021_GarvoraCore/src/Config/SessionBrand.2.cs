namespace Garvora.Core.Config;

public sealed class SessionBrand
{
    public sealed record Persistence(Func<string?> Read, Action<string?> Write)
    {
        /// <summary>In-memory backing, used by the process-wide instance.</summary>
        public static Persistence Memory()
        {
            string? value = null;
            var gate = new object();
            return new Persistence(
                Read: () => { lock (gate) return value; },
                Write: v => { lock (gate) value = v; });
        }
    }

    private Persistence _persistence;
    private readonly object _lock = new();
    private BrandInfo? _cached;

    public SessionBrand(Persistence? persistence = null)
        => _persistence = persistence ?? Persistence.Memory();

    public static SessionBrand Shared { get; } = new();

    /// <summary>Wire a real store once the platform exists; resets the cache.</summary>
    public void Install(Persistence persistence)
    {
        lock (_lock)
        {
            _persistence = persistence;
            _cached = null;
        }
    }

    /// <summary>
    /// The assumed brand: the stored brand domain, else Legacy.
    /// </summary>
    public BrandInfo Current
    {
        // The cache holds the Legacy fallback too, so a later change in the store is not seen
        // until Install, Set or Clear resets it.
        get { lock (_lock) return _cached ??= Brands.ByDomain(_persistence.Read()) ?? Brands.Legacy; }
    }

    /// <summary>
    /// True when the store holds a known brand domain.
    /// </summary>
    public bool IsTagged
    {
        // Reads the store directly on every call and ignores the cache, so it can disagree with
        // Current after an outside write.
        get { lock (_lock) return Brands.ByDomain(_persistence.Read()) is not null; }
    }

    public void Set(BrandInfo brand)
    {
        lock (_lock)
        {
            // The store is written before the cache so Current never reports a brand that failed
            // to persist; if Write throws, the cache is left unchanged.
            _persistence.Write(brand.Domain);
            _cached = brand;
        }
    }

    /// <summary>Forget the tag.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _persistence.Write(null);
            // Clearing makes Current fall back to Legacy on the next read, not Default.
            _cached = null;
        }
    }
}
