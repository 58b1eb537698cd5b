using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Taking;

/// <summary>
/// Settle-check discount (UI terms) — how much is taken off the bill as a
/// whole, independently of any per-line «Скидка гостю» price discount. Either
/// a percent of the check subtotal (<see cref="PosCheckDiscount.Pct" />) or a
/// fixed money amount in the check's currency
/// (<see cref="PosCheckDiscount.Amount" />) — a cashier «-300 ₸». The reason
/// code comes from the fixed `discount.*` taxonomy.
/// An amount above the subtotal is fine — the discount is clamped to it, so the
/// check settles at zero.
/// </summary>
public sealed record PosCheckDiscountRule(
    string Type,
    double Value,
    string? Reason = null,
    string ReasonCode = PosCheckDiscount.ManualCode,
    string? ApprovalBySub = null,
    string? ApprovalTicket = null,
    string? ApprovedByName = null);

/// <summary>
/// Stateless helpers for the whole-check discount: parsing, drafting, reason-code resolution, the
/// approval percent, the minor-unit amount and the order wire fields.
/// </summary>
public static class PosCheckDiscount
{
    /// <summary>Percent of the check subtotal — the legacy kind, `pct`.</summary>
    public const string Pct = "pct";
    /// <summary>Fixed money amount in the check's currency — the new kind,
    /// `amount`.</summary>
    public const string Amount = "amount";
    /// <summary>Fallback reason code for a discount without a catalog code —
    /// "Скидка (ручная)", a valid entry of the reason catalog.</summary>
    public const string ManualCode = "discount.manual";

    /// <summary>The preset percentage caps the discount sheet's quick buttons
    /// offer — 5/10/15/20%. Any value up to 100 is otherwise valid (the typed
    /// «Свой %» path); only these four get a single-tap chip.</summary>
    public static IReadOnlyList<int> Presets { get; } = [5, 10, 15, 20];

    /// <summary>Tight reason codes offered as quick-chips by the «Скидка на
    /// чек» sheet's «Причина» row. The
    /// key is the chip's i18n key, the value the catalog code stamped onto
    /// <c>discount.reasonCode</c> (see <see cref="Draft"
    /// />). Codes outside this list are still honored via <see cref="ReasonCode"
    /// />'s catalog resolution, they just have no chip.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReasonCodes { get; } =
    [
        new KeyValuePair<string, string>("reasonGuestUnhappy", "comp.guest_complaint"),
        new KeyValuePair<string, string>("reasonComplimentary", "comp.owner"),
        new KeyValuePair<string, string>("reasonStaffDiscount", "discount.staff"),
        new KeyValuePair<string, string>("reasonPromo", "discount.promo"),
        new KeyValuePair<string, string>("reasonCashierError", "correction.cashier_error"),
    ];

    /// <summary>Parses a cashier-typed percentage (free text, comma allowed).
    /// Null unless the result is a positive, finite number — a zero/negative
    /// type means "no discount" and is not a valid rule.</summary>
    public static double? ParseValue(string? raw)
    {
        // A null input becomes empty and fails the parse. The comma swap lets "12,5" parse as 12.5
        // under the invariant culture.
        string t = (raw ?? "").Trim().Replace(',', '.');
        // NumberStyles.Float also admits signs and exponents, and the parse can yield infinity or
        // NaN. The IsFinite and positive checks turn all of those, plus zero and negatives, into
        // null.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && double.IsFinite(v) && v > 0)
        {
            return v;
        }
        return null;
    }

    /// <summary>Normalizes the sheet's live inputs (pure — no UI types) into
    /// the rule it would commit, or null when <paramref name="raw"/> isn't a
    /// usable positive number. <paramref name="type"/> is <c>"pct"</c> or
    /// <c>"amount"</c>; for <c>"pct"</c> the value is capped at 100 (the UI's
    /// live-clamp in the "Свой %" row);
    /// <c>"amount"</c> has no cap here — clamping to the subtotal happens
    /// downstream in <see cref="AmountMinor" />.
    /// <paramref name="labels"/> (the shell's active locale strings) lets a
    /// label-matched fallback reason still resolve to its stable code.</summary>
    public static PosCheckDiscountRule? Draft(string type, string? raw, string? reason,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        if (ParseValue(raw) is not { } parsed)
        {
            return null;
        }
        // Any type other than "amount", including an unknown string, is treated as a percent.
        string normalized = type == Amount ? Amount : Pct;
        // A percent is capped here, so "150" becomes 100. An amount is kept as typed and is
        // clamped to the subtotal later.
        double value = normalized == Pct ? Math.Min(100, parsed) : parsed;
        string? trimmed = reason?.Trim();
        // A whitespace-only reason is stored as null, so Detail and the sidecar never carry an
        // empty reason.
        string? r = !string.IsNullOrEmpty(trimmed) ? trimmed : null;
        return new PosCheckDiscountRule(normalized, value, r, ReasonCode(r, labels));
    }

    /// <summary>Resolves a free-form reason to its stable catalog id
    /// in the reason catalog: a chip's key maps to its code;
    /// the legacy "loyalty" default maps to <c>discount.loyalty</c>; a
    /// label-matched reason maps back to the same catalog entry's code when one
    /// resolves; anything else — or no reason at all — is
    /// <see cref="ManualCode" />.</summary>
    public static string ReasonCode(string? reason,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        // No reason, or only whitespace, resolves to the manual code.
        string t = reason?.Trim() ?? "";
        if (t.Length == 0)
        {
            return ManualCode;
        }
        // Chip key maps to its code.
        foreach (var kv in ReasonCodes)
        {
            // Chip keys match exactly and case-sensitively, and they are tried before labels. A
            // label that equals some chip key therefore resolves through the key.
            if (kv.Key == t)
            {
                return kv.Value;
            }
        }
        // Legacy draft-discount default + label-matched chips.
        if (t == "loyalty")
        {
            return "discount.loyalty";
        }
        if (labels is not null)
        {
            foreach (var kv in ReasonCodes)
            {
                // Each label is trimmed before the comparison, and the first chip in ReasonCodes
                // order whose label matches wins.
                if (labels.TryGetValue(kv.Key, out string? label) && label.Trim() == t)
                {
                    return kv.Value;
                }
            }
        }
        return ManualCode;
    }

    /// <summary>The effective percent a rule works out to (exact for `pct`;
    /// `amount` divided by the subtotal, 0 when there is no subtotal yet) —
    /// the percent the PIN approval gate reasons about, regardless of how it
    /// was entered.</summary>
    public static double PercentOf(PosCheckDiscountRule rule, double subtotal)
        => rule.Type == Pct
            ? Math.Min(100, rule.Value)
            : (subtotal > 0 ? rule.Value / subtotal * 100 : 0);

    /// <summary>True when applying this rule to the given subtotal needs a
    /// PIN approval under the active role's cap; false without a role.</summary>
    public static bool NeedsApproval(RolePermissions perm, PosCheckDiscountRule rule, double subtotal)
        => perm is not null && PosPermissions.DiscountNeedsApproval(perm, PercentOf(rule, subtotal));

    /// <summary>The rule's discount AMOUNT in the reference currency's MINOR
    /// units — floats never carry money. Clamped to the
    /// subtotal: a fixed amount covers at most the whole check. 0 when the
    /// rule is null (no discount applied).</summary>
    public static long AmountMinor(PosCheckDiscountRule? rule, double subtotal, string currency)
        => rule is null ? 0L : MergeMoney.CheckDiscountMinor(
            new MergeCheckRule(rule.Type, rule.Value, null, null), MergeMoney.ToMinorUnits(subtotal, currency), currency);

    /// <summary>The discount's MAJOR-unit money — <see cref="AmountMinor" />
    /// converted back to major units.</summary>
    public static double AmountOf(PosCheckDiscountRule? rule, double subtotal, string currency)
        => MergeMoney.ToMajorUnits(AmountMinor(rule, subtotal, currency), currency);

    /// <summary>The discount as a float in MAJOR units: the amount clamped to
    /// the subtotal for <c>amount</c>; for <c>pct</c> the subtotal × percent.
    /// Display-only — the exact figure is <see cref="AmountMinor" />.</summary>
    public static double Damage(PosCheckDiscountRule rule, double subtotal)
        => rule.Type == Pct
            ? subtotal * Math.Min(100, rule.Value) / 100
            : Math.Min(subtotal, rule.Value);

    /// <summary>The value alone as display text — <c>12%</c> or <c>300 ₸</c> —
    /// for a chip's title (the reason rides the chip's detail line).</summary>
    public static string ValueLabel(PosCheckDiscountRule rule, string currencySymbol)
        => rule.Type == Pct
            ? Fmt(rule.Value) + "%"
            : Fmt(rule.Value) + " " + currencySymbol;

    /// <summary>The display label for the applied chip's detail line —
    /// `"12%"` or `"300 ₸"` (an amount reads in the menu's own currency
    /// symbol), plus the reason appended when given.</summary>
    public static string Detail(PosCheckDiscountRule rule, string currencySymbol)
    {
        string value = ValueLabel(rule, currencySymbol);
        string? reason = rule.Reason;
        // The " · " separator is added only when a reason exists. Otherwise the label is the value
        // alone, e.g. "12%".
        return value + (reason is not null ? " · " + reason : "");
    }

    /// <summary>Drops a needless trailing <c>.0</c> from a cashier's whole
    /// percentage (13 → "13", 12.5 → "12.5").</summary>
    private static string Fmt(double v) => v == Math.Floor(v)
        ? ((long)v).ToString(CultureInfo.InvariantCulture)
        : v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Order/close wire shape for the settle-time discount
    /// (`tools/pos-taking/lib/merge.mjs`'s <c>normalizeCheckDiscount</c>) —
    /// the advisory fields (<c>discountAmount</c> always, the legacy
    /// <c>discount</c> sidecar when one is applied) PLUS the canonical
    /// <c>checkDiscount</c> stamp, and <c>posApprovals</c> when the discount
    /// was approved by another user.</summary>
    public static JsonObject OrderFields(PosCheckDiscountRule? rule, double subtotal, string currency)
    {
        // Exact-minor amount first; every field below derives from it.
        long amountMinor = AmountMinor(rule, subtotal, currency);
        // A rule whose minor amount comes out as 0 counts as no discount. It sends no sidecar and
        // no approvals, and a null rule is stamped.
        bool discounted = rule is not null && amountMinor > 0;
        // discountAmount is always present (0 with no discount). It is rounded to two decimals
        // half away from zero, so 0.125 becomes 0.13.
        var o = new JsonObject { ["discountAmount"] = MergeMoney.Num(
            Math.Round(MergeMoney.ToMajorUnits(amountMinor, currency) * 100, MidpointRounding.AwayFromZero) / 100) };
        if (discounted)
        {
            // The sidecar carries the rule's raw value, a percent or a typed amount, not the
            // clamped discount.
            var sidecar = new JsonObject { ["type"] = rule!.Type, ["value"] = MergeMoney.Num(rule.Value) };
            if (rule.Reason is not null)
            {
                sidecar["reason"] = rule.Reason;
            }
            // reasonCode is written even when there is no free-text reason.
            sidecar["reasonCode"] = rule.ReasonCode;
            o["discount"] = sidecar;
        }
        // checkDiscount is always written, with a null rule when nothing is discounted, against
        // the subtotal in minor units.
        o["checkDiscount"] = MergeMoney.CheckDiscountStamp(
            discounted ? new MergeCheckRule(rule!.Type, rule.Value, rule.Reason, rule.ReasonCode) : null,
            MergeMoney.ToMinorUnits(subtotal, currency), currency, "pos");
        // posApprovals is sent only for an applied discount with a non-blank approver sub. The
        // ticket is optional.
        if (discounted && !string.IsNullOrWhiteSpace(rule!.ApprovalBySub))
        {
            var approvals = new JsonObject { ["bySub"] = rule.ApprovalBySub };
            if (!string.IsNullOrWhiteSpace(rule.ApprovalTicket))
            {
                approvals["ticket"] = rule.ApprovalTicket;
            }
            o["posApprovals"] = new JsonObject { ["order"] = approvals };
        }
        return o;
    }

    /// <summary>Rebuilds a rule from the mirrored order row's discount fields.
    /// Null when the round-tripped type is neither kind or the value is
    /// missing/invalid — a discount this build can't apply is silently dropped
    /// rather than misread.</summary>
    public static PosCheckDiscountRule? FromOrder(string? type, double? value)
    {
        // The type compares after trimming and lower-casing, so " PCT " is accepted and stored as
        // "pct".
        string t = type?.Trim().ToLowerInvariant() ?? "";
        if (t != Pct && t != Amount)
        {
            return null;
        }
        // A null, NaN, infinite, zero or negative value drops the discount.
        if (value is not { } v || !double.IsFinite(v) || v <= 0)
        {
            return null;
        }
        // The order row gives no reason, so the rebuilt rule has none and falls back to the manual
        // code. A percent is not capped here.
        return new PosCheckDiscountRule(t, v, null, ManualCode);
    }
}
