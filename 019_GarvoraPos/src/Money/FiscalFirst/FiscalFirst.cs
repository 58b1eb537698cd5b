/*
 * Runs a flow for catering orders where a fiscal receipt is issued before money is collected, then
 * confirmed or reversed. Evaluate takes an order snapshot and an operation name and returns a
 * FiscalFirstVerdict that holds either a refusal code or the receipts, payment status, order state
 * and risk events to apply. ToJson renders that verdict. Gate checks settings, country and
 * business type before a start, and Normalize reads the raw settings object. Helpers derive
 * operation ids for repeated and refund receipts and build the confirmed state block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// Outcome of one evaluation. When Refusal is set, every other property keeps its default.
/// </summary>
public sealed record FiscalFirstVerdict
{
    public string? Refusal { get; init; }
    public bool Ok => Refusal == null;
    public string? VariantEffective { get; init; }
    public IReadOnlyList<FiscalFirstDoc> Fiscal { get; init; } = System.Array.Empty<FiscalFirstDoc>();
    public string PaymentStatus { get; init; } = "unpaid";
    public FiscalFirstOrderState? State { get; init; }
    public bool MoneyTaken { get; init; }
    public IReadOnlyList<(string Type, double Amount, string? ReasonCode)> RiskEvents { get; init; } = System.Array.Empty<(string, double, string?)>();

    /// <summary>
    /// A refused verdict serialises to only result and refusal. An ok verdict always carries
    /// fiscal, order, moneyTaken and riskEvents.
    /// </summary>
    public JsonObject ToJson()
    {
        if (Refusal != null)
        {
            return new JsonObject
            {
                ["result"] = "refused",
                ["refusal"] = Refusal,
            };
        }
        var obj = new JsonObject
        {
            ["result"] = "ok",
            ["fiscal"] = new JsonArray(Fiscal.Select(d =>
            {
                var doc = new JsonObject
                {
                    ["kind"] = d.Kind,
                    ["method"] = d.Method,
                    ["amount"] = d.Amount,
                };
                // Tags and paper are added only when they have a value, so a consumer sees a
                // missing key rather than a null.
                if (d.Tag1214.HasValue)
                {
                    doc["tag1214"] = d.Tag1214.Value;
                }
                if (d.Tag1031.HasValue)
                {
                    doc["tag1031"] = d.Tag1031.Value;
                }
                if (d.Tag1081.HasValue)
                {
                    doc["tag1081"] = d.Tag1081.Value;
                }
                if (d.Tag1173.HasValue)
                {
                    doc["tag1173"] = d.Tag1173.Value;
                }
                if (d.Paper.HasValue)
                {
                    doc["paper"] = d.Paper.Value;
                }
                return (System.Text.Json.Nodes.JsonNode)doc;
            }).ToArray()),
            ["order"] = new JsonObject { ["paymentStatus"] = PaymentStatus, ["fiscalFirst"] = State == null ? null : new JsonObject
            {
                ["state"] = State.State, ["method"] = State.Method, ["amount"] = State.Amount,
            } },
            ["moneyTaken"] = MoneyTaken,
            ["riskEvents"] = new JsonArray(RiskEvents.Select(r =>
            {
                var ev = new JsonObject
                {
                    ["type"] = r.Type, ["amount"] = r.Amount,
                };
                if (r.ReasonCode != null)
                {
                    ev["reasonCode"] = r.ReasonCode;
                }
                return (System.Text.Json.Nodes.JsonNode)ev;
            }).ToArray()),
        };
        if (VariantEffective != null)
        {
            obj["variantEffective"] = VariantEffective;
        }
        return obj;
    }
}

public static class PosFiscalFirst
{
    public const string SettingsKey = "fiscalBeforePayment";

    public static readonly IReadOnlyList<string> Catering = new[] { "restaurant", "cafe", "bar", "fastfood", "canteen" };

    public const string OpStart = "order.fiscalFirst.start";
    public const string OpConfirm = "order.fiscalFirst.confirm";
    public const string OpDecline = "order.fiscalFirst.decline";

    /// <summary>
    /// Anything other than a JSON object, including null, yields disabled with variant "full".
    /// Enabled needs a literal JSON true, so the string "true" or the number 1 counts as off.
    /// Variant is "credit" only for that exact string.
    /// </summary>
    public static PosFiscalFirstSettings Normalize(JsonNode raw)
    {
        if (raw is not JsonObject o)
        {
            return new PosFiscalFirstSettings(false, "full");
        }
        var enabled = o["enabled"] is JsonValue ev && ev.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var variant = o["variant"] is JsonValue vv
            && vv.GetValueKind() == System.Text.Json.JsonValueKind.String
            && vv.GetValue<string>() == "credit"
                ? "credit"
                : "full";
        return new PosFiscalFirstSettings(enabled, variant);
    }

    public static bool IsCatering(string? businessType) =>
        businessType != null && Catering.Contains(businessType);

    /// <summary>
    /// Checks run in order and the first failing code is returned, while null means allowed. A null
    /// settings value fails the first check as "feature.off". The country match ignores case, so
    /// "ru" passes, but the catering match is exact, so "Cafe" fails.
    /// </summary>
    public static string? Gate(string? country, string? businessType, bool businessTypeExplicit, JsonNode? settings)
    {
        if (!Normalize(settings!).Enabled)
        {
            return "feature.off";
        }
        if (!string.Equals(country, "RU", System.StringComparison.OrdinalIgnoreCase))
        {
            return "feature.country";
        }
        if (!businessTypeExplicit || !IsCatering(businessType))
        {
            return "fiscal_first.not_catering";
        }
        return null;
    }

    /// <summary>
    /// Any non-empty business type is treated as explicitly given.
    /// </summary>
    public static bool Active(string? country, string? explicitBusinessType, JsonNode? settings) =>
        Gate(country, explicitBusinessType, !string.IsNullOrEmpty(explicitBusinessType), settings) == null;

    public static FiscalFirstVerdict Evaluate(FiscalFirstGiven g, string op, string? method = null, string? via = null, string? action = null)
    {
        var state = g.State;

        if (op == OpStart)
        {
            var gate = Gate(g.Country, g.BusinessType, g.BusinessTypeExplicit, g.Settings);
            if (gate != null)
            {
                return new FiscalFirstVerdict { Refusal = gate };
            }
            // A paid order or one already awaiting confirmation cannot start again, which keeps a
            // second income receipt from being issued.
            if (g.PaymentStatus == "paid" || state?.State == "awaiting")
            {
                return new FiscalFirstVerdict { Refusal = "line.paid" };
            }
            if (!g.KktAvailable)
            {
                return new FiscalFirstVerdict { Refusal = "fiscal_first.no_kkt" };
            }
            // The method defaults to cash. The total is also placed in one of two method-specific
            // slots, and it fills neither slot when the method is other than cash or card.
            var m = method ?? "cash";
            var total = Round2(g.OrderTotal);
            var doc = new FiscalFirstDoc("income", m, total, 4, m == "cash" ? total : null, m == "card" ? total : null, null, true);
            return new FiscalFirstVerdict
            {
                VariantEffective = "full",
                Fiscal = new[] { doc },
                PaymentStatus = "unpaid",
                State = new FiscalFirstOrderState("awaiting", m, total),
            };
        }

        // Confirm and every other operation need an awaiting state. A confirmed, refunded or
        // missing state is refused as "line.paid".
        if (state == null || state.State != "awaiting")
        {
            return new FiscalFirstVerdict { Refusal = "line.paid" };
        }

        if (op == OpConfirm)
        {
            // A card payment confirmed manually is recorded as a risk event for the receipt
            // amount.
            var manual = state.Method == "card" && via == "manual";
            return new FiscalFirstVerdict
            {
                PaymentStatus = "paid",
                State = state with { State = "confirmed" },
                MoneyTaken = true,
                RiskEvents = manual
                    ? new[] { ((string, double, string?))("card_payment_manual", state.Amount, null) }
                    : System.Array.Empty<(string, double, string?)>(),
            };
        }

        // Any operation other than start or confirm reaches this point. A refund reverses the
        // stored method and amount, returns the order to unpaid and logs the refund with a decline
        // reason.
        if (action == "refund")
        {
            return new FiscalFirstVerdict
            {
                Fiscal = new[]
                {
                    new FiscalFirstDoc("refund_income", state.Method, state.Amount, null, null, null, null, null),
                },
                PaymentStatus = "unpaid",
                State = state with { State = "refunded" },
                RiskEvents = new[]
                {
                    ((string, double, string?))("refund", state.Amount, "fiscal_first.declined"),
                },
            };
        }

        // Without a refund, the receipt is corrected instead, which needs correction support from
        // the register. The old method's income is reversed and re-issued under the new method,
        // defaulting to cash, for the same amount. The state stays awaiting with the new method,
        // so a later confirm uses it.
        if (!g.KktCorrectionItems)
        {
            return new FiscalFirstVerdict { Refusal = "adjust.no_correction" };
        }
        var incomeMethod = method ?? "cash";
        return new FiscalFirstVerdict
        {
            Fiscal = new[]
            {
                new FiscalFirstDoc("correction_refund_income", state.Method, state.Amount, null, null, null, 0, null),
                new FiscalFirstDoc("correction_income", incomeMethod, state.Amount, null, null, null, 0, null),
            },
            PaymentStatus = "unpaid",
            State = new FiscalFirstOrderState("awaiting", incomeMethod, state.Amount),
        };
    }

    /// <summary>
    /// Attempt 1 or lower reuses the closing id, and attempt 3 on "op7" gives "op7_ff3".
    /// </summary>
    public static string IncomeOpId(string closingOpId, int attempt) =>
        attempt > 1 ? $"{closingOpId}_ff{attempt}" : closingOpId;

    public static string RefundOpId(string incomeOpId) => incomeOpId + "-ffr";

    /// <summary>
    /// Copies the pending receipt's fields, and a non-null by replaces the pending author.
    /// </summary>
    public static JsonObject ConfirmedBlock(FiscalFirstPending p, string confirmedAt, string? by) =>
        new()
        {
            ["state"] = "confirmed",
            ["method"] = p.Method,
            ["amount"] = p.Amount,
            ["at"] = p.At,
            ["by"] = by ?? p.By,
            ["fiscalNo"] = p.FiscalNo,
            ["confirmedAt"] = confirmedAt,
        };

    /// <summary>
    /// Rounds to cents with halves away from zero; for example 7.125 becomes 712.5, then 713, then
    /// 7.13.
    /// </summary>
    private static double Round2(double v) => System.Math.Round(v * 100, System.MidpointRounding.AwayFromZero) / 100;
}
