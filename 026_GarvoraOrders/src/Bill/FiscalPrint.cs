namespace Garvora.Orders.Bill;

/// <summary>
/// One registered cash-machine device, as the bridge reports it.
/// </summary>
/// <param name="DeviceId">The bridge device id.</param>
/// <param name="BridgeId">The bridge node id the device belongs to.</param>
/// <param name="Name">The cash-desk-side label of the device.</param>
/// <param name="NonFiscalText"><see langword="null"/> when not known yet.</param>
/// <param name="Width">The tape width in characters; <see langword="null"/> when
/// unknown.</param>
/// <param name="Offline">The bridge can't reach the device right now.</param>
public sealed record FiscalKkt(
    string DeviceId,
    string? BridgeId,
    string Name,
    bool? NonFiscalText = null,
    int? Width = null,
    bool Offline = false);

/// <summary>
/// Where a fiscal print action prints: a device id, a bridge id and a display name.
/// Blank values normalize to <c>null</c>; the device id is trimmed.
/// </summary>
public sealed record FiscalPrintTarget
{
    /// <summary>
    /// Record equality compares the stored values, which are already normalized. So targets built
    /// from " 42 " and "42" are equal, and one built from "" equals one built from null.
    /// </summary>
    public FiscalPrintTarget(string? deviceId = null, string? bridgeId = null, string? name = null)
    {
        // Only the device id is trimmed. For example, " 42 " becomes "42", while the bridge id and
        // name keep any surrounding spaces unless they are wholly blank.
        DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        BridgeId = string.IsNullOrWhiteSpace(bridgeId) ? null : bridgeId;
        Name = string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Null means no device was given or it was blank, never an empty or padded string.
    /// </summary>
    public string? DeviceId { get; }
    public string? BridgeId { get; }
    public string? Name { get; }
}

/// <summary>
/// Every user-visible string of printing on the fiscal register, in the POS locale's
/// language, with English as the fallback.
/// </summary>
public sealed record FiscalPrintTexts
{
    /// <summary>
    /// The option label for printing on the fiscal register.
    /// </summary>
    public string Option { get; init; } = "🧾 Fiscal register (KKT)";

    /// <summary>
    /// Each registered device's own option label, "{name}" substituted with its
    /// <see cref="FiscalKkt.Name"/>.
    /// </summary>
    public string OptionDevice { get; init; } = "🧾 {name}";

    /// <summary>
    /// Explains how a document is printed on the fiscal register.
    /// </summary>
    public string Hint { get; init; } =
        "Printed on the fiscal register as a service document with the stamp «NOT A FISCAL DOCUMENT»: text only, in the register’s line width.";

    /// <summary>
    /// Tells that older POS versions print the document on the regular printer.
    /// </summary>
    public string OldPos { get; init; } =
        "Older POS versions print this document on the regular printer.";

    /// <summary>
    /// Shown when no fiscal register is found at this POS's bridge.
    /// </summary>
    public string NoKktHere { get; init; } =
        "No fiscal register found at this POS’s bridge — the document will not print until one is connected.";

    /// <summary>
    /// The note on the tape preview.
    /// </summary>
    public string PreviewNote { get; init; } = "Fiscal register tape: text only, pictures are not printed, QR codes are printed as text.";

    /// <summary>
    /// The failure reason when the bridge is too old to print on the fiscal register.
    /// </summary>
    public string ReasonBridgeOld { get; init; } =
        "Update Garvora Bridge: this version cannot print documents on the fiscal register. Choose a regular printer for the document or update the bridge.";

    /// <summary>
    /// The failure reason when the bridge has no fiscal register.
    /// </summary>
    public string ReasonNoKkt { get; init; } =
        "No fiscal register at the bridge — connect it in Hardware or choose another printer for the document.";

    /// <summary>
    /// The failure reason when the fiscal register cannot print plain text.
    /// </summary>
    public string ReasonNoText { get; init; } =
        "This fiscal register cannot print plain text — choose a regular printer for the document.";

    /// <summary>
    /// The failure reason when the fiscal register is busy.
    /// </summary>
    public string ReasonBusy { get; init; } =
        "The fiscal register is busy (a receipt is open or the journal is being read) — finish it and print again.";

    /// <summary>
    /// The failure reason when the document is not printed on the fiscal register.
    /// </summary>
    public string ReasonNotAllowed { get; init; } =
        "This document is not printed on the fiscal register.";

    // --- per-locale catalog: English is the fallback, ru/ka stand alone, ---
    // --- further locales live in FiscalPrintTextsLocales. ---

    /// <summary>
    /// The option label of one device, its name substituted into <see cref="OptionDevice"/>.
    /// </summary>
    public string Device(string name) =>
        OptionDevice.Replace("{name}", name, StringComparison.Ordinal);

    /// <summary>
    /// The bare language of a POS locale tag: lower-cased primary subtag, with the
    /// locale-alias table collapsing <c>ge</c>/<c>ab</c>/<c>nb</c>/<c>nn</c> onto the
    /// catalogs that exist.
    /// </summary>
    public static string Base(string? locale)
    {
        // A null locale counts as English. A whitespace-only one trims to "" and reaches English
        // through the empty arm below.
        var tag = (locale ?? "en").Trim().ToLowerInvariant();
        var dash = tag.IndexOfAny(['-', '_']);
        // The cut happens only when the separator is past the first character. For example,
        // "ru-RU" and "ka_GE" become "ru" and "ka", but "-ru" stays whole, matches no catalog and
        // ends in English.
        if (dash > 0) tag = tag[..dash];
        // Aliases are applied after the cut, so "GE-x" becomes "ge" and then "ka". Tags with no
        // catalog pass through unchanged and are resolved by Of.
        return tag switch
        {
            "ge" => "ka",
            "ab" => "ru",
            "nb" or "nn" => "no",
            "" => "en",
            _ => tag
        };
    }

    /// <summary>
    /// The strings for a locale — its primary-subtag catalog (aliases applied), English
    /// when the locale has none.
    /// </summary>
    public static FiscalPrintTexts Of(string? locale)
    {
        // A table row is used only when it holds exactly ten strings, mapped by position from
        // Option to ReasonNotAllowed. A row of any other length falls back to English rather than
        // mismatching fields. OptionDevice is never set in any branch, so every locale keeps the
        // "🧾 {name}" template.
        return Base(locale) switch
        {
            "ru" => new FiscalPrintTexts
            {
                Option = "🧾 Фискальная касса (ККТ)",
                Hint = "Печатается на ККТ служебным документом со штампом «НЕ ФИСКАЛЬНЫЙ ДОКУМЕНТ»: только текст, по ширине ленты аппарата.",
                OldPos = "Кассы старых версий печатают этот документ на обычном принтере.",
                NoKktHere = "У моста этой кассы нет ККТ — документ не напечатается, пока её не подключат.",
                PreviewNote = "Лента ККТ: только текст, картинки не печатаются, QR — текстом.",
                ReasonBridgeOld = "Обновите Garvora Bridge: эта версия не печатает документы на ККТ. Выберите для документа обычный принтер или обновите мост.",
                ReasonNoKkt = "У моста нет ККТ — подключите её в «Оборудовании» или выберите для документа другой принтер.",
                ReasonNoText = "Эта ККТ не умеет печатать текст — выберите для документа обычный принтер.",
                ReasonBusy = "ККТ занята (открыт чек или читается журнал) — завершите и напечатайте снова.",
                ReasonNotAllowed = "Этот документ на ККТ не печатается.",
            },
            "ka" => new FiscalPrintTexts
            {
                Option = "🧾 ფისკალური აპარატი",
                Hint = "იბეჭდება ფისკალურ აპარატზე სამსახურებრივ დოკუმენტად შტამპით «არაფისკალური დოკუმენტი»: მხოლოდ ტექსტი, აპარატის ლენტის სიგანით.",
                OldPos = "ძველი ვერსიის სალაროები ამ დოკუმენტს ჩვეულებრივ პრინტერზე ბეჭდავენ.",
                NoKktHere = "ამ სალაროს ხიდთან ფისკალური აპარატი ვერ მოიძებნა — დოკუმენტი არ დაიბეჭდება, სანამ მას არ მიაერთებენ.",
                PreviewNote = "ფისკალური აპარატის ლენტი: მხოლოდ ტექსტი, სურათები არ იბეჭდება, QR — ტექსტად.",
                ReasonBridgeOld = "განაახლეთ Garvora Bridge: ეს ვერსია ფისკალურ აპარატზე დოკუმენტებს ვერ ბეჭდავს. აირჩიეთ ჩვეულებრივი პრინტერი ან განაახლეთ ხიდი.",
                ReasonNoKkt = "ხიდთან ფისკალური აპარატი არ არის — მიაერთეთ „აღჭურვილობაში“ ან აირჩიეთ სხვა პრინტერი.",
                ReasonNoText = "ეს ფისკალური აპარატი ტექსტს ვერ ბეჭდავს — აირჩიეთ ჩვეულებრივი პრინტერი.",
                ReasonBusy = "ფისკალური აპარატი დაკავებულია (ღიაა ჩეკი ან იკითხება ჟურნალი) — დაასრულეთ და ხელახლა დაბეჭდეთ.",
                ReasonNotAllowed = "ეს დოკუმენტი ფისკალურ აპარატზე არ იბეჭდება.",
            },
            var other when FiscalPrintTextsLocales.Rows.TryGetValue(other, out var row)
                && row.Length == 10 =>
                new FiscalPrintTexts
                {
                    Option = row[0], Hint = row[1], OldPos = row[2], NoKktHere = row[3],
                    PreviewNote = row[4], ReasonBridgeOld = row[5], ReasonNoKkt = row[6],
                    ReasonNoText = row[7], ReasonBusy = row[8], ReasonNotAllowed = row[9],
                },
            _ => En,
        };
    }

    /// <summary>English — the fallback.</summary>
    public static readonly FiscalPrintTexts En = new();
}
