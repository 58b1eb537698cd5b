/*
 * Represents a server's reply to a sync request as one of four closed record cases.
 */
namespace Garvora.Sync;

public abstract record ServerOutcome
{
    static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    /// <summary>
    /// The private constructor means only these nested records can derive.
    /// </summary>
    private ServerOutcome() { }

    public sealed record Applied(string? CanonVersion = null, IReadOnlyDictionary<string, string>? Ids = null, string? Review = null, string? Raw = null) : ServerOutcome
    {
        public IReadOnlyDictionary<string, string> IdMap => Ids ?? ServerOutcome.Empty;
        /// <summary>
        /// Maps compare by content, so null Ids equals an empty map; hashing only the count keeps
        /// equal values hashing alike.
        /// </summary>
        public bool Equals(Applied? other) => other is not null && CanonVersion == other.CanonVersion && Review == other.Review && Raw == other.Raw &&
            IdMap.Count == other.IdMap.Count && IdMap.All(kv => other.IdMap.TryGetValue(kv.Key, out var v) && v == kv.Value);
        public override int GetHashCode() => HashCode.Combine(CanonVersion, Review, Raw, IdMap.Count);
    }
    public sealed record Rejected(string Code, string? Raw = null) : ServerOutcome;
    public sealed record Conflict(string Code, string? Raw = null) : ServerOutcome;
    public sealed record Uncertain(string Code, long? CheckAfterMs = null, string? Raw = null) : ServerOutcome;
}
