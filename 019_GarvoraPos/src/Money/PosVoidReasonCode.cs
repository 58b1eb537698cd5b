using System;
using System.Collections.Generic;
using System.Linq;
namespace Garvora.Pos.Money;

/// <summary>
/// The void/refund reason contract. Stored order.voidReason is a STABLE
/// CODE; the display text is resolved per viewer. These static tables are
/// the compiled-in translations of the fixed codes.
/// </summary>
public static class PosVoidReasonCode
{
    /// <summary>
    /// An owner reason is stored as this prefix plus its Id, for example Id "7" is stored as
    /// "rr:7".
    /// </summary>
    public const string OwnerReasonPrefix = "rr:";

    /// <summary>
    /// Keys are compared ordinally, so the language key must be exactly "en", "ru" or "ka".
    /// </summary>
    static Dictionary<string, string> L(string en, string ru, string ka) =>
        new(StringComparer.Ordinal) { ["en"] = en, ["ru"] = ru, ["ka"] = ka };

    /// <summary>
    /// Maps each chip key to its stored code. Code checks the entries in this order.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Legacy =
        new[]
        {
            new KeyValuePair<string, string>("reasonCashierError", "correction.cashier_error"),
            new KeyValuePair<string, string>("reasonGuestDecline", "void.guest_declined"),
            new KeyValuePair<string, string>("reasonDishDefect", "void.dish_defect"),
            new KeyValuePair<string, string>("reasonLongWait", "void.long_wait"),
            new KeyValuePair<string, string>("reasonTestTraining", "void.training"),
        };

    /// <summary>Legacy chip-translation table.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Labels =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["correction.cashier_error"] = L("Cashier error", "Ошибка кассира", "მოლარის შეცდომა"),
            ["void.guest_declined"] = L("Guest declined", "Гость отказался", "სტუმარმა უარი თქვა"),
            ["void.dish_defect"] = L("Dish defect", "Брак блюда", "კერძის წუნი"),
            ["void.long_wait"] = L("Long wait", "Долгое ожидание", "ხანგრძლივი ლოდინი"),
            ["void.training"] = L("Test / training", "Тест / обучение", "ტესტი / სწავლება"),
            ["other"] = L("Other", "Прочее", "სხვა"),
        };

    /// <summary>Chip set as POS-chrome labels, for code↔label resolution and the chip row.</summary>
    public static IReadOnlyDictionary<string, string> ChipLabels(PosText text) => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["reasonCashierError"] = text["PosReasonCashierError", "Cashier error"],
        ["reasonGuestDecline"] = text["PosReasonGuestDecline", "Guest declined"],
        ["reasonDishDefect"] = text["PosReasonDishDefect", "Dish defect"],
        ["reasonLongWait"] = text["PosReasonLongWait", "Long wait"],
        ["reasonTestTraining"] = text["PosReasonTestTraining", "Test/training"],
    };

    /// <summary>The owner's StoreConfig void reasons as cashier-facing id+desc sets:
    /// every language's label is acceptable as a typed/legacy answer
    /// (offline-tolerant — no config ⇒ empty).</summary>
    public sealed record OwnerReason(string Id, IReadOnlyList<string> Labels);

    public static IReadOnlyList<OwnerReason> OwnerReasons(IReadOnlyList<ReturnReasonDef>? defs)
    {
        // A missing config gives an empty list, so Code then falls through to "other" for any
        // unmatched text.
        if (defs == null) return Array.Empty<OwnerReason>();
        var list = new List<OwnerReason>();
        list.AddRange(defs.Select(d =>
        {
            // The default label comes first, then every translation, so typed text in any
            // configured language matches the same owner reason.
            var labels = new List<string> { d.Label };
            labels.AddRange(d.TranslationMap.Values);
            return new OwnerReason(d.Id, new List<string>(labels));
        }));
        return list;
    }

    /// <summary>
    /// Resolves free text to a stored code. A legacy chip key maps to its
    /// code; a chip on THIS screen canonicalises via the caller's localized
    /// chip→label map (chipLabels) — locale-proof, host language may
    /// differ from the cashier's; chips on OTHER screens (another
    /// language's label) resolve via the compiled Labels table; an
    /// owner-defined reason (written code, or free text equal to any of
    /// its labels) → "rr:"&lt;id&gt;; else "other".
    /// </summary>
    public static string Code(string? reason, IReadOnlyDictionary<string, string>? chipLabels = null,
        IReadOnlyList<OwnerReason>? owner = null, string? written = null)
    {
        // A GENUINE owner reason (rr:… id) or a declared fixed code arrives
        // as `written` and wins: an exercised free-text answer must never
        // canonicalise to another reason whose fixed label it happens to
        // equal (a cashier typing "Guest declined" standing in for an owner
        // reason). The chip's stale sticky echo in `reason` must not
        // override an explicit fixed pick.
        if (!string.IsNullOrEmpty(written)
            && (Labels.ContainsKey(written) || written.StartsWith(OwnerReasonPrefix, StringComparison.Ordinal)))
            return written;
        // Blank or whitespace-only reason yields "" rather than "other", so an absent reason never
        // counts as a chosen one.
        var p = (reason ?? "").Trim();
        if (p.Length == 0) return "";
        // Checks run from most specific to least: raw chip key, this screen's localized chip
        // label, compiled labels in any language, then owner labels. The first match wins, so a
        // label shared with an owner reason resolves to the fixed code.
        foreach (var (chip, code) in Legacy)
            if (chip == p) return code;
        // The caller's localized labels are compared after trimming, so a label like " Long wait "
        // still matches the typed "Long wait".
        if (chipLabels != null)
            foreach (var (chip, code) in Legacy)
                if (chipLabels.TryGetValue(chip, out var lb) && lb != null && lb.Trim() == p) return code;
        // This also matches "Other" in any of the three languages and returns "other", the same
        // result as the fallback.
        foreach (var (code, labels) in Labels)
            if (labels.Values.Any(l => l.Trim() == p)) return code;
        // Owner reasons with an empty Id are skipped, because "rr:" alone would be stored as a
        // code with no reason behind it.
        if (owner != null)
            foreach (var r in owner)
                if (r.Id.Length > 0 && r.Labels.Any(l => l != null && l.Trim() == p)) return OwnerReasonPrefix + r.Id;
        return "other";
    }
}
