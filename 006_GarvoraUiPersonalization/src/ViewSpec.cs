using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.UiPersonalization;

/// <summary>
/// How a customize form lays out its preset actions. A value here always means something a
/// native form can render — it never names a Compose composable.
/// </summary>
public enum ActionLayout
{
    Row,
    Stacked,
}

/// <summary>
/// A customize view: named presets (always including `"standard"`), and the options that
/// are written back.
///
/// <para>
/// §2's schema-versioning rule, which is why this never rejects an unrecognised option kind:
/// <i>an unknown option kind the client doesn't understand → parse the rest, hide/disable just
/// that option, never error</i>.
/// </para>
/// </summary>
public sealed record ViewSpec(
    string Id,
    string NodeId,
    string BaselineVersion,
    IReadOnlyList<ViewOption> Options,
    IReadOnlyDictionary<string, Dictionary<string, object?>> Presets,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, Dictionary<string, object?>>> PriorBaselines)
{
    /// <summary>
    /// Returns null rather than throwing. <c>version</c>, <c>id</c>, <c>baselineVersion</c> and
    /// <c>standard</c> are structural; nothing about a single option is.
    /// </summary>
    public static ViewSpec? Parse(Dictionary<string, object?>? raw)
    {
        // Only version 1 is parsed. A null document or any other version yields null rather than a
        // partial spec.
        if (raw is null || PrefJson.Num(raw, "version") != 1)
        {
            return null;
        }

        var id = PrefJson.Str(raw, "id");
        var baselineVersion = PrefJson.Str(raw, "baselineVersion");
        if (id is null || baselineVersion is null)
        {
            return null;
        }

        var rawOptions = PrefJson.List(raw, "options");
        if (rawOptions is null)
        {
            return null;
        }

        var options = new List<ViewOption>();
        foreach (var entry in rawOptions)
        {
            // Malformed entries are skipped instead of failing the whole spec, so one bad option
            // cannot hide the rest.
            if (entry is not Dictionary<string, object?> option)
            {
                continue;
            }

            var optionId = PrefJson.Str(option, "id");
            var kind = PrefJson.Str(option, "kind");
            // An option with no id or kind is dropped. An unknown kind is still kept here.
            if (optionId is null || kind is null)
            {
                continue;
            }

            // When "values" is absent it stays null, so enum, columns and order options then
            // reject every value. Scope defaults to "person", and locked values default to empty.
            options.Add(new ViewOption(
                optionId,
                kind,
                PrefJson.Str(option, "scope") ?? "person",
                PrefJson.Flag(option, "required"),
                PrefJson.Strings(option, "values"),
                PrefJson.Strings(option, "lockedValues") ?? [],
                PrefJson.Num(option, "min"),
                PrefJson.Num(option, "max")));
        }

        var presets = PresetTable(PrefJson.Map(raw, "presets"));
        // Without a "standard" preset the spec is unusable, so it is refused outright.
        if (presets is null || !presets.ContainsKey("standard"))
        {
            return null;
        }

        var priors = new Dictionary<string, IReadOnlyDictionary<string, Dictionary<string, object?>>>();
        foreach (var entry in PrefJson.List(raw, "priorBaselines") ?? [])
        {
            if (entry is not Dictionary<string, object?> prior)
            {
                continue;
            }

            var priorVersion = PrefJson.Str(prior, "baselineVersion");
            // A prior entry with no version or no preset map is dropped. When a version repeats,
            // the later entry wins.
            if (priorVersion is not null)
            {
                var priorPresets = PresetTable(PrefJson.Map(prior, "presets"));
                if (priorPresets is not null)
                {
                    priors[priorVersion] = priorPresets;
                }
            }
        }

        // NodeId falls back to the view id when absent.
        return new ViewSpec(
            id,
            PrefJson.Str(raw, "nodeId") ?? id,
            baselineVersion,
            options,
            presets,
            priors);
    }

    /// <summary>
    /// Preset entries whose value is not an object are dropped. A missing map gives null, not an
    /// empty table.
    /// </summary>
    private static IReadOnlyDictionary<string, Dictionary<string, object?>>? PresetTable(
        Dictionary<string, object?>? raw)
        => raw?.Where(kv => kv.Value is Dictionary<string, object?>)
              .ToDictionary(kv => kv.Key, kv => (Dictionary<string, object?>)kv.Value!);

    /// <summary>The preset table for a given baseline version, for a rebase.</summary>
    public IReadOnlyDictionary<string, Dictionary<string, object?>>? PresetTableFor(string baselineVersion)
        => baselineVersion == BaselineVersion
            ? Presets
            : PriorBaselines.GetValueOrDefault(baselineVersion);

    /// <summary>
    /// Whether a value is storable for this option. Returns null when fine, else the §2 code:
    /// <c>required_hidden</c>, <c>value_type</c>, <c>value_not_allowed</c>,
    /// <c>value_out_of_range</c>, <c>value_duplicate</c> or <c>value_too_long</c>.
    /// </summary>
    public static string? CheckOptionValue(ViewOption opt, object? v)
        => opt.Kind switch
        {
            "visible" => v is not bool b ? "value_type"
                : opt.Required && !b ? "required_hidden" : null,
            "enum" when v is not string s => "value_type",
            "enum" when opt.Values is null || !opt.Values.Contains((string)v!) => "value_not_allowed",
            "enum" => null,
            "number" when v is not double d || double.IsNaN(d) || double.IsInfinity(d) => "value_type",
            "number" when opt.Min is { } min && (double)v! < min => "value_out_of_range",
            "number" when opt.Max is { } max && (double)v! > max => "value_out_of_range",
            "number" => null,
            "columns" or "order" => Ordered(v, opt),
            _ => "value_type",
        };

    /// <summary>
    /// Checks run in a fixed order, and the first failure wins. For example, ["x","x"] reports
    /// value_duplicate even if "x" is not allowed.
    /// </summary>
    private static string? Ordered(object? v, ViewOption opt)
    {
        // A non-string element, including JSON null, is rejected: `.Cast<string>()` would
        // both throw InvalidCastException and let a null element slip past the
        // membership test. Pattern-matching the type catches both at once.
        if (v is not List<object?> list || list.Any(static x => x is not string))
        {
            return "value_type";
        }

        // Every element is known to be a string at this point.
        var strings = list.Cast<string>().ToList();
        if (strings.Distinct().Count() != strings.Count)
        {
            return "value_duplicate";
        }

        // Up to 64 entries are accepted. The 65th makes the value too long.
        if (strings.Count > 64)
        {
            return "value_too_long";
        }

        if (strings.Any(x => opt.Values is null || !opt.Values.Contains(x)))
        {
            return "value_not_allowed";
        }

        // Every locked value must appear, so leaving one out counts as hiding a required column.
        if ((opt.LockedValues ?? []).Any(x => !strings.Contains(x)))
        {
            return "required_hidden";
        }

        return null;
    }
}
