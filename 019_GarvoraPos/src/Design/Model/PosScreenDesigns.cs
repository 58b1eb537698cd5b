using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Resolve options for <see cref="PosScreenDesigns.Resolve"/>: the form
/// factor, the host's function pad decision, the continuation refs, the
/// surface platform and the hosted list views. All are optional, so name
/// every member.
/// </summary>
/// <remarks>
/// Each member defaults to null or false: no form factor (the base part), no
/// function pad, no platform (no list parts resolved), no refs.
/// </remarks>
public sealed record PosScreenDesignOptions
{
  public string FormFactor { get; init; }
  public bool FunctionPad { get; init; }
  public PosCustomButtonRefs Refs { get; init; }
  public string Platform { get; init; }
  public IReadOnlyDictionary<string, IReadOnlyCollection<string>> ListViews { get; init; }
}

/// <summary>
/// Edited-state helpers for screen designs: resolve an edited draft into
/// render order, sanitize a design part, and lay out the pad cells.
/// </summary>
public static class PosScreenDesigns
{
  /// <summary>
  /// Part key a resolve reads: the form factor's part only when the layout's
  /// <c>forms</c> hold an object for it, else the base part.
  /// </summary>
  public static string PartKey(System.Text.Json.Nodes.JsonObject layout, string formFactor)
  {
    // With no published layout, or no object for the form factor under forms, the base part is
    // used.
    return formFactor != null && layout?["forms"]?[formFactor] is System.Text.Json.Nodes.JsonObject ? formFactor : "base";
  }

  public static System.Text.Json.Nodes.JsonObject PartOf(System.Text.Json.Nodes.JsonNode design, string k)
  {
    System.Text.Json.Nodes.JsonObject part = design?["parts"]?[k] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
    System.Text.Json.Nodes.JsonObject looks = new System.Text.Json.Nodes.JsonObject();
    if (part["looks"] is JsonObject src)
    {
      foreach (var (id, raw) in src)
      {
        // The cap counts kept looks, not entries read, so up to 200 valid looks survive.
        if (looks.Count >= 200) break;
        if (id is not null && PosDesignJson.IsId(id))
        {
          JsonObject look = SanitizeLook(raw);
          if (look is not null) looks[id] = look;
        }
      }
    }
    System.Text.Json.Nodes.JsonObject pad_span = new System.Text.Json.Nodes.JsonObject();
    if (part["padSpan"] is JsonObject span)
    {
      foreach (var (id, n) in span)
      {
        // Only a span of exactly 2 is stored; any other value means the default width.
        if (id is not null && PosDesignJson.IsId(id) && PosDesignJson.Number(n) is 2) pad_span[id] = 2;
      }
    }
    System.Text.Json.Nodes.JsonObject geometry = new System.Text.Json.Nodes.JsonObject();
    if (part["geometry"] is JsonObject geo)
    {
      foreach (var (name, values) in PosDesignOps.GeometryValues)
      {
        string v = PosDesignJson.Str(geo[name]);
        if (v != null && Array.Exists(values, x => x == v)) geometry[name] = v;
      }
    }
    return new System.Text.Json.Nodes.JsonObject
    {
      ["looks"] = looks,
      ["padSpan"] = pad_span,
      ["lists"] = PosScreenLists.SanitizeViews((System.Text.Json.Nodes.JsonNode)part["lists"]),
      ["geometry"] = geometry,
    };
  }

  /// <summary>
  /// Keep the display fields a button look may set; null when nothing survives.
  /// </summary>
  public static JsonObject SanitizeLook(System.Text.Json.Nodes.JsonNode raw)
  {
    if (raw is not JsonObject s) return null;
    JsonObject look = new System.Text.Json.Nodes.JsonObject();
    string size = PosDesignJson.Str(s["size"]);
    // "md" is never stored, so a look that sets only size "md" sanitizes to null and is dropped.
    if (size != null && Array.Exists(PosDesignOps.ButtonSizes, x => x == size) && size != "md") look["size"] = size;
    string icon = PosDesignJson.Str(s["icon"]);
    if (icon != null && PosDesignJson.IsIcon(icon)) look["icon"] = icon;
    string label = PosDesignJson.Label(s["label"]);
    if (label != null) look["label"] = label;
    return look.Count > 0 ? look : null;
  }

  /// <summary>
  /// A.3: cells for the pad zone, in order, wrapping into the next row when a
  /// cell does not fit the row's remainder. Ids past the last row are returned
  /// as overflow.
  /// </summary>
  public static (List<PosPadCell> cells, List<string> overflow) PadCells(
    IEnumerable<string> ids, System.Text.Json.Nodes.JsonObject padSpan, int cols, int rows)
  {
    List<PosPadCell> cells = new List<PosPadCell>();
    List<string> overflow = new List<string>();
    int row = 0, col = 0;
    foreach (string id in ids)
    {
      // A span of 2 counts only when the pad has at least two columns; anything else is one cell
      // wide.
      int width = PosDesignJson.Number(padSpan[id]) is 2 && cols >= 2 ? 2 : 1;
      // Wraps only while rows remain. A wide cell that does not fit leaves the rest of the row
      // empty, with no backfill. For example, with cols 3 and rows 2, ids a(2), b(2), c(1) place a
      // at (0,0), b at (1,0) and c at (1,2), so (0,2) stays empty.
      if (row < rows && col + width > cols)
      {
        row++;
        col = 0;
      }
      // Once the rows run out, every later id goes to overflow, including narrow ones.
      if (row >= rows)
      {
        overflow.Add(id);
        continue;
      }
      cells.Add(new PosPadCell(id, row, col, width));
      col += width;
      // A filled row wraps at once, so col is always below cols when the next id is placed.
      if (col >= cols)
      {
        row++;
        col = 0;
      }
    }
    return (cells, overflow);
  }

  /// <summary>
  /// Edited draft resolved: the published layout's part (or one derived from
  /// the appearance) in render order, custom buttons sanitized or quarantined,
  /// unknown customs dropped, and the active part picked by
  /// <see cref="PartKey"/>.
  /// </summary>
  public static PosScreenDesign Resolve(JsonObject workspace, JsonObject appearance, PosScreenDesignOptions opts = null)
  {
    opts ??= new PosScreenDesignOptions();
    Func<PosDesignElement, bool> common = PosDesignLayout.FlagOn(appearance, true);
    JsonObject published = workspace?["layout"] is JsonObject lay ? PosDesignLayout.SanitizeLayout(lay) : null;
    string action = opts.FormFactor;
    string part_key = PartKey(published, action);
    // The clone makes the returned part a separate node from the sanitized layout.
    JsonObject published_part = published == null ? null : PosDesignLayout.PartOf(published, part_key).DeepClone() as JsonObject;
    System.Text.Json.Nodes.JsonNode design = workspace?["design"];
    System.Text.Json.Nodes.JsonObject part = PartOf(design, part_key);
    // Customs that fail the refs check are quarantined with their problem,
    // not resolved.
    List<KeyValuePair<string, PosCustomButton>> buttons = new List<KeyValuePair<string, PosCustomButton>>();
    List<KeyValuePair<string, string>> button_problems = new List<KeyValuePair<string, string>>();
    foreach (var (id, raw) in PosCustomButtons.Raw(design))
    {
      string problem = PosCustomButtons.Problem(raw, opts.Refs);
      if (problem != null) button_problems.Add(new KeyValuePair<string, string>(id, problem));
      else buttons.Add(new KeyValuePair<string, PosCustomButton>(id, PosCustomButtons.Sanitize(raw)));
    }
    // This is null when the design is not an object or has no catalogRev.
    int? catalog_rev = design is JsonObject dr ? PosDesignJson.Int(dr["catalogRev"]) : null;
    // List parts resolve only when a platform is given; views that do not
    // resolve are skipped.
    List<KeyValuePair<string, PosResolvedListView>> list_parts = new List<KeyValuePair<string, PosResolvedListView>>();
    if (opts.Platform != null)
    {
      foreach (var (id, node) in (System.Text.Json.Nodes.JsonObject)part["lists"])
      {
        PosResolvedListView resolved = PosScreenLists.Resolve(
          id, node as System.Text.Json.Nodes.JsonObject, opts.Platform,
          opts.ListViews != null && opts.ListViews.TryGetValue(id, out IReadOnlyCollection<string> hosted) ? hosted : null);
        if (resolved != null) list_parts.Add(new KeyValuePair<string, PosResolvedListView>(id, resolved));
      }
    }
    // functionPad as a zone: ids on it that the catalog allows there and no
    // other zone holds are laid out in pad cells (PadCells).
    System.Text.Json.Nodes.JsonObject resolve_part = published_part ?? PosDesignLayout.DerivePart(appearance, true);
    List<string> pad_zone = PosDesignLayout.ZoneIds(resolve_part, "functionPad");
    HashSet<string> elsewhere = PosDesignLayout.ZoneEntries(resolve_part)
      .Where(e => e.Id != "functionPad").SelectMany(e => e.Ids).ToHashSet(StringComparer.Ordinal);
    // Customs qualify only if they passed the refs check; catalog ids qualify only if no other
    // zone holds them and the catalog allows them on the function pad.
    List<string> candidates = pad_zone.Where(InCatalog).ToList();
    System.Text.Json.Nodes.JsonObject pad = ((resolve_part["pad"] as System.Text.Json.Nodes.JsonObject) ?? PosDesignLayout.DefaultPad());
    // A pad without cols or rows falls back to 3 by 2.
    int cols = PosDesignJson.Int(pad["cols"]) ?? 3;
    int rows = PosDesignJson.Int(pad["rows"]) ?? 2;
    System.Text.Json.Nodes.JsonObject pad_span = (System.Text.Json.Nodes.JsonObject)part["padSpan"];
    // This overflow comes from the candidate order and is the one reported in the pad config.
    var (pad_cells, padOverflow) = PadCells(candidates, pad_span, cols, rows);
    // The resolver gets the placed set only when the pad is on and a candidate is a custom or has
    // a span entry; otherwise it gets null.
    bool candidate_unready = candidates.Any(PosCustomButtons.IsId)
      || pad_span.Any(kv => candidates.Contains(kv.Key));
    HashSet<string> placed =
      opts.FunctionPad && candidate_unready ? pad_cells.Select(c => c.Id).ToHashSet(StringComparer.Ordinal) : null;
    PosPadMode pad_mode = opts.FunctionPad ? PosPadMode.Pad : PosPadMode.Fold;
    PosDesignResolved resolved_now = PosDesignLayout.Resolve(resolve_part, common, pad_mode, placed, windows: true);
    PosDesignResolved resolved_published = published_part == null
      ? null
      : PosDesignLayout.Resolve(published_part, common, pad_mode, null, windows: false);
    Dictionary<string, List<string>> zones = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    foreach (var (k, v) in resolved_now.Zones) zones[k] = v.ToList();
    // Customs placed in a zone keep draft order; unknown ones are dropped, and
    // customs on the function pad that got no pad cell move to ticketMore.
    List<string> moved = new List<string>();
    foreach (string zone in PosCustomButtons.Zones)
    {
      List<string> ids = PosDesignLayout.ZoneIds(resolve_part, zone);
      // Zones holding no custom ids keep the resolver's order untouched.
      if (!ids.Any(PosCustomButtons.IsId)) continue;
      List<string> kept = zones.GetValueOrDefault(zone) ?? new List<string>();
      List<string> placedZone = new List<string>();
      foreach (string id in ids)
      {
        if (PosCustomButtons.IsId(id))
        {
          if (!buttons.Any(b => b.Key == id)) continue; // unknown/quarantined: no phantom
          // With the pad off, or with no cell for it, a custom on the function pad moves instead
          // of vanishing.
          if (zone == "functionPad" && (!opts.FunctionPad || !pad_cells.Any(c => c.Id == id)))
          {
            moved.Add(id);
            continue;
          }
          placedZone.Add(id);
          continue;
        }
        // Catalog ids stay in draft order, but only the ones the resolver kept.
        if (kept.Contains(id) && !placedZone.Contains(id)) placedZone.Add(id);
      }
      // Ids the resolver kept that the draft did not list go after the draft's order.
      foreach (string id in kept) if (!placedZone.Contains(id)) placedZone.Add(id);
      zones[zone] = placedZone;
    }
    // Moved customs go after ticketMore's existing ids, in the order they were met.
    if (moved.Count > 0) zones["ticketMore"] = (zones.GetValueOrDefault("ticketMore") ?? new List<string>()).Concat(moved).ToList();
    PosDesignPad pad_cfg = null;
    // With the pad off or its zone empty, pad_cfg stays null.
    if (opts.FunctionPad && zones.GetValueOrDefault("functionPad")?.Count is > 0)
    {
      // Cells are laid out again from the final zone order, which may differ from the candidate
      // order.
      var (cells, _) = PadCells(zones["functionPad"], pad_span, cols, rows);
      pad_cfg = new PosDesignPad((System.Text.Json.Nodes.JsonObject)pad.DeepClone(), cells, padOverflow);
    }
    return new PosScreenDesign(part_key, published_part, resolved_published, zones, resolved_now.Hidden, part,
      buttons, button_problems, pad_cfg, list_parts, catalog_rev);
    bool InCatalog(string id) => PosCustomButtons.IsId(id)
      ? buttons.Any(b => b.Key == id)
      : PosDesignCatalog.Element(id) is PosDesignElement cat && !elsewhere.Contains(id) && PosDesignCatalog.AllowsZone(cat, "functionPad");
  }
}

/// <summary>
/// One declared list field: its current working value(s), whether it is
/// required and whether it holds personal data.
/// </summary>
public sealed record PosListField(string Id, IReadOnlyList<string> Today, bool Required, bool Pii);
