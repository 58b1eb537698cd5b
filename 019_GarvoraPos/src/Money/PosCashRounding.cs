using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

public static class PosCashRounding
{
    /// <summary>Company settings key.</summary>
    public const string SettingsKey = "cashRounding";

    /// <summary>Rossiya: yuqoriga yaxlitlash taqiqlangan — faqat pastga.</summary>
    public static bool RoundUpForbidden(string? country) =>
        (country ?? "").Trim().ToUpperInvariant() == "RU";

    /// <summary>
    /// A step is a whole number of minor units from 2 to 100000. A step of 1 would never change an
    /// amount.
    /// </summary>
    private static bool ValidStep(double v) => v == Math.Floor(v) && v > 1 && v <= 100000;

    /// <summary>Company sozlamasidan normallashtirilgan qiymat: noto‘g‘ri qadam — standart qadam, rejim — faqat „down“ yoki „nearest“.</summary>
    public static CashRoundingSettings Normalize(JsonNode? raw)
    {
        // Anything that is not a JSON object gives the disabled default settings.
        if (raw is not JsonObject o) return CashRoundingSettings.Empty;
        var st = ForeignCash.Num(o["step"]);
        return new CashRoundingSettings(
            o["enabled"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True,
            st is { } s && ValidStep(s) ? (int)s : CashRoundingSettings.Empty.Step,
            o["mode"] is JsonValue m && m.GetValueKind() == System.Text.Json.JsonValueKind.String && m.GetValue<string>() == "down" ? "down" : "nearest");
    }

    /// <summary>„down“ rejimi, yuqoriga yaxlitlash taqiqlangan mamlakat, fiskal qurilma yoki qisman to‘lov — pastga; aks holda „nearest“.</summary>
    public static string EffectiveMode(CashRoundingSettings s, CashRoundingContext ctx)
    {
        if (s.Mode == "down") return "down";
        if (RoundUpForbidden(ctx.Country)) return "down";
        // Only an explicit true counts as a fiscal device. Partial payments also force rounding
        // down.
        if (ctx.FiscalDevice == true || ctx.HasPartials) return "down";
        return "nearest";
    }

    /// <summary>Rejim „nearest“, biroq effektiv rejim „down“.</summary>
    public static bool DownOnly(CashRoundingSettings s, CashRoundingContext ctx) =>
        s.Mode == "nearest" && EffectiveMode(s, ctx) == "down";

    /// <summary>Tiyinlarda <c>dueMinor</c> uchun tuzatish: <c>step</c> ga yaxlitlangan qiymat minus <c>dueMinor</c>. Pastga yaxlitlash manfiy qiymat beradi.</summary>
    public static long AdjustMinor(long dueMinor, CashRoundingSettings s, CashRoundingContext ctx)
    {
        if (!s.Enabled || !ValidStep(s.Step)) return 0;
        if (dueMinor <= 0) return 0;
        // Example with due 12345 and step 50: remainder 45, lower multiple 12300. Nearest rounds
        // to 12350 (+5), and down gives -45.
        long m = dueMinor % s.Step; if (m == 0) return 0;
        long dn = dueMinor - m;
        // A remainder of exactly half a step rounds up.
        long up = EffectiveMode(s, ctx) == "down" ? dn : (m * 2 >= s.Step ? dn + s.Step : dn);
        // If the due is below one step, rounding down would reach zero, so no adjustment is made.
        if (up <= 0) return 0;
        return up - dueMinor;
    }

    /// <summary>Summa birliklarida <see cref="AdjustMinor"/>.</summary>
    public static double Adjust(double due, CashRoundingSettings s, CashRoundingContext ctx) =>
        (long)ForeignCash.JsRound(due * 100) is var dm ? AdjustMinor(dm, s, ctx) / 100.0 : 0;

    /// <summary>Faqat naqd to‘lovda yaxlitlashni <c>ChargedTotal</c> va <c>Due</c> ga qo‘shadi; boshqa usulda quote o‘zgarmaydi.</summary>
    public static PayQuote Apply(PayQuote q, string method, CashRoundingRule? rule, bool hasPartials)
    {
        // Only cash payments with a positive due are rounded.
        if (rule == null || method != "cash" || q.Due <= 0) return q;
        double r = Adjust(q.Due, rule.Settings, rule.Context(hasPartials));
        if (r == 0) return q;
        return q with
        {
            ChargedTotal = BillMoney.Round2(q.ChargedTotal + r),
            Due = BillMoney.Round2(Math.Max(0, q.Due + r)),
            CashRounding = r,
        };
    }

    /// <summary>Buyurtmada qisman to‘langan summa bormi.</summary>
    public static bool HasPartials(OrderFile file)
    {
        var p = file.PosPayment;
        long covered = BillBuilder.CoveredMinor(p?.Partials, file.PaidAmountMinor);
        return covered > 0;
    }

    /// <summary>
    /// Negative values use the Unicode minus sign, not a hyphen. Zero has no sign.
    /// </summary>
    public static string Signed(double v, Func<double, string> money)
    {
        if (v > 0) return "+" + money(v);
        if (v < 0) return "−" + money(-v);
        return money(0);
    }
}
