/*
 * Pure helpers for electronic receipt copies, with no I/O and no mutable state. Parse turns raw
 * input into a normalized contact: an email in lower case, or a phone as "+digits" using the
 * dial-code table. Mask hides that contact for display. FiscalContactFields decides whether the
 * contact goes into the fiscal body. OpId builds a repeatable operation key from the receipt,
 * channel, recipient and attempt number. ErrorOf maps transport exceptions onto ReceiptSendError.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>Детерминированная чистая логика эл. чеков: каналы, лимиты, нормализация и маскирование контактов,
/// поля контакта для фискального тела, ключи операций, разбор ошибок. Без I/O и состояния.</summary>
public static class ReceiptSendRules
{
    /// <summary>
    /// Per-receipt copy limits; SendMax picks SMS for the Sms channel and the email limit for every
    /// other channel, link included.
    /// </summary>
    public const int SendMaxEmail = 5;
    public const int SendMaxSms = 2;
    internal const string DialTable = "AD:376|AE:971|AF:93|AG:1|AI:1|AL:355|AM:374|AO:244|AQ:672|AR:54|AS:1|AT:43|AU:61|AW:297|AX:358|AZ:994|BA:387|BB:1|BD:880|BE:32|BF:226|BG:359|BH:973|BI:257|BJ:229|BL:590|BM:1|BN:673|BO:591|BQ:599|BR:55|BS:1|BT:975|BV:47|BW:267|BY:375|BZ:501|CA:1|CC:61|CD:243|CF:236|CG:242|CH:41|CI:225|CK:682|CL:56|CM:237|CN:86|CO:57|CR:506|CU:53|CV:238|CW:599|CX:61|CY:357|CZ:420|DE:49|DJ:253|DK:45|DM:1|DO:1|DZ:213|EC:593|EE:372|EG:20|EH:212|ER:291|ES:34|ET:251|FI:358|FJ:679|FK:500|FM:691|FO:298|FR:33|GA:241|GB:44|GD:1|GE:995|GF:594|GG:44|GH:233|GI:350|GL:299|GM:220|GN:224|GP:590|GQ:240|GR:30|GS:500|GT:502|GU:1|GW:245|GY:592|HK:852|HM:672|HN:504|HR:385|HT:509|HU:36|ID:62|IE:353|IL:972|IM:44|IN:91|IO:246|IQ:964|IR:98|IS:354|IT:39|JE:44|JM:1|JO:962|JP:81|KE:254|KG:996|KH:855|KI:686|KM:269|KN:1|KP:850|KR:82|KW:965|KY:1|KZ:7|LA:856|LB:961|LC:1|LI:423|LK:94|LR:231|LS:266|LT:370|LU:352|LV:371|LY:218|MA:212|MC:377|MD:373|ME:382|MF:590|MG:261|MH:692|MK:389|ML:223|MM:95|MN:976|MO:853|MP:1|MQ:596|MR:222|MS:1|MT:356|MU:230|MV:960|MW:265|MX:52|MY:60|MZ:258|NA:264|NC:687|NE:227|NF:672|NG:234|NI:505|NL:31|NO:47|NP:977|NR:674|NU:683|NZ:64|OM:968|PA:507|PE:51|PF:689|PG:675|PH:63|PK:92|PL:48|PM:508|PN:64|PR:1|PS:970|PT:351|PW:680|PY:595|QA:974|RE:262|RO:40|RS:381|RU:7|RW:250|SA:966|SB:677|SC:248|SD:249|SE:46|SG:65|SH:290|SI:386|SJ:47|SK:421|SL:232|SM:378|SN:221|SO:252|SR:597|SS:211|ST:239|SV:503|SX:1|SY:963|SZ:268|TC:1|TD:235|TF:262|TG:228|TH:66|TJ:992|TK:690|TL:670|TM:993|TN:216|TO:676|TR:90|TT:1|TV:688|TW:886|TZ:255|UA:380|UG:256|UM:1|US:1|UY:598|UZ:998|VA:39|VC:1|VE:58|VG:1|VI:1|VN:84|VU:678|WF:681|WS:685|YE:967|YT:262|ZA:27|ZM:260|ZW:263";

    /// <summary>Лимит отправок копии по каналу: для `sms` — <see cref="SendMaxSms"/>, иначе <see cref="SendMaxEmail"/>.</summary>
    public static int SendMax(ReceiptSendChannel ch) => ch == ReceiptSendChannel.Sms ? SendMaxSms : SendMaxEmail;

    /// <summary>
    /// Returns null for empty or invalid input. Any '@' means the input is checked only as an
    /// email, never as a phone.
    /// </summary>
    public static ReceiptContact? Parse(string? raw, string? countryIso = null)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return null;
        if (s.Contains('@'))
        {
            var e = s.ToLowerInvariant();
            // The 254-character cap and the regex are both checked on the lowercased text, so the
            // stored value is always lower case.
            return e.Length <= 254 && EmailRe.IsMatch(e) ? new(ReceiptContactKind.Email, e) : null;
        }
        // Only digits, spaces, parentheses, hyphens, dots and one leading '+' are allowed;
        // anything else rejects the phone.
        if (!PhoneChars.IsMatch(s)) return null;
        var d = new string(s.Where(char.IsAsciiDigit).ToArray());
        if (!s.StartsWith('+'))
        {
            var iso = (countryIso ?? "").Trim().ToUpperInvariant();
            var cc = DialDigits(iso) ?? "";           // фиксированная таблица кодов стран; неизвестное — без кода
            // A Russian 11-digit number with a trunk 8 gets 7 instead, e.g. "8 (912) 345-67-89" →
            // "79123456789" → "+79123456789". Other countries get their dial code prepended,
            // leading zeros dropped, unless the digits already start with it and have at least 10
            // digits. An unknown ISO adds nothing.
            if (iso == "RU" && d.Length == 11 && d.StartsWith('8')) d = "7" + d[1..];
            else if (cc.Length > 0 && (!d.StartsWith(cc, StringComparison.Ordinal) || d.Length < 10))
                d = cc + d.TrimStart('0');
        }
        // The result must have 8 to 15 digits and must not start with 0. Input that began with '+'
        // skips all prefixing and is only checked here.
        return d.Length is >= 8 and <= 15 && !d.StartsWith('0') ? new(ReceiptContactKind.Phone, "+" + d) : null;
    }

    public static string Mask(ReceiptContact c) => c.Kind == ReceiptContactKind.Email
        ? (c.Value.IndexOf('@') is var at && at > 0 ? $"{c.Value[0]}***{c.Value[at..]}" : "***")
        : (c.Value.Length <= 6 ? "***" : c.Value[..4] + " *** " + c.Value[^2..]);

    /// <summary>
    /// A null caps or a missing Client flag counts as unsupported; outside RU the contact is never
    /// supported.
    /// </summary>
    public static bool OfdContactSupported(ReceiptContactCaps? caps, bool isRu) => isRu && caps?.Client == true;

    public static bool PaperlessSupported(ReceiptContactCaps? caps, bool isRu) =>
        OfdContactSupported(caps, isRu) && caps?.ReceiptExtras == true;

    public static bool IsRu(string? country) => string.Equals((country ?? "").Trim(), "RU", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty object when there is no contact or the contact is unsupported.
    /// "electronically" is added only when it was asked for and ReceiptExtras is also supported.
    /// </summary>
    public static JsonObject FiscalContactFields(ReceiptContact? contact, ReceiptContactCaps? caps, bool isRu, bool paperless)
    {
        var o = new JsonObject();
        if (contact is null || !OfdContactSupported(caps, isRu)) return o;
        o["client"] = new JsonObject { ["phoneOrEmail"] = contact.Value };
        if (paperless && PaperlessSupported(caps, isRu)) o["electronically"] = true;
        return o;
    }

    /// <summary>SMS доступно только вне Яндекс-контура.</summary>
    public static bool SmsAvailable(bool yandexCircuit) => !yandexCircuit;

    /// <summary>
    /// Pending may be null and still counts as sendable. Ids with the "local-" prefix, and empty
    /// ids, are refused.
    /// </summary>
    public static bool Sendable(Receipt r) => r is { Id.Length: > 0, Pending: not true } && !r.Id.StartsWith("local-", StringComparison.Ordinal);

    /// <summary>
    /// Gives no automatic copy if the OFD already delivered the receipt. Phones fall back to null
    /// rather than email when SMS is off.
    /// </summary>
    public static ReceiptSendChannel? AutoCopyChannel(ReceiptContact? contact, bool ofdDelivered, bool smsAvailable) =>
        contact is null || ofdDelivered ? null
        : contact.Kind == ReceiptContactKind.Email ? ReceiptSendChannel.Email
        : smsAvailable ? ReceiptSendChannel.Sms : null;

    /// <summary>
    /// Any channel other than Email or Sms is sent as "link".
    /// </summary>
    public static string Wire(this ReceiptSendChannel ch) => ch switch { ReceiptSendChannel.Email => "email", ReceiptSendChannel.Sms => "sms", _ => "link" };

    /// <summary>Детерминированный ключ операции: хвост id чека (до 24 символов), канал и FNV-1a-хеш
    /// от id, канала, получателя и номера попытки.</summary>
    public static string OpId(string receiptId, ReceiptSendChannel channel, string to, int attempt = 0)
    {
        // These are the 32-bit FNV-1a offset basis and prime. The hash runs over Unicode code
        // points, not UTF-16 units, so a changed attempt number or recipient gives a different
        // key.
        var h = 0x811C9DC5u;
        foreach (var r in $"{receiptId}|{channel.Wire()}|{to}|{attempt}".EnumerateRunes()) { h ^= (uint)r.Value; h *= 16777619u; }
        var tail = receiptId.Length > 24 ? receiptId[^24..] : receiptId;
        return $"snd_{tail}_{channel.Wire()}_{Base36(h)}";
    }

    /// <summary>
    /// Digits are built by inserting from the front, most significant first; zero needs its own
    /// branch because the loop would not run.
    /// </summary>
    private static string Base36(uint v)
    {
        if (v == 0) return "0";
        const string D = "0123456789abcdefghijklmnopqrstuvwxyz";
        var b = new StringBuilder();
        for (; v > 0; v /= 36) b.Insert(0, D[(int)(v % 36)]);
        return b.ToString();
    }

    /// <summary>
    /// A ReceiptSendFailure keeps its reason rather than being rewrapped. For API errors a known
    /// error code wins; otherwise the HTTP status decides, 403, 429 and 404 in that order, and
    /// everything else becomes Failed.
    /// </summary>
    public static ReceiptSendError ErrorOf(Exception e) => e switch
    {
        ReceiptSendFailure f => f.Reason,
        StaffApiException s => s.ErrorCode switch
        {
            "invalid_email" => ReceiptSendError.InvalidEmail, "invalid_phone" => ReceiptSendError.InvalidPhone,
            "send_limit" => ReceiptSendError.SendLimit, "sms_unavailable" => ReceiptSendError.SmsUnavailable,
            "no_public_link" => ReceiptSendError.NoPublicLink, "receipt_not_found" => ReceiptSendError.ReceiptNotFound,
            _ => s.Status == 403 ? ReceiptSendError.Forbidden : s.Status == 429 ? ReceiptSendError.SendLimit
                 : s.Status == 404 ? ReceiptSendError.ReceiptNotFound : ReceiptSendError.Failed,
        },
        _ => ReceiptSendError.Failed,
    };

    /// <summary>
    /// The lookup is ordinal, so the input is trimmed and uppercased to match the table keys;
    /// unknown or null codes return null.
    /// </summary>
    public static string? DialDigits(string? iso) =>
        Dials.Value.TryGetValue((iso ?? "").Trim().ToUpperInvariant(), out var d) ? d : null;

    /// <summary>
    /// The local part is 1 to 64 characters without whitespace, '@', angle brackets, quotes, commas
    /// or semicolons. The domain needs at least two alphanumeric labels of up to 63 characters
    /// each, with hyphens only inside a label.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EmailRe = new(
        @"^[^\s@<>""',;]{1,64}@[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Lazy builds the table once, on first use. Pairs that do not split into exactly two parts are
    /// skipped, and a duplicate ISO key would make ToDictionary throw.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PhoneChars =
        new(@"^\+?[\d\s()\-.]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>Таблица «ISO → международный телефонный код» из <see cref="DialTable"/>.</summary>
    private static readonly Lazy<Dictionary<string, string>> Dials = new(() => DialTable.Split('|')
        .Select(p => p.Split(':')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal));
}
