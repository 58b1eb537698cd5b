/*
 * Maps language codes to an uppercase rush word for kitchen tickets, and declares the three label
 * strings a kitchen message carries. Some codes share the same word, such as the two that map to
 * HASTER.
 */
namespace Garvora.Orders.KitchenPaper;

internal static class KitchenRushWords
{
    public static readonly IReadOnlyDictionary<string, string> ByLang =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["en"] = "RUSH", ["ru"] = "СРОЧНО", ["ka"] = "სასწრაფო", ["he"] = "דחוף", ["az"] = "TƏCİLİ",
            ["kk"] = "ШҰҒЫЛ", ["uz"] = "SHOSHILINCH", ["sq"] = "URGJENT", ["sr"] = "ХИТНО", ["mk"] = "ИТНО",
            ["bg"] = "СПЕШНО", ["ro"] = "URGENT", ["el"] = "ΕΠΕΙΓΟΝ", ["nl"] = "SPOED", ["mt"] = "URĠENTI",
            ["sv"] = "BRÅDSKANDE", ["no"] = "HASTER", ["da"] = "HASTER", ["fi"] = "KIIREELLINEN", ["cs"] = "SPĚCHÁ",
            ["hu"] = "SÜRGŐS", ["hr"] = "HITNO", ["lt"] = "SKUBU", ["th"] = "ด่วน", ["ms"] = "SEGERA", ["ab"] = "ИЦЭЫРЦӘЫ",
            ["ar"] = "عاجل", ["bn"] = "জরুরি", ["de"] = "EILIG", ["es"] = "URGENTE", ["fa"] = "فوری",
            ["fr"] = "URGENT", ["hi"] = "तुरंत", ["hy"] = "ՇՏԱՊ", ["id"] = "SEGERA", ["it"] = "URGENTE",
            ["ja"] = "至急", ["ko"] = "긴급", ["pl"] = "PILNE", ["pt"] = "URGENTE", ["tr"] = "ACİL",
            ["uk"] = "ТЕРМІНОВО", ["ur"] = "فوری", ["vi"] = "GẤP", ["zh"] = "加急",
        };
}

public sealed record KitchenMessageLabels(string Title, string Table, string From);
