/*
 * Parses and checks a staff rights grant made of sections mapped to "r" or "w", ops from the POS
 * catalog, and non-negative integer limits under three fixed keys. Parse rejects wildcards,
 * unknown ops, unknown limit keys and unsorted op lists, and it keeps the original object so Hash
 * covers the rights exactly as signed. Within tests that a grant is no broader than a ceiling, and
 * Permits checks an op against its limits. Both treat an absent limit as zero.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>
/// LX-421 §G.5 – the exact staff rights grant: sections, ops and integer limits (minor units,
/// basis points); no wildcard.
/// </summary>
public sealed class Rights
{
    /// <summary>The v2 POS op catalog.</summary>
    public static readonly IReadOnlySet<string> PosOps = StationCommandVerifier.PosOps;
    public static readonly IReadOnlySet<string> StaffActions = StationCommandVerifier.StaffActions;
    /// <summary>
    /// This is a closed set, and any other key under limits makes Parse throw unknown_field.
    /// </summary>
    public static readonly IReadOnlySet<string> LimitKeys = new HashSet<string>(StringComparer.Ordinal)
        { "maxDiscountBp", "maxRefundMinor", "maxCashOutMinor" };

    /// <summary>
    /// The object is kept as parsed so that Hash re-canonicalizes the signed form rather than the
    /// parsed fields.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?> _raw;

    private Rights(IReadOnlyDictionary<string, string> sections, IReadOnlySet<string> ops,
        IReadOnlyDictionary<string, long> limits, IReadOnlyDictionary<string, object?> raw)
    {
        Sections = sections; Ops = ops; Limits = limits; _raw = raw;
    }

    /// <summary>E.g. <c>["sales"] = "r"</c>.</summary>
    public IReadOnlyDictionary<string, string> Sections { get; }
    public IReadOnlySet<string> Ops { get; }
    public IReadOnlyDictionary<string, long> Limits { get; }
    /// <summary>The object as signed.</summary>
    public IReadOnlyDictionary<string, object?> Raw => _raw;

    /// <summary><c>rightsHash = B64u(SHA-256(JCS(rights)))</c>.</summary>
    public string Hash() => B64u.Sha256(Jcs.Canonical(_raw));

    /// <summary>A limit; absent means the conservative ZERO (no limit grant).</summary>
    public long Limit(string key) => Limits.TryGetValue(key, out var v) ? v : 0;

    /// <summary>The grant is within <paramref name="ceil"/> (every section read⊆, op⊆, limit≤).</summary>
    public bool Within(Rights ceil)
    {
        // Every granted section must exist in the ceiling. An "r" grant is covered by "r" or "w",
        // but a "w" grant needs "w": a sales=w grant fails under a sales=r ceiling.
        foreach (var (sec, pri) in Sections)
        {
            if (!ceil.Sections.TryGetValue(sec, out var cp)) return false;
            if (pri == "w" && cp != "w") return false;
        }
        foreach (var o in Ops) if (!ceil.Ops.Contains(o)) return false;
        // A limit the ceiling lacks counts as 0, so a positive limit fails there while a zero
        // limit passes.
        foreach (var (k, v) in Limits) if (v > ceil.Limit(k)) return false;
        return true;
    }

    /// <summary>The op is granted and, for limited ops, within its limit.</summary>
    public bool Permits(string type, long? amountMinor = null, bool noReceipt = false, long? discountBp = null) =>
        Ops.Contains(type) && type switch
        {
            "order.refund.add" => amountMinor is { } io && io <= Limit("maxRefundMinor")
                && (!noReceipt || Ops.Contains("order.refund.noreceipt")),
            "order.discount.set" => discountBp is { } d && d <= Limit("maxDiscountBp"),
            "cash.out" => amountMinor is { } c && c <= Limit("maxCashOutMinor"),
            _ => true
        };

    public static Rights Parse(object? v)
    {
        // A null value or anything that is not a JSON object gives bad_claims.
        if (v is not Dictionary<string, object?> doc) throw AutonomyException.Of("bad_claims");
        Schema.Check(doc, Schema.Of(("sections", FieldKind.Obj), ("ops", FieldKind.Arr), ("limits", FieldKind.Obj)));
        var sectionsObj = JsonFields.Obj(doc, "sections");
        var opsArr = JsonFields.Arr(doc, "ops");
        var limitsObj = JsonFields.Obj(doc, "limits");
        // A "*" section key or "*" op is rejected explicitly with its own error, before other
        // checks.
        if (sectionsObj.ContainsKey("*")) throw AutonomyException.Of("wildcard_forbidden");
        foreach (var o in opsArr) if (o as string == "*") throw AutonomyException.Of("wildcard_forbidden");
        var sections = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, pv) in sectionsObj)
        {
            // Section keys must be non-empty, and the privilege must be exactly the string "r" or
            // "w".
            if (pv is not string p || k.Length == 0 || (p != "r" && p != "w"))
                throw AutonomyException.Of("bad_claims");
            sections[k] = p;
        }
        // Ops must already be strictly ascending and unique. ["cash.out","order.refund.add"]
        // passes, while the reversed order or a duplicate fails with bad_claims.
        var ops = SortedUniqueStrings(opsArr) ?? throw AutonomyException.Of("bad_claims");
        var opSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in ops)
        {
            if (!PosOps.Contains(o)) throw AutonomyException.Of("unknown_op");
            opSet.Add(o);
        }
        foreach (var k in limitsObj.Keys) if (!LimitKeys.Contains(k)) throw AutonomyException.Of("unknown_field");
        var limits = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (k, lv) in limitsObj)
        {
            // Each limit must be a non-negative long, and maxDiscountBp may be at most 10000 basis
            // points, which is 100%.
            if (lv is not long l || l < 0 || (k == "maxDiscountBp" && l > 10000))
                throw AutonomyException.Of("bad_claims");
            limits[k] = l;
        }
        return new Rights(sections, opSet, limits, doc);
    }

    /// <summary>Strictly ascending, unique, non-empty strings (the signed shape), else null.</summary>
    internal static List<string>? SortedUniqueStrings(IReadOnlyList<object?> a)
    {
        var res = new List<string>(a.Count);
        for (int i = 0; i < a.Count; i++)
        {
            // The check stops at the first non-string or empty element, and an empty array gives
            // an empty list.
            if (a[i] is not string s || s.Length == 0) return null;
            // Ordinal comparison with the previous element rejects both duplicates (0) and
            // descending pairs.
            if (i > 0 && string.CompareOrdinal(res[i - 1], s) >= 0) return null;
            res.Add(s);
        }
        return res;
    }
}
