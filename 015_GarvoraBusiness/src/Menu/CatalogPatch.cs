/*
 * Builds the JSON body for the dedicated item-patch write and turns a failed response into a
 * CatalogPatchError. PathFor decides whether a brand circuit uses this route at all. ErrorOf,
 * WebOnly and Network produce errors that CatalogPatchText then renders. Reason maps the error
 * code to one localized phrase, and NotSavedLine wraps that phrase with the card's name. The text
 * class uses the same locale tables, English fallback and Fill as the availability labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Config;

namespace Garvora.Business.Menu;

/// <summary>
/// Item-patch wire + error diagnosis. The one place the dedicated item write
/// body is built and its error body read. No DB, UI, file or sync-flag
/// reference: callers do all that.
/// </summary>
public static class CatalogPatch
{
    /// <summary>
    /// Relative route of the item-patch endpoint; the host is supplied by the caller.
    /// </summary>
    public const string PathItemPatch = "/admin/tsd/catalog/item-patch";

    /// <summary>
    /// Only the Yc circuit writes through the dedicated item patch; every other circuit takes the
    /// Signal path.
    /// </summary>
    public static MenuWritePath PathFor(BrandCircuit circuit) =>
        circuit == BrandCircuit.Yc ? MenuWritePath.ItemPatch : MenuWritePath.Signal;

    /// <summary>
    /// The "userId" key is always written, as JSON null when ownerId is null, while categoryId is
    /// left out when null or blank.
    /// </summary>
    public static JsonObject Body(string? ownerId, string itemId, string? categoryId, JsonObject updates)
    {
        var o = new JsonObject
        {
            ["userId"] = ownerId,
            ["itemId"] = itemId,
        };
        if (!string.IsNullOrWhiteSpace(categoryId)) o["categoryId"] = categoryId;
        // A JsonNode can have only one parent, so attaching the caller's node directly would throw
        // if it already belongs to another object; the clone leaves the caller's updates free to
        // reuse or retry.
        o["updates"] = updates.DeepClone();
        return o;
    }

    /// <summary>
    /// A missing key or a non-array value yields an empty list, and non-string or whitespace-only
    /// elements are dropped without trimming the rest; e.g. ["prices", 3, " ", null] gives
    /// ["prices"].
    /// </summary>
    private static IReadOnlyList<string> StrList(JsonObject? o, string key) =>
        (o?[key] is JsonArray a ? a : new JsonArray())
        .Select(x => x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null)
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .Select(s => s!).ToList();

    /// <summary>
    /// The server's reason off a response body: its "error" string (trimmed)
    /// plus the "missing", "locations" and "fields" lists. Without an error
    /// string: no_session on 401, otherwise http_{code}.
    /// </summary>
    public static CatalogPatchError ErrorOf(ApiResponse r)
    {
        // The parse result may be null, and every read below goes through o? so a bodiless
        // response still yields an error.
        var o = BusinessEnv.ParseObject(r.Body);
        // A non-string or blank "error" falls back to the status: a 401 becomes "no_session", and
        // a 500 with {"error":"  "} becomes "http_500".
        var code = o?["error"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            && v.GetValue<string>().Trim() is { Length: > 0 } c ? c
            : (r.Status == 401 ? "no_session" : $"http_{r.Status}");
        // Unlike the record's null defaults, errors built here always carry lists, possibly empty.
        return new CatalogPatchError(code, r.Status,
            Missing: StrList(o, "missing"), Locations: StrList(o, "locations"),
            Fields: StrList(o, "fields"));
    }

    /// <summary>
    /// A blank URL is stored as null, which makes Reason choose the text without an address.
    /// </summary>
    public static CatalogPatchError WebOnly(string? webUrl) =>
        new("web_only", 0, WebUrl: string.IsNullOrWhiteSpace(webUrl) ? null : webUrl);

    /// <summary>
    /// Status 0 marks that no response came, and the code makes Offline true.
    /// </summary>
    public static CatalogPatchError Network() => new("network_error", 0);

    /// <summary>
    /// Puts an admin subdomain in front of the brand's domain over https, with no trailing path.
    /// </summary>
    public static string AdminWebBase(BrandInfo brand) => $"https://admin.{brand.Domain}";
}

/// <summary>
/// Rendering of a <see cref="CatalogPatchError"/> + the one-line save outcome
/// text, in English, Russian and Georgian. Same module-level catalog shape as
/// CardAvailabilityText.
/// </summary>
public sealed class CatalogPatchText
{
    /// <summary>
    /// Locale table for save-outcome texts, looked up through T with the English table as fallback,
    /// as in the availability labels.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>{name} — the card title at save start, {reason} — <see cref="Reason"/>.</summary>
    public string NotSaved => T("notSaved");
    public string RightPrices => T("rightPrices");
    public string RightAvailability => T("rightAvailability");
    public string RightContent => T("rightContent");
    public string FieldForbidden => T("fieldForbidden");
    public string OutOfScope => T("outOfScope");
    public string ShareForbidden => T("shareForbidden");
    public string Forbidden => T("forbidden");
    public string NotFound => T("notFound");
    public string WebOnly => T("webOnly");
    public string WebOnlyNoUrl => T("webOnlyNoUrl");
    public string Offline => T("offline");
    public string Other => T("other");

    /// <summary>
    /// Each property's key has an English entry, so the fallback lookup finds it.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Same substitution as the availability labels: pairs apply in order, and null values become
    /// empty.
    /// </summary>
    public static string Fill(string template, params (string key, object? value)[] pairs)
    {
        var s = template;
        foreach (var (k, v) in pairs)
            s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Same prefix choice as the availability labels: "ru" or "ka" after lowercasing, and English
    /// otherwise.
    /// </summary>
    public static CatalogPatchText ForLocale(string? code)
    {
        var c = (code ?? "").ToLowerInvariant();
        if (c.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (c.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        return EnLabels;
    }

    /// <summary>
    /// One card's reason in one term, chosen by the error code; for a
    /// forbidden field the missing rights are named.
    /// </summary>
    public string Reason(CatalogPatchError e) => e.Code switch
    {
        "menu_field_forbidden" => Fill(FieldForbidden,
            ("rights", string.Join(", ", (e.Missing is { Count: > 0 } m ? m : new[] { "content" })
                .Select(Right)))),
        "out_of_scope" => OutOfScope,
        "share_access_forbidden" => ShareForbidden,
        "forbidden" => Forbidden,
        "not_found" => NotFound,
        "web_only" => e.WebUrl is { } u ? Fill(WebOnly, ("url", u)) : WebOnlyNoUrl,
        "network_error" => Offline,
        _ => Fill(Other, ("code", e.Code)),
    };

    /// <summary>
    /// Reason matches codes exactly; menu_field_forbidden with no named rights reads as the item
    /// card, and unknown codes such as http_500 or no_session reach the "other" text. For example,
    /// NotSavedLine("Latte", Network()) in English gives "Latte: not saved — no connection. Try
    /// again."
    /// </summary>
    public string NotSavedLine(string name, CatalogPatchError e) =>
        Fill(NotSaved, ("name", name), ("reason", Reason(e)));

    /// <summary>
    /// The right's card-field phrase; any right other than prices or
    /// availability shows as the item card.
    /// </summary>
    private string Right(string code) => code switch
    {
        "prices" => RightPrices,
        "availability" => RightAvailability,
        _ => RightContent,
    };

    /// <summary>
    /// Private, so ForLocale hands out one of the three static instances.
    /// </summary>
    private CatalogPatchText(IReadOnlyDictionary<string, string> t) { _t = t; }

    /// <summary>
    /// English catalog: notSaved takes {name} and {reason}, fieldForbidden {rights}, webOnly {url}
    /// and other {code}.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["notSaved"] = "{name}: not saved — {reason}",
        ["rightPrices"] = "prices",
        ["rightAvailability"] = "availability (stop list)",
        ["rightContent"] = "the item card",
        ["fieldForbidden"] = "your role may not change {rights}. Ask the owner.",
        ["outOfScope"] = "the item is also sold at locations outside your access. Ask the owner or a manager of all locations.",
        ["shareForbidden"] = "this menu is shared with you read-only for these fields.",
        ["forbidden"] = "your role may not edit the menu.",
        ["notFound"] = "the item is not on the server yet. Refresh the menu.",
        ["webOnly"] = "on this server this is done in the web admin: {url}",
        ["webOnlyNoUrl"] = "on this server this is done in the web admin.",
        ["offline"] = "no connection. Try again.",
        ["other"] = "server error ({code}). Try again.",
    };

    private static readonly IReadOnlyDictionary<string, string> RuTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["notSaved"] = "{name}: не сохранилось — {reason}",
        ["rightPrices"] = "цены",
        ["rightAvailability"] = "наличие (стоп-лист)",
        ["rightContent"] = "карточку позиции",
        ["fieldForbidden"] = "вашей роли нельзя менять {rights}. Попросите владельца.",
        ["outOfScope"] = "позиция продаётся и в точках вне вашего доступа. Попросите владельца или управляющего всеми точками.",
        ["shareForbidden"] = "это меню открыто вам только для чтения этих полей.",
        ["forbidden"] = "вашей роли нельзя править меню.",
        ["notFound"] = "позиции ещё нет на сервере. Обновите меню.",
        ["webOnly"] = "на этом сервере это делается в веб-админке: {url}",
        ["webOnlyNoUrl"] = "на этом сервере это делается в веб-админке.",
        ["offline"] = "нет связи. Повторите.",
        ["other"] = "ошибка сервера ({code}). Повторите.",
    };

    private static readonly IReadOnlyDictionary<string, string> KaTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["notSaved"] = "{name}: ვერ შეინახა — {reason}",
        ["rightPrices"] = "ფასები",
        ["rightAvailability"] = "ხელმისაწვდომობა (სტოპ-სია)",
        ["rightContent"] = "პოზიციის ბარათი",
        ["fieldForbidden"] = "თქვენს როლს არ შეუძლია შეცვალოს: {rights}. მიმართეთ მფლობელს.",
        ["outOfScope"] = "პოზიცია იყიდება იმ ფილიალებშიც, რომლებზეც წვდომა არ გაქვთ. მიმართეთ მფლობელს ან ყველა ფილიალის მენეჯერს.",
        ["shareForbidden"] = "ეს მენიუ ამ ველებისთვის მხოლოდ სანახავადაა გაზიარებული.",
        ["forbidden"] = "თქვენს როლს არ შეუძლია მენიუს რედაქტირება.",
        ["notFound"] = "პოზიცია სერვერზე ჯერ არ არის. განაახლეთ მენიუ.",
        ["webOnly"] = "ამ სერვერზე ეს კეთდება ვებ-ადმინკაში: {url}",
        ["webOnlyNoUrl"] = "ამ სერვერზე ეს კეთდება ვებ-ადმინკაში.",
        ["offline"] = "კავშირი არ არის. სცადეთ ხელახლა.",
        ["other"] = "სერვერის შეცდომა ({code}). სცადეთ ხელახლა.",
    };

    /// <summary>
    /// These rely on the tables above already being assigned, which textual order of static
    /// initializers guarantees.
    /// </summary>
    internal static readonly CatalogPatchText EnLabels = new(En);
    internal static readonly CatalogPatchText Ru = new(RuTable);
    internal static readonly CatalogPatchText Ka = new(KaTable);
}
