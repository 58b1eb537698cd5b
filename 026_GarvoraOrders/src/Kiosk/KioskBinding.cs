using System.Collections.Generic;
using System.Linq;

namespace Garvora.Orders.Kiosk;

public abstract record KioskBinding<T>
{
    /// <summary>
    /// Private, so only the nested records can derive and the set of outcomes stays closed.
    /// </summary>
    private KioskBinding()
    {
    }

    /// <summary>Resolved: the explicitly requested target was found.</summary>
    public sealed record Explicit(T Item) : KioskBinding<T>;

    /// <summary>Unresolved: an explicit target was requested but not found.</summary>
    public sealed record ExplicitMissing(string Id) : KioskBinding<T>;

    /// <summary>Automatically bound to a unique target.</summary>
    public sealed record Auto(T Item) : KioskBinding<T>;

    /// <summary>More than one candidate target.</summary>
    public sealed record Ambiguous(IReadOnlyList<T> Items) : KioskBinding<T>
    {
        /// <summary>
        /// Compares the lists element by element and in order, so equal items in the same sequence
        /// make equal values even across different list instances.
        /// </summary>
        public bool Equals(Ambiguous? other) => other is not null && Items.SequenceEqual(other.Items);

        /// <summary>
        /// Hashes the items in order to stay consistent with Equals above.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var item in Items)
            {
                hash.Add(item);
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>No target found.</summary>
    public sealed record None : KioskBinding<T>
    {
        public static readonly None Instance = new();
    }

    /// <summary>The canonical target, or default when resolution did not succeed (missing / ambiguous / none).</summary>
    public T? Chosen => this switch
    {
        Explicit e => e.Item,
        Auto a => a.Item,
        _ => default,
    };
}
