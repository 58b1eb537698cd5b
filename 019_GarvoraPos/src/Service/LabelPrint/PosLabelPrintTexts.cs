/*
 * Provides every caption of a label-printing dialog as one immutable record. English defaults come
 * from property initializers, and each language block in a static dictionary is an object
 * initializer that overrides only the keys it translates. ForLocale reduces a tag to its lowercase
 * primary subtag, remaps three legacy codes, looks that key up, and returns the shared English
 * instance on any miss, so callers get a non-null shared object. Fill is a separate ordinal helper
 * that replaces a {name} placeholder; no string shown here contains braces. En must be initialized
 * before the dictionary, which stores it under "en".
 */
namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Localized strings for the POS label-print dialog. <see cref="ForLocale"/> selects the text block
/// matching the language tag; unknown languages fall back to English, and keys a language leaves
/// unset keep their English default. Technical tokens (symbology names, "mm", "°C") stay
/// untranslated.
/// </summary>
public sealed record PosLabelPrintTexts
{
    /// <summary>
    /// Every language block sets this caption. The English "Print labels" therefore appears only
    /// through the "en" entry or a miss in ForLocale, such as "nn-NO" (not remapped) or an empty
    /// tag. Like every property here the accessor is init-only, so it can be set only in an object
    /// initializer or a with-expression. Assigning to the shared instance ForLocale returns does
    /// not compile. A caller that needs a different caption builds a copy, e.g. ForLocale("de")
    /// with { PrintLabels = "x" }, which leaves the cached German instance unchanged.
    /// </summary>
    public string PrintLabels { get; init; } = "Print labels";
    /// <summary>
    /// Every block sets this caption. The default and all translations end in three ASCII full
    /// stops rather than a single ellipsis character; the storage captions further down do use "…".
    /// Code that trims or measures this text should not assume one visible glyph for the dots.
    /// Because records compare by value, two instances whose every caption matches compare equal.
    /// ForLocale("nb") and ForLocale("no-NO") go further and return the same reference, since both
    /// resolve to the "no" entry.
    /// </summary>
    public string Loading { get; init; } = "Loading...";
    /// <summary>
    /// Every block sets this caption, so only English-resolved instances show "Preview". The value
    /// is a bare noun with no placeholder, so passing it to Fill returns it unchanged whatever name
    /// is supplied. Blocks differ in length: the Ukrainian entry is a three-word phrase where
    /// English uses one word. Any layout that places this caption beside others has to allow for
    /// the longer variants.
    /// </summary>
    public string Preview { get; init; } = "Preview";
    /// <summary>
    /// Unit caption for millimetre values. It is set only by the ab, ar, bg, bn, fa, he, hi, hy,
    /// ka, kk, mk, ru, th, uk, ur and zh blocks. Every other language, including de, fr, es and ja,
    /// keeps the default "mm". The Width and Height captions carry no unit of their own, so a
    /// German dialog pairs "Breite" with this untranslated "mm". The Hebrew value embeds an escaped
    /// double quote inside the abbreviation, so it is not plain letters.
    /// </summary>
    public string Mm { get; init; } = "mm";
    /// <summary>
    /// Every block sets this count noun. It is lowercase in English and in most blocks, and no
    /// value holds a number or a {count} placeholder. Any figure shown with it has to be joined to
    /// it outside this record; Fill has nothing to replace here. The Chinese value already includes
    /// a measure word before the noun, so the grammar differs from a bare plural.
    /// </summary>
    public string LabelsCount { get; init; } = "labels";
    /// <summary>
    /// Every block sets this note, and it is the longest caption in each block. All versions keep
    /// the same two-part shape, a statement and an advice clause joined by an em dash, with the
    /// Chinese and Japanese versions using their own punctuation. The text is prose only: it holds
    /// no placeholder and no control characters. Apart from the Persian block's zero-width joiners
    /// shown as escapes, nothing in it would alter a layout beyond its length.
    /// </summary>
    public string ThermalAsciiNote { get; init; } = "Thermal printer prints barcodes and Latin/digits reliably; non-Latin text is omitted — use office/PDF for localized text.";
    /// <summary>
    /// Heading for the choice among the three template captions that follow. Every block sets it,
    /// as every block also sets TplWarehouse, TplPrice and TplShelf. A template selector built from
    /// these four keys therefore never mixes English with the local language.
    /// </summary>
    public string LabelTemplate { get; init; } = "Label type";
    /// <summary>
    /// Every block sets this template caption. In the de, it, pl, fa and vi blocks it carries
    /// exactly the same text as FieldStorage ("Lager", "Magazzino", "Magazyn", "انبار", "Kho"). In
    /// those languages two different controls would show identical captions, so a test that looks
    /// up a control by its caption text can match the wrong one.
    /// </summary>
    public string TplWarehouse { get; init; } = "Warehouse";
    /// <summary>
    /// Every block sets this caption. In the English default it is "Price tag", while the Warehouse
    /// template caption is one word. Lengths vary across blocks, e.g. the Spanish value runs to
    /// four words, so controls laid out side by side need room for the longest block in use.
    /// </summary>
    public string TplPrice { get; init; } = "Price tag";
    /// <summary>
    /// Every block sets this caption. The ru, hy and ka blocks give short forms here and for
    /// TplWarehouse, while most other blocks repeat their word for "label" or "tag" in each
    /// template caption. Matching a template by searching for a shared word such as "tag" therefore
    /// works in English but not in every language.
    /// </summary>
    public string TplShelf { get; init; } = "Shelf tag";
    /// <summary>
    /// Section caption for choosing where labels go. The da, id, it, ms and mt blocks leave it
    /// unset, so those languages show the English "Output". The hint text and both choice captions
    /// are translated in those same blocks, apart from OutputSheet in da, so the English word sits
    /// beside localized text there.
    /// </summary>
    public string LabelOutput { get; init; } = "Output";
    /// <summary>
    /// Every block sets this longer explanatory hint. It describes the same two choices that
    /// OutputSheet and OutputThermal name, so the three keys are meant to stay consistent. Changing
    /// the wording of one choice without updating this hint would leave the dialog describing an
    /// option by a different name in every language.
    /// </summary>
    public string LabelOutputHint { get; init; } = "Office sheet/PDF or thermal label printer";
    /// <summary>
    /// Caption for the sheet/PDF choice. The da, el, hu, nl, no, ro and sv blocks leave it unset
    /// and show "Office / PDF". Every block that does set it keeps the Latin "PDF" with spaced
    /// slashes. Splitting this caption on " / " yields two parts in every language, though only the
    /// English default is guaranteed to read "Office".
    /// </summary>
    public string OutputSheet { get; init; } = "Office / PDF";
    /// <summary>
    /// Every block sets the thermal choice caption, including the blocks that leave OutputSheet
    /// unset. In da, el, hu, nl, no, ro and sv the thermal option is therefore localized while its
    /// sheet/PDF sibling stays English.
    /// </summary>
    public string OutputThermal { get; init; } = "Thermal";
    /// <summary>
    /// Every block sets this heading for the two dimension fields below. It is a plain noun phrase
    /// with no unit; the unit is the separate Mm caption, whose coverage is much narrower. The
    /// heading can thus be localized while the unit beside the fields stays "mm".
    /// </summary>
    public string LabelSize { get; init; } = "Label size";
    /// <summary>
    /// Every block sets this caption. It is a bare noun without unit or placeholder; the only unit
    /// caption in the record is Mm. Unit and number have to be placed next to this text rather than
    /// filled into it.
    /// </summary>
    public string Width { get; init; } = "Width";
    /// <summary>
    /// Every block sets this caption, with the same shape as Width. The two keys are always set
    /// together in every shown block, so a dialog never shows one dimension in English and the
    /// other in the local language.
    /// </summary>
    public string Height { get; init; } = "Height";
    /// <summary>
    /// Every block sets this heading for the page, column, row, margin and gutter captions. Those
    /// five are not covered everywhere: PageSize is missing from fr, and Margins and Gutter from
    /// id. Under a localized heading the French page caption and two Indonesian captions fall back
    /// to English.
    /// </summary>
    public string SheetLayout { get; init; } = "Sheet layout";
    /// <summary>
    /// Page caption. Only the fr block leaves it unset, so French resolves to the English "Page",
    /// which is also spelled the same in French. Every other block, including th with a longer
    /// "page size" phrase, supplies its own word.
    /// </summary>
    public string PageSize { get; init; } = "Page";
    /// <summary>
    /// Every block sets this caption. The ru value is a genitive plural and reads as a count ("of
    /// columns"), unlike the nominative plurals used by most blocks. Code that builds a phrase
    /// around this caption cannot assume one grammatical form across languages.
    /// </summary>
    public string Columns { get; init; } = "Columns";
    /// <summary>
    /// Every block sets this caption, and its ru value has the same genitive form as Columns. The
    /// pair is consistently present together in all blocks, so a grid-size editor is fully
    /// localized whenever the language resolves.
    /// </summary>
    public string Rows { get; init; } = "Rows";
    /// <summary>
    /// The default reads "Margin" in the singular despite the plural key name, and most blocks also
    /// use a singular noun. Only the id block leaves it unset and shows the English word. Do not
    /// assume one caption per page side from the key name; the record offers a single caption for
    /// all margins.
    /// </summary>
    public string Margins { get; init; } = "Margin";
    /// <summary>
    /// Caption for the spacing between labels on a sheet. Only the id block leaves it unset,
    /// together with Margins, so Indonesian shows both spacing captions in English while PageSize,
    /// Columns and Rows are translated.
    /// </summary>
    public string Gutter { get; init; } = "Gutter";
    /// <summary>
    /// Every block sets this heading for the list of Field* captions below. Coverage of those
    /// fields is uneven: FieldName is missing in de, FieldBarcode in de, el, id, mt and nl, and
    /// FieldUnit in id and ms. A localized heading can thus head a list with one or two English
    /// entries.
    /// </summary>
    public string FieldsSection { get; init; } = "Show on label";
    /// <summary>
    /// Caption for the product name field. Only the de block leaves it unset, so German shows the
    /// English "Name", which happens to be spelled the same in German. Every other block translates
    /// it.
    /// </summary>
    public string FieldName { get; init; } = "Name";
    /// <summary>
    /// Every block sets the price field caption. In the English default it is the same word as the
    /// standalone field name would suggest; some blocks (for example ab) use a different word here
    /// than a literal "price" might be expected to take, but the record simply holds whatever each
    /// block provides.
    /// </summary>
    public string FieldPrice { get; init; } = "Price";
    /// <summary>
    /// Barcode field caption. The de, el, id, mt and nl blocks leave it unset and show "Barcode",
    /// while their FieldBarcodeText and Symbology captions are translated. In those languages the
    /// barcode toggle is the only one of the three barcode-related captions in English.
    /// </summary>
    public string FieldBarcode { get; init; } = "Barcode";
    /// <summary>
    /// Every block sets this caption for the human-readable digits printed under a barcode. It is a
    /// separate toggle from FieldBarcode, and in the five blocks where FieldBarcode falls back to
    /// English this one is still localized.
    /// </summary>
    public string FieldBarcodeText { get; init; } = "Barcode digits";
    /// <summary>
    /// Every block sets this caption, and all keep the Latin letters "QR" except the th and ur
    /// blocks, which spell the term in their own scripts. A search for the substring "QR" across
    /// resolved captions will miss those two languages.
    /// </summary>
    public string FieldQr { get; init; } = "QR code";
    /// <summary>
    /// Unit field caption. The id and ms blocks leave it unset and show "Unit". Both blocks also
    /// leave every Unit* abbreviation unset except ms's UnitPcs, so their unit captions are largely
    /// English.
    /// </summary>
    public string FieldUnit { get; init; } = "Unit";
    /// <summary>
    /// Every block sets this caption. The hi, hy, ka, ru and tr blocks use a word meaning "group"
    /// rather than "category", which matters only when matching the caption text, not for how it is
    /// looked up.
    /// </summary>
    public string FieldCategory { get; init; } = "Category";
    /// <summary>
    /// Every block sets this caption. In de, it, pl, fa and vi its text is identical to
    /// TplWarehouse, so the two captions cannot be told apart by text in those languages.
    /// </summary>
    public string FieldStorage { get; init; } = "Storage";
    /// <summary>
    /// Every block sets this date caption. It holds only a label; no date format or placeholder is
    /// part of the text, so any date shown with it is formatted and placed by the caller.
    /// </summary>
    public string FieldExpiry { get; init; } = "Expiry date";
    /// <summary>
    /// Despite the key name, the default and every block caption this field as the date of
    /// printing, and every block sets it. The text carries no date value, just like FieldExpiry.
    /// </summary>
    public string FieldPacked { get; init; } = "Print date";
    /// <summary>
    /// Every block sets this caption. It closes the list of Field* keys, and together with the five
    /// missing entries noted above it is the full set of label fields the record names.
    /// </summary>
    public string FieldSupplier { get; init; } = "Supplier";
    /// <summary>
    /// Every block sets the heading for the barcode type selector. The symbology names themselves
    /// are not keys of this record; only the automatic option has a caption, Auto, which is missing
    /// in several blocks.
    /// </summary>
    public string Symbology { get; init; } = "Barcode type";
    /// <summary>
    /// Caption for the automatic option. The de, es, fr, it and pl blocks leave it unset and show
    /// "Auto", which reads naturally in most of them. The ru, kk, uk, uz, az and hy blocks use
    /// short forms of the same word, and tr uses "Oto".
    /// </summary>
    public string Auto { get; init; } = "Auto";
    /// <summary>
    /// Every block sets this longer toggle caption. Its wording varies in length from a few words
    /// (tr) to a full clause (mt), so a checkbox using it needs to wrap or widen.
    /// </summary>
    public string AutoInternalBarcode { get; init; } = "Auto internal barcode when none";
    /// <summary>
    /// Every block sets this caption. The key name speaks of a scale, but every value, including
    /// the default, names a font size, so any numeric display beside it is supplied by other code.
    /// </summary>
    public string FontScale { get; init; } = "Font size";
    /// <summary>
    /// Every block sets this heading. It is a plural noun with no count or placeholder; a number of
    /// products, if shown, is not part of this text.
    /// </summary>
    public string Products { get; init; } = "Products";
    /// <summary>
    /// Copy-count caption. Only the fr block leaves it unset and shows "Copies", which French
    /// spells the same way. The ru value is a genitive plural like Columns and Rows, fitting a
    /// count rather than a heading.
    /// </summary>
    public string Copies { get; init; } = "Copies";
    /// <summary>
    /// Every block sets this button caption, so only English-resolved instances show "Cancel".
    /// </summary>
    public string Cancel { get; init; } = "Cancel";
    /// <summary>
    /// Every block sets this short action caption. It is separate from PrintLabels, the longer
    /// phrase, so an action button and a title can be localized independently; in several blocks
    /// (for example ru "Печать") the two differ only in length.
    /// </summary>
    public string PrintAction { get; init; } = "Print";
    /// <summary>
    /// Every block sets this caption. It is a past-tense word with no count inside it, so a
    /// printed-label total has to be joined to it outside this record, in the same way as
    /// LabelsCount.
    /// </summary>
    public string PrintedLabels { get; init; } = "Printed";
    /// <summary>
    /// Every block sets this status word. The default is lowercase, as are most translations, which
    /// suits placing it after a number. The ru value, a genitive plural, reads as "errors" rather
    /// than "failed", so the phrase it forms differs in meaning across languages.
    /// </summary>
    public string Failed { get; init; } = "failed";
    /// <summary>
    /// Every block sets this status message. Some blocks keep the English component name inside the
    /// translated sentence, while others (for example fr, kk, sq, uz, vi, ko, ja, fa, bn, ur)
    /// translate it. A search for the English name in this caption does not work in every language.
    /// </summary>
    public string BridgeOffline { get; init; } = "Hardware Bridge not connected";
    /// <summary>
    /// Every block sets this message. Every version keeps the two-part shape of allowing pop-ups
    /// and trying again, and none holds a placeholder, so Fill leaves it unchanged.
    /// </summary>
    public string PopupBlocked { get; init; } = "Allow pop-ups to print, or try again.";

    // Unit shortcuts and category/storage captions shown on labels.
    public string UnitG { get; init; } = "g";
    /// <summary>
    /// Set by the ab, ar, az, bg, bn, el, fa, he, hi, hy, ka, kk, mk, ru, th, uk, ur and zh blocks,
    /// which are also exactly the blocks that set UnitG. Every other language, including de, fr,
    /// es, ja and ko, shows the default "kg".
    /// </summary>
    public string UnitKg { get; init; } = "kg";
    /// <summary>
    /// Set only by the ab, ar, bg, bn, fa, he, hi, hy, ka, kk, mk, ru, th, uk, ur and zh blocks.
    /// The az and el blocks translate grams and kilograms but not this one, so those two languages
    /// show the English "ml" beside localized weight units.
    /// </summary>
    public string UnitMl { get; init; } = "ml";
    /// <summary>
    /// Set by the same blocks as UnitMl plus el, ja and ko, where ja and ko both use an uppercase
    /// "L". Case differs between languages, so comparing resolved unit captions with a fixed
    /// lowercase letter is not reliable.
    /// </summary>
    public string UnitL { get; init; } = "l";
    /// <summary>
    /// Piece-count abbreviation, the most widely translated unit caption: only the fr and id blocks
    /// leave it unset and show "pcs". The values differ in form: some end in a full stop (bg, lt,
    /// nl, pl), and one (he) ends in an apostrophe.
    /// </summary>
    public string UnitPcs { get; init; } = "pcs";
    /// <summary>
    /// Every block sets this caption, as it does for every Cat* key except CatAlcohol. Category
    /// captions are plain text with no code or identifier inside them; whatever maps a product to a
    /// category does so through the key, not by matching this text.
    /// </summary>
    public string CatMeat { get; init; } = "Meat";
    /// <summary>
    /// Every block sets this caption. The default uses "&amp;", and blocks vary between an
    /// ampersand and a written conjunction, so the character is not a reliable separator across
    /// languages.
    /// </summary>
    public string CatFish { get; init; } = "Fish & seafood";
    /// <summary>
    /// Every block sets this caption, which names two product groups in one caption in the default
    /// and in every block.
    /// </summary>
    public string CatDairy { get; init; } = "Dairy & eggs";
    /// <summary>
    /// Every block sets this caption. The default is the single word "Produce", while most blocks
    /// spell out fruit and vegetables as two words, so translated captions are often longer than
    /// the English default.
    /// </summary>
    public string CatVegetables { get; init; } = "Produce";
    /// <summary>
    /// Every block sets this caption. The default reads "Dry goods", and translations vary between
    /// a dry-goods wording and a general grocery word; the caption text does not fix which products
    /// belong here.
    /// </summary>
    public string CatGrocery { get; init; } = "Dry goods";
    /// <summary>
    /// Every block sets this category caption. It is separate from StorageFrozen, which also names
    /// freezing and adds a temperature, so the same product can show both a frozen category and a
    /// frozen storage caption in different words.
    /// </summary>
    public string CatFrozen { get; init; } = "Frozen";
    /// <summary>
    /// Every block sets this caption, with lengths from one word (ja, ko, zh) to a short phrase
    /// (ru, uz).
    /// </summary>
    public string CatBakery { get; init; } = "Bakery";
    /// <summary>
    /// Every block sets this caption. It is separate from CatAlcohol, so a language missing
    /// CatAlcohol still shows this sibling translated.
    /// </summary>
    public string CatBeverage { get; init; } = "Beverages";
    /// <summary>
    /// The only category caption some blocks leave unset: es and nl show the English "Alcohol"
    /// while every other category in those blocks is translated.
    /// </summary>
    public string CatAlcohol { get; init; } = "Alcohol";
    /// <summary>
    /// Every block sets this caption, which joins two groups in one caption like CatFish and
    /// CatDairy.
    /// </summary>
    public string CatSpice { get; init; } = "Spices & sauces";
    /// <summary>
    /// Every block sets this caption. The default and most blocks join two ideas with " / ", the
    /// same separator style used in OutputSheet, so a split on that sequence is not unique to one
    /// key.
    /// </summary>
    public string CatNonfood { get; init; } = "Non-food / packaging";
    /// <summary>
    /// Every block sets this catch-all caption, the last of the Cat* keys.
    /// </summary>
    public string CatOther { get; init; } = "Other";
    /// <summary>
    /// The default and every block keep the temperature in digits with a Unicode minus sign rather
    /// than an ASCII hyphen. Only the id block leaves this caption unset, so Indonesian shows
    /// "Freezer (−18 °C)" while its other three storage captions are translated.
    /// </summary>
    public string StorageFrozen { get; init; } = "Freezer (−18 °C)";
    /// <summary>
    /// Every block sets this caption. The range uses a Unicode horizontal ellipsis between the
    /// bounds and an explicit plus sign on the upper bound, and all translations keep those
    /// characters and the "°C" unchanged. Only the word before the parenthesis is translated.
    /// </summary>
    public string StorageChilled { get; init; } = "Fridge (0…+5 °C)";
    /// <summary>
    /// Every block sets this caption, with the same range format as StorageChilled: plus signs on
    /// both bounds, a Unicode ellipsis and a space before "°C".
    /// </summary>
    public string StorageCool { get; init; } = "Cool (+8…+15 °C)";
    /// <summary>
    /// Every block sets this caption, the only storage caption with no temperature range. Several
    /// blocks abbreviate it (for example de "Raumtemp." and kk, ka, az with "темп."/"temp."), so
    /// the abbreviation style differs by language.
    /// </summary>
    public string StorageAmbient { get; init; } = "Dry / room temp";

    /// <summary>Returns the texts for a language tag such as "de-AT"; only the primary subtag is used.</summary>
    public static PosLabelPrintTexts ForLocale(string locale)
    {
        // The tag is lowercased before splitting on '-' or '_', keeping only the first part. For
        // example " DE-at " becomes "de", "pt_BR" becomes "pt" and "zh-Hant-TW" becomes "zh",
        // which resolves to the Simplified Chinese block. A null tag becomes "", and Split then
        // returns one empty element, so [0] never throws. That empty key, a tag such as "-de", or
        // "de AT" with an inner space (not a separator) all miss the dictionary and resolve to
        // English. ToLowerInvariant keeps the result independent of the current culture.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Legacy ISO 639 codes that may still be reported.
        lang = lang switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => lang,
        };
        // Returns a shared instance, not a copy, so repeated calls with "de", "de-AT" and "DE_ch"
        // yield the same object. The "en" key and the miss branch both give En, so every English
        // path returns one reference. All dictionary values come from object initializers, so the
        // result is never null as long as En is initialized before ByLocale.
        return ByLocale.TryGetValue(lang, out var texts) ? texts : En;
    }

    /// <summary>Replaces the placeholder <c>{name}</c> in <paramref name="s"/> with <paramref name="value"/>.</summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Holds all the English property defaults and serves both as the "en" dictionary value and as
    /// the fallback in ForLocale. Static field initializers run in textual order, so this field
    /// must stay above ByLocale: if the two were swapped, the "en" entry would capture a null
    /// reference and ForLocale("en") would return null, because TryGetValue succeeds with that null
    /// value.
    /// </summary>
    private static readonly PosLabelPrintTexts En = new();

    private static readonly Dictionary<string, PosLabelPrintTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,

        ["ab"] = new()
        {
            PrintLabels = "Атегқәа рҭыҵра", Loading = "Иҭагалоуп...", Preview = "Аԥхьарԥшра", Mm = "мм", LabelsCount = "алабелақәа",
            ThermalAsciiNote = "Атермопринтер абаркодқәа насгьы алатын/ахыԥхьаӡарақәа рнырҵәара иашаны инагӡоит; алатын ззымдыруа атеқстқәа иарбам — аофис/аPDF ахархәара аҭахуп атеқстқәа рлокализациа азы.",
            LabelTemplate = "Алабел атип", TplWarehouse = "Асклад", TplPrice = "Ахә аелемент", TplShelf = "Ашәи аелемент",
            LabelOutput = "Аҭыҵра", LabelOutputHint = "Аофистә шәҟәы/PDF ма термальтә аетикетка аполиграф", OutputSheet = "Аофис / PDF", OutputThermal = "Термальтә",
            LabelSize = "Аетикетка аҵакы", Width = "Аҵакыра", Height = "Аҳаракыра",
            SheetLayout = "Ашәҟәы аиқәыршәара", PageSize = "Адаҟьа", Columns = "Акалонкақәа", Rows = "Ацәаҳәақәа", Margins = "Амарџьинқәа", Gutter = "Агуттер",
            FieldsSection = "Аетикетк аҿы ицәырго", FieldName = "Ахьӡ", FieldPrice = "Аахәара", FieldBarcode = "Баркод", FieldBarcodeText = "Баркод ацифрақәа",
            FieldQr = "QR акод", FieldUnit = "Аиунит", FieldCategory = "Категориа", FieldStorage = "Ахьчаразы", FieldExpiry = "Иааннахуа арыцхә", FieldPacked = "Иҭрыжьу арыцхә", FieldSupplier = "Инаҭо",
            Symbology = "Штрих-код иакьыԥхьуа", Auto = "Аавтомат", AutoInternalBarcode = "Аавтоматтә интерналтә штрих-код, иҟамлац",
            FontScale = "Ашрифт аразмер",
            Products = "Апродукциақәа", Copies = "Акопиақәа", Cancel = "Аҟәыхра", PrintAction = "Иакьыԥхьра", PrintedLabels = "Иакьыԥхьу",
            Failed = "иалмыршеит", BridgeOffline = "Ахархәага Бридж еимадаӡам", PopupBlocked = "Иаҿыхтәуп поп-апқәа иакьыԥхьразы, мамзаргьы аҽазныкгьы ааԥхьара ҟаҵа.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "цыра",
            CatMeat = "Ашә", CatFish = "Аҧсыӡи амшынтә аалыҵи", CatDairy = "Ахшәаалыҵ, акәты", CatVegetables = "Ашәыр-аҵиаа", CatGrocery = "Абакалеиа",
            CatFrozen = "Иаҵәоу", CatBakery = "Ача, ача-алыҵ", CatBeverage = "Аржәгақәа", CatAlcohol = "Алкоголь", CatSpice = "Аҿырҟьарақәа, асоусқәа",
            CatNonfood = "Афатәытәым / аҭарҭәага", CatOther = "Егьырҭ",
            StorageFrozen = "Аҵаарҭа (−18 °C)", StorageChilled = "Ахьчарҭа (0…+5 °C)", StorageCool = "Ахьшәашәара (+8…+15 °C)", StorageAmbient = "Иҩоу / ауадаҩны"
        },

        ["ar"] = new()
        {
            PrintLabels = "طباعة الملصقات", Loading = "جارٍ التحميل...", Preview = "معاينة", Mm = "مم", LabelsCount = "ملصقات",
            ThermalAsciiNote = "طابعة حرارية تطبع الباركود والأرقام اللاتينية بشكل موثوق؛ يتم حذف النص غير اللاتيني — استخدم المكتب/PDF للنصوص المحلية.",
            LabelTemplate = "نوع الملصق", TplWarehouse = "مستودع", TplPrice = "ملصق السعر", TplShelf = "ملصق الرف",
            LabelOutput = "الإخراج", LabelOutputHint = "ورقة المكتب/PDF أو طابعة الملصقات الحرارية", OutputSheet = "مكتب / PDF", OutputThermal = "حراري",
            LabelSize = "حجم الملصق", Width = "العرض", Height = "الارتفاع",
            SheetLayout = "تخطيط الورقة", PageSize = "الصفحة", Columns = "الأعمدة", Rows = "صفوف", Margins = "هامش", Gutter = "مسافة",
            FieldsSection = "إظهار على الملصق", FieldName = "الاسم", FieldPrice = "السعر", FieldBarcode = "الباركود", FieldBarcodeText = "أرقام الباركود",
            FieldQr = "رمز QR", FieldUnit = "الوحدة", FieldCategory = "الفئة", FieldStorage = "التخزين", FieldExpiry = "تاريخ الانتهاء", FieldPacked = "تاريخ الطباعة", FieldSupplier = "المورد",
            Symbology = "نوع الباركود", Auto = "تلقائي", AutoInternalBarcode = "باركود داخلي تلقائي عند عدم وجوده",
            FontScale = "حجم الخط",
            Products = "المنتجات", Copies = "نسخ", Cancel = "إلغاء", PrintAction = "طباعة", PrintedLabels = "مطبوعة", Failed = "فشل",
            BridgeOffline = "الجسر غير متصل", PopupBlocked = "اسمح بالنوافذ المنبثقة للطباعة، أو حاول مرة أخرى.",
            UnitG = "غ", UnitKg = "كغ", UnitMl = "مل", UnitL = "ل", UnitPcs = "قطعة",
            CatMeat = "لحوم", CatFish = "أسماك ومأكولات بحرية", CatDairy = "ألبان وبيض", CatVegetables = "خضار وفواكه", CatGrocery = "بقالة",
            CatFrozen = "مجمّدات", CatBakery = "مخبوزات", CatBeverage = "مشروبات", CatAlcohol = "كحول", CatSpice = "بهارات وصلصات",
            CatNonfood = "غير غذائي / تغليف", CatOther = "أخرى",
            StorageFrozen = "مجمّد (−18 °C)", StorageChilled = "ثلاجة (0…+5 °C)", StorageCool = "بارد (+8…+15 °C)", StorageAmbient = "جاف / حرارة الغرفة"
        },

        ["az"] = new()
        {
            PrintLabels = "Etiketləri çap et", Loading = "Yüklənir...", Preview = "Önizləmə", LabelsCount = "etiketlər",
            ThermalAsciiNote = "Termal printer barkodları və Latın/rəqəmləri etibarlı şəkildə çap edir; qeyri-Latın mətnləri buraxılır — lokalizasiya edilmiş mətn üçün ofis/PDF istifadə edin.",
            LabelTemplate = "Etiket növü", TplWarehouse = "Anbar", TplPrice = "Qiymət etiketi", TplShelf = "Rəf etiketi",
            LabelOutput = "Çıxış", LabelOutputHint = "Ofis vərəqi/PDF və ya termal etiket printeri", OutputSheet = "Ofis / PDF", OutputThermal = "Termal",
            LabelSize = "Etiket ölçüsü", Width = "En", Height = "Hündürlük",
            SheetLayout = "Vərəq düzülüşü", PageSize = "Səhifə", Columns = "Sütunlar", Rows = "Sətirlər", Margins = "Kənar", Gutter = "Aralıq",
            FieldsSection = "Etiketdə göstər", FieldName = "Ad", FieldPrice = "Qiymət", FieldBarcode = "Barkod", FieldBarcodeText = "Barkod rəqəmləri",
            FieldQr = "QR kod", FieldUnit = "Vahid", FieldCategory = "Kateqoriya", FieldStorage = "Saxlama", FieldExpiry = "Son istifadə tarixi", FieldPacked = "Çap tarixi", FieldSupplier = "Təchizatçı",
            Symbology = "Barkod növü", Auto = "Avto", AutoInternalBarcode = "Barkod olmadıqda avto daxili barkod",
            FontScale = "Şrift ölçüsü",
            Products = "Məhsullar", Copies = "Nüsxələr", Cancel = "Ləğv et", PrintAction = "Çap et", PrintedLabels = "Çap edildi", Failed = "uğursuz oldu",
            BridgeOffline = "Hardware Bridge qoşulmayıb", PopupBlocked = "Çap üçün pop-up-lara icazə verin və ya yenidən cəhd edin.",
            UnitG = "q", UnitKg = "kq", UnitPcs = "ədəd",
            CatMeat = "Ət", CatFish = "Balıq və dəniz məhsulları", CatDairy = "Süd məhsulları və yumurta", CatVegetables = "Tərəvəz və meyvə", CatGrocery = "Ərzaq",
            CatFrozen = "Dondurulmuş", CatBakery = "Çörək və unlu məmulat", CatBeverage = "İçkilər", CatAlcohol = "Alkoqol", CatSpice = "Ədviyyat və souslar",
            CatNonfood = "Qeyri-ərzaq / qablaşdırma", CatOther = "Digər",
            StorageFrozen = "Dondurucu (−18 °C)", StorageChilled = "Soyuducu (0…+5 °C)", StorageCool = "Sərin (+8…+15 °C)", StorageAmbient = "Quru / otaq temp."
        },

        ["bg"] = new()
        {
            PrintLabels = "Отпечатай етикети", Loading = "Зареждане...", Preview = "Преглед", Mm = "мм", LabelsCount = "етикети",
            ThermalAsciiNote = "Термопринтерът отпечатва надеждно баркодове и латиница/цифри; текст извън латиницата се пропуска — използвайте офис/PDF за локализиран текст.",
            LabelTemplate = "Тип етикет", TplWarehouse = "Склад", TplPrice = "Ценови етикет", TplShelf = "Рафтов етикет",
            LabelOutput = "Изход", LabelOutputHint = "Офис лист/PDF или термопринтер за етикети", OutputSheet = "Офис / PDF", OutputThermal = "Термален",
            LabelSize = "Размер на етикет", Width = "Ширина", Height = "Височина",
            SheetLayout = "Оформление на лист", PageSize = "Страница", Columns = "Колони", Rows = "Редове", Margins = "Отстъп", Gutter = "Разстояние",
            FieldsSection = "Покажи на етикета", FieldName = "Име", FieldPrice = "Цена", FieldBarcode = "Баркод", FieldBarcodeText = "Цифри на баркода",
            FieldQr = "QR код", FieldUnit = "Мерна единица", FieldCategory = "Категория", FieldStorage = "Съхранение", FieldExpiry = "Срок на годност", FieldPacked = "Дата на печат", FieldSupplier = "Доставчик",
            Symbology = "Тип баркод", Auto = "Автоматично", AutoInternalBarcode = "Автоматичен вътрешен баркод, ако липсва",
            FontScale = "Размер на шрифта",
            Products = "Продукти", Copies = "Копия", Cancel = "Отказ", PrintAction = "Печат", PrintedLabels = "Отпечатани", Failed = "неуспешно",
            BridgeOffline = "Hardware Bridge не е свързан", PopupBlocked = "Разрешете изскачащи прозорци за печат или опитайте отново.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "бр.",
            CatMeat = "Месо", CatFish = "Риба и морски дарове", CatDairy = "Млечни продукти и яйца", CatVegetables = "Плодове и зеленчуци", CatGrocery = "Бакалски стоки",
            CatFrozen = "Замразени", CatBakery = "Хлебни изделия", CatBeverage = "Напитки", CatAlcohol = "Алкохол", CatSpice = "Подправки и сосове",
            CatNonfood = "Нехранителни / опаковки", CatOther = "Друго",
            StorageFrozen = "Фризер (−18 °C)", StorageChilled = "Хладилник (0…+5 °C)", StorageCool = "Хладно (+8…+15 °C)", StorageAmbient = "Сухо / стайна температура"
        },

        ["bn"] = new()
        {
            PrintLabels = "লেবেল মুদ্রণ করুন", Loading = "লোড হচ্ছে...", Preview = "প্রাকদর্শন", Mm = "মিমি", LabelsCount = "লেবেল",
            ThermalAsciiNote = "থার্মাল প্রিন্টার বারকোড এবং ল্যাটিন/সংখ্যা নির্ভরযোগ্যভাবে মুদ্রণ করে; অ-ল্যাটিন পাঠ বাদ দেওয়া হয় — স্থানীয়কৃত পাঠ্যের জন্য অফিস/PDF ব্যবহার করুন।",
            LabelTemplate = "লেবেল প্রকার", TplWarehouse = "গুদাম", TplPrice = "মূল্য ট্যাগ", TplShelf = "শেলফ ট্যাগ",
            LabelOutput = "আউটপুট", LabelOutputHint = "অফিস শীট/PDF বা থার্মাল লেবেল প্রিন্টার", OutputSheet = "অফিস / PDF", OutputThermal = "থার্মাল",
            LabelSize = "লেবেলের আকার", Width = "প্রস্থ", Height = "উচ্চতা",
            SheetLayout = "শীট বিন্যাস", PageSize = "পৃষ্ঠা", Columns = "কলাম", Rows = "সারি", Margins = "মার্জিন", Gutter = "গাটার",
            FieldsSection = "লেবেলে দেখান", FieldName = "নাম", FieldPrice = "মূল্য", FieldBarcode = "বারকোড", FieldBarcodeText = "বারকোড সংখ্যা",
            FieldQr = "QR কোড", FieldUnit = "ইউনিট", FieldCategory = "বিভাগ", FieldStorage = "সংরক্ষণ", FieldExpiry = "মেয়াদ উত্তীর্ণের তারিখ", FieldPacked = "মুদ্রণের তারিখ", FieldSupplier = "সরবরাহকারী",
            Symbology = "বারকোড প্রকার", Auto = "স্বয়ংক্রিয়", AutoInternalBarcode = "কোনো না থাকলে স্বয়ংক্রিয় অভ্যন্তরীণ বারকোড",
            FontScale = "ফন্টের আকার",
            Products = "পণ্য", Copies = "কপি", Cancel = "বাতিল", PrintAction = "মুদ্রণ", PrintedLabels = "মুদ্রিত", Failed = "ব্যর্থ",
            BridgeOffline = "হার্ডওয়্যার ব্রিজ সংযুক্ত নয়", PopupBlocked = "মুদ্রণের জন্য পপ-আপ অনুমতি দিন, অথবা আবার চেষ্টা করুন।",
            UnitG = "গ্রাম", UnitKg = "কেজি", UnitMl = "মিলি", UnitL = "লিটার", UnitPcs = "পিস",
            CatMeat = "মাংস", CatFish = "মাছ ও সামুদ্রিক", CatDairy = "দুগ্ধ ও ডিম", CatVegetables = "শাকসবজি ও ফল", CatGrocery = "মুদি",
            CatFrozen = "হিমায়িত", CatBakery = "বেকারি", CatBeverage = "পানীয়", CatAlcohol = "অ্যালকোহল", CatSpice = "মসলা ও সস",
            CatNonfood = "অখাদ্য / প্যাকেজিং", CatOther = "অন্যান্য",
            StorageFrozen = "ফ্রিজার (−18 °C)", StorageChilled = "ফ্রিজ (0…+5 °C)", StorageCool = "শীতল (+8…+15 °C)", StorageAmbient = "শুকনো / সাধারণ তাপমাত্রা"
        },

        ["cs"] = new()
        {
            PrintLabels = "Tisknout štítky", Loading = "Načítání...", Preview = "Náhled", LabelsCount = "štítků",
            ThermalAsciiNote = "Tepelná tiskárna spolehlivě tiskne čárové kódy a latinku/číslice; text mimo latinku se vynechá — pro lokalizovaný text použijte office/PDF.",
            LabelTemplate = "Typ štítku", TplWarehouse = "Sklad", TplPrice = "Cenovka", TplShelf = "Regálový štítek",
            LabelOutput = "Výstup", LabelOutputHint = "Kancelářský list/PDF nebo tepelná tiskárna štítků", OutputSheet = "Kancelářský / PDF", OutputThermal = "Tepelný",
            LabelSize = "Velikost štítku", Width = "Šířka", Height = "Výška",
            SheetLayout = "Rozvržení listu", PageSize = "Stránka", Columns = "Sloupce", Rows = "Řádky", Margins = "Okraj", Gutter = "Mezera",
            FieldsSection = "Zobrazit na štítku", FieldName = "Název", FieldPrice = "Cena", FieldBarcode = "Čárový kód", FieldBarcodeText = "Číslice čárového kódu",
            FieldQr = "QR kód", FieldUnit = "Jednotka", FieldCategory = "Kategorie", FieldStorage = "Skladování", FieldExpiry = "Datum spotřeby", FieldPacked = "Datum tisku", FieldSupplier = "Dodavatel",
            Symbology = "Typ čárového kódu", Auto = "Automaticky", AutoInternalBarcode = "Automatický interní čárový kód, pokud žádný neexistuje",
            FontScale = "Velikost písma",
            Products = "Produkty", Copies = "Kopie", Cancel = "Zrušit", PrintAction = "Tisk", PrintedLabels = "Vytištěno", Failed = "selhalo",
            BridgeOffline = "Hardware Bridge není připojen", PopupBlocked = "Povolte vyskakovací okna pro tisk nebo zkuste znovu.",
            UnitPcs = "ks",
            CatMeat = "Maso", CatFish = "Ryby a mořské plody", CatDairy = "Mléčné výrobky a vejce", CatVegetables = "Ovoce a zelenina", CatGrocery = "Trvanlivé potraviny",
            CatFrozen = "Mražené", CatBakery = "Pekařské výrobky", CatBeverage = "Nápoje", CatAlcohol = "Alkohol", CatSpice = "Koření a omáčky",
            CatNonfood = "Nepotravinářské / obaly", CatOther = "Jiné",
            StorageFrozen = "Mraznička (−18 °C)", StorageChilled = "Chladnička (0…+5 °C)", StorageCool = "Chladno (+8…+15 °C)", StorageAmbient = "Sucho / pokojová teplota"
        },

        ["da"] = new()
        {
            PrintLabels = "Udskriv etiketter", Loading = "Indlæser...", Preview = "Forhåndsvisning", LabelsCount = "etiketter",
            ThermalAsciiNote = "Termoprinteren udskriver pålideligt stregkoder og latinske bogstaver/tal; tekst uden for det latinske alfabet udelades — brug office/PDF til lokaliseret tekst.",
            LabelTemplate = "Etikettype", TplWarehouse = "Lager", TplPrice = "Prisetiket", TplShelf = "Hylde-etiket",
            LabelOutputHint = "Office-ark/PDF eller termisk etiketprinter", OutputThermal = "Termisk",
            LabelSize = "Etiketstørrelse", Width = "Bredde", Height = "Højde",
            SheetLayout = "Arklayout", PageSize = "Side", Columns = "Kolonner", Rows = "Rækker", Margins = "Margen", Gutter = "Mellemrum",
            FieldsSection = "Vis på etiketten", FieldName = "Navn", FieldPrice = "Pris", FieldBarcode = "Stregkode", FieldBarcodeText = "Stregkodetal",
            FieldQr = "QR-kode", FieldUnit = "Enhed", FieldCategory = "Kategori", FieldStorage = "Opbevaring", FieldExpiry = "Udløbsdato", FieldPacked = "Udskriftsdato", FieldSupplier = "Leverandør",
            Symbology = "Stregkodetype", Auto = "Automatisk", AutoInternalBarcode = "Automatisk intern stregkode, hvis ingen findes",
            FontScale = "Skriftstørrelse",
            Products = "Produkter", Copies = "Kopier", Cancel = "Annuller", PrintAction = "Udskriv", PrintedLabels = "Udskrevet", Failed = "mislykkedes",
            BridgeOffline = "Hardware Bridge er ikke tilsluttet", PopupBlocked = "Tillad pop op-vinduer for at udskrive, eller prøv igen.",
            UnitPcs = "stk",
            CatMeat = "Kød", CatFish = "Fisk og skaldyr", CatDairy = "Mejeriprodukter og æg", CatVegetables = "Frugt og grønt", CatGrocery = "Tørvarer",
            CatFrozen = "Frost", CatBakery = "Bagerivarer", CatBeverage = "Drikkevarer", CatAlcohol = "Alkohol", CatSpice = "Krydderier og saucer",
            CatNonfood = "Non-food / emballage", CatOther = "Andet",
            StorageFrozen = "Fryser (−18 °C)", StorageChilled = "Køleskab (0…+5 °C)", StorageCool = "Køligt (+8…+15 °C)", StorageAmbient = "Tørt / stuetemperatur"
        },

        ["de"] = new()
        {
            PrintLabels = "Etiketten drucken", Loading = "Wird geladen...", Preview = "Vorschau", LabelsCount = "Etiketten",
            ThermalAsciiNote = "Thermodrucker druckt Barcodes und lateinische Ziffern zuverlässig; nicht-lateinischer Text wird weggelassen — verwenden Sie Office/PDF für lokalisierten Text.",
            LabelTemplate = "Etikettentyp", TplWarehouse = "Lager", TplPrice = "Preisschild", TplShelf = "Regaletikett",
            LabelOutput = "Ausgabe", LabelOutputHint = "Office-Blatt/PDF oder Thermoetikettendrucker", OutputSheet = "Büro / PDF", OutputThermal = "Thermo",
            LabelSize = "Etikettengröße", Width = "Breite", Height = "Höhe",
            SheetLayout = "Blattanordnung", PageSize = "Seite", Columns = "Spalten", Rows = "Zeilen", Margins = "Rand", Gutter = "Zwischenraum",
            FieldsSection = "Auf Etikett anzeigen", FieldPrice = "Preis", FieldBarcodeText = "Barcode-Ziffern", FieldQr = "QR-Code", FieldUnit = "Einheit", FieldCategory = "Kategorie", FieldStorage = "Lager", FieldExpiry = "Verfallsdatum", FieldPacked = "Druckdatum", FieldSupplier = "Lieferant",
            Symbology = "Barcode-Typ", AutoInternalBarcode = "Automatischer interner Barcode, wenn keiner vorhanden",
            FontScale = "Schriftgröße",
            Products = "Produkte", Copies = "Kopien", Cancel = "Abbrechen", PrintAction = "Drucken", PrintedLabels = "Gedruckt", Failed = "fehlgeschlagen",
            BridgeOffline = "Hardware-Bridge nicht verbunden", PopupBlocked = "Pop-ups zum Drucken zulassen oder erneut versuchen.",
            UnitPcs = "Stk",
            CatMeat = "Fleisch", CatFish = "Fisch & Meeresfrüchte", CatDairy = "Milchprodukte & Eier", CatVegetables = "Obst & Gemüse", CatGrocery = "Trockenwaren",
            CatFrozen = "Tiefkühl", CatBakery = "Backwaren", CatBeverage = "Getränke", CatAlcohol = "Alkohol", CatSpice = "Gewürze & Saucen",
            CatNonfood = "Non-Food / Verpackung", CatOther = "Sonstiges",
            StorageFrozen = "Tiefkühler (−18 °C)", StorageChilled = "Kühlschrank (0…+5 °C)", StorageCool = "Kühl (+8…+15 °C)", StorageAmbient = "Trocken / Raumtemp."
        },

        ["el"] = new()
        {
            PrintLabels = "Εκτύπωση ετικετών", Loading = "Φόρτωση...", Preview = "Προεπισκόπηση", LabelsCount = "ετικέτες",
            ThermalAsciiNote = "Ο θερμικός εκτυπωτής τυπώνει αξιόπιστα barcode και λατινικά/ψηφία· κείμενο εκτός λατινικού αλφαβήτου παραλείπεται — χρησιμοποιήστε office/PDF για τοπικοποιημένο κείμενο.",
            LabelTemplate = "Τύπος ετικέτας", TplWarehouse = "Αποθήκη", TplPrice = "Ετικέτα τιμής", TplShelf = "Ετικέτα ραφιού",
            LabelOutput = "Έξοδος", LabelOutputHint = "Φύλλο office/PDF ή θερμικός εκτυπωτής ετικετών", OutputThermal = "Θερμικός",
            LabelSize = "Μέγεθος ετικέτας", Width = "Πλάτος", Height = "Ύψος",
            SheetLayout = "Διάταξη φύλλου", PageSize = "Σελίδα", Columns = "Στήλες", Rows = "Γραμμές", Margins = "Περιθώριο", Gutter = "Διάκενο",
            FieldsSection = "Εμφάνιση στην ετικέτα", FieldName = "Όνομα", FieldPrice = "Τιμή", FieldBarcodeText = "Ψηφία barcode", FieldQr = "Κωδικός QR", FieldUnit = "Μονάδα", FieldCategory = "Κατηγορία", FieldStorage = "Αποθήκευση", FieldExpiry = "Ημερομηνία λήξης", FieldPacked = "Ημερομηνία εκτύπωσης", FieldSupplier = "Προμηθευτής",
            Symbology = "Τύπος barcode", Auto = "Αυτόματο", AutoInternalBarcode = "Αυτόματο εσωτερικό barcode όταν δεν υπάρχει",
            FontScale = "Μέγεθος γραμματοσειράς",
            Products = "Προϊόντα", Copies = "Αντίγραφα", Cancel = "Ακύρωση", PrintAction = "Εκτύπωση", PrintedLabels = "Εκτυπωμένα", Failed = "απέτυχε",
            BridgeOffline = "Το Hardware Bridge δεν είναι συνδεδεμένο", PopupBlocked = "Επιτρέψτε αναδυόμενα παράθυρα για εκτύπωση ή δοκιμάστε ξανά.",
            UnitG = "γρ", UnitKg = "κιλό", UnitL = "λτ", UnitPcs = "τεμ",
            CatMeat = "Κρέας", CatFish = "Ψάρι & θαλασσινά", CatDairy = "Γαλακτοκομικά & αυγά", CatVegetables = "Φρούτα & λαχανικά", CatGrocery = "Ξηρά τρόφιμα",
            CatFrozen = "Κατεψυγμένα", CatBakery = "Αρτοποιήματα", CatBeverage = "Ποτά", CatAlcohol = "Αλκοόλ", CatSpice = "Μπαχαρικά & σάλτσες",
            CatNonfood = "Μη τρόφιμα / συσκευασία", CatOther = "Άλλο",
            StorageFrozen = "Καταψύκτης (−18 °C)", StorageChilled = "Ψυγείο (0…+5 °C)", StorageCool = "Δροσερό (+8…+15 °C)", StorageAmbient = "Ξηρό / θερμοκρασία δωματίου"
        },

        ["es"] = new()
        {
            PrintLabels = "Imprimir etiquetas", Loading = "Cargando...", Preview = "Vista previa", LabelsCount = "etiquetas",
            ThermalAsciiNote = "La impresora térmica imprime códigos de barras y texto en latín/dígitos de manera confiable; el texto no latino se omite — use oficina/PDF para texto localizado.",
            LabelTemplate = "Tipo de etiqueta", TplWarehouse = "Almacén", TplPrice = "Etiqueta de precio", TplShelf = "Etiqueta de estante",
            LabelOutput = "Salida", LabelOutputHint = "Hoja de oficina/PDF o impresora de etiquetas térmica", OutputSheet = "Oficina / PDF", OutputThermal = "Térmica",
            LabelSize = "Tamaño de etiqueta", Width = "Ancho", Height = "Altura",
            SheetLayout = "Diseño de hoja", PageSize = "Página", Columns = "Columnas", Rows = "Filas", Margins = "Margen", Gutter = "Canaleta",
            FieldsSection = "Mostrar en la etiqueta", FieldName = "Nombre", FieldPrice = "Precio", FieldBarcode = "Código de barras", FieldBarcodeText = "Dígitos del código de barras",
            FieldQr = "Código QR", FieldUnit = "Unidad", FieldCategory = "Categoría", FieldStorage = "Almacenamiento", FieldExpiry = "Fecha de caducidad", FieldPacked = "Fecha de impresión", FieldSupplier = "Proveedor",
            Symbology = "Tipo de código de barras", AutoInternalBarcode = "Código de barras interno automático cuando no hay ninguno",
            FontScale = "Tamaño de fuente",
            Products = "Productos", Copies = "Copias", Cancel = "Cancelar", PrintAction = "Imprimir", PrintedLabels = "Impreso", Failed = "fallido",
            BridgeOffline = "Hardware Bridge no conectado", PopupBlocked = "Permitir ventanas emergentes para imprimir, o intente de nuevo.",
            UnitPcs = "uds",
            CatMeat = "Carne", CatFish = "Pescado y marisco", CatDairy = "Lácteos y huevos", CatVegetables = "Frutas y verduras", CatGrocery = "Abarrotes",
            CatFrozen = "Congelados", CatBakery = "Panadería", CatBeverage = "Bebidas", CatSpice = "Especias y salsas", CatNonfood = "No alimentario / embalaje", CatOther = "Otros",
            StorageFrozen = "Congelador (−18 °C)", StorageChilled = "Refrigerador (0…+5 °C)", StorageCool = "Fresco (+8…+15 °C)", StorageAmbient = "Seco / ambiente"
        },

        ["fa"] = new()
        {
            PrintLabels = "چاپ برچسب\u200Cها", Loading = "در حال بارگذاری...", Preview = "پیش\u200Cنمایش", Mm = "میلی\u200Cمتر", LabelsCount = "برچسب\u200Cها",
            ThermalAsciiNote = "چاپگر حرارتی بارکدها و حروف لاتین/اعداد را به\u200Cخوبی چاپ می\u200Cکند؛ متن غیرلاتین حذف می\u200Cشود — از دفتر/PDF برای متن محلی\u200Cسازی شده استفاده کنید.",
            LabelTemplate = "نوع برچسب", TplWarehouse = "انبار", TplPrice = "برچسب قیمت", TplShelf = "برچسب قفسه",
            LabelOutput = "خروجی", LabelOutputHint = "برگه دفتر/PDF یا چاپگر برچسب حرارتی", OutputSheet = "دفتر / PDF", OutputThermal = "حرارتی",
            LabelSize = "اندازه برچسب", Width = "عرض", Height = "ارتفاع",
            SheetLayout = "چیدمان برگه", PageSize = "صفحه", Columns = "ستون\u200Cها", Rows = "ردیف\u200Cها", Margins = "حاشیه", Gutter = "فاصله",
            FieldsSection = "نمایش روی برچسب", FieldName = "نام", FieldPrice = "قیمت", FieldBarcode = "بارکد", FieldBarcodeText = "اعداد بارکد",
            FieldQr = "کد QR", FieldUnit = "واحد", FieldCategory = "دسته\u200Cبندی", FieldStorage = "انبار", FieldExpiry = "تاریخ انقضا", FieldPacked = "تاریخ چاپ", FieldSupplier = "تأمین\u200Cکننده",
            Symbology = "نوع بارکد", Auto = "خودکار", AutoInternalBarcode = "بارکد داخلی خودکار در صورت نبود",
            FontScale = "اندازه فونت",
            Products = "محصولات", Copies = "نسخه\u200Cها", Cancel = "انصراف", PrintAction = "چاپ", PrintedLabels = "چاپ شده", Failed = "ناموفق",
            BridgeOffline = "پل سخت\u200Cافزاری متصل نیست", PopupBlocked = "برای چاپ، پاپ\u200Cآپ\u200Cها را مجاز کنید یا دوباره تلاش کنید.",
            UnitG = "گرم", UnitKg = "کیلوگرم", UnitMl = "میلی\u200Cلیتر", UnitL = "لیتر", UnitPcs = "عدد",
            CatMeat = "گوشت", CatFish = "ماهی و غذای دریایی", CatDairy = "لبنیات و تخم\u200Cمرغ", CatVegetables = "میوه و سبزی", CatGrocery = "خواربار",
            CatFrozen = "منجمد", CatBakery = "نان و شیرینی", CatBeverage = "نوشیدنی\u200Cها", CatAlcohol = "الکل", CatSpice = "ادویه و سس",
            CatNonfood = "غیرخوراکی / بسته\u200Cبندی", CatOther = "سایر",
            StorageFrozen = "فریزر (−18 °C)", StorageChilled = "یخچال (0…+5 °C)", StorageCool = "خنک (+8…+15 °C)", StorageAmbient = "خشک / دمای اتاق"
        },

        ["fi"] = new()
        {
            PrintLabels = "Tulosta tarrat", Loading = "Ladataan...", Preview = "Esikatselu", LabelsCount = "tarraa",
            ThermalAsciiNote = "Lämpötulostin tulostaa luotettavasti viivakoodit ja latinalaiset kirjaimet/numerot; muu kuin latinalainen teksti jätetään pois — käytä office/PDF-tulostusta lokalisoitua tekstiä varten.",
            LabelTemplate = "Tarran tyyppi", TplWarehouse = "Varasto", TplPrice = "Hintatarra", TplShelf = "Hyllytarra",
            LabelOutput = "Tuloste", LabelOutputHint = "Toimistoarkki/PDF tai lämpötarratulostin", OutputSheet = "Toimisto / PDF", OutputThermal = "Lämpö",
            LabelSize = "Tarran koko", Width = "Leveys", Height = "Korkeus",
            SheetLayout = "Arkin asettelu", PageSize = "Sivu", Columns = "Sarakkeet", Rows = "Rivit", Margins = "Marginaali", Gutter = "Väli",
            FieldsSection = "Näytä tarrassa", FieldName = "Nimi", FieldPrice = "Hinta", FieldBarcode = "Viivakoodi", FieldBarcodeText = "Viivakoodin numerot",
            FieldQr = "QR-koodi", FieldUnit = "Yksikkö", FieldCategory = "Kategoria", FieldStorage = "Säilytys", FieldExpiry = "Viimeinen käyttöpäivä", FieldPacked = "Tulostuspäivä", FieldSupplier = "Toimittaja",
            Symbology = "Viivakoodin tyyppi", Auto = "Automaattinen", AutoInternalBarcode = "Automaattinen sisäinen viivakoodi, jos ei ole olemassa",
            FontScale = "Fontin koko",
            Products = "Tuotteet", Copies = "Kopiot", Cancel = "Peruuta", PrintAction = "Tulosta", PrintedLabels = "Tulostettu", Failed = "epäonnistui",
            BridgeOffline = "Hardware Bridge ei ole yhdistetty", PopupBlocked = "Salli ponnahdusikkunat tulostusta varten tai yritä uudelleen.",
            UnitPcs = "kpl",
            CatMeat = "Liha", CatFish = "Kala ja äyriäiset", CatDairy = "Maitotuotteet ja munat", CatVegetables = "Hedelmät ja vihannekset", CatGrocery = "Kuivatavarat",
            CatFrozen = "Pakaste", CatBakery = "Leipomotuotteet", CatBeverage = "Juomat", CatAlcohol = "Alkoholi", CatSpice = "Mausteet ja kastikkeet",
            CatNonfood = "Ei-elintarvike / pakkaus", CatOther = "Muu",
            StorageFrozen = "Pakastin (−18 °C)", StorageChilled = "Jääkaappi (0…+5 °C)", StorageCool = "Viileä (+8…+15 °C)", StorageAmbient = "Kuiva / huoneenlämpö"
        },

        ["fr"] = new()
        {
            PrintLabels = "Imprimer les étiquettes", Loading = "Chargement...", Preview = "Aperçu", LabelsCount = "étiquettes",
            ThermalAsciiNote = "L'imprimante thermique imprime les codes-barres et les textes en latin/chiffres de manière fiable; le texte non latin est omis — utilisez office/PDF pour le texte localisé.",
            LabelTemplate = "Type d'étiquette", TplWarehouse = "Entrepôt", TplPrice = "Étiquette de prix", TplShelf = "Étiquette d'étagère",
            LabelOutput = "Sortie", LabelOutputHint = "Feuille Office/PDF ou imprimante d'étiquettes thermique", OutputSheet = "Bureautique / PDF", OutputThermal = "Thermique",
            LabelSize = "Taille de l'étiquette", Width = "Largeur", Height = "Hauteur",
            SheetLayout = "Disposition de la feuille", Columns = "Colonnes", Rows = "Lignes", Margins = "Marge", Gutter = "Gouttière",
            FieldsSection = "Afficher sur l'étiquette", FieldName = "Nom", FieldPrice = "Prix", FieldBarcode = "Code-barres", FieldBarcodeText = "Chiffres du code-barres",
            FieldQr = "Code QR", FieldUnit = "Unité", FieldCategory = "Catégorie", FieldStorage = "Stockage", FieldExpiry = "Date d'expiration", FieldPacked = "Date d'impression", FieldSupplier = "Fournisseur",
            Symbology = "Type de code-barres", AutoInternalBarcode = "Code-barres interne auto si aucun",
            FontScale = "Taille de police",
            Products = "Produits", Cancel = "Annuler", PrintAction = "Imprimer", PrintedLabels = "Imprimé", Failed = "échoué",
            BridgeOffline = "Pont matériel non connecté", PopupBlocked = "Autorisez les pop-ups pour imprimer, ou réessayez.",
            CatMeat = "Viande", CatFish = "Poisson et fruits de mer", CatDairy = "Produits laitiers et œufs", CatVegetables = "Fruits et légumes", CatGrocery = "Épicerie",
            CatFrozen = "Surgelés", CatBakery = "Boulangerie", CatBeverage = "Boissons", CatAlcohol = "Alcool", CatSpice = "Épices et sauces",
            CatNonfood = "Non alimentaire / emballage", CatOther = "Autre",
            StorageFrozen = "Congélateur (−18 °C)", StorageChilled = "Réfrigérateur (0…+5 °C)", StorageCool = "Frais (+8…+15 °C)", StorageAmbient = "Sec / ambiant"
        },

        ["he"] = new()
        {
            PrintLabels = "הדפס תוויות", Loading = "טוען...", Preview = "תצוגה מקדימה", Mm = "מ\"מ", LabelsCount = "תוויות",
            ThermalAsciiNote = "מדפסת תרמית מדפיסה ברקודים וטקסט לטיני/ספרות באופן אמין; טקסט שאינו לטיני מושמט — השתמש במשרד/PDF לטקסט מקומי.",
            LabelTemplate = "סוג תווית", TplWarehouse = "מחסן", TplPrice = "תג מחיר", TplShelf = "תג מדף",
            LabelOutput = "פלט", LabelOutputHint = "גיליון משרד/PDF או מדפסת תוויות תרמית", OutputSheet = "משרד / PDF", OutputThermal = "תרמית",
            LabelSize = "גודל תווית", Width = "רוחב", Height = "גובה",
            SheetLayout = "פריסת גיליון", PageSize = "עמוד", Columns = "עמודות", Rows = "שורות", Margins = "שוליים", Gutter = "מרווח",
            FieldsSection = "הצג בתווית", FieldName = "שם", FieldPrice = "מחיר", FieldBarcode = "ברקוד", FieldBarcodeText = "ספרות ברקוד",
            FieldQr = "קוד QR", FieldUnit = "יחידה", FieldCategory = "קטגוריה", FieldStorage = "אחסון", FieldExpiry = "תאריך תפוגה", FieldPacked = "תאריך הדפסה", FieldSupplier = "ספק",
            Symbology = "סוג ברקוד", Auto = "אוטומטי", AutoInternalBarcode = "ברקוד פנימי אוטומטי כשאין",
            FontScale = "גודל גופן",
            Products = "מוצרים", Copies = "עותקים", Cancel = "ביטול", PrintAction = "הדפס", PrintedLabels = "מודפס", Failed = "נכשל",
            BridgeOffline = "גשר חומרה לא מחובר", PopupBlocked = "אפשר חלונות קופצים להדפסה, או נסה שוב.",
            UnitG = "גרם", UnitKg = "ק\"ג", UnitMl = "מ\"ל", UnitL = "ליטר", UnitPcs = "יח'",
            CatMeat = "בשר", CatFish = "דגים ופירות ים", CatDairy = "מוצרי חלב וביצים", CatVegetables = "פירות וירקות", CatGrocery = "מכולת",
            CatFrozen = "קפואים", CatBakery = "מאפים", CatBeverage = "משקאות", CatAlcohol = "אלכוהול", CatSpice = "תבלינים ורטבים",
            CatNonfood = "לא-מזון / אריזה", CatOther = "אחר",
            StorageFrozen = "מקפיא (−18 °C)", StorageChilled = "מקרר (0…+5 °C)", StorageCool = "קריר (+8…+15 °C)", StorageAmbient = "יבש / טמפ׳ החדר"
        },

        ["hi"] = new()
        {
            PrintLabels = "लेबल प्रिंट करें", Loading = "लोड हो रहा है...", Preview = "पूर्वावलोकन", Mm = "मिमी", LabelsCount = "लेबल",
            ThermalAsciiNote = "थर्मल प्रिंटर बारकोड और लैटिन/अंक विश्वसनीय रूप से छापता है; गैर-लैटिन पाठ छोड़ दिया जाता है — स्थानीयकृत पाठ के लिए ऑफिस/PDF उपयोग करें।",
            LabelTemplate = "लेबल प्रकार", TplWarehouse = "गोदाम", TplPrice = "मूल्य टैग", TplShelf = "शेल्फ टैग",
            LabelOutput = "आउटपुट", LabelOutputHint = "ऑफिस शीट/PDF या थर्मल लेबल प्रिंटर", OutputSheet = "ऑफिस / PDF", OutputThermal = "थर्मल",
            LabelSize = "लेबल आकार", Width = "चौड़ाई", Height = "ऊँचाई",
            SheetLayout = "शीट लेआउट", PageSize = "पृष्ठ", Columns = "स्तंभ", Rows = "पंक्तियाँ", Margins = "हाशिया", Gutter = "अंतर",
            FieldsSection = "लेबल पर दिखाएँ", FieldName = "नाम", FieldPrice = "मूल्य", FieldBarcode = "बारकोड", FieldBarcodeText = "बारकोड अंक",
            FieldQr = "QR कोड", FieldUnit = "इकाई", FieldCategory = "समूह", FieldStorage = "भंडारण", FieldExpiry = "समाप्ति तिथि", FieldPacked = "प्रिंट तिथि", FieldSupplier = "आपूर्तिकर्ता",
            Symbology = "बारकोड प्रकार", Auto = "स्वतः", AutoInternalBarcode = "न होने पर आंतरिक बारकोड",
            FontScale = "फ़ॉन्ट आकार",
            Products = "उत्पाद", Copies = "प्रतियाँ", Cancel = "रद्द करें", PrintAction = "प्रिंट", PrintedLabels = "प्रिंट हुआ", Failed = "विफल",
            BridgeOffline = "Hardware Bridge कनेक्ट नहीं है", PopupBlocked = "प्रिंट के लिए पॉप-अप अनुमति दें और पुनः प्रयास करें।",
            UnitG = "ग्रा", UnitKg = "किग्रा", UnitMl = "मिली", UnitL = "ली", UnitPcs = "पीस",
            CatMeat = "मांस", CatFish = "मछली व समुद्री भोजन", CatDairy = "डेयरी व अंडे", CatVegetables = "फल-सब्ज़ी", CatGrocery = "किराना",
            CatFrozen = "फ्रोज़न", CatBakery = "बेकरी", CatBeverage = "पेय", CatAlcohol = "मदिरा", CatSpice = "मसाले व सॉस",
            CatNonfood = "गैर-खाद्य / पैकेजिंग", CatOther = "अन्य",
            StorageFrozen = "फ्रीज़र (−18 °C)", StorageChilled = "फ्रिज (0…+5 °C)", StorageCool = "ठंडा (+8…+15 °C)", StorageAmbient = "सूखा / सामान्य तापमान"
        },

        ["hr"] = new()
        {
            PrintLabels = "Ispiši naljepnice", Loading = "Učitavanje...", Preview = "Pregled", LabelsCount = "naljepnica",
            ThermalAsciiNote = "Termalni pisač pouzdano ispisuje barkodove i latinicu/brojke; tekst izvan latinice se izostavlja — koristite office/PDF za lokalizirani tekst.",
            LabelTemplate = "Vrsta naljepnice", TplWarehouse = "Skladište", TplPrice = "Cjenovna naljepnica", TplShelf = "Polična naljepnica",
            LabelOutput = "Izlaz", LabelOutputHint = "Uredski list/PDF ili termalni pisač naljepnica", OutputSheet = "Uredski / PDF", OutputThermal = "Termalni",
            LabelSize = "Veličina naljepnice", Width = "Širina", Height = "Visina",
            SheetLayout = "Raspored lista", PageSize = "Stranica", Columns = "Stupci", Rows = "Redovi", Margins = "Margina", Gutter = "Razmak",
            FieldsSection = "Prikaži na naljepnici", FieldName = "Naziv", FieldPrice = "Cijena", FieldBarcode = "Barkod", FieldBarcodeText = "Brojke barkoda",
            FieldQr = "QR kod", FieldUnit = "Jedinica", FieldCategory = "Kategorija", FieldStorage = "Skladištenje", FieldExpiry = "Datum isteka", FieldPacked = "Datum ispisa", FieldSupplier = "Dobavljač",
            Symbology = "Vrsta barkoda", Auto = "Automatski", AutoInternalBarcode = "Automatski interni barkod kada ne postoji",
            FontScale = "Veličina fonta",
            Products = "Proizvodi", Copies = "Kopije", Cancel = "Odustani", PrintAction = "Ispis", PrintedLabels = "Ispisano", Failed = "neuspjelo",
            BridgeOffline = "Hardware Bridge nije povezan", PopupBlocked = "Dopustite skočne prozore za ispis ili pokušajte ponovno.",
            UnitPcs = "kom",
            CatMeat = "Meso", CatFish = "Riba i plodovi mora", CatDairy = "Mliječni proizvodi i jaja", CatVegetables = "Voće i povrće", CatGrocery = "Suha roba",
            CatFrozen = "Smrznuto", CatBakery = "Pekarski proizvodi", CatBeverage = "Pića", CatAlcohol = "Alkohol", CatSpice = "Začini i umaci",
            CatNonfood = "Neprehrambeno / ambalaža", CatOther = "Ostalo",
            StorageFrozen = "Zamrzivač (−18 °C)", StorageChilled = "Hladnjak (0…+5 °C)", StorageCool = "Hladno (+8…+15 °C)", StorageAmbient = "Suho / sobna temperatura"
        },

        ["hu"] = new()
        {
            PrintLabels = "Címkék nyomtatása", Loading = "Betöltés...", Preview = "Előnézet", LabelsCount = "címke",
            ThermalAsciiNote = "A hőnyomtató megbízhatóan nyomtatja a vonalkódokat és a latin betűket/számokat; a nem latin szöveg kimarad — használjon office/PDF-et a lokalizált szöveghez.",
            LabelTemplate = "Címke típusa", TplWarehouse = "Raktár", TplPrice = "Árcímke", TplShelf = "Polccímke",
            LabelOutput = "Kimenet", LabelOutputHint = "Office lap/PDF vagy hőnyomtatós címkenyomtató", OutputThermal = "Hő",
            LabelSize = "Címke mérete", Width = "Szélesség", Height = "Magasság",
            SheetLayout = "Lap elrendezése", PageSize = "Oldal", Columns = "Oszlopok", Rows = "Sorok", Margins = "Margó", Gutter = "Térköz",
            FieldsSection = "Megjelenítés a címkén", FieldName = "Név", FieldPrice = "Ár", FieldBarcode = "Vonalkód", FieldBarcodeText = "Vonalkód számjegyei",
            FieldQr = "QR-kód", FieldUnit = "Egység", FieldCategory = "Kategória", FieldStorage = "Tárolás", FieldExpiry = "Lejárati dátum", FieldPacked = "Nyomtatás dátuma", FieldSupplier = "Beszállító",
            Symbology = "Vonalkód típusa", Auto = "Automatikus", AutoInternalBarcode = "Automatikus belső vonalkód, ha nincs",
            FontScale = "Betűméret",
            Products = "Termékek", Copies = "Példányszám", Cancel = "Mégse", PrintAction = "Nyomtatás", PrintedLabels = "Nyomtatva", Failed = "sikertelen",
            BridgeOffline = "A Hardware Bridge nincs csatlakoztatva", PopupBlocked = "Engedélyezze a felugró ablakokat a nyomtatáshoz, vagy próbálja újra.",
            UnitPcs = "db",
            CatMeat = "Hús", CatFish = "Hal és tenger gyümölcsei", CatDairy = "Tejtermékek és tojás", CatVegetables = "Zöldség és gyümölcs", CatGrocery = "Szárazáru",
            CatFrozen = "Fagyasztott", CatBakery = "Pékáru", CatBeverage = "Italok", CatAlcohol = "Alkohol", CatSpice = "Fűszerek és szószok",
            CatNonfood = "Nem élelmiszer / csomagolás", CatOther = "Egyéb",
            StorageFrozen = "Fagyasztó (−18 °C)", StorageChilled = "Hűtő (0…+5 °C)", StorageCool = "Hűvös (+8…+15 °C)", StorageAmbient = "Száraz / szobahőmérséklet"
        },

        ["hy"] = new()
        {
            PrintLabels = "Տպել պիտակներ", Loading = "Բեռնվում է...", Preview = "Նախադիտում", Mm = "մմ", LabelsCount = "պիտակ",
            ThermalAsciiNote = "Ջերմային տպիչը հուսալիորեն տպում է շտրիխկոդերն ու լատինատառ/թվերը; ոչ-լատինական տեքստը բաց է թողնվում — տեղայնացված տեքստի համար օգտագործեք գրասենյակ/PDF։",
            LabelTemplate = "Պիտակի տեսակ", TplWarehouse = "Պահեստի", TplPrice = "Գնապիտակ", TplShelf = "Դարակի",
            LabelOutput = "Ելք", LabelOutputHint = "Գրասենյակային թերթ/PDF կամ ջերմային պիտակի տպիչ", OutputSheet = "Գրասենյակ / PDF", OutputThermal = "Ջերմային",
            LabelSize = "Պիտակի չափ", Width = "Լայնք", Height = "Բարձրություն",
            SheetLayout = "Թերթի դասավորություն", PageSize = "Էջ", Columns = "Սյուներ", Rows = "Տողեր", Margins = "Լուսանցք", Gutter = "Բացակ",
            FieldsSection = "Ցույց տալ պիտակին", FieldName = "Անուն", FieldPrice = "Գին", FieldBarcode = "Շտրիխկոդ", FieldBarcodeText = "Շտրիխկոդի թվեր",
            FieldQr = "QR-կոդ", FieldUnit = "Միավոր", FieldCategory = "Խումբ", FieldStorage = "Պահպանում", FieldExpiry = "Պիտանելիության ժամկետ", FieldPacked = "Տպման ամսաթիվ", FieldSupplier = "Մատակարար",
            Symbology = "Շտրիխկոդի տեսակ", Auto = "Ավտո", AutoInternalBarcode = "Ներքին շտրիխկոդ, եթե չկա",
            FontScale = "Տառաչափ",
            Products = "Ապրանքներ", Copies = "Պատճեններ", Cancel = "Չեղարկել", PrintAction = "Տպել", PrintedLabels = "Տպված", Failed = "ձախողված",
            BridgeOffline = "Hardware Bridge-ը միացված չէ", PopupBlocked = "Տպելու համար թույլատրեք պատուհանները և կրկին փորձեք։",
            UnitG = "գ", UnitKg = "կգ", UnitMl = "մլ", UnitL = "լ", UnitPcs = "հատ",
            CatMeat = "Միս", CatFish = "Ձուկ և ծովամթերք", CatDairy = "Կաթնամթերք և ձու", CatVegetables = "Բանջարեղեն և մրգեր", CatGrocery = "Մթերային",
            CatFrozen = "Սառեցված", CatBakery = "Հաց և թխվածք", CatBeverage = "Ըմպելիքներ", CatAlcohol = "Ալկոհոլ", CatSpice = "Համեմունքներ և սոուսներ",
            CatNonfood = "Ոչ պարենային / փաթեթավորում", CatOther = "Այլ",
            StorageFrozen = "Սառնախցիկ (−18 °C)", StorageChilled = "Սառնարան (0…+5 °C)", StorageCool = "Զով (+8…+15 °C)", StorageAmbient = "Չոր / սենյակային"
        },

        ["id"] = new()
        {
            PrintLabels = "Cetak label", Loading = "Memuat...", Preview = "Pratinjau", LabelsCount = "label",
            ThermalAsciiNote = "Printer termal mencetak barcode dan teks Latin/angka dengan andal; teks non-Latin dihilangkan — gunakan kantor/PDF untuk teks lokal.",
            LabelTemplate = "Jenis label", TplWarehouse = "Gudang", TplPrice = "Label harga", TplShelf = "Label rak",
            LabelOutputHint = "Lembar kantor/PDF atau printer label termal", OutputSheet = "Kantor / PDF", OutputThermal = "Termal",
            LabelSize = "Ukuran label", Width = "Lebar", Height = "Tinggi",
            SheetLayout = "Tata letak lembar", PageSize = "Halaman", Columns = "Kolom", Rows = "Baris",
            FieldsSection = "Tampilkan pada label", FieldName = "Nama", FieldPrice = "Harga", FieldBarcodeText = "Digit barcode", FieldQr = "Kode QR", FieldCategory = "Kategori", FieldStorage = "Penyimpanan", FieldExpiry = "Tanggal kedaluwarsa", FieldPacked = "Tanggal cetak", FieldSupplier = "Pemasok",
            Symbology = "Jenis barcode", Auto = "Otomatis", AutoInternalBarcode = "Barcode internal otomatis jika tidak ada",
            FontScale = "Ukuran font",
            Products = "Produk", Copies = "Salinan", Cancel = "Batal", PrintAction = "Cetak", PrintedLabels = "Dicetak", Failed = "gagal",
            BridgeOffline = "Hardware Bridge tidak terhubung", PopupBlocked = "Izinkan pop-up untuk mencetak, atau coba lagi.",
            CatMeat = "Daging", CatFish = "Ikan & makanan laut", CatDairy = "Susu & telur", CatVegetables = "Sayur & buah", CatGrocery = "Sembako",
            CatFrozen = "Beku", CatBakery = "Roti & kue", CatBeverage = "Minuman", CatAlcohol = "Alkohol", CatSpice = "Bumbu & saus",
            CatNonfood = "Nonpangan / kemasan", CatOther = "Lainnya",
            StorageChilled = "Kulkas (0…+5 °C)", StorageCool = "Sejuk (+8…+15 °C)", StorageAmbient = "Kering / suhu ruang"
        },

        ["it"] = new()
        {
            PrintLabels = "Stampa etichette", Loading = "Caricamento...", Preview = "Anteprima", LabelsCount = "etichette",
            ThermalAsciiNote = "La stampante termica stampa codici a barre e caratteri latini/numeri in modo affidabile; il testo non latino viene omesso — usa office/PDF per testo localizzato.",
            LabelTemplate = "Tipo di etichetta", TplWarehouse = "Magazzino", TplPrice = "Etichetta prezzo", TplShelf = "Etichetta scaffale",
            LabelOutputHint = "Foglio Office/PDF o stampante termica per etichette", OutputSheet = "Ufficio / PDF", OutputThermal = "Termico",
            LabelSize = "Dimensione etichetta", Width = "Larghezza", Height = "Altezza",
            SheetLayout = "Layout foglio", PageSize = "Pagina", Columns = "Colonne", Rows = "Righe", Margins = "Margine", Gutter = "Interspazio",
            FieldsSection = "Mostra sull'etichetta", FieldName = "Nome", FieldPrice = "Prezzo", FieldBarcode = "Codice a barre", FieldBarcodeText = "Cifre del codice a barre",
            FieldQr = "Codice QR", FieldUnit = "Unità", FieldCategory = "Categoria", FieldStorage = "Magazzino", FieldExpiry = "Data di scadenza", FieldPacked = "Data di stampa", FieldSupplier = "Fornitore",
            Symbology = "Tipo di codice a barre", AutoInternalBarcode = "Codice a barre interno automatico se assente",
            FontScale = "Dimensione del carattere",
            Products = "Prodotti", Copies = "Copie", Cancel = "Annulla", PrintAction = "Stampa", PrintedLabels = "Stampato", Failed = "fallito",
            BridgeOffline = "Hardware Bridge non connesso", PopupBlocked = "Consenti i pop-up per stampare o riprova.",
            UnitPcs = "pz",
            CatMeat = "Carne", CatFish = "Pesce e frutti di mare", CatDairy = "Latticini e uova", CatVegetables = "Ortofrutta", CatGrocery = "Dispensa",
            CatFrozen = "Surgelati", CatBakery = "Panetteria", CatBeverage = "Bevande", CatAlcohol = "Alcolici", CatSpice = "Spezie e salse",
            CatNonfood = "Non alimentare / imballaggio", CatOther = "Altro",
            StorageFrozen = "Congelatore (−18 °C)", StorageChilled = "Frigorifero (0…+5 °C)", StorageCool = "Fresco (+8…+15 °C)", StorageAmbient = "Secco / ambiente"
        },

        ["ja"] = new()
        {
            PrintLabels = "ラベルを印刷", Loading = "読み込み中...", Preview = "プレビュー", LabelsCount = "ラベル",
            ThermalAsciiNote = "サーマルプリンターはバーコードとラテン文字/数字を確実に印刷します; 非ラテン文字は省略されます — ローカライズされたテキストにはオフィス/PDFを使用してください。",
            LabelTemplate = "ラベルタイプ", TplWarehouse = "倉庫", TplPrice = "価格タグ", TplShelf = "棚タグ",
            LabelOutput = "出力", LabelOutputHint = "オフィスシート/PDFまたはサーマルラベルプリンター", OutputSheet = "オフィス / PDF", OutputThermal = "サーマル",
            LabelSize = "ラベルサイズ", Width = "幅", Height = "高さ",
            SheetLayout = "シートレイアウト", PageSize = "ページ", Columns = "列", Rows = "行", Margins = "余白", Gutter = "ガター",
            FieldsSection = "ラベルに表示", FieldName = "名前", FieldPrice = "価格", FieldBarcode = "バーコード", FieldBarcodeText = "バーコードの数字",
            FieldQr = "QRコード", FieldUnit = "単位", FieldCategory = "カテゴリー", FieldStorage = "保管", FieldExpiry = "有効期限", FieldPacked = "印刷日", FieldSupplier = "サプライヤー",
            Symbology = "バーコードタイプ", Auto = "自動", AutoInternalBarcode = "バーコードがない場合は自動内部バーコード",
            FontScale = "フォントサイズ",
            Products = "製品", Copies = "コピー", Cancel = "キャンセル", PrintAction = "印刷", PrintedLabels = "印刷済み", Failed = "失敗",
            BridgeOffline = "ハードウェアブリッジが接続されていません", PopupBlocked = "印刷するにはポップアップを許可するか、再試行してください。",
            UnitL = "L", UnitPcs = "個",
            CatMeat = "精肉", CatFish = "魚介", CatDairy = "乳製品・卵", CatVegetables = "青果", CatGrocery = "乾物・食料品",
            CatFrozen = "冷凍", CatBakery = "ベーカリー", CatBeverage = "飲料", CatAlcohol = "酒類", CatSpice = "調味料・ソース",
            CatNonfood = "非食品・包装", CatOther = "その他",
            StorageFrozen = "冷凍 (−18 °C)", StorageChilled = "冷蔵 (0…+5 °C)", StorageCool = "冷暗所 (+8…+15 °C)", StorageAmbient = "常温・乾燥"
        },

        ["ka"] = new()
        {
            PrintLabels = "ეტიკეტების ბეჭდვა", Loading = "იტვირთება...", Preview = "წინასწარი ხედი", Mm = "მმ", LabelsCount = "ეტიკეტი",
            ThermalAsciiNote = "თერმოპრინტერი საიმედოდ ბეჭდავს შტრიხკოდებსა და ლათინურს/ციფრებს; არალათინური ტექსტი გამოტოვებულია — ლოკალიზებული ტექსტისთვის გამოიყენეთ ოფისი/PDF.",
            LabelTemplate = "ეტიკეტის ტიპი", TplWarehouse = "საწყობის", TplPrice = "ფასწარწერა", TplShelf = "თაროს",
            LabelOutput = "გამოტანა", LabelOutputHint = "ოფისის ფურცელი/PDF ან თერმოპრინტერი", OutputSheet = "ოფისი / PDF", OutputThermal = "თერმო",
            LabelSize = "ეტიკეტის ზომა", Width = "სიგანე", Height = "სიმაღლე",
            SheetLayout = "ფურცლის განლაგება", PageSize = "გვერდი", Columns = "სვეტი", Rows = "მწკრივი", Margins = "მინდორი", Gutter = "დაშორება",
            FieldsSection = "ეტიკეტზე ჩვენება", FieldName = "სახელი", FieldPrice = "ფასი", FieldBarcode = "შტრიხკოდი", FieldBarcodeText = "შტრიხკოდის ციფრები",
            FieldQr = "QR-კოდი", FieldUnit = "ერთეული", FieldCategory = "ჯგუფი", FieldStorage = "შენახვა", FieldExpiry = "ვარგისიანობის ვადა", FieldPacked = "ბეჭდვის თარიღი", FieldSupplier = "მომწოდებელი",
            Symbology = "შტრიხკოდის ტიპი", Auto = "ავტო", AutoInternalBarcode = "შიდა შტრიხკოდი, თუ არ აქვს",
            FontScale = "შრიფტის ზომა",
            Products = "პროდუქტები", Copies = "ასლები", Cancel = "გაუქმება", PrintAction = "ბეჭდვა", PrintedLabels = "დაიბეჭდა", Failed = "შეცდომა",
            BridgeOffline = "Hardware Bridge არ არის დაკავშირებული", PopupBlocked = "ბეჭდვისთვის დაუშვით ამომხტარი ფანჯრები და სცადეთ ხელახლა.",
            UnitG = "გ", UnitKg = "კგ", UnitMl = "მლ", UnitL = "ლ", UnitPcs = "ც",
            CatMeat = "ხორცი", CatFish = "თევზი და ზღვის პროდუქტი", CatDairy = "რძის პროდუქტი და კვერცხი", CatVegetables = "ბოსტნეული და ხილი", CatGrocery = "ბაყალი",
            CatFrozen = "გაყინული", CatBakery = "პური და საცხობი", CatBeverage = "სასმელები", CatAlcohol = "ალკოჰოლი", CatSpice = "სანელებლები და სოუსები",
            CatNonfood = "სამეურნეო / შესაფუთი", CatOther = "სხვა",
            StorageFrozen = "საყინულე (−18 °C)", StorageChilled = "მაცივარი (0…+5 °C)", StorageCool = "გრილი (+8…+15 °C)", StorageAmbient = "მშრალი / ოთახის ტემპ."
        },

        ["kk"] = new()
        {
            PrintLabels = "Жапсырмаларды басып шығару", Loading = "Жүктелуде...", Preview = "Алдын ала қарау", Mm = "мм", LabelsCount = "жапсырмалар",
            ThermalAsciiNote = "Термиялық принтер штрих-кодтарды және латын/сандықтарды сенімді басып шығарады; латын емес мәтіндер өткізіледі — жергіліктендірілген мәтін үшін кеңсе/PDF қолданыңыз.",
            LabelTemplate = "Жапсырма түрі", TplWarehouse = "Қойма", TplPrice = "Баға белгісі", TplShelf = "Сөре белгісі",
            LabelOutput = "Шығару", LabelOutputHint = "Кеңсе парағы/PDF немесе термиялық жапсырма принтері", OutputSheet = "Кеңсе / PDF", OutputThermal = "Термиялық",
            LabelSize = "Жапсырма өлшемі", Width = "Ені", Height = "Биіктігі",
            SheetLayout = "Парақ орналасуы", PageSize = "Бет", Columns = "Бағандар", Rows = "Қатарлар", Margins = "Шеткі", Gutter = "Аралық",
            FieldsSection = "Жапсырмада көрсету", FieldName = "Атауы", FieldPrice = "Бағасы", FieldBarcode = "Штрих-код", FieldBarcodeText = "Штрих-код цифрлары",
            FieldQr = "QR коды", FieldUnit = "Өлшем бірлігі", FieldCategory = "Санат", FieldStorage = "Сақтау", FieldExpiry = "Жарамдылық мерзімі", FieldPacked = "Басып шығару күні", FieldSupplier = "Жеткізуші",
            Symbology = "Штрих-код түрі", Auto = "Авто", AutoInternalBarcode = "Штрих-код жоқ кезде авто ішкі штрих-код",
            FontScale = "Қаріп өлшемі",
            Products = "Өнімдер", Copies = "Көшірмелер", Cancel = "Болдырмау", PrintAction = "Басып шығару", PrintedLabels = "Басылған", Failed = "сәтсіз",
            BridgeOffline = "Құрылғы көпірі қосылмаған", PopupBlocked = "Басып шығару үшін қалқымалы терезелерге рұқсат беріңіз немесе қайта көріңіз.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "дана",
            CatMeat = "Ет", CatFish = "Балық және теңіз өнімдері", CatDairy = "Сүт өнімдері және жұмыртқа", CatVegetables = "Көкөніс пен жеміс", CatGrocery = "Бакалея",
            CatFrozen = "Мұздатылған", CatBakery = "Нан және тоқаш", CatBeverage = "Сусындар", CatAlcohol = "Алкоголь", CatSpice = "Дәмдеуіш пен тұздықтар",
            CatNonfood = "Азық-түлік емес / қаптама", CatOther = "Басқа",
            StorageFrozen = "Мұздатқыш (−18 °C)", StorageChilled = "Тоңазытқыш (0…+5 °C)", StorageCool = "Салқын (+8…+15 °C)", StorageAmbient = "Құрғақ / бөлме темп."
        },

        ["ko"] = new()
        {
            PrintLabels = "라벨 인쇄", Loading = "로딩 중...", Preview = "미리보기", LabelsCount = "라벨",
            ThermalAsciiNote = "열전사 프린터는 바코드와 라틴어/숫자를 신뢰성 있게 인쇄합니다; 비라틴어 텍스트는 생략됩니다 — 현지화된 텍스트는 사무실/PDF를 사용하세요.",
            LabelTemplate = "라벨 유형", TplWarehouse = "창고", TplPrice = "가격표", TplShelf = "선반 태그",
            LabelOutput = "출력", LabelOutputHint = "사무실 시트/PDF 또는 열전사 라벨 프린터", OutputSheet = "사무실 / PDF", OutputThermal = "열전사",
            LabelSize = "라벨 크기", Width = "너비", Height = "높이",
            SheetLayout = "시트 레이아웃", PageSize = "페이지", Columns = "열", Rows = "행", Margins = "여백", Gutter = "간격",
            FieldsSection = "라벨에 표시", FieldName = "이름", FieldPrice = "가격", FieldBarcode = "바코드", FieldBarcodeText = "바코드 숫자",
            FieldQr = "QR 코드", FieldUnit = "단위", FieldCategory = "카테고리", FieldStorage = "저장", FieldExpiry = "유효기간", FieldPacked = "인쇄 날짜", FieldSupplier = "공급업체",
            Symbology = "바코드 유형", Auto = "자동", AutoInternalBarcode = "없을 때 자동 내부 바코드",
            FontScale = "글꼴 크기",
            Products = "제품", Copies = "복사본", Cancel = "취소", PrintAction = "인쇄", PrintedLabels = "인쇄됨", Failed = "실패",
            BridgeOffline = "하드웨어 브릿지가 연결되지 않음", PopupBlocked = "인쇄를 위해 팝업을 허용하거나 다시 시도하세요.",
            UnitL = "L", UnitPcs = "개",
            CatMeat = "육류", CatFish = "수산물", CatDairy = "유제품·계란", CatVegetables = "청과", CatGrocery = "건식품·식료품",
            CatFrozen = "냉동", CatBakery = "베이커리", CatBeverage = "음료", CatAlcohol = "주류", CatSpice = "양념·소스",
            CatNonfood = "비식품·포장", CatOther = "기타",
            StorageFrozen = "냉동 (−18 °C)", StorageChilled = "냉장 (0…+5 °C)", StorageCool = "서늘 (+8…+15 °C)", StorageAmbient = "실온·건조"
        },

        ["lt"] = new()
        {
            PrintLabels = "Spausdinti etiketes", Loading = "Kraunama...", Preview = "Peržiūra", LabelsCount = "etiketės",
            ThermalAsciiNote = "Terminis spausdintuvas patikimai spausdina brūkšninius kodus ir lotyniškas raides/skaitmenis; tekstas, kuriame naudojami ne lotyniški ženklai, praleidžiamas — lokalizuotam tekstui naudokite office/PDF.",
            LabelTemplate = "Etiketės tipas", TplWarehouse = "Sandėlis", TplPrice = "Kainos etiketė", TplShelf = "Lentynos etiketė",
            LabelOutput = "Išvestis", LabelOutputHint = "Biuro lapas/PDF arba terminis etikečių spausdintuvas", OutputSheet = "Biuro / PDF", OutputThermal = "Terminis",
            LabelSize = "Etiketės dydis", Width = "Plotis", Height = "Aukštis",
            SheetLayout = "Lapo išdėstymas", PageSize = "Puslapis", Columns = "Stulpeliai", Rows = "Eilutės", Margins = "Paraštė", Gutter = "Tarpas",
            FieldsSection = "Rodyti etiketėje", FieldName = "Pavadinimas", FieldPrice = "Kaina", FieldBarcode = "Brūkšninis kodas", FieldBarcodeText = "Brūkšninio kodo skaitmenys",
            FieldQr = "QR kodas", FieldUnit = "Vienetas", FieldCategory = "Kategorija", FieldStorage = "Laikymas", FieldExpiry = "Galiojimo data", FieldPacked = "Spausdinimo data", FieldSupplier = "Tiekėjas",
            Symbology = "Brūkšninio kodo tipas", Auto = "Automatinis", AutoInternalBarcode = "Automatinis vidinis brūkšninis kodas, jei jo nėra",
            FontScale = "Šrifto dydis",
            Products = "Produktai", Copies = "Kopijos", Cancel = "Atšaukti", PrintAction = "Spausdinti", PrintedLabels = "Atspausdinta", Failed = "nepavyko",
            BridgeOffline = "„Hardware Bridge“ neprijungtas", PopupBlocked = "Leiskite iškylančius langus spausdinimui arba bandykite dar kartą.",
            UnitPcs = "vnt.",
            CatMeat = "Mėsa", CatFish = "Žuvis ir jūros gėrybės", CatDairy = "Pieno produktai ir kiaušiniai", CatVegetables = "Vaisiai ir daržovės", CatGrocery = "Sausi produktai",
            CatFrozen = "Šaldyta", CatBakery = "Kepiniai", CatBeverage = "Gėrimai", CatAlcohol = "Alkoholis", CatSpice = "Prieskoniai ir padažai",
            CatNonfood = "Nemaistiniai / pakuotė", CatOther = "Kita",
            StorageFrozen = "Šaldiklis (−18 °C)", StorageChilled = "Šaldytuvas (0…+5 °C)", StorageCool = "Vėsu (+8…+15 °C)", StorageAmbient = "Sausa / kambario temperatūra"
        },

        ["mk"] = new()
        {
            PrintLabels = "Печати етикети", Loading = "Вчитување...", Preview = "Преглед", Mm = "мм", LabelsCount = "етикети",
            ThermalAsciiNote = "Термалниот печатач сигурно печати баркодови и латиница/цифри; текст надвор од латиницата се изостава — користете канцелариски/PDF за локализиран текст.",
            LabelTemplate = "Тип на етикета", TplWarehouse = "Магацин", TplPrice = "Ценовна етикета", TplShelf = "Полична етикета",
            LabelOutput = "Излез", LabelOutputHint = "Канцелариски лист/PDF или термален печатач за етикети", OutputSheet = "Канцелариски / PDF", OutputThermal = "Термален",
            LabelSize = "Големина на етикета", Width = "Ширина", Height = "Висина",
            SheetLayout = "Распоред на лист", PageSize = "Страница", Columns = "Колони", Rows = "Редови", Margins = "Маргина", Gutter = "Растојание",
            FieldsSection = "Прикажи на етикета", FieldName = "Име", FieldPrice = "Цена", FieldBarcode = "Баркод", FieldBarcodeText = "Цифри на баркод",
            FieldQr = "QR код", FieldUnit = "Единица", FieldCategory = "Категорија", FieldStorage = "Складирање", FieldExpiry = "Датум на истек", FieldPacked = "Датум на печатење", FieldSupplier = "Добавувач",
            Symbology = "Тип на баркод", Auto = "Автоматски", AutoInternalBarcode = "Автоматски интерен баркод кога нема",
            FontScale = "Големина на фонт",
            Products = "Производи", Copies = "Копии", Cancel = "Откажи", PrintAction = "Печати", PrintedLabels = "Испечатено", Failed = "неуспешно",
            BridgeOffline = "Hardware Bridge не е поврзан", PopupBlocked = "Дозволете скокачки прозорци за печатење, или пробајте повторно.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "ком",
            CatMeat = "Месо", CatFish = "Риба и морски плодови", CatDairy = "Млечни производи и јајца", CatVegetables = "Овошје и зеленчук", CatGrocery = "Сува стока",
            CatFrozen = "Замрзнато", CatBakery = "Пекарски производи", CatBeverage = "Пијалаци", CatAlcohol = "Алкохол", CatSpice = "Зачини и сосови",
            CatNonfood = "Непрехранбено / амбалажа", CatOther = "Друго",
            StorageFrozen = "Замрзнувач (−18 °C)", StorageChilled = "Фрижидер (0…+5 °C)", StorageCool = "Ладно (+8…+15 °C)", StorageAmbient = "Суво / собна температура"
        },

        ["ms"] = new()
        {
            PrintLabels = "Cetak label", Loading = "Memuatkan...", Preview = "Pratonton", LabelsCount = "label",
            ThermalAsciiNote = "Pencetak terma mencetak kod bar dan huruf/angka Latin dengan boleh dipercayai; teks di luar Latin ditinggalkan — gunakan office/PDF untuk teks setempat.",
            LabelTemplate = "Jenis label", TplWarehouse = "Gudang", TplPrice = "Label harga", TplShelf = "Label rak",
            LabelOutputHint = "Helaian pejabat/PDF atau pencetak label terma", OutputSheet = "Pejabat / PDF", OutputThermal = "Terma",
            LabelSize = "Saiz label", Width = "Lebar", Height = "Tinggi",
            SheetLayout = "Susun atur helaian", PageSize = "Halaman", Columns = "Lajur", Rows = "Baris", Margins = "Jidar", Gutter = "Jarak",
            FieldsSection = "Papar pada label", FieldName = "Nama", FieldPrice = "Harga", FieldBarcode = "Kod bar", FieldBarcodeText = "Digit kod bar",
            FieldQr = "Kod QR", FieldCategory = "Kategori", FieldStorage = "Penyimpanan", FieldExpiry = "Tarikh luput", FieldPacked = "Tarikh cetak", FieldSupplier = "Pembekal",
            Symbology = "Jenis kod bar", Auto = "Automatik", AutoInternalBarcode = "Kod bar dalaman automatik apabila tiada",
            FontScale = "Saiz fon",
            Products = "Produk", Copies = "Salinan", Cancel = "Batal", PrintAction = "Cetak", PrintedLabels = "Dicetak", Failed = "gagal",
            BridgeOffline = "Hardware Bridge tidak disambungkan", PopupBlocked = "Benarkan tetingkap timbul untuk mencetak, atau cuba lagi.",
            UnitPcs = "biji",
            CatMeat = "Daging", CatFish = "Ikan & makanan laut", CatDairy = "Tenusu & telur", CatVegetables = "Sayur-sayuran & buah-buahan", CatGrocery = "Barangan kering",
            CatFrozen = "Beku", CatBakery = "Produk bakeri", CatBeverage = "Minuman", CatAlcohol = "Alkohol", CatSpice = "Rempah & sos",
            CatNonfood = "Bukan makanan / pembungkusan", CatOther = "Lain-lain",
            StorageFrozen = "Peti sejuk beku (−18 °C)", StorageChilled = "Peti sejuk (0…+5 °C)", StorageCool = "Sejuk (+8…+15 °C)", StorageAmbient = "Kering / suhu bilik"
        },

        ["mt"] = new()
        {
            PrintLabels = "Ipprintja tikketti", Loading = "Qed jgħabbi...", Preview = "Anteprima", LabelsCount = "tikketti",
            ThermalAsciiNote = "Il-printer termali jipprintja b'mod affidabbli barcodes u ittri/numri Latini; test barra mill-alfabett Latin jitħalla barra — uża office/PDF għal test lokalizzat.",
            LabelTemplate = "Tip ta' tikketta", TplWarehouse = "Maħżen", TplPrice = "Tikketta tal-prezz", TplShelf = "Tikketta tal-ixkaffa",
            LabelOutputHint = "Karta tal-uffiċċju/PDF jew printer termali tat-tikketti", OutputSheet = "Uffiċċju / PDF", OutputThermal = "Termali",
            LabelSize = "Daqs tat-tikketta", Width = "Wisa'", Height = "Għoli",
            SheetLayout = "Tqassim tal-karta", PageSize = "Paġna", Columns = "Kolonni", Rows = "Ringieli", Margins = "Marġni", Gutter = "Spazju",
            FieldsSection = "Uri fuq it-tikketta", FieldName = "Isem", FieldPrice = "Prezz", FieldBarcodeText = "Numri tal-barcode", FieldQr = "Kodiċi QR", FieldUnit = "Unità", FieldCategory = "Kategorija", FieldStorage = "Ħażna", FieldExpiry = "Data ta' skadenza", FieldPacked = "Data tal-istampar", FieldSupplier = "Fornitur",
            Symbology = "Tip ta' barcode", Auto = "Awtomatiku", AutoInternalBarcode = "Barcode intern awtomatiku meta ma jkun hemm ebda wieħed",
            FontScale = "Daqs tat-tipa",
            Products = "Prodotti", Copies = "Kopji", Cancel = "Ikkanċella", PrintAction = "Ipprintja", PrintedLabels = "Ipprintjati", Failed = "falliet",
            BridgeOffline = "Hardware Bridge mhux konness", PopupBlocked = "Ippermetti pop-ups biex tipprintja, jew erġa' pprova.",
            UnitPcs = "biċ",
            CatMeat = "Laħam", CatFish = "Ħut u frott tal-baħar", CatDairy = "Prodotti tal-ħalib u bajd", CatVegetables = "Ħaxix u frott", CatGrocery = "Oġġetti niexfa",
            CatFrozen = "Iffriżat", CatBakery = "Prodotti tal-fran", CatBeverage = "Xarbiet", CatAlcohol = "Alkoħol", CatSpice = "Ħwawar u zlazi",
            CatNonfood = "Mhux ikel / imballaġġ", CatOther = "Ieħor",
            StorageFrozen = "Friża (−18 °C)", StorageChilled = "Friġġ (0…+5 °C)", StorageCool = "Frisk (+8…+15 °C)", StorageAmbient = "Niexef / temperatura tal-kamra"
        },

        ["nl"] = new()
        {
            PrintLabels = "Etiketten printen", Loading = "Laden...", Preview = "Voorbeeld", LabelsCount = "etiketten",
            ThermalAsciiNote = "De thermische printer drukt barcodes en Latijnse letters/cijfers betrouwbaar af; tekst buiten het Latijnse alfabet wordt weggelaten — gebruik office/PDF voor gelokaliseerde tekst.",
            LabelTemplate = "Etikettype", TplWarehouse = "Magazijn", TplPrice = "Prijskaartje", TplShelf = "Schaplabel",
            LabelOutput = "Uitvoer", LabelOutputHint = "Office-blad/PDF of thermische etikettenprinter", OutputThermal = "Thermisch",
            LabelSize = "Etiketformaat", Width = "Breedte", Height = "Hoogte",
            SheetLayout = "Bladindeling", PageSize = "Pagina", Columns = "Kolommen", Rows = "Rijen", Margins = "Marge", Gutter = "Tussenruimte",
            FieldsSection = "Weergeven op etiket", FieldName = "Naam", FieldPrice = "Prijs", FieldBarcodeText = "Barcodecijfers", FieldQr = "QR-code", FieldUnit = "Eenheid", FieldCategory = "Categorie", FieldStorage = "Opslag", FieldExpiry = "Vervaldatum", FieldPacked = "Printdatum", FieldSupplier = "Leverancier",
            Symbology = "Barcodetype", Auto = "Automatisch", AutoInternalBarcode = "Automatische interne barcode indien geen aanwezig",
            FontScale = "Lettergrootte",
            Products = "Producten", Copies = "Kopieën", Cancel = "Annuleren", PrintAction = "Printen", PrintedLabels = "Geprint", Failed = "mislukt",
            BridgeOffline = "Hardware Bridge niet verbonden", PopupBlocked = "Sta pop-ups toe om te printen, of probeer het opnieuw.",
            UnitPcs = "st.",
            CatMeat = "Vlees", CatFish = "Vis & zeevruchten", CatDairy = "Zuivel & eieren", CatVegetables = "Groenten & fruit", CatGrocery = "Kruidenierswaren",
            CatFrozen = "Diepvries", CatBakery = "Bakkerijproducten", CatBeverage = "Dranken", CatSpice = "Kruiden & sauzen",
            CatNonfood = "Non-food / verpakking", CatOther = "Overig",
            StorageFrozen = "Vriezer (−18 °C)", StorageChilled = "Koelkast (0…+5 °C)", StorageCool = "Koel (+8…+15 °C)", StorageAmbient = "Droog / kamertemperatuur"
        },

        ["no"] = new()
        {
            PrintLabels = "Skriv ut etiketter", Loading = "Laster...", Preview = "Forhåndsvisning", LabelsCount = "etiketter",
            ThermalAsciiNote = "Termoskriveren skriver pålitelig ut strekkoder og latinske bokstaver/tall; tekst utenfor det latinske alfabetet utelates — bruk office/PDF for lokalisert tekst.",
            LabelTemplate = "Etiketttype", TplWarehouse = "Lager", TplPrice = "Prisetikett", TplShelf = "Hylleetikett",
            LabelOutput = "Utdata", LabelOutputHint = "Office-ark/PDF eller termisk etikettskriver", OutputThermal = "Termisk",
            LabelSize = "Etikettstørrelse", Width = "Bredde", Height = "Høyde",
            SheetLayout = "Arkoppsett", PageSize = "Side", Columns = "Kolonner", Rows = "Rader", Margins = "Marg", Gutter = "Mellomrom",
            FieldsSection = "Vis på etiketten", FieldName = "Navn", FieldPrice = "Pris", FieldBarcode = "Strekkode", FieldBarcodeText = "Strekkodetall",
            FieldQr = "QR-kode", FieldUnit = "Enhet", FieldCategory = "Kategori", FieldStorage = "Lagring", FieldExpiry = "Utløpsdato", FieldPacked = "Utskriftsdato", FieldSupplier = "Leverandør",
            Symbology = "Strekkodetype", Auto = "Automatisk", AutoInternalBarcode = "Automatisk intern strekkode når ingen finnes",
            FontScale = "Skriftstørrelse",
            Products = "Produkter", Copies = "Kopier", Cancel = "Avbryt", PrintAction = "Skriv ut", PrintedLabels = "Utskrevet", Failed = "mislyktes",
            BridgeOffline = "Hardware Bridge er ikke tilkoblet", PopupBlocked = "Tillat sprettoppvinduer for utskrift, eller prøv igjen.",
            UnitPcs = "stk",
            CatMeat = "Kjøtt", CatFish = "Fisk og sjømat", CatDairy = "Meieriprodukter og egg", CatVegetables = "Frukt og grønt", CatGrocery = "Tørrvarer",
            CatFrozen = "Frossen", CatBakery = "Bakervarer", CatBeverage = "Drikkevarer", CatAlcohol = "Alkohol", CatSpice = "Krydder og sauser",
            CatNonfood = "Ikke-mat / emballasje", CatOther = "Annet",
            StorageFrozen = "Fryser (−18 °C)", StorageChilled = "Kjøleskap (0…+5 °C)", StorageCool = "Kjølig (+8…+15 °C)", StorageAmbient = "Tørt / romtemperatur"
        },

        ["pl"] = new()
        {
            PrintLabels = "Drukuj etykiety", Loading = "Ładowanie...", Preview = "Podgląd", LabelsCount = "etykiety",
            ThermalAsciiNote = "Drukarka termiczna drukuje kody kreskowe i cyfry łacińskie niezawodnie; tekst niełaciński jest pomijany — użyj biurowego/PDF dla zlokalizowanego tekstu.",
            LabelTemplate = "Typ etykiety", TplWarehouse = "Magazyn", TplPrice = "Etykieta cenowa", TplShelf = "Etykieta półkowa",
            LabelOutput = "Wyjście", LabelOutputHint = "Arkusz biurowy/PDF lub drukarka etykiet termicznych", OutputSheet = "Biurowy / PDF", OutputThermal = "Termiczny",
            LabelSize = "Rozmiar etykiety", Width = "Szerokość", Height = "Wysokość",
            SheetLayout = "Układ arkusza", PageSize = "Strona", Columns = "Kolumny", Rows = "Wiersze", Margins = "Margines", Gutter = "Rowek",
            FieldsSection = "Pokaż na etykiecie", FieldName = "Nazwa", FieldPrice = "Cena", FieldBarcode = "Kod kreskowy", FieldBarcodeText = "Cyfry kodu kreskowego",
            FieldQr = "Kod QR", FieldUnit = "Jednostka", FieldCategory = "Kategoria", FieldStorage = "Magazyn", FieldExpiry = "Data ważności", FieldPacked = "Data druku", FieldSupplier = "Dostawca",
            Symbology = "Typ kodu kreskowego", AutoInternalBarcode = "Automatyczny wewnętrzny kod kreskowy, gdy brak",
            FontScale = "Rozmiar czcionki",
            Products = "Produkty", Copies = "Kopie", Cancel = "Anuluj", PrintAction = "Drukuj", PrintedLabels = "Wydrukowane", Failed = "niepowodzenie",
            BridgeOffline = "Hardware Bridge nie jest podłączony", PopupBlocked = "Zezwól na wyskakujące okienka, aby drukować, lub spróbuj ponownie.",
            UnitPcs = "szt.",
            CatMeat = "Mięso", CatFish = "Ryby i owoce morza", CatDairy = "Nabiał i jaja", CatVegetables = "Owoce i warzywa", CatGrocery = "Artykuły spożywcze",
            CatFrozen = "Mrożonki", CatBakery = "Pieczywo", CatBeverage = "Napoje", CatAlcohol = "Alkohol", CatSpice = "Przyprawy i sosy",
            CatNonfood = "Nieżywnościowe / opakowania", CatOther = "Inne",
            StorageFrozen = "Zamrażarka (−18 °C)", StorageChilled = "Lodówka (0…+5 °C)", StorageCool = "Chłodne (+8…+15 °C)", StorageAmbient = "Suche / temp. pokojowa"
        },

        ["pt"] = new()
        {
            PrintLabels = "Imprimir etiquetas", Loading = "Carregando...", Preview = "Pré-visualizar", LabelsCount = "etiquetas",
            ThermalAsciiNote = "Impressora térmica imprime códigos de barras e texto em latim/dígitos de forma confiável; texto não latino é omitido — use escritório/PDF para texto localizado.",
            LabelTemplate = "Tipo de etiqueta", TplWarehouse = "Armazém", TplPrice = "Etiqueta de preço", TplShelf = "Etiqueta de prateleira",
            LabelOutput = "Saída", LabelOutputHint = "Folha de escritório/PDF ou impressora de etiquetas térmica", OutputSheet = "Escritório / PDF", OutputThermal = "Térmica",
            LabelSize = "Tamanho da etiqueta", Width = "Largura", Height = "Altura",
            SheetLayout = "Layout da folha", PageSize = "Página", Columns = "Colunas", Rows = "Linhas", Margins = "Margem", Gutter = "Calha",
            FieldsSection = "Mostrar no rótulo", FieldName = "Nome", FieldPrice = "Preço", FieldBarcode = "Código de barras", FieldBarcodeText = "Dígitos do código de barras",
            FieldQr = "Código QR", FieldUnit = "Unidade", FieldCategory = "Categoria", FieldStorage = "Armazenamento", FieldExpiry = "Data de validade", FieldPacked = "Data de impressão", FieldSupplier = "Fornecedor",
            Symbology = "Tipo de código de barras", Auto = "Automático", AutoInternalBarcode = "Código de barras interno automático quando não houver",
            FontScale = "Tamanho da fonte",
            Products = "Produtos", Copies = "Cópias", Cancel = "Cancelar", PrintAction = "Imprimir", PrintedLabels = "Impresso", Failed = "falhou",
            BridgeOffline = "Hardware Bridge não conectado", PopupBlocked = "Permita pop-ups para imprimir ou tente novamente.",
            UnitPcs = "un",
            CatMeat = "Carne", CatFish = "Peixe e frutos do mar", CatDairy = "Laticínios e ovos", CatVegetables = "Hortifrúti", CatGrocery = "Mercearia",
            CatFrozen = "Congelados", CatBakery = "Padaria", CatBeverage = "Bebidas", CatAlcohol = "Álcool", CatSpice = "Temperos e molhos",
            CatNonfood = "Não alimentar / embalagem", CatOther = "Outros",
            StorageFrozen = "Congelador (−18 °C)", StorageChilled = "Geladeira (0…+5 °C)", StorageCool = "Fresco (+8…+15 °C)", StorageAmbient = "Seco / ambiente"
        },

        ["ro"] = new()
        {
            PrintLabels = "Tipărește etichete", Loading = "Se încarcă...", Preview = "Previzualizare", LabelsCount = "etichete",
            ThermalAsciiNote = "Imprimanta termică tipărește fiabil coduri de bare și litere/cifre latine; textul non-latin este omis — folosiți office/PDF pentru text localizat.",
            LabelTemplate = "Tip etichetă", TplWarehouse = "Depozit", TplPrice = "Etichetă de preț", TplShelf = "Etichetă de raft",
            LabelOutput = "Ieșire", LabelOutputHint = "Foaie office/PDF sau imprimantă termică de etichete", OutputThermal = "Termică",
            LabelSize = "Dimensiune etichetă", Width = "Lățime", Height = "Înălțime",
            SheetLayout = "Aspect foaie", PageSize = "Pagină", Columns = "Coloane", Rows = "Rânduri", Margins = "Margine", Gutter = "Spațiere",
            FieldsSection = "Afișează pe etichetă", FieldName = "Nume", FieldPrice = "Preț", FieldBarcode = "Cod de bare", FieldBarcodeText = "Cifre cod de bare",
            FieldQr = "Cod QR", FieldUnit = "Unitate", FieldCategory = "Categorie", FieldStorage = "Depozitare", FieldExpiry = "Data expirării", FieldPacked = "Data tipăririi", FieldSupplier = "Furnizor",
            Symbology = "Tip cod de bare", Auto = "Automat", AutoInternalBarcode = "Cod de bare intern automat când lipsește",
            FontScale = "Dimensiune font",
            Products = "Produse", Copies = "Copii", Cancel = "Anulează", PrintAction = "Tipărește", PrintedLabels = "Tipărite", Failed = "eșuat",
            BridgeOffline = "Hardware Bridge nu este conectat", PopupBlocked = "Permiteți ferestrele pop-up pentru tipărire sau încercați din nou.",
            UnitPcs = "buc",
            CatMeat = "Carne", CatFish = "Pește și fructe de mare", CatDairy = "Lactate și ouă", CatVegetables = "Fructe și legume", CatGrocery = "Produse uscate",
            CatFrozen = "Congelate", CatBakery = "Produse de panificație", CatBeverage = "Băuturi", CatAlcohol = "Alcool", CatSpice = "Condimente și sosuri",
            CatNonfood = "Nealimentare / ambalaje", CatOther = "Altele",
            StorageFrozen = "Congelator (−18 °C)", StorageChilled = "Frigider (0…+5 °C)", StorageCool = "Răcoros (+8…+15 °C)", StorageAmbient = "Uscat / temperatura camerei"
        },

        ["ru"] = new()
        {
            PrintLabels = "Печать этикеток", Loading = "Загрузка...", Preview = "Превью", Mm = "мм", LabelsCount = "этикеток",
            ThermalAsciiNote = "Термопринтер надёжно печатает штрихкоды и латиницу/цифры; нелатинский текст опускается — для локализованного текста используйте офис/PDF.",
            LabelTemplate = "Тип ярлыка", TplWarehouse = "Складская", TplPrice = "Ценник", TplShelf = "Полочный",
            LabelOutput = "Вывод", LabelOutputHint = "Лист офисного принтера/PDF или термопринтер этикеток", OutputSheet = "Офис / PDF", OutputThermal = "Термопринтер",
            LabelSize = "Размер ярлыка", Width = "Ширина", Height = "Высота",
            SheetLayout = "Раскладка листа", PageSize = "Страница", Columns = "Колонок", Rows = "Строк", Margins = "Поля", Gutter = "Зазор",
            FieldsSection = "Показывать на ярлыке", FieldName = "Название", FieldPrice = "Цена", FieldBarcode = "Штрихкод", FieldBarcodeText = "Цифры штрихкода",
            FieldQr = "QR-код", FieldUnit = "Единица", FieldCategory = "Группа", FieldStorage = "Хранение", FieldExpiry = "Срок годности", FieldPacked = "Дата печати", FieldSupplier = "Поставщик",
            Symbology = "Тип штрихкода", Auto = "Авто", AutoInternalBarcode = "Внутренний штрихкод, если нет своего",
            FontScale = "Размер шрифта",
            Products = "Товары", Copies = "Копий", Cancel = "Отмена", PrintAction = "Печать", PrintedLabels = "Напечатано", Failed = "ошибок",
            BridgeOffline = "Hardware Bridge не подключён", PopupBlocked = "Разрешите всплывающие окна для печати и повторите.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "шт",
            CatMeat = "Мясо", CatFish = "Рыба и морепродукты", CatDairy = "Молочное и яйца", CatVegetables = "Овощи и фрукты", CatGrocery = "Бакалея",
            CatFrozen = "Заморозка", CatBakery = "Выпечка и хлеб", CatBeverage = "Напитки", CatAlcohol = "Алкоголь", CatSpice = "Специи и соусы",
            CatNonfood = "Хозтовары / упаковка", CatOther = "Прочее",
            StorageFrozen = "Морозильник (−18 °C)", StorageChilled = "Холодильник (0…+5 °C)", StorageCool = "Прохладное (+8…+15 °C)", StorageAmbient = "Сухое / при комнатной"
        },

        ["sq"] = new()
        {
            PrintLabels = "Printo etiketa", Loading = "Duke ngarkuar...", Preview = "Parapamje", LabelsCount = "etiketa",
            ThermalAsciiNote = "Printeri termik printon barkode dhe tekst latin/numra në mënyrë të besueshme; teksti jo-latin anashkalohet — përdorni zyrë/PDF për tekst të lokalizuar.",
            LabelTemplate = "Lloji i etiketës", TplWarehouse = "Magazina", TplPrice = "Etiketa e çmimit", TplShelf = "Etiketa e raftit",
            LabelOutput = "Dalja", LabelOutputHint = "Fletë zyre/PDF ose printer etikete termike", OutputSheet = "Zyrë / PDF", OutputThermal = "Termike",
            LabelSize = "Madhësia e etiketës", Width = "Gjerësia", Height = "Lartësia",
            SheetLayout = "Renditja e fletës", PageSize = "Faqja", Columns = "Kolonat", Rows = "Rreshtat", Margins = "Margjina", Gutter = "Hapësira",
            FieldsSection = "Shfaq në etiketë", FieldName = "Emri", FieldPrice = "Çmimi", FieldBarcode = "Barkodi", FieldBarcodeText = "Shifrat e barkodit",
            FieldQr = "Kodi QR", FieldUnit = "Njësia", FieldCategory = "Kategoria", FieldStorage = "Magazinimi", FieldExpiry = "Data e skadimit", FieldPacked = "Data e printimit", FieldSupplier = "Furnizuesi",
            Symbology = "Lloji i barkodit", Auto = "Automatik", AutoInternalBarcode = "Barkod automatik i brendshëm kur nuk ka",
            FontScale = "Madhësia e shkronjave",
            Products = "Produktet", Copies = "Kopjet", Cancel = "Anulo", PrintAction = "Printo", PrintedLabels = "Të printuara", Failed = "dështoi",
            BridgeOffline = "Ura e pajisjes nuk është e lidhur", PopupBlocked = "Lejoni pop-up për të printuar, ose provoni përsëri.",
            UnitPcs = "copë",
            CatMeat = "Mish", CatFish = "Peshk & fruta deti", CatDairy = "Bulmet & vezë", CatVegetables = "Prodhime", CatGrocery = "Mallra të thata",
            CatFrozen = "I ngrirë", CatBakery = "Furrë buke", CatBeverage = "Pije", CatAlcohol = "Alkool", CatSpice = "Erëza & salca",
            CatNonfood = "Jo-ushqimore / paketim", CatOther = "Tjetër",
            StorageFrozen = "Zam (−18 °C)", StorageChilled = "Frigorifer (0…+5 °C)", StorageCool = "Ftohtë (+8…+15 °C)", StorageAmbient = "Thatë / temperatura e dhomës"
        },

        ["sr"] = new()
        {
            PrintLabels = "Štampaj etikete", Loading = "Učitavanje...", Preview = "Pregled", LabelsCount = "etiketa",
            ThermalAsciiNote = "Termalni štampač pouzdano štampa barkodove i latinicu/cifre; tekst van latinice se izostavlja — koristite kancelarijski/PDF za lokalizovan tekst.",
            LabelTemplate = "Tip etikete", TplWarehouse = "Skladište", TplPrice = "Cenovna nalepnica", TplShelf = "Polična nalepnica",
            LabelOutput = "Izlaz", LabelOutputHint = "Kancelarijski list/PDF ili termalni štampač etiketa", OutputSheet = "Kancelarijski / PDF", OutputThermal = "Termalni",
            LabelSize = "Veličina etikete", Width = "Širina", Height = "Visina",
            SheetLayout = "Raspored lista", PageSize = "Stranica", Columns = "Kolone", Rows = "Redovi", Margins = "Margina", Gutter = "Razmak",
            FieldsSection = "Prikaži na etiketi", FieldName = "Naziv", FieldPrice = "Cena", FieldBarcode = "Barkod", FieldBarcodeText = "Cifre barkoda",
            FieldQr = "QR kod", FieldUnit = "Jedinica", FieldCategory = "Kategorija", FieldStorage = "Skladištenje", FieldExpiry = "Datum isteka", FieldPacked = "Datum štampe", FieldSupplier = "Dobavljač",
            Symbology = "Tip barkoda", Auto = "Automatski", AutoInternalBarcode = "Automatski interni barkod kada ne postoji",
            FontScale = "Veličina fonta",
            Products = "Proizvodi", Copies = "Kopije", Cancel = "Otkaži", PrintAction = "Štampaj", PrintedLabels = "Odštampano", Failed = "neuspešno",
            BridgeOffline = "Hardware Bridge nije povezan", PopupBlocked = "Dozvolite iskačuće prozore za štampu ili pokušajte ponovo.",
            UnitPcs = "kom",
            CatMeat = "Meso", CatFish = "Riba i plodovi mora", CatDairy = "Mlečni proizvodi i jaja", CatVegetables = "Voće i povrće", CatGrocery = "Suva roba",
            CatFrozen = "Smrznuto", CatBakery = "Pekarski proizvodi", CatBeverage = "Pića", CatAlcohol = "Alkohol", CatSpice = "Začini i sosovi",
            CatNonfood = "Neprehrambeno / ambalaža", CatOther = "Drugo",
            StorageFrozen = "Zamrzivač (−18 °C)", StorageChilled = "Frižider (0…+5 °C)", StorageCool = "Hladno (+8…+15 °C)", StorageAmbient = "Suvo / sobna temperatura"
        },

        ["sv"] = new()
        {
            PrintLabels = "Skriv ut etiketter", Loading = "Laddar...", Preview = "Förhandsgranskning", LabelsCount = "etiketter",
            ThermalAsciiNote = "Termoskrivaren skriver ut streckkoder och latinska bokstäver/siffror tillförlitligt; text utanför det latinska alfabetet utelämnas — använd office/PDF för lokaliserad text.",
            LabelTemplate = "Etiketttyp", TplWarehouse = "Lager", TplPrice = "Prisetikett", TplShelf = "Hylletikett",
            LabelOutput = "Utdata", LabelOutputHint = "Office-ark/PDF eller termisk etikettskrivare", OutputThermal = "Termisk",
            LabelSize = "Etikettstorlek", Width = "Bredd", Height = "Höjd",
            SheetLayout = "Arklayout", PageSize = "Sida", Columns = "Kolumner", Rows = "Rader", Margins = "Marginal", Gutter = "Mellanrum",
            FieldsSection = "Visa på etiketten", FieldName = "Namn", FieldPrice = "Pris", FieldBarcode = "Streckkod", FieldBarcodeText = "Streckkodssiffror",
            FieldQr = "QR-kod", FieldUnit = "Enhet", FieldCategory = "Kategori", FieldStorage = "Förvaring", FieldExpiry = "Utgångsdatum", FieldPacked = "Utskriftsdatum", FieldSupplier = "Leverantör",
            Symbology = "Streckkodstyp", Auto = "Automatiskt", AutoInternalBarcode = "Automatisk intern streckkod när ingen finns",
            FontScale = "Teckenstorlek",
            Products = "Produkter", Copies = "Kopior", Cancel = "Avbryt", PrintAction = "Skriv ut", PrintedLabels = "Utskrivna", Failed = "misslyckades",
            BridgeOffline = "Hardware Bridge inte ansluten", PopupBlocked = "Tillåt popup-fönster för utskrift, eller försök igen.",
            UnitPcs = "st",
            CatMeat = "Kött", CatFish = "Fisk & skaldjur", CatDairy = "Mejeriprodukter & ägg", CatVegetables = "Frukt & grönt", CatGrocery = "Torrvaror",
            CatFrozen = "Fryst", CatBakery = "Bageriprodukter", CatBeverage = "Drycker", CatAlcohol = "Alkohol", CatSpice = "Kryddor & såser",
            CatNonfood = "Icke-livsmedel / förpackning", CatOther = "Övrigt",
            StorageFrozen = "Frys (−18 °C)", StorageChilled = "Kylskåp (0…+5 °C)", StorageCool = "Svalt (+8…+15 °C)", StorageAmbient = "Torrt / rumstemperatur"
        },

        ["th"] = new()
        {
            PrintLabels = "พิมพ์ป้าย", Loading = "กำลังโหลด...", Preview = "ตัวอย่าง", Mm = "มม.", LabelsCount = "ป้าย",
            ThermalAsciiNote = "เครื่องพิมพ์ความร้อนพิมพ์บาร์โค้ดและตัวอักษร/ตัวเลขละตินได้อย่างน่าเชื่อถือ ข้อความนอกเหนือจากตัวอักษรละตินจะถูกละไว้ — ใช้ office/PDF สำหรับข้อความที่แปลเป็นภาษาท้องถิ่น",
            LabelTemplate = "ประเภทป้าย", TplWarehouse = "คลังสินค้า", TplPrice = "ป้ายราคา", TplShelf = "ป้ายชั้นวาง",
            LabelOutput = "รูปแบบผลลัพธ์", LabelOutputHint = "แผ่นสำนักงาน/PDF หรือเครื่องพิมพ์ป้ายความร้อน", OutputSheet = "สำนักงาน / PDF", OutputThermal = "ความร้อน",
            LabelSize = "ขนาดป้าย", Width = "ความกว้าง", Height = "ความสูง",
            SheetLayout = "การจัดวางแผ่น", PageSize = "ขนาดหน้ากระดาษ", Columns = "คอลัมน์", Rows = "แถว", Margins = "ระยะขอบ", Gutter = "ระยะห่าง",
            FieldsSection = "แสดงบนป้าย", FieldName = "ชื่อ", FieldPrice = "ราคา", FieldBarcode = "บาร์โค้ด", FieldBarcodeText = "ตัวเลขบาร์โค้ด",
            FieldQr = "คิวอาร์โค้ด", FieldUnit = "หน่วย", FieldCategory = "หมวดหมู่", FieldStorage = "การจัดเก็บ", FieldExpiry = "วันหมดอายุ", FieldPacked = "วันที่พิมพ์", FieldSupplier = "ซัพพลายเออร์",
            Symbology = "ประเภทบาร์โค้ด", Auto = "อัตโนมัติ", AutoInternalBarcode = "สร้างบาร์โค้ดภายในอัตโนมัติเมื่อไม่มี",
            FontScale = "ขนาดตัวอักษร",
            Products = "สินค้า", Copies = "จำนวนชุด", Cancel = "ยกเลิก", PrintAction = "พิมพ์", PrintedLabels = "พิมพ์แล้ว", Failed = "ล้มเหลว",
            BridgeOffline = "Hardware Bridge ไม่ได้เชื่อมต่อ", PopupBlocked = "อนุญาตป๊อปอัปสำหรับการพิมพ์ หรือลองอีกครั้ง",
            UnitG = "ก.", UnitKg = "กก.", UnitMl = "มล.", UnitL = "ล.", UnitPcs = "ชิ้น",
            CatMeat = "เนื้อสัตว์", CatFish = "ปลาและอาหารทะเล", CatDairy = "ผลิตภัณฑ์นมและไข่", CatVegetables = "ผักและผลไม้", CatGrocery = "ของแห้ง",
            CatFrozen = "แช่แข็ง", CatBakery = "เบเกอรี", CatBeverage = "เครื่องดื่ม", CatAlcohol = "แอลกอฮอล์", CatSpice = "เครื่องเทศและซอส",
            CatNonfood = "ไม่ใช่อาหาร / บรรจุภัณฑ์", CatOther = "อื่นๆ",
            StorageFrozen = "ช่องแช่แข็ง (−18 °C)", StorageChilled = "ตู้เย็น (0…+5 °C)", StorageCool = "เย็น (+8…+15 °C)", StorageAmbient = "แห้ง / อุณหภูมิห้อง"
        },

        ["tr"] = new()
        {
            PrintLabels = "Etiket yazdır", Loading = "Yükleniyor...", Preview = "Önizleme", LabelsCount = "etiket",
            ThermalAsciiNote = "Termal yazıcı barkodları ve Latin/rakamları güvenilir basar; Latin olmayan metin atlanır — yerelleştirilmiş metin için ofis/PDF kullanın.",
            LabelTemplate = "Etiket türü", TplWarehouse = "Depo", TplPrice = "Fiyat etiketi", TplShelf = "Raf etiketi",
            LabelOutput = "Çıktı", LabelOutputHint = "Ofis sayfası/PDF veya termal etiket yazıcısı", OutputSheet = "Ofis / PDF", OutputThermal = "Termal",
            LabelSize = "Etiket boyutu", Width = "Genişlik", Height = "Yükseklik",
            SheetLayout = "Sayfa düzeni", PageSize = "Sayfa", Columns = "Sütun", Rows = "Satır", Margins = "Kenar boşluğu", Gutter = "Aralık",
            FieldsSection = "Etikette göster", FieldName = "Ad", FieldPrice = "Fiyat", FieldBarcode = "Barkod", FieldBarcodeText = "Barkod rakamları",
            FieldQr = "QR kod", FieldUnit = "Birim", FieldCategory = "Grup", FieldStorage = "Saklama", FieldExpiry = "Son kullanma", FieldPacked = "Baskı tarihi", FieldSupplier = "Tedarikçi",
            Symbology = "Barkod türü", Auto = "Oto", AutoInternalBarcode = "Yoksa dahili barkod",
            FontScale = "Yazı boyutu",
            Products = "Ürünler", Copies = "Kopya", Cancel = "İptal", PrintAction = "Yazdır", PrintedLabels = "Yazdırıldı", Failed = "başarısız",
            BridgeOffline = "Hardware Bridge bağlı değil", PopupBlocked = "Yazdırmak için açılır pencerelere izin verin ve tekrar deneyin.",
            UnitPcs = "adet",
            CatMeat = "Et", CatFish = "Balık ve deniz ürünleri", CatDairy = "Süt ürünleri ve yumurta", CatVegetables = "Sebze ve meyve", CatGrocery = "Bakkaliye",
            CatFrozen = "Dondurulmuş", CatBakery = "Ekmek ve unlu mamul", CatBeverage = "İçecekler", CatAlcohol = "Alkol", CatSpice = "Baharat ve soslar",
            CatNonfood = "Gıda dışı / ambalaj", CatOther = "Diğer",
            StorageFrozen = "Dondurucu (−18 °C)", StorageChilled = "Buzdolabı (0…+5 °C)", StorageCool = "Serin (+8…+15 °C)", StorageAmbient = "Kuru / oda sıcaklığı"
        },

        ["uk"] = new()
        {
            PrintLabels = "Друк етикеток", Loading = "Завантаження...", Preview = "Попередній перегляд", Mm = "мм", LabelsCount = "етикеток",
            ThermalAsciiNote = "Термопринтер надійно друкує штрих-коди та латиницю/цифри; нелатинський текст пропускається — використовуйте офісний/PDF для локалізованого тексту.",
            LabelTemplate = "Тип етикетки", TplWarehouse = "Склад", TplPrice = "Цінник", TplShelf = "Етикетка на полицю",
            LabelOutput = "Вивід", LabelOutputHint = "Офісний лист/PDF або термоетикетковий принтер", OutputSheet = "Офіс / PDF", OutputThermal = "Термо",
            LabelSize = "Розмір етикетки", Width = "Ширина", Height = "Висота",
            SheetLayout = "Макет листа", PageSize = "Сторінка", Columns = "Стовпці", Rows = "Рядки", Margins = "Поле", Gutter = "Відстань",
            FieldsSection = "Показати на етикетці", FieldName = "Назва", FieldPrice = "Ціна", FieldBarcode = "Штрихкод", FieldBarcodeText = "Цифри штрихкоду",
            FieldQr = "QR код", FieldUnit = "Одиниця", FieldCategory = "Категорія", FieldStorage = "Зберігання", FieldExpiry = "Термін придатності", FieldPacked = "Дата друку", FieldSupplier = "Постачальник",
            Symbology = "Тип штрихкоду", Auto = "Авто", AutoInternalBarcode = "Авто внутрішній штрихкод, якщо відсутній",
            FontScale = "Розмір шрифту",
            Products = "Продукти", Copies = "Копії", Cancel = "Скасувати", PrintAction = "Друк", PrintedLabels = "Надруковано", Failed = "не вдалося",
            BridgeOffline = "Hardware Bridge не підключено", PopupBlocked = "Дозвольте спливаючі вікна для друку або спробуйте ще раз.",
            UnitG = "г", UnitKg = "кг", UnitMl = "мл", UnitL = "л", UnitPcs = "шт",
            CatMeat = "М’ясо", CatFish = "Риба та морепродукти", CatDairy = "Молочне та яйця", CatVegetables = "Овочі та фрукти", CatGrocery = "Бакалія",
            CatFrozen = "Заморозка", CatBakery = "Випічка та хліб", CatBeverage = "Напої", CatAlcohol = "Алкоголь", CatSpice = "Спеції та соуси",
            CatNonfood = "Госптовари / упаковка", CatOther = "Інше",
            StorageFrozen = "Морозильник (−18 °C)", StorageChilled = "Холодильник (0…+5 °C)", StorageCool = "Прохолодне (+8…+15 °C)", StorageAmbient = "Сухе / кімнатна"
        },

        ["ur"] = new()
        {
            PrintLabels = "لیبل پرنٹ کریں", Loading = "لوڈ ہو رہا ہے...", Preview = "پیش نظارہ", Mm = "ملی میٹر", LabelsCount = "لیبلز",
            ThermalAsciiNote = "تھرمل پرنٹر بارکوڈز اور لاطینی/اعداد کو قابل اعتماد طریقے سے پرنٹ کرتا ہے؛ غیر لاطینی متن کو چھوڑ دیا جاتا ہے — مقامی متن کے لیے دفتر/PDF استعمال کریں۔",
            LabelTemplate = "لیبل کی قسم", TplWarehouse = "گودام", TplPrice = "قیمت کا ٹیگ", TplShelf = "شیلف ٹیگ",
            LabelOutput = "آؤٹ پٹ", LabelOutputHint = "دفتر شیٹ/PDF یا تھرمل لیبل پرنٹر", OutputSheet = "دفتر / PDF", OutputThermal = "تھرمل",
            LabelSize = "لیبل کا سائز", Width = "چوڑائی", Height = "اونچائی",
            SheetLayout = "شیٹ کی ترتیب", PageSize = "صفحہ", Columns = "کالم", Rows = "قطاریں", Margins = "حاشیہ", Gutter = "گٹر",
            FieldsSection = "لیبل پر دکھائیں", FieldName = "نام", FieldPrice = "قیمت", FieldBarcode = "بارکوڈ", FieldBarcodeText = "بارکوڈ ہندسے",
            FieldQr = "کیو آر کوڈ", FieldUnit = "یونٹ", FieldCategory = "زمرہ", FieldStorage = "ذخیرہ", FieldExpiry = "خاتمے کی تاریخ", FieldPacked = "پرنٹ کی تاریخ", FieldSupplier = "سپلائر",
            Symbology = "بارکوڈ کی قسم", Auto = "خودکار", AutoInternalBarcode = "جب کوئی نہیں تو خودکار اندرونی بارکوڈ",
            FontScale = "فونٹ سائز",
            Products = "مصنوعات", Copies = "نقلیں", Cancel = "منسوخ", PrintAction = "پرنٹ", PrintedLabels = "پرنٹ شدہ", Failed = "ناکام",
            BridgeOffline = "ہارڈویئر برج منسلک نہیں ہے", PopupBlocked = "پرنٹ کرنے کے لئے پاپ اپ کی اجازت دیں، یا دوبارہ کوشش کریں۔",
            UnitG = "گرام", UnitKg = "کلو", UnitMl = "ملی لیٹر", UnitL = "لیٹر", UnitPcs = "عدد",
            CatMeat = "گوشت", CatFish = "مچھلی و سمندری غذا", CatDairy = "ڈیری و انڈے", CatVegetables = "سبزی و پھل", CatGrocery = "پنساری",
            CatFrozen = "منجمد", CatBakery = "بیکری", CatBeverage = "مشروبات", CatAlcohol = "الکحل", CatSpice = "مصالحے و چٹنیاں",
            CatNonfood = "غیر غذائی / پیکنگ", CatOther = "دیگر",
            StorageFrozen = "فریزر (−18 °C)", StorageChilled = "فریج (0…+5 °C)", StorageCool = "ٹھنڈا (+8…+15 °C)", StorageAmbient = "خشک / کمرے کا درجہ"
        },

        ["uz"] = new()
        {
            PrintLabels = "Yorliqlarni chop etish", Loading = "Yuklanmoqda...", Preview = "Oldindan koʻrish", LabelsCount = "yorliqlar",
            ThermalAsciiNote = "Termal printer shtrix-kodlar va lotin/rakamlarni ishonchli chop etadi; lotin boʻlmagan matn chiqarilmaydi — lokalizatsiyalangan matn uchun ofis/PDF dan foydalaning.",
            LabelTemplate = "Yorliq turi", TplWarehouse = "Ombor", TplPrice = "Narx yorligʻi", TplShelf = "Raf yorligʻi",
            LabelOutput = "Chiqish", LabelOutputHint = "Ofis varaqasi/PDF yoki termal yorliq printeri", OutputSheet = "Ofis / PDF", OutputThermal = "Termal",
            LabelSize = "Yorliq oʻlchami", Width = "Kenglik", Height = "Balandlik",
            SheetLayout = "Varaq tartibi", PageSize = "Sahifa", Columns = "Ustunlar", Rows = "Qatorlar", Margins = "Chegara", Gutter = "Oraliq",
            FieldsSection = "Yorliqda koʻrsatish", FieldName = "Nomi", FieldPrice = "Narxi", FieldBarcode = "Shtrix-kod", FieldBarcodeText = "Shtrix-kod raqamlari",
            FieldQr = "QR kod", FieldUnit = "Birlik", FieldCategory = "Kategoriya", FieldStorage = "Saqlash", FieldExpiry = "Yaroqlilik muddati", FieldPacked = "Chop etilgan sana", FieldSupplier = "Yetkazib beruvchi",
            Symbology = "Shtrix-kod turi", Auto = "Avto", AutoInternalBarcode = "Ichki shtrix-kodni avtomatik yaratish",
            FontScale = "Shrift oʻlchami",
            Products = "Mahsulotlar", Copies = "Nusxalar", Cancel = "Bekor qilish", PrintAction = "Chop etish", PrintedLabels = "Chop etilgan", Failed = "muvaffaqiyatsiz",
            BridgeOffline = "Uskuna koʻprigi ulanmagan", PopupBlocked = "Chop etish uchun pop-uplarga ruxsat bering yoki qayta urinib koʻring.",
            UnitPcs = "dona",
            CatMeat = "Goʻsht", CatFish = "Baliq va dengiz mahsulotlari", CatDairy = "Sut mahsulotlari va tuxum", CatVegetables = "Sabzavot va meva", CatGrocery = "Baqqollik",
            CatFrozen = "Muzlatilgan", CatBakery = "Non va pishiriq", CatBeverage = "Ichimliklar", CatAlcohol = "Alkogol", CatSpice = "Ziravor va souslar",
            CatNonfood = "Oziq-ovqatmas / qadoq", CatOther = "Boshqa",
            StorageFrozen = "Muzlatgich (−18 °C)", StorageChilled = "Sovutgich (0…+5 °C)", StorageCool = "Salqin (+8…+15 °C)", StorageAmbient = "Quruq / xona harorati"
        },

        ["vi"] = new()
        {
            PrintLabels = "In nhãn", Loading = "Đang tải...", Preview = "Xem trước", LabelsCount = "nhãn",
            ThermalAsciiNote = "Máy in nhiệt in mã vạch và chữ số Latin đáng tin cậy; văn bản không phải Latin bị bỏ qua — sử dụng văn phòng/PDF cho văn bản địa phương.",
            LabelTemplate = "Loại nhãn", TplWarehouse = "Kho", TplPrice = "Nhãn giá", TplShelf = "Nhãn kệ",
            LabelOutput = "Đầu ra", LabelOutputHint = "Trang văn phòng/PDF hoặc máy in nhãn nhiệt", OutputSheet = "Văn phòng / PDF", OutputThermal = "Nhiệt",
            LabelSize = "Kích thước nhãn", Width = "Chiều rộng", Height = "Chiều cao",
            SheetLayout = "Bố cục trang", PageSize = "Trang", Columns = "Cột", Rows = "Hàng", Margins = "Lề", Gutter = "Khoảng cách",
            FieldsSection = "Hiển thị trên nhãn", FieldName = "Tên", FieldPrice = "Giá", FieldBarcode = "Mã vạch", FieldBarcodeText = "Số mã vạch",
            FieldQr = "Mã QR", FieldUnit = "Đơn vị", FieldCategory = "Danh mục", FieldStorage = "Kho", FieldExpiry = "Ngày hết hạn", FieldPacked = "Ngày in", FieldSupplier = "Nhà cung cấp",
            Symbology = "Loại mã vạch", Auto = "Tự động", AutoInternalBarcode = "Tự động tạo mã vạch nội bộ khi không có",
            FontScale = "Kích thước phông chữ",
            Products = "Sản phẩm", Copies = "Bản sao", Cancel = "Hủy", PrintAction = "In", PrintedLabels = "Đã in", Failed = "thất bại",
            BridgeOffline = "Cầu nối phần cứng không được kết nối", PopupBlocked = "Cho phép cửa sổ bật lên để in, hoặc thử lại.",
            UnitPcs = "cái",
            CatMeat = "Thịt", CatFish = "Cá & hải sản", CatDairy = "Sữa & trứng", CatVegetables = "Rau củ quả", CatGrocery = "Hàng khô",
            CatFrozen = "Đông lạnh", CatBakery = "Bánh mì", CatBeverage = "Đồ uống", CatAlcohol = "Rượu bia", CatSpice = "Gia vị & nước sốt",
            CatNonfood = "Phi thực phẩm / bao bì", CatOther = "Khác",
            StorageFrozen = "Cấp đông (−18 °C)", StorageChilled = "Tủ mát (0…+5 °C)", StorageCool = "Mát (+8…+15 °C)", StorageAmbient = "Khô / nhiệt độ phòng"
        },

        ["zh"] = new() // Simplified Chinese
        {
            PrintLabels = "打印标签", Loading = "加载中...", Preview = "预览", Mm = "毫米", LabelsCount = "个标签",
            ThermalAsciiNote = "热敏打印机可可靠打印条形码和拉丁字母/数字；非拉丁文本将被省略——本地化文本请使用办公/PDF。",
            LabelTemplate = "标签类型", TplWarehouse = "仓库", TplPrice = "价签", TplShelf = "货架签",
            LabelOutput = "输出", LabelOutputHint = "办公纸张/PDF 或热敏标签打印机", OutputSheet = "办公 / PDF", OutputThermal = "热敏",
            LabelSize = "标签尺寸", Width = "宽度", Height = "高度",
            SheetLayout = "纸张布局", PageSize = "页面", Columns = "列", Rows = "行", Margins = "页边距", Gutter = "间距",
            FieldsSection = "标签显示", FieldName = "名称", FieldPrice = "价格", FieldBarcode = "条形码", FieldBarcodeText = "条形码数字",
            FieldQr = "二维码", FieldUnit = "单位", FieldCategory = "分类", FieldStorage = "存储", FieldExpiry = "保质期", FieldPacked = "打印日期", FieldSupplier = "供应商",
            Symbology = "条形码类型", Auto = "自动", AutoInternalBarcode = "无码时自动内部条形码",
            FontScale = "字号",
            Products = "商品", Copies = "份数", Cancel = "取消", PrintAction = "打印", PrintedLabels = "已打印", Failed = "失败",
            BridgeOffline = "Hardware Bridge 未连接", PopupBlocked = "请允许弹出窗口以打印，然后重试。",
            UnitG = "克", UnitKg = "千克", UnitMl = "毫升", UnitL = "升", UnitPcs = "件",
            CatMeat = "肉类", CatFish = "鱼类与海鲜", CatDairy = "乳制品与蛋", CatVegetables = "果蔬", CatGrocery = "干货杂货",
            CatFrozen = "冷冻", CatBakery = "烘焙", CatBeverage = "饮料", CatAlcohol = "酒类", CatSpice = "香料与酱料",
            CatNonfood = "非食品/包装", CatOther = "其他",
            StorageFrozen = "冷冻 (−18 °C)", StorageChilled = "冷藏 (0…+5 °C)", StorageCool = "阴凉 (+8…+15 °C)", StorageAmbient = "干燥/常温"
        },
    };
}
