using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Print.Label;
using Garvora.Print.Spec;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Cols and Rows of 0 mean the preset has no sheet grid. MarginMm and GutterMm stay null unless a
/// preset gives them.
/// </summary>
public sealed record LabelSizePreset(
    string Id, string Label, double W, double H,
    int Cols = 0, int Rows = 0, double? MarginMm = null, double? GutterMm = null);

/// Size presets + per-template FIELDS, read from the bundled label layout spec. Page dims
/// are hardcoded here (no page-size preset exists in the spec).
public static class PosLabelPresets
{
    private static LabelLayoutSpec Spec => LabelLayoutSpec.Bundled();

    // Roll presets come from the spec; price-tag presets keep their "pt-WxH" ids with fixed sheet geometry.
    public static IReadOnlyList<LabelSizePreset> Roll { get; } = BuildRoll();
    /// <summary>
    /// Every price-tag size uses a 5 mm margin and no gutter. For example, 60×40 in 3 columns takes
    /// 3 × 60 = 180 mm of label width per row.
    /// </summary>
    public static IReadOnlyList<LabelSizePreset> PriceTag { get; } = new[]
    {
        new LabelSizePreset("pt-60x40", "60×40", 60, 40, 3, 7, 5, 0),
        new LabelSizePreset("pt-50x40", "50×40", 50, 40, 4, 7, 5, 0),
        new LabelSizePreset("pt-40x30", "40×30", 40, 30, 5, 9, 5, 0),
        new LabelSizePreset("pt-100x70", "100×70", 100, 70, 2, 4, 5, 0),
        new LabelSizePreset("pt-95x138", "95×138", 95, 138, 2, 2, 5, 0),
    };

    private static IReadOnlyList<LabelSizePreset> BuildRoll()
    {
        // Sheet geometry lives only under the spec's own `sheet` block of each size preset; it is read directly here.
        var sheets = new Dictionary<string, (int Cols, int Rows)>(StringComparer.Ordinal);
        // Any parse or type error ends the scan, and sheets keeps only the entries read before it.
        // Roll presets missing from sheets then get Cols and Rows of 0.
        try
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(LabelLayoutSpec.BundledText());
            if (root?["sizePresets"] is System.Text.Json.Nodes.JsonArray arr)
            {
                foreach (var n in arr)
                {
                    if (n is not System.Text.Json.Nodes.JsonObject o) continue;
                    // An id that is not a JSON string throws InvalidOperationException, which is
                    // caught below.
                    var id = o["id"]?.GetValue<string>();
                    if (id is null) continue;
                    // A missing cols or rows value becomes 0. Fractions are truncated, and a
                    // repeated id keeps the last entry.
                    if (o["sheet"] is System.Text.Json.Nodes.JsonObject sh)
                        sheets[id] = ((int)(PosLabelSettingsRules.Number(sh["cols"]) ?? 0),
                                      (int)(PosLabelSettingsRules.Number(sh["rows"]) ?? 0));
                }
            }
        }
        catch (System.Text.Json.JsonException) { }
        catch (System.InvalidOperationException) { }
        catch (System.FormatException) { }

        var list = new List<LabelSizePreset>();
        list.AddRange(Spec.SizePresets.Select(p =>
        {
            if (!sheets.TryGetValue(p.Id, out var sh)) return new LabelSizePreset(p.Id, p.Label, p.WMm, p.HMm);
            return new LabelSizePreset(p.Id, p.Label, p.WMm, p.HMm, sh.Cols, sh.Rows);
        }));
        return list;
    }

    /// <summary>
    /// Roll is searched first, so a roll id wins over a price-tag id that matches exactly. Returns
    /// null when neither list has the id.
    /// </summary>
    public static LabelSizePreset? Find(string id) => Roll.FirstOrDefault(p => p.Id == id) ?? PriceTag.FirstOrDefault(p => p.Id == id);
    public static LabelFields TemplateFields(LabelTemplate t) => Spec.Fields(t);
    /// <summary>
    /// Only the exact, case-sensitive "Letter" gives 216×279. Any other value gets 210×297.
    /// </summary>
    public static (double W, double H) PageMm(string pageSize) => pageSize == "Letter" ? (216, 279) : (210, 297);
}
