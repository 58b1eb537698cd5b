using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Sample;

namespace Garvora.Pos.Design.Look;

/// <summary>
/// One custom button resolved for the POS: the data handed on, with the kind wire name already
/// translated so the POS never switches on it.
/// </summary>
public sealed record PosCustomButtonAction(
    string Id,
    PosButtonActionKind Kind,
    string Ref,
    string Label,
    string Icon,
    string AccessibleName,
    bool Enabled);

/// <summary>
/// One custom button, sanitized and resolved against what this register may fetch. When
/// <see cref="Action"/> is null <see cref="Problem"/> says why:
/// <code>
/// invalid     the id is not a valid button id
/// refMissing  the target is no longer in the POS
/// </code>
/// Any other problem is the one the design library reports for the button itself.
/// </summary>
public sealed record PosCustomButtonResolution(
    string Id,
    PosCustomButtonAction Action,
    string? Problem,
    string? Gone,
    string ItemTerm)
{
    /// <summary>True when the button resolved to an action.</summary>
    public bool Drawn => Action is not null;
}

/// <summary>
/// The custom buttons a profile's own design declares, and what they do.
///
/// Each button names a kind ("dish", "category", "quickSet", "link"). Reading one is the same
/// work in every screen, so it lives here once: the kind wire name is translated to the POS-side
/// verb, an icon defaults where the design leaves none, and a reference that is no longer in the
/// POS is reported rather than handed on.
/// </summary>
public static class PosCustomButtonActions
{
    /// <summary>The POS-side verb a kind wire name means; unknown kind, no answer.</summary>
    public static PosButtonActionKind? KindOf(string? kind) => kind switch
    {
        "dish" => PosButtonActionKind.Item,
        "category" => PosButtonActionKind.Category,
        "quickSet" => PosButtonActionKind.QuickSet,
        "link" => PosButtonActionKind.Link,
        _ => null,
    };

    /// <summary>The icon for the business's item word.</summary>
    public static string ItemIcon(string? businessType) => PosDesignSampleTerms.Of(businessType).Item switch
    {
        "dish" => "utensils",
        "service" => "calendar-check",
        "parcel" => "package-2",
        "course" => "graduation-cap",
        "article" => "file-text",
        "work" => "wrench",
        _ => "shopping-bag",
    };

    /// <summary>The button's icon, or where the design leaves none: the item's icon for an item
    /// button, the button's own drawn icon otherwise.</summary>
    public static string Icon(PosCustomButton b, string? businessType) => b.Icon ?? (b.Kind == "dish"
        ? ItemIcon(businessType)
        : b.DrawIcon);

    /// <summary>
    /// Looks the reference up among the targets pushed for its kind: null <b>and</b> missing when
    /// the list exists but no longer holds the target.
    /// </summary>
    private static PosButtonTarget? Target(
        PosButtonTargets? targets, string kind, string rf, out bool missing)
    {
        missing = false;
        IReadOnlyDictionary<string, PosButtonTarget>? all = targets?.Of(kind);
        if (all is null)
            return null; // no list for this kind was pushed; there is nothing to be missing from
        if (all.TryGetValue(rf, out PosButtonTarget? target))
            return target;
        missing = true;
        return null;
    }

    /// <summary>
    /// Resolves one custom button against what this register may fetch.
    /// <code>
    ///     var r = PosCustomButtonActions.Resolve(id, raw, targets, businessType);
    ///     if (r.Action is null) { MarkDead(id, r.Problem!); return; }
    /// </code>
    /// </summary>
    public static PosCustomButtonResolution Resolve(
        string id, JsonNode raw, PosButtonTargets? targets, string? businessType = null)
    {
        // The item term is read first because every resolution carries it, including failed ones.
        string itemTerm = PosDesignSampleTerms.Of(businessType).Item;
        // The id is checked before the body is read, so a bad id is reported as "invalid" even
        // when its body would also fail, and it carries no kind in Gone.
        if (!PosCustomButtons.IsId(id))
            return new PosCustomButtonResolution(id, null!, "invalid", null, itemTerm);

        string? problem = PosCustomButtons.Problem(raw, null);
        if (problem is not null)
            return new PosCustomButtonResolution(id, null!, problem, null, itemTerm);

        PosCustomButton b = PosCustomButtons.Sanitize(raw);
        // Missing is set only when a list for this kind was pushed and lacks the reference. With
        // no list, target stays null and the button is still drawn and enabled.
        PosButtonTarget? target = Target(targets, b.Kind, b.Ref, out bool missing);
        // Gone carries the button's kind so the caller can say what kind of target vanished.
        if (missing)
            return new PosCustomButtonResolution(id, null!, "refMissing", b.Kind, itemTerm);

        // The fallback order is the design's label, then the target's name, then the raw
        // reference. With no label and no pushed target, the button shows its reference.
        string label = b.Label ?? target?.Name ?? b.Ref;
        // Both names are joined only when both exist and differ. For example, label "Lunch" and
        // target "Soup of the day" give "Lunch — Soup of the day". Otherwise the accessible name
        // is the label.
        string accessible = b.Label is not null && target?.Name is not null && b.Label != target.Name
            ? $"{b.Label} — {target.Name}"
            : label;
        var action = new PosCustomButtonAction(
            Id: id,
            Kind: KindOf(b.Kind)!.Value,
            Ref: b.Ref,
            Label: label,
            Icon: Icon(b, businessType),
            AccessibleName: accessible,
            // A target that is present but not available greys the button.
            Enabled: target?.Available ?? true);
        return new PosCustomButtonResolution(id, action, null, null, itemTerm);
    }

    /// <summary>Every button this design declares, resolved.</summary>
    public static IReadOnlyList<PosCustomButtonResolution> ResolveAll(
        JsonNode? design, PosButtonTargets? targets, string? businessType = null) =>
        PosCustomButtons.Raw(design)
            .Select(kv => Resolve(kv.Key, kv.Value, targets, businessType))
            .ToList();

    /// <summary>
    /// The action for the design's button with the given id. Null when this design has no such
    /// button or the button does not resolve.
    /// </summary>
    public static PosCustomButtonAction? ActionOf(
        PosScreenDesign d, string? id, PosButtonTargets? targets, string? businessType = null)
    {
        PosCustomButton? set = d.Button(id);
        if (set is null)
            return null;
        // The typed button is rebuilt as raw JSON so it goes through the same checks as
        // ResolveAll. Label and icon are added only when set, so absent ones stay absent and the
        // defaults still apply.
        var raw = new JsonObject
        {
            ["kind"] = set.Kind,
            ["ref"] = set.Ref,
        };
        if (set.Label is not null) raw["label"] = set.Label;
        if (set.Icon is not null) raw["icon"] = set.Icon;
        // A button that does not resolve yields null here, the same as a missing one.
        return Resolve(id!, raw, targets, businessType).Action;
    }

    /// <summary>
    /// The command face for one resolved button in a zone, with the button's own accessible name,
    /// and that name as a tooltip unless the label is shown and already says the same.
    /// </summary>
    public static PosCommandFace Face(
        PosScreenDesign d, PosCustomButtonAction a, string zone, PosLookInput input)
    {
        PosCommandFace baked = PosCommandLook.Face(d, a.Id, zone, a.Label, input, a.Label, a.Icon);
        return baked with
        {
            AccessibleName = a.AccessibleName,
            Tooltip = baked.Metrics.ShowLabel && a.AccessibleName == a.Label ? null : a.AccessibleName,
        };
    }
}
