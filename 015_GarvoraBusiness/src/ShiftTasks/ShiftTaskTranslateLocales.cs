/*
 * Looks up the localized UI strings for the translation display by a two-letter locale code. Each
 * set of strings is built from the English defaults in ShiftTaskTranslateText.En, with nine
 * properties replaced. The lookup table is filled once, when the class is first used, by calling
 * every per-language factory method, so later Get calls for the same code return the same shared
 * instance. Get does an exact, case-sensitive lookup and returns null for any code not in the
 * table, including "en", so the caller must decide what to show instead. A null locale makes
 * TryGetValue throw ArgumentNullException rather than return null.
 */
using System.Collections.Generic;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// UI-строки "Переведено ИИ", "Оригинал" и остальной UI раздела Given instructions
/// для поддерживаемых языков.
/// </summary>
internal static class ShiftTaskTranslateLocales
{
    /// <summary>Возвращает переведённые UI-строки или null, если перевода нет.</summary>
    internal static ShiftTaskTranslateText? Get(string locale) =>
        Values.TryGetValue(locale, out var t) ? t : null;

    /// <summary>
    /// The table holds 42 entries, all keyed by lowercase two-letter codes, and uses the default
    /// ordinal string comparer. So "de" matches, while "DE", "de-DE" and "de_DE" all miss and make
    /// Get return null; a caller must lowercase the code and drop any region suffix first. The
    /// initializer adds entries through the indexer, so a repeated key would silently keep the
    /// later value instead of throwing. A new language needs both a factory method below and a line
    /// here; a factory with no key is never called.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ShiftTaskTranslateText> Values = new Dictionary<string, ShiftTaskTranslateText>
    {
        ["ab"] = AB(),
        ["ar"] = AR(),
        ["az"] = AZ(),
        ["bg"] = BG(),
        ["bn"] = BN(),
        ["cs"] = CS(),
        ["da"] = DA(),
        ["de"] = DE(),
        ["el"] = EL(),
        ["es"] = ES(),
        ["fa"] = FA(),
        ["fi"] = FI(),
        ["fr"] = FR(),
        ["he"] = HE(),
        ["hi"] = HI(),
        ["hr"] = HR(),
        ["hu"] = HU(),
        ["hy"] = HY(),
        ["id"] = ID(),
        ["it"] = IT(),
        ["ja"] = JA(),
        ["kk"] = KK(),
        ["ko"] = KO(),
        ["lt"] = LT(),
        ["mk"] = MK(),
        ["ms"] = MS(),
        ["mt"] = MT(),
        ["nl"] = NL(),
        ["no"] = NO(),
        ["pl"] = PL(),
        ["pt"] = PT(),
        ["ro"] = RO(),
        ["sq"] = SQ(),
        ["sr"] = SR(),
        ["sv"] = SV(),
        ["th"] = TH(),
        ["tr"] = TR(),
        ["uk"] = UK(),
        ["ur"] = UR(),
        ["uz"] = UZ(),
        ["vi"] = VI(),
        ["zh"] = ZH(),
    };

    /// <summary>
    /// Every factory has the same shape: a `with` copy of the English set that overrides
    /// TranslatedBy, Badge, ShowOriginal, ShowTranslation, OriginalLanguageTemplate, Pending,
    /// ConsentOff, Paused and EditOriginal. Any other property of ShiftTaskTranslateText keeps its
    /// English text for this locale. The "ab" entry's strings are written in Cyrillic script.
    /// </summary>
    private static ShiftTaskTranslateText AB() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Переведено ИИ через polza.ai",
        Badge = "ИИ-перевод через polza.ai",
        ShowOriginal = "Оригинал",
        ShowTranslation = "Перевод",
        OriginalLanguageTemplate = "Язык оригинала: {lang}",
        Pending = "Переводится…",
        ConsentOff = "Перевод выключен: нет согласия владельца аккаунта",
        Paused = "Перевод приостановлен",
        EditOriginal = "Вы правите оригинал",
    };

    /// <summary>
    /// The Arabic strings mix right-to-left script with the Latin-script domain name. Where that
    /// name appears on screen therefore depends on the renderer's bidirectional layout, not on its
    /// position in the literal.
    /// </summary>
    private static ShiftTaskTranslateText AR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "تُرجم بالذكاء الاصطناعي عبر polza.ai",
        Badge = "ترجمة بالذكاء الاصطناعي عبر polza.ai",
        ShowOriginal = "الأصل",
        ShowTranslation = "الترجمة",
        OriginalLanguageTemplate = "لغة الأصل: {lang}",
        Pending = "جارٍ الترجمة…",
        ConsentOff = "الترجمة متوقفة: لم يمنح مالك الحساب موافقته",
        Paused = "الترجمة متوقفة مؤقتًا",
        EditOriginal = "أنت تعدّل النص الأصلي",
    };

    /// <summary>
    /// In the Azerbaijani set, as in every entry, OriginalLanguageTemplate keeps the {lang} token
    /// exactly as written, untranslated. When editing the wording around it, leave that token
    /// intact, braces included.
    /// </summary>
    private static ShiftTaskTranslateText AZ() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai vasitəsilə süni intellektlə tərcümə edilib",
        Badge = "polza.ai vasitəsilə süni intellekt tərcüməsi",
        ShowOriginal = "Orijinal",
        ShowTranslation = "Tərcümə",
        OriginalLanguageTemplate = "Orijinalın dili: {lang}",
        Pending = "Tərcümə olunur…",
        ConsentOff = "Tərcümə söndürülüb: hesab sahibi razılıq verməyib",
        Paused = "Tərcümə dayandırılıb",
        EditOriginal = "Orijinal mətni redaktə edirsiniz",
    };

    /// <summary>
    /// The Bulgarian ShowOriginal value is the same Cyrillic word used by the "ab", "mk" and "sr"
    /// entries. Each factory writes its own literal, so changing one leaves the others as they are.
    /// </summary>
    private static ShiftTaskTranslateText BG() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Преведено от ИИ чрез polza.ai",
        Badge = "ИИ превод чрез polza.ai",
        ShowOriginal = "Оригинал",
        ShowTranslation = "Превод",
        OriginalLanguageTemplate = "Език на оригинала: {lang}",
        Pending = "Превежда се…",
        ConsentOff = "Преводът е изключен: собственикът на акаунта не е дал съгласие",
        Paused = "Преводът е на пауза",
        EditOriginal = "Редактирате оригиналния текст",
    };

    /// <summary>
    /// In the Bengali set, the domain name comes first in TranslatedBy and Badge, with a suffix
    /// attached by a hyphen. The word order differs from English, which is why each string is
    /// stored whole rather than assembled from parts.
    /// </summary>
    private static ShiftTaskTranslateText BN() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai-এর মাধ্যমে এআই দিয়ে অনূদিত",
        Badge = "polza.ai-এর মাধ্যমে এআই অনুবাদ",
        ShowOriginal = "মূল",
        ShowTranslation = "অনুবাদ",
        OriginalLanguageTemplate = "মূল ভাষা: {lang}",
        Pending = "অনুবাদ হচ্ছে…",
        ConsentOff = "অনুবাদ বন্ধ: অ্যাকাউন্টের মালিক সম্মতি দেননি",
        Paused = "অনুবাদ সাময়িকভাবে থামানো",
        EditOriginal = "আপনি মূল লেখাটি সম্পাদনা করছেন",
    };

    /// <summary>
    /// The Czech Pending text, like every Pending value in this file, ends in the single ellipsis
    /// character rather than three separate periods.
    /// </summary>
    private static ShiftTaskTranslateText CS() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Přeloženo umělou inteligencí přes polza.ai",
        Badge = "Překlad AI přes polza.ai",
        ShowOriginal = "Originál",
        ShowTranslation = "Překlad",
        OriginalLanguageTemplate = "Jazyk originálu: {lang}",
        Pending = "Překládá se…",
        ConsentOff = "Překlad je vypnutý: vlastník účtu nedal souhlas",
        Paused = "Překlad je pozastaven",
        EditOriginal = "Upravujete původní text",
    };

    /// <summary>
    /// The Danish EditOriginal text is word-for-word the same as the Norwegian one. The two are
    /// still separate literals, so correcting one does not change the other.
    /// </summary>
    private static ShiftTaskTranslateText DA() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Oversat af AI via polza.ai",
        Badge = "AI-oversættelse via polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Oversættelse",
        OriginalLanguageTemplate = "Originalsprog: {lang}",
        Pending = "Oversætter…",
        ConsentOff = "Oversættelse er slået fra: kontoejeren har ikke givet samtykke",
        Paused = "Oversættelse er sat på pause",
        EditOriginal = "Du redigerer originalteksten",
    };

    /// <summary>
    /// German set. Only the nine properties named in this initializer are German; any other
    /// property of the type shows its English default to German users until it is added here.
    /// </summary>
    private static ShiftTaskTranslateText DE() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Von KI über polza.ai übersetzt",
        Badge = "KI-Übersetzung über polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Übersetzung",
        OriginalLanguageTemplate = "Originalsprache: {lang}",
        Pending = "Wird übersetzt…",
        ConsentOff = "Übersetzung ist aus: Der Kontoinhaber hat nicht zugestimmt",
        Paused = "Übersetzung pausiert",
        EditOriginal = "Sie bearbeiten den Originaltext",
    };

    /// <summary>
    /// The Greek ConsentOff is among the longest strings in the file, much longer than the short
    /// labels. Any place that shows it gets far more text than from ShowOriginal or
    /// ShowTranslation.
    /// </summary>
    private static ShiftTaskTranslateText EL() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Μεταφράστηκε από ΤΝ μέσω polza.ai",
        Badge = "Μετάφραση ΤΝ μέσω polza.ai",
        ShowOriginal = "Πρωτότυπο",
        ShowTranslation = "Μετάφραση",
        OriginalLanguageTemplate = "Γλώσσα πρωτοτύπου: {lang}",
        Pending = "Μεταφράζεται…",
        ConsentOff = "Η μετάφραση είναι απενεργοποιημένη: ο κάτοχος του λογαριασμού δεν έχει δώσει συγκατάθεση",
        Paused = "Η μετάφραση είναι σε παύση",
        EditOriginal = "Επεξεργάζεστε το πρωτότυπο κείμενο",
    };

    /// <summary>
    /// The table has only a bare "es" key for Spanish, with no regional variant. The strings
    /// address the reader with the formal "Está" form.
    /// </summary>
    private static ShiftTaskTranslateText ES() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Traducido por IA mediante polza.ai",
        Badge = "Traducción por IA mediante polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Traducción",
        OriginalLanguageTemplate = "Idioma original: {lang}",
        Pending = "Traduciendo…",
        ConsentOff = "La traducción está desactivada: el titular de la cuenta no ha dado su consentimiento",
        Paused = "La traducción está en pausa",
        EditOriginal = "Está editando el texto original",
    };

    private static ShiftTaskTranslateText FA() => ShiftTaskTranslateText.En with {
        TranslatedBy = "ترجمه\u200Cشده با هوش مصنوعی از طریق polza.ai",
        Badge = "ترجمهٔ هوش مصنوعی از طریق polza.ai",
        ShowOriginal = "متن اصلی",
        ShowTranslation = "ترجمه",
        OriginalLanguageTemplate = "زبان متن اصلی: {lang}",
        Pending = "در حال ترجمه…",
        ConsentOff = "ترجمه خاموش است: مالک حساب رضایت نداده است",
        Paused = "ترجمه متوقف شده است",
        EditOriginal = "شما متن اصلی را ویرایش می\u200Cکنید",
    };

    /// <summary>
    /// In the Finnish TranslatedBy and Badge, the domain name is joined by a hyphen to the
    /// following Finnish word, so it is built into the phrase rather than standing apart.
    /// </summary>
    private static ShiftTaskTranslateText FI() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Tekoälyn kääntämä polza.ai-palvelun kautta",
        Badge = "Tekoälykäännös polza.ai-palvelun kautta",
        ShowOriginal = "Alkuperäinen",
        ShowTranslation = "Käännös",
        OriginalLanguageTemplate = "Alkuperäinen kieli: {lang}",
        Pending = "Käännetään…",
        ConsentOff = "Käännös on pois päältä: tilin omistaja ei ole antanut suostumusta",
        Paused = "Käännös on keskeytetty",
        EditOriginal = "Muokkaat alkuperäistä tekstiä",
    };

    /// <summary>
    /// The French OriginalLanguageTemplate and ConsentOff put a space before the colon, as French
    /// typography does. The template still ends with the literal {lang} token.
    /// </summary>
    private static ShiftTaskTranslateText FR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Traduit par IA via polza.ai",
        Badge = "Traduction IA via polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Traduction",
        OriginalLanguageTemplate = "Langue d’origine : {lang}",
        Pending = "Traduction en cours…",
        ConsentOff = "La traduction est désactivée : le titulaire du compte n'a pas donné son consentement",
        Paused = "La traduction est en pause",
        EditOriginal = "Vous modifiez le texte original",
    };

    /// <summary>
    /// The Hebrew set is right-to-left text with an embedded Latin-script domain. EditOriginal
    /// addresses the reader in the plural form, unlike the singular you used in several other
    /// entries.
    /// </summary>
    private static ShiftTaskTranslateText HE() => ShiftTaskTranslateText.En with {
        TranslatedBy = "תורגם על ידי בינה מלאכותית דרך polza.ai",
        Badge = "תרגום בינה מלאכותית דרך polza.ai",
        ShowOriginal = "מקור",
        ShowTranslation = "תרגום",
        OriginalLanguageTemplate = "שפת המקור: {lang}",
        Pending = "מתרגם…",
        ConsentOff = "התרגום כבוי: בעל החשבון לא נתן הסכמה",
        Paused = "התרגום מושהה",
        EditOriginal = "אתם עורכים את הטקסט המקורי",
    };

    /// <summary>
    /// The Hindi set is in Devanagari and, like Bengali, puts the domain name at the start of both
    /// attribution strings, ahead of the Hindi wording.
    /// </summary>
    private static ShiftTaskTranslateText HI() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai के ज़रिए एआई द्वारा अनूदित",
        Badge = "polza.ai के ज़रिए एआई अनुवाद",
        ShowOriginal = "मूल",
        ShowTranslation = "अनुवाद",
        OriginalLanguageTemplate = "मूल भाषा: {lang}",
        Pending = "अनुवाद हो रहा है…",
        ConsentOff = "अनुवाद बंद है: खाते के मालिक ने सहमति नहीं दी है",
        Paused = "अनुवाद रुका हुआ है",
        EditOriginal = "आप मूल पाठ संपादित कर रहे हैं",
    };

    /// <summary>
    /// The Croatian set is in Latin script under "hr". It is separate from the Serbian "sr" entry,
    /// which is in Cyrillic, so the two codes show different scripts.
    /// </summary>
    private static ShiftTaskTranslateText HR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Preveo AI putem polza.ai",
        Badge = "AI prijevod putem polza.ai",
        ShowOriginal = "Izvornik",
        ShowTranslation = "Prijevod",
        OriginalLanguageTemplate = "Jezik izvornika: {lang}",
        Pending = "Prevodi se…",
        ConsentOff = "Prijevod je isključen: vlasnik računa nije dao privolu",
        Paused = "Prijevod je pauziran",
        EditOriginal = "Uređujete izvorni tekst",
    };

    /// <summary>
    /// In the Hungarian TranslatedBy and Badge, the domain name takes a case ending joined by a
    /// hyphen, so the name is inflected inside the phrase.
    /// </summary>
    private static ShiftTaskTranslateText HU() => ShiftTaskTranslateText.En with {
        TranslatedBy = "MI fordította a polza.ai-on keresztül",
        Badge = "MI-fordítás a polza.ai-on keresztül",
        ShowOriginal = "Eredeti",
        ShowTranslation = "Fordítás",
        OriginalLanguageTemplate = "Az eredeti nyelve: {lang}",
        Pending = "Fordítás folyamatban…",
        ConsentOff = "A fordítás ki van kapcsolva: a fiók tulajdonosa nem adott hozzájárulást",
        Paused = "A fordítás szünetel",
        EditOriginal = "Az eredeti szöveget szerkeszti",
    };

    /// <summary>
    /// The Armenian OriginalLanguageTemplate puts an Armenian punctuation mark before {lang}
    /// instead of an ASCII colon, and ConsentOff also uses a non-ASCII separator between its
    /// clauses.
    /// </summary>
    private static ShiftTaskTranslateText HY() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Թարգմանվել է ԱԲ-ի կողմից polza.ai-ի միջոցով",
        Badge = "ԱԲ թարգմանություն polza.ai-ի միջոցով",
        ShowOriginal = "Բնօրինակ",
        ShowTranslation = "Թարգմանություն",
        OriginalLanguageTemplate = "Բնօրինակի լեզուն՝ {lang}",
        Pending = "Թարգմանվում է…",
        ConsentOff = "Թարգմանությունն անջատված է․ հաշվի սեփականատերը համաձայնություն չի տվել",
        Paused = "Թարգմանությունը դադարեցված է",
        EditOriginal = "Դուք խմբագրում եք բնօրինակը",
    };

    /// <summary>
    /// The Indonesian TranslatedBy, Badge, ShowTranslation and Paused are identical to the Malay
    /// entry, but the other five strings differ. Merging the two keys into one factory would change
    /// visible text for one of them.
    /// </summary>
    private static ShiftTaskTranslateText ID() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Diterjemahkan oleh AI melalui polza.ai",
        Badge = "Terjemahan AI melalui polza.ai",
        ShowOriginal = "Asli",
        ShowTranslation = "Terjemahan",
        OriginalLanguageTemplate = "Bahasa asli: {lang}",
        Pending = "Sedang menerjemahkan…",
        ConsentOff = "Terjemahan nonaktif: pemilik akun belum memberikan persetujuan",
        Paused = "Terjemahan dijeda",
        EditOriginal = "Anda mengedit teks asli",
    };

    /// <summary>
    /// The Italian TranslatedBy and ConsentOff contain straight apostrophes. Inside a regular C#
    /// string literal they are plain characters and need no escaping.
    /// </summary>
    private static ShiftTaskTranslateText IT() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Tradotto dall'IA tramite polza.ai",
        Badge = "Traduzione IA tramite polza.ai",
        ShowOriginal = "Originale",
        ShowTranslation = "Traduzione",
        OriginalLanguageTemplate = "Lingua originale: {lang}",
        Pending = "Traduzione in corso…",
        ConsentOff = "La traduzione è disattivata: il titolare dell'account non ha dato il consenso",
        Paused = "La traduzione è in pausa",
        EditOriginal = "Stai modificando il testo originale",
    };

    /// <summary>
    /// The Japanese ConsentOff separates its clauses with a full-width colon, and the Latin "AI" in
    /// the attribution strings is set off from the Japanese text by spaces.
    /// </summary>
    private static ShiftTaskTranslateText JA() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai 経由で AI が翻訳",
        Badge = "polza.ai 経由の AI 翻訳",
        ShowOriginal = "原文",
        ShowTranslation = "翻訳",
        OriginalLanguageTemplate = "原文の言語: {lang}",
        Pending = "翻訳中…",
        ConsentOff = "翻訳はオフです：アカウント所有者の同意がありません",
        Paused = "翻訳は一時停止中です",
        EditOriginal = "原文を編集しています",
    };

    /// <summary>
    /// The Kazakh set is in Cyrillic and uses letters specific to Kazakh, so its strings are not
    /// interchangeable with the Cyrillic text of the "ab" or "uk" entries.
    /// </summary>
    private static ShiftTaskTranslateText KK() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai арқылы ЖИ аударған",
        Badge = "polza.ai арқылы ЖИ аудармасы",
        ShowOriginal = "Түпнұсқа",
        ShowTranslation = "Аударма",
        OriginalLanguageTemplate = "Түпнұсқа тілі: {lang}",
        Pending = "Аударылуда…",
        ConsentOff = "Аударма өшірулі: аккаунт иесі келісім бермеген",
        Paused = "Аударма кідіртілген",
        EditOriginal = "Сіз түпнұсқаны өңдеп жатырсыз",
    };

    /// <summary>
    /// The Korean ConsentOff, Paused and EditOriginal use formal polite sentence endings, while
    /// ShowOriginal, ShowTranslation and Badge are bare nouns.
    /// </summary>
    private static ShiftTaskTranslateText KO() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai를 통해 AI가 번역함",
        Badge = "polza.ai를 통한 AI 번역",
        ShowOriginal = "원문",
        ShowTranslation = "번역",
        OriginalLanguageTemplate = "원문 언어: {lang}",
        Pending = "번역 중…",
        ConsentOff = "번역이 꺼져 있습니다: 계정 소유자가 동의하지 않았습니다",
        Paused = "번역이 일시 중지되었습니다",
        EditOriginal = "원문을 편집하고 있습니다",
    };

    /// <summary>
    /// The Lithuanian set uses Lithuanian diacritics in words such as "Verčiama". Like every entry,
    /// it puts the domain name at the end of both attribution strings.
    /// </summary>
    private static ShiftTaskTranslateText LT() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Išversta DI per polza.ai",
        Badge = "DI vertimas per polza.ai",
        ShowOriginal = "Originalas",
        ShowTranslation = "Vertimas",
        OriginalLanguageTemplate = "Originalo kalba: {lang}",
        Pending = "Verčiama…",
        ConsentOff = "Vertimas išjungtas: paskyros savininkas nedavė sutikimo",
        Paused = "Vertimas pristabdytas",
        EditOriginal = "Redaguojate originalų tekstą",
    };

    /// <summary>
    /// The Macedonian set is in Cyrillic and includes the letter ј in the template. Its Badge and
    /// ShowTranslation share the word for translation with the Serbian and Bulgarian entries.
    /// </summary>
    private static ShiftTaskTranslateText MK() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Преведено од ВИ преку polza.ai",
        Badge = "ВИ превод преку polza.ai",
        ShowOriginal = "Оригинал",
        ShowTranslation = "Превод",
        OriginalLanguageTemplate = "Јазик на оригиналот: {lang}",
        Pending = "Се преведува…",
        ConsentOff = "Преводот е исклучен: сопственикот на сметката не дал согласност",
        Paused = "Преводот е паузиран",
        EditOriginal = "Го уредувате оригиналниот текст",
    };

    /// <summary>
    /// Where the Indonesian entry has "asli" in ShowOriginal, OriginalLanguageTemplate and
    /// EditOriginal, the Malay set uses "asal"; Pending, ConsentOff and EditOriginal also differ in
    /// spelling.
    /// </summary>
    private static ShiftTaskTranslateText MS() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Diterjemahkan oleh AI melalui polza.ai",
        Badge = "Terjemahan AI melalui polza.ai",
        ShowOriginal = "Asal",
        ShowTranslation = "Terjemahan",
        OriginalLanguageTemplate = "Bahasa asal: {lang}",
        Pending = "Sedang menterjemah…",
        ConsentOff = "Terjemahan dimatikan: pemilik akaun belum memberi persetujuan",
        Paused = "Terjemahan dijeda",
        EditOriginal = "Anda sedang menyunting teks asal",
    };

    /// <summary>
    /// The Maltese set uses the dotted ġ and straight apostrophes that are part of the Maltese
    /// article and preposition forms, such as "permezz ta'".
    /// </summary>
    private static ShiftTaskTranslateText MT() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Tradott mill-IA permezz ta' polza.ai",
        Badge = "Traduzzjoni tal-IA permezz ta' polza.ai",
        ShowOriginal = "Oriġinal",
        ShowTranslation = "Traduzzjoni",
        OriginalLanguageTemplate = "Lingwa oriġinali: {lang}",
        Pending = "Qed jiġi tradott…",
        ConsentOff = "It-traduzzjoni mitfija: is-sid tal-kont ma tax kunsens",
        Paused = "It-traduzzjoni hija sospiża",
        EditOriginal = "Qed teditja t-test oriġinali",
    };

    /// <summary>
    /// The Dutch set addresses the reader with the formal "U" in EditOriginal, and Pending is a
    /// phrase rather than a single verb form.
    /// </summary>
    private static ShiftTaskTranslateText NL() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Vertaald door AI via polza.ai",
        Badge = "AI-vertaling via polza.ai",
        ShowOriginal = "Origineel",
        ShowTranslation = "Vertaling",
        OriginalLanguageTemplate = "Oorspronkelijke taal: {lang}",
        Pending = "Bezig met vertalen…",
        ConsentOff = "Vertaling staat uit: de accounteigenaar heeft geen toestemming gegeven",
        Paused = "Vertaling is gepauzeerd",
        EditOriginal = "U bewerkt de originele tekst",
    };

    /// <summary>
    /// Norwegian is keyed only as "no", so a lookup with "nb" or "nn" finds no entry and Get
    /// returns null.
    /// </summary>
    private static ShiftTaskTranslateText NO() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Oversatt av KI via polza.ai",
        Badge = "KI-oversettelse via polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Oversettelse",
        OriginalLanguageTemplate = "Originalspråk: {lang}",
        Pending = "Oversetter…",
        ConsentOff = "Oversettelse er slått av: kontoeieren har ikke gitt samtykke",
        Paused = "Oversettelse er satt på pause",
        EditOriginal = "Du redigerer originalteksten",
    };

    /// <summary>
    /// The Polish Pending value is the ShowTranslation noun followed by an ellipsis. ConsentOff and
    /// Paused begin with that same noun.
    /// </summary>
    private static ShiftTaskTranslateText PL() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Przetłumaczone przez AI za pośrednictwem polza.ai",
        Badge = "Tłumaczenie AI za pośrednictwem polza.ai",
        ShowOriginal = "Oryginał",
        ShowTranslation = "Tłumaczenie",
        OriginalLanguageTemplate = "Język oryginału: {lang}",
        Pending = "Tłumaczenie…",
        ConsentOff = "Tłumaczenie jest wyłączone: właściciel konta nie wyraził zgody",
        Paused = "Tłumaczenie jest wstrzymane",
        EditOriginal = "Edytujesz tekst oryginalny",
    };

    /// <summary>
    /// Portuguese has only a bare "pt" key, so every request reduced to that code gets this one
    /// set, written with "Você" in EditOriginal.
    /// </summary>
    private static ShiftTaskTranslateText PT() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Traduzido por IA via polza.ai",
        Badge = "Tradução por IA via polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Tradução",
        OriginalLanguageTemplate = "Idioma original: {lang}",
        Pending = "Traduzindo…",
        ConsentOff = "A tradução está desativada: o titular da conta não deu consentimento",
        Paused = "A tradução está pausada",
        EditOriginal = "Você está editando o texto original",
    };

    /// <summary>
    /// The Romanian set uses letters with diacritics such as ș and ă. ConsentOff contains the
    /// hyphenated form "și-a", with no apostrophe.
    /// </summary>
    private static ShiftTaskTranslateText RO() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Tradus de IA prin polza.ai",
        Badge = "Traducere IA prin polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Traducere",
        OriginalLanguageTemplate = "Limba originalului: {lang}",
        Pending = "Se traduce…",
        ConsentOff = "Traducerea este dezactivată: proprietarul contului nu și-a dat acordul",
        Paused = "Traducerea este în pauză",
        EditOriginal = "Editați textul original",
    };

    /// <summary>
    /// The Albanian set uses ë throughout, and ShowOriginal and ShowTranslation end in -i, unlike
    /// the bare forms used in TranslatedBy and Badge.
    /// </summary>
    private static ShiftTaskTranslateText SQ() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Përkthyer nga IA përmes polza.ai",
        Badge = "Përkthim me IA përmes polza.ai",
        ShowOriginal = "Origjinali",
        ShowTranslation = "Përkthimi",
        OriginalLanguageTemplate = "Gjuha e origjinalit: {lang}",
        Pending = "Po përkthehet…",
        ConsentOff = "Përkthimi është i fikur: pronari i llogarisë nuk ka dhënë pëlqimin",
        Paused = "Përkthimi është në pauzë",
        EditOriginal = "Po redaktoni tekstin origjinal",
    };

    /// <summary>
    /// The Serbian set is in Cyrillic under the bare "sr" key. The table has no Latin-script
    /// Serbian entry, so a lookup for any other Serbian code returns null.
    /// </summary>
    private static ShiftTaskTranslateText SR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Превела ВИ преко polza.ai",
        Badge = "ВИ превод преко polza.ai",
        ShowOriginal = "Оригинал",
        ShowTranslation = "Превод",
        OriginalLanguageTemplate = "Језик оригинала: {lang}",
        Pending = "Преводи се…",
        ConsentOff = "Превод је искључен: власник налога није дао сагласност",
        Paused = "Превод је паузиран",
        EditOriginal = "Уређујете оригинални текст",
    };

    /// <summary>
    /// The Swedish OriginalLanguageTemplate text is identical to the Norwegian one. The remaining
    /// Swedish strings use å, ä and ö and differ from the Danish and Norwegian wording.
    /// </summary>
    private static ShiftTaskTranslateText SV() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Översatt av AI via polza.ai",
        Badge = "AI-översättning via polza.ai",
        ShowOriginal = "Original",
        ShowTranslation = "Översättning",
        OriginalLanguageTemplate = "Originalspråk: {lang}",
        Pending = "Översätter…",
        ConsentOff = "Översättning är avstängd: kontoägaren har inte gett sitt samtycke",
        Paused = "Översättning är pausad",
        EditOriginal = "Du redigerar originaltexten",
    };

    /// <summary>
    /// Thai writes words without spaces between them. The spaces in this set set off the Latin "AI"
    /// and the domain name, and follow the colons in the template and ConsentOff.
    /// </summary>
    private static ShiftTaskTranslateText TH() => ShiftTaskTranslateText.En with {
        TranslatedBy = "แปลโดย AI ผ่าน polza.ai",
        Badge = "คำแปล AI ผ่าน polza.ai",
        ShowOriginal = "ต้นฉบับ",
        ShowTranslation = "คำแปล",
        OriginalLanguageTemplate = "ภาษาต้นฉบับ: {lang}",
        Pending = "กำลังแปล…",
        ConsentOff = "ปิดการแปลอยู่: เจ้าของบัญชียังไม่ได้ให้ความยินยอม",
        Paused = "หยุดการแปลชั่วคราว",
        EditOriginal = "คุณกำลังแก้ไขข้อความต้นฉบับ",
    };

    /// <summary>
    /// The Turkish set writes "zekâ" with a circumflex, and the domain name comes first in
    /// TranslatedBy and Badge, followed by "aracılığıyla".
    /// </summary>
    private static ShiftTaskTranslateText TR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai aracılığıyla yapay zekâ ile çevrildi",
        Badge = "polza.ai aracılığıyla yapay zekâ çevirisi",
        ShowOriginal = "Orijinal",
        ShowTranslation = "Çeviri",
        OriginalLanguageTemplate = "Orijinalin dili: {lang}",
        Pending = "Çevriliyor…",
        ConsentOff = "Çeviri kapalı: hesap sahibi onay vermedi",
        Paused = "Çeviri duraklatıldı",
        EditOriginal = "Orijinal metni düzenliyorsunuz",
    };

    /// <summary>
    /// The Ukrainian set is in Cyrillic with Ukrainian letters such as і and ї, so its ShowOriginal
    /// "Оригінал" differs from the "Оригинал" spelling used by the "ab", "bg", "mk" and "sr"
    /// entries.
    /// </summary>
    private static ShiftTaskTranslateText UK() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Перекладено ШІ через polza.ai",
        Badge = "ШІ-переклад через polza.ai",
        ShowOriginal = "Оригінал",
        ShowTranslation = "Переклад",
        OriginalLanguageTemplate = "Мова оригіналу: {lang}",
        Pending = "Перекладається…",
        ConsentOff = "Переклад вимкнено: власник акаунта не дав згоди",
        Paused = "Переклад призупинено",
        EditOriginal = "Ви редагуєте оригінал",
    };

    /// <summary>
    /// The Urdu set is right-to-left like Arabic, Persian and Hebrew. The domain name comes first
    /// in the attribution strings, so bidirectional layout decides where it appears on screen.
    /// </summary>
    private static ShiftTaskTranslateText UR() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai کے ذریعے اے آئی نے ترجمہ کیا",
        Badge = "polza.ai کے ذریعے اے آئی ترجمہ",
        ShowOriginal = "اصل",
        ShowTranslation = "ترجمہ",
        OriginalLanguageTemplate = "اصل زبان: {lang}",
        Pending = "ترجمہ ہو رہا ہے…",
        ConsentOff = "ترجمہ بند ہے: اکاؤنٹ کے مالک نے رضامندی نہیں دی",
        Paused = "ترجمہ موقوف ہے",
        EditOriginal = "آپ اصل متن میں ترمیم کر رہے ہیں",
    };

    /// <summary>
    /// The Uzbek set is in Latin script. Straight apostrophes inside words such as "o'chirilgan"
    /// and "sun'iy" are part of the spelling, not quotation marks.
    /// </summary>
    private static ShiftTaskTranslateText UZ() => ShiftTaskTranslateText.En with {
        TranslatedBy = "polza.ai orqali sun'iy intellekt tarjima qildi",
        Badge = "polza.ai orqali sun'iy intellekt tarjimasi",
        ShowOriginal = "Asl matn",
        ShowTranslation = "Tarjima",
        OriginalLanguageTemplate = "Asl matn tili: {lang}",
        Pending = "Tarjima qilinmoqda…",
        ConsentOff = "Tarjima o'chirilgan: hisob egasi rozilik bermagan",
        Paused = "Tarjima to'xtatilgan",
        EditOriginal = "Siz asl matnni tahrirlayapsiz",
    };

    /// <summary>
    /// The Vietnamese set relies heavily on stacked diacritics. Like other entries, it puts "AI"
    /// and the domain name into the phrases untranslated.
    /// </summary>
    private static ShiftTaskTranslateText VI() => ShiftTaskTranslateText.En with {
        TranslatedBy = "Được AI dịch qua polza.ai",
        Badge = "Bản dịch AI qua polza.ai",
        ShowOriginal = "Bản gốc",
        ShowTranslation = "Bản dịch",
        OriginalLanguageTemplate = "Ngôn ngữ gốc: {lang}",
        Pending = "Đang dịch…",
        ConsentOff = "Dịch đang tắt: chủ tài khoản chưa đồng ý",
        Paused = "Dịch đang tạm dừng",
        EditOriginal = "Bạn đang sửa văn bản gốc",
    };

    /// <summary>
    /// The Chinese set uses simplified characters under the bare "zh" key, so "zh-TW" or "zh-Hant"
    /// get null from the exact lookup. The template and ConsentOff use a full-width colon.
    /// </summary>
    private static ShiftTaskTranslateText ZH() => ShiftTaskTranslateText.En with {
        TranslatedBy = "由 AI 通过 polza.ai 翻译",
        Badge = "通过 polza.ai 的 AI 翻译",
        ShowOriginal = "原文",
        ShowTranslation = "译文",
        OriginalLanguageTemplate = "原文语言：{lang}",
        Pending = "正在翻译…",
        ConsentOff = "翻译已关闭：账户所有者尚未同意",
        Paused = "翻译已暂停",
        EditOriginal = "您正在编辑原文",
    };
}
