using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Pure rules for modifier groups: how many choices a group allows, and whether a selection of
/// them is possible. Nothing here touches the window; an arrangement that fails raises a code.
///
/// Three things make this more than a plain pick-list:
/// 1. A GROUP HAS BOUNDS, not a single required/optional bit. "Choose 1" (radio) vs "Choose up to
///    3" (checkboxes) vs "Choose any number".
/// 2. EACH GROUP HAS ITS OWN FREE ALLOWANCE, applied inside the group, so one group's free count
///    does not bleed into the next group's.
/// 3. EACH OPTION CARRIES A DEFAULT. The defaults that fit under the group's cap are preselected.
/// </summary>
public static class ModifierGroups
{
    public const string BelowMin = "below_min";
    public const string AboveMax = "above_max";
    public const string UnknownOption = "unknown_option";
    public const string UnknownGroup = "unknown_group";
    public const string DuplicateOption = "duplicate_option";
    public const string BadPrefix = "bad_prefix";

    /// <summary>
    /// The prefixes a chosen option can carry, in display order. A prefix only applies when the
    /// group advertises its code.
    /// </summary>
    public static readonly IReadOnlyList<string> PrefixCodes = new[] { "no", "light", "extra", "side" };

    public static readonly IReadOnlyDictionary<string, double> DefaultPrefixMultipliers
        = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["no"] = 0,
            ["light"] = 0.5d,
            ["extra"] = 2,
            ["side"] = 1,
        };

    /// <summary>
    /// A shared empty map used by the overloads that take no prefixes. Every option then prices and
    /// counts as a plain add.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoPrefixes
        = new Dictionary<string, string>();

    /// <summary>
    /// The largest multiplier a group may set for a prefix. A stored multiplier that is negative,
    /// not finite or above this bound is ignored, and the prefix falls back to its default.
    /// </summary>
    public const double MaxPrefixMultiplier = 10.0;

    public sealed record PrefixRule(string Code, double Multiplier);

    public static IReadOnlyList<PrefixRule> PrefixRules(CdnModifierGroup? g)
    {
        if (g is null) return Array.Empty<PrefixRule>();

        // Rules come out in PrefixCodes order whatever order the group lists them in. Duplicates
        // in g.Prefixes collapse here.
        var advertised = g.Prefixes.ToHashSet(StringComparer.Ordinal);
        var rules = new List<PrefixRule>();

        foreach (var code in PrefixCodes)
        {
            if (!advertised.Contains(code)) continue;

            // A stored multiplier is used only when it is finite and within
            // 0..MaxPrefixMultiplier. Otherwise the prefix takes its default. A code that is
            // advertised but not in PrefixCodes is never a rule.
            rules.Add(new PrefixRule(
                code,
                g.PrefixMultipliers.TryGetValue(code, out var multiplier)
                && !double.IsNaN(multiplier)
                && !double.IsInfinity(multiplier)
                && multiplier >= 0
                && multiplier <= MaxPrefixMultiplier
                    ? multiplier
                    : DefaultPrefixMultipliers[code]));
        }

        return rules;
    }

    /// <summary>The multiplier a code resolves to on this group, or null when it is not a legal prefix.</summary>
    public static double? PrefixMultiplier(CdnModifierGroup? g, string? code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        return PrefixRules(g).FirstOrDefault(r => r.Code == code)?.Multiplier;
    }

    /// <summary>
    /// The one key a per-option prefix lives under: `groupId` + `:` + `optionId`.
    /// </summary>
    public static string Key(string groupId, string optionId) => $"{groupId}:{optionId}";

    /// <summary>
    /// Drop prefixes that no longer mean anything: a prefix is dead when its option is no longer
    /// chosen, or when the group does not advertise its code.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompactPrefixes(
        IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> selected,
        IReadOnlyDictionary<string, string> prefixes)
    {
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var g in groups)
        {
            foreach (var id in Sel(selected, g.Id))
            {
                if (!prefixes.TryGetValue(Key(g.Id, id), out var code)) continue;
                // Prefixes on unselected options, on groups that are not listed, or with codes the
                // group does not advertise are all dropped. The result is a fresh map.
                if (PrefixMultiplier(g, code) is null) continue;

                kept[Key(g.Id, id)] = code;
            }
        }

        return kept;
    }

    /// <summary>
    /// The tap rule on one option's prefix: tapping the prefix a choice already carries clears it
    /// back to a plain add; tapping another prefix — or tapping an option with none — applies that
    /// one, replacing whatever it had.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TogglePrefix(
        IReadOnlyDictionary<string, string> prefixes, string groupId, string optionId, string code)
    {
        var id = Key(groupId, optionId);
        var next = new Dictionary<string, string>(prefixes, StringComparer.Ordinal);

        // The input map is never changed, because the copy is what gets toggled.
        if (next.TryGetValue(id, out var current) && current == code) next.Remove(id);
        else next[id] = code;

        return next;
    }

    /// <summary>
    /// The option's label with its prefix word in front, trimmed and upper-cased; the plain name
    /// when there is no word.
    /// </summary>
    public static string OptionLabel(string name, string? word)
        => string.IsNullOrWhiteSpace(word) ? name : $"{word.Trim().ToUpperInvariant()} {name}";

    /// The group's option ids, dedup'd and without blanks — the axis both the counter and the validator read.
    private static List<string> OptionIds(CdnModifierGroup g)
        => g.Options.Select(o => o.Id).Where(id => id.Length > 0).Distinct().ToList();

    /// The chosen-count bounds, each setting's default and cap, plus the single-choice inference.
    public static Bounds BoundsOf(CdnModifierGroup g)
    {
        var known = OptionIds(g).Count;

        // A fractional minimum is floored, so 1.7 becomes 1, and a negative one becomes 0. When no
        // minimum is stored, Required decides between 1 and 0.
        var min = g.MinSelections is { } mins
            ? Math.Max(0, (int)Math.Floor(mins))
            : (g.Required == true ? 1 : 0);
        // The minimum is clamped to the number of real options so that a group can always be
        // satisfied. For example, a min of 3 with 2 options becomes 2.
        if (min > known) min = known;

        // A stored maximum below 1 counts as absent, and then Multiple == false means single
        // choice. The `cap < min` step lifts the cap so that the bounds never contradict each
        // other.
        int? max = g.MaxSelections is { } maxs && maxs >= 1
            ? (int)Math.Floor(maxs)
            : g.Multiple == false ? (int?)1 : null;
        if (max is { } cap && cap < min) max = min;

        return new Bounds(min, max);
    }

    /// The counter phrase for a bounds pair, with `min`/`max` as its arguments.
    public enum Hint { Exactly, Range, AtLeast, UpTo, Any }

    /// <summary>
    /// Exactly is checked before Range, so a group with min == max reads as "exactly N" rather than
    /// as the range N to N.
    /// </summary>
    public static Hint HintOf(Bounds b)
        => b.Min > 0 && b.Max == b.Min ? Hint.Exactly
         : b.Min > 0 && b.Max is not null ? Hint.Range
         : b.Min > 0 ? Hint.AtLeast
         : b.Max is not null ? Hint.UpTo
         : Hint.Any;

    /// <summary>The group's chosen ids as `selected` carries them — empty when the group has no entry.</summary>
    private static IReadOnlyList<string> Sel(IReadOnlyDictionary<string, IReadOnlyList<string>> selected, string groupId)
        => selected.TryGetValue(groupId, out var s) ? s : Array.Empty<string>();

    /// <summary>
    /// The arrangements the bounds rule out. Empty means the arrangement is sellable.
    /// </summary>
    public static IReadOnlyList<Violation> Validate(
        IReadOnlyList<CdnModifierGroup> groups, IReadOnlyDictionary<string, IReadOnlyList<string>> selected)
        => Validate(groups, selected, NoPrefixes);

    public static IReadOnlyList<Violation> Validate(
        IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> selected,
        IReadOnlyDictionary<string, string> prefixes)
    {
        var issues = new List<Violation>();
        // Groups with a blank id can never be validated, and any selection under a blank key ends
        // up reported as an unknown group.
        var named = groups.Where(g => g.Id.Length > 0).ToList();

        foreach (var g in named)
        {
            var known = OptionIds(g);
            var listed = new List<string>();
            var removed = new HashSet<string>(StringComparer.Ordinal);

            foreach (var id in Sel(selected, g.Id))
            {
                // Later copies of an id are flagged, and the first copy is still counted.
                if (listed.Contains(id)) { issues.Add(new(g.Id, DuplicateOption, id)); continue; }
                listed.Add(id);

                if (!known.Contains(id)) { issues.Add(new(g.Id, UnknownOption, id)); continue; }

                // A prefix key pinned into `prefixes` is part of the arrangement: a code the group
                // no longer advertises is illegal, and `no` removes the option before counting.
                if (prefixes.TryGetValue(Key(g.Id, id), out var code)
                    && !string.IsNullOrEmpty(code) && PrefixMultiplier(g, code) is null)
                    issues.Add(new(g.Id, BadPrefix, id));
                else if (prefixes.TryGetValue(Key(g.Id, id), out code) && code == "no")
                    removed.Add(id);
            }

            // `no` means the option is absent for count and required purposes, so a required
            // group cannot be satisfied by a removed option.
            var kept = listed.Count(id => known.Contains(id) && !removed.Contains(id));
            var b = BoundsOf(g);

            if (kept < b.Min) issues.Add(new Violation(g.Id, BelowMin, null));
            if (b.Max is { } cap && kept > cap) issues.Add(new Violation(g.Id, AboveMax, null));
        }

        // A group the caller chose but the line does not carry is a caller bug, not a nicety
        // to paper over: a silent drop would look like a legal empty selection downstream.
        var knownGroups = named.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        // Groups with an empty list are skipped, because an explicit empty entry only records
        // "decided". The ids are sorted so that the violation order is stable however the
        // dictionary enumerates.
        foreach (var id in selected.Where(kv => !knownGroups.Contains(kv.Key) && kv.Value.Count > 0)
                     .Select(kv => kv.Key).Order(StringComparer.Ordinal))
            issues.Add(new Violation(id, UnknownGroup, null));

        return issues;
    }

    /// <summary>
    /// How many chosen options of a group are free — floor(FreeSelections), zero below one.
    /// </summary>
    public static int FreeCount(CdnModifierGroup g)
        => g.FreeSelections is { } f && f >= 1 ? (int)Math.Floor(f) : 0;

    /// <summary>
    /// The euro uplift of a choice: a group's free allowance covers its cheapest chosen options
    /// first and only the remainder pays, so reordering a selection never changes the total.
    /// The call without prefixes prices every option as a plain add.
    /// </summary>
    public static double Price(IReadOnlyList<CdnModifierGroup> groups, IReadOnlyDictionary<string, IReadOnlyList<string>> selected)
        => DualPricing.Round2(PriceSnapshot(groups, selected).Values.Sum());

    public static double Price(
        IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> selected,
        IReadOnlyDictionary<string, string> prefixes)
        => DualPricing.Round2(PriceSnapshot(groups, selected, prefixes).Values.Sum());

    /// <summary>
    /// Each chosen option's contribution. The snapshot KEY is `groupId:optionId`, so two groups
    /// offering the same option never collide and an option chosen once is never double-counted.
    /// </summary>
    public static IReadOnlyDictionary<string, double> PriceSnapshot(
        IReadOnlyList<CdnModifierGroup> groups, IReadOnlyDictionary<string, IReadOnlyList<string>> selected)
        => PriceSnapshot(groups, selected, NoPrefixes);

    public static IReadOnlyDictionary<string, double> PriceSnapshot(
        IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> selected,
        IReadOnlyDictionary<string, string> prefixes)
    {
        var snapshot = new Dictionary<string, double>(StringComparer.Ordinal);

        foreach (var g in groups)
        {
            if (g.Id.Length == 0) continue;

            // An illegal prefix counts as none, so its option pays the plain price.
            string? Effective(string id)
                => prefixes.TryGetValue(Key(g.Id, id), out var code)
                   && PrefixMultiplier(g, code) is not null ? code : null;

            // A missing or illegal prefix prices as 1.0, which is a plain add.
            double MultiplierOf(string id) => PrefixMultiplier(g, Effective(id)) ?? 1.0d;

            var ids = Sel(selected, g.Id).ToHashSet(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The walk follows catalog order and not the order of `selected`, and `seen` keeps a
            // repeated catalog id from being priced twice. A selected id with no catalog option
            // contributes nothing.
            var chosen = g.Options
                .Select((o, i) => (o, i))
                .Where(p => p.o.Id.Length > 0 && ids.Contains(p.o.Id) && seen.Add(p.o.Id))
                .ToList();

            var rank = chosen.OrderBy(p => p.o.Price).ThenBy(p => p.i);
            // Free slots go to the cheapest chosen options, ties broken by catalog position, and
            // options marked "no" never take a slot. With two free and chosen prices 1.00, 0.50,
            // 0.50, the two 0.50 options are free and the 1.00 one pays.
            var free = rank.Where(p => Effective(p.o.Id) != "no").Take(FreeCount(g)).Select(p => p.o.Id).ToHashSet(StringComparer.Ordinal);

            foreach (var (o, _) in chosen)
            {
                var multiplier = MultiplierOf(o.Id);
                // A free option pays only the part of its prefix above a plain add. At price 1.00,
                // "extra" (2) costs 1.00, "light" (0.5) is clamped to 0 rather than giving a
                // refund, and a paid "light" costs 0.50.
                snapshot[Key(g.Id, o.Id)] = DualPricing.Round2(
                    free.Contains(o.Id)
                        ? Math.Max(0.0d, o.Price * (multiplier - 1.0d))
                        : o.Price * multiplier);
            }
        }

        return snapshot;
    }

    /// <summary>Each group's default options in catalog order, capped at the group's max — the resting arrangement.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Defaults(IReadOnlyList<CdnModifierGroup> groups)
    {
        var defaults = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        foreach (var g in groups)
        {
            if (g.Id.Length == 0) continue;

            // The default choices, in the catalog's own order, as many as fit under the cap.
            // A group without defaults gets no entry.
            var b = BoundsOf(g);
            var preset = g.Options.Where(o => o.IsDefault && o.Id.Length > 0).Select(o => o.Id).Distinct().ToList();
            // When there is no cap, every distinct default is kept. With a cap of 2 and defaults
            // a, b, c, only a and b are kept.
            var take = b.Max is { } cap ? preset.Take(cap).ToList() : preset;
            if (take.Count > 0) defaults[g.Id] = take;
        }

        return defaults;
    }

    /// <summary>
    /// One TAP on an option, under the group's bounds: replace for a single-choice group, toggle
    /// for an in-range one, and refuse to grow a group past its max.
    /// </summary>
    public static IReadOnlyList<string> Toggle(CdnModifierGroup g, IReadOnlyList<string> current, string optionId)
        => Toggle(g, current, optionId, NoPrefixes);

    public static IReadOnlyList<string> Toggle(
        CdnModifierGroup g, IReadOnlyList<string> current, string optionId, IReadOnlyDictionary<string, string> prefixes)
    {
        // Tapping a chosen option removes every copy of it. Its prefix stays in the map, and
        // CompactPrefixes later drops it.
        if (current.Contains(optionId))
            return current.Where(id => id != optionId).ToList();

        var b = BoundsOf(g);

        // A single-choice group behaves like a radio button: the tap replaces the current choice
        // rather than being refused. This holds even when the current choice carries "no".
        if (b.Max == 1) return new[] { optionId };

        // Options marked `no` are removed, so they do not count against the cap.
        var standard = current.Count(id => prefixes.GetValueOrDefault(Key(g.Id, id)) != "no");
        // At the cap the tap is refused and the same list comes back unchanged. Removing a choice
        // is always allowed, through the earlier check.
        return b.Max is { } cap && standard >= cap ? current : current.Concat(new[] { optionId }).ToList();
    }

    /// <summary>True when any group requires at least one choice.</summary>
    public static bool HasRequired(IReadOnlyList<CdnModifierGroup> groups)
        => groups.Any(g => g.Id.Length > 0 && BoundsOf(g) is { Min: > 0 });

    /// <summary>
    /// Drop the explicit-empty groups: they exist only to distinguish "decided" from "not decided".
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Compact(
        IReadOnlyDictionary<string, IReadOnlyList<string>> selected)
        => selected.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>
    /// One group's chosen-count bounds; a null Max means no cap.
    /// </summary>
    public sealed record Bounds(int Min, int? Max);

    /// <summary>One arrangement the bounds rule out. <paramref name="OptionId"/> is null for a group-level problem.</summary>
    public sealed record Violation(string GroupId, string Code, string? OptionId = null);
}
