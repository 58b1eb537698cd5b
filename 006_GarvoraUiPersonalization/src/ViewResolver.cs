namespace Garvora.UiPersonalization;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The per-window settings model resolved onto a view: the three scopes compose separately
/// (preset baseline → person overrides → device overrides) and never bleed together; device-scoped
/// keys apply only on their own device, never as a person preference that follows the person.
/// Out-of-vocabulary keys and values the spec doesn't allow are dropped from the resolved values
/// and reported as unknown, per the resolve-don't-reject doctrine.</summary>
public static class ViewResolver
{
    /// <summary>Resolve <paramref name="spec"/> against a window envelope (null when the window
    /// has nothing on the preference service yet) — the new model when an envelope exists, else
    /// <see cref="EffectiveView.Legacy"/> so the caller applies the raw <see cref="LegacyView"/>
    /// unchanged. <paramref name="deviceValues"/> adds a per-device layer above the preset and
    /// the person overrides.</summary>
    public static EffectiveView Resolve(ViewSpec spec, WindowEnvelope envelope, LegacyView legacy, IReadOnlyDictionary<string, object> deviceValues = null)
    {
        // With no envelope the new model is skipped, so spec and deviceValues are ignored, and
        // legacy must be non-null because its members are read.
        if (envelope is null) return new EffectiveView.Legacy(legacy.Preset, legacy.Values, legacy.Stored);

        // "custom" as the declared mode degrades to Standard's baseline — it's not a real preset;
        // the envelope's own preset is still reported in the result below.
        string basePreset = envelope.Preset == ViewPresets.Custom ? ViewPresets.Standard : envelope.Preset;
        // A null table means the declared baseline version is no longer shipped. Every option then
        // takes the current preset, and the result flags this.
        var pinnedTable = spec.PresetTableFor(envelope.BaselineVersion);
        var values = new Dictionary<string, object>();
        var unknown = new List<string>();

        // 1. Baseline: the preset's own value per option — taken from the declared version's
        //    set when that version exists; a version no longer shipped degrades to the current set.
        //    Device-scoped options never inherit a preset baseline that could leak between devices.
        foreach (var o in spec.Options)
        {
            // Device-scoped options get no baseline, so they are absent from the result unless a
            // device value supplies them.
            if (o.Scope != "person") continue;
            // A pinned value is kept only if it still passes the option's check; otherwise the
            // current preset's value is taken unchecked.
            if (pinnedTable?.GetValueOrDefault(basePreset) is { } pinned
                && pinned.TryGetValue(o.Id, out var pinnedValue) && ViewSpec.CheckOptionValue(o, pinnedValue) is null)
                values[o.Id] = pinnedValue;
            else if (spec.Presets.GetValueOrDefault(basePreset) is { } baseline && baseline.TryGetValue(o.Id, out var v))
                values[o.Id] = v;
        }

        // 2. Person overrides: only keys this spec defines (unknown keys can't reach rendering),
        //    and only the scope that moves person-to-person (device keys stop at the device layer).
        var byId = spec.Options.ToDictionary(o => o.Id);
        // An accepted override replaces the baseline. Unknown ids, device-scoped keys and failing
        // values go to unknown, and the baseline value stays.
        foreach (var (key, value) in envelope.Overrides)
            if (!byId.TryGetValue(key, out var option) || option.Scope != "person" || ViewSpec.CheckOptionValue(option, value) is not null)
                unknown.Add(key);
            else values[key] = value;

        // 3. Device overrides: last word, on this device only.
        if (deviceValues is not null)
            foreach (var o in spec.Options)
                if (o.Scope == "device" && deviceValues.TryGetValue(o.Id, out var dv) && ViewSpec.CheckOptionValue(o, dv) is null) values[o.Id] = dv;

        // Ordinal sort keeps the unknown list in the same order whatever order the overrides
        // enumerate in.
        unknown.Sort(StringComparer.Ordinal);
        // The declared preset is reported, custom included. The customized flag counts every
        // override, even ones just dropped as unknown.
        return new EffectiveView.Doc(envelope.Preset, envelope.Overrides.Count > 0, values, envelope.BaselineVersion, pinnedTable is null, unknown);
    }

    /// <summary>Split flat cross-window values by scope for a per-window publish: person-scope onto
    /// its own document, device-scope onto its own per-device document, unknown keys reported and
    /// otherwise dropped (doctrine).</summary>
    public static Split SplitByScope(ViewSpec spec, IReadOnlyDictionary<string, object> values)
    {
        // Duplicate option ids make ToDictionary throw.
        var byId = spec.Options.ToDictionary(o => o.Id);
        var person = new Dictionary<string, object>();
        var device = new Dictionary<string, object>();
        var unknown = new List<string>();
        // Values are not checked here, and any scope other than device lands in person.
        foreach (var (key, value) in values)
            if (!byId.TryGetValue(key, out var option)) unknown.Add(key);
            else if (option.Scope == "device") device[key] = value;
            else person[key] = value;
        return new Split(person, device, unknown);
    }

    /// <summary>Person-scope document values, device-scope document values, unknown keys.</summary>
    public sealed record Split(Dictionary<string, object> Person, Dictionary<string, object> Device, IReadOnlyList<string> Unknown);
}
