/*
 * Holds the display strings for the ticket block's seat panel, lock note and footer, and picks one
 * set of them per language. A caller passes a locale tag to ForLocale. It reduces the tag to a
 * bare lowercase language code, folds three alternative codes onto the dictionary's keys, and
 * looks the code up in a static dictionary of per-language tables. If the code is not found, it
 * falls back to the English instance. Each table is built with an object initializer over
 * init-only properties whose defaults are the English strings, so a table inherits every property
 * it does not name. Both static fields are created once during type initialization and are shared
 * by every caller.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

/// <summary>
/// Localised display strings for PosTicketBlock's own chrome — the per-guest
/// seat panel, the lock note and the footer's tip chips. Entries a language
/// leaves unset keep the English text.
/// </summary>
public sealed record PosTicketBlockTexts
{
    /// <summary>
    /// Each property's initializer is its English text, and a language table overrides only the
    /// properties it names. Because the setters are init-only, a table's strings cannot change
    /// after construction; a with expression can only produce a changed copy.
    /// </summary>
    public string GuestShared { get; init; } = "Shared";

    /// <summary>
    /// Like every property here, this is assigned in each language table below, except where a
    /// table leaves it out and keeps this English default.
    /// </summary>
    public string GuestAdd { get; init; } = "Guest";

    public string GuestBarHint { get; init; } = "Assign items to guests — the bill then splits in one tap";

    /// <summary>
    /// The ab table assigns this exact English text explicitly, so on this property it matches the
    /// En table.
    /// </summary>
    public string SentLock { get; init; } = "Already sent to the kitchen";

    /// <summary>Tip heading.</summary>
    public string Tip { get; init; } = "Tip";

    /// <summary>
    /// Paired with Tip below it in the class. Any table that sets TipCustom but not Tip shows a
    /// localised chip under the English heading; the id and ms tables are two such cases.
    /// </summary>
    public string TipCustom { get; init; } = "Other";

    /// <summary>
    /// Save and Pay follow the same rule as the other properties. An unknown locale gets these
    /// English labels through En, not an empty string or null.
    /// </summary>
    public string Save { get; init; } = "Save";

    /// <summary>
    /// Every table in ByLocale assigns this property, so no language reaches the English "Pay"
    /// except through the en key or the En fallback.
    /// </summary>
    public string Pay { get; init; } = "Pay";

    /// <summary>
    /// Built with no initializer, so it carries every default string above. It is both the value
    /// stored under "en" and the fallback ForLocale returns, so both paths yield the same object,
    /// reference-equal and not merely record-equal.
    /// </summary>
    public static readonly PosTicketBlockTexts En = new();

    /// <summary>
    /// Resolves a locale (any case, optional region) to its table.
    /// </summary>
    public static PosTicketBlockTexts ForLocale(string locale)
    {
        // Null becomes empty and surrounding whitespace is trimmed. Letters are lowered with
        // invariant rules, so the result does not depend on the current culture. Only the text
        // before the first '-' or '_' is kept. For example, "pt-BR" gives "pt", " ZH_hant " gives
        // "zh", and "de-CH" gives "de". Null or blank input gives "", because splitting an empty
        // string returns one empty element, so [0] never throws. A tag that starts with a
        // separator, such as "-de", also yields "".
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Three alternative codes are folded onto keys the dictionary holds: "nb" to "no", "iw" to
        // "he", "in" to "id". Every other key passes through unchanged, so "nb-NO" resolves to the
        // "no" table. This runs after the region is cut and after lowercasing, so a case added
        // here must be a bare lowercase code or it will never match.
        key = key switch { "nb" => "no", "iw" => "he", "in" => "id", _ => key };
        // The ordinal lookup is exact, which works because the key is already lowercase and
        // region-free. An unknown code, such as "xx-YY" reducing to "xx", or "" from null or blank
        // input, returns En. Because every stored value is non-null, the method returns a table
        // for any input and never returns null.
        return ByLocale.TryGetValue(key, out var texts) ? texts : En;
    }

    /// <summary>
    /// Keys must be lowercase bare language codes, since ForLocale strips regions and lowercases
    /// before the ordinal lookup; a key like "pt-BR" or "EN" could never be reached. The index
    /// initializer assigns through the indexer, so a repeated key silently replaces the earlier
    /// entry instead of throwing. Each new() starts from the English defaults, so the id and ms
    /// tables, which set no Tip, show "Tip". This field must stay below En: static initializers run
    /// in textual order, and ["en"] = En would otherwise store null.
    /// </summary>
    private static readonly Dictionary<string, PosTicketBlockTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ab"] = new()
        {
            GuestShared = "Азеиԥш",
            GuestAdd = "Асас",
            GuestBarHint = "Апозициақәа асасцәа рыла еихшала — асчёт ласны еихшахоит",
            SentLock = "Already sent to the kitchen",
            Tip = "Ацхыраара",
            TipCustom = "Иарбан",
            Save = "Ишәарҭ",
            Pay = "Шәарҭ",
        },
        ["ar"] = new()
        {
            GuestShared = "مشترك",
            GuestAdd = "ضيف",
            GuestBarHint = "وزّع الأصناف على الضيوف — ينقسم الحساب بلمسة واحدة",
            SentLock = "تم الإرسال إلى المطبخ",
            Tip = "إكرامية",
            TipCustom = "أخرى",
            Save = "حفظ",
            Pay = "ادفع",
        },
        ["az"] = new()
        {
            GuestShared = "Ümumi",
            GuestAdd = "Qonaq",
            GuestBarHint = "Mövqeləri qonaqlara bölüşdürün — hesab bir toxunuşla bölünəcək",
            SentLock = "Artıq mətbəxə göndərilib",
            Tip = "Çay pulu",
            TipCustom = "Digər",
            Save = "Yadda saxla",
            Pay = "Ödə",
        },
        ["bg"] = new()
        {
            GuestShared = "Общи",
            GuestAdd = "Гост",
            GuestBarHint = "Разпределяйте позициите по гости — сметката се разделя с едно докосване",
            SentLock = "Вече изпратено в кухнята",
            Tip = "Бакшиш",
            TipCustom = "Друг",
            Save = "Запази",
            Pay = "Плати",
        },
        ["bn"] = new()
        {
            GuestShared = "শেয়ার্ড",
            GuestAdd = "অতিথি",
            GuestBarHint = "আইটেম অতিথিদের মধ্যে ভাগ করুন — বিল এক ট্যাপে ভাগ হবে",
            SentLock = "রান্নাঘরে ইতিমধ্যে পাঠানো হয়েছে",
            Tip = "টিপ",
            TipCustom = "অন্যান্য",
            Save = "সংরক্ষণ",
            Pay = "পরিশোধ",
        },
        ["cs"] = new()
        {
            GuestShared = "Společné",
            GuestAdd = "Host",
            GuestBarHint = "Přiřazujte položky hostům — účet se rozdělí jedním klepnutím",
            SentLock = "Již odesláno do kuchyně",
            Tip = "Spropitné",
            TipCustom = "Jiné",
            Save = "Uložit",
            Pay = "Zaplatit",
        },
        ["da"] = new()
        {
            GuestShared = "Fælles",
            GuestAdd = "Gæst",
            GuestBarHint = "Fordel varerne på gæsterne — regningen deles med ét tryk",
            SentLock = "Allerede sendt til køkkenet",
            Tip = "Drikkepenge",
            TipCustom = "Andet",
            Save = "Gem",
            Pay = "Betal",
        },
        ["de"] = new()
        {
            GuestShared = "Gemeinsam",
            GuestAdd = "Gast",
            GuestBarHint = "Positionen den Gästen zuordnen — die Rechnung teilt sich mit einem Tipp",
            SentLock = "Bereits in die Küche gesendet",
            Tip = "Trinkgeld",
            TipCustom = "Andere",
            Save = "Speichern",
            Pay = "Bezahlen",
        },
        ["el"] = new()
        {
            GuestShared = "Κοινά",
            GuestAdd = "Καλεσμένος",
            GuestBarHint = "Αντιστοιχίστε τα είδη στους καλεσμένους — ο λογαριασμός χωρίζεται με ένα άγγιγμα",
            SentLock = "Ήδη στάλθηκε στην κουζίνα",
            Tip = "Φιλοδώρημα",
            TipCustom = "Άλλο",
            Save = "Αποθήκευση",
            Pay = "Πληρωμή",
        },
        ["es"] = new()
        {
            GuestShared = "Compartido",
            GuestAdd = "Invitado",
            GuestBarHint = "Asigna los artículos a los invitados: la cuenta se divide con un toque",
            SentLock = "Ya enviado a la cocina",
            Tip = "Propina",
            TipCustom = "Otro",
            Save = "Guardar",
            Pay = "Pagar",
        },
        ["fa"] = new()
        {
            GuestShared = "مشترک",
            GuestAdd = "مهمان",
            GuestBarHint = "اقلام را به مهمان\u200Cها اختصاص دهید — صورت\u200Cحساب با یک لمس تقسیم می\u200Cشود",
            SentLock = "قبلاً به آشپزخانه ارسال شده",
            Tip = "انعام",
            TipCustom = "دیگر",
            Save = "ذخیره",
            Pay = "پرداخت",
        },
        ["fi"] = new()
        {
            GuestShared = "Yhteinen",
            GuestAdd = "Vieras",
            GuestBarHint = "Kohdista tuotteet vieraille — lasku jakautuu yhdellä napautuksella",
            SentLock = "Jo lähetetty keittiöön",
            Tip = "Jättipalkkio",
            TipCustom = "Muu",
            Save = "Tallenna",
            Pay = "Maksa",
        },
        ["fr"] = new()
        {
            GuestShared = "Partagé",
            GuestAdd = "Convive",
            GuestBarHint = "Attribuez les articles aux convives — l'addition se divise en un geste",
            SentLock = "Déjà envoyé en cuisine",
            Tip = "Pourboire",
            TipCustom = "Autre",
            Save = "Enregistrer",
            Pay = "Payer",
        },
        ["he"] = new()
        {
            GuestShared = "משותף",
            GuestAdd = "אורח",
            GuestBarHint = "שייכו פריטים לאורחים — החשבון יתחלק בנגיעה אחת",
            SentLock = "כבר נשלח למטבח",
            Tip = "תשר",
            TipCustom = "אחר",
            Save = "שמור",
            Pay = "שלם",
        },
        ["hi"] = new()
        {
            GuestShared = "साझा",
            GuestAdd = "अतिथि",
            GuestBarHint = "आइटम अतिथियों को सौंपें — बिल एक टैप में बँट जाएगा",
            SentLock = "पहले ही रसोई में भेजा गया",
            Tip = "टिप",
            TipCustom = "अन्य",
            Save = "सहेजें",
            Pay = "भुगतान करें",
        },
        ["hr"] = new()
        {
            GuestShared = "Zajedničko",
            GuestAdd = "Gost",
            GuestBarHint = "Rasporedite stavke po gostima — račun se dijeli jednim dodirom",
            SentLock = "Već poslano u kuhinju",
            Tip = "Napojnica",
            TipCustom = "Ostalo",
            Save = "Spremi",
            Pay = "Plati",
        },
        ["hu"] = new()
        {
            GuestShared = "Közös",
            GuestAdd = "Vendég",
            GuestBarHint = "Rendelje a tételeket a vendégekhez — a számla egy érintéssel osztható",
            SentLock = "Már elküldve a konyhának",
            Tip = "Borravaló",
            TipCustom = "Egyéb",
            Save = "Mentés",
            Pay = "Fizetés",
        },
        ["hy"] = new()
        {
            GuestShared = "Ընդհանուր",
            GuestAdd = "Հյուր",
            GuestBarHint = "Բաժանեք դիրքերը հյուրերի միջև — հաշիվը կբաժանվի մեկ հպումով",
            SentLock = "Արդեն ուղարկված է խոհանոց",
            Tip = "Թեյավճար",
            TipCustom = "Այլ",
            Save = "Պահպանել",
            Pay = "Վճարել",
        },
        ["id"] = new()
        {
            GuestShared = "Bersama",
            GuestAdd = "Tamu",
            GuestBarHint = "Tetapkan item ke tamu — tagihan terbagi dengan satu ketukan",
            SentLock = "Sudah dikirim ke dapur",
            TipCustom = "Lainnya",
            Save = "Simpan",
            Pay = "Bayar",
        },
        ["it"] = new()
        {
            GuestShared = "Condiviso",
            GuestAdd = "Ospite",
            GuestBarHint = "Assegna le voci agli ospiti: il conto si divide con un tocco",
            SentLock = "Già inviato in cucina",
            Tip = "Mancia",
            TipCustom = "Altro",
            Save = "Salva",
            Pay = "Paga",
        },
        ["ja"] = new()
        {
            GuestShared = "共有",
            GuestAdd = "ゲスト",
            GuestBarHint = "商品をゲストに割り当てると、会計をワンタップで分割できます",
            SentLock = "すでにキッチンに送信済み",
            Tip = "チップ",
            TipCustom = "その他",
            Save = "保存",
            Pay = "支払う",
        },
        ["ka"] = new()
        {
            GuestShared = "საერთო",
            GuestAdd = "სტუმარი",
            GuestBarHint = "გაანაწილეთ პოზიციები სტუმრებზე — ანგარიში ერთი შეხებით გაიყოფა",
            SentLock = "უკვე გაგზავნილია სამზარეულოში",
            Tip = "ჩაი",
            TipCustom = "სხვა",
            Save = "შენახვა",
            Pay = "გადახდა",
        },
        ["kk"] = new()
        {
            GuestShared = "Ортақ",
            GuestAdd = "Қонақ",
            GuestBarHint = "Позицияларды қонақтарға бөліңіз — шот бір түртумен бөлінеді",
            SentLock = "Асханаға жіберілді",
            Tip = "Шайпұл",
            TipCustom = "Басқа",
            Save = "Сақтау",
            Pay = "Төлеу",
        },
        ["ko"] = new()
        {
            GuestShared = "공용",
            GuestAdd = "손님",
            GuestBarHint = "항목을 손님별로 지정하면 계산서를 한 번에 나눌 수 있습니다",
            SentLock = "이미 주방에 전송됨",
            Tip = "팁",
            TipCustom = "기타",
            Save = "저장",
            Pay = "결제",
        },
        ["lt"] = new()
        {
            GuestShared = "Bendra",
            GuestAdd = "Svečias",
            GuestBarHint = "Priskirkite pozicijas svečiams — sąskaita padalijama vienu palietimu",
            SentLock = "Jau išsiųsta į virtuvę",
            Tip = "Arbatpinigiai",
            TipCustom = "Kita",
            Save = "Išsaugoti",
            Pay = "Mokėti",
        },
        ["mk"] = new()
        {
            GuestShared = "Заедничко",
            GuestAdd = "Гостин",
            GuestBarHint = "Распределете ги ставките по гости — сметката се дели со еден допир",
            SentLock = "Веќе испратено во кујната",
            Tip = "Бакшиш",
            TipCustom = "Друго",
            Save = "Зачувај",
            Pay = "Плати",
        },
        ["ms"] = new()
        {
            GuestShared = "Kongsi",
            GuestAdd = "Tetamu",
            GuestBarHint = "Tetapkan item kepada tetamu — bil terbahagi dengan satu ketikan",
            SentLock = "Sudah dihantar ke dapur",
            TipCustom = "Lain-lain",
            Save = "Simpan",
            Pay = "Bayar",
        },
        ["mt"] = new()
        {
            GuestShared = "Kondiviż",
            GuestAdd = "Mistieden",
            GuestBarHint = "Assenja l-artikli lill-mistednin — il-kont jinqasam b'tokka waħda",
            SentLock = "Diġà mibgħut lill-kċina",
            Tip = "Bakxis",
            TipCustom = "Ieħor",
            Save = "Issejvja",
            Pay = "Ħallas",
        },
        ["nl"] = new()
        {
            GuestShared = "Gedeeld",
            GuestAdd = "Gast",
            GuestBarHint = "Wijs items toe aan gasten — de rekening splitst met één tik",
            SentLock = "Al naar de keuken gestuurd",
            Tip = "Fooi",
            TipCustom = "Anders",
            Save = "Opslaan",
            Pay = "Betalen",
        },
        ["no"] = new()
        {
            GuestShared = "Felles",
            GuestAdd = "Gjest",
            GuestBarHint = "Fordel varene på gjestene — regningen deles med ett trykk",
            SentLock = "Allerede sendt til kjøkkenet",
            Tip = "Tips",
            TipCustom = "Annet",
            Save = "Lagre",
            Pay = "Betal",
        },
        ["pl"] = new()
        {
            GuestShared = "Wspólne",
            GuestAdd = "Gość",
            GuestBarHint = "Przypisuj pozycje do gości — rachunek podzieli się jednym dotknięciem",
            SentLock = "Już wysłano do kuchni",
            Tip = "Napiwek",
            TipCustom = "Inny",
            Save = "Zapisz",
            Pay = "Zapłać",
        },
        ["pt"] = new()
        {
            GuestShared = "Compartilhado",
            GuestAdd = "Convidado",
            GuestBarHint = "Atribua os itens aos convidados — a conta se divide em um toque",
            SentLock = "Já enviado para a cozinha",
            Tip = "Gorjeta",
            TipCustom = "Outro",
            Save = "Salvar",
            Pay = "Pagar",
        },
        ["ro"] = new()
        {
            GuestShared = "Comun",
            GuestAdd = "Invitat",
            GuestBarHint = "Alocați articolele pe invitați — nota se împarte cu o atingere",
            SentLock = "Deja trimis la bucătărie",
            Tip = "Bacșiș",
            TipCustom = "Altul",
            Save = "Salvează",
            Pay = "Plătește",
        },
        ["ru"] = new()
        {
            GuestShared = "Общее",
            GuestAdd = "Гость",
            GuestBarHint = "Разносите позиции по гостям — счёт разделится в один тап",
            SentLock = "Уже отправлено на кухню",
            Tip = "Чаевые",
            TipCustom = "Другая",
            Save = "Сохранить",
            Pay = "Оплата",
        },
        ["sq"] = new()
        {
            GuestShared = "Të përbashkëta",
            GuestAdd = "Mysafir",
            GuestBarHint = "Caktoni artikujt mysafirëve — llogaria ndahet me një prekje",
            SentLock = "Tashmë është dërguar në kuzhinë",
            Tip = "Bakshish",
            TipCustom = "Tjetër",
            Save = "Ruaj",
            Pay = "Paguaj",
        },
        ["sr"] = new()
        {
            GuestShared = "Zajedničko",
            GuestAdd = "Gost",
            GuestBarHint = "Rasporedite stavke po gostima — račun se deli jednim dodirom",
            SentLock = "Već poslato u kuhinju",
            Tip = "Napojnica",
            TipCustom = "Ostalo",
            Save = "Sačuvaj",
            Pay = "Plati",
        },
        ["sv"] = new()
        {
            GuestShared = "Gemensamt",
            GuestAdd = "Gäst",
            GuestBarHint = "Fördela varorna på gästerna — notan delas med ett tryck",
            SentLock = "Redan skickat till köket",
            Tip = "Dricks",
            TipCustom = "Annat",
            Save = "Spara",
            Pay = "Betala",
        },
        ["th"] = new()
        {
            GuestShared = "ส่วนกลาง",
            GuestAdd = "แขก",
            GuestBarHint = "กำหนดรายการให้แขกแต่ละคน — บิลจะแบ่งได้ในแตะเดียว",
            SentLock = "ส่งไปยังครัวแล้ว",
            Tip = "ทิป",
            TipCustom = "อื่นๆ",
            Save = "บันทึก",
            Pay = "ชำระเงิน",
        },
        ["tr"] = new()
        {
            GuestShared = "Ortak",
            GuestAdd = "Misafir",
            GuestBarHint = "Kalemleri misafirlere atayın — hesap tek dokunuşla bölünür",
            SentLock = "Zaten mutfağa gönderildi",
            Tip = "Bahşiş",
            TipCustom = "Diğer",
            Save = "Kaydet",
            Pay = "Öde",
        },
        ["uk"] = new()
        {
            GuestShared = "Спільне",
            GuestAdd = "Гість",
            GuestBarHint = "Розносьте позиції по гостях — рахунок розділиться одним дотиком",
            SentLock = "Вже відправлено на кухню",
            Tip = "Чайові",
            TipCustom = "Інше",
            Save = "Зберегти",
            Pay = "Оплатити",
        },
        ["ur"] = new()
        {
            GuestShared = "مشترکہ",
            GuestAdd = "مہمان",
            GuestBarHint = "آئٹمز مہمانوں میں تقسیم کریں — بل ایک ٹیپ میں تقسیم ہو جائے گا",
            SentLock = "پہلے ہی باورچی خانے کو بھیجا گیا",
            Tip = "ٹپ",
            TipCustom = "دیگر",
            Save = "محفوظ کریں",
            Pay = "ادائیگی",
        },
        ["uz"] = new()
        {
            GuestShared = "Umumiy",
            GuestAdd = "Mehmon",
            GuestBarHint = "Pozitsiyalarni mehmonlarga biriktiring — hisob bir bosishda boʻlinadi",
            SentLock = "Oshxonaga yuborilgan",
            Tip = "Choychaqa",
            TipCustom = "Boshqa",
            Save = "Saqlash",
            Pay = "Toʻlash",
        },
        ["vi"] = new()
        {
            GuestShared = "Dùng chung",
            GuestAdd = "Khách",
            GuestBarHint = "Gán món cho từng khách — hóa đơn tách chỉ với một chạm",
            SentLock = "Đã gửi đến bếp",
            Tip = "Tiền boa",
            TipCustom = "Khác",
            Save = "Lưu",
            Pay = "Thanh toán",
        },
        ["zh"] = new()
        {
            GuestShared = "共享",
            GuestAdd = "客人",
            GuestBarHint = "将菜品分配给客人——账单可一键拆分",
            SentLock = "已发送至厨房",
            Tip = "小费",
            TipCustom = "其他",
            Save = "保存",
            Pay = "支付",
        },
    };
}
