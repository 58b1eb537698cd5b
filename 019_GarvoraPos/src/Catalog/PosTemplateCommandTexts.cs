/*
 * Holds the point-of-sale command, favourites, stop-list and course-firing texts for many
 * languages, and picks one set of them from a locale tag. Each text is an init-only property over
 * a readonly field whose initializer is the English wording. A set built with new() is therefore
 * the English set, and a set built with an object initializer replaces only the properties it
 * names. A private static table maps lowercase two-letter language codes to prebuilt sets.
 * ForLocale normalizes the tag, tries the whole tag, then the part before the first hyphen or
 * underscore, and otherwise returns the shared English set. Texts containing {n} or {items} keep
 * those tokens as written, because nothing here fills them in.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Declared as a sealed record, so the compiler supplies value equality, ToString and a copy for
/// with expressions, all based on the twenty-eight readonly fields below. Every public member is
/// init-only, so an instance cannot change once it is built. That is what lets ForLocale hand the
/// same instance to every caller.
/// </summary>
public sealed record PosTemplateCommandTexts
{
    /// <summary>
    /// The English set. new() runs only the field initializers, so every property holds its English
    /// default. It must stay above ByLocale: static field initializers run in textual order, and if
    /// it were moved below, ByLocale's "en" entry would capture null. ForLocale also returns it as
    /// the final fallback, so the "en" entry and the fallback are one and the same instance.
    /// </summary>
    static readonly PosTemplateCommandTexts En = new();

    /// <summary>
    /// Private table from lowercase language code to texts. The ordinal comparer matches keys
    /// character for character. That works because ForLocale lowercases the tag with invariant
    /// rules before any lookup, so a key is only reachable if it is itself lowercase. The
    /// indexer-style initializer assigns rather than adds, so a repeated key would keep the later
    /// entry instead of throwing. Each entry starts from the English defaults and overrides only
    /// what it names. Every non-English entry sets Repeat through Unavailable, and ab sets nothing
    /// beyond those eleven.
    /// </summary>
    static readonly Dictionary<string, PosTemplateCommandTexts> ByLocale =
        new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ru"] = new()
            {
                Repeat = "Повторить выбранную позицию",
                RepeatNotFound = "Не удалось повторить — блюдо удалено из меню",
                PrintReceipt = "Печать чека",
                SplitBill = "Разделить счёт",
                RepeatEmpty = "Нечего повторять: в чеке нет позиций",
                RepeatWeight = "Весовая позиция не повторяется — взвесьте заново",
                RepeatMark = "Маркированный товар не повторяется — отсканируйте следующую марку",
                RepeatVariant = "Вариант не повторяется — отсканируйте его или нажмите «+» у строки",
                Favorites = "Избранное ★{n}",
                FavoritesMore = "Ещё {n}",
                Unavailable = "Сейчас недоступно",
                StopList = "Стоп-лист «86»",
                StopSubtitle = "Чего сейчас нет — скрыто с витрины, кассы и кухни",
                StopSearch = "Найти {items}…",
                StopOutNow = "Сейчас нет",
                StopOutNowEmpty = "Есть всё",
                StopRestore = "Вернуть",
                StopInSale = "В продаже",
                StopOne = "Стоп",
                StopUntilForever = "До отмены",
                StopUntilEod = "До конца дня",
                StopNothingFound = "Ничего не найдено",
                StopEmptyMenu = "Пока нечего убирать в стоп-лист",
                StopToastError = "Не удалось сохранить. Попробуйте ещё раз",
                FireCourse = "Подать следующий курс",
                FireCourseN = "Подать курс {n}",
                FireCourseLines = "На кухню уйдёт позиций: {n}",
                FireCourseNone = "Придержанных курсов нет",
            },
            ["ka"] = new()
            {
                Repeat = "ბოლო პოზიციის გამეორება",
                RepeatNotFound = "ვერ გავიმეორეთ — კერძი მენიუდან წაშლილია",
                PrintReceipt = "ჩეკის ბეჭდვა",
                SplitBill = "ანგარიშის გაყოფა",
                RepeatEmpty = "გასამეორებელი არაფერია: ჩეკში პოზიციები არ არის",
                RepeatWeight = "წონითი პოზიცია არ მეორდება — აწონეთ ხელახლა",
                RepeatMark = "მარკირებული საქონელი არ მეორდება — დაასკანერეთ ახალი მარკა",
                RepeatVariant = "ვარიანტი არ მეორდება — დაასკანერეთ ან დააჭირეთ «+»-ს სტრიქონთან",
                Favorites = "ფავორიტები ★{n}",
                FavoritesMore = "კიდევ {n}",
                Unavailable = "ახლა მიუწვდომელია",
                StopList = "სტოპ-სია «86»",
                StopSubtitle = "რაც ახლა არ არის — დამალულია ვიტრინიდან, სალაროდან და სამზარეულოდან",
                StopSearch = "მოძებნე {items}…",
                StopOutNow = "ახლა არ არის",
                StopOutNowEmpty = "ყველაფერი არის",
                StopRestore = "დაბრუნება",
                StopInSale = "იყიდება",
                StopOne = "სტოპი",
                StopUntilForever = "გაუქმებამდე",
                StopUntilEod = "დღის ბოლომდე",
                StopNothingFound = "ვერაფერი მოიძებნა",
                StopEmptyMenu = "ჯერ არაფერია სტოპ-სიაში დასამატებელი",
                StopToastError = "ვერ შევინახეთ. სცადეთ თავიდან",
                FireCourse = "შემდეგი კურსის გაშვება",
                FireCourseN = "კურსის {n} გაშვება",
                FireCourseLines = "სამზარეულოში გადავა პოზიცია: {n}",
                FireCourseNone = "შეჩერებული კურსები არ არის",
            },
            ["sq"] = new()
            {
                Repeat = "Përsërit artikullin e fundit",
                RepeatNotFound = "Nuk mund të përsëritet — artikulli u hoq nga menyja",
                PrintReceipt = "Printo faturën",
                SplitBill = "Ndarje fature",
                RepeatEmpty = "S’ka asgjë për të përsëritur: fatura është bosh",
                RepeatWeight = "Artikulli i peshuar nuk përsëritet — peshojeni sërish",
                RepeatMark = "Malli i shënuar nuk përsëritet — skanoni shenjën tjetër",
                RepeatVariant = "Varianti nuk përsëritet — skanojeni ose prekni “+” te rreshti",
                Favorites = "Të preferuarat ★{n}",
                FavoritesMore = "Edhe {n}",
                Unavailable = "Nuk ofrohet tani",
                StopList = "Lista e ndalimit «86»",
                StopSubtitle = "Mbaroi tani — fshehur nga vitrina, arka dhe kuzhina",
                StopSearch = "Gjej {items}…",
                StopOutNow = "Mbaroi tani",
                StopOutNowEmpty = "Gjithçka është e disponueshme",
                StopRestore = "Kthe",
                StopInSale = "Në shitje",
                StopOne = "Ndalo",
                StopUntilForever = "Derisa të them unë",
                StopUntilEod = "Deri në fund të ditës",
                StopNothingFound = "Nuk u gjet asgjë",
                StopEmptyMenu = "Ende nuk ka çfarë të vihet në listën e ndalimit",
                StopToastError = "Nuk u ruajt dot. Provoni sërish",
                FireCourse = "Dërgo kursin e radhës",
                FireCourseN = "Dërgo kursin {n}",
                FireCourseLines = "{n} artikuj shkojnë në kuzhinë",
                FireCourseNone = "Nuk ka kurse në pritje",
            },
            ["ab"] = new()
            {
                Repeat = "Иҵегь аҵыхәтәантәи ачаҵәыра",
                RepeatNotFound = "Иҵегь алмыршахеит — ачаҵәыра амениу аҟынтә ицәырган",
                PrintReceipt = "Ашәҟәы ҭыжьтәуп",
                SplitBill = "Аҽеимда",
                RepeatEmpty = "Еиҭаҟаҵатәы акгьы ыҟам: ачеқ аҟны аԥозициақәа ыҟаӡам",
                RepeatWeight = "Акапан зҭоу аԥозициа еиҭаҟаҵаӡом — еиҭах ишәҭ",
                RepeatMark = "Амарка зҭоу аҭауар еиҭаҟаҵаӡом — анаҩстәи амарка аскан ҟаҵа",
                RepeatVariant = "Авариант еиҭаҟаҵаӡом — аскан ҟаҵа ма ацәаҳәа аҟны «+» ақәыӷәӷәа",
                Favorites = "Иалху ★{n}",
                FavoritesMore = "Еиҭа {n}",
                Unavailable = "Иахьа иҟаӡам",
            },
            ["tr"] = new()
            {
                Repeat = "Son ürünü tekrarla",
                RepeatNotFound = "Tekrarlanamadı — ürün menüden kaldırıldı",
                PrintReceipt = "Fiş yazdır",
                SplitBill = "Hesabı böl",
                RepeatEmpty = "Tekrarlanacak bir şey yok: fişte ürün yok",
                RepeatWeight = "Tartılan ürün tekrarlanmaz — yeniden tartın",
                RepeatMark = "Etiketli ürün tekrarlanmaz — sonraki etiketi okutun",
                RepeatVariant = "Varyant tekrarlanmaz — okutun veya satırdaki “+”ya dokunun",
                Favorites = "Favoriler ★{n}",
                FavoritesMore = "{n} daha",
                Unavailable = "Şu anda mevcut değil",
                StopList = "Stop listesi «86»",
                StopSubtitle = "Şu an olmayanlar — vitrinde, kasada ve mutfakta görünmez",
                StopSearch = "{items} ara…",
                StopOutNow = "Şu an yok",
                StopOutNowEmpty = "Her şey var",
                StopRestore = "Geri al",
                StopInSale = "Satışta",
                StopOne = "Durdur",
                StopUntilForever = "Ben kaldırana kadar",
                StopUntilEod = "Gün sonuna kadar",
                StopNothingFound = "Bir şey bulunamadı",
                StopEmptyMenu = "Stop listesine alınacak bir şey yok",
                StopToastError = "Kaydedilemedi. Tekrar deneyin",
                FireCourse = "Sıradaki servisi ver",
                FireCourseN = "{n}. servisi ver",
                FireCourseLines = "Mutfağa {n} ürün gidecek",
                FireCourseNone = "Bekletilen servis yok",
            },
            ["hy"] = new()
            {
                Repeat = "Կրկնել վերջին ապրանքը",
                RepeatNotFound = "Չհաջողվեց կրկնել՝ ապրանքը հեռացվել է մենյուից",
                PrintReceipt = "Տպել կտրոնը",
                SplitBill = "Բաժանել հաշիվը",
                RepeatEmpty = "Կրկնելու բան չկա. կտրոնում դիրքեր չկան",
                RepeatWeight = "Կշռվող դիրքը չի կրկնվում — կշռեք նորից",
                RepeatMark = "Մակնշված ապրանքը չի կրկնվում — սկանավորեք հաջորդ մակնիշը",
                RepeatVariant = "Տարբերակը չի կրկնվում — սկանավորեք այն կամ սեղմեք «+» տողի մոտ",
                Favorites = "Ընտրյալներ ★{n}",
                FavoritesMore = "Եվս {n}",
                Unavailable = "Այժմ հասանելի չէ",
                StopList = "Ստոպ-լիստ «86»",
                StopSubtitle = "Հենց հիմա սպառված է — թաքցված է ցուցափեղկից, դրամարկղից և խոհանոցից",
                StopSearch = "Գտնել {items}…",
                StopOutNow = "Հիմա չկա",
                StopOutNowEmpty = "Ամեն ինչ հասանելի է",
                StopRestore = "Վերադարձնել",
                StopInSale = "Վաճառքում է",
                StopOne = "Ստոպ",
                StopUntilForever = "Մինչև ես ասեմ",
                StopUntilEod = "Մինչև օրվա վերջ",
                StopNothingFound = "Ոչինչ չի գտնվել",
                StopEmptyMenu = "Ստոպ-լիստին դնելու ոչինչ դեռ չկա",
                StopToastError = "Չհաջողվեց պահպանել։ Փորձեք նորից",
                FireCourse = "Մատուցել հաջորդ փուլը",
                FireCourseN = "Մատուցել {n}-րդ փուլը",
                FireCourseLines = "Խոհանոց կգնան դիրքեր: {n}",
                FireCourseNone = "Պահված փուլեր չկան",
            },
            ["zh"] = new()
            {
                Repeat = "重复上一个项目",
                RepeatNotFound = "无法重复—该项目已从菜单中移除",
                PrintReceipt = "打印收据",
                SplitBill = "拆分账单",
                RepeatEmpty = "无可重复：小票中没有商品",
                RepeatWeight = "称重商品不重复 — 请重新称重",
                RepeatMark = "标识商品不重复 — 请扫描下一个标识码",
                RepeatVariant = "规格不重复 — 请扫码或点击该行的“+”",
                Favorites = "收藏 ★{n}",
                FavoritesMore = "还有 {n} 项",
                Unavailable = "当前不可售",
                StopList = "停售清单“86”",
                StopSubtitle = "当前已售罄——在店面、收银台和厨房中隐藏",
                StopSearch = "查找{items}…",
                StopOutNow = "当前缺货",
                StopOutNowEmpty = "一切均可供应",
                StopRestore = "恢复",
                StopInSale = "在售",
                StopOne = "停售",
                StopUntilForever = "直到我取消",
                StopUntilEod = "到今日结束",
                StopNothingFound = "未找到任何内容",
                StopEmptyMenu = "暂时没有可加入停售清单的内容",
                StopToastError = "无法保存。请重试",
                FireCourse = "出下一道",
                FireCourseN = "出第 {n} 道",
                FireCourseLines = "将有 {n} 项发往后厨",
                FireCourseNone = "没有暂缓的道次",
            },
            ["hi"] = new()
            {
                Repeat = "अंतिम आइटम दोहराएं",
                RepeatNotFound = "दोहरा नहीं सके — आइटम मेनू से हटा दिया गया था",
                PrintReceipt = "रसीद प्रिंट करें",
                SplitBill = "बिल विभाजित करें",
                RepeatEmpty = "दोहराने को कुछ नहीं: बिल में कोई आइटम नहीं",
                RepeatWeight = "तौल वाला आइटम दोहराया नहीं जाता — फिर से तौलें",
                RepeatMark = "मार्क वाला सामान दोहराया नहीं जाता — अगला मार्क स्कैन करें",
                RepeatVariant = "वैरिएंट दोहराया नहीं जाता — उसे स्कैन करें या पंक्ति पर “+” दबाएँ",
                Favorites = "पसंदीदा ★{n}",
                FavoritesMore = "{n} और",
                Unavailable = "अभी उपलब्ध नहीं",
                StopList = "स्टॉप-लिस्ट «86»",
                StopSubtitle = "अभी बिक चुका — स्टोरफ़्रंट, रजिस्टर और रसोई से छिपा हुआ",
                StopSearch = "{items} खोजें…",
                StopOutNow = "अभी उपलब्ध नहीं",
                StopOutNowEmpty = "सब कुछ उपलब्ध है",
                StopRestore = "वापस लाएँ",
                StopInSale = "बिक्री में",
                StopOne = "रोकें",
                StopUntilForever = "जब तक मैं न कहूँ",
                StopUntilEod = "दिन के अंत तक",
                StopNothingFound = "कुछ नहीं मिला",
                StopEmptyMenu = "स्टॉप-लिस्ट में डालने के लिए अभी कुछ नहीं",
                StopToastError = "सहेजा नहीं जा सका। फिर कोशिश करें",
                FireCourse = "अगला कोर्स भेजें",
                FireCourseN = "कोर्स {n} भेजें",
                FireCourseLines = "रसोई में {n} आइटम जाएँगे",
                FireCourseNone = "कोई कोर्स रोका हुआ नहीं है",
            },
            ["es"] = new()
            {
                Repeat = "Repetir último artículo",
                RepeatNotFound = "No se pudo repetir: el artículo fue eliminado del menú",
                PrintReceipt = "Imprimir recibo",
                SplitBill = "Dividir cuenta",
                RepeatEmpty = "Nada que repetir: el ticket no tiene artículos",
                RepeatWeight = "Un artículo pesado no se repite — vuelva a pesarlo",
                RepeatMark = "Un artículo marcado no se repite — escanee la siguiente marca",
                RepeatVariant = "Una variante no se repite — escanéela o pulse «+» en la línea",
                Favorites = "Favoritos ★{n}",
                FavoritesMore = "{n} más",
                Unavailable = "No disponible ahora",
                StopList = "Lista de agotados «86»",
                StopSubtitle = "Agotado ahora mismo: oculto en la tienda, la caja y la cocina",
                StopSearch = "Buscar {items}…",
                StopOutNow = "Agotado ahora",
                StopOutNowEmpty = "Todo está disponible",
                StopRestore = "Reponer",
                StopInSale = "A la venta",
                StopOne = "Agotar",
                StopUntilForever = "Hasta que yo diga",
                StopUntilEod = "Hasta el final del día",
                StopNothingFound = "No se encontró nada",
                StopEmptyMenu = "Aún no hay nada que poner en la lista de agotados",
                StopToastError = "No se pudo guardar. Inténtalo de nuevo",
                FireCourse = "Lanzar el siguiente tiempo",
                FireCourseN = "Lanzar el tiempo {n}",
                FireCourseLines = "Irán a cocina {n} artículos",
                FireCourseNone = "No hay tiempos retenidos",
            },
            ["fr"] = new()
            {
                Repeat = "Répéter le dernier article",
                RepeatNotFound = "Impossible de répéter — l'article a été retiré du menu",
                PrintReceipt = "Imprimer le reçu",
                SplitBill = "Fractionner la note",
                RepeatEmpty = "Rien à répéter : le ticket est vide",
                RepeatWeight = "Un article pesé ne se répète pas — pesez-le à nouveau",
                RepeatMark = "Un article marqué ne se répète pas — scannez la marque suivante",
                RepeatVariant = "Une variante ne se répète pas — scannez-la ou touchez « + » sur la ligne",
                Favorites = "Favoris ★{n}",
                FavoritesMore = "{n} de plus",
                Unavailable = "Indisponible pour le moment",
                StopList = "Liste de rupture « 86 »",
                StopSubtitle = "Épuisé en ce moment — masqué sur la vitrine, en caisse et en cuisine",
                StopSearch = "Trouver {items}…",
                StopOutNow = "En rupture",
                StopOutNowEmpty = "Tout est disponible",
                StopRestore = "Remettre",
                StopInSale = "En vente",
                StopUntilForever = "Jusqu'à nouvel ordre",
                StopUntilEod = "Jusqu'à la fin de la journée",
                StopNothingFound = "Rien trouvé",
                StopEmptyMenu = "Rien à mettre en liste de rupture pour le moment",
                StopToastError = "Impossible d'enregistrer. Réessayez",
                FireCourse = "Lancer le service suivant",
                FireCourseN = "Lancer le service {n}",
                FireCourseLines = "{n} articles partent en cuisine",
                FireCourseNone = "Aucun service en attente",
            },
            ["ar"] = new()
            {
                Repeat = "تكرار آخر عنصر",
                RepeatNotFound = "تعذر التكرار — تمت إزالة العنصر من القائمة",
                PrintReceipt = "طباعة الإيصال",
                SplitBill = "تقسيم الفاتورة",
                RepeatEmpty = "لا شيء لتكراره: لا توجد أصناف في الفاتورة",
                RepeatWeight = "لا يُكرَّر الصنف الموزون — زِنه من جديد",
                RepeatMark = "لا يُكرَّر الصنف المُعلَّم — امسح العلامة التالية",
                RepeatVariant = "لا يُكرَّر المتغيّر — امسحه أو اضغط «+» في السطر",
                Favorites = "المفضلة ★{n}",
                FavoritesMore = "{n} أخرى",
                Unavailable = "غير متاح الآن",
                StopList = "قائمة النفاد «86»",
                StopSubtitle = "نفد الآن — مخفي عن الواجهة والصندوق والمطبخ",
                StopSearch = "ابحث عن {items}…",
                StopOutNow = "نافد الآن",
                StopOutNowEmpty = "كل شيء متوفر",
                StopRestore = "إعادة",
                StopInSale = "للبيع",
                StopOne = "إيقاف",
                StopUntilForever = "حتى أقرر",
                StopUntilEod = "حتى نهاية اليوم",
                StopNothingFound = "لم يُعثر على شيء",
                StopEmptyMenu = "لا يوجد ما يُضاف إلى قائمة النفاد بعد",
                StopToastError = "تعذّر الحفظ. حاول مجددًا",
                FireCourse = "إطلاق الدورة التالية",
                FireCourseN = "إطلاق الدورة {n}",
                FireCourseLines = "سيُرسل {n} عناصر إلى المطبخ",
                FireCourseNone = "لا توجد دورات معلّقة",
            },
            ["bn"] = new()
            {
                Repeat = "শেষ আইটেম পুনরাবৃত্তি করুন",
                RepeatNotFound = "পুনরাবৃত্তি করা যায়নি — আইটেমটি মেনু থেকে সরানো হয়েছে",
                PrintReceipt = "রসিদ মুদ্রণ",
                SplitBill = "বিল বিভক্ত করুন",
                RepeatEmpty = "পুনরাবৃত্তির কিছু নেই: বিলে কোনো আইটেম নেই",
                RepeatWeight = "ওজনের আইটেম পুনরাবৃত্ত হয় না — আবার ওজন করুন",
                RepeatMark = "চিহ্নিত পণ্য পুনরাবৃত্ত হয় না — পরের চিহ্ন স্ক্যান করুন",
                RepeatVariant = "ভ্যারিয়েন্ট পুনরাবৃত্ত হয় না — স্ক্যান করুন বা লাইনে “+” চাপুন",
                Favorites = "প্রিয় ★{n}",
                FavoritesMore = "আরও {n}",
                Unavailable = "এখন পাওয়া যাচ্ছে না",
                StopList = "স্টপ-লিস্ট «৮৬»",
                StopSubtitle = "এখনই ফুরিয়ে গেছে — স্টোরফ্রন্ট, রেজিস্টার ও রান্নাঘর থেকে লুকানো",
                StopSearch = "{items} খুঁজুন…",
                StopOutNow = "এখন নেই",
                StopOutNowEmpty = "সবকিছু পাওয়া যাচ্ছে",
                StopRestore = "ফিরিয়ে আনুন",
                StopInSale = "বিক্রিতে আছে",
                StopOne = "বন্ধ",
                StopUntilForever = "আমি না বলা পর্যন্ত",
                StopUntilEod = "দিনের শেষ পর্যন্ত",
                StopNothingFound = "কিছু পাওয়া যায়নি",
                StopEmptyMenu = "স্টপ-লিস্টে রাখার মতো এখনও কিছু নেই",
                StopToastError = "সংরক্ষণ করা যায়নি। আবার চেষ্টা করুন",
                FireCourse = "পরবর্তী কোর্স পাঠান",
                FireCourseN = "কোর্স {n} পাঠান",
                FireCourseLines = "রান্নাঘরে {n}টি আইটেম যাবে",
                FireCourseNone = "কোনো কোর্স ধরে রাখা নেই",
            },
            ["pt"] = new()
            {
                Repeat = "Repetir último item",
                RepeatNotFound = "Não foi possível repetir — o item foi removido do menu",
                PrintReceipt = "Imprimir recibo",
                SplitBill = "Dividir conta",
                RepeatEmpty = "Nada para repetir: o talão não tem itens",
                RepeatWeight = "Um item pesado não se repete — pese de novo",
                RepeatMark = "Um item marcado não se repete — leia a próxima marca",
                RepeatVariant = "Uma variante não se repete — leia-a ou toque em “+” na linha",
                Favorites = "Favoritos ★{n}",
                FavoritesMore = "Mais {n}",
                Unavailable = "Indisponível agora",
                StopList = "Lista de esgotados «86»",
                StopSubtitle = "Esgotado agora — oculto da vitrine, do caixa e da cozinha",
                StopSearch = "Buscar {items}…",
                StopOutNow = "Esgotado agora",
                StopOutNowEmpty = "Tudo está disponível",
                StopRestore = "Repor",
                StopInSale = "À venda",
                StopOne = "Esgotar",
                StopUntilForever = "Até eu dizer",
                StopUntilEod = "Até o fim do dia",
                StopNothingFound = "Nada encontrado",
                StopEmptyMenu = "Ainda não há nada para colocar na lista de esgotados",
                StopToastError = "Não foi possível salvar. Tente de novo",
                FireCourse = "Liberar o próximo tempo",
                FireCourseN = "Liberar o tempo {n}",
                FireCourseLines = "{n} itens vão para a cozinha",
                FireCourseNone = "Nenhum tempo retido",
            },
            ["id"] = new()
            {
                Repeat = "Ulangi item terakhir",
                RepeatNotFound = "Tidak dapat mengulangi — item dihapus dari menu",
                PrintReceipt = "Cetak struk",
                SplitBill = "Pisah tagihan",
                RepeatEmpty = "Tidak ada yang diulang: struk masih kosong",
                RepeatWeight = "Item timbang tidak diulang — timbang lagi",
                RepeatMark = "Barang bertanda tidak diulang — pindai tanda berikutnya",
                RepeatVariant = "Varian tidak diulang — pindai atau ketuk “+” pada baris",
                Favorites = "Favorit ★{n}",
                FavoritesMore = "{n} lagi",
                Unavailable = "Tidak tersedia saat ini",
                StopList = "Daftar habis «86»",
                StopSubtitle = "Habis saat ini — disembunyikan dari etalase, kasir, dan dapur",
                StopSearch = "Cari {items}…",
                StopOutNow = "Habis sekarang",
                StopOutNowEmpty = "Semua tersedia",
                StopRestore = "Kembalikan",
                StopInSale = "Dijual",
                StopUntilForever = "Sampai saya ubah",
                StopUntilEod = "Sampai akhir hari",
                StopNothingFound = "Tidak ada yang ditemukan",
                StopEmptyMenu = "Belum ada yang bisa dimasukkan ke daftar habis",
                StopToastError = "Tidak dapat menyimpan. Coba lagi",
                FireCourse = "Keluarkan tahap hidangan berikutnya",
                FireCourseN = "Keluarkan tahap hidangan {n}",
                FireCourseLines = "{n} item akan dikirim ke dapur",
                FireCourseNone = "Tidak ada tahap hidangan yang ditahan",
            },
            ["ur"] = new()
            {
                Repeat = "آخری آئٹم دہرائیں",
                RepeatNotFound = "دہرایا نہیں جا سکا — آئٹم مینو سے ہٹا دیا گیا",
                PrintReceipt = "رسید پرنٹ کریں",
                SplitBill = "بل تقسیم کریں",
                RepeatEmpty = "دہرانے کو کچھ نہیں: بل میں کوئی آئٹم نہیں",
                RepeatWeight = "تولی گئی آئٹم دہرائی نہیں جاتی — دوبارہ تولیں",
                RepeatMark = "نشان زدہ سامان دہرایا نہیں جاتا — اگلا نشان اسکین کریں",
                RepeatVariant = "ویریئنٹ دہرایا نہیں جاتا — اسے اسکین کریں یا سطر پر “+” دبائیں",
                Favorites = "پسندیدہ ★{n}",
                FavoritesMore = "مزید {n}",
                Unavailable = "ابھی دستیاب نہیں",
                StopList = "اسٹاپ لسٹ «86»",
                StopSubtitle = "ابھی ختم — اسٹور فرنٹ، رجسٹر اور کچن سے چھپا ہوا",
                StopSearch = "{items} تلاش کریں…",
                StopOutNow = "ابھی دستیاب نہیں",
                StopOutNowEmpty = "سب کچھ دستیاب ہے",
                StopRestore = "واپس لائیں",
                StopInSale = "فروخت میں",
                StopOne = "روکیں",
                StopUntilForever = "جب تک میں نہ کہوں",
                StopUntilEod = "دن کے اختتام تک",
                StopNothingFound = "کچھ نہیں ملا",
                StopEmptyMenu = "اسٹاپ لسٹ میں ڈالنے کے لیے ابھی کچھ نہیں",
                StopToastError = "محفوظ نہیں ہو سکا۔ دوبارہ کوشش کریں",
                FireCourse = "اگلا کورس بھیجیں",
                FireCourseN = "کورس {n} بھیجیں",
                FireCourseLines = "باورچی خانے میں {n} آئٹمز جائیں گے",
                FireCourseNone = "کوئی کورس روکا ہوا نہیں",
            },
            ["de"] = new()
            {
                Repeat = "Letztes Element wiederholen",
                RepeatNotFound = "Konnte nicht wiederholen — das Element wurde aus dem Menü entfernt",
                PrintReceipt = "Beleg drucken",
                SplitBill = "Rechnung aufteilen",
                RepeatEmpty = "Nichts zu wiederholen: der Bon ist leer",
                RepeatWeight = "Gewogene Artikel werden nicht wiederholt — erneut wiegen",
                RepeatMark = "Gekennzeichnete Ware wird nicht wiederholt — nächste Kennzeichnung scannen",
                RepeatVariant = "Varianten werden nicht wiederholt — scannen oder „+“ an der Zeile tippen",
                Favorites = "Favoriten ★{n}",
                FavoritesMore = "{n} weitere",
                Unavailable = "Derzeit nicht verfügbar",
                StopList = "Stoppliste „86“",
                StopSubtitle = "Gerade ausverkauft — in Schaufenster, Kasse und Küche ausgeblendet",
                StopSearch = "{items} suchen…",
                StopOutNow = "Gerade nicht verfügbar",
                StopOutNowEmpty = "Alles ist verfügbar",
                StopRestore = "Zurückholen",
                StopInSale = "Im Verkauf",
                StopOne = "Stopp",
                StopUntilForever = "Bis ich es ändere",
                StopUntilEod = "Bis Tagesende",
                StopNothingFound = "Nichts gefunden",
                StopEmptyMenu = "Noch nichts, was auf die Stoppliste gesetzt werden kann",
                StopToastError = "Speichern nicht möglich. Versuchen Sie es erneut",
                FireCourse = "Nächsten Gang starten",
                FireCourseN = "Gang {n} starten",
                FireCourseLines = "{n} Positionen gehen an die Küche",
                FireCourseNone = "Keine zurückgehaltenen Gänge",
            },
            ["ja"] = new()
            {
                Repeat = "最後のアイテムを繰り返す",
                RepeatNotFound = "繰り返せませんでした — アイテムがメニューから削除されました",
                PrintReceipt = "レシートを印刷",
                SplitBill = "請求書を分割",
                RepeatEmpty = "繰り返す商品がありません：伝票が空です",
                RepeatWeight = "計量商品は繰り返せません — もう一度計量してください",
                RepeatMark = "マーキング商品は繰り返せません — 次のマークをスキャンしてください",
                RepeatVariant = "バリエーションは繰り返せません — スキャンするか行の「+」を押してください",
                Favorites = "お気に入り ★{n}",
                FavoritesMore = "他 {n} 件",
                Unavailable = "現在販売できません",
                StopList = "在庫切れリスト「86」",
                StopSubtitle = "現在品切れ — ストアフロント、レジ、キッチンから非表示",
                StopSearch = "{items}を検索…",
                StopOutNow = "現在品切れ",
                StopOutNowEmpty = "すべて提供可能です",
                StopRestore = "戻す",
                StopInSale = "販売中",
                StopOne = "停止",
                StopUntilForever = "解除するまで",
                StopUntilEod = "本日終了まで",
                StopNothingFound = "見つかりませんでした",
                StopEmptyMenu = "在庫切れリストに入れるものはまだありません",
                StopToastError = "保存できませんでした。もう一度お試しください",
                FireCourse = "次のコースを出す",
                FireCourseN = "コース {n} を出す",
                FireCourseLines = "厨房へ送る品数：{n}",
                FireCourseNone = "保留中のコースはありません",
            },
            ["ko"] = new()
            {
                Repeat = "마지막 항목 반복",
                RepeatNotFound = "반복할 수 없습니다 — 항목이 메뉴에서 제거되었습니다",
                PrintReceipt = "영수증 인쇄",
                SplitBill = "계산서 분할",
                RepeatEmpty = "반복할 항목이 없습니다: 영수증이 비어 있음",
                RepeatWeight = "계량 상품은 반복되지 않습니다 — 다시 계량하세요",
                RepeatMark = "표시 상품은 반복되지 않습니다 — 다음 표시를 스캔하세요",
                RepeatVariant = "옵션 상품은 반복되지 않습니다 — 스캔하거나 줄의 “+”를 누르세요",
                Favorites = "즐겨찾기 ★{n}",
                FavoritesMore = "{n}개 더",
                Unavailable = "지금은 판매 불가",
                StopList = "품절 목록 «86»",
                StopSubtitle = "현재 품절 — 매장 화면, 계산대, 주방에서 숨김",
                StopSearch = "{items} 찾기…",
                StopOutNow = "현재 품절",
                StopOutNowEmpty = "모두 판매 가능",
                StopRestore = "되돌리기",
                StopInSale = "판매 중",
                StopOne = "중지",
                StopUntilForever = "내가 해제할 때까지",
                StopUntilEod = "오늘 영업 종료까지",
                StopNothingFound = "찾을 수 없음",
                StopEmptyMenu = "품절 목록에 넣을 항목이 아직 없습니다",
                StopToastError = "저장하지 못했습니다. 다시 시도하세요",
                FireCourse = "다음 코스 내기",
                FireCourseN = "코스 {n} 내기",
                FireCourseLines = "주방으로 {n}개 항목이 전달됩니다",
                FireCourseNone = "보류 중인 코스 없음",
            },
            ["vi"] = new()
            {
                Repeat = "Lặp lại mặt hàng cuối",
                RepeatNotFound = "Không thể lặp lại — mặt hàng đã bị xóa khỏi menu",
                PrintReceipt = "In hóa đơn",
                SplitBill = "Chia hóa đơn",
                RepeatEmpty = "Không có gì để lặp lại: hóa đơn trống",
                RepeatWeight = "Món cân không lặp lại — hãy cân lại",
                RepeatMark = "Hàng có tem không lặp lại — quét tem tiếp theo",
                RepeatVariant = "Biến thể không lặp lại — quét hoặc chạm “+” ở dòng",
                Favorites = "Yêu thích ★{n}",
                FavoritesMore = "Thêm {n}",
                Unavailable = "Hiện không có sẵn",
                StopList = "Danh sách hết hàng «86»",
                StopSubtitle = "Đang hết hàng — ẩn khỏi cửa hàng, quầy thu ngân và bếp",
                StopSearch = "Tìm {items}…",
                StopOutNow = "Đang hết",
                StopOutNowEmpty = "Mọi thứ đều có sẵn",
                StopRestore = "Mở bán lại",
                StopInSale = "Đang bán",
                StopOne = "Ngừng bán",
                StopUntilForever = "Cho đến khi tôi bỏ",
                StopUntilEod = "Đến hết ngày",
                StopNothingFound = "Không tìm thấy gì",
                StopEmptyMenu = "Chưa có gì để đưa vào danh sách hết hàng",
                StopToastError = "Không thể lưu. Hãy thử lại",
                FireCourse = "Ra đợt món tiếp theo",
                FireCourseN = "Ra đợt món {n}",
                FireCourseLines = "{n} món sẽ chuyển xuống bếp",
                FireCourseNone = "Không có đợt món nào đang giữ",
            },
            ["it"] = new()
            {
                Repeat = "Ripeti ultimo articolo",
                RepeatNotFound = "Impossibile ripetere — l'articolo è stato rimosso dal menu",
                PrintReceipt = "Stampa ricevuta",
                SplitBill = "Dividi conto",
                RepeatEmpty = "Niente da ripetere: lo scontrino è vuoto",
                RepeatWeight = "Un articolo pesato non si ripete — pesalo di nuovo",
                RepeatMark = "Un articolo marcato non si ripete — scansiona il marchio successivo",
                RepeatVariant = "Una variante non si ripete — scansionala o tocca «+» sulla riga",
                Favorites = "Preferiti ★{n}",
                FavoritesMore = "Altri {n}",
                Unavailable = "Non disponibile ora",
                StopList = "Lista esauriti «86»",
                StopSubtitle = "Esaurito in questo momento: nascosto da vetrina, cassa e cucina",
                StopSearch = "Trova {items}…",
                StopOutNow = "Esaurito ora",
                StopOutNowEmpty = "Tutto è disponibile",
                StopRestore = "Ripristina",
                StopInSale = "In vendita",
                StopUntilForever = "Finché non dico io",
                StopUntilEod = "Fino a fine giornata",
                StopNothingFound = "Nessun risultato",
                StopEmptyMenu = "Ancora niente da mettere nella lista esauriti",
                StopToastError = "Impossibile salvare. Riprova",
                FireCourse = "Lancia la portata successiva",
                FireCourseN = "Lancia la portata {n}",
                FireCourseLines = "{n} articoli vanno in cucina",
                FireCourseNone = "Nessuna portata in attesa",
            },
            ["mt"] = new()
            {
                Repeat = "Irrepeti l-aħħar oġġett",
                RepeatNotFound = "Ma setax jirrepeti — l-oġġett tneħħa mill-menu",
                PrintReceipt = "Stampa rċevuta",
                SplitBill = "Aqsam il-kont",
                RepeatEmpty = "M’hemm xejn x’tirrepeti: il-kont huwa vojt",
                RepeatWeight = "Oġġett miżun ma jiġix ripetut — iżnu mill-ġdid",
                RepeatMark = "Oġġett immarkat ma jiġix ripetut — skennja l-marka li jmiss",
                RepeatVariant = "Varjant ma jiġix ripetut — skennjah jew agħfas “+” fil-linja",
                Favorites = "Favoriti ★{n}",
                FavoritesMore = "{n} oħra",
                Unavailable = "Mhux disponibbli issa",
                StopList = "Lista ta' waqfien «86»",
                StopSubtitle = "Spiċċa issa — moħbi mill-vitrina, mill-kaxxa u mill-kċina",
                StopSearch = "Sib {items}…",
                StopOutNow = "Spiċċa issa",
                StopOutNowEmpty = "Kollox disponibbli",
                StopRestore = "Irritorna",
                StopInSale = "Għall-bejgħ",
                StopOne = "Waqqaf",
                StopUntilForever = "Sakemm ngħid jien",
                StopUntilEod = "Sa tmiem il-ġurnata",
                StopNothingFound = "Ma nstab xejn",
                StopEmptyMenu = "Għad m'hemm xejn x'tpoġġi fil-lista ta' waqfien",
                StopToastError = "Ma setax jiġi ssejvjat. Erġa' pprova",
                FireCourse = "Servi l-kors li jmiss",
                FireCourseN = "Servi l-kors {n}",
                FireCourseLines = "{n} oġġetti sejrin lejn il-kċina",
                FireCourseNone = "L-ebda kors miżmum",
            },
            ["no"] = new()
            {
                Repeat = "Gjenta siste vare",
                RepeatNotFound = "Kunne ikke gjenta — varen ble fjernet fra menyen",
                PrintReceipt = "Skriv ut kvittering",
                SplitBill = "Del regning",
                RepeatEmpty = "Ingenting å gjenta: kvitteringen er tom",
                RepeatWeight = "En veid vare gjentas ikke — vei på nytt",
                RepeatMark = "En merket vare gjentas ikke — skann neste merke",
                RepeatVariant = "En variant gjentas ikke — skann den eller trykk «+» på linjen",
                Favorites = "Favoritter ★{n}",
                FavoritesMore = "{n} til",
                Unavailable = "Ikke tilgjengelig nå",
                StopList = "Stoppliste «86»",
                StopSubtitle = "Utsolgt akkurat nå — skjult i butikken, kassen og kjøkkenet",
                StopSearch = "Finn {items}…",
                StopOutNow = "Utsolgt nå",
                StopOutNowEmpty = "Alt er tilgjengelig",
                StopRestore = "Ta tilbake",
                StopInSale = "I salg",
                StopOne = "Stopp",
                StopUntilForever = "Til jeg sier fra",
                StopUntilEod = "Til dagens slutt",
                StopNothingFound = "Fant ingenting",
                StopEmptyMenu = "Ingenting å legge på stopplisten ennå",
                StopToastError = "Kunne ikke lagre. Prøv igjen",
                FireCourse = "Start neste rett",
                FireCourseN = "Start rett {n}",
                FireCourseLines = "{n} varer går til kjøkkenet",
                FireCourseNone = "Ingen holdte retter",
            },
            ["ms"] = new()
            {
                Repeat = "Ulang item terakhir",
                RepeatNotFound = "Tidak dapat ulang — item telah dibuang dari menu",
                PrintReceipt = "Cetak resit",
                SplitBill = "Buka bil",
                RepeatEmpty = "Tiada apa untuk diulang: resit kosong",
                RepeatWeight = "Item ditimbang tidak diulang — timbang semula",
                RepeatMark = "Barang bertanda tidak diulang — imbas tanda seterusnya",
                RepeatVariant = "Varian tidak diulang — imbas atau ketik “+” pada baris",
                Favorites = "Kegemaran ★{n}",
                FavoritesMore = "{n} lagi",
                Unavailable = "Tidak tersedia sekarang",
                StopList = "Senarai henti «86»",
                StopSubtitle = "Habis sekarang — disembunyikan daripada paparan kedai, daftar tunai dan dapur",
                StopSearch = "Cari {items}…",
                StopOutNow = "Habis sekarang",
                StopOutNowEmpty = "Semuanya ada",
                StopRestore = "Pulihkan",
                StopInSale = "Dijual",
                StopOne = "Henti",
                StopUntilForever = "Sehingga saya katakan",
                StopUntilEod = "Hingga akhir hari",
                StopNothingFound = "Tiada apa-apa ditemui",
                StopEmptyMenu = "Belum ada apa-apa untuk diletakkan dalam senarai henti",
                StopToastError = "Tidak dapat disimpan. Cuba lagi",
                FireCourse = "Hidangkan kursus seterusnya",
                FireCourseN = "Hidangkan kursus {n}",
                FireCourseLines = "{n} item akan dihantar ke dapur",
                FireCourseNone = "Tiada kursus ditahan",
            },
            ["sv"] = new()
            {
                Repeat = "Upprepa senaste artikel",
                RepeatNotFound = "Kunde inte upprepa — artikeln togs bort från menyn",
                PrintReceipt = "Skriv ut kvitto",
                SplitBill = "Dela nota",
                RepeatEmpty = "Inget att upprepa: kvittot är tomt",
                RepeatWeight = "En vägd artikel upprepas inte — väg igen",
                RepeatMark = "En märkt vara upprepas inte — skanna nästa märkning",
                RepeatVariant = "En variant upprepas inte — skanna den eller tryck på ”+” på raden",
                Favorites = "Favoriter ★{n}",
                FavoritesMore = "{n} till",
                Unavailable = "Inte tillgänglig nu",
                StopList = "Stopplista ”86”",
                StopSubtitle = "Slutsålt just nu — dolt i butiken, kassan och köket",
                StopSearch = "Hitta {items}…",
                StopOutNow = "Slut just nu",
                StopOutNowEmpty = "Allt finns",
                StopRestore = "Ta tillbaka",
                StopInSale = "I försäljning",
                StopOne = "Stopp",
                StopUntilForever = "Tills jag säger till",
                StopUntilEod = "Till dagens slut",
                StopNothingFound = "Inget hittades",
                StopEmptyMenu = "Inget att lägga på stopplistan än",
                StopToastError = "Det gick inte att spara. Försök igen",
                FireCourse = "Starta nästa rätt",
                FireCourseN = "Starta rätt {n}",
                FireCourseLines = "{n} poster går till köket",
                FireCourseNone = "Inga hållna rätter",
            },
            ["uz"] = new()
            {
                Repeat = "Oxirgi mahsulotni takrorlash",
                RepeatNotFound = "Takrorlab boʻlmadi — mahsulot menyudan olib tashlangan",
                PrintReceipt = "Chek chop etish",
                SplitBill = "Hisobni boʻlish",
                RepeatEmpty = "Takrorlash uchun hech narsa yo‘q: chekda pozitsiya yo‘q",
                RepeatWeight = "Tortiladigan pozitsiya takrorlanmaydi — qayta torting",
                RepeatMark = "Markalangan tovar takrorlanmaydi — keyingi markani skanerlang",
                RepeatVariant = "Variant takrorlanmaydi — uni skanerlang yoki qatordagi «+» ni bosing",
                Favorites = "Sevimlilar ★{n}",
                FavoritesMore = "Yana {n}",
                Unavailable = "Hozir mavjud emas",
                StopList = "Stop-ro'yxat «86»",
                StopSubtitle = "Hozir tugagan — vitrina, kassa va oshxonadan yashirilgan",
                StopSearch = "{items}ni topish…",
                StopOutNow = "Hozir yo'q",
                StopOutNowEmpty = "Hammasi mavjud",
                StopRestore = "Qaytarish",
                StopInSale = "Sotuvda",
                StopUntilForever = "Men aytgunimcha",
                StopUntilEod = "Kun oxirigacha",
                StopNothingFound = "Hech narsa topilmadi",
                StopEmptyMenu = "Stop-ro'yxatga qo'yadigan hech narsa hali yo'q",
                StopToastError = "Saqlab bo'lmadi. Qayta urinib ko'ring",
                FireCourse = "Keyingi kursni chiqarish",
                FireCourseN = "{n}-kursni chiqarish",
                FireCourseLines = "Oshxonaga {n} ta pozitsiya ketadi",
                FireCourseNone = "Ushlab turilgan kurslar yo‘q",
            },
            ["pl"] = new()
            {
                Repeat = "Powtórz ostatnią pozycję",
                RepeatNotFound = "Nie można powtórzyć — pozycja została usunięta z menu",
                PrintReceipt = "Drukuj paragon",
                SplitBill = "Podziel rachunek",
                RepeatEmpty = "Nie ma czego powtórzyć: paragon jest pusty",
                RepeatWeight = "Pozycji ważonej się nie powtarza — zważ ponownie",
                RepeatMark = "Towaru oznakowanego się nie powtarza — zeskanuj kolejny znak",
                RepeatVariant = "Wariantu się nie powtarza — zeskanuj go lub dotknij „+” przy wierszu",
                Favorites = "Ulubione ★{n}",
                FavoritesMore = "Jeszcze {n}",
                Unavailable = "Teraz niedostępne",
                StopList = "Lista wyczerpanych „86”",
                StopSubtitle = "Wyprzedane w tej chwili — ukryte w witrynie, kasie i kuchni",
                StopSearch = "Znajdź {items}…",
                StopOutNow = "Brak teraz",
                StopOutNowEmpty = "Wszystko dostępne",
                StopRestore = "Przywróć",
                StopInSale = "W sprzedaży",
                StopUntilForever = "Dopóki nie zmienię",
                StopUntilEod = "Do końca dnia",
                StopNothingFound = "Nic nie znaleziono",
                StopEmptyMenu = "Nie ma jeszcze nic do dodania do listy wyczerpanych",
                StopToastError = "Nie udało się zapisać. Spróbuj ponownie",
                FireCourse = "Podaj kolejny kurs",
                FireCourseN = "Podaj kurs {n}",
                FireCourseLines = "Na kuchnię trafi pozycji: {n}",
                FireCourseNone = "Brak wstrzymanych kursów",
            },
            ["uk"] = new()
            {
                Repeat = "Повторити останню позицію",
                RepeatNotFound = "Не вдалося повторити — позицію було видалено з меню",
                PrintReceipt = "Друкувати чек",
                SplitBill = "Розділити рахунок",
                RepeatEmpty = "Нема чого повторювати: у чеку немає позицій",
                RepeatWeight = "Вагова позиція не повторюється — зважте знову",
                RepeatMark = "Маркований товар не повторюється — відскануйте наступну марку",
                RepeatVariant = "Варіант не повторюється — відскануйте його або натисніть «+» у рядку",
                Favorites = "Обране ★{n}",
                FavoritesMore = "Ще {n}",
                Unavailable = "Зараз недоступно",
                StopList = "Стоп-лист «86»",
                StopSubtitle = "Зараз закінчилось — приховано з вітрини, каси та кухні",
                StopSearch = "Знайти {items}…",
                StopOutNow = "Зараз немає",
                StopOutNowEmpty = "Усе в наявності",
                StopRestore = "Повернути",
                StopInSale = "У продажу",
                StopOne = "Стоп",
                StopUntilForever = "Доки не скажу",
                StopUntilEod = "До кінця дня",
                StopNothingFound = "Нічого не знайдено",
                StopEmptyMenu = "У стоп-лист поки нічого додавати",
                StopToastError = "Не вдалося зберегти. Спробуйте ще раз",
                FireCourse = "Подати наступний курс",
                FireCourseN = "Подати курс {n}",
                FireCourseLines = "На кухню піде позицій: {n}",
                FireCourseNone = "Утриманих курсів немає",
            },
            ["fa"] = new()
            {
                Repeat = "تکرار آخرین آیتم",
                RepeatNotFound = "نمی\u200Cتوان تکرار کرد — آیتم از منو حذف شده است",
                PrintReceipt = "چاپ رسید",
                SplitBill = "تقسیم صورت\u200Cحساب",
                RepeatEmpty = "چیزی برای تکرار نیست: فاکتور خالی است",
                RepeatWeight = "قلم وزنی تکرار نمی\u200Cشود — دوباره وزن کنید",
                RepeatMark = "کالای نشان\u200Cدار تکرار نمی\u200Cشود — نشان بعدی را اسکن کنید",
                RepeatVariant = "نوع کالا تکرار نمی\u200Cشود — آن را اسکن کنید یا «+» ردیف را بزنید",
                Favorites = "برگزیده\u200Cها ★{n}",
                FavoritesMore = "{n} مورد دیگر",
                Unavailable = "اکنون در دسترس نیست",
                StopList = "فهرست توقف «۸۶»",
                StopSubtitle = "همین حالا تمام شده — از ویترین، صندوق و آشپزخانه پنهان است",
                StopSearch = "جست\u200Cوجوی {items}…",
                StopOutNow = "اکنون موجود نیست",
                StopOutNowEmpty = "همه\u200Cچیز موجود است",
                StopRestore = "بازگرداندن",
                StopInSale = "در فروش",
                StopOne = "توقف",
                StopUntilForever = "تا وقتی بگویم",
                StopUntilEod = "تا پایان روز",
                StopNothingFound = "چیزی پیدا نشد",
                StopEmptyMenu = "هنوز چیزی برای افزودن به فهرست توقف نیست",
                StopToastError = "ذخیره نشد. دوباره تلاش کنید",
                FireCourse = "شروع دور بعدی",
                FireCourseN = "شروع دور {n}",
                FireCourseLines = "{n} مورد به آشپزخانه می\u200Cرود",
                FireCourseNone = "هیچ دوری نگه\u200Cداشته نشده است",
            },
            ["he"] = new()
            {
                Repeat = "חזור על הפריט האחרון",
                RepeatNotFound = "לא ניתן לחזור — הפריט הוסר מהתפריט",
                PrintReceipt = "הדפס קבלה",
                SplitBill = "פיצול חשבון",
                RepeatEmpty = "אין מה לחזור: אין פריטים בחשבון",
                RepeatWeight = "פריט שקיל לא חוזר — שקלו שוב",
                RepeatMark = "מוצר מסומן לא חוזר — סרקו את הסימון הבא",
                RepeatVariant = "וריאנט לא חוזר — סרקו אותו או הקישו «+» בשורה",
                Favorites = "מועדפים ★{n}",
                FavoritesMore = "עוד {n}",
                Unavailable = "לא זמין כעת",
                StopList = "רשימת עצירה „86”",
                StopSubtitle = "אזל כרגע — מוסתר מהחלון, מהקופה ומהמטבח",
                StopSearch = "חיפוש {items}…",
                StopOutNow = "אזל כרגע",
                StopOutNowEmpty = "הכול זמין",
                StopRestore = "החזרה",
                StopInSale = "במכירה",
                StopOne = "עצירה",
                StopUntilForever = "עד שאגיד",
                StopUntilEod = "עד סוף היום",
                StopNothingFound = "לא נמצא דבר",
                StopEmptyMenu = "עדיין אין מה להוסיף לרשימת העצירה",
                StopToastError = "לא ניתן לשמור. נסו שוב",
                FireCourse = "הוצאת הקורס הבא",
                FireCourseN = "הוצאת קורס {n}",
                FireCourseLines = "{n} פריטים יישלחו למטבח",
                FireCourseNone = "אין קורסים בהשהיה",
            },
            ["az"] = new()
            {
                Repeat = "Son maddəni təkrarla",
                RepeatNotFound = "Təkrar edilə bilmədi — maddə menyudan çıxarılıb",
                PrintReceipt = "Qəbzi çap et",
                SplitBill = "Hesabı böl",
                RepeatEmpty = "Təkrarlanacaq heç nə yoxdur: çekdə mövqe yoxdur",
                RepeatWeight = "Çəkili mövqe təkrarlanmır — yenidən çəkin",
                RepeatMark = "Markalı mal təkrarlanmır — növbəti markanı skan edin",
                RepeatVariant = "Variant təkrarlanmır — onu skan edin və ya sətirdə «+» basın",
                Favorites = "Seçilmişlər ★{n}",
                FavoritesMore = "Daha {n}",
                Unavailable = "Hazırda əlçatan deyil",
                StopList = "Stop-siyahı «86»",
                StopSubtitle = "Hazırda tükənib — vitrindən, kassadan və mətbəxdən gizlədilib",
                StopSearch = "{items} tap…",
                StopOutNow = "İndi yoxdur",
                StopOutNowEmpty = "Hər şey mövcuddur",
                StopRestore = "Qaytar",
                StopInSale = "Satışdadır",
                StopUntilForever = "Mən deyənə qədər",
                StopUntilEod = "Günün sonuna qədər",
                StopNothingFound = "Heç nə tapılmadı",
                StopEmptyMenu = "Stop-siyahıya qoyulacaq heç nə yoxdur",
                StopToastError = "Yadda saxlamaq mümkün olmadı. Yenidən cəhd edin",
                FireCourse = "Növbəti mərhələni ver",
                FireCourseN = "{n}-ci mərhələni ver",
                FireCourseLines = "Mətbəxə {n} mövqe gedəcək",
                FireCourseNone = "Saxlanılan mərhələ yoxdur",
            },
            ["kk"] = new()
            {
                Repeat = "Соңғы элементті қайталау",
                RepeatNotFound = "Қайталау мүмкін болмады — элемент мәзірден жойылды",
                PrintReceipt = "Чекті басып шығару",
                SplitBill = "Шотты бөлу",
                RepeatEmpty = "Қайталайтын ештеңе жоқ: чекте позиция жоқ",
                RepeatWeight = "Салмақты позиция қайталанбайды — қайта өлшеңіз",
                RepeatMark = "Таңбаланған тауар қайталанбайды — келесі таңбаны сканерлеңіз",
                RepeatVariant = "Нұсқа қайталанбайды — оны сканерлеңіз немесе жолдағы «+» басыңыз",
                Favorites = "Таңдаулылар ★{n}",
                FavoritesMore = "Тағы {n}",
                Unavailable = "Қазір қолжетімсіз",
                StopList = "Стоп-тізім «86»",
                StopSubtitle = "Қазір таусылды — витринадан, кассадан және асханадан жасырылған",
                StopSearch = "{items} табу…",
                StopOutNow = "Қазір жоқ",
                StopOutNowEmpty = "Бәрі бар",
                StopRestore = "Қайтару",
                StopInSale = "Сатылымда",
                StopOne = "Стоп",
                StopUntilForever = "Мен айтқанша",
                StopUntilEod = "Күн соңына дейін",
                StopNothingFound = "Ештеңе табылмады",
                StopEmptyMenu = "Стоп-тізімге қоятын ештеңе әлі жоқ",
                StopToastError = "Сақтау мүмкін болмады. Қайталап көріңіз",
                FireCourse = "Келесі курсты беру",
                FireCourseN = "{n}-курсты беру",
                FireCourseLines = "Асүйге {n} позиция кетеді",
                FireCourseNone = "Ұсталған курстар жоқ",
            },
            ["sr"] = new()
            {
                Repeat = "Ponovi poslednju stavku",
                RepeatNotFound = "Nije moguće ponoviti — stavka je uklonjena iz menija",
                PrintReceipt = "Štampaj račun",
                SplitBill = "Podeli račun",
                RepeatEmpty = "Нема шта да се понови: рачун је празан",
                RepeatWeight = "Мерена ставка се не понавља — измерите поново",
                RepeatMark = "Означена роба се не понавља — скенирајте следећу ознаку",
                RepeatVariant = "Варијанта се не понавља — скенирајте је или додирните „+“ у реду",
                Favorites = "Омиљено ★{n}",
                FavoritesMore = "Још {n}",
                Unavailable = "Тренутно није доступно",
                StopList = "Стоп-листа «86»",
                StopSubtitle = "Тренутно распродато — скривено из излога, са касе и из кухиње",
                StopSearch = "Пронађи {items}…",
                StopOutNow = "Тренутно нема",
                StopOutNowEmpty = "Све је доступно",
                StopRestore = "Врати",
                StopInSale = "У продаји",
                StopOne = "Стоп",
                StopUntilForever = "Док ја не кажем",
                StopUntilEod = "До краја дана",
                StopNothingFound = "Ништа није пронађено",
                StopEmptyMenu = "За стоп-листу још нема ничега",
                StopToastError = "Није могуће сачувати. Покушајте поново",
                FireCourse = "Покрени следећи след",
                FireCourseN = "Покрени след {n}",
                FireCourseLines = "У кухињу иде ставки: {n}",
                FireCourseNone = "Нема задржаних следова",
            },
            ["mk"] = new()
            {
                Repeat = "Повтори последна ставка",
                RepeatNotFound = "Не можеше да се повтори — ставката беше отстранета од менито",
                PrintReceipt = "Печати сметка",
                SplitBill = "Подели сметка",
                RepeatEmpty = "Нема што да се повтори: сметката е празна",
                RepeatWeight = "Мерената ставка не се повторува — измерете повторно",
                RepeatMark = "Означената стока не се повторува — скенирајте ја следната ознака",
                RepeatVariant = "Варијантата не се повторува — скенирајте ја или допрете „+“ во редот",
                Favorites = "Омилени ★{n}",
                FavoritesMore = "Уште {n}",
                Unavailable = "Моментално недостапно",
                StopList = "Стоп-листа «86»",
                StopSubtitle = "Моментално распродадено — скриено од излогот, касата и кујната",
                StopSearch = "Најди {items}…",
                StopOutNow = "Моментално нема",
                StopOutNowEmpty = "Сѐ е достапно",
                StopRestore = "Врати",
                StopInSale = "Во продажба",
                StopOne = "Стоп",
                StopUntilForever = "Додека јас не кажам",
                StopUntilEod = "До крајот на денот",
                StopNothingFound = "Ништо не е пронајдено",
                StopEmptyMenu = "Сѐ уште нема што да се стави на стоп-листата",
                StopToastError = "Не може да се зачува. Обидете се повторно",
                FireCourse = "Пушти го следниот тек",
                FireCourseN = "Пушти го текот {n}",
                FireCourseLines = "Во кујната одат ставки: {n}",
                FireCourseNone = "Нема задржани текови",
            },
            ["bg"] = new()
            {
                Repeat = "Повторение на последния артикул",
                RepeatNotFound = "Не може да се повтори — артикулът е премахнат от менюто",
                PrintReceipt = "Отпечатай касова бележка",
                SplitBill = "Раздели сметката",
                RepeatEmpty = "Няма какво да се повтори: бележката е празна",
                RepeatWeight = "Претегленият артикул не се повтаря — претеглете отново",
                RepeatMark = "Маркираната стока не се повтаря — сканирайте следващата марка",
                RepeatVariant = "Вариантът не се повтаря — сканирайте го или докоснете „+“ на реда",
                Favorites = "Любими ★{n}",
                FavoritesMore = "Още {n}",
                Unavailable = "В момента не е налично",
                StopList = "Стоп-лист «86»",
                StopSubtitle = "В момента изчерпано — скрито от витрината, касата и кухнята",
                StopSearch = "Намери {items}…",
                StopOutNow = "Изчерпано сега",
                StopOutNowEmpty = "Всичко е налично",
                StopRestore = "Върни",
                StopInSale = "В продажба",
                StopOne = "Стоп",
                StopUntilForever = "Докато аз не кажа",
                StopUntilEod = "До края на деня",
                StopNothingFound = "Нищо не е намерено",
                StopEmptyMenu = "Още няма какво да се добави в стоп-листа",
                StopToastError = "Не можа да се запази. Опитайте отново",
                FireCourse = "Пусни следващия курс",
                FireCourseN = "Пусни курс {n}",
                FireCourseLines = "В кухнята ще отидат позиции: {n}",
                FireCourseNone = "Няма задържани курсове",
            },
            ["ro"] = new()
            {
                Repeat = "Repetă ultimul articol",
                RepeatNotFound = "Nu s-a putut repeta — articolul a fost eliminat din meniu",
                PrintReceipt = "Printează chitanța",
                SplitBill = "Împarte nota",
                RepeatEmpty = "Nimic de repetat: bonul este gol",
                RepeatWeight = "Un articol cântărit nu se repetă — cântăriți din nou",
                RepeatMark = "Un articol marcat nu se repetă — scanați marcajul următor",
                RepeatVariant = "O variantă nu se repetă — scanați-o sau atingeți „+” pe rând",
                Favorites = "Favorite ★{n}",
                FavoritesMore = "Încă {n}",
                Unavailable = "Indisponibil acum",
                StopList = "Listă de epuizate «86»",
                StopSubtitle = "Epuizat chiar acum — ascuns din vitrină, de la casă și din bucătărie",
                StopSearch = "Găsește {items}…",
                StopOutNow = "Epuizat acum",
                StopOutNowEmpty = "Totul este disponibil",
                StopRestore = "Readu",
                StopInSale = "În vânzare",
                StopUntilForever = "Până spun eu",
                StopUntilEod = "Până la sfârșitul zilei",
                StopNothingFound = "Nu s-a găsit nimic",
                StopEmptyMenu = "Încă nu e nimic de pus pe lista de epuizate",
                StopToastError = "Nu s-a putut salva. Încearcă din nou",
                FireCourse = "Lansează felul următor",
                FireCourseN = "Lansează felul {n}",
                FireCourseLines = "{n} poziții merg la bucătărie",
                FireCourseNone = "Niciun fel reținut",
            },
            ["el"] = new()
            {
                Repeat = "Επανάληψη τελευταίου αντικειμένου",
                RepeatNotFound = "Δεν ήταν δυνατή η επανάληψη — το αντικείμενο αφαιρέθηκε από το μενού",
                PrintReceipt = "Εκτύπωση απόδειξης",
                SplitBill = "Διαχωρισμός λογαριασμού",
                RepeatEmpty = "Τίποτα για επανάληψη: η απόδειξη είναι κενή",
                RepeatWeight = "Το ζυγιζόμενο είδος δεν επαναλαμβάνεται — ζυγίστε ξανά",
                RepeatMark = "Το σημασμένο είδος δεν επαναλαμβάνεται — σαρώστε την επόμενη σήμανση",
                RepeatVariant = "Η παραλλαγή δεν επαναλαμβάνεται — σαρώστε την ή πατήστε «+» στη γραμμή",
                Favorites = "Αγαπημένα ★{n}",
                FavoritesMore = "Ακόμη {n}",
                Unavailable = "Μη διαθέσιμο τώρα",
                StopList = "Λίστα stop «86»",
                StopSubtitle = "Ό,τι δεν υπάρχει τώρα — κρύβεται από τη βιτρίνα, το ταμείο και την κουζίνα",
                StopSearch = "Αναζήτηση: {items}…",
                StopOutNow = "Δεν υπάρχουν τώρα",
                StopOutNowEmpty = "Υπάρχουν όλα",
                StopRestore = "Επαναφορά",
                StopInSale = "Σε πώληση",
                StopOne = "Στοπ",
                StopUntilForever = "Μέχρι να το αλλάξω",
                StopUntilEod = "Μέχρι το τέλος της ημέρας",
                StopNothingFound = "Δεν βρέθηκε τίποτα",
                StopEmptyMenu = "Δεν υπάρχει τίποτα για τη λίστα stop",
                StopToastError = "Δεν αποθηκεύτηκε. Δοκιμάστε ξανά",
                FireCourse = "Έναρξη επόμενης σειράς",
                FireCourseN = "Έναρξη σειράς {n}",
                FireCourseLines = "{n} προϊόντα πάνε στην κουζίνα",
                FireCourseNone = "Καμία σειρά σε αναμονή",
            },
            ["nl"] = new()
            {
                Repeat = "Herhaal laatste item",
                RepeatNotFound = "Kon niet herhalen — het item is uit het menu verwijderd",
                PrintReceipt = "Bon afdrukken",
                SplitBill = "Rekening splitsen",
                RepeatEmpty = "Niets te herhalen: de bon is leeg",
                RepeatWeight = "Een gewogen artikel wordt niet herhaald — weeg opnieuw",
                RepeatMark = "Een gemarkeerd artikel wordt niet herhaald — scan de volgende markering",
                RepeatVariant = "Een variant wordt niet herhaald — scan hem of tik op “+” bij de regel",
                Favorites = "Favorieten ★{n}",
                FavoritesMore = "Nog {n}",
                Unavailable = "Nu niet beschikbaar",
                StopList = "Stoplijst “86”",
                StopSubtitle = "Nu uitverkocht — verborgen in de etalage, de kassa en de keuken",
                StopSearch = "{items} zoeken…",
                StopOutNow = "Nu niet beschikbaar",
                StopOutNowEmpty = "Alles is beschikbaar",
                StopRestore = "Terugzetten",
                StopInSale = "In de verkoop",
                StopUntilForever = "Tot ik het zeg",
                StopUntilEod = "Tot einde dag",
                StopNothingFound = "Niets gevonden",
                StopEmptyMenu = "Er is nog niets om op de stoplijst te zetten",
                StopToastError = "Opslaan mislukt. Probeer het opnieuw",
                FireCourse = "Volgende gang starten",
                FireCourseN = "Gang {n} starten",
                FireCourseLines = "{n} items gaan naar de keuken",
                FireCourseNone = "Geen gangen in de wacht",
            },
            ["da"] = new()
            {
                Repeat = "Gentag sidste vare",
                RepeatNotFound = "Kunne ikke gentage — varen blev fjernet fra menuen",
                PrintReceipt = "Print kvittering",
                SplitBill = "Opdel regning",
                RepeatEmpty = "Intet at gentage: bonen er tom",
                RepeatWeight = "En vejet vare gentages ikke — vej igen",
                RepeatMark = "En mærket vare gentages ikke — scan næste mærke",
                RepeatVariant = "En variant gentages ikke — scan den eller tryk på “+” på linjen",
                Favorites = "Favoritter ★{n}",
                FavoritesMore = "{n} mere",
                Unavailable = "Ikke tilgængelig nu",
                StopList = "Stopliste “86”",
                StopSubtitle = "Udsolgt lige nu — skjult i butikken, kassen og køkkenet",
                StopOutNow = "Udsolgt nu",
                StopOutNowEmpty = "Alt er tilgængeligt",
                StopRestore = "Tag tilbage",
                StopInSale = "I salg",
                StopUntilForever = "Til jeg siger til",
                StopUntilEod = "Til dagens slutning",
                StopNothingFound = "Intet fundet",
                StopEmptyMenu = "Intet at sætte på stoplisten endnu",
                StopToastError = "Kunne ikke gemme. Prøv igen",
                FireCourse = "Start næste ret",
                FireCourseN = "Start ret {n}",
                FireCourseLines = "{n} varer går til køkkenet",
                FireCourseNone = "Ingen tilbageholdte retter",
            },
            ["fi"] = new()
            {
                Repeat = "Toista viimeinen tuote",
                RepeatNotFound = "Ei voitu toistaa — tuote poistettiin valikosta",
                PrintReceipt = "Tulosta kuitti",
                SplitBill = "Jaa lasku",
                RepeatEmpty = "Ei toistettavaa: kuitti on tyhjä",
                RepeatWeight = "Punnittua tuotetta ei toisteta — punnitse uudelleen",
                RepeatMark = "Merkittyä tuotetta ei toisteta — skannaa seuraava merkki",
                RepeatVariant = "Muunnelmaa ei toisteta — skannaa se tai napauta rivin ”+”",
                Favorites = "Suosikit ★{n}",
                FavoritesMore = "{n} lisää",
                Unavailable = "Ei saatavilla nyt",
                StopList = "Loppulista ”86”",
                StopSubtitle = "Loppu juuri nyt — piilotettu myymälänäkymästä, kassalta ja keittiöstä",
                StopSearch = "Etsi {items}…",
                StopOutNow = "Loppu nyt",
                StopOutNowEmpty = "Kaikki on saatavilla",
                StopRestore = "Palauta",
                StopInSale = "Myynnissä",
                StopOne = "Loppu",
                StopUntilForever = "Kunnes sanon",
                StopUntilEod = "Päivän loppuun",
                StopNothingFound = "Mitään ei löytynyt",
                StopEmptyMenu = "Loppulistalle ei ole vielä mitään lisättävää",
                StopToastError = "Tallennus epäonnistui. Yritä uudelleen",
                FireCourse = "Tarjoile seuraava ruokalaji",
                FireCourseN = "Tarjoile ruokalaji {n}",
                FireCourseLines = "Keittiöön menee {n} tuotetta",
                FireCourseNone = "Ei pidätettyjä ruokalajeja",
            },
            ["cs"] = new()
            {
                Repeat = "Opakovat poslední položku",
                RepeatNotFound = "Nelze opakovat — položka byla odstraněna z menu",
                PrintReceipt = "Tisknout účtenku",
                SplitBill = "Rozdělit účet",
                RepeatEmpty = "Není co opakovat: účtenka je prázdná",
                RepeatWeight = "Vážená položka se neopakuje — zvažte znovu",
                RepeatMark = "Značené zboží se neopakuje — naskenujte další značku",
                RepeatVariant = "Varianta se neopakuje — naskenujte ji nebo klepněte na „+“ u řádku",
                Favorites = "Oblíbené ★{n}",
                FavoritesMore = "Další {n}",
                Unavailable = "Nyní nedostupné",
                StopList = "Seznam vyprodaných „86“",
                StopSubtitle = "Právě vyprodáno — skryto ve výloze, na pokladně i v kuchyni",
                StopSearch = "Najít {items}…",
                StopOutNow = "Právě nedostupné",
                StopOutNowEmpty = "Vše je dostupné",
                StopRestore = "Vrátit",
                StopInSale = "V prodeji",
                StopUntilForever = "Dokud neřeknu",
                StopUntilEod = "Do konce dne",
                StopNothingFound = "Nic nenalezeno",
                StopEmptyMenu = "Zatím není co dát na seznam vyprodaných",
                StopToastError = "Nepodařilo se uložit. Zkuste to znovu",
                FireCourse = "Podat další chod",
                FireCourseN = "Podat chod {n}",
                FireCourseLines = "Do kuchyně půjde položek: {n}",
                FireCourseNone = "Žádné zadržené chody",
            },
            ["hu"] = new()
            {
                Repeat = "Utolsó tétel ismétlése",
                RepeatNotFound = "Nem lehetett ismételni — a tételt eltávolították a menüből",
                PrintReceipt = "Nyugta nyomtatása",
                SplitBill = "Számla megosztása",
                RepeatEmpty = "Nincs mit ismételni: a blokk üres",
                RepeatWeight = "Mért tétel nem ismétlődik — mérje le újra",
                RepeatMark = "Jelölt áru nem ismétlődik — olvassa be a következő jelölést",
                RepeatVariant = "Változat nem ismétlődik — olvassa be, vagy koppintson a sor „+” gombjára",
                Favorites = "Kedvencek ★{n}",
                FavoritesMore = "Még {n}",
                Unavailable = "Most nem elérhető",
                StopList = "Elfogyott lista „86”",
                StopSubtitle = "Jelenleg elfogyott — elrejtve a kirakatból, a pénztárból és a konyháról",
                StopSearch = "{items} keresése…",
                StopOutNow = "Most nincs",
                StopOutNowEmpty = "Minden elérhető",
                StopRestore = "Vissza",
                StopInSale = "Forgalomban",
                StopUntilForever = "Amíg nem szólok",
                StopUntilEod = "A nap végéig",
                StopNothingFound = "Nincs találat",
                StopEmptyMenu = "Még nincs mit az elfogyott listára tenni",
                StopToastError = "Nem sikerült menteni. Próbálja újra",
                FireCourse = "Következő fogás indítása",
                FireCourseN = "{n}. fogás indítása",
                FireCourseLines = "{n} tétel megy a konyhára",
                FireCourseNone = "Nincs visszatartott fogás",
            },
            ["hr"] = new()
            {
                Repeat = "Ponovi zadnju stavku",
                RepeatNotFound = "Nije moguće ponoviti — stavka je uklonjena s izbornika",
                PrintReceipt = "Ispiši račun",
                SplitBill = "Podijeli račun",
                RepeatEmpty = "Nema se što ponoviti: račun je prazan",
                RepeatWeight = "Vagana stavka se ne ponavlja — izvažite ponovno",
                RepeatMark = "Označena roba se ne ponavlja — skenirajte sljedeću oznaku",
                RepeatVariant = "Varijanta se ne ponavlja — skenirajte je ili dodirnite „+” u retku",
                Favorites = "Omiljeno ★{n}",
                FavoritesMore = "Još {n}",
                Unavailable = "Trenutno nije dostupno",
                StopList = "Stop-lista «86»",
                StopSubtitle = "Trenutačno rasprodano — skriveno iz izloga, blagajne i kuhinje",
                StopSearch = "Pronađi {items}…",
                StopOutNow = "Trenutačno nema",
                StopOutNowEmpty = "Sve je dostupno",
                StopRestore = "Vrati",
                StopInSale = "U prodaji",
                StopUntilForever = "Dok ja ne kažem",
                StopUntilEod = "Do kraja dana",
                StopNothingFound = "Ništa nije pronađeno",
                StopEmptyMenu = "Za stop-listu još nema ničega",
                StopToastError = "Nije moguće spremiti. Pokušajte ponovno",
                FireCourse = "Pokreni sljedeći slijed",
                FireCourseN = "Pokreni slijed {n}",
                FireCourseLines = "U kuhinju ide stavki: {n}",
                FireCourseNone = "Nema zadržanih slijedova",
            },
            ["lt"] = new()
            {
                Repeat = "Kartoti paskutinį elementą",
                RepeatNotFound = "Nepavyko pakartoti — elementas buvo pašalintas iš meniu",
                PrintReceipt = "Spausdinti kvitą",
                SplitBill = "Padalinti sąskaitą",
                RepeatEmpty = "Nėra ką kartoti: kvitas tuščias",
                RepeatWeight = "Sveriama prekė nekartojama — pasverkite iš naujo",
                RepeatMark = "Žymėta prekė nekartojama — nuskaitykite kitą žymą",
                RepeatVariant = "Variantas nekartojamas — nuskaitykite jį arba spustelėkite „+“ eilutėje",
                Favorites = "Mėgstami ★{n}",
                FavoritesMore = "Dar {n}",
                Unavailable = "Šiuo metu neprieinama",
                StopList = "Sustabdymo sąrašas „86“",
                StopSubtitle = "Šiuo metu išparduota — paslėpta vitrinoje, kasoje ir virtuvėje",
                StopSearch = "Rasti {items}…",
                StopOutNow = "Šiuo metu nėra",
                StopOutNowEmpty = "Viskas yra",
                StopRestore = "Grąžinti",
                StopInSale = "Parduodama",
                StopUntilForever = "Kol pasakysiu",
                StopUntilEod = "Iki dienos pabaigos",
                StopNothingFound = "Nieko nerasta",
                StopEmptyMenu = "Į sustabdymo sąrašą kol kas nėra ką įtraukti",
                StopToastError = "Nepavyko išsaugoti. Bandykite dar kartą",
                FireCourse = "Paleisti kitą etapą",
                FireCourseN = "Paleisti {n} etapą",
                FireCourseLines = "Į virtuvę keliaus pozicijų: {n}",
                FireCourseNone = "Sulaikytų etapų nėra",
            },
            ["th"] = new()
            {
                Repeat = "ทำซ้ำรายการล่าสุด",
                RepeatNotFound = "ไม่สามารถทำซ้ำได้ — รายการถูกลบออกจากเมนู",
                PrintReceipt = "พิมพ์ใบเสร็จ",
                SplitBill = "แบ่งบิล",
                RepeatEmpty = "ไม่มีอะไรให้ทำซ้ำ: บิลยังว่าง",
                RepeatWeight = "สินค้าชั่งน้ำหนักทำซ้ำไม่ได้ — ชั่งใหม่",
                RepeatMark = "สินค้าที่มีรหัสกำกับทำซ้ำไม่ได้ — สแกนรหัสถัดไป",
                RepeatVariant = "ตัวเลือกสินค้าทำซ้ำไม่ได้ — สแกนหรือแตะ “+” ที่บรรทัด",
                Favorites = "รายการโปรด ★{n}",
                FavoritesMore = "อีก {n}",
                Unavailable = "ไม่พร้อมขายตอนนี้",
                StopList = "รายการหมด «86»",
                StopSubtitle = "หมดตอนนี้ — ซ่อนจากหน้าร้าน แคชเชียร์ และครัว",
                StopSearch = "ค้นหา{items}…",
                StopOutNow = "หมดตอนนี้",
                StopOutNowEmpty = "มีครบทุกอย่าง",
                StopRestore = "คืน",
                StopInSale = "วางขาย",
                StopOne = "หยุดขาย",
                StopUntilForever = "จนกว่าฉันจะบอก",
                StopUntilEod = "จนสิ้นวัน",
                StopNothingFound = "ไม่พบอะไร",
                StopEmptyMenu = "ยังไม่มีอะไรให้ใส่ในรายการหมด",
                StopToastError = "บันทึกไม่ได้ ลองอีกครั้ง",
                FireCourse = "เสิร์ฟคอร์สถัดไป",
                FireCourseN = "เสิร์ฟคอร์ส {n}",
                FireCourseLines = "{n} รายการจะส่งเข้าครัว",
                FireCourseNone = "ไม่มีคอร์สที่พักไว้",
            },
        };

    /// <summary>
    /// English wording for Repeat. Field initializers run before any object initializer, so every
    /// table entry starts from this value and keeps it unless its initializer sets Repeat; En never
    /// sets it.
    /// </summary>
    readonly string repeat = "Repeat selected item";

    /// <summary>
    /// Default for RepeatNotFound. Like every field here it is readonly, so after construction only
    /// a with expression can yield a set with a different value, and that produces a new instance
    /// rather than altering this one.
    /// </summary>
    readonly string repeatNotFound = "Couldn't repeat — the item was removed from the menu";

    /// <summary>
    /// Default for PrintReceipt, a plain label with no placeholder token, so callers can use it
    /// exactly as returned.
    /// </summary>
    readonly string printReceipt = "Print receipt";

    /// <summary>
    /// Default for SplitBill. Like PrintReceipt it carries no token, and every non-English entry in
    /// the table supplies its own wording for it.
    /// </summary>
    readonly string splitBill = "Split bill";

    /// <summary>
    /// Default for RepeatEmpty, the first of four refusal messages. The other three each name the
    /// kind of line (weighed, marked, variant) that is not repeated.
    /// </summary>
    readonly string repeatEmpty = "Nothing to repeat: the ticket has no items";

    /// <summary>
    /// Default for RepeatWeight. The sentence carries both the refusal and, after the dash, the
    /// next step, and the translations follow the same two-part shape.
    /// </summary>
    readonly string repeatWeight = "A weighed item is not repeated — weigh it again";

    /// <summary>
    /// Default for RepeatMark. Nothing in this type checks which refusal applies to a line; it only
    /// supplies the words for each case.
    /// </summary>
    readonly string repeatMark = "A marked item is not repeated — scan the next mark";

    /// <summary>
    /// Default for RepeatVariant. The typographic quotes around the plus sign are ordinary
    /// characters in the literal and need no escaping in C#.
    /// </summary>
    readonly string repeatVariant = "A variant is not repeated — scan it or tap “+” on the line";

    /// <summary>
    /// Default for Favorites. The star and the literal token {n} are part of the text, so a caller
    /// that does not replace {n} shows the braces as written.
    /// </summary>
    readonly string favorites = "Favorites ★{n}";

    /// <summary>
    /// Default for FavoritesMore. The token leads in English and in the tr entry but trails in the
    /// ru entry, so replacement has to find {n} by name rather than prepend a number.
    /// </summary>
    readonly string favoritesMore = "{n} more";

    /// <summary>
    /// Default for Unavailable, the last of the eleven texts that every non-English entry in the
    /// table sets.
    /// </summary>
    readonly string unavailable = "Not available now";

    /// <summary>
    /// Default for StopList. The number inside the quotes is display text: the bn and fa entries
    /// write it in their own digits, so the characters differ between locales.
    /// </summary>
    readonly string stopList = "Stop-list «86»";

    /// <summary>
    /// Default for StopSubtitle. The English default splits its two halves with a dash, while the
    /// es and it entries use a colon.
    /// </summary>
    readonly string stopSubtitle = "Sold out right now — hidden from the storefront, the register and the kitchen";

    /// <summary>
    /// Default for StopSearch. It uses the token {items}, not {n}, so whatever fills it must
    /// replace that name. The da entry does not set this property and so shows this English
    /// wording.
    /// </summary>
    readonly string stopSearch = "Find {items}…";

    /// <summary>
    /// Default for StopOutNow, the heading over the stopped group. StopOutNowEmpty below is its
    /// counterpart for when that group has nothing in it.
    /// </summary>
    readonly string stopOutNow = "Out right now";

    /// <summary>
    /// Default for StopOutNowEmpty. Callers choose it: this type never checks whether any list is
    /// empty.
    /// </summary>
    readonly string stopOutNowEmpty = "Everything is available";

    /// <summary>
    /// Default for StopRestore, the per-row action that reverses StopOne.
    /// </summary>
    readonly string stopRestore = "Bring back";

    /// <summary>
    /// Default for StopInSale. The English wording is short, and the ms and id entries use a single
    /// word for it.
    /// </summary>
    readonly string stopInSale = "On sale";

    /// <summary>
    /// Default for StopOne. Several entries, such as fr, it, pl and nl, do not set StopOne, so
    /// those locales show this English word on the row action.
    /// </summary>
    readonly string stopOne = "Stop";

    /// <summary>
    /// Default for StopUntilForever, worded in the first person as a choice the user makes.
    /// </summary>
    readonly string stopUntilForever = "Until I say";

    /// <summary>
    /// Default for StopUntilEod. Only the label lives here; nothing in this type computes when the
    /// day ends.
    /// </summary>
    readonly string stopUntilEod = "Until end of day";

    /// <summary>
    /// Default for StopNothingFound, the text for a search that matches nothing.
    /// </summary>
    readonly string stopNothingFound = "Nothing found";

    /// <summary>
    /// Default for StopEmptyMenu. It differs from StopNothingFound: that one is for an empty search
    /// result, while this one is for a sheet with nothing to list at all.
    /// </summary>
    readonly string stopEmptyMenu = "Nothing to put on the stop-list yet";

    /// <summary>
    /// Default for StopToastError, the only text here about a failed save. It has no token and is
    /// used as returned.
    /// </summary>
    readonly string stopToastError = "Could not save. Try again";

    /// <summary>
    /// Default for FireCourse, the label used when no course number is named. FireCourseN is the
    /// numbered form.
    /// </summary>
    readonly string fireCourse = "Fire next course";

    /// <summary>
    /// Default for FireCourseN. Some translations attach an ordinal ending or dot to the number,
    /// for example tr and hu write "{n}." and az writes "{n}-ci". The token therefore has to be
    /// replaced in place.
    /// </summary>
    readonly string fireCourseN = "Fire course {n}";

    /// <summary>
    /// Default for FireCourseLines, the only Fire text that reports a quantity rather than naming
    /// an action.
    /// </summary>
    readonly string fireCourseLines = "{n} items go to the kitchen";

    /// <summary>
    /// Default for FireCourseNone, the last of the twenty-eight English texts.
    /// </summary>
    readonly string fireCourseNone = "No courses on hold";

    /// <summary>The word for the repeat key.</summary>
    public string Repeat
    {
        // Returns the stored text without any lookup. The locale was fixed when ForLocale chose
        // this instance, so reading the property twice always gives the same string.
        get
        {
            // Returns the field reference itself. Strings are immutable, so handing the same
            // reference to every caller exposes nothing that could be altered.
            return repeat;
        }
        // An init accessor, callable only from an object initializer or a with expression. Each
        // table entry that names Repeat calls it once, during the static initializer.
        init
        {
            // Writing a readonly field is allowed here because init accessors count as part of
            // construction. Outside that phase the compiler rejects any assignment.
            repeat = value;
        }
    }

    /// <summary>
    /// Shown when the item to repeat is no longer on the menu.
    /// </summary>
    public string RepeatNotFound
    {
        // Hands back the field as stored. Nothing here formats or trims the text, so any spacing
        // or dash in a translation reaches the caller as written.
        get
        {
            return repeatNotFound;
        }
        // Setting RepeatNotFound in an initializer replaces the English default for that one
        // instance only; En and the other entries keep their own values.
        init
        {
            repeatNotFound = value;
        }
    }

    /// <summary>The word for the print-receipt command.</summary>
    public string PrintReceipt
    {
        // Plain read of printReceipt. No per-property fallback happens at read time, because any
        // fallback already happened when the field kept its initializer.
        get
        {
            return printReceipt;
        }
        // Set by every non-English entry. The shared English instance never calls this accessor.
        init
        {
            printReceipt = value;
        }
    }

    /// <summary>The word for the split-bill command.</summary>
    public string SplitBill
    {
        // Reads splitBill. Because the record's generated equality compares fields, two sets built
        // with the same SplitBill and the same other texts compare equal.
        get
        {
            return splitBill;
        }
        // A with expression on, say, the German set that gives a new SplitBill copies every field
        // and then runs this accessor on the copy. The shared German set stays unchanged.
        init
        {
            splitBill = value;
        }
    }

    /// <summary>
    /// Shown when there is nothing to repeat because the ticket has no
    /// lines.
    /// </summary>
    public string RepeatEmpty
    {
        // Returns repeatEmpty as stored. Choosing between this and the other three refusal texts
        // is left to callers, since this type holds no ticket state.
        get
        {
            return repeatEmpty;
        }
        // Stores the value unchanged, with no trimming or validation.
        init
        {
            repeatEmpty = value;
        }
    }

    /// <summary>
    /// Shown when the last line is a weighed item, which is weighed again
    /// rather than repeated.
    /// </summary>
    public string RepeatWeight
    {
        // Returns repeatWeight. The getter is a simple field read, so it costs nothing to call
        // repeatedly.
        get
        {
            return repeatWeight;
        }
        // Stores the translation of the weighed-line refusal. An entry that sets it replaces the
        // English default entirely rather than appending to it.
        init
        {
            repeatWeight = value;
        }
    }

    /// <summary>
    /// Shown when the last line is a marked item, which needs its own mark
    /// scanned rather than a repeat.
    /// </summary>
    public string RepeatMark
    {
        // Returns repeatMark unchanged. No culture-specific formatting is applied on read, so
        // right-to-left texts such as those in the ar, fa, he and ur entries come back in their
        // stored order.
        get
        {
            return repeatMark;
        }
        // Init-only, so a caller holding the shared instance from ForLocale cannot swap this
        // message for everyone else.
        init
        {
            repeatMark = value;
        }
    }

    /// <summary>
    /// Shown when the last line is a variant, which is scanned or added from
    /// its line rather than repeated.
    /// </summary>
    public string RepeatVariant
    {
        // Returns repeatVariant. Like the other refusal texts it has no token, so it needs no
        // substitution before use.
        get
        {
            return repeatVariant;
        }
        // Accepts the translated variant message once, while the record is built. Later reads see
        // that same string reference.
        init
        {
            repeatVariant = value;
        }
    }

    /// <summary>
    /// The favourites strip. {n} is the number of favourites behind it.
    /// </summary>
    public string Favorites
    {
        // Returns the template with {n} still in it. Filling it in belongs to the caller, which
        // must replace the literal token because the star and label sit around it differently in
        // each language.
        get
        {
            // With seven favourites, replacing {n} by 7 in the English default gives "Favorites
            // ★7".
            return favorites;
        }
        // A translation set here must keep the {n} token for the count to appear. This accessor
        // does not check for it.
        init
        {
            favorites = value;
        }
    }

    /// <summary>
    /// The overflow chip. {n} is how many more favourites there are.
    /// </summary>
    public string FavoritesMore
    {
        // Returns the overflow template unfilled. With three favourites hidden, replacing {n} by 3
        // gives "3 more" from the English default and "Ещё 3" from the ru entry.
        get
        {
            return favoritesMore;
        }
        // Stores the overflow wording. As with Favorites, the string is kept verbatim, braces
        // included.
        init
        {
            favoritesMore = value;
        }
    }

    /// <summary>
    /// The reason shown on a favourite the menu does not sell right now.
    /// </summary>
    public string Unavailable
    {
        // Returns the reason text as stored. Whether a favourite is sold right now is decided
        // elsewhere, not in this type.
        get
        {
            return unavailable;
        }
        // Set by every non-English entry, including ab, which sets nothing after this property.
        init
        {
            unavailable = value;
        }
    }

    /// <summary>The name of the stop-list sheet — traditionally “86”.</summary>
    public string StopList
    {
        // Returns the sheet title. The quotation marks differ between entries (guillemets,
        // low-high quotes, corner brackets) and are returned exactly as written.
        get
        {
            return stopList;
        }
        // Stores the title with its digits, so locales that write the number in their own script
        // keep it that way.
        init
        {
            stopList = value;
        }
    }

    /// <summary>What the sheet is for, one line under its title.</summary>
    public string StopSubtitle
    {
        // Returns stopSubtitle, a single sentence with no token.
        get
        {
            return stopSubtitle;
        }
        // Init-only like the rest. The ab entry never reaches this accessor, so Abkhaz gets the
        // English subtitle.
        init
        {
            stopSubtitle = value;
        }
    }

    /// <summary>The search box. {items} is what the box is for.</summary>
    public string StopSearch
    {
        // Returns the template with {items} unfilled. The token's position varies: the English
        // default puts the verb first, while the ja entry puts the token first and the verb after
        // it.
        get
        {
            // If a caller fills {items} with "dishes", the English default becomes "Find dishes…".
            return stopSearch;
        }
        // Stores the search template. The trailing ellipsis in the English default is a single
        // character, not three dots.
        init
        {
            stopSearch = value;
        }
    }

    /// <summary>The heading over what is off sale right now.</summary>
    public string StopOutNow
    {
        // Returns stopOutNow as stored. Choosing between this heading and StopOutNowEmpty is left
        // to callers, since this type keeps no list of stopped items.
        get
        {
            return stopOutNow;
        }
        // Stores the heading. In the hi and ur entries it is the same string as Unavailable, so
        // the two properties cannot be told apart by value in those locales.
        init
        {
            stopOutNow = value;
        }
    }

    /// <summary>The empty state of that heading.</summary>
    public string StopOutNowEmpty
    {
        // Returns stopOutNowEmpty. It has no count token, so an empty group needs no number filled
        // in.
        get
        {
            return stopOutNowEmpty;
        }
        // Stores the empty-state wording, which the English default phrases as a positive
        // statement that everything is available.
        init
        {
            stopOutNowEmpty = value;
        }
    }

    /// <summary>The action that puts a thing back on sale, on its row.</summary>
    public string StopRestore
    {
        // Returns the row action that undoes StopOne. Both are short phrases with no token.
        get
        {
            return stopRestore;
        }
        // Set in every table entry other than en and ab.
        init
        {
            stopRestore = value;
        }
    }

    /// <summary>The heading over the things still on sale.</summary>
    public string StopInSale
    {
        // Returns the heading for rows still for sale. Together with StopOutNow it names the two
        // groups on the sheet.
        get
        {
            return stopInSale;
        }
        // Stores the in-sale heading for this instance. Because the backing field is readonly, the
        // value seen by one caller is the value seen by all.
        init
        {
            stopInSale = value;
        }
    }

    /// <summary>The action on a row that takes it off sale.</summary>
    public string StopOne
    {
        // Returns stopOne. For an entry that never set it, such as fr, this is the English default
        // from the field initializer.
        get
        {
            return stopOne;
        }
        // Runs only for entries whose initializer names StopOne. Leaving that line out of an entry
        // is how a locale keeps the English word.
        init
        {
            stopOne = value;
        }
    }

    /// <summary>
    /// One way a stop-list ends: when it is lifted by hand.
    /// </summary>
    public string StopUntilForever
    {
        // Returns the label for an open-ended stop. The duration itself is not computed here; this
        // type only holds the words.
        get
        {
            return stopUntilForever;
        }
        // Stores the open-ended label. The translations vary between first-person and impersonal
        // wording, and the accessor keeps whichever it receives.
        init
        {
            stopUntilForever = value;
        }
    }

    /// <summary>The other way a stop-list ends.</summary>
    public string StopUntilEod
    {
        // Returns the end-of-day label. Together with StopUntilForever it names the two ways a
        // stop ends.
        get
        {
            return stopUntilEod;
        }
        // Stores the end-of-day label once, during initialization.
        init
        {
            stopUntilEod = value;
        }
    }

    /// <summary>The word when the box finds nothing.</summary>
    public string StopNothingFound
    {
        // Returns the no-match text. It does not echo the search term, so no token needs filling.
        get
        {
            return stopNothingFound;
        }
        // Stores the no-match wording. Every entry except en and ab sets it.
        init
        {
            stopNothingFound = value;
        }
    }

    /// <summary>Shown when there is nothing yet to put on the stop-list.</summary>
    public string StopEmptyMenu
    {
        // Returns stopEmptyMenu as stored, with no token.
        get
        {
            return stopEmptyMenu;
        }
        // Stores the empty-sheet text. It is distinct from StopOutNowEmpty, which concerns one
        // group rather than the whole sheet.
        init
        {
            stopEmptyMenu = value;
        }
    }

    /// <summary>
    /// Text for a failed save on the stop-list sheet, judging by its English default. Like its
    /// neighbours it is an init-only wrapper over a readonly field.
    /// </summary>
    public string StopToastError
    {
        // Returns stopToastError with no retry count or error detail mixed in; any such detail
        // would have to be shown separately.
        get
        {
            return stopToastError;
        }
        // Stores the save-failure wording. Every entry that carries stop-list texts sets it.
        init
        {
            stopToastError = value;
        }
    }

    /// <summary>
    /// The command that fires the next held course.
    /// </summary>
    public string FireCourse
    {
        // Returns the unnumbered fire label. Choosing between this, FireCourseN and FireCourseNone
        // is up to callers; the getter holds no course state.
        get
        {
            return fireCourse;
        }
        // Stores the unnumbered label. The noun differs between entries (gang, portata, tiempo and
        // so on), and each entry keeps its own term.
        init
        {
            fireCourse = value;
        }
    }

    /// <summary>
    /// The same command naming the course number {n} it would fire.
    /// </summary>
    public string FireCourseN
    {
        // Returns the numbered template with {n} unfilled. Any code that fills it must leave the
        // surrounding suffix characters intact.
        get
        {
            // Filling {n} with 2 turns the English default into "Fire course 2" and the hu entry
            // into "2. fogás indítása".
            return fireCourseN;
        }
        // Stores the numbered template. The token must stay exactly {n} for substitution to find
        // it, even where a suffix follows it.
        init
        {
            fireCourseN = value;
        }
    }

    /// <summary>
    /// How many lines ({n}) would go to the kitchen, worded as a fact.
    /// </summary>
    public string FireCourseLines
    {
        // Returns the line-count template. The number may come first or last depending on the
        // entry.
        get
        {
            // Filling {n} with 4 gives "4 items go to the kitchen" from the English default and
            // "На кухню уйдёт позиций: 4" from the ru entry.
            return fireCourseLines;
        }
        // Stores the count template. Its token has the same name as in FireCourseN but stands for
        // a number of lines, not a course number.
        init
        {
            fireCourseLines = value;
        }
    }

    /// <summary>
    /// The command while no course is held.
    /// </summary>
    public string FireCourseNone
    {
        // Returns the text for when nothing is held. Unlike the other Fire texts it reads as a
        // statement rather than a command, and it has no token.
        get
        {
            return fireCourseNone;
        }
        // Stores the nothing-held text. The ab entry leaves it at the English default, as it does
        // every stop-list and fire text.
        init
        {
            fireCourseNone = value;
        }
    }

    /// <summary>
    /// Texts for <paramref name="locale"/> — a BCP-47 tag in any case, or its
    /// language part. English otherwise.
    /// </summary>
    public static PosTemplateCommandTexts ForLocale(string? locale)
    {
        // Null becomes the empty string, surrounding whitespace is dropped, and the tag is
        // lowercased with invariant rules, so "  PT-BR " becomes "pt-br". Invariant casing keeps
        // the result independent of the current culture, which matters for tags containing the
        // letter I.
        string key = (locale ?? "").Trim().ToLowerInvariant();
        // First try the whole normalized tag. Every key in the table is a bare two-letter code, so
        // this succeeds only for inputs like "de" or "EN"; a region-qualified tag falls through.
        if (ByLocale.TryGetValue(key, out PosTemplateCommandTexts? hit)) return hit;
        // Splitting on both hyphen and underscore makes BCP-47 tags and underscore-style names
        // reduce alike: "pt-br" and "pt_br" both give "pt" first, and "zh-hant-tw" gives "zh".
        // Split always returns at least one element, even for an empty string, so parts[0] below
        // is always in range.
        var parts = key.Split(new[] { '-', '_' });
        // Retry with the language part alone. For empty input parts[0] is the empty string, which
        // is not a key, and a tag starting with a separator such as "-ru" also yields the empty
        // string and misses.
        if (ByLocale.TryGetValue(parts[0], out hit)) return hit;
        // Anything unmatched, such as "xx" or null, gets the shared English instance rather than
        // an exception. Every value in the table is a non-null instance, so the method never
        // returns null.
        return En;
    }
}
