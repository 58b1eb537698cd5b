namespace Garvora.Core.Orders;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Side-effect-free normalization of the fourteen allergen contract ids.
/// No I/O and no edge vocabulary beyond this contract.
/// </summary>
public static class GuestAllergies
{
    /// <summary>The canonical 14, in contract order.</summary>
    public static readonly IReadOnlyList<string> Codes = new[]
    {
        "contains_gluten",
        "nuts",
        "dairy",
        "eggs",
        "shellfish",
        "soy",
        "peanuts",
        "fish",
        "molluscs",
        "celery",
        "mustard",
        "sesame",
        "sulphites",
        "lupin",
    };

    /// <summary>
    /// Counted in runes, not UTF-16 chars: 120 emoji fit even though they take 240 chars.
    /// </summary>
    public const int NoteMax = 120;

    /// <summary>
    /// Each code maps to its index in Codes. This one map is both the known-code filter and the
    /// sort key, so a code missing from Codes is dropped everywhere.
    /// </summary>
    private static readonly Dictionary<string, int> Rank =
        Codes.Select((code, i) => (code, i)).ToDictionary(x => x.code, x => x.i);

    /// <summary>
    /// Compared only after trim and lowercasing in Offered.
    /// </summary>
    private static readonly HashSet<string> FoodBusiness =
        new() { "restaurant", "cafe", "bar", "fastfood", "canteen" };

    // Shop-vernacular menu allergen names -> contract ids.
    private static readonly Dictionary<string, string> MenuToContract = new()
    {
        ["gluten"] = "contains_gluten",
        ["contains_gluten"] = "contains_gluten",
        ["tree-nuts"] = "nuts",
        ["nuts"] = "nuts",
        ["milk"] = "dairy",
        ["dairy"] = "dairy",
        ["lactose"] = "dairy",
        ["egg"] = "eggs",
        ["eggs"] = "eggs",
        ["crustaceans"] = "shellfish",
        ["shellfish"] = "shellfish",
        ["soybeans"] = "soy",
        ["soy"] = "soy",
        ["peanuts"] = "peanuts",
        ["fish"] = "fish",
        ["molluscs"] = "molluscs",
        ["celery"] = "celery",
        ["mustard"] = "mustard",
        ["sesame"] = "sesame",
        ["sulphur-dioxide"] = "sulphites",
        ["sulphites"] = "sulphites",
        ["lupin"] = "lupin",
    };

    // Space, C0 controls, DEL and no-break space separate words.
    private static bool IsNoteSpace(int cp)
    {
        // Tab and newline fall under cp < 0x20. Other Unicode spaces stay inside a word.
        return cp == 0x20 || cp < 0x20 || cp == 0x7F || cp == 0xA0;
    }

    /// <summary>
    /// Collapses each run of separators to one space and strips the ends, so "  no\tnuts\n "
    /// becomes "no nuts". Null gives "".
    /// </summary>
    public static string NormalizeNote(string? raw)
    {
        if (raw is null)
        {
            return "";
        }
        var words = new List<string>();
        var buf = new StringBuilder();
        foreach (var rune in raw.EnumerateRunes())
        {
            if (IsNoteSpace(rune.Value))
            {
                if (buf.Length > 0)
                {
                    words.Add(buf.ToString());
                    buf.Clear();
                }
            }
            else
            {
                buf.Append(rune.ToString());
            }
        }
        if (buf.Length > 0)
        {
            words.Add(buf.ToString());
        }
        var joined = string.Join(' ', words);
        // Length is checked in runes so the limit matches the cut below.
        var runes = joined.EnumerateRunes().ToList();
        if (runes.Count <= NoteMax)
        {
            return joined;
        }
        // Rune cut: a surrogate pair (emoji) is one character, never split.
        var cut = new StringBuilder();
        foreach (var r in runes.Take(NoteMax))
        {
            cut.Append(r.ToString());
        }
        // The cut can end on a space or other whitespace, so the result may be shorter than
        // NoteMax.
        return cut.ToString().Trim();
    }

    /// <summary>
    /// Dedupe, drop unknown, order by the canon list. Unknown is ignored, never
    /// rejected: the wire may be newer than this binary's canon list.
    /// </summary>
    public static IReadOnlyList<string> NormalizeCodes(IEnumerable<string?> raw) =>
        raw.Select(c => c?.Trim().ToLowerInvariant())
            .Where(c => c is not null && Rank.ContainsKey(c!))
            .Select(c => c!)
            .Distinct()
            .OrderBy(c => Rank[c])
            .ToArray();

    /// <summary>
    /// A note that is not a JSON string is read as no note and never makes the value malformed,
    /// unlike a non-array codes.
    /// </summary>
    private static string NoteOf(JsonNode? el)
    {
        if (el is not JsonValue v || v.GetValueKind() != JsonValueKind.String)
        {
            return "";
        }
        return NormalizeNote(v.GetValue<string>());
    }

    /// <summary>
    /// One `guestAllergy` value from check-in or guest profile JSON.
    ///
    /// - absent / JSON null -> (true, null).
    /// - a non-object or `codes` not an array -> malformed.
    ///   Non-string elements inside valid containers are ignored;
    ///   other keys are ignored entirely.
    ///
    /// Nothing survived normalize -> Normalized(null).
    /// </summary>
    private static (bool Ok, GuestAllergy? Normalized) NormalizeValue(JsonNode? raw)
    {
        // The JsonObject indexer yields null for both a missing key and JSON null, so both land
        // here.
        if (raw is null)
        {
            return (true, null);
        }
        if (raw is not JsonObject obj)
        {
            return (false, null);
        }
        IReadOnlyList<string> codes = Array.Empty<string>();
        // A missing or null codes key means no codes, not malformed. Only a present non-array
        // rejects.
        if (obj["codes"] is { } ce)
        {
            if (ce is not JsonArray arr)
            {
                return (false, null);
            }
            // Only string elements pass; numbers and objects become null, which NormalizeCodes
            // drops. Example: ["SOY", 3, "dairy", "soy"] gives ["dairy", "soy"].
            codes = NormalizeCodes(arr.Select(n => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String
                ? jv.GetValue<string>() : null));
        }
        var note = NoteOf(obj["note"]);
        // With nothing left the caller gets Clear, not Set.
        if (codes.Count == 0 && note.Length == 0)
        {
            return (true, null);
        }
        // An empty note is stored as null so ToJson leaves the key out.
        return (true, new GuestAllergy(codes, note.Length == 0 ? null : note));
    }

    /// <summary>
    /// The signal an action body intends. Absent key -> Absent; present null ->
    /// Clear; malformed -> Drop; valid -> Set or Clear (nothing normalized
    /// away).
    /// </summary>
    public static GuestAllergyOutcome NormalizeSignal(JsonObject? body)
    {
        // ContainsKey is needed because the indexer cannot tell an absent key from an explicit
        // null.
        if (body is null || !body.ContainsKey("guestAllergy"))
        {
            return new GuestAllergyOutcome.Absent();
        }
        var (ok, normalized) = NormalizeValue(body["guestAllergy"]);
        if (!ok)
        {
            return new GuestAllergyOutcome.Drop();
        }
        return normalized is null
            ? new GuestAllergyOutcome.Clear()
            : new GuestAllergyOutcome.Set(normalized);
    }

    /// <summary>
    /// Normalized value. A non-object `guestAllergy` or a non-array
    /// `codes` rejects. Non-string elements are
    /// ignored and empty/whitespace codes are dropped. Nothing survived
    /// normalize -> Normalized(null).
    /// </summary>
    public static GuestAllergy? FromJson(JsonNode? raw) => NormalizeValue(raw).Normalized;

    /// <summary>
    /// The element is round-tripped through its raw text. A JSON null element parses to a null node
    /// and yields null.
    /// </summary>
    public static GuestAllergy? FromJson(JsonElement raw) =>
        FromJson(JsonNode.Parse(raw.GetRawText()));

    /// <summary>
    /// Dedupe and order by canon list, drop unknown ids, trim a blank note. Empty
    /// result -> null.
    /// </summary>
    public static GuestAllergy? Normalize(GuestAllergy? v)
    {
        if (v is null)
        {
            return null;
        }
        var codes = NormalizeCodes(v.Codes);
        var note = NormalizeNote(v.Note);
        return codes.Count == 0 && note.Length == 0 ? null : new GuestAllergy(codes, note.Length == 0 ? null : note);
    }

    /// <summary>
    /// Values that both normalize to nothing compare equal.
    /// </summary>
    public static bool Same(GuestAllergy? a, GuestAllergy? b) =>
        Equals(Normalize(a), Normalize(b));

    /// <summary>
    /// One checkbox tick on the normalized vector. Unknown codes are ignored (the
    /// UI only offers known ones, but the method stays total).
    /// </summary>
    public static IReadOnlyList<string> Toggle(IReadOnlyList<string> codes, string code) =>
        NormalizeCodes(codes.Contains(code)
            ? codes.Where(c => c != code)
            : codes.Concat(new[] { code }));

    /// <summary>
    /// JSON body for check-in `/action` and the guest profile. Null means "send nothing".
    /// Keys are alphabetical (codes, note).
    /// </summary>
    public static JsonNode? ToJson(GuestAllergy? v)
    {
        // Output is normalized first, so codes are always in canon order.
        var n = Normalize(v);
        if (n is null)
        {
            return null;
        }
        // codes is always written, so a note-only value gives {"codes":[],"note":"..."}.
        var obj = new JsonObject
        { ["codes"] = new JsonArray(n.Codes.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()) };
        if (n.Note is not null)
        {
            obj["note"] = n.Note;
        }
        return obj;
    }

    /// <summary>
    /// The guest-facing screen is offered when a value is already held, or when
    /// the unit has lines and serves food (or its type is unknown).
    /// </summary>
    public static bool Offered(string? businessType, bool hasLines, GuestAllergy? value)
    {
        // A held value keeps the screen offered whatever the business type or lines.
        if (Normalize(value) is not null)
        {
            return true;
        }
        if (!hasLines)
        {
            return false;
        }
        // A null or blank type counts as unknown, and unknown is offered.
        var bt = (businessType ?? "").Trim().ToLowerInvariant();
        return bt.Length == 0 || FoodBusiness.Contains(bt);
    }

    /// <summary>
    /// Map shop-vernacular menu allergen names to contract ids without
    /// guessing: an unmapped word contributes nothing.
    /// </summary>
    public static IReadOnlyList<string> DishCodes(IEnumerable<string> menuAllergens) =>
        NormalizeCodes(menuAllergens.Select(a =>
            MenuToContract.GetValueOrDefault(a.Trim().ToLowerInvariant())));

    /// <summary>The profile the guest carries, kept where a dish asserts it.</summary>
    public static IReadOnlyList<string> Matches(GuestAllergy? guest, IReadOnlyList<string> lineCodes)
    {
        if (guest is null || guest.Codes.Count == 0 || lineCodes.Count == 0)
        {
            return Array.Empty<string>();
        }
        // lineCodes are matched exactly, so menu words such as "milk" match only after DishCodes.
        var have = lineCodes.ToHashSet();
        var matches = new List<string>();
        // Result keeps guest order. Guest [dairy, soy] against line [soy, fish, dairy] gives
        // [dairy, soy].
        matches.AddRange(guest.Codes.Where(have.Contains));
        return matches;
    }
}
