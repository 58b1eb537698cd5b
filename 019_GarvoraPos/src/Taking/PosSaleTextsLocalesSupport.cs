/*
 * Supplies a translated copy of the sale screen's texts for each supported locale tag and picks
 * one for a requested locale. Each entry is built with an object initializer, so any property it
 * does not set keeps the English default declared on the record. For example, "fr" sets no
 * ReasonPromo, so its ReasonLabel("reasonPromo") and its ReasonLabels entry both read "Promo".
 * Several locales set only the discount sheet and reason strings, and they show English for the
 * quantity and line texts. ForLocale normalizes the requested tag, tries an exact key, then the
 * base language, and falls back to En. Locales exposes the same key set that ForLocale searches.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

public sealed partial record PosSaleTexts
{
    /// <summary>
    /// A single default-constructed instance, so every property holds its English default. It is
    /// both the "en" entry and the final fallback of ForLocale, so callers get this same object
    /// back each time. It is declared above ByLocale in the same file, and static initializers in
    /// one part run in text order. That is what makes the ["en"] = En entry non-null when the
    /// dictionary is built. Because the properties are init-only, a caller that needs variations
    /// can derive a copy with a with-expression, and this shared instance stays unchanged.
    /// </summary>
    public static PosSaleTexts En { get; } = new();

    /// <summary>Locale tag → translations. Keyed lookups via <see cref="ForLocale"/> fall back
    /// to English.</summary>
    private static readonly Dictionary<string, PosSaleTexts> ByLocale =
        new(System.StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ru"] = new PosSaleTexts
        {
            Discount = "Скидка", DiscountTitle = "Применить скидку", DiscountReason = "Причина",
            ApplyLabel = "Применить",
            ReasonGuestUnhappy = "Гость недоволен", ReasonComplimentary = "Комплимент заведения",
            ReasonStaffDiscount = "Скидка сотруднику", ReasonPromo = "Акция",
            ReasonCashierError = "Ошибка кассира", Cancel = "Отмена",
            Qty = "Количество ×N", QtyArmed = "×{n} на следующий товар",
            QtyArmedHint = "Нажмите ещё раз, чтобы снять",
            QtyTitle = "Количество для следующего товара",
            QtyBody = "Следующая плитка, товар из поиска или избранного добавится в этом количестве. Скан добавляет по одной.",
            QtyCustom = "Другое количество (2–99)", QtyInvalid = "Введите целое число от 2 до 99",
            QtyApply = "Задать", RemoveDiscount = "Убрать скидку",
            DiscountLine = "Скидка {value}", DiscountOrderLine = "Скидка на заказ {value}",
            DiscountOverLimit = "Выше лимита должности ({max} %) — спросим PIN старшего",
            DiscountPercent = "Процент", DiscountAmount = "Сумма",
            LineQtyTitle = "Количество: {name}", LineQtyInvalid = "Введите целое число от 1 до 999",
            Done = "Готово", DiscountNoLines = "Сначала добавьте позиции в чек",
        },
        ["ka"] = new PosSaleTexts
        {
            Discount = "ფასდაკლება", DiscountTitle = "ფასდაკლების გამოყენება", DiscountReason = "მიზეზი",
            ApplyLabel = "გამოყენება",
            ReasonGuestUnhappy = "სტუმარი უკმაყოფილოა", ReasonComplimentary = "დაწესებულების კომპლიმენტი",
            ReasonStaffDiscount = "თანამშრომლის ფასდაკლება", ReasonPromo = "აქცია",
            ReasonCashierError = "მოლარის შეცდომა", Cancel = "გაუქმება",
            Qty = "რაოდენობა ×N", QtyArmed = "×{n} შემდეგ პოზიციაზე",
            QtyArmedHint = "მოსახსნელად კიდევ შეეხეთ",
            QtyTitle = "შემდეგი პოზიციის რაოდენობა",
            QtyBody = "შემდეგი ფილა, ძიების შედეგი ან რჩეული დაემატება ამ რაოდენობით. სკანირებისას — თითო.",
            QtyCustom = "სხვა რაოდენობა (2–99)", QtyInvalid = "შეიყვანეთ მთელი რიცხვი 2-დან 99-მდე",
            QtyApply = "დაყენება", RemoveDiscount = "ფასდაკლების მოხსნა",
            DiscountLine = "ფასდაკლება {value}", DiscountOrderLine = "შეკვეთის ფასდაკლება {value}",
            DiscountOverLimit = "თქვენი თანამდებობის ლიმიტზე მეტია ({max}%) — მოითხოვება უფროსის PIN",
            DiscountPercent = "პროცენტი", DiscountAmount = "თანხა",
            LineQtyTitle = "რაოდენობა: {name}", LineQtyInvalid = "შეიყვანეთ მთელი რიცხვი 1-დან 999-მდე",
            Done = "მზადაა", DiscountNoLines = "ჯერ დაამატეთ პოზიციები ჩეკში",
        },
        ["sq"] = new PosSaleTexts
        {
            Discount = "Zbritje", DiscountTitle = "Apliko zbritje", DiscountReason = "Arsyeja",
            ApplyLabel = "Apliko",
            ReasonGuestUnhappy = "Mysafiri i pakënaqur", ReasonComplimentary = "Kompliment i lokalit",
            ReasonStaffDiscount = "Zbritje për stafin", ReasonPromo = "Promocion",
            ReasonCashierError = "Gabim i arkëtarit", Cancel = "Anulo",
        },
        ["ab"] = new PosSaleTexts
        {
            Discount = "Ахәшьарахьчаратә", DiscountTitle = "Ахәшьарахьчаратә алагалара",
            DiscountReason = "Ахьчара азгәаҭара", ApplyLabel = "Алагалара",
            ReasonGuestUnhappy = "Аҭааҩы агәамбзиара", ReasonComplimentary = "Ауада ааԥхьара",
            ReasonStaffDiscount = "Аусзуҩцәа риалкаара", ReasonPromo = "Аԥҟара",
            ReasonCashierError = "Акассир иашара", Cancel = "Иаҟәыхтәуп",
        },
        ["tr"] = new PosSaleTexts
        {
            Discount = "İndirim", DiscountTitle = "İndirim uygula", DiscountReason = "Sebep",
            ApplyLabel = "Uygula",
            ReasonGuestUnhappy = "Misafir memnuniyetsiz", ReasonComplimentary = "Mekan ikramı",
            ReasonStaffDiscount = "Personel indirimi", ReasonPromo = "Promosyon",
            ReasonCashierError = "Kasiyer hatası", Cancel = "İptal",
        },
        ["hy"] = new PosSaleTexts
        {
            Discount = "Զեղչ", DiscountTitle = "Կիրառել զեղչ", DiscountReason = "Պատճառը",
            ApplyLabel = "Կիրառել",
            ReasonGuestUnhappy = "Հյուրի դժգոհություն", ReasonComplimentary = "Հյուրասիրություն",
            ReasonStaffDiscount = "Աշխատակիցների զեղչ", ReasonPromo = "Ակցիա",
            ReasonCashierError = "Դրամարկղի սխալ", Cancel = "Չեղարկել",
        },
        ["zh"] = new PosSaleTexts
        {
            Discount = "折扣", DiscountTitle = "应用折扣", DiscountReason = "原因", ApplyLabel = "应用",
            ReasonGuestUnhappy = "客人不满", ReasonComplimentary = "场地赠送",
            ReasonStaffDiscount = "员工折扣", ReasonPromo = "促销", ReasonCashierError = "收银员错误",
            Cancel = "取消",
            Qty = "数量 ×N", QtyArmed = "下一项 ×{n}", QtyArmedHint = "再点一次取消",
            QtyTitle = "下一项的数量",
            QtyBody = "下一个磁贴、搜索结果或收藏将按此数量添加。扫码仍每次一件。",
            QtyCustom = "其他数量（2–99）", QtyInvalid = "请输入 2 到 99 的整数", QtyApply = "设定",
            RemoveDiscount = "取消折扣",
            DiscountLine = "折扣 {value}", DiscountOrderLine = "订单折扣 {value}",
            DiscountOverLimit = "超出您职位的限额（{max}%）——需要主管 PIN",
            DiscountPercent = "百分比", DiscountAmount = "金额",
            LineQtyTitle = "数量：{name}", LineQtyInvalid = "请输入 1 到 999 的整数",
            Done = "完成", DiscountNoLines = "请先向小票添加商品",
        },
        ["hi"] = new PosSaleTexts
        {
            Discount = "छूट", DiscountTitle = "छूट लागू करें", DiscountReason = "कारण",
            ApplyLabel = "लागू करें",
            ReasonGuestUnhappy = "अतिथि असंतुष्ट", ReasonComplimentary = "स्थल की ओर से",
            ReasonStaffDiscount = "स्टाफ छूट", ReasonPromo = "प्रोमो", ReasonCashierError = "कैशियर त्रुटि",
            Cancel = "रद्द करें",
        },
        ["es"] = new PosSaleTexts
        {
            Discount = "Descuento", DiscountTitle = "Aplicar descuento", DiscountReason = "Razón", ApplyLabel = "Aplicar",
            ReasonGuestUnhappy = "Huésped insatisfecho", ReasonComplimentary = "Cortesía del lugar",
            ReasonStaffDiscount = "Descuento para personal", ReasonPromo = "Promoción",
            ReasonCashierError = "Error de cajero", Cancel = "Cancelar",
            Qty = "Cantidad ×N", QtyArmed = "×{n} para el próximo artículo",
            QtyArmedHint = "Toca de nuevo para cancelar",
            QtyTitle = "Cantidad para el próximo artículo",
            QtyBody = "El próximo artículo de los botones, búsqueda o favoritos se agrega en esta cantidad. Cada escaneo agrega uno.",
            QtyCustom = "Otra cantidad (2–99)", QtyInvalid = "Ingresa un número entero del 2 al 99",
            QtyApply = "Definir",
        },
        ["fr"] = new PosSaleTexts
        {
            Discount = "Remise", DiscountTitle = "Appliquer une remise", DiscountReason = "Raison", ApplyLabel = "Appliquer",
            ReasonGuestUnhappy = "Client mécontent", ReasonComplimentary = "Offert par l'établissement",
            ReasonStaffDiscount = "Remise personnel", ReasonCashierError = "Erreur de caissier",
            Cancel = "Annuler",
        },
        ["ar"] = new PosSaleTexts
        {
            Discount = "خصم", DiscountTitle = "تطبيق الخصم", DiscountReason = "السبب", ApplyLabel = "تطبيق",
            ReasonGuestUnhappy = "الضيف غير سعيد", ReasonComplimentary = "مجاملة من المكان",
            ReasonStaffDiscount = "خصم الموظفين", ReasonPromo = "ترويجي",
            ReasonCashierError = "خطأ في الكاشير", Cancel = "إلغاء",
        },
        ["bn"] = new PosSaleTexts
        {
            Discount = "ছাড়", DiscountTitle = "ছাড় প্রয়োগ করুন", DiscountReason = "কারণ",
            ApplyLabel = "প্রয়োগ করুন",
            ReasonGuestUnhappy = "অতিথি অসন্তুষ্ট", ReasonComplimentary = "স্থানের পক্ষ থেকে",
            ReasonStaffDiscount = "স্টাফ ছাড়", ReasonPromo = "প্রোমো",
            ReasonCashierError = "ক্যাশিয়ার ত্রুটি", Cancel = "বাতিল",
        },
        ["pt"] = new PosSaleTexts
        {
            Discount = "Desconto", DiscountTitle = "Aplicar desconto", DiscountReason = "Motivo",
            ApplyLabel = "Aplicar",
            ReasonGuestUnhappy = "Cliente insatisfeito", ReasonComplimentary = "Cortesia do local",
            ReasonStaffDiscount = "Desconto para funcionários", ReasonPromo = "Promoção",
            ReasonCashierError = "Erro do caixa", Cancel = "Cancelar",
            Qty = "Quantidade ×N", QtyArmed = "×{n} para o próximo item",
            QtyArmedHint = "Toque novamente para cancelar",
            QtyTitle = "Quantidade para o próximo item",
            QtyBody = "O próximo item dos botões, busca ou favoritos é adicionado nesta quantidade. Cada leitura adiciona um item.",
            QtyCustom = "Outra quantidade (2–99)", QtyInvalid = "Digite um número inteiro de 2 a 99",
            QtyApply = "Definir",
        },
        ["id"] = new PosSaleTexts
        {
            Discount = "Diskon", DiscountTitle = "Terapkan diskon", DiscountReason = "Alasan",
            ApplyLabel = "Terapkan",
            ReasonGuestUnhappy = "Tamu tidak puas", ReasonComplimentary = "Gratis dari tempat",
            ReasonStaffDiscount = "Diskon staf", ReasonCashierError = "Kesalahan kasir", Cancel = "Batal",
        },
        ["ur"] = new PosSaleTexts
        {
            Discount = "رعایت", DiscountTitle = "رعایت لاگو کریں", DiscountReason = "وجہ",
            ApplyLabel = "لاگو کریں",
            ReasonGuestUnhappy = "مہمان ناخوش", ReasonComplimentary = "مفت پیشکش",
            ReasonStaffDiscount = "عملہ کی رعایت", ReasonPromo = "پرومو",
            ReasonCashierError = "کیشئر کی غلطی", Cancel = "منسوخ",
        },
        ["de"] = new PosSaleTexts
        {
            Discount = "Rabatt", DiscountTitle = "Rabatt anwenden", DiscountReason = "Grund",
            ApplyLabel = "Anwenden",
            ReasonGuestUnhappy = "Gast unzufrieden", ReasonComplimentary = "Kostenlos vom Haus",
            ReasonStaffDiscount = "Mitarbeiterrabatt", ReasonCashierError = "Kassiererfehler",
            Cancel = "Abbrechen",
        },
        ["ja"] = new PosSaleTexts
        {
            Discount = "割引", DiscountTitle = "割引を適用", DiscountReason = "理由", ApplyLabel = "適用",
            ReasonGuestUnhappy = "ゲスト不満", ReasonComplimentary = "施設提供",
            ReasonStaffDiscount = "スタッフ割引", ReasonPromo = "プロモ", ReasonCashierError = "レジエラー",
            Cancel = "キャンセル",
        },
        ["ko"] = new PosSaleTexts
        {
            Discount = "할인", DiscountTitle = "할인 적용", DiscountReason = "이유", ApplyLabel = "적용",
            ReasonGuestUnhappy = "고객 불만족", ReasonComplimentary = "매장 제공",
            ReasonStaffDiscount = "직원 할인", ReasonPromo = "프로모션",
            ReasonCashierError = "계산원 오류", Cancel = "취소",
        },
        ["vi"] = new PosSaleTexts
        {
            Discount = "Giảm giá", DiscountTitle = "Áp dụng giảm giá", DiscountReason = "Lý do",
            ApplyLabel = "Áp dụng",
            ReasonGuestUnhappy = "Khách không hài lòng", ReasonComplimentary = "Nhà hàng tặng",
            ReasonStaffDiscount = "Giảm giá cho nhân viên", ReasonPromo = "Khuyến mãi",
            ReasonCashierError = "Lỗi thu ngân", Cancel = "Hủy",
        },
        ["it"] = new PosSaleTexts
        {
            Discount = "Sconto", DiscountTitle = "Applica sconto", DiscountReason = "Motivo",
            ApplyLabel = "Applica",
            ReasonGuestUnhappy = "Ospite insoddisfatto", ReasonComplimentary = "Omaggio locale",
            ReasonStaffDiscount = "Sconto staff", ReasonCashierError = "Errore cassiere", Cancel = "Annulla",
        },
        ["mt"] = new PosSaleTexts
        {
            Discount = "Skont", DiscountTitle = "Applika skont", DiscountReason = "Raġuni",
            ApplyLabel = "Applika",
            ReasonGuestUnhappy = "Mistieden mhux kuntent", ReasonComplimentary = "Kumplimentari",
            ReasonStaffDiscount = "Skont tal-istaff", ReasonPromo = "Promozzjoni",
            ReasonCashierError = "Żball tal-kaxxier", Cancel = "Ikkanċella",
        },
        ["no"] = new PosSaleTexts
        {
            Discount = "Rabatt", DiscountTitle = "Bruk rabatt", DiscountReason = "Årsak", ApplyLabel = "Bruk",
            ReasonGuestUnhappy = "Gjest misfornøyd", ReasonComplimentary = "Stedet spanderer",
            ReasonStaffDiscount = "Ansattrabatt", ReasonPromo = "Kampanje",
            ReasonCashierError = "Kassererfeil", Cancel = "Avbryt",
        },
        ["ms"] = new PosSaleTexts
        {
            Discount = "Diskaun", DiscountTitle = "Gunakan diskaun", DiscountReason = "Sebab",
            ApplyLabel = "Guna",
            ReasonGuestUnhappy = "Tetamu tidak berpuas hati", ReasonComplimentary = "Kompimen tempat",
            ReasonStaffDiscount = "Diskaun kakitangan", ReasonPromo = "Promosi",
            ReasonCashierError = "Ralat juruwang", Cancel = "Batal",
        },
        ["sv"] = new PosSaleTexts
        {
            Discount = "Rabatt", DiscountTitle = "Tillämpa rabatt", DiscountReason = "Anledning",
            ApplyLabel = "Tillämpa",
            ReasonGuestUnhappy = "Gäst missnöjd", ReasonComplimentary = "Restaurangen bjuder",
            ReasonStaffDiscount = "Personalkort", ReasonPromo = "Kampanj",
            ReasonCashierError = "Kassa fel", Cancel = "Avbryt",
        },
        ["uz"] = new PosSaleTexts
        {
            Discount = "Chegirma", DiscountTitle = "Chegirma qoʻllash", DiscountReason = "Sabab",
            ApplyLabel = "Qoʻllash",
            ReasonGuestUnhappy = "Mehmon norozi", ReasonComplimentary = "Muassasa tomonidan",
            ReasonStaffDiscount = "Xodim chegirmasi", ReasonCashierError = "Kassir xatosi",
            Cancel = "Bekor qilish",
        },
        ["pl"] = new PosSaleTexts
        {
            Discount = "Zniżka", DiscountTitle = "Zastosuj zniżkę", DiscountReason = "Powód",
            ApplyLabel = "Zastosuj",
            ReasonGuestUnhappy = "Niezadowolony gość", ReasonComplimentary = "Na koszt lokalu",
            ReasonStaffDiscount = "Zniżka dla personelu", ReasonPromo = "Promocja",
            ReasonCashierError = "Błąd kasjera", Cancel = "Anuluj",
        },
        ["uk"] = new PosSaleTexts
        {
            Discount = "Знижка", DiscountTitle = "Застосувати знижку", DiscountReason = "Причина",
            ApplyLabel = "Застосувати",
            ReasonGuestUnhappy = "Гість незадоволений", ReasonComplimentary = "Безкоштовно від закладу",
            ReasonStaffDiscount = "Знижка для персоналу", ReasonPromo = "Промо",
            ReasonCashierError = "Помилка касира", Cancel = "Скасувати",
        },
        ["fa"] = new PosSaleTexts
        {
            Discount = "تخفیف", DiscountTitle = "اعمال تخفیف", DiscountReason = "دلیل", ApplyLabel = "اعمال",
            ReasonGuestUnhappy = "مهمان ناراضی", ReasonComplimentary = "هدیه مکان",
            ReasonStaffDiscount = "تخفیف کارکنان", ReasonPromo = "تبلیغاتی",
            ReasonCashierError = "خطای صندوقدار", Cancel = "لغو",
        },
        ["he"] = new PosSaleTexts
        {
            Discount = "הנחה", DiscountTitle = "החל הנחה", DiscountReason = "סיבה", ApplyLabel = "החל",
            ReasonGuestUnhappy = "האורח לא מרוצה", ReasonComplimentary = "פיצוי מקום",
            ReasonStaffDiscount = "הנחת צוות", ReasonPromo = "קידום",
            ReasonCashierError = "שגיאת קופאי", Cancel = "בטל",
        },
        ["az"] = new PosSaleTexts
        {
            Discount = "Endirim", DiscountTitle = "Endirim tətbiq et", DiscountReason = "Səbəb",
            ApplyLabel = "Tətbiq et",
            ReasonGuestUnhappy = "Qonaq narazıdır", ReasonComplimentary = "Məkan hədiyyəsi",
            ReasonStaffDiscount = "İşçi endirimi", ReasonCashierError = "Kassir səhvi",
            Cancel = "Ləğv et",
        },
        ["kk"] = new PosSaleTexts
        {
            Discount = "Жеңілдік", DiscountTitle = "Жеңілдікті қолдану", DiscountReason = "Себеп",
            ApplyLabel = "Қолдану",
            ReasonGuestUnhappy = "Қонақ риза емес", ReasonComplimentary = "Мекеме сыйлығы",
            ReasonStaffDiscount = "Қызметкерлерге жеңілдік", ReasonPromo = "Промо",
            ReasonCashierError = "Кассир қатесі", Cancel = "Болдырмау",
        },
        ["sr"] = new PosSaleTexts
        {
            Discount = "Popust", DiscountTitle = "Primeni popust", DiscountReason = "Razlog",
            ApplyLabel = "Primeni",
            ReasonGuestUnhappy = "Gost nezadovoljan", ReasonComplimentary = "Kompliment od objekta",
            ReasonStaffDiscount = "Popust za osoblje", ReasonCashierError = "Greška kasira",
            Cancel = "Otkaži",
        },
        ["mk"] = new PosSaleTexts
        {
            Discount = "Попуст", DiscountTitle = "Примени попуст", DiscountReason = "Причина",
            ApplyLabel = "Примени",
            ReasonGuestUnhappy = "Гостин незадоволен", ReasonComplimentary = "Комплимент од локалот",
            ReasonStaffDiscount = "Попуст за персонал", ReasonPromo = "Промо",
            ReasonCashierError = "Грешка на касиерот", Cancel = "Откажи",
        },
        ["bg"] = new PosSaleTexts
        {
            Discount = "Отстъпка", DiscountTitle = "Прилагане на отстъпка", DiscountReason = "Причина",
            ApplyLabel = "Приложи",
            ReasonGuestUnhappy = "Недоволен гост", ReasonComplimentary = "Комплимент от заведението",
            ReasonStaffDiscount = "Отстъпка за персонала", ReasonPromo = "Промоция",
            ReasonCashierError = "Грешка на касиера", Cancel = "Отмени",
        },
        ["ro"] = new PosSaleTexts
        {
            Discount = "Reducere", DiscountTitle = "Aplică reducere", DiscountReason = "Motiv",
            ApplyLabel = "Aplică",
            ReasonGuestUnhappy = "Oaspete nemulțumit", ReasonComplimentary = "Compliment din partea localului",
            ReasonStaffDiscount = "Reducere personal", ReasonPromo = "Promoție",
            ReasonCashierError = "Eroare casier", Cancel = "Anulează",
        },
        ["el"] = new PosSaleTexts
        {
            Discount = "Έκπτωση", DiscountTitle = "Εφαρμογή έκπτωσης", DiscountReason = "Λόγος",
            ApplyLabel = "Εφαρμογή",
            ReasonGuestUnhappy = "Ανικανοποίητος πελάτης", ReasonComplimentary = "Δωρεάν από το κατάστημα",
            ReasonStaffDiscount = "Έκπτωση προσωπικού", ReasonPromo = "Προσφορά",
            ReasonCashierError = "Σφάλμα ταμία", Cancel = "Ακύρωση",
        },
        ["nl"] = new PosSaleTexts
        {
            Discount = "Korting", DiscountTitle = "Korting toepassen", DiscountReason = "Reden",
            ApplyLabel = "Toepassen",
            ReasonGuestUnhappy = "Gast ontevreden", ReasonComplimentary = "Gratis van de zaak",
            ReasonStaffDiscount = "Personeelskorting", ReasonPromo = "Promotie",
            ReasonCashierError = "Kassierfout", Cancel = "Annuleren",
        },
        ["da"] = new PosSaleTexts
        {
            Discount = "Rabat", DiscountTitle = "Anvend rabat", DiscountReason = "Årsag",
            ApplyLabel = "Anvend",
            ReasonGuestUnhappy = "Gæst utilfreds", ReasonComplimentary = "Gratis fra stedet",
            ReasonStaffDiscount = "Personalrabat", ReasonCashierError = "Kassefejl",
            Cancel = "Annuller",
        },
        ["fi"] = new PosSaleTexts
        {
            Discount = "Alennus", DiscountTitle = "Käytä alennus", DiscountReason = "Syy",
            ApplyLabel = "Käytä",
            ReasonGuestUnhappy = "Asiakas tyytymätön", ReasonComplimentary = "Talon tarjoama",
            ReasonStaffDiscount = "Henkilökunta-alennus", ReasonPromo = "Kampanja",
            ReasonCashierError = "Kassavirhe", Cancel = "Peruuta",
        },
        ["cs"] = new PosSaleTexts
        {
            Discount = "Sleva", DiscountTitle = "Použít slevu", DiscountReason = "Důvod",
            ApplyLabel = "Použít",
            ReasonGuestUnhappy = "Host nespokojen", ReasonComplimentary = "Podniková kompenzace",
            ReasonStaffDiscount = "Sleva pro zaměstnance", ReasonCashierError = "Chyba pokladníka",
            Cancel = "Zrušit",
        },
        ["hu"] = new PosSaleTexts
        {
            Discount = "Kedvezmény", DiscountTitle = "Kedvezmény alkalmazása", DiscountReason = "Ok",
            ApplyLabel = "Alkalmaz",
            ReasonGuestUnhappy = "Vendég elégedetlen", ReasonComplimentary = "Helyszíni ajándék",
            ReasonStaffDiscount = "Dolgozói kedvezmény", ReasonPromo = "Promóció",
            ReasonCashierError = "Pénztárosi hiba", Cancel = "Mégse",
        },
        ["hr"] = new PosSaleTexts
        {
            Discount = "Popust", DiscountTitle = "Primijeni popust", DiscountReason = "Razlog",
            ApplyLabel = "Primijeni",
            ReasonGuestUnhappy = "Gost nezadovoljan", ReasonComplimentary = "Kompliment od objekta",
            ReasonStaffDiscount = "Popust za osoblje", ReasonPromo = "Promocija",
            ReasonCashierError = "Greška blagajnika", Cancel = "Otkaži",
        },
        ["lt"] = new PosSaleTexts
        {
            Discount = "Nuolaida", DiscountTitle = "Taikyti nuolaidą", DiscountReason = "Priežastis",
            ApplyLabel = "Taikyti",
            ReasonGuestUnhappy = "Nepatenkintas svečias", ReasonComplimentary = "Įstaigos dovana",
            ReasonStaffDiscount = "Darbuotojo nuolaida", ReasonPromo = "Akcija",
            ReasonCashierError = "Kasos klaida", Cancel = "Atšaukti",
        },
        ["th"] = new PosSaleTexts
        {
            Discount = "ส่วนลด", DiscountTitle = "ใช้ส่วนลด", DiscountReason = "เหตุผล", ApplyLabel = "ใช้",
            ReasonGuestUnhappy = "ลูกค้าไม่พอใจ", ReasonComplimentary = "สถานที่ให้ฟรี",
            ReasonStaffDiscount = "ส่วนลดพนักงาน", ReasonPromo = "โปรโมชั่น",
            ReasonCashierError = "ข้อผิดพลาดของแคชเชียร์", Cancel = "ยกเลิก",
        },
    };

    /// <summary>Dictionary for the active locale; an unknown tag falls back to its base
    /// language ("pt-BR" → "pt"), then to English.</summary>
    public static PosSaleTexts ForLocale(string locale)
    {
        // Null becomes the empty string, and the tag is then trimmed and lower-cased with
        // invariant rules. For example, "  PT-br " becomes "pt-br". The dictionary compares keys
        // ordinally, so this lower-casing is the only thing that lets "RU" match the "ru" key.
        // Invariant casing keeps the result the same under any current culture. An empty or
        // whitespace-only tag becomes "", which matches no key, and it ends at En after the
        // base-language step.
        var key = (locale ?? "").Trim().ToLowerInvariant();
        // Exact match first. Every key is a bare two-letter tag, so this succeeds only for input
        // that is already just a language code, such as "ru" or "ZH" after normalization. Any tag
        // with a region or script part, such as "zh-cn", misses here and goes on to the
        // base-language step below.
        if (ByLocale.TryGetValue(key, out var texts))
        {
            // Returns the shared instance held in the dictionary, not a copy, so repeated calls
            // for the same locale yield the same object.
            return texts;
        }
        // Both '-' and '_' count as separators, so "pt-br" and "pt_br" both reduce to "pt", and
        // "zh-hant-tw" reduces to "zh". Split always returns at least one element, so [0] is
        // always present. A tag that starts with a separator, such as "-pt", yields "" and falls
        // through to En. A tag with no separator yields itself, and it repeats the lookup that
        // already missed.
        var baseTag = key.Split('-', '_')[0];
        // The out variable is reused for the second lookup. Worked examples: "pt-BR" becomes
        // "pt-br", misses, and its base "pt" hits, giving the Portuguese texts. "nb-NO" gives base
        // "nb", which is not a key because only "no" is present, so it returns En. Likewise any
        // unlisted language, such as "xx-YY", ends at En, so the method never returns null.
        return ByLocale.TryGetValue(baseTag, out texts) ? texts : En;
    }

    /// <summary>The supported locale tags.</summary>
    public static IReadOnlyCollection<string> Locales => ByLocale.Keys;
}
