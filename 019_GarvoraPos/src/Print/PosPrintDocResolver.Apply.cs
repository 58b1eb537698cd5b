/*
 * Lays one override level's PrintDocSettings onto the Builder that collects a print document's
 * resolved settings. Prov maps each field's key to the src of the level that last set it. Since
 * every call overwrites what it sets, callers apply levels from weakest to strongest, and the last
 * writer decides both value and provenance.
 */
namespace Garvora.Pos.Print;

public static partial class PosPrintDocResolver
{
    /// <summary>One level of the hierarchy laid over the settings so far: every field the level
    /// sets wins and records <paramref name="src"/> as its provenance; unset fields keep the
    /// weaker level's value. Blocks the catalog does not define for the kind are ignored.</summary>
    private static void Apply(PrintDocDef def, Builder e, PrintDocSettings? s, string src)
    {
        // A null or empty level leaves the values and provenance untouched.
        if (s is null || s.IsEmpty) return;
        if (s.Enabled is { } en) { e.Enabled = en; e.Prov["enabled"] = src; }
        if (s.Printer is { } pr) { e.Printer = pr; e.Prov["printer"] = src; }
        if (s.Copies is { } cp) { e.Copies = cp; e.Prov["copies"] = src; }
        if (s.FeedBottom is { } fb) { e.FeedBottom = fb; e.Prov["feedBottom"] = src; }
        if (s.Font is { } f)
        {
            if (f.Size is { } size) { e.Size = size; e.Prov["font.size"] = src; }
            if (f.Items is { } items) { e.Items = items; e.Prov["font.items"] = src; }
            if (f.Face is { } face) { e.Face = face; e.Prov["font.face"] = src; }
            if (f.Parts is { } parts)
            {
                // A level that sets parts replaces the whole list instead of merging it, and
                // entries with null values are dropped. For example, {title: "big", note: null}
                // keeps only title. Provenance keys from earlier parts stay in Prov.
                e.Parts = [.. parts.Where(p => p.Value is not null).Select(p => new KeyValuePair<string, string>(p.Key, p.Value!))];
                foreach (var part in e.Parts) e.Prov["font.parts." + part.Key] = src;
            }
        }
        if (s.Rotate is { } rot) { e.Rotate = rot; e.Prov["rotate"] = src; }
        if (s.Header is { } h) { e.Header = h; e.Prov["header"] = src; }
        if (s.Footer is { } ft) { e.Footer = ft; e.Prov["footer"] = src; }
        if (s.ByChannel is { } channels)
        {
            foreach (var (ch, block) in channels)
            {
                // Header and footer go through SetChannel one field at a time, each with its own
                // provenance key.
                if (block.Header is { } bh) { e.SetChannel(ch, "header", bh); e.Prov["byChannel." + ch + ".header"] = src; }
                if (block.Footer is { } bf) { e.SetChannel(ch, "footer", bf); e.Prov["byChannel." + ch + ".footer"] = src; }
            }
        }
        if (s.Images is { } img)
        {
            if (img.Top is { } top) { e.Top = top; e.Prov["images.top"] = src; }
            if (img.Bottom is { } bottom) { e.Bottom = bottom; e.Prov["images.bottom"] = src; }
        }
        if (s.Lang is { } lang)
        {
            if (lang.Primary is { } primary) { e.Primary = primary; e.Prov["lang.primary"] = src; }
            if (lang.Second is { } second) { e.Second = second; e.Prov["lang.second"] = src; }
        }
        // Classic and V2 block toggles both apply; V2 comes second, so it wins on a shared id.
        foreach (var (id, on) in (s.Blocks ?? []).Concat(s.V2.Blocks ?? []))
        {
            if (!e.Blocks.ContainsKey(id)) continue;
            e.Blocks[id] = on;
            e.Prov["blocks." + id] = src;
        }
        // The auto list is copied and replaces the earlier one wholesale.
        if (s.AutoOn is { } auto) { e.Auto = [.. auto]; e.Prov["auto"] = src; }
        var v2 = s.V2;
        // The first level to set kitchen settings is taken as is, and later levels merge into it.
        if (v2.Kitchen is { } k) { e.Kitchen = e.Kitchen is null ? k : e.Kitchen.Merge(k); e.Prov["kitchen"] = src; }
        // Only provenance is recorded here; the value itself is written in the V2 copy below.
        if (v2.FeedTop is not null) e.Prov["feedTop"] = src;
        // Each V2 field keeps the weaker level's value unless this level sets it.
        e.V2 = e.V2 with
        {
            Codes = v2.Codes ?? e.V2.Codes,
            Markup = v2.Markup ?? e.V2.Markup,
            FeedTop = v2.FeedTop ?? e.V2.FeedTop,
            Fallback = v2.Fallback ?? e.V2.Fallback,
            AutoWhen = v2.AutoWhen ?? e.V2.AutoWhen,
            PrepLead = v2.PrepLead ?? e.V2.PrepLead,
            Beep = v2.Beep ?? e.V2.Beep,
            Drawer = v2.Drawer ?? e.V2.Drawer,
            Cut = v2.Cut ?? e.V2.Cut,
        };
    }
}
