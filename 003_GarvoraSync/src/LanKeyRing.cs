namespace Garvora.Sync;

/// <summary>One day's shared LAN key from the grant. <see cref="Tag"/> names it in adverts without revealing it.</summary>
public sealed record LanKey(string Id, string Day, byte[] Key)
{
    public string Tag { get; } = LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8("garvora-lan/v1 tag"), Key).AsSpan(0, 8));
}

/// <summary>The keys a node holds for one location, today's key first: it is the one advertised.</summary>
public sealed class LanKeyRing
{
    private LanKeyRing(string locationId, IReadOnlyList<LanKey> keys)
    {
        LocationId = locationId;
        Keys = keys;
    }

    public string LocationId { get; }

    /// <summary>In preference order: today's key, then the newest days.</summary>
    public IReadOnlyList<LanKey> Keys { get; }

    public LanKey Primary => Keys[0];

    /// <summary>The ring of <paramref name="keys"/>, or null when there is none.</summary>
    public static LanKeyRing? Of(string locationId, IEnumerable<LanKey> keys, string today)
    {
        var list = keys
            .OrderBy(k => k.Day == today ? 0 : 1)
            .ThenByDescending(k => k.Day, StringComparer.Ordinal)
            .ToList();
        return list.Count == 0 ? null : new LanKeyRing(locationId, list);
    }

    public LanKey? ById(string id) => Keys.FirstOrDefault(k => k.Id == id);

    public bool OwnsTag(string tag) => Keys.Any(k => k.Tag == tag);
}
