using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>
/// The owner's rule — <see cref="AgeCheckSettings"/> — as the pure core sees it.
///
/// There is no cashier/account whitelist, and the record this writes carries
/// no <c>allowedAccounts</c> snapshot.
///
/// The rule, all three can be on at once:
///   · <c>{n}+</c> tags — a product tagged <c>18+</c> is only for 18+; several
///     tags → the highest applies. Only <see cref="MinAgeLo"/>…<see cref="MinAgeHi"/> is a real
///     age rule (a stray <c>50+</c> is not);
///   · "alcohol" markers — tags from <see cref="TagMarkers"/> (exact match) →
///     <see cref="AgeCheckSettings.MinAge"/> (when <see cref="AgeCheckSettings.ByTags"/>);
///   · category — a product placed under one of
///     <see cref="AgeCheckSettings.CategoryIds"/> (the chosen node and all its
///     descendants) → <see cref="AgeCheckSettings.MinAge"/>, no tag needed.
///
/// Applies in every market but RU (see <see cref="Applies"/>).
/// Nothing here refuses a sale by itself; the caller gates on <see cref="Covers"/>.
/// <see cref="ParseBirthDate"/>, <see cref="FullYears"/>,
/// <see cref="AgeOf"/> and <see cref="RequiredAge"/> work on exactly their
/// inputs.
/// </summary>
public static partial class AgeCheckRules
{
    public const string SettingsKey = "ageCheck";
    public const int DefaultMinAge = 18;
    public const int MinAgeLo = 14;
    public const int MinAgeHi = 25;

    /// Sale proof records hold LITERAL method codes, so a record reads the
    /// same to every operator whatever their UI language.
    public const string MethodIdChecked = "id_checked";
    public const string MethodBirthDate = "birth_date";

    /// The risk event type for a refused age-restricted sale.
    public const string RiskEventRefused = "age_sale_refused";

    /// <summary>
    /// One or two digits with optional spaces around the plus, so "18 +" matches and "100+" does
    /// not.
    /// </summary>
    [GeneratedRegex(@"^\s*([0-9]{1,2})\s*\+\s*$")]
    private static partial Regex AgeTag();

    // Closed set: these markers ARE the rule, matched exactly (trimmed,
    // case-insensitive).
    public static readonly IReadOnlyList<string> TagMarkers =
    [
        // English
        "alcohol", "alcoholic", "wine", "beer", "spirits", "liquor",
        "tobacco", "cigarettes", "cigars", "hookah", "shisha", "vape",
        "e-cigarette", "energy drink", "energy-drink",
        // Russian
        "алкоголь", "вино", "пиво", "крепкое", "табак", "сигареты",
        "кальян", "вейп", "энергетик", "энергетики",
        // Georgian
        "ალკოჰოლი", "ღვინო", "ლუდი", "თამბაქო", "სიგარეტი", "კალიანი",
        // Turkish
        "alkol", "şarap", "bira", "tütün", "sigara", "nargile",
    ];

    /// <summary>
    /// Built once, lowered invariantly; lookups lower the trimmed tag the same way, so the match is
    /// case-insensitive but otherwise exact.
    /// </summary>
    private static readonly HashSet<string> Markers =
        TagMarkers.Select(Lower).ToHashSet(StringComparer.Ordinal);

    private static string Lower(string s) => s.ToLowerInvariant();

    /// <summary>
    /// Rounds half up, then clamps to 14…25: 17.5 → 18, 30 → 25, 10 → 14.
    /// </summary>
    private static int ClampAge(double n) => (int)Math.Min(MinAgeHi, Math.Max(MinAgeLo, Math.Floor(n + 0.5)));

    private static bool IsKind(JsonNode? n, JsonValueKind kind) =>
        n is JsonValue v && v.GetValueKind() == kind;

    /// Normalize a stored operator value; anything malformed falls back to
    /// the defaults.
    public static AgeCheckSettings Normalize(JsonNode? raw)
    {
        // Null, an array or a scalar all give the defaults, which are disabled.
        if (raw is not JsonObject o) return new();
        var minAge = DefaultMinAge;
        // Only a JSON number counts; a string such as "21" keeps the default. Non-finite values
        // are dropped before clamping.
        if (IsKind(o["minAge"], JsonValueKind.Number)
            && double.TryParse(o["minAge"]!.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            && double.IsFinite(m)) minAge = ClampAge(m);
        // Non-strings and empty ids are skipped, and duplicates keep their first position.
        var categoryIds = new List<string>();
        if (o["categoryIds"] is JsonArray arr)
            foreach (var n in arr)
                if (IsKind(n, JsonValueKind.String) && n!.GetValue<string>() is { Length: > 0 } id
                    && !categoryIds.Contains(id)) categoryIds.Add(id);
        // Enabled needs a literal true, while ByTags stays on unless it is a literal false.
        return new AgeCheckSettings(
            Enabled: IsKind(o["enabled"], JsonValueKind.True),
            MinAge: minAge,
            CategoryIds: categoryIds,
            ByTags: !IsKind(o["byTags"], JsonValueKind.False));
    }

    /// Whether the rule applies in this market (RU never).
    public static bool Applies(AgeCheckSettings? settings, string? country) =>
        settings is { Enabled: true }
        && !string.Equals((country ?? "").Trim(), "RU", StringComparison.OrdinalIgnoreCase);

    /// The minimum age one catalogue item imposes — the highest of every rule
    /// that matches it — or null when none does.
    public static int? AgeOf(IEnumerable<string> tags, string? categoryId, AgeCheckSettings settings,
        Func<string, string?> parentOf)
    {
        // A disabled rule imposes nothing, even on a tagged item.
        if (!settings.Enabled) return null;
        int? age = null;
        void Take(int n) => age = age is { } a ? Math.Max(a, n) : n;
        foreach (var tag in tags)
        {
            if (tag is null) continue;
            var m = AgeTag().Match(tag);
            if (m.Success)
            {
                var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // An out-of-range age tag is ignored outright and is never tested as a marker.
                if (n is >= MinAgeLo and <= MinAgeHi) Take(n);
            }
            else if (settings.ByTags && Markers.Contains(Lower(tag.Trim()))) Take(settings.MinAge);
        }
        if (!string.IsNullOrEmpty(categoryId) && settings.CategoryIds.Count > 0)
        {
            var wanted = settings.CategoryIds.ToHashSet(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The walk stops at an empty parent or at an id already seen, so a parent cycle cannot
            // loop forever. The first hit ends it, because every category match imposes the same
            // MinAge.
            for (string? cur = categoryId; !string.IsNullOrEmpty(cur) && seen.Add(cur); cur = parentOf(cur))
                if (wanted.Contains(cur)) { Take(settings.MinAge); break; }
        }
        return age;
    }

    /// The age a basket needs — the highest across its lines — or null.
    public static int? RequiredAge(IEnumerable<int?> ages)
    {
        int? required = null;
        foreach (var age in ages)
            if (age is { } n) required = required is not { } r || n > r ? n : r;
        return required;
    }

    /// A line qualifies for the check when it needs an age at all.
    public static bool Qualifies(int? age) => age is > 0;

    /// The tags of one cached item, read from its unknown wire fields.
    /// Only a well-formed array of strings counts; anything else is no tags.
    public static IReadOnlyList<string> TagsOf(CdnMenuItem item)
    {
        // A null item, a missing key or a non-array value all mean no tags.
        if (item?.UnknownFields is not { } extra
            || !extra.TryGetValue("tags", out var node)
            || node.ValueKind != JsonValueKind.Array) return [];
        var tags = new List<string>();
        foreach (var el in node.EnumerateArray())
            if (el.ValueKind == JsonValueKind.String && el.GetString() is { } t) tags.Add(t);
        return tags;
    }

    // ── The date of birth ────────────────────────────────────────────────────

    [GeneratedRegex(@"^([0-9]{4})-([0-9]{1,2})-([0-9]{1,2})$")] private static partial Regex IsoDate();
    [GeneratedRegex(@"^([0-9]{1,2})[./\-\s]([0-9]{1,2})[./\-\s]([0-9]{4})$")] private static partial Regex DmyDate();
    [GeneratedRegex(@"^([0-9]{2})([0-9]{2})([0-9]{4})$")] private static partial Regex CompactDate();

    /// Parse exactly what the client typed into a real calendar date on or
    /// before <paramref name="today"/> — ISO <c>yyyy-m-d</c>, local
    /// <c>d.m.yyyy</c> / <c>d/m/yyyy</c> / <c>d-m-yyyy</c> (also spaces), or
    /// compact <c>ddmmyyyy</c> — or null. A day past the month's end
    /// (31 April) is null, never a rolled-over date.
    public static DateOnly? ParseBirthDate(string? input, DateOnly today)
    {
        var s = (input ?? "").Trim();
        // The patterns are tried in order, and each needs four year digits. Compact input is read
        // as ddmmyyyy, so "19900102" gives month 90 and is rejected below.
        var comps = IsoDate().Match(s) is { Success: true } iso ? (Num(iso, 1), Num(iso, 2), Num(iso, 3))
            : DmyDate().Match(s) is { Success: true } dmy ? (Num(dmy, 3), Num(dmy, 2), Num(dmy, 1))  // d.m.y
            : CompactDate().Match(s) is { Success: true } c ? (Num(c, 3), Num(c, 2), Num(c, 1))      // d.m.y
            : ((int, int, int)?)null;
        if (comps is not var (y, mo, d)) return null;
        // Month is range-checked before DaysInMonth, which throws outside 1…12. The day check
        // turns 31 April into null.
        if (y < 1900 || mo is < 1 or > 12 || d is < 1 or > 31 || d > DateTime.DaysInMonth(y, mo)) return null;
        var date = new DateOnly(y, mo, d);
        // A date after today is null, not a clamped date.
        return date > today ? null : date;
    }

    private static int Num(Match m, int g) => int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);

    /// Full calendar years on <paramref name="on"/> for someone born
    /// <paramref name="birth"/> (day-accurate across leap days — March 1 is the
    /// birthday of a Feb-29 baby in a non-leap <c>on</c>).
    public static int FullYears(DateOnly birth, DateOnly on)
    {
        // For a Feb-29 birth, on Feb 28 of a non-leap year the year is not yet counted, but on
        // March 1 it is.
        var age = on.Year - birth.Year;
        if (on.Month < birth.Month || (on.Month == birth.Month && on.Day < birth.Day)) age -= 1;
        return age;
    }

    /// Whether a confirmation covers a required age — no requirement needs
    /// nothing.
    public static bool Covers(AgeConfirmation? c, int? required) =>
        required is { } r ? c is not null && c.CoversAge >= r : true;

    /// The CLOSED sale record: the minimum age proven. It carries age
    /// DESCRIPTORS only — never the date of birth. Null when the sale does
    /// not need an age or none was confirmed.
    public static JsonObject? VerifiedRecord(AgeConfirmation? c, int? required)
    {
        // Covers is rechecked, so a short confirmation never yields a record.
        if (required is not { } r || c is null || !Covers(c, r)) return null;
        var o = new JsonObject
        {
            ["confirmedAt"] = c.At,   // WHEN (on the device's clock)
            ["method"] = c.Method,    // HOW
            ["minAge"] = r,           // THE MINIMUM AGE PROVEN, in years
        };
        // Blank actor fields are left out rather than written empty.
        if (!string.IsNullOrEmpty(c.BySub)) o["confirmedBySub"] = c.BySub;
        if (!string.IsNullOrEmpty(c.ByName)) o["confirmedByName"] = c.ByName;
        return o;
    }

    /// The order upsert BODY — the verified record as a PROPERTY inside
    /// <c>posPayment</c>.
    public static JsonObject OrderPatch(JsonObject record) =>
        new() { ["posPayment"] = new JsonObject { ["ageVerified"] = record.DeepClone() } };
}

/// The owner's age-check settings.
public sealed record AgeCheckSettings(
    bool Enabled = false,
    int MinAge = AgeCheckRules.DefaultMinAge,
    IReadOnlyList<string>? CategoryIds = null,
    bool ByTags = true)
{
    /// <summary>
    /// Null becomes an empty list, so readers can use Count without a null check.
    /// </summary>
    public IReadOnlyList<string> CategoryIds { get; init; } = CategoryIds ?? [];
}

/// One confirmed age check.
public sealed record AgeConfirmation(
    string At,
    string Method,
    int CoversAge,
    int MinAge,
    string? BySub = null,
    string? ByName = null);
