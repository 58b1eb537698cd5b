/*
 * Supplies the words for the menu and stop-list screens in English, Russian or Georgian. ForLocale
 * picks one of three shared instances from the start of a locale code. Each string property then
 * looks up its key through T, which reads that instance's table and, for any key the table lacks,
 * the English table. Many strings are templates with named placeholders such as {n}, {name} or
 * {pct}. The properties return these raw, and callers fill them with the static Fill.
 * AiFailureText is the one member that both picks a string and fills it.
 */
using Garvora.Business.Images;

namespace Garvora.Business.Menu;

/// <summary>
/// The menu/stop-list words, one table per locale. en has everything; ru/ka cover the
/// menu module's screens; keys they lack FALL BACK TO ENGLISH PER KEY (a guest sees an
/// English word, not a blank).
/// </summary>
public sealed class MenuLabels
{
    /// <summary>
    /// Key-to-text table for this instance's locale. It is one of the three static tables, and the
    /// internal Table property hands out this same dictionary, not a copy.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// The constructor is private, so the only instances are the three static fields at the bottom.
    /// Every caller of ForLocale for the same locale gets the same object.
    /// </summary>
    private MenuLabels(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Resolves a key in two steps: the locale table first, then En. For example, if the Russian
    /// table had no "bulkMore", Ru.BulkMore would return "…and {n} more". EnLabels looks up En
    /// directly and has nothing to fall back to. A key missing from En makes the En indexer throw
    /// KeyNotFoundException, so each new property needs an English entry. Lookups are ordinal, so
    /// "Stop" does not find "stop".
    /// </summary>
    private string T(string key) =>
        _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>The loaded table.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    // ----- single flip -----
    public string Stop    => T("stop");
    /// <summary>
    /// Every property here looks its text up again on each access. The returned string may still
    /// hold placeholders, which stay as literal text unless the caller passes it through Fill.
    /// </summary>
    public string Restore => T("restore");
    public string OnStop  => T("onStop");
    public string OnSale  => T("onSale");

    // ----- term + scope selector (modal) -----
    public string UntilToday    => T("untilToday");
    /// <summary>
    /// UntilToday and UntilTomorrow expect {time}, and UntilDate expects {date} and {time}.
    /// AlsoStoppedElsewhere and ScopeEverywhereOption expect {n}, ScopeHereOption expects {loc},
    /// and TimeZoneNote expects {tz}. Values are matched by placeholder name, so each locale's
    /// template must spell every placeholder exactly as the English one does.
    /// </summary>
    public string UntilTomorrow => T("untilTomorrow");
    public string UntilDate     => T("untilDate");
    public string UntilCancel   => T("untilCancel");
    public string ScopeHere     => T("scopeHere");
    public string ScopeEverywhere => T("scopeEverywhere");
    public string AlsoStoppedElsewhere => T("alsoStoppedElsewhere");
    public string TermTitle    => T("termTitle");
    public string TermTomorrow => T("termTomorrow");
    public string TermEndOfDay => T("termEndOfDay");
    public string TermUntilCancel => T("termUntilCancel");
    public string ScopeTitle => T("scopeTitle");
    public string ScopeHereOption => T("scopeHereOption");
    public string ScopeEverywhereOption => T("scopeEverywhereOption");
    public string ScopeEverywhereWarn => T("scopeEverywhereWarn");
    public string RestoreNow => T("restoreNow");
    public string RestoreEverywhere => T("restoreEverywhere");
    public string ChangeTerm => T("changeTerm");
    public string TimeZoneNote => T("timeZoneNote");

    // ----- toasts / undo -----
    public string StoppedToast => T("stoppedToast");
    /// <summary>
    /// These templates take {name}, and PriceToast also takes {old} and {new}. RestoreAllConfirm
    /// takes {n}. For example, with the English table, Fill(StoppedToast, ("name", "Soup")) gives
    /// "Soup — sold out".
    /// </summary>
    public string RestoredToast => T("restoredToast");
    public string PriceToast => T("priceToast");
    public string Undo => T("undo");
    public string StopListChip => T("stopListChip");
    public string RestoreAll => T("restoreAll");
    public string RestoreAllConfirm => T("restoreAllConfirm");
    public string StopListEmpty => T("stopListEmpty");

    // ----- price modal -----
    public string PriceTitle => T("priceTitle");
    /// <summary>
    /// PriceNow takes {old}, PriceOnlyHere takes {loc}, PriceBigWarn takes {pct}, and PriceConfirm
    /// takes {new}. PriceChange takes all of {old}, {new} and {pct}. Fill ignores a pair whose key
    /// is not in the template, so one set of pairs can be passed to any of these.
    /// </summary>
    public string PriceNow => T("priceNow");
    public string PriceNoPrice => T("priceNoPrice");
    public string PriceOnlyHere => T("priceOnlyHere");
    public string PriceInvalid => T("priceInvalid");
    public string PriceSame => T("priceSame");
    public string PriceZeroWarn => T("priceZeroWarn");
    public string PriceBigWarn => T("priceBigWarn");
    public string PriceConfirm => T("priceConfirm");
    public string PriceChange => T("priceChange");

    // ----- the read-list -----
    public string NotSaved => T("notSaved");
    /// <summary>
    /// NothingFound takes the search text as {q}, StoppedCount takes {n}, and NotSaved above takes
    /// {name}.
    /// </summary>
    public string AddMenuItem => T("addMenuItem");
    public string AddMenuCategory => T("addMenuCategory");
    public string ClearSearch => T("clearSearch");
    public string NothingFound => T("nothingFound");
    public string ItemActions => T("itemActions");
    public string NoCategories => T("noCategories");
    public string CollapseAll => T("collapseAll");
    public string ExpandAll => T("expandAll");
    public string LoadFailed => T("loadFailed");
    public string StoppedCount => T("stoppedCount");
    public string ExpandCategory => T("expandCategory");
    public string CollapseCategory => T("collapseCategory");

    // ----- item editor — back and fields -----
    public string UnsavedTitle => T("unsavedTitle");
    public string UnsavedBody => T("unsavedBody");
    public string UnsavedStay => T("unsavedStay");
    public string UnsavedDiscard => T("unsavedDiscard");
    public string NoChanges => T("noChanges");
    /// <summary>
    /// NameRequired and TimeInvalid have no placeholders and can be shown as returned.
    /// </summary>
    public string NameRequired => T("nameRequired");
    public string TimeInvalid => T("timeInvalid");
    public string AiNeedPhoto => T("aiNeedPhoto");

    // ----- AI failure kinds -----
    public string AiBudgetExhausted => T("aiBudgetExhausted");
    /// <summary>
    /// AiFailureText also returns AiBudgetExhausted, AiStillRunning and AiTimeout directly.
    /// AiFailedDetail is a template whose {detail} that method fills.
    /// </summary>
    public string AiStillRunning => T("aiStillRunning");
    public string AiTimeout => T("aiTimeout");
    public string AiFailedDetail => T("aiFailedDetail");
    public string AiApplyFailed => T("aiApplyFailed");
    public string AiGenerating => T("aiGenerating");

    /// <summary>
    /// Picks the message by failure kind. Budget, StillRunning and Timeout return fixed text and
    /// ignore detail. Any other kind, including a value with no named member, uses AiFailedDetail
    /// with {detail} filled. A null, empty or whitespace-only detail becomes "—", so the English
    /// result reads "AI could not make the picture: —" instead of ending in a blank.
    /// </summary>
    public string AiFailureText(AiFailure kind, string detail) => kind switch
    {
        AiFailure.Budget       => AiBudgetExhausted,
        AiFailure.StillRunning => AiStillRunning,
        AiFailure.Timeout      => AiTimeout,
        _ => Fill(AiFailedDetail, ("detail", string.IsNullOrWhiteSpace(detail) ? "—" : detail)),
    };

    // ----- item editor hint -----
    public string StopHint => T("stopHint");

    // ----- bulk actions -----
    public string SelectItems => T("selectItems");
    /// <summary>
    /// The bulk templates take {n} for a count. BulkPriced, BulkApplyConfirm and BulkBigWarn also
    /// take {pct}, and BulkOnlyHere takes {loc}. The percent range named in BulkPercentInvalid is
    /// only text; nothing in this class enforces it.
    /// </summary>
    public string SelectCategory => T("selectCategory");
    public string BulkSelected => T("bulkSelected");
    public string BulkPrice => T("bulkPrice");
    public string BulkClose => T("bulkClose");
    public string BulkStopped => T("bulkStopped");
    public string BulkRestored => T("bulkRestored");
    public string BulkPriced => T("bulkPriced");
    public string BulkNothingToStop => T("bulkNothingToStop");
    public string BulkNothingToRestore => T("bulkNothingToRestore");
    public string BulkPriceTitle => T("bulkPriceTitle");
    public string BulkPercentLabel => T("bulkPercentLabel");
    public string BulkPercentInvalid => T("bulkPercentInvalid");
    public string BulkRoundTo => T("bulkRoundTo");
    public string BulkApply => T("bulkApply");
    public string BulkApplyConfirm => T("bulkApplyConfirm");
    public string BulkRefreshing => T("bulkRefreshing");
    public string BulkBigWarn => T("bulkBigWarn");
    public string BulkNothingChanges => T("bulkNothingChanges");
    public string BulkSkippedNoPrice => T("bulkSkippedNoPrice");
    public string BulkMore => T("bulkMore");
    public string BulkOnlyHere => T("bulkOnlyHere");

    // ----- offline queue -----
    public string QueuedToast => T("queuedToast");
    /// <summary>
    /// QueuedBar, QueuedSent and QueuedDiscardConfirm take {n`}`. QueuedDropped takes {names} as
    /// one value, so a list of names has to be joined into a single string before it goes to Fill.
    /// </summary>
    public string QueuedBar => T("queuedBar");
    public string QueuedSend => T("queuedSend");
    public string QueuedDiscard => T("queuedDiscard");
    public string QueuedBadge => T("queuedBadge");
    public string QueuedSent => T("queuedSent");
    public string QueuedStillOffline => T("queuedStillOffline");
    public string QueuedDropped => T("queuedDropped");
    public string QueuedDiscardConfirm => T("queuedDiscardConfirm");

    /// <summary>Replaces each "{key}" placeholder with its value (null becomes empty).</summary>
    public static string Fill(string template, params (string K, object V)[] pairs)
    {
        // Applies the pairs one after another, in the order given. For example, Fill("{old} →
        // {new}", ("old", 10), ("new", 12)) gives "10 → 12". A placeholder with no pair stays in
        // the output as literal "{key}" text, and a pair with no matching placeholder changes
        // nothing.
        var s = template;
        foreach (var (k, v) in pairs)
            s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        // With an empty pairs array, the template comes back unchanged.
        return s;
    }

    /// <summary>
    /// Matches on the lower-cased prefix only. "ru", "RU-ru" and "ru-UA" give Ru, and "ka-GE" gives
    /// Ka. Null, "", "en-US" and "de" give EnLabels. Lower-casing is culture-invariant, so the
    /// choice does not depend on the machine's culture. Any code starting with those two letters
    /// matches, whatever follows.
    /// </summary>
    public static MenuLabels ForLocale(string? code) =>
        (code ?? "").ToLowerInvariant() switch
        {
            var c when c.StartsWith("ru", StringComparison.Ordinal) => Ru,
            var c when c.StartsWith("ka", StringComparison.Ordinal) => Ka,
            _ => EnLabels,
        };

    // ----- keys are the property names in camelCase -----
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stop"] = "Stop", ["restore"] = "Restore", ["onStop"] = "Sold out", ["onSale"] = "On sale",
        ["untilToday"] = "until {time} today", ["untilTomorrow"] = "until tomorrow, {time}",
        ["untilDate"] = "until {date}, {time}", ["untilCancel"] = "until you restore it",
        ["scopeHere"] = "this location", ["scopeEverywhere"] = "all locations", ["alsoStoppedElsewhere"] = "sold out in {n} more",
        ["termTitle"] = "How long is it sold out?", ["termTomorrow"] = "Until tomorrow, 06:00", ["termEndOfDay"] = "Until end of day, 23:59", ["termUntilCancel"] = "Until I restore it",
        ["scopeTitle"] = "Where", ["scopeHereOption"] = "Only here: {loc}", ["scopeEverywhereOption"] = "All locations ({n})", ["scopeEverywhereWarn"] = "Guests of every location will stop seeing it as available.",
        ["restoreNow"] = "Back on sale", ["restoreEverywhere"] = "Back on sale in all locations", ["changeTerm"] = "Term", ["timeZoneNote"] = "Time is the location's: {tz}",
        ["stoppedToast"] = "{name} — sold out", ["restoredToast"] = "{name} — back on sale", ["priceToast"] = "{name}: {old} → {new}", ["undo"] = "Undo",
        ["stopListChip"] = "Sold out", ["restoreAll"] = "Restore all", ["restoreAllConfirm"] = "Put {n} items back on sale?", ["stopListEmpty"] = "Nothing is sold out.",
        ["priceTitle"] = "New price", ["priceNow"] = "Now: {old}", ["priceNoPrice"] = "No price yet", ["priceOnlyHere"] = "Price in {loc} only — other locations keep theirs",
        ["priceInvalid"] = "A number, up to 2 digits after the point", ["priceSame"] = "Same as the current price", ["priceZeroWarn"] = "Price 0 — the item becomes free. Tap again to confirm.",
        ["priceBigWarn"] = "{pct}% against the current price. Check the amount and tap again.", ["priceConfirm"] = "Confirm {new}", ["priceChange"] = "{old} → {new} ({pct}%)",
        ["notSaved"] = "{name}: not saved. Check the connection.",
        ["addMenuItem"] = "Item", ["addMenuCategory"] = "Category", ["clearSearch"] = "Clear search", ["nothingFound"] = "Nothing found for «{q}»",
        ["itemActions"] = "More actions", ["noCategories"] = "Add a category first.", ["collapseAll"] = "Collapse all", ["expandAll"] = "Expand all",
        ["loadFailed"] = "Couldn't load the list. Check the connection.", ["stoppedCount"] = "Sold out: {n}", ["expandCategory"] = "Expand", ["collapseCategory"] = "Collapse",
        ["unsavedTitle"] = "Leave without saving?", ["unsavedBody"] = "Changes to this item will be lost.", ["unsavedStay"] = "Keep editing", ["unsavedDiscard"] = "Discard",
        ["noChanges"] = "No changes", ["nameRequired"] = "Enter a name", ["timeInvalid"] = "Time as HH:MM",
        ["aiNeedPhoto"] = "Add a photo first — AI improves an existing picture.",
        ["aiEnhanceUnavailable"] = "AI photo improvement is not available in this cloud yet — generate a photo from a description below instead.",
        ["aiBudgetExhausted"] = "AI balance is used up — top it up to continue.",
        ["aiStillRunning"] = "The picture is still being drawn — press the button again in a minute to pick it up.",
        ["aiTimeout"] = "The AI did not answer in time — try again.",
        ["aiFailedDetail"] = "AI could not make the picture: {detail}",
        ["aiApplyFailed"] = "Could not save the picture — check the connection and try again.",
        ["aiGenerating"] = "Drawing…",
        ["stopHint"] = "Stop-list is one tap in the list. Here — schedule and happy hour.",
        ["selectItems"] = "Select items", ["selectCategory"] = "Select the whole category", ["bulkSelected"] = "Selected: {n}",
        ["bulkPrice"] = "Price %", ["bulkClose"] = "Cancel selection",
        ["bulkStopped"] = "Sold out: {n} items", ["bulkRestored"] = "Back on sale: {n} items",
        ["bulkPriced"] = "Prices changed: {n} items ({pct}%)",
        ["bulkNothingToStop"] = "All selected items are already sold out.",
        ["bulkNothingToRestore"] = "None of the selected items is sold out.",
        ["bulkPriceTitle"] = "Change the price of {n} items",
        ["bulkPercentLabel"] = "Percent, e.g. 5 or -10",
        ["bulkPercentInvalid"] = "A whole percent from −90 to 300, not zero",
        ["bulkRoundTo"] = "Round to", ["bulkApply"] = "Change {n} prices",
        ["bulkApplyConfirm"] = "Confirm: {pct}% for {n} items",
        ["bulkRefreshing"] = "Checking current prices…",
        ["bulkBigWarn"] = "{pct}% is a big change. Check the list and tap again.",
        ["bulkNothingChanges"] = "No price changes with this percent.",
        ["bulkSkippedNoPrice"] = "Without a price, skipped: {n}",
        ["bulkMore"] = "…and {n} more", ["bulkOnlyHere"] = "Prices of {loc} only",
        ["queuedToast"] = "No connection — the change will be sent when it's back.",
        ["queuedBar"] = "Waiting for connection: {n}", ["queuedSend"] = "Send", ["queuedDiscard"] = "Discard",
        ["queuedBadge"] = "waiting for connection",
        ["queuedSent"] = "Sent after reconnecting: {n}", ["queuedStillOffline"] = "Still no connection — the changes are kept.",
        ["queuedDropped"] = "Not sent — changed elsewhere or too old: {names}",
        ["queuedDiscardConfirm"] = "Discard {n} changes that were not sent?",
    };

    /// <summary>
    /// Russian table. Keys are ordinal and must match the English keys exactly: an entry under a
    /// misspelled key is never read, and its property shows the English text instead. Placeholder
    /// names inside the texts stay in English, because Fill matches them by name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stop"] = "Стоп", ["restore"] = "Вернуть", ["onStop"] = "На стопе", ["onSale"] = "В продаже",
        ["untilToday"] = "сегодня до {time}", ["untilTomorrow"] = "до завтра, {time}",
        ["untilDate"] = "до {date}, {time}", ["untilCancel"] = "пока не вернёте",
        ["scopeHere"] = "эта точка", ["scopeEverywhere"] = "все точки", ["alsoStoppedElsewhere"] = "нет ещё в {n} точках",
        ["termTitle"] = "На сколько снять с продажи?", ["termTomorrow"] = "До завтра, 06:00", ["termEndOfDay"] = "До конца дня, 23:59", ["termUntilCancel"] = "Пока не верну",
        ["scopeTitle"] = "Где", ["scopeHereOption"] = "Только здесь: {loc}", ["scopeEverywhereOption"] = "Во всех точках ({n})", ["scopeEverywhereWarn"] = "Гости всех точек перестанут видеть позицию в наличии.",
        ["restoreNow"] = "Вернуть в продажу", ["restoreEverywhere"] = "Вернуть в продажу во всех точках", ["changeTerm"] = "Срок", ["timeZoneNote"] = "Время — по часам точки: {tz}",
        ["stoppedToast"] = "{name} — на стопе", ["restoredToast"] = "{name} — снова в продаже", ["priceToast"] = "{name}: {old} → {new}", ["undo"] = "Отменить",
        ["stopListChip"] = "Стоп-лист", ["restoreAll"] = "Вернуть все", ["restoreAllConfirm"] = "Вернуть в продажу позиций: {n}?", ["stopListEmpty"] = "На стопе ничего нет.",
        ["priceTitle"] = "Новая цена", ["priceNow"] = "Сейчас: {old}", ["priceNoPrice"] = "Цена не задана", ["priceOnlyHere"] = "Цена только в точке «{loc}» — в остальных своя",
        ["priceInvalid"] = "Число, до 2 знаков после запятой", ["priceSame"] = "Совпадает с текущей ценой", ["priceZeroWarn"] = "Цена 0 — позиция станет бесплатной. Нажмите ещё раз, чтобы подтвердить.",
        ["priceBigWarn"] = "{pct}% к текущей цене. Проверьте сумму и нажмите ещё раз.", ["priceConfirm"] = "Подтвердить {new}", ["priceChange"] = "{old} → {new} ({pct}%)",
        ["notSaved"] = "{name}: не сохранилось. Проверьте связь.",
        ["addMenuItem"] = "Позицию", ["addMenuCategory"] = "Категорию", ["clearSearch"] = "Очистить поиск", ["nothingFound"] = "По запросу «{q}» ничего не найдено",
        ["itemActions"] = "Ещё действия", ["noCategories"] = "Сначала добавьте категорию.", ["collapseAll"] = "Свернуть все", ["expandAll"] = "Развернуть все",
        ["loadFailed"] = "Не удалось загрузить список. Проверьте связь.", ["stoppedCount"] = "На стопе: {n}", ["expandCategory"] = "Развернуть", ["collapseCategory"] = "Свернуть",
        ["unsavedTitle"] = "Выйти без сохранения?", ["unsavedBody"] = "Изменения в карточке будут потеряны.", ["unsavedStay"] = "Остаться", ["unsavedDiscard"] = "Не сохранять",
        ["noChanges"] = "Изменений нет", ["nameRequired"] = "Введите название", ["timeInvalid"] = "Время в формате ЧЧ:ММ",
        ["aiNeedPhoto"] = "Сначала добавьте фото — ИИ улучшает готовый снимок.",
        ["aiEnhanceUnavailable"] = "Улучшение фото ИИ в этом облаке пока недоступно — сгенерируйте фото по описанию ниже.",
        ["aiBudgetExhausted"] = "Баланс ИИ исчерпан — пополните его, чтобы продолжить.",
        ["aiStillRunning"] = "Картинка ещё рисуется — нажмите кнопку ещё раз через минуту, результат подхватится.",
        ["aiTimeout"] = "ИИ не успел ответить — попробуйте ещё раз.",
        ["aiFailedDetail"] = "ИИ не смог сделать картинку: {detail}",
        ["aiApplyFailed"] = "Не удалось сохранить картинку — проверьте связь и попробуйте ещё раз.",
        ["aiGenerating"] = "Рисуем…",
        ["stopHint"] = "Стоп-лист — одним нажатием в списке. Здесь — расписание и «счастливые часы».",
        ["selectItems"] = "Выбрать позиции", ["selectCategory"] = "Выбрать всю категорию", ["bulkSelected"] = "Выбрано: {n}",
        ["bulkPrice"] = "Цена %", ["bulkClose"] = "Снять выбор",
        ["bulkStopped"] = "На стопе: {n} поз.", ["bulkRestored"] = "В продаже: {n} поз.",
        ["bulkPriced"] = "Цены изменены: {n} поз. ({pct}%)",
        ["bulkNothingToStop"] = "Все выбранные позиции уже на стопе.",
        ["bulkNothingToRestore"] = "Среди выбранных нет позиций на стопе.",
        ["bulkPriceTitle"] = "Изменить цену {n} позиций",
        ["bulkPercentLabel"] = "Процент, например 5 или -10",
        ["bulkPercentInvalid"] = "Целый процент от −90 до 300, не ноль",
        ["bulkRoundTo"] = "Округлить до", ["bulkApply"] = "Изменить цены: {n}",
        ["bulkApplyConfirm"] = "Подтвердить: {pct}% для {n} поз.",
        ["bulkRefreshing"] = "Сверяю текущие цены…",
        ["bulkBigWarn"] = "{pct}% — большое изменение. Проверьте список и нажмите ещё раз.",
        ["bulkNothingChanges"] = "С таким процентом ни одна цена не меняется.",
        ["bulkSkippedNoPrice"] = "Без цены, пропущено: {n}",
        ["bulkMore"] = "…и ещё {n}", ["bulkOnlyHere"] = "Только цены точки «{loc}»",
        ["queuedToast"] = "Нет сети — правка уйдёт, когда связь вернётся.",
        ["queuedBar"] = "Ждут сети: {n}", ["queuedSend"] = "Отправить", ["queuedDiscard"] = "Отказаться",
        ["queuedBadge"] = "ждёт сети",
        ["queuedSent"] = "Отправлено после возврата сети: {n}", ["queuedStillOffline"] = "Сети всё ещё нет — правки сохранены.",
        ["queuedDropped"] = "Не отправлено — изменено с другого устройства или устарело: {names}",
        ["queuedDiscardConfirm"] = "Отказаться от неотправленных правок ({n})?",
    };

    /// <summary>
    /// Georgian table, under the same rules as the Russian one: the same keys, and placeholders
    /// spelled as in English. Where text is attached right after a placeholder, as in untilToday,
    /// the filled value ends up joined directly to that text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stop"] = "სტოპი", ["restore"] = "დაბრუნება", ["onStop"] = "სტოპზეა", ["onSale"] = "გაყიდვაშია",
        ["untilToday"] = "დღეს {time}-მდე", ["untilTomorrow"] = "ხვალამდე, {time}",
        ["untilDate"] = "{date}, {time}-მდე", ["untilCancel"] = "სანამ არ დააბრუნებთ",
        ["scopeHere"] = "ეს ობიექტი", ["scopeEverywhere"] = "ყველა ობიექტი", ["alsoStoppedElsewhere"] = "არ არის კიდევ {n} ობიექტში",
        ["termTitle"] = "რამდენი ხნით მოვხსნათ გაყიდვიდან?", ["termTomorrow"] = "ხვალამდე, 06:00", ["termEndOfDay"] = "დღის ბოლომდე, 23:59", ["termUntilCancel"] = "სანამ არ დავაბრუნებ",
        ["scopeTitle"] = "სად", ["scopeHereOption"] = "მხოლოდ აქ: {loc}", ["scopeEverywhereOption"] = "ყველა ობიექტში ({n})", ["scopeEverywhereWarn"] = "ყველა ობიექტის სტუმარი ვეღარ დაინახავს პოზიციას მარაგში.",
        ["restoreNow"] = "გაყიდვაში დაბრუნება", ["restoreEverywhere"] = "ყველა ობიექტში გაყიდვაში დაბრუნება", ["changeTerm"] = "ვადა", ["timeZoneNote"] = "დრო — ობიექტის საათით: {tz}",
        ["stoppedToast"] = "{name} — სტოპზეა", ["restoredToast"] = "{name} — ისევ გაყიდვაშია", ["priceToast"] = "{name}: {old} → {new}", ["undo"] = "გაუქმება",
        ["stopListChip"] = "სტოპ-სია", ["restoreAll"] = "ყველას დაბრუნება", ["restoreAllConfirm"] = "დავაბრუნოთ გაყიდვაში {n} პოზიცია?", ["stopListEmpty"] = "სტოპზე არაფერია.",
        ["priceTitle"] = "ახალი ფასი", ["priceNow"] = "ახლა: {old}", ["priceNoPrice"] = "ფასი არ არის მითითებული", ["priceOnlyHere"] = "ფასი მხოლოდ ობიექტში «{loc}» — დანარჩენებს თავისი აქვთ",
        ["priceInvalid"] = "რიცხვი, მძიმის შემდეგ მაქს. 2 ციფრი", ["priceSame"] = "ემთხვევა მიმდინარე ფასს", ["priceZeroWarn"] = "ფასი 0 — პოზიცია უფასო გახდება. დასადასტურებლად დააჭირეთ კიდევ ერთხელ.",
        ["priceBigWarn"] = "{pct}% მიმდინარე ფასთან. შეამოწმეთ თანხა და დააჭირეთ კიდევ ერთხელ.", ["priceConfirm"] = "დადასტურება {new}", ["priceChange"] = "{old} → {new} ({pct}%)",
        ["notSaved"] = "{name}: არ შეინახა. შეამოწმეთ კავშირი.",
        ["addMenuItem"] = "პოზიცია", ["addMenuCategory"] = "კატეგორია", ["clearSearch"] = "ძიების გასუფთავება", ["nothingFound"] = "«{q}» — ვერაფერი მოიძებნა",
        ["itemActions"] = "სხვა მოქმედებები", ["noCategories"] = "ჯერ დაამატეთ კატეგორია.", ["collapseAll"] = "ყველას აკეცვა", ["expandAll"] = "ყველას გაშლა",
        ["loadFailed"] = "სია ვერ ჩაიტვირთა. შეამოწმეთ კავშირი.", ["stoppedCount"] = "სტოპზეა: {n}", ["expandCategory"] = "გაშლა", ["collapseCategory"] = "აკეცვა",
        ["unsavedTitle"] = "გავიდეთ შენახვის გარეშე?", ["unsavedBody"] = "ბარათის ცვლილებები დაიკარგება.", ["unsavedStay"] = "დარჩენა", ["unsavedDiscard"] = "არ შეინახო",
        ["noChanges"] = "ცვლილებები არ არის", ["nameRequired"] = "შეიყვანეთ სახელი", ["timeInvalid"] = "დრო ფორმატით სს:წწ",
        ["aiNeedPhoto"] = "ჯერ დაამატეთ ფოტო — AI აუმჯობესებს არსებულ სურათს.",
        ["aiEnhanceUnavailable"] = "ფოტოს AI-გაუმჯობესება ამ ღრუბელში ჯერ მიუწვდომელია — ქვემოთ შექმენით ფოტო აღწერით.",
        ["aiBudgetExhausted"] = "AI-ის ბალანსი ამოიწურა — შეავსეთ, რომ გააგრძელოთ.",
        ["aiStillRunning"] = "სურათი ჯერ იხატება — ერთ წუთში ისევ დააჭირეთ ღილაკს, შედეგი აიტვირთება.",
        ["aiTimeout"] = "AI-მ დროულად ვერ უპასუხა — სცადეთ ხელახლა.",
        ["aiFailedDetail"] = "AI-მ სურათი ვერ შექმნა: {detail}",
        ["aiApplyFailed"] = "სურათი ვერ შეინახა — შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
        ["aiGenerating"] = "იხატება…",
        ["stopHint"] = "სტოპ-სია — ერთი შეხებით სიაში. აქ — განრიგი და „ბედნიერი საათები“.",
        ["selectItems"] = "პოზიციების არჩევა", ["selectCategory"] = "მთელი კატეგორიის არჩევა", ["bulkSelected"] = "არჩეულია: {n}",
        ["bulkPrice"] = "ფასი %", ["bulkClose"] = "არჩევის მოხსნა",
        ["bulkStopped"] = "სტოპზეა: {n} პოზ.", ["bulkRestored"] = "გაყიდვაშია: {n} პოზ.",
        ["bulkPriced"] = "ფასები შეიცვალა: {n} პოზ. ({pct}%)",
        ["bulkNothingToStop"] = "ყველა არჩეული პოზიცია უკვე სტოპზეა.",
        ["bulkNothingToRestore"] = "არჩეულებში სტოპზე მყოფი პოზიცია არ არის.",
        ["bulkPriceTitle"] = "{n} პოზიციის ფასის შეცვლა",
        ["bulkPercentLabel"] = "პროცენტი, მაგალითად 5 ან -10",
        ["bulkPercentInvalid"] = "მთელი პროცენტი −90-დან 300-მდე, ნულის გარდა",
        ["bulkRoundTo"] = "დამრგვალება", ["bulkApply"] = "ფასების შეცვლა: {n}",
        ["bulkApplyConfirm"] = "დადასტურება: {pct}% — {n} პოზ.",
        ["bulkRefreshing"] = "მიმდინარე ფასების შემოწმება…",
        ["bulkBigWarn"] = "{pct}% დიდი ცვლილებაა. შეამოწმეთ სია და დააჭირეთ კიდევ ერთხელ.",
        ["bulkNothingChanges"] = "ამ პროცენტით არც ერთი ფასი არ იცვლება.",
        ["bulkSkippedNoPrice"] = "ფასის გარეშე, გამოტოვებულია: {n}",
        ["bulkMore"] = "…და კიდევ {n}", ["bulkOnlyHere"] = "მხოლოდ „{loc}“-ის ფასები",
        ["queuedToast"] = "კავშირი არ არის — ცვლილება გაიგზავნება, როცა აღდგება.",
        ["queuedBar"] = "ელოდება კავშირს: {n}", ["queuedSend"] = "გაგზავნა", ["queuedDiscard"] = "უარყოფა",
        ["queuedBadge"] = "ელოდება კავშირს",
        ["queuedSent"] = "გაიგზავნა კავშირის აღდგენის შემდეგ: {n}", ["queuedStillOffline"] = "კავშირი ჯერ არ არის — ცვლილებები შენახულია.",
        ["queuedDropped"] = "არ გაიგზავნა — შეიცვალა სხვა მოწყობილობიდან ან მოძველდა: {names}",
        ["queuedDiscardConfirm"] = "უარი თქვათ გაუგზავნელ ცვლილებებზე ({n})?",
    };

    /// <summary>
    /// Static field initializers run in textual order, so these three fields must stay below En,
    /// RuTable and KaTable. If moved above them, they would be built with null tables and every
    /// lookup would throw.
    /// </summary>
    internal static readonly MenuLabels EnLabels = new(En);
    /// <summary>
    /// These instances are static and readonly, so they live for the whole program. ForLocale hands
    /// out references to them rather than building new objects.
    /// </summary>
    internal static readonly MenuLabels Ru = new(RuTable);
    internal static readonly MenuLabels Ka = new(KaTable);
}
