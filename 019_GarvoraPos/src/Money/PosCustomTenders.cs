using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>Custom POS tender from company settings <c>customTenders</c>.</summary>
public sealed record PosCustomTender(string Id, string Name, string? Icon, string Fiscal, bool Active)
{
    public PosCustomTenderRef Ref() => new(Id, Name, Fiscal);
}

/// <summary>Tender stamped on the sale line.</summary>
public sealed record PosCustomTenderRef(string Id, string Name, string Fiscal);

public static class PosCustomTenders
{
    /// <summary>Allowed fiscal kinds.</summary>
    private static bool IsFiscal(string? v) => v is "cash" or "electronic" or "prepaid" or "counter";
    public const string SettingsKey = "customTenders";
    public const int Max = 12;
    public const int NameMax = 40;
    /// <summary>
    /// An id starts with a lowercase letter or digit and has at most 40 characters from a-z, 0-9,
    /// '_' and '-'.
    /// </summary>
    private static readonly Regex IdRe = new(@"^[a-z0-9][a-z0-9_-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>Company settings for the POS. Not an array — an empty list; a bad row is skipped, a duplicate id keeps the first. Unknown fiscal kind — <c>electronic</c>; only an explicit <c>false</c> in <c>active</c> disables a tender.</summary>
    public static IReadOnlyList<PosCustomTender> Normalize(JsonNode? raw)
    {
        if (raw is not JsonArray arr) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<PosCustomTender>();
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            var id = (Str(o["id"]) ?? "").Trim();
            var name = Cut((Str(o["name"]) ?? "").Trim(), NameMax);
            // seen.Add runs last, so a row rejected for its id or name does not reserve that id.
            if (!IdRe.IsMatch(id) || name.Length == 0 || !seen.Add(id)) continue;
            // The icon is capped at four code points, and surrogate pairs are never split.
            var icon = string.Concat(Graphemes((Str(o["icon"]) ?? "").Trim()).Take(4));
            var fis = Str(o["fiscal"]);
            // IsFiscal is false for null, so fis is non-null whenever it is kept.
            list.Add(new PosCustomTender(id, name, icon.Length > 0 ? icon : null, IsFiscal(fis) ? fis! : "electronic",
                o["active"] is not JsonValue a || a.GetValueKind() != System.Text.Json.JsonValueKind.False));
            // Only accepted rows count toward the limit of 12. Later rows are ignored.
            if (list.Count >= Max) break;
        }
        return list;
    }

    /// <summary>Only active rows; company settings ordering is preserved.</summary>
    public static IReadOnlyList<PosCustomTender> Active(IReadOnlyList<PosCustomTender> list) =>
        [.. list.Where(t => t.Active)];

    /// <summary>POS payment method: <c>cash</c> for the cash kind, otherwise <c>other</c>.</summary>
    public static string PayMethod(string fiscal) => fiscal == "cash" ? "cash" : "other";

    /// <summary>Fiscal payment mode. <c>prepaid</c> and <c>counter</c> without payment kinds — <c>other</c>; an unknown kind — <c>card</c>.</summary>
    public static string FiscalMode(string fiscal, bool paymentKinds) => fiscal switch
    {
        "cash" => "cash", "electronic" => "card",
        "prepaid" => paymentKinds ? "prepaid" : "other",
        "counter" => paymentKinds ? "counter" : "other",
        _ => "card",
    };

    /// <summary>Writes the tender id and name onto a sale line row.</summary>
    public static void WriteLineFields(JsonObject row, PosCustomTenderRef r)
    {
        row["tender"] = r.Id;
        // The name is capped again because the ref may not come from Normalize.
        row["tenderName"] = Cut(r.Name, NameMax);
    }

    internal static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    internal static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Splits into characters, keeping surrogate pairs together.</summary>
    private static IEnumerable<string> Graphemes(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            // A lone surrogate is returned on its own, and i++ skips the low half of a pair.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                yield return s.Substring(i, 2);
                i++;
            }
            else yield return s[i].ToString();
        }
    }
}
