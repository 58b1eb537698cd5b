using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FreePrice;

/// Политика свободной цены — ЧИСТАЯ (не знает об интерфейсе и драйвере; портированный и
/// фикстурнутый контракт SSOT-раздела 4). Власть свободной цены принадлежит точке: настройки
/// — `points.profile.settings.posFreePrice`, её меняет super-админ отдельно от печати.
public static class PosFreePrice
{
    public const string SettingsKey = "posFreePrice";
    /// Команды рантайма: свободная сумма — как товар не из каталога (чек ФФД 1.2),
    /// переписывание цены строки.
    public const string OpenAmountCommand = "openAmountItem";
    public const string PriceOverrideCommand = "linePriceOverride";
    /// Риск-журнал продавца (счётчики лимитов смены).
    public const string RiskOpenAmount = "open_amount";
    public const string RiskPriceOverride = "price_override";
    /// Позиция свободной суммы «магазинным» идентификатором `open:<lineId>` — строка строится
    /// локально без запроса к API, драйвером печати не отличается от обычной позиции.
    public const string OpenItemPrefix = "open:";
    public const string OpenItemType = "open";
    public const string DefaultName = "Свободная позиция";
    public const int NameMax = 80;
    /// Длина причины переписывания цены (серверный лимит, SSOT-раздел 4.2).
    public const int ReasonMax = 200;

    /// Справочный набор причин — тот же, что в price_override_log.reason_code: причина влияет
    /// только на журнал и страницу отчётов, никогда — на ставку/vatCode в чеке (SSOT 4.1).
    public static readonly IReadOnlyList<string> AllReasons = new[]
    {
        "service_extra", "custom_order", "no_card", "price_match", "damaged", "manager_decision", "other",
    };
    /// <summary>
    /// Parse falls back to "service" for any value outside this set.
    /// </summary>
    public static readonly IReadOnlyList<string> Subjects = new[] { "commodity", "service", "work" };

    /// Причина отказа массовыми кнопками (надписи — в текстах; здесь только коды).
    public static class Refusals
    {
        public const string Off = "feature.off";
        public const string PinRequired = "auth.pin_required";
        public const string Denied = "auth.denied";
        public const string ReasonRequired = "reason.required";
        public const string AmountInvalid = "amount.invalid";
        public const string AmountLimit = "amount.limit";
        public const string Weighted = "line.weighted";
        public const string Marked = "line.marked";
        public const string Discounted = "line.discounted";
        public const string Combo = "line.combo";
        public const string Paid = "line.paid";
        public const string Open = "line.open";
    }

    /// Признак предмета расчёта (ФФД 1.2, тег 1212): «3» — работа, «4» — услуга; «commodity»
    /// не отличается от обычной позиции (признак по категории товара решает ядро чека).
    public static int Tag1212(string subject) => subject switch
    {
        "commodity" => 1,
        "work" => 3,
        _ => 4,
    };

    /// Признак предмета в форме диапазонов D3-PP (есть только в новой форме).
    public static string SubjectSign(string subject) => subject switch
    {
        "commodity" => "commodity",
        "work" => "job",
        _ => "service",
    };

    /// Разбор сохранённой политики. Честное поведение P6: огромный процент входит в массив,
    /// но никогда не превращается в «разрешено».
    public static PosFreePriceSettings Parse(JsonNode? raw)
    {
        // A null or non-object node gives default-constructed settings.
        if (raw is not JsonObject o) return new PosFreePriceSettings();

        // An absent, empty or all-unknown reasons array keeps the full reference set, so the
        // allowed list is never empty.
        IReadOnlyList<string> reasons = AllReasons;
        if (o["reasons"] is JsonArray arr)
        {
            // Non-strings and codes outside AllReasons are dropped and duplicates removed. The
            // input order is kept.
            var list = arr.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null)
                .Where(s => s is not null && AllReasons.Contains(s))
                .Select(s => s!).Distinct(StringComparer.Ordinal).ToList();
            if (list.Count > 0) reasons = list;
        }

        var name = Str(o["openAmountName"])?.Trim();
        // The name is trimmed and cut to NameMax characters. A blank name becomes null.
        var normalizedName = name is { Length: > 0 } ? name[..Math.Min(name.Length, NameMax)] : null;
        var subject = Str(o["openAmountSubject"]);
        // Zero means no cap, because MaxAmount becomes null below.
        var maxAmount = NonNeg(o["maxAmount"], null);

        // ReasonRequired stays true unless it is stored as JSON false, so a missing or mistyped
        // flag keeps reasons mandatory. An absent maxUpPercent means no up limit, while an absent
        // maxDownPercent means 50. If either key is present but unreadable, the result is null,
        // which means no limit. Stored values are capped at 1000 and 100. The tax object is cloned
        // because a JsonNode can have only one parent, and an empty tax object becomes null.
        var s = new PosFreePriceSettings
        {
            OpenAmount = IsTrue(o["openAmount"]),
            PriceOverride = IsTrue(o["priceOverride"]),
            PinAlways = Str(o["pin"]) == "always",
            ReasonRequired = o["reasonRequired"] is not JsonValue rr || rr.GetValueKind() != System.Text.Json.JsonValueKind.False,
            Reasons = reasons,
            OpenAmountName = normalizedName,
            OpenAmountTax = o["openAmountTax"] is JsonObject t && t.Count > 0 ? (JsonObject)t.DeepClone() : null,
            OpenAmountSubject = subject is not null && Subjects.Contains(subject) ? subject : "service",
            MaxAmount = maxAmount is > 0 ? maxAmount : null,
            MaxUpPercent = !o.ContainsKey("maxUpPercent") ? null : NonNeg(o["maxUpPercent"], 1000),
            MaxDownPercent = o.ContainsKey("maxDownPercent") ? NonNeg(o["maxDownPercent"], 100) : 50,
        };
        return s;
    }

    /// Из денормализованного профиля точки (`tills.profile`, `settings.posFreePrice`); битый
    /// JSON даёт настройки ВЫКЛ — безопасный дефолт (как отказ терминала).
    public static PosFreePriceSettings FromProfile(string? profileText)
    {
        // Blank text, a non-object root or a missing settings entry all end in default settings.
        if (string.IsNullOrWhiteSpace(profileText)) return new PosFreePriceSettings();
        // Only JSON syntax errors are caught here.
        try
        {
            var root = JsonNode.Parse(profileText) as JsonObject;
            var settings = root?["settings"];
            return Parse(settings?[SettingsKey]);
        }
        catch (System.Text.Json.JsonException) { return new PosFreePriceSettings(); }
    }

    /// Право оператора действует на точке, только когда политика разрешает сценарий, а право
    /// включено (или у сессии нет явного набора прав и она опирается на явную иерархию —
    /// SSOT-раздел 4.3: наборов прав у POS-ключей нет, поэтому право = canApprove()).
    public static bool Right(bool? explicitRight, bool canApprove) => explicitRight ?? canApprove;

    /// Денежная сумма для свободной суммы: положительное конечное число, округлённое до
    /// копеек (точность фронта — 2 знака; ядро пересчитывает сумму позиции заново, округление
    /// лишь защищает вводимое значение от «0.1+0.2» и подобных остатков типизации).
    public static bool AmountValid(double v) => double.IsFinite(v) && v > 0 && Math.Abs(Round2(v) - v) < 1e-9;

    /// Обязательная причина для перезаписи — только с закрытым кодом; для `other` — ещё и
    /// непустой текст.
    public static bool ReasonOk(string? code, string? text, IReadOnlyList<string> reasons) =>
        !string.IsNullOrEmpty(code) && reasons.Contains(code) && (code != "other" || !string.IsNullOrWhiteSpace(text));

    /// Схема авторизации одной операции: продавец с active-правом — авторизован сам; иначе
    /// нужен PIN админа с правом через /pos/approve (право approver — auth_perms, не пин-доступ).
    /// Возвращает: кто годится (Sub) или вердикт «нужен PIN».
    static (string? Approver, FreePriceVerdict? Verdict) Authorize(bool hasRight, bool pinAlways, FreePriceApprover? approver)
    {
        // A seller with the right needs no approver unless the point demands a PIN every time. In
        // that case any approver passed in is ignored.
        if (hasRight && !pinAlways) return (null, null);
        // PinAlways forces this path even for a seller who holds the right.
        if (approver is null) return (null, FreePriceVerdict.Pin());
        // An approver without CanApprove is refused outright rather than asked again.
        if (!approver.CanApprove) return (null, FreePriceVerdict.Refused(Refusals.Denied));
        return (approver.Sub, null);
    }

    /// Сервер решает: политика, цена, плановые суммы, ставка/категория, стоп-лист, право,
    /// блокировка строки — все правки клиент был обязан показать повторно либо завершить уже
    /// сохранённым вердиктом.
    public static FreePriceVerdict EvaluateOpenAmountAdd(
        PosFreePriceSettings s, FreePriceOperator? op, FreePriceOrderState? order, string? country,
        JsonObject? pointTax, OpenAmountInput input, string? barcode = null)
    {
        // The order of checks decides which refusal is shown. Authorization comes last, so a PIN
        // is asked for only on an otherwise valid entry.
        if (!s.OpenAmount) return FreePriceVerdict.Refused(Refusals.Off);
        if (order?.Locked == true) return FreePriceVerdict.Refused(Refusals.Paid);
        // AmountValid rejects more than two decimals, so 12.34 passes and 12.345 does not. Qty
        // must be at least 1.
        if (!AmountValid(input.Amount) || input.Qty < 1) return FreePriceVerdict.Refused(Refusals.AmountInvalid);
        // The cap applies to the line total, not the unit price. A cap of 1000 allows 500 x 2 but
        // refuses 500.01 x 2.
        if (s.MaxAmount is { } cap && input.Amount * input.Qty > cap + 1e-9) return FreePriceVerdict.Refused(Refusals.AmountLimit);
        if (s.ReasonRequired && !ReasonOk(input.ReasonCode, input.Reason, s.Reasons))
            return FreePriceVerdict.Refused(Refusals.ReasonRequired);

        var (approvedBy, early) = Authorize(op?.CanOpenAmount ?? false, s.PinAlways, input.Approver);
        if (early is not null) return early;

        // The total is rounded to cents, so 33.33 x 3 gives 99.99. The risk event records this
        // same total.
        var line = Round2(input.Amount * input.Qty);
        var name = input.Name?.Trim();
        var normalizedName = name is { Length: > 0 } ? name[..Math.Min(name.Length, NameMax)] : null;
        // The name comes from the typed name first. Next is "Товар <barcode>" when a barcode is
        // given, then the point's name, then DefaultName.
        var o = new JsonObject
        {
            ["lineId"] = input.LineId,
            ["itemId"] = OpenItemPrefix + input.LineId,
            ["itemType"] = OpenItemType,
            ["itemName"] = normalizedName ?? (barcode is null ? s.OpenAmountName ?? DefaultName : "Товар " + barcode),
            ["itemPrice"] = input.Amount,
            ["quantity"] = input.Qty,
            ["totalPrice"] = line,
        };
        // Ставка из настроек свободной суммы, иначе — ставка точки; уже заданные поля строки
        // не перезаписываются.
        foreach (var (k, v) in s.OpenAmountTax ?? pointTax ?? new JsonObject())
            if (!o.ContainsKey(k)) o[k] = v?.DeepClone();
        // Фискальная разметка строки на сервере — НАМЕРЕНИЕ операции (кассир, причина,
        // аппрувер — для «Продаж» и риск-журнала точки), ячейка листа фискального события
        // «Свободная сумма» (SSOT-раздел 6 + A3); чек требует reasonCode именно здесь.
        o["openAmount"] = new JsonObject
        {
            ["subject"] = s.OpenAmountSubject,
            ["reasonCode"] = input.ReasonCode,
            ["by"] = op?.Sub,
            ["approvedBy"] = approvedBy,
            ["barcode"] = barcode,
        };
        // FiscalLine is set only when country, trimmed and upper-cased, equals "RU". Otherwise it
        // is null.
        var verdict = new FreePriceVerdict
        {
            Result = "ok",
            Line = o,
            RiskEvents = [new FreePriceRiskEvent(RiskOpenAmount, line, input.ReasonCode, approvedBy)],
            FiscalLine = country?.Trim().ToUpperInvariant() == "RU" ? (Tag1212(s.OpenAmountSubject), 4) : null,
            ApprovedBy = approvedBy,
        };
        return verdict;
    }

    // ── переписывание цены (SSOT-раздел 4.2) ────────────────────────────

    /// Строка доступна для свободной цены, иначе — причина табло ПЕРЕД API (бэкенд тоже не
    /// принимает такую operation id).
    public static string? LineRefusal(PriceLineState l) =>
        l.Open ? Refusals.Open :
        l.Weighted ? Refusals.Weighted :
        l.Marked ? Refusals.Marked :
        l.Combo ? Refusals.Combo :
        l.Discounted ? Refusals.Discounted : null;

    /// Активная база цены: прежняя активная из price_override (транзакции стэкируются), иначе
    /// цена позиции на экране (каталог/клубный итог/спутник для другой карты).
    public static double BasePrice(PriceLineState l) => Num(l.PriceOverride?["basePrice"]) ?? l.ItemPrice;

    /// Переписывание цены строки: направление и процент считаются от активной базы, лимиты
    /// и причина проверяются по политике точки.
    public static FreePriceVerdict EvaluatePriceOverrideSet(
        PosFreePriceSettings s, FreePriceOperator? op, FreePriceOrderState? order, PriceLineState line,
        PriceOverrideInput input, string? nowIso = null)
    {
        // A paid order outranks line-level refusals, and both come before the amount checks.
        if (!s.PriceOverride) return FreePriceVerdict.Refused(Refusals.Off);
        if (order?.Locked == true) return FreePriceVerdict.Refused(Refusals.Paid);
        var refusal = LineRefusal(line);
        if (refusal is not null) return FreePriceVerdict.Refused(refusal);
        if (!AmountValid(input.Price)) return FreePriceVerdict.Refused(Refusals.AmountInvalid);

        // Direction and percent are measured from the active base, so stacked overrides compare
        // with the original price. Base 100, overridden to 120 and then to 130, gives 30 % up, not
        // 8.3 %.
        var basePrice = BasePrice(line);
        var direction = input.Price > basePrice ? "up" : input.Price < basePrice ? "down" : "none";
        // A zero base gives 0 %, so neither limit can refuse. Base 200 with a new price of 150 is
        // 25 % down.
        var pct = basePrice > 0 ? Math.Abs(input.Price - basePrice) / basePrice * 100 : 0;
        // A null limit means no limit. The 1e-9 absorbs floating error at exactly the limit.
        if (direction == "up" && s.MaxUpPercent is { } up && pct > up + 1e-9) return FreePriceVerdict.Refused(Refusals.AmountLimit);
        if (direction == "down" && s.MaxDownPercent is { } dn && pct > dn + 1e-9) return FreePriceVerdict.Refused(Refusals.AmountLimit);
        // Lowering a price always needs a valid reason. Raising needs one only when ReasonRequired
        // is set, and returning to the base needs none.
        if ((direction == "down" || (direction == "up" && s.ReasonRequired)) && !ReasonOk(input.ReasonCode, input.Reason, s.Reasons))
            return FreePriceVerdict.Refused(Refusals.ReasonRequired);

        var (approvedBy, early) = Authorize(op?.CanPriceOverride ?? false, s.PinAlways, input.Approver);
        if (early is not null) return early;

        // Запись переписывания — только при изменённой цене; возврат к базе снимает priceOverride.
        JsonObject? o = null;
        // With direction none, priceOverride stays null in the returned line.
        if (direction != "none")
        {
            o = new JsonObject
            {
                ["basePrice"] = basePrice,
                ["price"] = input.Price,
                ["direction"] = direction,
                ["reasonCode"] = input.ReasonCode,
            };
            var r = input.Reason?.Trim();
            // The reason is trimmed and cut to ReasonMax, and a blank reason is omitted.
            if (r is { Length: > 0 }) o["reason"] = r[..Math.Min(r.Length, ReasonMax)];
            o["by"] = op?.Sub;
            o["approvedBy"] = approvedBy;
            if (nowIso is not null) o["at"] = nowIso;
        }
        // Addons count per unit, so price 150 with addons 20 and quantity 2 gives 340.
        var total = Round2((input.Price + line.AddonsTotal) * line.Quantity);
        var si = new JsonObject
        {
            ["lineId"] = line.LineId,
            ["itemPrice"] = input.Price,
            ["totalPrice"] = total,
            ["priceOverride"] = o,
        };
        // The risk amount is measured from the line's current ItemPrice, not from the base. Going
        // from 120 to 130 with quantity 3 records 30.
        return new FreePriceVerdict
        {
            Result = "ok",
            Line = si,
            Direction = direction,
            Percent = pct,
            ApprovedBy = approvedBy,
            RiskEvents = [new FreePriceRiskEvent(RiskPriceOverride, Round2(Math.Abs(input.Price - line.ItemPrice) * line.Quantity), input.ReasonCode, approvedBy)],
        };
    }

    /// <summary>
    /// The prefix match is ordinal and case-sensitive.
    /// </summary>
    public static bool IsOpenItemId(string? itemId) => itemId is not null && itemId.StartsWith(OpenItemPrefix, StringComparison.Ordinal);

    /// Профиль налога позиции свободной суммы из настроек точки: только vat + taxGroup (если
    /// задан в настройках) — мягкая нормализация значения предмета и режима на фронте и
    /// границы чека, а не отказ (SSOT-раздел 6).
    public static JsonObject? TaxProfileOf(PosFreePriceSettings s)
    {
        var tax = s.OpenAmountTax;
        if (tax is null) return null;
        // A nested taxProfile object takes precedence over top-level keys. Only non-empty string
        // vat and taxGroup are copied, and if neither is copied the result is null.
        var src = tax["taxProfile"] as JsonObject ?? tax;
        var profile = new JsonObject();
        if (Str(src["vat"]) is { Length: > 0 } vat) profile["vat"] = vat;
        if (Str(src["taxGroup"]) is { Length: > 0 } group) profile["taxGroup"] = group;
        return profile.Count > 0 ? profile : null;
    }

    /// Процент с одним знаком, половины округляются от нуля (HalfUp).
    public static string PercentText(double pct) =>
        Math.Round(pct, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);

    /// Число из строкового ввода (точка или запятая).
    public static double ParseAmount(string? text)
    {
        // Spaces and no-break spaces are dropped and a comma becomes a dot. "1 234,50" gives
        // 1234.5, but "1,234.50" becomes "1.234.50" and yields NaN.
        var s = (text ?? "").Trim().Replace(" ", "", StringComparison.Ordinal).Replace('\u00A0'.ToString(), "", StringComparison.Ordinal).Replace(',', '.');
        // Empty or unparseable input gives NaN, which AmountValid rejects.
        return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : double.NaN;
    }

    /// <summary>
    /// Half cents round away from zero, so 0.125 gives 0.13 and -0.125 gives -0.13.
    /// </summary>
    public static double Round2(double v) => Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100;

    static bool IsTrue(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    /// <summary>
    /// Only JSON numbers count here, and a numeric string gives null.
    /// </summary>
    internal static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        ? (double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null) : null;
    static double? NonNeg(JsonNode? n, double? max)
    {
        // This accepts a number or a numeric string such as "12,5". A negative, NaN or unreadable
        // value gives null. The result is rounded to cents and then capped, so a maxUpPercent of
        // 5000 becomes 1000.
        var v = Num(n) ?? (Str(n) is { Length: > 0 } s ? (double?)ParseAmount(s) : null);
        if (v is not { } d || !double.IsFinite(d) || d < 0) return null;
        var r = Round2(d); return max is { } m ? Math.Min(m, r) : r;
    }
}
