using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The client-side stoplist checks for a dish's variants, addons and
/// modifier options, plus the localised badge and warning copy.
/// </summary>
public static class OptionAvailability
{
    /// <summary>
    /// The stoplist rule: the flag set and no, unparseable or
    /// still-future until.
    /// </summary>
    public static bool IsStoplisted(bool stoplist, string until, DateTimeOffset now)
    {
        // Without the flag the option is never stopped, whatever until holds.
        if (!stoplist) return false;
        // A blank or whitespace until means stopped with no end.
        if (string.IsNullOrWhiteSpace(until)) return true;
        // An until with no offset is read as UTC. The stop lifts once now reaches until, so now
        // equal to until is not stopped. Text that does not parse keeps the option stopped.
        return DateTimeOffset.TryParse(until.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
              | System.Globalization.DateTimeStyles.AssumeUniversal, out var u)
            ? now < u
            : true;
    }
    public static bool Stopped(CdnVariant v, DateTimeOffset now) => IsStoplisted(v.Stoplist, v.StoplistUntil, now);
    public static bool Stopped(CdnAddon a, DateTimeOffset now) => IsStoplisted(a.Stoplist, a.StoplistUntil, now);
    public static bool Stopped(CdnModifierOption o, DateTimeOffset now) => IsStoplisted(o.Stoplist, o.StoplistUntil, now);

    // One key encoding per selection family.
    public static string VariantKey(string groupId, string variantId) => $"v:{groupId}:{variantId}";
    public static string AddonKey(string addonId) => $"a:{addonId}";
    public static string ModifierKey(string groupId, string optionId) => $"m:{groupId}:{optionId}";

    /// <summary>
    /// A group's default-to-show variant: the flagged one (or the first)
    /// when it's still on, else the first not-stopped, else the flagged
    /// one anyway; null for an empty group.
    /// </summary>
    public static string DefaultVariant(CdnVariantGroup group, DateTimeOffset now)
    {
        // The IsDefault variant wins, else the first variant in list order.
        var flagged = group.Variants.FirstOrDefault(v => v.IsDefault) ?? group.Variants.FirstOrDefault();
        if (flagged is null) return null;
        if (!Stopped(flagged, now)) return flagged.Id;
        // If every variant is stopped, the flagged one is still returned, so a non-empty group
        // always yields an id.
        return (group.Variants.FirstOrDefault(v => !Stopped(v, now)) ?? flagged).Id;
    }

    /// <summary>
    /// The default variant per group the card opens with; groups without
    /// a variant are left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DefaultVariants(CdnMenuItem item, DateTimeOffset now)
    {
        // Keys are group ids, compared ordinally.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in item.VariantGroups)
        {
            var id = DefaultVariant(group, now);
            if (id is not null) map[group.Id] = id;
        }
        return map;
    }

    /// <summary>
    /// Default option ids per modifier group, minus those flagged stopped. A group whose defaults
    /// are all stopped is left out.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> DefaultModifiers(
        IReadOnlyList<CdnModifierGroup> groups, DateTimeOffset now)
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (gid, tokens) in ModifierGroups.Defaults(groups))
        {
            var group = groups.FirstOrDefault(g => g.Id == gid);
            // Skips default entries whose group id is not in groups.
            if (group is null) continue;
            // An id with no matching option in the group is kept, since there is no stop flag to
            // read.
            var kept = tokens.Where(id => group.Options.FirstOrDefault(o => o.Id == id) is not { } o
                                          || !Stopped(o, now)).ToList();
            if (kept.Count > 0) map[gid] = kept;
        }
        return map;
    }

    public sealed record StoppedChoice(string Key, string Name);

    /// <summary>
    /// What the waiter picked that the kitchen has flagged stopped, as
    /// Key+Name pairs. A modifier option with the "no" prefix is not
    /// reported.
    /// </summary>
    public static IReadOnlyList<StoppedChoice> StoppedChoices(
        CdnMenuItem item,
        IReadOnlyDictionary<string, string> variants,
        IReadOnlyCollection<string> addons,
        IReadOnlyDictionary<string, IReadOnlyList<string>> modifiers,
        IReadOnlyDictionary<string, string> prefixes,
        DateTimeOffset now)
    {
        // Choices come out as variants, then addons, then modifiers, each in the item's own order.
        // Warning lists names in this order.
        var choices = new List<StoppedChoice>();
        foreach (var group in item.VariantGroups)
        {
            // A group with no selection, or whose selected id is not in the group, adds nothing.
            if (!variants.TryGetValue(group.Id, out var vid)) continue;
            var v = group.Variants.FirstOrDefault(x => x.Id == vid);
            if (v is not null && Stopped(v, now)) choices.Add(new StoppedChoice(VariantKey(group.Id, v.Id), v.Name));
        }
        foreach (var a in item.Addons)
            if (addons.Contains(a.Id) && Stopped(a, now)) choices.Add(new StoppedChoice(AddonKey(a.Id), a.Name));
        foreach (var group in item.Modifiers)
        {
            // A group absent from modifiers counts as having nothing picked.
            var toks = modifiers.GetValueOrDefault(group.Id) ?? [];
            // Prefixes are keyed by ModifierGroups.Key, not ModifierKey. An option with the exact,
            // case-sensitive "no" prefix is skipped even when stopped.
            foreach (var o in group.Options)
                if (toks.Contains(o.Id) && prefixes.GetValueOrDefault(ModifierGroups.Key(group.Id, o.Id)) != "no"
                    && Stopped(o, now)) choices.Add(new StoppedChoice(ModifierKey(group.Id, o.Id), o.Name));
        }
        return choices;
    }

    /// <summary>
    /// True if any option on the item is stopped, picked or not.
    /// </summary>
    public static bool HasStoppedOption(CdnMenuItem item, DateTimeOffset now) =>
        item.VariantGroups.Any(g => g.Variants.Any(v => Stopped(v, now)))
        || item.Addons.Any(a => Stopped(a, now))
        || item.Modifiers.Any(g => g.Options.Any(o => Stopped(o, now)));

    /// <summary>
    /// Per-language copy. Both sets share the same languages and fall
    /// back to English — keep them in step.
    /// </summary>
    private static readonly Dictionary<string, string> BadgeTexts = new(StringComparer.Ordinal)
    {
        ["en"] = "Sold out",
        ["ru"] = "Закончилось",
        ["ka"] = "ამოიწურა",
        ["uk"] = "Закінчилося",
        ["de"] = "Ausverkauft",
        ["es"] = "Agotado",
        ["fr"] = "Épuisé",
        ["it"] = "Esaurito",
        ["pt"] = "Esgotado",
        ["pl"] = "Wyprzedane",
        ["tr"] = "Tükendi",
        ["hy"] = "Սպառվել է",
        ["az"] = "Bitib",
        ["kk"] = "Таусылды",
        ["sq"] = "Mbaroi",
    };

    /// <summary>
    /// Every text needs the literal {names} placeholder, and its keys must match BadgeTexts.
    /// Locales lists only the BadgeTexts keys.
    /// </summary>
    private static readonly Dictionary<string, string> WarningTexts = new(StringComparer.Ordinal)
    {
        ["en"] = "Sold out: {names}. The register will still add it — check with the kitchen.",
        ["ru"] = "Закончилось: {names}. Касса всё равно добавит — уточните на кухне.",
        ["ka"] = "ამოიწურა: {names}. სალარო მაინც დაამატებს — დააზუსტეთ სამზარეულოში.",
        ["uk"] = "Закінчилося: {names}. Каса все одно додасть — уточніть на кухні.",
        ["de"] = "Ausverkauft: {names}. Die Kasse fügt es trotzdem hinzu — bitte in der Küche nachfragen.",
        ["es"] = "Agotado: {names}. La caja lo añadirá igualmente: consulte con la cocina.",
        ["fr"] = "Épuisé : {names}. La caisse l’ajoutera quand même — vérifiez avec la cuisine.",
        ["it"] = "Esaurito: {names}. La cassa lo aggiungerà comunque — verifica con la cucina.",
        ["pt"] = "Esgotado: {names}. O caixa vai adicionar mesmo assim — confirme com a cozinha.",
        ["pl"] = "Wyprzedane: {names}. Kasa i tak doda — sprawdź w kuchni.",
        ["tr"] = "Tükendi: {names}. Kasa yine de ekleyecek — mutfakla kontrol edin.",
        ["hy"] = "Սպառվել է՝ {names}։ Դրամարկղը միևնույն է կավելացնի — ճշտեք խոհանոցում։",
        ["az"] = "Bitib: {names}. Kassa yenə də əlavə edəcək — mətbəxlə dəqiqləşdirin.",
        ["kk"] = "Таусылды: {names}. Касса бәрібір қосады — асханадан нақтылаңыз.",
        ["sq"] = "Mbaroi: {names}. Arka do ta shtojë gjithsesi — kontrolloni me kuzhinën.",
    };

    /// <summary>
    /// Keeps the part before the first '-' or '_', lowercased, so "pt-BR" gives "pt" and "EN_us"
    /// gives "en". A null locale gives "", which falls back to English.
    /// </summary>
    private static string Lang(string locale)
    {
        var l = (locale ?? "").ToLowerInvariant();
        var d = l.IndexOfAny(['-', '_']);
        return d < 0 ? l : l[..d];
    }

    /// <summary>
    /// The badge word for the locale's language, English when unknown.
    /// </summary>
    public static string Badge(string locale)
        => BadgeTexts.GetValueOrDefault(Lang(locale)) ?? BadgeTexts["en"];

    /// <summary>
    /// The advance warning naming the stopped choices, in the locale's
    /// language or English. It never refuses — the register decides.
    /// </summary>
    public static string Warning(IReadOnlyList<StoppedChoice> choices, string locale)
        => (WarningTexts.GetValueOrDefault(Lang(locale)) ?? WarningTexts["en"])
            .Replace("{names}", string.Join(", ", choices.Select(c => c.Name)),
                     StringComparison.Ordinal);

    /// <summary>
    /// The supported-locale set the per-language copy covers.
    /// </summary>
    public static IReadOnlyCollection<string> Locales => BadgeTexts.Keys;
}
