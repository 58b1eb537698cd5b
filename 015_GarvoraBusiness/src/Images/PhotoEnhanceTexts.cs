using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvora.Business.PhotoEnhance;

namespace Garvora.Business.Images;

/// <summary>The window’s own wording over the contract’s catalogue — the two halves
/// can never drift, because the text lives once and the ids live once.</summary>
public static class PhotoEnhanceTexts
{
    /// <summary>Every line the window shows, for a locale we ship.</summary>
    public static PhotoEnhanceStrings ForLocale(string locale) => Lang(locale) switch
    {
        "en" => En,
        "ru" => Ru,
        var language => PhotoEnhanceLocales.Get(language),
    };

    /// <summary>The language only: <c>en-US</c> → <c>en</c>, <c>Ru</c> → <c>ru</c>.
    /// Legacy codes map to their current ones.</summary>
    public static string Lang(string locale) =>
        (locale ?? "").ToLowerInvariant().Replace('_', '-').Split('-')[0] switch
        {
            "nb" or "nn" => "no",
            "ge" => "ka",
            "iw" => "he",
            "in" => "id",
            var known => known,
        };

    /// <summary>Replaces <c>{name}</c> placeholders. Plain text replacement, not
    /// <c>string.Format</c> — a price can legitimately contain a brace, and a
    /// format error must never crash a window over a wrong string.</summary>
    public static string Fill(string template, params (string Name, string Value)[] values)
    {
        // Pairs apply in order. A value that itself contains {other} is filled by a later pair
        // with that name.
        var result = template;
        // Names match ordinally and case-sensitively. A placeholder with no pair stays in the text
        // as written.
        foreach (var (name, value) in values)
            result = result.Replace("{" + name + "}", value, StringComparison.Ordinal);
        // With no pairs, the template comes back unchanged.
        return result;
    }

    /// <summary>The template with its <c>· {price}</c> tail removed, so a line never
    /// promises a price that was not sent.</summary>
    public static string DropPrice(string template) =>
        Regex.Replace(template, @"\s*·\s*\{price\}", "");

    // ---- English (the source) -------------------------------------------------

    public static readonly PhotoEnhanceStrings En = new(
        "Enhance photo", "In the photo",
        "AI balance: {amount}",
        "History", "No versions yet",
        "Show more", "More", "Less",
        "Background", "Keep", "Add a wish",
        "What else to change",
        "In your own words, any language. The subject stays the same. Up to 300 characters.",
        "Rotate", "As shot", "Reset",
        "Show original",
        "Hold the photo or the Space key to see the original",
        "Before", "After", "Original",
        "Version {n}", "in the card", "new", "old", "failed",
        "≈ {price} · only for a ready photo",
        "Calculating the price…",
        "Free · {left} of {total} left today",
        "free", "Charged {price}",
        "Ready version · applying is free",
        "Crop and rotation are free",
        "Done: {ops}",
        "How did it turn out?", "Good", "Bad",
        "What is wrong?", "Thank you — that helps",
        "In the queue", "Processing", "Saving",
        "{time} so far",
        "Photo applied", "Undo",
        "The presentation may change a little. Compare with the original before applying.",
        "The people in the photo agreed to its processing",
        "The crop or rotation is not saved. Close anyway?",
        "Close", "Stay", "Details",
        "Model: {model}",
        "Loading…", "Starting…",
        "What to do", "✨ Enhance · {price}", "Enhancing…",
        "Photo ready · View", "Couldn't enhance. Nothing was charged",
        "Save the item first — then the photo can be enhanced",
        "Canceled · nothing was charged",
        "Top up the AI balance in the web account");

    /// <summary>
    /// The arguments are positional, in the order of PhotoEnhanceStrings. They must stay in the same
    /// order as in En, or the words land in the wrong fields.
    /// </summary>
    public static readonly PhotoEnhanceStrings Ru = new(
        "Улучшить фото", "На фото",
        "Баланс ИИ: {amount}",
        "История", "Версий пока нет",
        "Показать ещё", "Ещё", "Свернуть",
        "Фон", "Свой", "Уточнить пожелание",
        "Что ещё изменить",
        "Своими словами, на любом языке. Предмет останется прежним. До 300 символов.",
        "Повернуть", "Как снято", "Сбросить",
        "Показать исходник",
        "Удерживайте фото или «Пробел» — показать исходник",
        "До", "После", "Исходник",
        "Версия {n}", "в карточке", "новая", "старая", "ошибка",
        "≈ {price} · только за готовое",
        "Считаем цену…",
        "Бесплатно · осталось {left} из {total} на сегодня",
        "бесплатно", "Списано {price}",
        "Готовая версия · применить бесплатно",
        "Кадр и поворот — бесплатно",
        "Готово: {ops}",
        "Как получилось?", "Хорошо", "Плохо",
        "Что не так?", "Спасибо — это поможет",
        "В очереди", "Обрабатываем", "Сохраняем",
        "Прошло {time}",
        "Фото применено", "Отменить",
        "Подача может немного измениться — сравните с исходником перед применением.",
        "Люди на фото согласны на его обработку",
        "Кадр или поворот не сохранены. Закрыть?",
        "Закрыть", "Остаться", "Сведения",
        "Модель: {model}",
        "Загружаем…", "Запускаем…",
        "Что сделать", "✨ Улучшить · {price}", "Улучшаем…",
        "Фото готово · Посмотреть", "Не удалось улучшить. Деньги не списаны",
        "Сохраните позицию — после этого фото можно улучшить",
        "Отменено · деньги не списаны",
        "Пополните баланс ИИ в веб-кабинете");
}

/// <summary>Names and money, one place. Every label the window shows for an id (a
/// chip, an error, a feedback reason, the done line) resolves here, so the window
/// never keeps a local copy of the id lists.</summary>
public static class PhotoEnhanceLabels
{
    /// <summary>An operation's label; the bare id only when the contract itself does
    /// not know it.</summary>
    public static string Op(string id, string locale) =>
        PhotoEnhanceContractData.Operation(id)?.Label.Pick(PhotoEnhanceTexts.Lang(locale)) ?? id;

    /// <summary>A background kind's label.</summary>
    public static string Kind(string id, string locale) =>
        PhotoEnhanceContractData.Kind(id)?.Label.Pick(PhotoEnhanceTexts.Lang(locale)) ?? id;

    /// <summary>
    /// An id the contract has no label for comes back as the bare id.
    /// </summary>
    public static string Action(string id, string locale) =>
        PhotoEnhanceContractData.ActionLabels.TryGetValue(id, out var label)
            ? label.Pick(PhotoEnhanceTexts.Lang(locale)) : id;

    /// <summary>A window state's caption — the same words the history line prints.</summary>
    public static string State(string id, string locale) =>
        PhotoEnhanceContractData.WindowState(id)?.Text.Pick(PhotoEnhanceTexts.Lang(locale)) ?? "";

    /// <summary>An error's one plain-language reason; <c>null</c> only when the contract
    /// itself does not know the code — a caller then falls back to its own copy.</summary>
    public static string? Error(string code, string locale) =>
        PhotoEnhanceContractData.Error(code)?.Message.Pick(PhotoEnhanceTexts.Lang(locale));

    /// <summary>A down-quality reason's label; the bare id when unknown.</summary>
    public static string Reason(string id, string locale) =>
        PhotoEnhanceContractData.DownReasons.FirstOrDefault(r => r.Id == id)
            ?.Label.Pick(PhotoEnhanceTexts.Lang(locale)) ?? id;

    /// <summary>A job stage's caption for the strings a locale carries.</summary>
    public static string JobStage(string stage, PhotoEnhanceStrings s) => stage switch
    {
        "queued" => s.StageQueued,
        "saving" => s.StageSaving,
        _ => s.StageProcessing,
    };
}

/// <summary>
/// A money amount in the two carriers a charge has — integer micro-USD with an
/// optional converted settlement, and the wallet's fixed-point carrier — shaped for
/// the ONE shape every line uses: a calm main value, and the exact figure behind it
/// on hover. Pure: the app shows what this gives.
/// </summary>
public sealed record PhotoEnhanceMoneyText(
    /// <summary>The figure to show first: the settlement currency when there is one,
    /// otherwise dollars. Never empty for a real amount.</summary>
    string Main,
    /// <summary><c>$1.23</c> when the settlement currency is something else — the
    /// exact figure. <c>null</c> when the account is in USD too, where the Main line
    /// already says it.</summary>
    string? Usd,
    /// <summary>The hover line: both amounts, e.g. <c>₽110 ($1.23)</c>, or just the
    /// dollars when there is no conversion.</summary>
    string Full);

/// <summary>
/// Turns the contract's money into the text every window shows. Two carriers exist on
/// purpose — a ledger charge carries micro-USD plus an optional settlement, and the
/// wallet's fixed-point balance carries minor units + exponent — and this is
/// the single place both are rendered, so two lines that show the same money can
/// never disagree.
///
/// USD ONLY when there is no converted figure: an account whose reference currency IS
/// USD sees <c>$1.23</c>, never <c>$1.23 ($1.23)</c>.
/// </summary>
public static class PhotoEnhanceMoneyFormat
{
    /// <summary>
    /// A null value records that no symbol is known for that code.
    /// </summary>
    private static readonly Dictionary<string, string?> Symbols = new();

    /// <summary>Micro-USD → <c>$1.23</c>. One sub-cent amount keeps its cent digit —
    /// a small per-op price must never read as the free <c>$0.00</c>; everything else
    /// whole cents. The exact figure always travels on hover.</summary>
    public static string Usd(long usdMicros)
    {
        // Dividing by a decimal keeps the value exact. For example, 1_230_000 micros is 1.23 and
        // prints as $1.23, and 5_000 micros is 0.005 and prints as $0.005.
        var dollars = usdMicros / 1_000_000m;
        // A genuinely small per-operation price keeps an extra digit, so it does
        // not read as the free $0.00. Everything else rounds to whole cents.
        var fmt = usdMicros is >= 1 and < 10_000 ? "#,0.00#" : "#,0.00";
        // The invariant culture is used on purpose, so the dollar figure always has a period
        // decimal and comma grouping whatever the account's locale.
        return "$" + dollars.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A ledger money value into the ONE shape both lines render.</summary>
    public static PhotoEnhanceMoneyText? Format(PhotoEnhanceMoney? m, string locale)
    {
        if (m is null) return null;
        // Dollars are formatted up front because both the USD-only shape and the converted shape
        // carry them.
        var usd = Usd(m.UsdMicros);
        var c = m.Display;
        // Only the exact upper-case code USD takes this path. A missing or blank currency also
        // shows dollars alone, with Usd left null.
        if (c is null || string.IsNullOrWhiteSpace(c.Currency) || c.Currency == "USD")
            return new PhotoEnhanceMoneyText(usd, null, usd);

        // The clamp keeps the divisor within 10^0..10^6, which stays exact as a decimal, and it
        // also caps the '#' digits in the format below.
        var exponent = Math.Clamp(c.Exponent, 0, 6);
        // For example, AmountMinor 11000 with exponent 2 gives 110.00.
        var value = (decimal)c.AmountMinor / (decimal)Math.Pow(10, exponent);
        // The full locale is passed here rather than Lang(locale), because the region part (ru-RU,
        // de-DE) decides the layout.
        var main = Currency(value, c.Currency, exponent, locale);
        // The hover line puts the converted figure first and the exact dollars after it, e.g. ₽110
        // ($1.23).
        return new PhotoEnhanceMoneyText(main, usd, $"{main} ({usd})");
    }

    /// <summary>
    /// Amount + ISO currency code in the locale's own layout and the currency's own
    /// symbol — ₽110, €12.90, 1,80 ₽, ¥500 — through .NET's <c>CurrencyPositivePattern</c>,
    /// which already encodes each culture's symbol side and spacing. A code
    /// .NET does not know stays numeric (<c>12,50 PHP</c>, never a wrong symbol); the
    /// negative pattern is not consulted — amounts here are never negative. The
    /// symbol is unaffected by the locale, so a Russian account still shows ₽ and a
    /// German one still shows €.
    /// </summary>
    internal static string Currency(decimal amount, string code, int exponent, string locale)
    {
        System.Globalization.CultureInfo culture;
        // An empty locale is read as "en". A name .NET rejects falls back to the invariant culture
        // rather than failing the line.
        try { culture = System.Globalization.CultureInfo.GetCultureInfo(
            string.IsNullOrWhiteSpace(locale) ? "en" : locale); }
        catch (System.Globalization.CultureNotFoundException) { culture = System.Globalization.CultureInfo.InvariantCulture; }

        var nf = culture.NumberFormat;
        // Each '#' shows a fraction digit only when it is significant, so 110.00 prints as 110 and
        // exponent 0 prints whole units only. Separators come from the culture.
        var number = amount.ToString(exponent > 0 ? "#,0." + new string('#', exponent) : "#,0", nf);
        var symbol = SymbolOf(code);
        // A code with no known symbol stays readable as the number, a space and the code, e.g.
        // 12.5 PHP.
        if (symbol is null) return $"{number} {code}";

        // The culture's pattern decides the side; where it asks for a space, a plain
        // space separates the symbol from the figure.
        switch (nf.CurrencyPositivePattern)
        {
            case 0: return symbol + number;       // symbol-amount, no space
            case 1: return number + symbol;       // amount-symbol
            case 2: return symbol + " " + number; // symbol-space-amount
            // This branch covers pattern 3 and any other value.
            default: return number + " " + symbol;// amount-space-symbol
        }
    }

    private static string? SymbolOf(string code)
    {
        // Symbols is a plain Dictionary shared by every caller. The whole search runs under this
        // lock, so concurrent first lookups wait for each other.
        lock (Symbols)
        {
            // A cached null counts as a hit too. A code that found no symbol is not searched
            // again.
            if (Symbols.TryGetValue(code, out var known)) return known;
            string? symbol = null;
            try
            {
                // Scanning every specific culture is costly, which is why each result is cached.
                foreach (var culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
                {
                    System.Globalization.RegionInfo region;
                    // A culture name that yields no region is skipped instead of ending the
                    // search.
                    try { region = new System.Globalization.RegionInfo(culture.Name); }
                    catch (ArgumentException) { continue; }
                    // The currency's home region (its code starts the currency code, as
                    // RU does RUB) gives the symbol and ends the search; otherwise the
                    // last region that uses the code does.
                    if (region.ISOCurrencySymbol != code) continue;
                    symbol = region.CurrencySymbol;
                    // Only a two-letter region name can end the search. An empty name would match
                    // every code through StartsWith.
                    if (region.TwoLetterISORegionName.Length == 2 && code.StartsWith(region.TwoLetterISORegionName, StringComparison.Ordinal)) break;
                }
            }
            catch (Exception e) when (e is System.Globalization.CultureNotFoundException or ArgumentException) { symbol = null; }
            // The result is stored even when it is null or the scan threw, so a failing code costs
            // one scan only.
            Symbols[code] = symbol;
            return symbol;
        }
    }

    /// <summary>The elapsed time of a job, <c>m:ss</c>, from its creation time and the
    /// backend's clock, so the window shows the same figure as the web account.</summary>
    public static string Elapsed(string fromIso, long nowMs)
    {
        var seconds = 0L;
        // An unparseable time shows 0:00. Max keeps a creation time ahead of the backend clock
        // from going negative.
        if (PhotoEnhanceWire.EpochMs(fromIso) is long from) seconds = Math.Max(0, (nowMs - from) / 1000);
        // Minutes are not wrapped into hours. 125 s gives 2:05 and 3700 s gives 61:40.
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
