/*
 * Supplies the fixed texts for a point-of-sale coupon bar in many languages: a label, an input
 * placeholder, apply and remove captions, a generic invalid message, a message for when the coupon
 * can't be checked against the cloud, and a set of explanations keyed by short reason codes. One
 * static table, keyed by lowercase language codes, is built once when the type's static fields
 * initialize, using helper methods that each return a new reason dictionary. ForLocale normalizes
 * the caller's locale string and returns one shared record, falling back first to the base code
 * and then to English. ReasonText then turns a reason code into text from that record, or into the
 * generic invalid message.
 */
namespace Garvora.Pos.Taking;

/// <summary>
/// The fixed operator-facing strings for the POS coupon bar in one locale, resolved by a
/// language code. An unknown code falls back to its base language, then to English.
/// </summary>
public sealed record PosCouponTexts(
    string Label,
    string Placeholder,
    string Apply,
    string Remove,
    string Invalid,
    string Unavailable,
    IReadOnlyDictionary<string, string> Reasons)
{
    /// <summary>Human text for a <c>CouponPreview.Reason</c> code, falling back to the generic
    /// invalid message.</summary>
    public string ReasonText(string? reason)
        => reason is not null && Reasons.TryGetValue(reason, out var text) ? text : Invalid;

    /// <summary>
    /// Resolves a caller-supplied locale to one of the prebuilt records in ByLocale in three steps:
    /// exact normalized match, then the part before the first separator, then English. It never
    /// returns null and never allocates a new record, so every caller asking for the same language
    /// gets the same shared instance. Worked cases: "pt-BR" normalizes to "pt-br", which has no
    /// exact key, strips to "pt" and returns the Portuguese record. "nb-NO" strips to "nb", which
    /// is not a key, so it returns the English record. Null, empty and whitespace-only input also
    /// return English.
    /// </summary>
    public static PosCouponTexts ForLocale(string? locale)
    {
        // Null becomes the empty string so the later Trim, Split and lookups need no separate null
        // branch. Trim removes stray whitespace from headers or settings, so " de " still finds
        // "de". The lowercase step is needed because ByLocale uses an ordinal, case-sensitive
        // comparer and all of its keys are lowercase. ToLowerInvariant is used instead of
        // culture-aware ToLower because culture rules can change letters. For example, under a
        // Turkish current culture "ID".ToLower() gives a dotless "ıd", which would miss the "id"
        // key. The invariant form always gives "id".
        var code = (locale ?? "").Trim().ToLowerInvariant();
        // The exact match is tried before the base-code step, so a full tag stored as its own key
        // would win over its base language. Any such key must be stored lowercase and with the
        // same separator the caller sends, because the comparison is ordinal. For two-letter input
        // such as "fr" or "FR", this first lookup already succeeds and the method returns without
        // splitting.
        if (ByLocale.TryGetValue(code, out var exact)) return exact;
        // Splitting on both '-' and '_' accepts both "zh-Hans-CN" and "zh_TW" forms and keeps only
        // the leading subtag, "zh" in both cases. Index 0 always exists, because String.Split
        // returns at least one element even for an empty string. An empty input therefore yields
        // "", and so does a leading separator, as in "-en". The empty string is not a key, so such
        // input falls through to English.
        var baseCode = code.Split('-', '_')[0];
        // The final fallback uses the indexer rather than TryGetValue. If the "en" entry were ever
        // taken out of ByLocale, every unmatched locale would throw KeyNotFoundException instead
        // of returning a record. Keep that entry in place whenever the table is edited. A matched
        // base code returns its record; anything else, including unknown languages such as "nb" or
        // "xx", returns the English record.
        return ByLocale.TryGetValue(baseCode, out var byBase) ? byBase : ByLocale["en"];
    }

    /// <summary>
    /// Exposes the dictionary's live key collection rather than a copy. Nothing in this type adds
    /// or removes entries after initialization, so in practice it lists a fixed set of lowercase
    /// codes. It lists only the exact keys. ForLocale also accepts longer tags such as "de-AT" or
    /// "sr-Latn-RS" that reduce to one of these keys, so a caller checking support should not
    /// reject a tag just because it is absent here. Dictionary enumeration order is not a
    /// documented guarantee, so callers that need a stable order should sort the result.
    /// </summary>
    public static IReadOnlyCollection<string> Locales => ByLocale.Keys;

    /// <summary>
    /// Builds the English reason set with the same eleven keys that Archived produces, written out
    /// inline. ReasonText looks keys up ordinally, so reason codes must arrive in exactly this
    /// lowercase, underscore form: "Disabled" or "not-found" would miss and fall back to the
    /// generic invalid text. Each call returns a new Dictionary. The "en" and "ab" entries both
    /// call this method, so they hold two separate but equal-content instances. The record's
    /// generated equality compares the Reasons property by reference, so two records never compare
    /// equal on these dictionaries alone. This method is also the source of the "ab" entry's reason
    /// texts, so ReasonText for that locale returns English explanations.
    /// </summary>
    private static IReadOnlyDictionary<string, string> En() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["not_found"] = "No such promo code at this location — check the spelling.",
        ["disabled"] = "This promo code is switched off.",
        ["usage_limit_reached"] = "This promo code has been used the maximum number of times.",
        ["per_customer_limit_reached"] = "This guest has already used the promo code the maximum number of times.",
        ["customer_required"] = "This promo code is for certain guests only — enter the guest’s phone first.",
        ["customer_segment"] = "The guest doesn’t meet the promo code’s customer conditions.",
        ["not_in_segment"] = "This promo code is for a specific guest segment — this guest isn’t in it.",
        ["channel_not_allowed"] = "This promo code doesn’t work at the register — it’s for other order channels.",
        ["order_type_not_allowed"] = "This promo code doesn’t work for this order type — change the type or remove the code.",
        ["not_applicable"] = "The promo code’s conditions aren’t met: validity dates, minimum order or eligible items.",
        ["cart_empty"] = "Add items to the ticket first, then apply the promo code.",
    };

    /// <summary>
    /// Builds the keyed reason set of one locale from its eleven reason texts.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Archived(
        string notFound, string disabled, string usageLimit, string customerLimit,
        string customerRequired, string customerSegment, string notInSegment,
        string channelNotAllowed, string orderTypeNotAllowed, string notApplicable,
        string cartEmpty) => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["not_found"] = notFound,
        ["disabled"] = disabled,
        ["usage_limit_reached"] = usageLimit,
        ["per_customer_limit_reached"] = customerLimit,
        ["customer_required"] = customerRequired,
        ["customer_segment"] = customerSegment,
        ["not_in_segment"] = notInSegment,
        ["channel_not_allowed"] = channelNotAllowed,
        ["order_type_not_allowed"] = orderTypeNotAllowed,
        ["not_applicable"] = notApplicable,
        ["cart_empty"] = cartEmpty,
    };

    /// <summary>
    /// Supplies the reason texts for the "ar" entry. Archived maps its eleven arguments to keys
    /// purely by position: first not_found, then disabled, usage_limit_reached,
    /// per_customer_limit_reached, customer_required, customer_segment, not_in_segment,
    /// channel_not_allowed, order_type_not_allowed, not_applicable, and last cart_empty. Nothing
    /// checks that a text matches its key. Swapping two lines here compiles and runs but shows the
    /// wrong explanation for both codes. Because these are static methods rather than static
    /// fields, the ByLocale initializer can call them regardless of where they are declared in the
    /// file.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Ar() => Archived(
        "لا يوجد رمز ترويجي كهذا في هذا الفرع — يُرجى التحقق من الإملاء.",
        "هذا الرمز الترويجي معطّل.",
        "استُخدم هذا الرمز الترويجي الحد الأقصى من المرات.",
        "استخدم هذا الضيف رمز الترويج بالحد الأقصى من المرات.",
        "رمز الترويج هذا لضيوف محددين فقط — أدخل رقم هاتف الضيف أولاً.",
        "لا يستوفي الضيف شروط رمز الترويج الخاصة بالعميل.",
        "رمز الترويج هذا لشريحة معينة من الضيوف — هذا الضيف ليس ضمنها.",
        "رمز الترويج هذا لا يعمل في الصندوق — فهو مخصص لقنوات طلبات أخرى.",
        "رمز الترويج هذا لا يعمل مع هذا النوع من الطلبات — غيّر النوع أو أزل الرمز.",
        "شروط رمز الترويج غير مستوفاة: تواريخ الصلاحية أو الحد الأدنى للطلب أو الأصناف المؤهلة.",
        "أضف الأصناف إلى الفاتورة أولاً، ثم طبّق رمز الترويج.");

    /// <summary>
    /// Supplies the reason texts for the "de" entry, in the positional order Archived expects.
    /// Lookup example: ForLocale("de-AT") lowercases to "de-at", finds no exact key, strips to "de"
    /// and returns the record built with this dictionary. ReasonText("disabled") on that record
    /// then returns the second argument below. ReasonText("unknown_code") returns that record's
    /// Invalid string instead, because only the eleven fixed keys exist.
    /// </summary>
    private static IReadOnlyDictionary<string, string> De() => Archived(
        "Diesen Aktionscode gibt es an diesem Standort nicht — prüfen Sie die Schreibweise.",
        "Dieser Aktionscode ist deaktiviert.",
        "Dieser Aktionscode wurde bereits die maximale Anzahl an Malen verwendet.",
        "Dieser Gast hat den Promocode bereits die maximal zulässige Anzahl von Malen verwendet.",
        "Dieser Promocode gilt nur für bestimmte Gäste — geben Sie zuerst die Telefonnummer des Gasts ein.",
        "Der Gast erfüllt die Kundenbedingungen des Promocodes nicht.",
        "Dieser Promocode gilt für ein bestimmtes Gästesegment — dieser Gast gehört nicht dazu.",
        "Dieser Promocode funktioniert nicht an der Kasse — er gilt für andere Bestellkanäle.",
        "Dieser Promocode gilt nicht für diese Bestellart — ändern Sie die Art oder entfernen Sie den Code.",
        "Die Bedingungen des Promocodes sind nicht erfüllt: Gültigkeitszeitraum, Mindestbestellwert oder berechtigte Artikel.",
        "Fügen Sie zuerst Artikel zum Bon hinzu und wenden Sie dann den Promocode an.");

    /// <summary>
    /// Supplies the reason texts for the "es" entry. The region part of a tag is ignored when no
    /// exact key exists, so "es-419", "es-MX" and "es_ES" all reduce to "es" and share this one
    /// dictionary. Any regional wording difference would need its own lowercase full-tag key in
    /// ByLocale, checked by ForLocale's exact-match step before the base code. Argument order
    /// follows the Archived parameter list, from not_found to cart_empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Es() => Archived(
        "No existe ese código promocional en este local — revise la ortografía.",
        "Este código promocional está desactivado.",
        "Este código promocional ya se usó el máximo de veces.",
        "Este cliente ya ha usado el código promocional el número máximo de veces.",
        "Este código promocional es solo para clientes concretos — indique primero el teléfono del cliente.",
        "El cliente no cumple las condiciones de cliente del código promocional.",
        "Este código promocional es para un segmento concreto de clientes — este cliente no pertenece a él.",
        "Este código promocional no funciona en caja — es para otros canales de pedido.",
        "Este código promocional no funciona para este tipo de pedido — cambie el tipo o quite el código.",
        "No se cumplen las condiciones del código promocional: fechas de validez, pedido mínimo o artículos admitidos.",
        "Primero añada artículos al ticket y después aplique el código promocional.");

    /// <summary>
    /// Supplies the reason texts for the "el" entry, following the Archived parameter order.
    /// Callers may pass the code in any letter case: "EL" or "el-GR" both normalize and resolve
    /// here, because ForLocale lowercases before looking up and ByLocale holds only the lowercase
    /// key. The dictionary is built once, during the static initialization of ByLocale, and is then
    /// shared by every caller that resolves to Greek.
    /// </summary>
    private static IReadOnlyDictionary<string, string> El() => Archived(
        "Δεν υπάρχει τέτοιος κωδικός προσφοράς σε αυτό το κατάστημα — ελέγξτε την ορθογραφία.",
        "Αυτός ο κωδικός προσφοράς είναι απενεργοποιημένος.",
        "Αυτός ο κωδικός προσφοράς έχει χρησιμοποιηθεί τον μέγιστο αριθμό φορών.",
        "Αυτός ο επισκέπτης έχει ήδη χρησιμοποιήσει τον κωδικό προσφοράς τον μέγιστο αριθμό φορών.",
        "Ο κωδικός προσφοράς ισχύει μόνο για ορισμένους επισκέπτες — πρώτα εισαγάγετε το τηλέφωνο του επισκέπτη.",
        "Ο επισκέπτης δεν πληροί τους όρους πελάτη του κωδικού προσφοράς.",
        "Ο κωδικός προσφοράς είναι για συγκεκριμένο τμήμα επισκεπτών — αυτός ο επισκέπτης δεν ανήκει σε αυτό.",
        "Ο κωδικός προσφοράς δεν λειτουργεί στο ταμείο — προορίζεται για άλλα κανάλια παραγγελιών.",
        "Ο κωδικός προσφοράς δεν ισχύει για αυτόν τον τύπο παραγγελίας — αλλάξτε τον τύπο ή αφαιρέστε τον κωδικό.",
        "Οι όροι του κωδικού προσφοράς δεν πληρούνται: ημερομηνίες ισχύος, ελάχιστη παραγγελία ή επιλέξιμα προϊόντα.",
        "Προσθέστε πρώτα προϊόντα στην απόδειξη και μετά εφαρμόστε τον κωδικό προσφοράς.");

    private static IReadOnlyDictionary<string, string> Fa() => Archived(
        "چنین کد تخفیفی در این شعبه وجود ندارد — املا را بررسی کنید.",
        "این کد تخفیف خاموش است.",
        "این کد تخفیف به حداکثر دفعات مجاز استفاده شده است.",
        "این مهمان قبلاً حداکثر دفعات مجاز از کد تخفیف استفاده کرده است.",
        "این کد تخفیف فقط برای مهمانان خاص است — ابتدا شماره تلفن مهمان را وارد کنید.",
        "مهمان شرایط مشتری کد تخفیف را ندارد.",
        "این کد تخفیف برای بخش خاصی از مهمانان است — این مهمان در آن نیست.",
        "این کد تخفیف در صندوق کار نمی\u200Cکند — برای سایر کانال\u200Cهای سفارش است.",
        "این کد تخفیف برای این نوع سفارش کار نمی\u200Cکند — نوع را تغییر دهید یا کد را بردارید.",
        "شرایط کد تخفیف برآورده نشده است: تاریخ اعتبار، حداقل سفارش یا اقلام مجاز.",
        "ابتدا اقلام را به فیش اضافه کنید، سپس کد تخفیف را اعمال کنید.");

    /// <summary>
    /// Supplies the reason texts for the "zh" entry, in Archived's positional order. Script and
    /// region subtags are dropped by the base-code step, so "zh-Hans-CN", "zh-Hant-TW" and "zh_TW"
    /// all resolve to this one set of texts. Only a lowercase exact key such as "zh-hant" added to
    /// ByLocale would separate them. ForLocale would then match that key before splitting.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Zh() => Archived(
        "该门店没有此优惠码 — 请检查拼写。",
        "此优惠码已关闭。",
        "此优惠码已达到最大使用次数。",
        "该客人已达到该优惠码的最大使用次数。",
        "该优惠码仅限特定客人使用——请先输入客人的手机号。",
        "该客人不符合优惠码的客户条件。",
        "该优惠码仅限特定客人群体——此客人不在其中。",
        "该优惠码不适用于收银台——仅限其他订单渠道。",
        "该优惠码不适用于此订单类型——请更改类型或移除优惠码。",
        "未满足优惠码的条件：有效期、最低订单金额或适用商品。",
        "请先将商品添加到小票，再使用优惠码。");

    /// <summary>
    /// Supplies the reason texts for the "bn" entry, following the Archived parameter order. A
    /// caller passing "bn-IN" or "bn-BD" gets this set through the base-code fallback, since
    /// neither full tag is a key. As with every helper here, each call builds a new dictionary. The
    /// static initializer calls it only once, so a single instance backs the "bn" record.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Bn() => Archived(
        "এই শাখায় এমন কোনো প্রোমো কোড নেই — বানান পরীক্ষা করুন।",
        "এই প্রোমো কোডটি বন্ধ আছে।",
        "এই প্রোমো কোডটি সর্বোচ্চ সংখ্যক বার ব্যবহার করা হয়েছে।",
        "এই অতিথি প্রোমো কোডটি সর্বোচ্চ সংখ্যক বার ব্যবহার করে ফেলেছেন।",
        "এই প্রোমো কোড শুধু নির্দিষ্ট অতিথিদের জন্য — আগে অতিথির ফোন নম্বর দিন।",
        "অতিথি প্রোমো কোডের গ্রাহক-সংক্রান্ত শর্ত পূরণ করেন না।",
        "এই প্রোমো কোড অতিথিদের একটি নির্দিষ্ট সেগমেন্টের জন্য — এই অতিথি তাতে নেই।",
        "এই প্রোমো কোড ক্যাশ কাউন্টারে কাজ করে না — এটি অন্যান্য অর্ডার চ্যানেলের জন্য।",
        "এই প্রোমো কোড এই ধরনের অর্ডারে কাজ করে না — ধরন বদলান বা কোড সরিয়ে দিন।",
        "প্রোমো কোডের শর্ত পূরণ হয়নি: বৈধতার তারিখ, ন্যূনতম অর্ডার বা যোগ্য আইটেম।",
        "আগে বিলে আইটেম যোগ করুন, তারপর প্রোমো কোড প্রয়োগ করুন।");

    private static IReadOnlyDictionary<string, string> Tr() => Archived(
        "Bu lokasyonda böyle bir promosyon kodu yok — yazımı kontrol edin.",
        "Bu promosyon kodu kapalı.",
        "Bu promosyon kodunun azami kullanım sayısına ulaşıldı.",
        "Bu misafir promosyon kodunu izin verilen azami sayıda kullanmış.",
        "Bu promosyon kodu yalnızca belirli misafirler içindir — önce misafirin telefonunu girin.",
        "Misafir, promosyon kodunun müşteri koşullarını karşılamıyor.",
        "Bu promosyon kodu belirli bir misafir segmentine özeldir — bu misafir o segmentte değil.",
        "Bu promosyon kodu kasada geçerli değil — diğer sipariş kanalları içindir.",
        "Bu promosyon kodu bu sipariş türünde geçerli değil — türü değiştirin veya kodu kaldırın.",
        "Promosyon kodunun koşulları karşılanmıyor: geçerlilik tarihleri, asgari sipariş veya uygun ürünler.",
        "Önce fişe ürün ekleyin, ardından promosyon kodunu uygulayın.");

    /// <summary>
    /// Supplies the reason texts for the "hi" entry, in Archived's positional order. "hi-IN"
    /// resolves here through the base-code step. Only the Reasons texts come from this method. The
    /// label, placeholder, button captions, generic invalid message and the cloud-connection
    /// message for Hindi are the first six constructor arguments of the "hi" record in ByLocale.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Hi() => Archived(
        "इस शाखा में ऐसा प्रोमो कोड नहीं है — वर्तनी जाँचें।",
        "यह प्रोमो कोड बंद है।",
        "यह प्रोमो कोड अधिकतम बार इस्तेमाल हो चुका है।",
        "इस मेहमान ने प्रोमो कोड का अधिकतम बार उपयोग कर लिया है।",
        "यह प्रोमो कोड केवल कुछ मेहमानों के लिए है — पहले मेहमान का फ़ोन नंबर दर्ज करें।",
        "मेहमान प्रोमो कोड की ग्राहक संबंधी शर्तें पूरी नहीं करता।",
        "यह प्रोमो कोड मेहमानों के एक विशेष सेगमेंट के लिए है — यह मेहमान उसमें नहीं है।",
        "यह प्रोमो कोड कैश काउंटर पर काम नहीं करता — यह अन्य ऑर्डर चैनलों के लिए है।",
        "यह प्रोमो कोड इस ऑर्डर प्रकार के लिए काम नहीं करता — प्रकार बदलें या कोड हटाएँ।",
        "प्रोमो कोड की शर्तें पूरी नहीं हुईं: वैधता तिथियाँ, न्यूनतम ऑर्डर या पात्र आइटम।",
        "पहले बिल में आइटम जोड़ें, फिर प्रोमो कोड लगाएँ।");

    /// <summary>
    /// Supplies the reason texts for the "hu" entry, following the Archived parameter order.
    /// Reason-code lookups against this dictionary are ordinal and case-sensitive.
    /// ReasonText("usage_limit_reached") returns the third text below, while
    /// ReasonText("USAGE_LIMIT_REACHED") or ReasonText(null) returns the Hungarian record's generic
    /// Invalid string instead.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Hu() => Archived(
        "Ilyen kuponkód nincs ezen a helyen — ellenőrizze a helyesírást.",
        "Ez a kuponkód ki van kapcsolva.",
        "Ezt a kuponkódot már a maximális alkalommal használták fel.",
        "Ez a vendég már a maximális alkalommal használta a promóciós kódot.",
        "Ez a promóciós kód csak bizonyos vendégeknek szól — először adja meg a vendég telefonszámát.",
        "A vendég nem felel meg a promóciós kód ügyfélfeltételeinek.",
        "Ez a promóciós kód a vendégek egy bizonyos szegmensének szól — ez a vendég nem tartozik bele.",
        "Ez a promóciós kód nem működik a pénztárban — más rendelési csatornákhoz tartozik.",
        "Ez a promóciós kód nem működik ennél a rendeléstípusnál — módosítsa a típust, vagy távolítsa el a kódot.",
        "A promóciós kód feltételei nem teljesülnek: érvényességi dátumok, minimális rendelés vagy jogosult tételek.",
        "Először adjon tételeket a blokkhoz, majd alkalmazza a promóciós kódot.");

    /// <summary>
    /// Supplies the reason texts for the "nl" entry, in Archived's positional order. Both "nl-NL"
    /// and "nl-BE" reduce to "nl" and share these texts. To change one explanation, edit the
    /// argument at the matching position: for example, the fourth line maps to
    /// per_customer_limit_reached and the eleventh to cart_empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Nl() => Archived(
        "Deze promocode bestaat niet op deze locatie — controleer de spelling.",
        "Deze promocode is uitgeschakeld.",
        "Deze promocode is het maximale aantal keren gebruikt.",
        "Deze gast heeft de actiecode al het maximale aantal keren gebruikt.",
        "Deze actiecode is alleen voor bepaalde gasten — voer eerst het telefoonnummer van de gast in.",
        "De gast voldoet niet aan de klantvoorwaarden van de actiecode.",
        "Deze actiecode is voor een bepaald gastensegment — deze gast hoort daar niet bij.",
        "Deze actiecode werkt niet aan de kassa — hij is voor andere bestelkanalen.",
        "Deze actiecode werkt niet voor dit bestellingstype — wijzig het type of verwijder de code.",
        "Niet aan de voorwaarden van de actiecode voldaan: geldigheidsdata, minimumbestelling of in aanmerking komende items.",
        "Voeg eerst items aan de bon toe en pas daarna de actiecode toe.");

    /// <summary>
    /// Supplies the reason texts for the "sv" entry, following the Archived parameter order.
    /// "sv-SE" and "sv-FI" both resolve here through the base-code fallback. The method is private
    /// and has no callers other than the ByLocale initializer. It runs once as part of initializing
    /// the type's static fields, before the table is first used.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Sv() => Archived(
        "Den kampanjkoden finns inte på den här platsen — kontrollera stavningen.",
        "Den här kampanjkoden är avstängd.",
        "Den här kampanjkoden har använts maximalt antal gånger.",
        "Den här gästen har redan använt kampanjkoden maximalt antal gånger.",
        "Den här kampanjkoden gäller bara vissa gäster — ange först gästens telefonnummer.",
        "Gästen uppfyller inte kampanjkodens kundvillkor.",
        "Den här kampanjkoden gäller ett visst gästsegment — den här gästen ingår inte i det.",
        "Den här kampanjkoden fungerar inte i kassan — den gäller andra orderkanaler.",
        "Den här kampanjkoden fungerar inte för den här ordertypen — ändra typen eller ta bort koden.",
        "Kampanjkodens villkor är inte uppfyllda: giltighetsdatum, minimiorder eller berättigade artiklar.",
        "Lägg först till artiklar på kvittot och tillämpa sedan kampanjkoden.");

    /// <summary>
    /// Supplies the reason texts for the "sr" entry, following the Archived parameter order. A tag
    /// with a script subtag such as "sr-Latn-RS" or "sr-Cyrl-RS" keeps only "sr" after the split,
    /// so both reach the same record and the same reason dictionary. The record's other six strings
    /// are set separately in the "sr" entry of ByLocale.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Sr() => Archived(
        "Такав промо код не постоји на овој локацији — проверите правопис.",
        "Овај промо код је искључен.",
        "Овај промо код је искоришћен максималан број пута.",
        "Овај гост је већ искористио промо код највећи дозвољени број пута.",
        "Овај промо код важи само за одређене госте — прво унесите телефон госта.",
        "Гост не испуњава услове промо кода који се односе на купца.",
        "Овај промо код важи за одређени сегмент гостију — овај гост није у њему.",
        "Овај промо код не ради на каси — намењен је другим каналима наруџбина.",
        "Овај промо код не важи за ову врсту наруџбине — промените врсту или уклоните код.",
        "Услови промо кода нису испуњени: период важења, минимална наруџбина или подобне ставке.",
        "Прво додајте ставке на рачун, а затим примените промо код.");

    /// <summary>
    /// Supplies the reason texts for the "mk" entry, in Archived's positional order. "mk-MK"
    /// resolves here through the base-code step. There are eleven texts, one per key. Adding a new
    /// reason code means adding a parameter to Archived, a key in En, and an argument to this and
    /// every other helper and inline Archived call; otherwise that locale falls back to its generic
    /// Invalid message for the new code.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Mk() => Archived(
        "Таков промо код не постои на оваа локација — проверете го правописот.",
        "Овој промо код е исклучен.",
        "Овој промо код е искористен максимален број пати.",
        "Овој гостин веќе го искористи промо-кодот максималниот број пати.",
        "Промо-кодот е само за одредени гости — прво внесете го телефонот на гостинот.",
        "Гостинот не ги исполнува условите на промо-кодот за клиентот.",
        "Промо-кодот е за одреден сегмент гости — овој гостин не е во него.",
        "Промо-кодот не важи на каса — е за други канали на нарачки.",
        "Промо-кодот не важи за овој тип нарачка — сменете го типот или отстранете го кодот.",
        "Условите на промо-кодот не се исполнети: рок на важност, минимална нарачка или соодветни ставки.",
        "Прво додајте ставки на сметката, потоа применете го промо-кодот.");

    /// <summary>
    /// Supplies the reason texts for the "fi" entry, following the Archived parameter order.
    /// "fi-FI" reduces to "fi" and resolves here. A reason code missing from this dictionary never
    /// throws: ReasonText uses TryGetValue and returns the Finnish record's Invalid string when the
    /// lookup fails.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Fi() => Archived(
        "Tällaista tarjouskoodia ei ole tässä toimipisteessä — tarkista kirjoitusasu.",
        "Tämä tarjouskoodi on poistettu käytöstä.",
        "Tämä tarjouskoodi on käytetty enimmäismäärän kertoja.",
        "Tämä vieras on jo käyttänyt tarjouskoodia enimmäismäärän kertoja.",
        "Tämä tarjouskoodi on vain tietyille vieraille — anna ensin vieraan puhelinnumero.",
        "Vieras ei täytä tarjouskoodin asiakasehtoja.",
        "Tämä tarjouskoodi on tietylle vierassegmentille — tämä vieras ei kuulu siihen.",
        "Tämä tarjouskoodi ei toimi kassalla — se on muille tilauskanaville.",
        "Tämä tarjouskoodi ei toimi tälle tilaustyypille — vaihda tyyppiä tai poista koodi.",
        "Tarjouskoodin ehdot eivät täyty: voimassaoloaika, vähimmäistilaus tai kelpaavat tuotteet.",
        "Lisää ensin tuotteita kuittiin ja ota sitten tarjouskoodi käyttöön.");

    /// <summary>
    /// Supplies the reason texts for the "no" entry, in Archived's positional order. Only codes
    /// whose first subtag is exactly "no" reach this entry, such as "no" or "no-NO". The codes "nb"
    /// and "nn" are not keys in ByLocale, so "nb-NO" and "nn-NO" fall back to the English record
    /// rather than to these texts.
    /// </summary>
    private static IReadOnlyDictionary<string, string> No() => Archived(
        "Denne kampanjekoden finnes ikke på dette stedet — sjekk stavemåten.",
        "Denne kampanjekoden er slått av.",
        "Denne kampanjekoden er brukt maksimalt antall ganger.",
        "Denne gjesten har allerede brukt kampanjekoden maksimalt antall ganger.",
        "Denne kampanjekoden gjelder bare enkelte gjester — oppgi først gjestens telefonnummer.",
        "Gjesten oppfyller ikke kampanjekodens kundevilkår.",
        "Denne kampanjekoden gjelder et bestemt gjestesegment — denne gjesten er ikke i det.",
        "Denne kampanjekoden fungerer ikke i kassen — den er for andre bestillingskanaler.",
        "Denne kampanjekoden fungerer ikke for denne bestillingstypen — endre typen eller fjern koden.",
        "Kampanjekodens vilkår er ikke oppfylt: gyldighetsdatoer, minimumsbestilling eller kvalifiserte varer.",
        "Legg først til varer på kvitteringen, og bruk deretter kampanjekoden.");

    /// <summary>
    /// The single lookup table that ForLocale reads and Locales exposes. Each value is built with
    /// the positional record constructor, in this order: Label, Placeholder, Apply, Remove,
    /// Invalid, Unavailable, Reasons. Positional order matters here too, because swapping two
    /// strings compiles silently. Some entries take their reasons from a helper method, while
    /// others pass an inline Archived call with the same eleven-argument order. Keys must be
    /// lowercase, because the comparer is ordinal and ForLocale lowercases input before looking up.
    /// The dictionary is written only by this initializer and then only read, which the Dictionary
    /// type supports from many threads at once.
    /// </summary>
    private static readonly Dictionary<string, PosCouponTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = new("Coupon", "Promo code", "Apply", "Remove coupon",
            "Invalid or not applicable",
            "The coupon cannot be checked without a connection to the cloud. Take payment without it or try again later",
            En()),
        ["ab"] = new("Купон", "Апроценттә код", "Иаҿыхтәуп", "Купон арцәара",
            "Иаҿыхым, мамзаргьы инамаданы иҟам",
            "Аҩадаҭа аимадара ада акупон агәаҭара ауам. Аԥсҭазаара иада ишәыдышәкыл ма нас еиҭа шәҽазышәшәа",
            En()),
        ["ar"] = new("كوبون", "رمز ترويجي", "تطبيق", "إزالة الكوبون",
            "غير صالح أو غير قابل للتطبيق",
            "لا يمكن التحقق من القسيمة دون اتصال بالسحابة. اقبل الدفع دونها أو أعد المحاولة لاحقًا",
            Ar()),
        ["az"] = new("Kupon", "Promo kodu", "Tətbiq et", "Kuponu sil", "Yanlış və ya tətbiq edilə bilməz",
            "Buludla əlaqə olmadan kupon yoxlanıla bilməz. Ödənişi kuponsuz qəbul edin və ya sonra yenidən cəhd edin", Archived(
                "Bu filialda belə promokod yoxdur — yazılışı yoxlayın.",
                "Bu promokod söndürülüb.",
                "Bu promokod maksimum dəfə istifadə olunub.",
                "Bu qonaq promokoddan icazə verilən maksimum sayda istifadə edib.",
                "Bu promokod yalnız müəyyən qonaqlar üçündür — əvvəlcə qonağın telefonunu daxil edin.",
                "Qonaq promokodun müştəri şərtlərinə uyğun gəlmir.",
                "Bu promokod müəyyən qonaq seqmenti üçündür — bu qonaq həmin seqmentdə deyil.",
                "Bu promokod kassada işləmir — digər sifariş kanalları üçündür.",
                "Bu promokod bu sifariş növü üçün işləmir — növü dəyişin və ya kodu silin.",
                "Promokodun şərtləri ödənilmir: etibarlılıq tarixləri, minimum sifariş və ya uyğun mallar.",
                "Əvvəlcə çekə mallar əlavə edin, sonra promokodu tətbiq edin.")),
        ["bg"] = new("Купон", "Промо код", "Приложи", "Премахни купон", "Невалиден или неприложим",
            "Купонът не може да се провери без връзка с облака. Приемете плащане без него или опитайте по-късно", Archived(
                "Такъв промокод няма в този обект — проверете изписването.",
                "Този промокод е изключен.",
                "Този промокод е използван максималния брой пъти.",
                "Този гост вече е използвал промокода максималния брой пъти.",
                "Промокодът е само за определени гости — първо въведете телефона на госта.",
                "Гостът не отговаря на условията на промокода за клиента.",
                "Промокодът е за определен сегмент гости — този гост не е в него.",
                "Промокодът не важи на касата — той е за други канали за поръчки.",
                "Промокодът не важи за този тип поръчка — сменете типа или премахнете кода.",
                "Условията на промокода не са изпълнени: срок на валидност, минимална сума или подходящи артикули.",
                "Първо добавете артикули към бележката, после приложете промокода.")),
        ["bn"] = new("কুপন", "প্রোমো কোড", "প্রয়োগ করুন", "কুপন সরান", "অবৈধ বা প্রযোজ্য নয়",
            "ক্লাউডের সংযোগ ছাড়া কুপন যাচাই করা যাবে না। এটি ছাড়া পেমেন্ট নিন বা পরে আবার চেষ্টা করুন", Bn()),
        ["cs"] = new("Kupón", "Promo kód", "Použít", "Odstranit kupón", "Neplatný nebo nepoužitelný",
            "Kupón nelze ověřit bez spojení s cloudem. Přijměte platbu bez něj nebo to zkuste později", Archived(
                "Takový promokód v této provozovně neexistuje — zkontrolujte pravopis.",
                "Tento promokód je vypnutý.",
                "Tento promokód už byl využit maximálně možný početkrát.",
                "Tento host již použil promokód maximální početkrát.",
                "Tento promokód je jen pro určité hosty — nejdříve zadejte telefon hosta.",
                "Host nesplňuje zákaznické podmínky promokódu.",
                "Tento promokód je pro určitý segment hostů — tento host do něj nepatří.",
                "Tento promokód nefunguje na pokladně — je pro jiné kanály objednávek.",
                "Tento promokód nefunguje pro tento typ objednávky — změňte typ nebo kód odeberte.",
                "Podmínky promokódu nejsou splněny: doba platnosti, minimální objednávka nebo způsobilé položky.",
                "Nejdříve přidejte položky na účtenku a poté použijte promokód.")),
        ["da"] = new("Kupon", "Promokode", "Anvend", "Fjern kupon", "Ugyldig eller ikke anvendelig",
            "Kuponen kan ikke kontrolleres uden forbindelse til skyen. Tag betaling uden den eller prøv senere", Archived(
                "Den kampagnekode findes ikke på dette sted — tjek stavningen.",
                "Denne kampagnekode er slået fra.",
                "Denne kampagnekode er brugt det maksimale antal gange.",
                "Denne gæst har allerede brugt kampagnekoden det maksimale antal gange.",
                "Denne kampagnekode gælder kun bestemte gæster — angiv først gæstens telefonnummer.",
                "Gæsten opfylder ikke kampagnekodens kundebetingelser.",
                "Denne kampagnekode gælder et bestemt gæstesegment — denne gæst er ikke i det.",
                "Denne kampagnekode virker ikke i kassen — den er til andre bestillingskanaler.",
                "Denne kampagnekode virker ikke til denne bestillingstype — skift typen, eller fjern koden.",
                "Kampagnekodens betingelser er ikke opfyldt: gyldighedsdatoer, minimumsbestilling eller berettigede varer.",
                "Tilføj først varer til bonen, og anvend derefter kampagnekoden.")),
        ["de"] = new("Gutschein", "Aktionscode", "Anwenden", "Gutschein entfernen", "Ungültig oder nicht anwendbar",
            "Der Gutscheincode kann ohne Verbindung zur Cloud nicht geprüft werden. Kassieren Sie ohne ihn oder versuchen Sie es später", De()),
        ["el"] = new("Κουπόνι", "Κωδικός προσφοράς", "Εφαρμογή", "Αφαίρεση κουπονιού", "Μη έγκυρο ή μη εφαρμόσιμο",
            "Το κουπόνι δεν ελέγχεται χωρίς σύνδεση με το cloud. Εισπράξτε χωρίς αυτό ή δοκιμάστε αργότερα", El()),
        ["es"] = new("Cupón", "Código promocional", "Aplicar", "Eliminar cupón", "Inválido o no aplicable",
            "No se puede verificar el cupón sin conexión con la nube. Cobre sin él o inténtelo más tarde", Es()),
        ["fa"] = new("کوپن", "کد تبلیغاتی", "اعمال", "حذف کوپن", "نامعتبر یا غیرقابل اعمال",
            "بدون اتصال به ابر نمی\u200Cتوان کوپن را بررسی کرد. پرداخت را بدون آن بگیرید یا بعداً دوباره تلاش کنید", Fa()),
        ["fi"] = new("Kuponki", "Kampanjakoodi", "Käytä", "Poista kuponki", "Virheellinen tai ei sovellettavissa",
            "Kuponkia ei voi tarkistaa ilman yhteyttä pilveen. Ota maksu ilman sitä tai yritä myöhemmin", Fi()),
        ["fr"] = new("Coupon", "Code promo", "Appliquer", "Supprimer le coupon", "Invalide ou non applicable",
            "Impossible de vérifier le coupon sans connexion au cloud. Encaissez sans lui ou réessayez plus tard", Archived(
                "Ce code promo n’existe pas dans cet établissement — vérifiez l’orthographe.",
                "Ce code promo est désactivé.",
                "Ce code promo a atteint son nombre maximal d’utilisations.",
                "Ce client a déjà utilisé le code promo le nombre maximal de fois.",
                "Ce code promo est réservé à certains clients — saisissez d’abord le téléphone du client.",
                "Le client ne remplit pas les conditions client du code promo.",
                "Ce code promo est réservé à un segment de clients précis — ce client n’en fait pas partie.",
                "Ce code promo ne fonctionne pas en caisse — il est destiné à d’autres canaux de commande.",
                "Ce code promo ne fonctionne pas pour ce type de commande — changez le type ou retirez le code.",
                "Les conditions du code promo ne sont pas remplies : dates de validité, commande minimale ou articles éligibles.",
                "Ajoutez d’abord des articles au ticket, puis appliquez le code promo.")),
        ["he"] = new("קופון", "קוד קידום", "החל", "הסר קופון", "לא תקף או לא ישים",
            "אי אפשר לאמת את הקופון בלי חיבור לענן. גבו תשלום בלעדיו או נסו שוב מאוחר יותר", Archived(
                "אין קוד קופון כזה בסניף הזה — בדקו את האיות.",
                "קוד הקופון הזה כבוי.",
                "קוד הקופון הזה נוצל מספר פעמים מרבי.",
                "האורח כבר השתמש בקוד הקופון מספר הפעמים המרבי.",
                "קוד הקופון הזה מיועד לאורחים מסוימים בלבד — הזינו קודם את הטלפון של האורח.",
                "האורח אינו עומד בתנאי הלקוח של קוד הקופון.",
                "קוד הקופון הזה מיועד למקטע אורחים מסוים — האורח הזה לא נכלל בו.",
                "קוד הקופון הזה לא פועל בקופה — הוא מיועד לערוצי הזמנה אחרים.",
                "קוד הקופון הזה לא פועל עבור סוג הזמנה זה — שנו את הסוג או הסירו את הקוד.",
                "תנאי קוד הקופון לא מתקיימים: תאריכי תוקף, הזמנה מינימלית או פריטים זכאים.",
                "הוסיפו קודם פריטים לחשבון, ואז החילו את קוד הקופון.")),
        ["hi"] = new("कूपन", "प्रोमो कोड", "लागू करें", "कूपन हटाएं", "अमान्य या लागू नहीं",
            "क्लाउड से कनेक्शन के बिना कूपन जाँचा नहीं जा सकता। इसके बिना भुगतान लें या बाद में फिर कोशिश करें", Hi()),
        ["hr"] = new("Kupon", "Promotivni kod", "Primijeni", "Ukloni kupon", "Nevažeći ili nije primjenjiv",
            "Kupon se ne može provjeriti bez veze s oblakom. Naplatite bez njega ili pokušajte kasnije", Archived(
                "Takav promotivni kod ne postoji na ovoj lokaciji — provjerite pravopis.",
                "Ovaj promotivni kod je isključen.",
                "Ovaj promotivni kod iskorišten je najveći dopušteni broj puta.",
                "Ovaj gost već je maksimalan broj puta iskoristio promo kod.",
                "Ovaj promo kod vrijedi samo za određene goste — prvo unesite telefon gosta.",
                "Gost ne ispunjava uvjete promo koda koji se odnose na kupca.",
                "Ovaj promo kod vrijedi za određeni segment gostiju — ovaj gost nije u njemu.",
                "Ovaj promo kod ne radi na blagajni — namijenjen je drugim kanalima narudžbi.",
                "Ovaj promo kod ne vrijedi za ovu vrstu narudžbe — promijenite vrstu ili uklonite kod.",
                "Uvjeti promo koda nisu ispunjeni: razdoblje valjanosti, minimalna narudžba ili prihvatljive stavke.",
                "Prvo dodajte stavke na račun, a zatim primijenite promo kod.")),
        ["hu"] = new("Kupon", "Promóciós kód", "Alkalmaz", "Kupon eltávolítása", "Érvénytelen vagy nem alkalmazható",
            "A kupon nem ellenőrizhető a felhővel való kapcsolat nélkül. Vegye fel a fizetést nélküle, vagy próbálja később", Hu()),
        ["hy"] = new("Կտրոն", "Ակցիայի կոդ", "Կիրառել", "Հեռացնել կտրոնը", "Անվավեր կամ ոչ կիրառելի",
            "Կտրոնը չի կարող ստուգվել առանց ամպի հետ կապի։ Ընդունեք վճարումն առանց դրա կամ փորձեք ավելի ուշ", Archived(
                "Այս հաստատությունում այդպիսի պրոմոկոդ չկա — ստուգեք գրելաձևը.",
                "Պրոմոկոդն անջատված է.",
                "Պրոմոկոդն արդեն օգտագործվել է առավելագույն թվով անգամ.",
                "Այս հյուրն արդեն առավելագույն անգամ օգտագործել է պրոմոկոդը.",
                "Պրոմոկոդը միայն որոշակի հյուրերի համար է — նախ նշեք հյուրի հեռախոսահամարը.",
                "Հյուրը չի բավարարում պրոմոկոդի՝ հաճախորդին վերաբերող պայմանները.",
                "Պրոմոկոդը հյուրերի որոշակի սեգմենտի համար է — այս հյուրը դրա մեջ չէ.",
                "Պրոմոկոդը դրամարկղում չի գործում — այն պատվերի այլ ալիքների համար է.",
                "Պրոմոկոդը պատվերի այս տեսակի համար չի գործում — փոխեք տեսակը կամ հանեք կոդը.",
                "Պրոմոկոդի պայմանները չեն կատարվել: ժամկետ, նվազագույն գումար կամ համապատասխան դիրքեր.",
                "Նախ ավելացրեք դիրքեր չեկին, հետո կիրառեք պրոմոկոդը.")),
        ["id"] = new("Kupon", "Kode promo", "Terapkan", "Hapus kupon", "Tidak valid atau tidak berlaku",
            "Kupon tidak dapat diperiksa tanpa koneksi ke cloud. Terima pembayaran tanpa kupon atau coba lagi nanti", Archived(
                "Kode promo tidak ditemukan di lokasi ini — periksa ejaannya.",
                "Kode promo ini dinonaktifkan.",
                "Kode promo ini sudah digunakan sebanyak batas maksimum.",
                "Tamu ini sudah memakai kode promo sebanyak batas maksimum.",
                "Kode promo ini hanya untuk tamu tertentu — masukkan nomor telepon tamu terlebih dahulu.",
                "Tamu tidak memenuhi syarat pelanggan pada kode promo.",
                "Kode promo ini untuk segmen tamu tertentu — tamu ini tidak termasuk di dalamnya.",
                "Kode promo ini tidak berlaku di kasir — khusus untuk kanal pesanan lain.",
                "Kode promo ini tidak berlaku untuk jenis pesanan ini — ubah jenisnya atau hapus kodenya.",
                "Syarat kode promo tidak terpenuhi: masa berlaku, minimum pesanan, atau item yang memenuhi syarat.",
                "Tambahkan item ke struk terlebih dahulu, lalu terapkan kode promo.")),
        ["it"] = new("Coupon", "Codice promozionale", "Applica", "Rimuovi coupon", "Non valido o non applicabile",
            "Il coupon non può essere verificato senza connessione al cloud. Incassa senza o riprova più tardi", Archived(
                "Questo codice promo non esiste in questa sede — controlli l’ortografia.",
                "Questo codice promo è disattivato.",
                "Questo codice promo è stato usato il numero massimo di volte.",
                "Questo ospite ha già usato il codice promozionale il numero massimo di volte.",
                "Questo codice promozionale è solo per alcuni ospiti — inserisca prima il telefono dell’ospite.",
                "L’ospite non soddisfa le condizioni cliente del codice promozionale.",
                "Questo codice promozionale è per un segmento specifico di ospiti — questo ospite non ne fa parte.",
                "Questo codice promozionale non funziona in cassa — è per altri canali d’ordine.",
                "Questo codice promozionale non vale per questo tipo di ordine — cambi il tipo o rimuova il codice.",
                "Le condizioni del codice promozionale non sono soddisfatte: date di validità, ordine minimo o articoli idonei.",
                "Aggiunga prima gli articoli allo scontrino, poi applichi il codice promozionale.")),
        ["ja"] = new("クーポン", "プロモコード", "適用", "クーポンを削除", "無効または適用不可",
            "クラウドに接続できないためクーポンを確認できません。クーポンなしで会計するか、後でもう一度お試しください", Archived(
                "この店舗にそのプロモコードはありません — スペルをご確認ください。",
                "このプロモコードはオフになっています。",
                "このプロモコードは最大回数まで使用されています。",
                "このゲストはプロモコードの最大利用回数にすでに達しています。",
                "このプロモコードは特定のゲスト限定です—先にゲストの電話番号を入力してください。",
                "ゲストはプロモコードの顧客条件を満たしていません。",
                "このプロモコードは特定のゲストセグメント向けです—このゲストは対象外です。",
                "このプロモコードはレジでは使えません—他の注文チャネル向けです。",
                "このプロモコードはこの注文タイプでは使えません—タイプを変更するかコードを外してください。",
                "プロモコードの条件を満たしていません：有効期間、最低注文額、または対象商品。",
                "先にチェックに商品を追加してから、プロモコードを適用してください。")),
        ["ka"] = new("კუპონი", "პრომო კოდი", "გამოყენება", "კუპონის წაშლა", "არასწორი ან არ ვრცელდება",
            "კუპონის შემოწმება ღრუბელთან კავშირის გარეშე შეუძლებელია. მიიღეთ გადახდა მის გარეშე ან სცადეთ მოგვიანებით", Archived(
                "ასეთი პრომოკოდი ამ ობიექტზე არ არსებობს — შეამოწმეთ მართლწერა.",
                "პრომოკოდი გამორთულია.",
                "პრომოკოდი უკვე გამოყენებულია მაქსიმალური რაოდენობით.",
                "ამ სტუმარმა პრომოკოდი უკვე გამოიყენა მაქსიმალური რაოდენობით.",
                "პრომოკოდი მხოლოდ გარკვეული სტუმრებისთვისაა — ჯერ მიუთითეთ სტუმრის ტელეფონი.",
                "სტუმარი არ აკმაყოფილებს პრომოკოდის პირობებს კლიენტის მიხედვით.",
                "პრომოკოდი მხოლოდ სტუმრების გარკვეული სეგმენტისთვისაა — ეს სტუმარი მასში არ შედის.",
                "პრომოკოდი სალაროში არ მოქმედებს — ის შეკვეთის სხვა არხებისთვისაა.",
                "პრომოკოდი შეკვეთის ამ ტიპისთვის არ მოქმედებს — შეცვალეთ ტიპი ან მოხსენით კოდი.",
                "პრომოკოდის პირობები არ სრულდება: მოქმედების ვადა, მინიმალური თანხა ან საჭირო პოზიციები.",
                "ჯერ დაამატეთ პოზიციები ჩეკში, შემდეგ გამოიყენეთ პრომოკოდი.")),
        ["kk"] = new("Купон", "Промо-код", "Қолдану", "Купонды жою", "Жарамсыз немесе қолдануға болмайды",
            "Бұлтпен байланыссыз купонды тексеру мүмкін емес. Төлемді онсыз қабылдаңыз немесе кейін қайталаңыз", Archived(
                "Бұл филиалда мұндай промокод жоқ — жазылуын тексеріңіз.",
                "Промокод өшірулі.",
                "Промокод ең көп рет қолданылып қойған.",
                "Бұл қонақ промокодты рұқсат етілген ең көп санда пайдаланып қойған.",
                "Промокод тек белгілі бір қонақтарға арналған — алдымен қонақтың телефонын көрсетіңіз.",
                "Қонақ промокодтың клиентке қойылатын шарттарына сәйкес келмейді.",
                "Промокод қонақтардың белгілі бір сегментіне арналған — бұл қонақ оған кірмейді.",
                "Промокод кассада жұмыс істемейді — ол тапсырыстың басқа арналарына арналған.",
                "Промокод тапсырыстың мұндай түрінде жұмыс істемейді — түрін өзгертіңіз немесе кодты алып тастаңыз.",
                "Промокод шарттары орындалмаған: әрекет ету мерзімі, ең аз сома немесе қажетті позициялар.",
                "Алдымен чекке позицияларды қосыңыз, содан кейін промокодты қолданыңыз.")),
        ["ko"] = new("쿠폰", "프로모션 코드", "적용", "쿠폰 제거", "유효하지 않거나 적용 불가",
            "클라우드에 연결되지 않아 쿠폰을 확인할 수 없습니다. 쿠폰 없이 결제하거나 나중에 다시 시도하세요", Archived(
                "이 지점에는 해당 프로모션 코드가 없습니다 — 철자를 확인해 주세요.",
                "이 프로모션 코드는 꺼져 있습니다.",
                "이 프로모션 코드는 최대 횟수만큼 사용되었습니다.",
                "이 손님은 프로모션 코드를 최대 횟수만큼 이미 사용했습니다.",
                "이 프로모션 코드는 특정 손님 전용입니다 — 먼저 손님의 전화번호를 입력하세요.",
                "손님이 프로모션 코드의 고객 조건을 충족하지 않습니다.",
                "이 프로모션 코드는 특정 손님 세그먼트 전용입니다 — 이 손님은 해당하지 않습니다.",
                "이 프로모션 코드는 계산대에서 사용할 수 없습니다 — 다른 주문 채널용입니다.",
                "이 프로모션 코드는 이 주문 유형에서 사용할 수 없습니다 — 유형을 변경하거나 코드를 해제하세요.",
                "프로모션 코드 조건을 충족하지 않았습니다: 유효 기간, 최소 주문 금액 또는 대상 항목.",
                "먼저 영수증에 항목을 추가한 다음 프로모션 코드를 적용하세요.")),
        ["lt"] = new("Kuponas", "Akcijos kodas", "Taikyti", "Pašalinti kuponą", "Neteisingas arba netaikomas",
            "Kupono negalima patikrinti be ryšio su debesimi. Priimkite mokėjimą be jo arba bandykite vėliau", Archived(
                "Tokio akcijos kodo šioje vietoje nėra — patikrinkite rašybą.",
                "Šis akcijos kodas išjungtas.",
                "Šis akcijos kodas panaudotas maksimalų kartų skaičių.",
                "Šis svečias jau panaudojo nuolaidos kodą maksimalų kartų skaičių.",
                "Šis nuolaidos kodas skirtas tik tam tikriems svečiams — pirmiausia įveskite svečio telefoną.",
                "Svečias neatitinka nuolaidos kodo kliento sąlygų.",
                "Šis nuolaidos kodas skirtas tam tikram svečių segmentui — šis svečias į jį nepatenka.",
                "Šis nuolaidos kodas neveikia kasoje — jis skirtas kitiems užsakymų kanalams.",
                "Šis nuolaidos kodas neveikia šio tipo užsakymui — pakeiskite tipą arba pašalinkite kodą.",
                "Nuolaidos kodo sąlygos neįvykdytos: galiojimo datos, minimalus užsakymas arba tinkamos pozicijos.",
                "Pirmiausia pridėkite pozicijų į čekį, tada pritaikykite nuolaidos kodą.")),
        ["mk"] = new("Купон", "Промо код", "Примени", "Отстрани купон", "Невалиден или не применлив",
            "Купонот не може да се провери без врска со облакот. Наплатете без него или обидете се подоцна", Mk()),
        ["ms"] = new("Kupon", "Kod promosi", "Guna", "Buang kupon", "Tidak sah atau tidak boleh digunakan",
            "Kupon tidak boleh disemak tanpa sambungan ke awan. Terima bayaran tanpanya atau cuba lagi kemudian", Archived(
                "Kod promosi itu tiada di lokasi ini — semak ejaan.",
                "Kod promosi ini dimatikan.",
                "Kod promosi ini sudah digunakan sebanyak maksimum.",
                "Tetamu ini sudah menggunakan kod promo sebanyak had maksimum.",
                "Kod promo ini hanya untuk tetamu tertentu — masukkan nombor telefon tetamu terlebih dahulu.",
                "Tetamu tidak memenuhi syarat pelanggan bagi kod promo.",
                "Kod promo ini untuk segmen tetamu tertentu — tetamu ini tidak termasuk.",
                "Kod promo ini tidak berfungsi di kaunter bayaran — ia untuk saluran pesanan lain.",
                "Kod promo ini tidak berfungsi untuk jenis pesanan ini — tukar jenis atau alih keluar kod.",
                "Syarat kod promo tidak dipenuhi: tarikh sah laku, pesanan minimum atau item yang layak.",
                "Tambah item ke resit dahulu, kemudian gunakan kod promo.")),
        ["mt"] = new("Kupjun", "Kodiċi promozzjonali", "Applika", "Neħħi kupjun", "Invalidu jew mhux applikabbli",
            "Il-kupun ma jistax jiġi vverifikat mingħajr konnessjoni mal-cloud. Ħu l-ħlas mingħajru jew erġa’ pprova aktar tard", Archived(
                "Ma teżistix kodiċi promozzjonali bħal dan f’din il-lokazzjoni — iċċekkja l-ortografija.",
                "Dan il-kodiċi promozzjonali mitfi.",
                "Dan il-kodiċi promozzjonali intuża għall-massimu ta’ drabi.",
                "Dan il-mistieden diġà uża l-kodiċi promozzjonali n-numru massimu ta’ drabi.",
                "Dan il-kodiċi promozzjonali huwa biss għal ċerti mistednin — l-ewwel daħħlu n-numru tat-telefon tal-mistieden.",
                "Il-mistieden ma jissodisfax il-kundizzjonijiet tal-klijent tal-kodiċi promozzjonali.",
                "Dan il-kodiċi promozzjonali huwa għal segment speċifiku ta’ mistednin — dan il-mistieden mhuwiex fih.",
                "Dan il-kodiċi promozzjonali ma jaħdimx fil-kaxxa — huwa għal kanali oħra tal-ordnijiet.",
                "Dan il-kodiċi promozzjonali ma jaħdimx għal dan it-tip ta’ ordni — biddlu t-tip jew neħħu l-kodiċi.",
                "Il-kundizzjonijiet tal-kodiċi promozzjonali ma ntlaħqux: id-dati tal-validità, l-ordni minima jew l-oġġetti eliġibbli.",
                "Żidu l-ewwel oġġetti mal-irċevuta, imbagħad applikaw il-kodiċi promozzjonali.")),
        ["nl"] = new("Coupon", "Promocode", "Toepassen", "Coupon verwijderen", "Ongeldig of niet van toepassing",
            "De coupon kan zonder verbinding met de cloud niet worden gecontroleerd. Reken af zonder of probeer het later", Nl()),
        ["no"] = new("Kupong", "Kampanjekode", "Bruk", "Fjern kupong", "Ugyldig eller ikke aktuell",
            "Kupongen kan ikke kontrolleres uten tilkobling til skyen. Ta betaling uten den eller prøv senere", No()),
        ["pl"] = new("Kupon", "Kod promocyjny", "Zastosuj", "Usuń kupon", "Nieprawidłowy lub nie dotyczy",
            "Nie można sprawdzić kuponu bez połączenia z chmurą. Przyjmij płatność bez niego lub spróbuj później", Archived(
                "Takiego kodu promocyjnego nie ma w tym lokalu — proszę sprawdzić pisownię.",
                "Ten kod promocyjny jest wyłączony.",
                "Ten kod promocyjny został użyty maksymalną liczbę razy.",
                "Ten gość wykorzystał już kod promocyjny maksymalną liczbę razy.",
                "Ten kod promocyjny jest tylko dla wybranych gości — proszę najpierw podać telefon gościa.",
                "Gość nie spełnia warunków kodu promocyjnego dotyczących klienta.",
                "Ten kod promocyjny jest dla określonego segmentu gości — ten gość do niego nie należy.",
                "Ten kod promocyjny nie działa na kasie — jest przeznaczony dla innych kanałów zamówień.",
                "Ten kod promocyjny nie działa dla tego typu zamówienia — proszę zmienić typ lub usunąć kod.",
                "Warunki kodu promocyjnego nie są spełnione: okres ważności, minimalne zamówienie lub kwalifikujące się pozycje.",
                "Proszę najpierw dodać pozycje do paragonu, a potem zastosować kod promocyjny.")),
        ["pt"] = new("Cupom", "Código promocional", "Aplicar", "Remover cupom", "Inválido ou não aplicável",
            "Não é possível verificar o cupão sem ligação à nuvem. Receba sem ele ou tente mais tarde", Archived(
                "Este código promocional não existe neste local — verifique a grafia.",
                "Este código promocional está desativado.",
                "Este código promocional já foi usado o número máximo de vezes.",
                "Este cliente já usou o código promocional o número máximo de vezes.",
                "Este código promocional é só para clientes específicos — informe primeiro o telefone do cliente.",
                "O cliente não atende às condições de cliente do código promocional.",
                "Este código promocional é para um segmento específico de clientes — este cliente não faz parte dele.",
                "Este código promocional não funciona no caixa — é para outros canais de pedido.",
                "Este código promocional não funciona para este tipo de pedido — altere o tipo ou remova o código.",
                "As condições do código promocional não foram atendidas: datas de validade, pedido mínimo ou itens elegíveis.",
                "Primeiro adicione itens à comanda e depois aplique o código promocional.")),
        ["ro"] = new("Cupon", "Cod promoțional", "Aplică", "Elimină cuponul", "Invalid sau neaplicabil",
            "Cuponul nu poate fi verificat fără conexiune la cloud. Încasați fără el sau încercați mai târziu", Archived(
                "Un astfel de cod promoțional nu există în această locație — verificați scrierea.",
                "Acest cod promoțional este dezactivat.",
                "Acest cod promoțional a fost folosit de numărul maxim de ori.",
                "Acest oaspete a folosit deja codul promoțional de numărul maxim de ori.",
                "Acest cod promoțional este doar pentru anumiți oaspeți — introduceți mai întâi telefonul oaspetelui.",
                "Oaspetele nu îndeplinește condițiile de client ale codului promoțional.",
                "Acest cod promoțional este pentru un anumit segment de oaspeți — acest oaspete nu face parte din el.",
                "Acest cod promoțional nu funcționează la casă — este pentru alte canale de comandă.",
                "Acest cod promoțional nu funcționează pentru acest tip de comandă — schimbați tipul sau eliminați codul.",
                "Condițiile codului promoțional nu sunt îndeplinite: perioada de valabilitate, comanda minimă sau articolele eligibile.",
                "Adăugați mai întâi articole pe bon, apoi aplicați codul promoțional.")),
        ["ru"] = new("Купон", "Промокод", "Применить", "Убрать купон", "Неверный или неприменим",
            "Купон не проверить без связи с облаком. Примите оплату без него или повторите позже", Archived(
                "Такого промокода нет в этой точке — проверьте написание.",
                "Промокод выключен.",
                "Промокод уже использован максимальное число раз.",
                "Этот гость уже использовал промокод максимальное число раз.",
                "Промокод только для определённых гостей — сначала укажите телефон гостя.",
                "Гость не подходит под «Условия по клиенту» промокода.",
                "Промокод только для гостей определённого сегмента — этот гость в него не входит.",
                "Промокод не действует на кассе — он для других каналов заказа.",
                "Промокод не действует для такого типа заказа — смените тип или снимите код.",
                "Условия промокода не выполнены: срок действия, минимальная сумма или нужные позиции.",
                "Сначала добавьте позиции в чек, затем примените промокод.")),
        ["sq"] = new("Kupon", "Kodi promocional", "Apliko", "Hiq kuponin", "I pavlefshëm ose jo i aplikueshëm",
            "Kuponi nuk mund të verifikohet pa lidhje me cloud-in. Merrni pagesën pa të ose provoni më vonë", Archived(
                "Nuk ka një kod promocional të tillë në këtë pikë — kontrolloni shkrimin.",
                "Ky kod promocional është çaktivizuar.",
                "Ky kod promocional është përdorur numrin maksimal të herëve.",
                "Ky mysafir e ka përdorur tashmë kodin promocional numrin maksimal të herëve.",
                "Ky kod promocional është vetëm për mysafirë të caktuar — fillimisht shkruani telefonin e mysafirit.",
                "Mysafiri nuk i plotëson kushtet e klientit të kodit promocional.",
                "Ky kod promocional është për një segment të caktuar mysafirësh — ky mysafir nuk bën pjesë në të.",
                "Ky kod promocional nuk funksionon në arkë — është për kanale të tjera porosish.",
                "Ky kod promocional nuk funksionon për këtë lloj porosie — ndryshoni llojin ose hiqeni kodin.",
                "Kushtet e kodit promocional nuk plotësohen: datat e vlefshmërisë, porosia minimale ose artikujt e pranueshëm.",
                "Shtoni fillimisht artikuj në faturë, pastaj aplikoni kodin promocional.")),
        ["sr"] = new("Kupon", "Promo kod", "Primeni", "Ukloni kupon", "Nevažeći ili nije primenljiv",
            "Kupon se ne može proveriti bez veze sa oblakom. Naplatite bez njega ili pokušajte kasnije", Sr()),
        ["sv"] = new("Kupong", "Rabattkod", "Tillämpa", "Ta bort kupong", "Ogiltig eller inte tillämplig",
            "Kupongen kan inte kontrolleras utan anslutning till molnet. Ta betalt utan den eller försök senare", Sv()),
        ["th"] = new("คูปอง", "รหัสโปรโมชั่น", "ใช้", "ลบคูปอง", "ไม่ถูกต้องหรือไม่สามารถใช้ได้",
            "ตรวจสอบคูปองไม่ได้หากไม่มีการเชื่อมต่อคลาวด์ รับชำระโดยไม่ใช้คูปองหรือลองใหม่ภายหลัง", Archived(
                "ไม่มีรหัสโปรโมชันนี้ในสาขานี้ — ตรวจสอบการสะกด",
                "รหัสโปรโมชันนี้ถูกปิดอยู่",
                "รหัสโปรโมชันนี้ถูกใช้ครบจำนวนสูงสุดแล้ว",
                "แขกท่านนี้ใช้รหัสโปรโมชันครบจำนวนสูงสุดแล้ว",
                "รหัสโปรโมชันนี้ใช้ได้เฉพาะแขกบางราย—กรอกเบอร์โทรของแขกก่อน",
                "แขกไม่เข้าเงื่อนไขลูกค้าของรหัสโปรโมชัน",
                "รหัสโปรโมชันนี้สำหรับแขกกลุ่มเฉพาะ—แขกท่านนี้ไม่อยู่ในกลุ่มนั้น",
                "รหัสโปรโมชันนี้ใช้ที่แคชเชียร์ไม่ได้—ใช้ได้กับช่องทางออเดอร์อื่น",
                "รหัสโปรโมชันนี้ใช้กับออเดอร์ประเภทนี้ไม่ได้—เปลี่ยนประเภทหรือนำรหัสออก",
                "ไม่เข้าเงื่อนไขของรหัสโปรโมชัน:วันที่ใช้ได้ ยอดสั่งขั้นต่ำ หรือรายการที่ร่วมรายการ",
                "เพิ่มรายการลงในใบเสร็จก่อน แล้วจึงใช้รหัสโปรโมชัน")),
        ["tr"] = new("Kupon", "Promosyon kodu", "Uygula", "Kuponu kaldır", "Geçersiz veya uygulanamaz",
            "Kupon buluta bağlantı olmadan doğrulanamaz. Ödemeyi kuponsuz alın veya daha sonra tekrar deneyin", Tr()),
        ["uk"] = new("Купон", "Промокод", "Застосувати", "Видалити купон", "Недійсний або не застосовується",
            "Купон не перевірити без зв’язку з хмарою. Прийміть оплату без нього або повторіть пізніше", Archived(
                "Такого промокоду немає в цій локації — перевірте написання.",
                "Промокод вимкнено.",
                "Промокод уже використано максимальну кількість разів.",
                "Цей гість уже використав промокод максимальну кількість разів.",
                "Промокод лише для певних гостей — спочатку вкажіть телефон гостя.",
                "Гість не підходить під умови промокоду щодо клієнта.",
                "Промокод лише для гостей певного сегмента — цей гість до нього не входить.",
                "Промокод не діє на касі — він для інших каналів замовлення.",
                "Промокод не діє для такого типу замовлення — змініть тип або зніміть код.",
                "Умови промокоду не виконано: строк дії, мінімальна сума або потрібні позиції.",
                "Спочатку додайте позиції до чека, потім застосуйте промокод.")),
        ["ur"] = new("کوپن", "پرومو کوڈ", "لاگو کریں", "کوپن ہٹائیں", "غلط یا لاگو نہیں",
            "کلاؤڈ سے رابطے کے بغیر کوپن چیک نہیں ہو سکتا۔ اس کے بغیر ادائیگی لیں یا بعد میں دوبارہ کوشش کریں", Archived(
                "اس مقام پر ایسا پرومو کوڈ موجود نہیں — براہ کرم ہجے چیک کریں۔",
                "یہ پرومو کوڈ بند ہے۔",
                "یہ پرومو کوڈ زیادہ سے زیادہ بار استعمال ہو چکا ہے۔",
                "اس مہمان نے پرومو کوڈ زیادہ سے زیادہ بار استعمال کر لیا ہے۔",
                "یہ پرومو کوڈ صرف مخصوص مہمانوں کے لیے ہے — پہلے مہمان کا فون نمبر درج کریں۔",
                "مہمان پرومو کوڈ کی کسٹمر سے متعلق شرائط پوری نہیں کرتا۔",
                "یہ پرومو کوڈ مہمانوں کے ایک مخصوص سیگمنٹ کے لیے ہے — یہ مہمان اس میں شامل نہیں۔",
                "یہ پرومو کوڈ کیش کاؤنٹر پر کام نہیں کرتا — یہ آرڈر کے دوسرے چینلز کے لیے ہے۔",
                "یہ پرومو کوڈ اس قسم کے آرڈر کے لیے کام نہیں کرتا — قسم بدلیں یا کوڈ ہٹا دیں۔",
                "پرومو کوڈ کی شرائط پوری نہیں ہوئیں: میعاد کی تاریخیں، کم از کم آرڈر یا اہل آئٹمز۔",
                "پہلے بل میں آئٹمز شامل کریں، پھر پرومو کوڈ لگائیں۔")),
        ["uz"] = new("Kupon", "Promo kod", "Qoʻllash", "Kuponni olib tashlash", "Notoʻgʻri yoki qoʻllanilmaydi",
            "Bulut bilan aloqasiz kuponni tekshirib boʻlmaydi. Toʻlovni kuponsiz qabul qiling yoki keyinroq qayta urining", Archived(
                "Bu filialda bunday promokod yo‘q — yozilishini tekshiring.",
                "Bu promokod o‘chirilgan.",
                "Bu promokod ruxsat etilgan maksimal martagacha ishlatilgan.",
                "Bu mehmon promokoddan ruxsat etilgan maksimal martagacha foydalangan.",
                "Bu promokod faqat ayrim mehmonlar uchun — avval mehmonning telefonini kiriting.",
                "Mehmon promokodning mijozga oid shartlariga mos kelmaydi.",
                "Bu promokod mehmonlarning muayyan segmenti uchun — bu mehmon unga kirmaydi.",
                "Bu promokod kassada ishlamaydi — u boshqa buyurtma kanallari uchun.",
                "Bu promokod bunday buyurtma turi uchun ishlamaydi — turni o'zgartiring yoki kodni olib tashlang.",
                "Promokod shartlari bajarilmagan: amal qilish muddati, minimal buyurtma yoki mos pozitsiyalar.",
                "Avval chekka pozitsiyalar qo'shing, so'ng promokodni qo'llang.")),
        ["vi"] = new("Mã giảm giá", "Mã khuyến mãi", "Áp dụng", "Xóa mã giảm giá", "Không hợp lệ hoặc không áp dụng được",
            "Không thể kiểm tra mã giảm giá khi không có kết nối đám mây. Hãy thu tiền không dùng mã hoặc thử lại sau", Archived(
                "Không có mã khuyến mãi này tại cơ sở này — hãy kiểm tra chính tả.",
                "Mã khuyến mãi này đã bị tắt.",
                "Mã khuyến mãi này đã được dùng đến số lần tối đa.",
                "Khách này đã dùng mã khuyến mãi đủ số lần tối đa.",
                "Mã khuyến mãi này chỉ dành cho một số khách nhất định — nhập số điện thoại của khách trước.",
                "Khách không đáp ứng điều kiện khách hàng của mã khuyến mãi.",
                "Mã khuyến mãi này dành cho một nhóm khách cụ thể — khách này không thuộc nhóm đó.",
                "Mã khuyến mãi này không dùng được tại quầy thu ngân — mã dành cho các kênh đơn hàng khác.",
                "Mã khuyến mãi này không áp dụng cho loại đơn hàng này — hãy đổi loại hoặc gỡ mã.",
                "Chưa đáp ứng điều kiện của mã khuyến mãi: thời hạn hiệu lực, đơn hàng tối thiểu hoặc món đủ điều kiện.",
                "Thêm món vào hóa đơn trước, rồi áp dụng mã khuyến mãi.")),
        ["zh"] = new("优惠券", "促销代码", "应用", "移除优惠券", "无效或不适用",
            "无法连接云端，无法验证优惠券。请不使用优惠券收款，或稍后重试", Zh()),
    };
}
