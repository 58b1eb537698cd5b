using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Money.Comp;

/// <summary>
/// Owner-only item comp: a line carries a FIXED 100% <c>lineDiscount</c> (reason
/// <see cref="ReasonCode"/>) — the whole item rung free. It rides the same
/// priced-line discount contract as manual discounts — this file adds only:
/// <c>lineId</c> targeting, the fixed percent, the reason, the owner
/// gate, and the damage / detail tagging the command + audit need.
/// </summary>
public static class PosLineComp
{
    /// <summary>The wire/idempotency command id (envelope <c>type</c>, log flag).</summary>
    public const string CommandId = "compItem";

    /// <summary>Canonical <c>lineDiscount.reasonCode</c> when no reason note is given.</summary>
    public const string ReasonCode = "comp.owner";

    /// <summary>catalog.json <c>posCompReasons.items[].key</c> for the
    /// complimentary reason, kept beside <see cref="ReasonCode"/>.</summary>
    public const string ReasonKey = "reasonComplimentary";

    /// <summary>The fixed comp percent — FULL, not optional.</summary>
    public const double Percent = 100.0;

    /// <summary>Line may be comped: a sellable base product, not voided/cancelled,
    /// a real value to eliminate (nothing to comp for 0).</summary>
    public static bool Eligible(TicketLine l)
        => !l.IsCompanion
            && l.WorkflowStatus is not ("cancelled" or "rejected")
            && l.GrossTotal > 0d;

    /// <summary>Already a comp. A fixed 100% rule that is a PROGRAM GIFT
    /// (birthday / loyalty reward, <c>loyaltyGift</c> or <c>birthdayGift</c>) is
    /// NOT an owner comp. A staff meal (<c>mealPackage</c>)
    /// never matches here either.</summary>
    public static bool IsComped(TicketLine l)
    {
        // The threshold sits just under 100 so a stored pct that comes back as 99.9999999999 still
        // counts as a comp. A rule with no readable pct reads as 0 and is never a comp.
        var d = l.LineDiscount;
        return d is not null && Pct(d) >= 99.999999999 && !IsProgramGift(d);
    }

    /// <summary>A reward this POS did not author: birthday/loyalty gift flags or
    /// the staff-meal tag.</summary>
    public static bool IsProgramGift(JsonObject d)
        => d["loyaltyGift"] is JsonValue a && a.TryGetValue<bool>(out var lg) && lg
           || d["birthdayGift"] is JsonValue b && b.TryGetValue<bool>(out var bg) && bg
           || d["mealPackage"] is JsonValue c && c.TryGetValue<bool>(out var mp) && mp;

    private static double Pct(JsonObject d)
        => LineTransfer.Num(d, "pct") ?? 0d;

    /// <summary>The receipt tag "−100 % · &lt;reason&gt;" for a comp line, else
    /// <c>null</c>. <c>Trim()</c> before <c>Length</c> so padding alone adds
    /// no reason.</summary>
    public static string? Mark(TicketLine l)
    {
        // IsComped already proved LineDiscount is non-null, so the null-forgiving access below
        // cannot fail.
        if (!IsComped(l)) return null;
        // A reason that is missing or not a string gives an empty reason, so the receipt shows the
        // bare "−100 %".
        var reason = (l.LineDiscount!["reason"] is JsonValue v
                      && v.TryGetValue<string>(out var r))
            ? r.Trim()
            : "";
        return reason.Length > 0 ? "−100 % · " + reason : "−100 %";
    }

    /// <summary>
    /// The fixed 100% rule, optionally with a reason note
    /// (capped to 120 characters). With a note, <c>reasonCode</c> is resolved
    /// from the note and <paramref name="labels"/>; without one it falls back to
    /// the <see cref="ReasonCode"/> system rule, <c>comp.owner</c>.
    /// </summary>
    public static JsonObject Rule(string? reason, IReadOnlyDictionary<string, string>? labels = null)
    {
        // A whitespace-only reason becomes no note, so the rule falls back to comp.owner. Longer
        // notes keep their first 120 characters after trimming.
        var trimmed = reason?.Trim();
        string? note = trimmed is { Length: > 0 }
            ? trimmed[..Math.Min(trimmed.Length, 120)]
            : null;
        var rule = new JsonObject { ["pct"] = Percent };
        if (note is not null) rule["reason"] = note;
        rule["reasonCode"] = note is null
            ? ReasonCode
            : PosCheckDiscount.ReasonCode(note, labels);
        return rule;
    }

    /// <summary>Uses the SAME <c>discount</c> approval gate as every cheque
    /// discount, at the fixed comp percent.</summary>
    public static bool NeedsApproval(RolePermissions perm)
        => perm is not null && PosPermissions.DiscountNeedsApproval(perm, Percent);

    /// <summary>The revenue the comp ELIMINATES: the item's gross value,
    /// rounded to cents.</summary>
    public static double Damage(TicketLine l) => Math.Round(l.GrossTotal * Percent, MidpointRounding.AwayFromZero) / Percent;

    /// <summary>
    /// The audit DETAIL for a comp ("Item · 100%" + reason).
    /// </summary>
    public static string Detail(string name, string? reason)
        => $"{name} · 100%" + ((reason?.Trim() is { Length: > 0 } r) ? " · " + r : "");

    /// <summary>
    /// Rewrites a CANONICAL ticket's <c>items</c> with <paramref name="rule"/>
    /// applied to the line <paramref name="lineId"/> — or, when
    /// <paramref name="rule"/> is <c>null</c>, with that line's discount
    /// REMOVED — and recomputes the line's <c>totalPrice</c> as the discounted
    /// amount. A missing, cancelled/rejected, gift-discounted or zero-value
    /// target → <c>null</c>, never a throw. The input is NOT mutated (clones).
    /// </summary>
    public static JsonArray? RewriteItems(JsonObject canon, string lineId, JsonObject? rule)
    {
        if (canon["items"] is not JsonArray items) return null;
        var next = new JsonArray();
        var done = false;
        foreach (var node in items)
        {
            // The !done check means only the first line with this lineId is rewritten. Later
            // duplicates are copied unchanged.
            if (node is JsonObject item && LineTransfer.Str(item, "lineId") == lineId && !done)
            {
                var status = LineTransfer.Str(item, "workflowStatus");
                // Returning here drops the partly built array. The whole rewrite fails, never just
                // this line.
                if (status is "cancelled" or "rejected") return null;
                if (item["lineDiscount"] is JsonObject cur && IsProgramGift(cur)) return null;
                // The line is deep-cloned so the canonical ticket's own node is never modified.
                var clone = (JsonObject)item.DeepClone();
                // Gross is read from the original item, so an existing discount on it does not
                // shrink the value the new rule applies to.
                var gross = GrossOf(item);
                if (gross <= 0d) return null;
                if (rule is null) clone.Remove("lineDiscount");
                else clone["lineDiscount"] = rule.DeepClone();
                // Persisted shape: totalPrice = DISCOUNTED line, rounded to cents.
                clone["totalPrice"] = Math.Round(
                    (gross - TicketLine.LineDiscountOf(rule, gross)) * Percent,
                    MidpointRounding.AwayFromZero) / Percent;
                next.Add(clone);
                done = true;
            }
            else next.Add(node?.DeepClone());
        }
        // With no line matching lineId, the result is null rather than an unchanged copy.
        return done ? next : null;
    }

    /// <summary>A canonical item's un-discounted LINE value: its
    /// <c>totalPrice</c> when the item carries no discount, else the gross
    /// computed from the raw item (0 when it cannot be read).</summary>
    public static double GrossOf(JsonObject item)
    {
        // Without a discount, totalPrice is already the undiscounted value. With one, the
        // persisted totalPrice is the discounted amount, so the gross must be rebuilt from the raw
        // item.
        if (item["lineDiscount"] is not JsonObject && LineTransfer.Num(item, "totalPrice") is { } tp) return tp;
        try
        {
            // Only JsonException maps to 0. Through RewriteItems, a 0 gross then rejects the
            // rewrite.
            var parsed = GarvoraJson.Deserialize<OrderItem>(item.ToJsonString());
            return parsed is null ? 0d : TicketLineMapping.ToTicketLine(parsed).GrossTotal;
        }
        catch (System.Text.Json.JsonException) { return 0d; }
    }

    /// <summary>
    /// The "lineApprovals" map for a comp payload: every priced
    /// line's recorded approver, keyed by <c>lineId</c>. Lines without an
    /// approver are skipped; <c>null</c> when none remain.
    /// </summary>
    public static JsonObject? LineApprovals(IEnumerable<TicketLine> lines, IReadOnlyDictionary<string, ReceiptApproval> approvals)
    {
        var dict = new JsonObject();
        foreach (var l in lines)
        {
            // Only priced lines, meaning those with a discount or a price override, carry
            // approvals. Approvals recorded for other lines are ignored.
            if (l.LineDiscount is null && l.PriceOverride is null) continue;
            if (approvals.TryGetValue(l.LineId, out var ap) && !string.IsNullOrWhiteSpace(ap.BySub))
                dict[l.LineId] = ApprovalWire(ap);
        }
        // An empty map comes back as null, and PutLineApprovals treats null and empty alike as a
        // no-op.
        return dict.Count > 0 ? dict : null;
    }

    /// <summary>One approval line's wire value —
    /// the ticket tag is OPTIONAL and omitted when there is none.</summary>
    public static JsonObject ApprovalWire(ReceiptApproval a)
    {
        var o = new JsonObject { ["bySub"] = a.BySub };
        if (!string.IsNullOrWhiteSpace(a.Ticket)) o["ticket"] = a.Ticket;
        return o;
    }

    /// <summary>
    /// Merges some (possibly zero) per-LINE approvals into a comp body's
    /// <c>posApprovals.lines</c> map, created on demand — so an item comp and a
    /// check comp in one payload carry both approvers instead of clobbering
    /// each other. No-op without approvals.
    /// </summary>
    public static void PutLineApprovals(JsonObject body, JsonObject? lineApprovals)
    {
        if (lineApprovals is null || lineApprovals.Count == 0) return;
        // Existing posApprovals and lines maps are reused, so approvals merged earlier are kept.
        if (body["posApprovals"] is not JsonObject pa) body["posApprovals"] = pa = new JsonObject();
        if (pa["lines"] is not JsonObject lines) pa["lines"] = lines = new JsonObject();
        // A later approval for the same lineId replaces the earlier one. Values are cloned because
        // a JSON node can belong to only one parent.
        foreach (var (id, v) in lineApprovals) lines[id] = v?.DeepClone();
    }
}
