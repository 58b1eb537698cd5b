/*
 * Decides whether an order may get a payment link and what the create, pay and expire steps
 * change, then builds server request bodies and reads the replies. Each Evaluate method first
 * normalizes the raw settings and checks the country, then returns a PayLinkOutcome carrying an
 * order patch and, depending on the step, a notify call, receipt lines and two flags. The Evaluate
 * methods read the clock only through the given Now and At values and keep no shared state. On the
 * request side, CreateBody builds on ActionBody, while Parse, RefusalOf and ViewOf turn replies
 * into PayLinkCall and PayLinkView. Times travel as UTC strings written by Iso and read by
 * ParseIso.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money.PayLink;

// Ссылка на оплату заказа: настройки, проверки, решения по ответам сервера и тела запросов.
public static partial class PosPayLink
{
    // Ключ в settings: {"enabled":bool,"ttlMinutes":15…10080,"channels":[…]}.
    public const string SettingsKey = "posPayLink";

    // Команда кнопки и роут сервера.
    public const string Command = "payLinkSend";
    public const string Path = "/admin/payments/pos-pay-link";

    // Статусы ссылки.
    public const string Active = "active";
    public const string Paid = "paid";
    public const string Expired = "expired";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The TTL range runs from 15 minutes to 10080 minutes (7 × 24 × 60, a week); the default 1440
    /// is one day.
    /// </summary>
    public const int TtlMin = 15;
    public const int TtlMax = 10080;
    public const int TtlDefault = 1440;

    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(20);

    /// <summary>
    /// This is the whitelist that Normalize filters against; NeedsContact asks for a contact only
    /// for email and sms.
    /// </summary>
    public static IReadOnlyList<string> Channels { get; } = ["email", "sms", "copy", "qr"];

    // Страны, где разрешена торговля на сайте продавца.
    public static IReadOnlySet<string> EcommerceCountries { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "AE", "AM", "AR", "AT", "AU", "AZ", "BD", "BE", "BG", "BH", "BR",
        "CA", "CH", "CL", "CN", "CO", "CR", "CY", "CZ", "DE", "DK", "DO",
        "EC", "EE", "EG", "ES", "FI", "FR", "GB", "GH", "GR", "HK", "HR",
        "HU", "ID", "IE", "IL", "IN", "IT", "JO", "JP", "KE", "KR", "KW",
        "LK", "LT", "LV", "MA", "MX", "MY", "NG", "NL", "NO", "NZ", "OM",
        "PA", "PE", "PH", "PK", "PL", "PT", "QA", "RO", "RS", "SA", "SE",
        "SG", "SI", "SK", "TH", "TR", "TW", "UA", "US", "UY", "UZ", "VN",
        "ZA",
    };

    /// <summary>
    /// Returned for any settings value that is not a JSON object: disabled, default TTL, email
    /// only.
    /// </summary>
    public static PosPayLinkSettings Off { get; } = new(false, TtlDefault, ["email"]);

    // Срок жизни ссылки в минутах: зажимается в допустимый диапазон, нечисло — по умолчанию.
    public static int ClampTtl(JsonNode? v) =>
        Math.Clamp(v is JsonValue j && j.TryGetValue(out double d) && double.IsFinite(d)
            ? (int)Math.Round(d, MidpointRounding.AwayFromZero)
            : TtlDefault, TtlMin, TtlMax);

    public static PosPayLinkSettings Normalize(JsonNode? raw)
    {
        // Null, arrays and plain values all fall back to Off.
        if (raw is not JsonObject p) return Off;
        // Only a JSON boolean true enables the feature; any other value gives false.
        var enabled = p["enabled"] is JsonValue v && v.TryGetValue(out bool b) && b;
        var list = new List<string>();
        if (p["channels"] is JsonArray arr)
            foreach (var el in arr)
            {
                // Keeps only known channel strings, in input order, dropping repeats; the match is
                // case-sensitive, so "Email" is dropped.
                if (el is JsonValue ev && ev.TryGetValue(out string? ch)
                    && Channels.Contains(ch) && !list.Contains(ch)) list.Add(ch!);
            }
        // An empty filtered list falls back to email, so the settings always hold at least one
        // channel. TTL examples: 10.4 rounds to 10 and clamps to 15; 20000 clamps to 10080; a
        // string gives 1440.
        return new PosPayLinkSettings(enabled, ClampTtl(p["ttlMinutes"]), list.Count > 0 ? list : ["email"]);
    }

    // RU и GE разрешены всегда; иначе решает явный ответ сверки, а без него — список стран.
    public static bool CountryOk(string country, bool? ecommerceRulesKnown = null)
    {
        // A null country becomes empty and passes only when ecommerceRulesKnown is true; " ru "
        // becomes "RU" and passes.
        var c = (country ?? "").Trim().ToUpperInvariant();
        if (c is "RU" or "GE") return true;
        // A known reconciliation answer overrides the list in both directions, so "US" with false
        // is refused.
        return ecommerceRulesKnown ?? EcommerceCountries.Contains(c);
    }

    // Кнопку показываем, только если функция включена и страна подходит.
    public static bool Visible(PosPayLinkSettings s, string country) => s.Enabled && CountryOk(country);

    // Контакт нужен только для email и sms.
    public static bool NeedsContact(string channel) => channel is "email" or "sms";

    // Нормализация: регистр и окрайняя пустота не дают разных идентификаторов.
    public static string NormalizeContact(string contact) => (contact ?? "").Trim().ToLowerInvariant();

    // Хэш контакта: нижний hex без префикса, SHA-256 от UTF-8 нормализованной строки.
    public static string ContactHash(string contact) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(NormalizeContact(contact))));

    // Почта: <local>@<domain> с точкой в домене.
    [GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$")] private static partial Regex EmailRx();
    // Телефон в международном формате, после снятия пробелов, скобок и дефисов.
    [GeneratedRegex(@"^\+[1-9]\d{6,14}$")] private static partial Regex PhoneRx();
    /// <summary>
    /// Removes whitespace, parentheses and hyphens before PhoneRx runs: "+7 (912) 345-67-89"
    /// becomes "+79123456789", which is 11 digits and matches. Dots are not removed, so a number
    /// with dots fails.
    /// </summary>
    [GeneratedRegex(@"[\s()-]")] private static partial Regex PhoneNoise();

    /// <summary>
    /// Email is limited to 254 characters; copy, qr and unknown channels accept any contact.
    /// </summary>
    public static bool ContactValid(string channel, string contact)
    {
        var c = (contact ?? "").Trim();
        return channel switch
        {
            "email" => c.Length <= 254 && EmailRx().IsMatch(c),
            "sms" => PhoneRx().IsMatch(PhoneNoise().Replace(c, "")),
            // copy/qr — контакт не спрашиваем.
            _ => true,
        };
    }

    // Отказ до обращения к серверу; null — можно отправлять.
    public static string LocalRefusal(bool online, string channel, string contact) =>
        !online ? "paylink.offline"
            : NeedsContact(channel) && string.IsNullOrWhiteSpace(contact) ? "paylink.no_contact"
            : NeedsContact(channel) && !ContactValid(channel, contact) ? "contact"
            : null;

    // ─── Чистые решения: превращение фактов заказа в изменения его состояния без ввода-вывода.
    static bool LinkActiveAt(JsonObject link, DateTimeOffset now) =>
        Str(link?["state"]) == Active && (ParseIso(Str(link?["expiresAt"])) is not { } e || e > now);

    // Создание: включено → страна → связь → онлайн-оплата → заказ → состояние → канал → контакт.
    public static PayLinkOutcome EvaluateCreate(PayLinkGiven g, PayLinkInput i)
    {
        // The checks run in a fixed order and the first failure is the only reason returned.
        var s = Normalize(g.Settings);
        if (!s.Enabled) return PayLinkOutcome.No("feature.off");
        // The normalized country is used again below, where RU also requires an
        // internet-settlement register.
        var country = (g.Country ?? "").Trim().ToUpperInvariant();
        if (!CountryOk(country, g.EcommerceRulesKnown)) return PayLinkOutcome.No("feature.country");
        if (!g.Online) return PayLinkOutcome.No("paylink.offline");
        if (!g.OnlinePayment) return PayLinkOutcome.No("paylink.no_online_payment");
        // Written as !(Total > 0) so that a NaN total is also refused.
        if (!(g.Total > 0) || g.LineCount <= 0) return PayLinkOutcome.No("paylink.empty");
        // Blocks when the order is already paid, when a link is active and unexpired, or when the
        // first fiscal state is "awaiting". An active link with no parseable expiresAt counts as
        // live with no end.
        if (g.PaymentStatus == Paid || LinkActiveAt(g.Link, g.Now) || g.FiscalFirstState == "awaiting")
            return PayLinkOutcome.No("paylink.state");
        var channel = i.Channel ?? "";
        // A null channel becomes "" and fails; sms also needs SmsAvailable, even when it is
        // enabled in settings.
        if (!s.Channels.Contains(channel) || (channel == "sms" && !g.SmsAvailable))
            return PayLinkOutcome.No("paylink.channel");
        var contact = (i.Contact ?? "").Trim();
        if (NeedsContact(channel) && contact.Length == 0) return PayLinkOutcome.No("paylink.no_contact");
        // Для RU нужна касса с расчётами в интернете.
        if (country == "RU" && !g.KktInternetSettlements) return PayLinkOutcome.No("paylink.ru_no_internet_kkt");
        // Expiry is Now plus the TTL: with Now at 10:00:00Z and 1440 minutes, it is 10:00:00.000Z
        // on the next day.
        var expiresAt = Iso(g.Now.AddMinutes(s.TtlMinutes));
        var patch = new JsonObject
        {
            ["paymentStatus"] = "unpaid",
            ["payLink"] = new JsonObject
            {
                ["state"] = Active, ["expiresAt"] = expiresAt,
                ["amount"] = g.Total, ["channel"] = channel, ["customerId"] = g.CustomerId,
                ["contactHash"] = contact.Length > 0 ? ContactHash(contact) : null,
            },
        };
        // The call carries no contact; the patch stores only its hash, and the hash is null when
        // the contact is empty (copy/qr).
        var call = new JsonObject { ["channel"] = channel, ["template"] = "pay_link", ["customerId"] = g.CustomerId };
        return new PayLinkOutcome("ok", null, patch, call, null, false, false);
    }

    // Оплата по полученной ссылке: изменения заказа и строки расчёта.
    public static PayLinkOutcome EvaluatePay(PayLinkGiven g, PayLinkInput i)
    {
        // The settings and country guards repeat here, so a link paid after the feature was turned
        // off is refused.
        if (!Normalize(g.Settings).Enabled) return PayLinkOutcome.No("feature.off");
        var country = (g.Country ?? "").Trim().ToUpperInvariant();
        if (!CountryOk(country, g.EcommerceRulesKnown)) return PayLinkOutcome.No("feature.country");
        var link = g.Link;
        // If the order is paid and the link is paid, the same paymentId sets the first flag with
        // no other changes. A different paymentId marks duplicateRefund and sets the second flag.
        var state = Str(link?["state"]);
        // Уже оплачено: тот же платёж — повтор, другой — дубль к возврату.
        if (g.PaymentStatus == Paid && state == Paid)
            return Str(link?["paymentId"]) is { } paidId && paidId == i.PaymentId
                ? new PayLinkOutcome("ok", null, new JsonObject { ["paymentStatus"] = Paid }, null, [], true, false)
                : new PayLinkOutcome("ok", null,
                    new JsonObject { ["paymentStatus"] = Paid, ["payLink"] = new JsonObject
                    { ["state"] = Paid, ["duplicateRefund"] = true } }, null, [], false, true);
        // After this check, expiry is tested only when At is present and expiresAt parses; At
        // equal to the expiry time already counts as expired.
        if (link is null || state != Active) return PayLinkOutcome.No("paylink.state");
        // Срок сверяется с моментом оплаты, не с локальными часами.
        if (i.At is { } at && ParseIso(Str(link["expiresAt"])) is { } exp && at >= exp)
            return PayLinkOutcome.No("paylink.expired");
        // Для RU — строка прихода картой с признаком расчёта в интернете.
        var lines = country == "RU"
            ? new JsonArray { new JsonObject { ["kind"] = "income", ["method"] = "card",
                ["amount"] = Num(link["amount"]), ["tag1214"] = 4, ["electronic"] = true, ["internet"] = true } }
            : new JsonArray();
        // Recording paymentId lets a later retry of the same payment hit the repeat branch. The RU
        // line takes its amount from the link's stored amount, which is null when missing; other
        // countries get an empty array.
        return new PayLinkOutcome("ok", null,
            new JsonObject { ["paymentStatus"] = Paid, ["payLink"] = new JsonObject { ["state"] = Paid, ["paymentId"] = i.PaymentId } },
            null, lines, false, false);
    }

    // Истечение: до срока ссылка остаётся активной, после — заказ снова не оплачен.
    public static PayLinkOutcome EvaluateExpire(PayLinkGiven g)
    {
        if (!Normalize(g.Settings).Enabled) return PayLinkOutcome.No("feature.off");
        // Raw country passes through because CountryOk trims and uppercases it itself.
        if (!CountryOk(g.Country, g.EcommerceRulesKnown)) return PayLinkOutcome.No("feature.country");
        var link = g.Link;
        if (link is null || Str(link["state"]) != Active) return PayLinkOutcome.No("paylink.state");
        // Before expiry the result is "ok" and the patch only reasserts Active. A missing or
        // unparseable expiresAt skips this branch and expires the link at once.
        if (ParseIso(Str(link["expiresAt"])) is { } exp && g.Now < exp)
            return new PayLinkOutcome("ok", null, new JsonObject { ["payLink"] = new JsonObject { ["state"] = Active } },
                null, null, false, false); // рано: не трогаем
        // The order goes back to unpaid, so EvaluateCreate can issue a new link.
        return new PayLinkOutcome("ok", null,
            new JsonObject { ["paymentStatus"] = "unpaid", ["payLink"] = new JsonObject { ["state"] = Expired } },
            null, null, false, false);
    }

    // ─── Тела запросов к серверу.
    // Создание: общая плашка действия плюс канал, контакт, клиент, язык, адрес и номер операции.
    public static JsonObject CreateBody(string ownerId, string locationId, string domain, string orderId,
        string channel, string contact, string customerId, string lang, string url, string opId)
    {
        var b = ActionBody("create", ownerId, locationId, domain, orderId);
        b["channel"] = channel;
        // The contact is sent only for email and sms, trimmed but not lowercased; only ContactHash
        // lowercases it.
        if (NeedsContact(channel) && !string.IsNullOrWhiteSpace(contact)) b["contact"] = contact.Trim();
        if (!string.IsNullOrWhiteSpace(customerId)) b["customerId"] = customerId;
        // Keeps the primary language subtag: "pt-BR" gives "pt", "en_US" gives "en", and null
        // gives "".
        b["lang"] = (lang ?? "").Trim().Split(['-', '_'])[0].ToLowerInvariant();
        b["url"] = url;
        b["opId"] = opId;
        return b;
    }

    /// <summary>
    /// ownerId is sent under "userId"; the domain is trimmed and uppercased.
    /// </summary>
    public static JsonObject ActionBody(string action, string ownerId, string locationId, string domain, string orderId)
        => new() { ["action"] = action, ["userId"] = ownerId, ["locationId"] = locationId,
            ["domain"] = (domain ?? "").Trim().ToUpperInvariant(), ["orderId"] = orderId };

    // Адрес заказа на витрине.
    public static string OrderUrl(string storefront, string orderId)
        => (storefront ?? "").TrimEnd('/') + "/" + Uri.EscapeDataString(orderId ?? "");

    /// <summary>
    /// Version-7 GUIDs are time-ordered, so operation ids sort roughly by creation time.
    /// </summary>
    public static string NewOpId() => Guid.CreateVersion7().ToString();

    /// <summary>
    /// Used for success replies; replayed is true only for a JSON true, and an unknown link state
    /// gives a null view.
    /// </summary>
    public static PayLinkCall Parse(JsonObject res)
        => new PayLinkCall.Ok(ViewOf(res?["payLink"] as JsonObject), Str(res?["paymentStatus"]),
            res?["replayed"] is JsonValue r && r.TryGetValue(out bool b) && b);

    public static PayLinkCall.Refused RefusalOf(int status, JsonObject body)
    {
        var refusal = Str(body?["refusal"]);
        // An explicit refusal string wins; an empty one falls through to the later checks.
        if (refusal is { Length: > 0 }) return new PayLinkCall.Refused(refusal);
        // On a 400 reply, a field of contact or url becomes the refusal code, matching
        // LocalRefusal's "contact".
        if (status == 400 && Str(body?["field"]) is "contact" or "url")
            return new PayLinkCall.Refused(Str(body?["field"])!);
        // Status 0 is treated as no connection.
        if (status == 0) return new PayLinkCall.Refused("paylink.offline");
        return new PayLinkCall.Refused("error");
    }

    // Неизвестный статус → null: поля состояния не трогаем.
    public static PayLinkView? ViewOf(JsonObject? v)
    {
        // Returns null when the state is missing or is not one of the four known values.
        if (v is null || Str(v["state"]) is not { } state
            || state is not (Active or Paid or Expired or Cancelled)) return null;
        // Missing fields become null; a non-finite amount also becomes null.
        return new PayLinkView(Str(v["id"]), state, Str(v["channel"]), Num(v["amount"]),
            Str(v["currency"]), Str(v["expiresAt"]), Str(v["createdAt"]),
            Str(v["sentAt"]), Str(v["paidAt"]), Str(v["url"]));
    }

    // ─── Время: UTC, с тремя знаками долей секунды.
    public static DateTimeOffset? ParseIso(string? s) =>
        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;
    /// <summary>
    /// Converts to UTC and truncates to milliseconds: 13:05:07.1234 at +03:00 becomes
    /// 10:05:07.123Z. ParseIso reads strings without an offset as UTC.
    /// </summary>
    public static string Iso(DateTimeOffset d) => d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    // ─── Разбор JsonNode до примитива.
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// NaN and infinities give null, as does anything that is not a JSON number.
    /// </summary>
    static double? Num(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;
}
