/*
 * Holds the folio-settlement screen text as English init-only defaults on a sealed record, plus a
 * static table of per-language instances keyed by lowercase two-letter codes. ForLocale cuts a
 * caller's locale tag down to its first segment, maps a few alias codes, and returns the matching
 * shared instance or the English one. Each table entry is built with an object initializer over
 * the English defaults, so any property an entry leaves out reads as English. Strings that carry a
 * {name} or {amount} token are looked up first and then passed through Fill, which swaps the
 * braced token using an ordinal match. The table and the English instance are static and built
 * once, and every caller reads the same shared objects.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Hotel;

/// <summary>
/// Settle-tab (folio settlement) UI strings, resolved from the POS locale the same way
/// <see cref="PosReceiptTexts"/> is. Keeping this minimal text set as a plain immutable record
/// avoids standing up gettext localization for a handful of strings.
/// </summary>
public sealed record FolioSettleTexts
{
    /// <summary>
    /// Each initializer in this block is the English default. The En instance keeps all of them,
    /// and a table entry keeps any default it does not set. The title and the FolioClose button are
    /// separate properties, so a locale could word them differently, but every entry in the table
    /// gives both the same text. The properties are init-only, so a caller that needs a variant
    /// must build a copy with a with-expression, since the instance ForLocale returns is shared by
    /// all callers.
    /// </summary>
    public string FolioSettleTitle { get; init; } = "Close tab";
    /// <summary>
    /// This is the close-button text, kept apart from FolioSettleTitle even though both defaults
    /// match. Editing one default or one translation therefore leaves the other untouched.
    /// </summary>
    public string FolioClose { get; init; } = "Close tab";
    /// <summary>
    /// This is the folio balance label. Every table entry sets it, so no locale falls back to
    /// English here.
    /// </summary>
    public string FolioBalance { get; init; } = "Balance";
    /// <summary>
    /// This labels what was paid earlier on the folio. Like FolioBalance, every entry in the table
    /// provides its own text.
    /// </summary>
    public string FolioPaidAlready { get; init; } = "Paid earlier";
    /// <summary>
    /// This labels the cash amount taken in. It belongs to the same cash figures as Change and
    /// InsufficientCash below, which describe that received amount measured against the total.
    /// </summary>
    public string Received { get; init; } = "Cash received";
    /// <summary>
    /// This labels the change due back on cash. Every entry sets its own word for it, for example
    /// Wechselgeld in de and Сдача in ru.
    /// </summary>
    public string Change { get; init; } = "Change";
    /// <summary>
    /// This labels the exact-amount option. The translations vary a lot in length, from a single
    /// short word in hu to multi-word phrases elsewhere, so a layout holding this text cannot rely
    /// on the English width.
    /// </summary>
    public string ExactAmount { get; init; } = "Exact amount";
    /// <summary>
    /// This is the cash payment-method label. The sq entry does not set it, so ForLocale("sq")
    /// yields the English "Cash" here while its PayCard text is localized.
    /// </summary>
    public string PayCash { get; init; } = "Cash";
    /// <summary>
    /// This is the card payment-method label. The ro entry does not set it, so ForLocale("ro-RO")
    /// returns the ro instance, whose PayCard is still the English "Card" next to the localized
    /// cash label.
    /// </summary>
    public string PayCard { get; init; } = "Card";
    /// <summary>
    /// This is the progress text shown while saving. The default and every entry end in the single
    /// ellipsis character (…), not three periods, so code that measures or trims the text sees one
    /// character there.
    /// </summary>
    public string Saving { get; init; } = "Saving…";
    /// <summary>
    /// This message says a cash shift must be open before payment is taken. Every entry sets it.
    /// This record supplies only the wording; whether a shift is open is checked outside this type.
    /// </summary>
    public string ShiftRequired { get; init; } = "Open a cash shift to take payment";
    /// <summary>
    /// This message is for a received amount below the total. Only the text lives here: the
    /// comparison that decides when to show it is made elsewhere, and this record holds no amounts.
    /// </summary>
    public string InsufficientCash { get; init; } = "Received amount is less than the total";
    /// <summary>
    /// This confirms that the tab was closed. It is the success counterpart to FolioSettleError,
    /// FolioReceiptFailed and SavedOffline below, which each describe a different outcome of the
    /// same action.
    /// </summary>
    public string FolioSettled { get; init; } = "Tab closed";
    /// <summary>
    /// This is the general failure text for closing the tab. It differs from FolioReceiptFailed,
    /// whose wording also tells the user the tab is still open, so the two should stay separate
    /// strings when translating rather than sharing one message.
    /// </summary>
    public string FolioSettleError { get; init; } = "Failed to close the tab. Check the connection and try again.";
    /// <summary>
    /// This is the failure text for the receipt step. Unlike FolioSettleError, its wording states
    /// outright that the tab stays open, and every entry keeps that clause in its translation, so
    /// screens using it can rely on the message carrying that meaning in any locale.
    /// </summary>
    public string FolioReceiptFailed { get; init; } = "The receipt could not be recorded — the tab stays open. Check the connection and try again.";
    /// <summary>
    /// This notice says the action was stored locally for later sync. It is a third outcome beside
    /// the success text and the two failure texts above, and every entry sets it.
    /// </summary>
    public string SavedOffline { get; init; } = "Saved offline — will sync when back online";
    /// <summary>
    /// This is the Total label. The es, fr, id, mt, pt and ro entries do not set it, so for those
    /// locales this English default is what appears. For example, ForLocale("fr-CA") returns the fr
    /// instance, whose Total is still "Total".
    /// </summary>
    public string Total { get; init; } = "Total";
    /// <summary>Receipt-number label.</summary>
    public string ReceiptNumberLabel { get; init; } = "Receipt";
    /// <summary>
    /// This labels the action that moves on to the next guest. Every entry in the table sets it.
    /// </summary>
    public string NextGuest { get; init; } = "Next guest";

    /// <summary>Hotel receipt-stub badge, <c>{name}</c> the room number.</summary>
    public string FolioRoomBadge { get; init; } = "Room {name}";

    /// <summary>Note shown when the guest is still staying: the folio stays open, payment can happen now.</summary>
    public string FolioStayPayTitle { get; init; } = "Take payment on the folio";

    /// <summary>Action button for the stay-pay mode.</summary>
    public string FolioStayPay { get; init; } = "Take payment";

    /// <summary>Toast after a stay-pay — the folio stays open and check-out settles it later.</summary>
    public string FolioStayPaid { get; init; } = "Payment accepted — check-out will close the folio";

    /// <summary>Hint shown with the stay-pay note: check-out is the only closure.</summary>
    public string FolioStayHint { get; init; } = "The guest is still staying — the folio can only be closed by check-out. You can take the payment now: the folio stays open, and check-out closes it once the balance is zero.";

    /// <summary>Hint shown when the in-house status was not verifiable — only taking a payment is offered.</summary>
    public string FolioStayUnknownHint { get; init; } = "Could not check whether the guest is still in the room, so only taking a payment is offered. The folio can be closed after check-out.";

    /// <summary>Split-payment segment — cash + card on one screen.</summary>
    public string SplitPay { get; init; } = "Cash + card";
    /// <summary>
    /// This labels the cash share of a split payment. Only the el, es, ka, pt, ru and tr entries
    /// set the split, stay-pay and overpaid strings. Every other locale, including those with full
    /// translations of the basic strings such as de or it, shows these English defaults for that
    /// whole group.
    /// </summary>
    public string SplitCash { get; init; } = "Cash part";
    /// <summary>
    /// This labels the card share of a split payment and pairs with SplitCash. Following SplitHint,
    /// the card takes whatever remains after the cash part is entered. RoomChargeSlip, defined
    /// below, is set by even fewer entries: only ka and ru.
    /// </summary>
    public string SplitCard { get; init; } = "Card part";

    /// <summary>Hint on the split form: enter the cash part, the rest goes to the card.</summary>
    public string SplitHint { get; init; } = "Enter the cash part — the rest goes to the card.";

    /// <summary>Overpaid-bill warning. <c>{amount}</c> is the refundable overpayment.</summary>
    public string OverpaidTitle { get; init; } = "Overpayment on the bill: {amount}";

    /// <summary>Overpaid hint while the guest is still staying — hands the return to check-out.</summary>
    public string OverpaidStayHint { get; init; } = "The guest has paid more than has been charged. No payment is needed now: the unused advance is returned after check-out — check the guest out, then open this bill in the POS and refund the overpayment.";

    /// <summary>Overpaid hint after check-out — the return format is the cashier's choice.</summary>
    public string OverpaidRefundHint { get; init; } = "The guest has checked out. Choose how to return the money:";

    /// <summary>Room-charge slip caption: a marker for a slip to be signed.</summary>
    public string RoomChargeSlip { get; init; } = "Slip for signature";

    /// <summary>Picks the locale pair. Unknown or empty locales fall back to English.</summary>
    public static FolioSettleTexts ForLocale(string locale)
    {
        // Normalizes the tag in four steps. Null becomes empty, surrounding whitespace is dropped,
        // letters are lowercased with the invariant culture, and only the text before the first
        // '-' or '_' is kept. For example, " de-AT " gives "de", "pt_BR" gives "pt", and
        // "zh-Hant-TW" gives "zh". The invariant lowering matters because culture-sensitive
        // lowering under Turkish rules turns "ID" into "ıd", which misses the "id" key. Split
        // always returns at least one element, so [0] stays in range even for a blank tag.
        var segment = (locale ?? string.Empty).Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps codes the table does not key on to ones it does. nb (Norwegian Bokmål) goes to the
        // no entry, and the older ISO 639 codes iw and in go to he and id. Every other segment
        // passes through unchanged, so "nn-NO" becomes "nn", finds no entry, and ends up English.
        // A new alias only helps if its target is an actual key in ByLocale.
        var canonical = segment switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            var other => other,
        };

        // Returns the shared instance for the canonical code, falling back to En on a miss. Since
        // En is also stored under the en key, "en-GB" and an unmatched code such as "xx" hand back
        // the very same object. The lookup is ordinal, so it depends on the lowercasing above.
        // Traced example: "iw-IL" becomes "iw", which maps to "he" and returns the Hebrew entry.
        return ByLocale.TryGetValue(canonical, out var texts) ? texts : En;
    }

    /// <summary>Replaces a <c>{name}</c> token with the given value.</summary>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// This is the English instance holding every default. It must stay declared above ByLocale,
    /// because static field initializers run in textual order. If the table were built first, its
    /// en key would map to null, and ForLocale("en") would return null instead of text.
    /// </summary>
    private static readonly FolioSettleTexts En = new();

    /// <summary>
    /// This is the table of per-language instances, built once by the static initializer. Keys must
    /// be the lowercase forms ForLocale produces, because comparison is ordinal and a key written
    /// as "PT" could never be reached. Each new() starts from the English defaults and sets only
    /// the properties listed. The {name} token in each FolioRoomBadge stays as the exact ASCII
    /// braces and word, because Fill matches it ordinally; a translated or re-spaced token would
    /// pass through unreplaced. The he Total escapes a double quote inside its abbreviation.
    /// </summary>
    private static readonly Dictionary<string, FolioSettleTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new()
        {
            FolioSettleTitle = "أغلق علامة التبويب",
            FolioClose = "أغلق علامة التبويب",
            FolioBalance = "الرصيد",
            FolioPaidAlready = "مدفوع سابقاً",
            Received = "تم استلام النقد",
            Change = "الباقي",
            ExactAmount = "المبلغ المحدد",
            PayCash = "نقداً",
            PayCard = "بطاقة",
            Saving = "جارٍ الحفظ…",
            ShiftRequired = "افتح نوبة نقدية لقبول الدفع",
            InsufficientCash = "المبلغ المستلم أقل من الإجمالي",
            FolioSettled = "تم إغلاق علامة التبويب",
            FolioSettleError = "فشل في إغلاق علامة التبويب. تحقق من الاتصال وحاول مرة أخرى.",
            FolioReceiptFailed = "تعذّر تسجيل الإيصال — يبقى الحساب مفتوحًا. تحقق من الاتصال وحاول مرة أخرى.",
            SavedOffline = "تم الحفظ دون اتصال — سيتم المزامنة عند العودة للاتصال",
            Total = "الإجمالي",
            ReceiptNumberLabel = "إيصال",
            NextGuest = "الضيف التالي",
            FolioRoomBadge = "الغرفة {name}",
        },
        ["az"] = new()
        {
            FolioSettleTitle = "Tabı bağla",
            FolioClose = "Tabı bağla",
            FolioBalance = "Balans",
            FolioPaidAlready = "Əvvəlcədən ödənilib",
            Received = "Nağd qəbul edildi",
            Change = "Qalıq",
            ExactAmount = "Dəqiq məbləğ",
            PayCash = "Nağd",
            PayCard = "Kart",
            Saving = "Yadda saxlanılır…",
            ShiftRequired = "Ödəniş qəbul etmək üçün nağd növbəni açın",
            InsufficientCash = "Qəbul edilən məbləğ ümumi məbləğdən azdır",
            FolioSettled = "Tab bağlandı",
            FolioSettleError = "Tabı bağlamaq alınmadı. Bağlantını yoxlayın və yenidən cəhd edin.",
            FolioReceiptFailed = "Qəbz qeydə alınmadı — hesab açıq qalır. Bağlantını yoxlayıb yenidən cəhd edin.",
            SavedOffline = "Oflayn saxlanıldı — onlayn olduqda sinxronizasiya ediləcək",
            Total = "Cəm",
            ReceiptNumberLabel = "Qəbz",
            NextGuest = "Növbəti qonaq",
            FolioRoomBadge = "Otaq {name}",
        },
        ["bg"] = new()
        {
            FolioSettleTitle = "Затвори таб",
            FolioClose = "Затвори таб",
            FolioBalance = "Баланс",
            FolioPaidAlready = "Платено по-рано",
            Received = "Получени пари",
            Change = "Ресто",
            ExactAmount = "Точна сума",
            PayCash = "В брой",
            PayCard = "Карта",
            Saving = "Запазване…",
            ShiftRequired = "Отворете касова смяна, за да приемете плащане",
            InsufficientCash = "Получената сума е по-малка от общата",
            FolioSettled = "Табът е затворен",
            FolioSettleError = "Неуспешно затваряне на таба. Проверете връзката и опитайте отново.",
            FolioReceiptFailed = "Касовата бележка не беше записана — сметката остава отворена. Проверете връзката и опитайте отново.",
            SavedOffline = "Запазено офлайн — ще се синхронизира, когато се върне онлайн",
            Total = "Общо",
            ReceiptNumberLabel = "Касова бележка",
            NextGuest = "Следващ гост",
            FolioRoomBadge = "Стая {name}",
        },
        ["bn"] = new()
        {
            FolioSettleTitle = "ট্যাব বন্ধ করুন",
            FolioClose = "ট্যাব বন্ধ করুন",
            FolioBalance = "ব্যালেন্স",
            FolioPaidAlready = "আগে পরিশোধিত",
            Received = "নগদ প্রাপ্ত",
            Change = "বদল",
            ExactAmount = "সঠিক পরিমাণ",
            PayCash = "নগদ",
            PayCard = "কার্ড",
            Saving = "সংরক্ষণ হচ্ছে…",
            ShiftRequired = "পেমেন্ট নিতে ক্যাশ শিফট খুলুন",
            InsufficientCash = "প্রাপ্ত পরিমাণ মোটের চেয়ে কম",
            FolioSettled = "ট্যাব বন্ধ হয়েছে",
            FolioSettleError = "ট্যাব বন্ধ করতে ব্যর্থ। সংযোগ পরীক্ষা করুন এবং আবার চেষ্টা করুন।",
            FolioReceiptFailed = "রসিদ রেকর্ড করা যায়নি — বিল খোলা থাকছে। সংযোগ পরীক্ষা করে আবার চেষ্টা করুন।",
            SavedOffline = "অফলাইনে সংরক্ষিত — অনলাইনে ফিরে এলে সিঙ্ক হবে",
            Total = "মোট",
            ReceiptNumberLabel = "রসিদ",
            NextGuest = "পরবর্তী অতিথি",
            FolioRoomBadge = "রুম {name}",
        },
        ["cs"] = new()
        {
            FolioSettleTitle = "Uzavřít záložku",
            FolioClose = "Uzavřít záložku",
            FolioBalance = "Zůstatek",
            FolioPaidAlready = "Zaplaceno dříve",
            Received = "Přijato v hotovosti",
            Change = "Vrátit",
            ExactAmount = "Přesná částka",
            PayCash = "Hotovost",
            PayCard = "Karta",
            Saving = "Ukládání…",
            ShiftRequired = "Otevřete pokladní směnu pro přijetí platby",
            InsufficientCash = "Přijatá částka je menší než celková",
            FolioSettled = "Záložka uzavřena",
            FolioSettleError = "Nepodařilo se uzavřít záložku. Zkontrolujte připojení a zkuste to znovu.",
            FolioReceiptFailed = "Účtenku se nepodařilo zaznamenat — účet zůstává otevřený. Zkontrolujte připojení a zkuste to znovu.",
            SavedOffline = "Uloženo offline — synchronizuje se po obnovení připojení",
            Total = "Celkem",
            ReceiptNumberLabel = "Účtenka",
            NextGuest = "Další host",
            FolioRoomBadge = "Pokoj {name}",
        },
        ["da"] = new()
        {
            FolioSettleTitle = "Luk fane",
            FolioClose = "Luk fane",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Betalt tidligere",
            Received = "Kontant modtaget",
            Change = "Byttepenge",
            ExactAmount = "Præcis beløb",
            PayCash = "Kontant",
            PayCard = "Kort",
            Saving = "Gemmer…",
            ShiftRequired = "Åbn et kontantskift for at modtage betaling",
            InsufficientCash = "Modtaget beløb er mindre end totalen",
            FolioSettled = "Fane lukket",
            FolioSettleError = "Kunne ikke lukke fanen. Tjek forbindelsen og prøv igen.",
            FolioReceiptFailed = "Kvitteringen kunne ikke registreres – regningen forbliver åben. Tjek forbindelsen og prøv igen.",
            SavedOffline = "Gemt offline — vil synkronisere, når online igen",
            Total = "Total",
            ReceiptNumberLabel = "Kvittering",
            NextGuest = "Næste gæst",
            FolioRoomBadge = "Værelse {name}",
        },
        ["de"] = new()
        {
            FolioSettleTitle = "Tab schließen",
            FolioClose = "Tab schließen",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Bereits bezahlt",
            Received = "Bargeld erhalten",
            Change = "Wechselgeld",
            ExactAmount = "Genauer Betrag",
            PayCash = "Bar",
            PayCard = "Karte",
            Saving = "Speichern…",
            ShiftRequired = "Öffnen Sie eine Kassenschicht, um Zahlungen anzunehmen",
            InsufficientCash = "Erhaltener Betrag ist geringer als der Gesamtbetrag",
            FolioSettled = "Tab geschlossen",
            FolioSettleError = "Fehler beim Schließen des Tabs. Verbindung überprüfen und erneut versuchen.",
            FolioReceiptFailed = "Der Beleg konnte nicht gespeichert werden – die Rechnung bleibt offen. Verbindung prüfen und erneut versuchen.",
            SavedOffline = "Offline gespeichert — wird synchronisiert, wenn wieder online",
            Total = "Gesamt",
            ReceiptNumberLabel = "Beleg",
            NextGuest = "Nächster Gast",
            FolioRoomBadge = "Zimmer {name}",
        },
        ["el"] = new()
        {
            FolioSettleTitle = "Κλείσιμο καρτέλας",
            FolioClose = "Κλείσιμο καρτέλας",
            FolioBalance = "Υπόλοιπο",
            FolioPaidAlready = "Πληρώθηκε νωρίτερα",
            Received = "Λήφθηκαν μετρητά",
            Change = "Ρέστα",
            ExactAmount = "Ακριβές ποσό",
            PayCash = "Μετρητά",
            PayCard = "Κάρτα",
            Saving = "Αποθήκευση…",
            ShiftRequired = "Ανοίξτε μια βάρδια ταμείου για να δεχτείτε πληρωμή",
            InsufficientCash = "Το ποσό που λήφθηκε είναι μικρότερο από το σύνολο",
            FolioSettled = "Η καρτέλα έκλεισε",
            FolioSettleError = "Αποτυχία κλεισίματος της καρτέλας. Ελέγξτε τη σύνδεση και δοκιμάστε ξανά.",
            FolioReceiptFailed = "Η απόδειξη δεν καταχωρήθηκε — ο λογαριασμός παραμένει ανοιχτός. Ελέγξτε τη σύνδεση και δοκιμάστε ξανά.",
            SavedOffline = "Αποθηκεύτηκε εκτός σύνδεσης — θα συγχρονιστεί όταν επανέλθει η σύνδεση",
            Total = "Σύνολο",
            ReceiptNumberLabel = "Απόδειξη",
            NextGuest = "Επόμενος πελάτης",
            FolioRoomBadge = "Δωμάτιο {name}",
            FolioStayPayTitle = "Είσπραξη πληρωμής στο φολιό",
            FolioStayPay = "Είσπραξη πληρωμής",
            FolioStayPaid = "Η πληρωμή έγινε δεκτή — η αναχώρηση θα κλείσει το φολιό",
            FolioStayHint = "Ο επισκέπτης διαμένει ακόμη — το φολιό κλείνει μόνο με την αναχώρηση. Μπορείτε να εισπράξετε τώρα: το φολιό μένει ανοιχτό και η αναχώρηση το κλείνει όταν το υπόλοιπο είναι μηδέν.",
            FolioStayUnknownHint = "Δεν ήταν δυνατό να ελεγχθεί αν ο επισκέπτης βρίσκεται ακόμη στο δωμάτιο, γι’ αυτό προσφέρεται μόνο είσπραξη. Το φολιό κλείνει μετά την αναχώρηση.",
            SplitPay = "Μετρητά + κάρτα",
            SplitCash = "Με μετρητά",
            SplitCard = "Με κάρτα",
            SplitHint = "Εισαγάγετε το ποσό σε μετρητά — το υπόλοιπο χρεώνεται στην κάρτα.",
            OverpaidTitle = "Υπερπληρωμή στον λογαριασμό: {amount}",
            OverpaidStayHint = "Ο επισκέπτης πλήρωσε περισσότερα από όσα χρεώθηκαν. Δεν χρειάζεται πληρωμή τώρα: η αχρησιμοποίητη προκαταβολή επιστρέφεται μετά την αναχώρηση — κάντε την αναχώρηση, μετά ανοίξτε αυτόν τον λογαριασμό στο ταμείο και επιστρέψτε την υπερπληρωμή.",
            OverpaidRefundHint = "Ο επισκέπτης αναχώρησε. Επιλέξτε πώς θα επιστραφούν τα χρήματα:",
        },
        ["es"] = new()
        {
            FolioSettleTitle = "Cerrar pestaña",
            FolioClose = "Cerrar pestaña",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Pagado anteriormente",
            Received = "Efectivo recibido",
            Change = "Cambio",
            ExactAmount = "Monto exacto",
            PayCash = "Efectivo",
            PayCard = "Tarjeta",
            Saving = "Guardando…",
            ShiftRequired = "Abra un turno de caja para aceptar pagos",
            InsufficientCash = "El monto recibido es menor que el total",
            FolioSettled = "Pestaña cerrada",
            FolioSettleError = "Error al cerrar la pestaña. Verifique la conexión e intente de nuevo.",
            FolioReceiptFailed = "No se pudo registrar el recibo: la cuenta sigue abierta. Compruebe la conexión e inténtelo de nuevo.",
            SavedOffline = "Guardado sin conexión — se sincronizará cuando vuelva la conexión",
            ReceiptNumberLabel = "Recibo",
            NextGuest = "Próximo cliente",
            FolioRoomBadge = "Habitación {name}",
            FolioStayPayTitle = "Recibir pago en la cuenta",
            FolioStayPay = "Recibir pago",
            FolioStayPaid = "Pago aceptado — la salida cerrará la cuenta",
            FolioStayHint = "El huésped sigue alojado — la cuenta solo se cierra al registrar la salida. Puedes recibir el pago ahora: la cuenta queda abierta y se cierra al registrar la salida cuando el saldo sea cero.",
            FolioStayUnknownHint = "No se pudo comprobar si el huésped sigue en la habitación, por lo que solo se permite recibir pagos. La cuenta se puede cerrar después de la salida.",
            SplitPay = "Efectivo + tarjeta",
            SplitCash = "En efectivo",
            SplitCard = "Con tarjeta",
            SplitHint = "Ingresa la parte en efectivo — el resto se cobra con tarjeta.",
            OverpaidTitle = "Pago en exceso en la cuenta: {amount}",
            OverpaidStayHint = "El huésped pagó más de lo cargado. No hace falta cobrar ahora: el anticipo no usado se devuelve después del check-out — haga el check-out, luego abra esta cuenta en la caja y devuelva el exceso.",
            OverpaidRefundHint = "El huésped ya hizo el check-out. Elija cómo devolver el dinero:",
        },
        ["fa"] = new()
        {
            FolioSettleTitle = "بستن برگه",
            FolioClose = "بستن برگه",
            FolioBalance = "تراز",
            FolioPaidAlready = "قبلاً پرداخت شده",
            Received = "نقدی دریافت شد",
            Change = "باقیمانده",
            ExactAmount = "مبلغ دقیق",
            PayCash = "نقدی",
            PayCard = "کارت",
            Saving = "در حال ذخیره…",
            ShiftRequired = "برای دریافت پرداخت، شیفت نقدی را باز کنید",
            InsufficientCash = "مبلغ دریافت شده کمتر از کل است",
            FolioSettled = "برگه بسته شد",
            FolioSettleError = "بستن برگه ناموفق بود. اتصال را بررسی کرده و دوباره تلاش کنید.",
            FolioReceiptFailed = "رسید ثبت نشد — حساب باز می‌ماند. اتصال را بررسی کنید و دوباره تلاش کنید.",
            SavedOffline = "آفلاین ذخیره شد — با بازگشت آنلاین همگام‌سازی خواهد شد",
            Total = "جمع کل",
            ReceiptNumberLabel = "رسید",
            NextGuest = "مهمان بعدی",
            FolioRoomBadge = "اتاق {name}",
        },
        ["fi"] = new()
        {
            FolioSettleTitle = "Sulje välilehti",
            FolioClose = "Sulje välilehti",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Maksettu aiemmin",
            Received = "Käteinen vastaanotettu",
            Change = "Vaihtoraha",
            ExactAmount = "Tarkka summa",
            PayCash = "Käteinen",
            PayCard = "Kortti",
            Saving = "Tallennetaan…",
            ShiftRequired = "Avaa kassavuoro ottaaksesi maksun",
            InsufficientCash = "Vastaanotettu summa on pienempi kuin kokonaissumma",
            FolioSettled = "Välilehti suljettu",
            FolioSettleError = "Välilehden sulkeminen epäonnistui. Tarkista yhteys ja yritä uudelleen.",
            FolioReceiptFailed = "Kuittia ei voitu tallentaa – lasku pysyy avoimena. Tarkista yhteys ja yritä uudelleen.",
            SavedOffline = "Tallennettu offline — synkronoidaan, kun online-yhteys palaa",
            Total = "Yhteensä",
            ReceiptNumberLabel = "Kuitti",
            NextGuest = "Seuraava asiakas",
            FolioRoomBadge = "Huone {name}",
        },
        ["fr"] = new()
        {
            FolioSettleTitle = "Fermer l'onglet",
            FolioClose = "Fermer l'onglet",
            FolioBalance = "Solde",
            FolioPaidAlready = "Déjà payé",
            Received = "Espèces reçues",
            Change = "Monnaie",
            ExactAmount = "Montant exact",
            PayCash = "Espèces",
            PayCard = "Carte",
            Saving = "Enregistrement…",
            ShiftRequired = "Ouvrez un service de caisse pour accepter le paiement",
            InsufficientCash = "Le montant reçu est inférieur au total",
            FolioSettled = "Onglet fermé",
            FolioSettleError = "Échec de la fermeture de l'onglet. Vérifiez la connexion et réessayez.",
            FolioReceiptFailed = "Le reçu n’a pas pu être enregistré — la note reste ouverte. Vérifiez la connexion et réessayez.",
            SavedOffline = "Enregistré hors ligne — se synchronisera une fois en ligne",
            ReceiptNumberLabel = "Reçu",
            NextGuest = "Prochain client",
            FolioRoomBadge = "Chambre {name}",
        },
        ["he"] = new()
        {
            FolioSettleTitle = "סגור לשונית",
            FolioClose = "סגור לשונית",
            FolioBalance = "יתרה",
            FolioPaidAlready = "שולם קודם",
            Received = "מזומן התקבל",
            Change = "עודף",
            ExactAmount = "סכום מדויק",
            PayCash = "מזומן",
            PayCard = "כרטיס",
            Saving = "שומר…",
            ShiftRequired = "פתח משמרת מזומן כדי לקבל תשלום",
            InsufficientCash = "הסכום שהתקבל נמוך מהסכום הכולל",
            FolioSettled = "לשונית נסגרה",
            FolioSettleError = "נכשל בסגירת הלשונית. בדוק את החיבור ונסה שוב.",
            FolioReceiptFailed = "הקבלה לא נרשמה — החשבון נשאר פתוח. בדקו את החיבור ונסו שוב.",
            SavedOffline = "נשמר לא מקוון — יסונכרן כשיחזור החיבור",
            Total = "סה\"כ",
            ReceiptNumberLabel = "קבלה",
            NextGuest = "אורח הבא",
            FolioRoomBadge = "חדר {name}",
        },
        ["hi"] = new()
        {
            FolioSettleTitle = "टैब बंद करें",
            FolioClose = "टैब बंद करें",
            FolioBalance = "बैलेंस",
            FolioPaidAlready = "पहले से भुगतान किया गया",
            Received = "नकद प्राप्त",
            Change = "बदलाव",
            ExactAmount = "सटीक राशि",
            PayCash = "नकद",
            PayCard = "कार्ड",
            Saving = "सहेज रहा है…",
            ShiftRequired = "भुगतान लेने के लिए कैश शिफ्ट खोलें",
            InsufficientCash = "प्राप्त राशि कुल से कम है",
            FolioSettled = "टैब बंद",
            FolioSettleError = "टैब बंद करने में विफल। कनेक्शन जांचें और पुनः प्रयास करें।",
            FolioReceiptFailed = "रसीद दर्ज नहीं हो सकी — खाता खुला रहता है। कनेक्शन जाँचें और फिर से प्रयास करें।",
            SavedOffline = "ऑफलाइन सहेजा गया — ऑनलाइन होने पर सिंक होगा",
            Total = "कुल",
            ReceiptNumberLabel = "रसीद",
            NextGuest = "अगला अतिथि",
            FolioRoomBadge = "कमरा {name}",
        },
        ["hr"] = new()
        {
            FolioSettleTitle = "Zatvori karticu",
            FolioClose = "Zatvori karticu",
            FolioBalance = "Stanje",
            FolioPaidAlready = "Plaćeno ranije",
            Received = "Primljeno gotovine",
            Change = "Povrat",
            ExactAmount = "Točan iznos",
            PayCash = "Gotovina",
            PayCard = "Kartica",
            Saving = "Spremanje…",
            ShiftRequired = "Otvorite smjenu blagajne za primanje plaćanja",
            InsufficientCash = "Primljeni iznos je manji od ukupnog",
            FolioSettled = "Kartica zatvorena",
            FolioSettleError = "Neuspjelo zatvaranje kartice. Provjerite vezu i pokušajte ponovno.",
            FolioReceiptFailed = "Račun nije bilo moguće evidentirati — račun ostaje otvoren. Provjerite vezu i pokušajte ponovno.",
            SavedOffline = "Spremljeno izvan mreže — sinkronizirat će se kad se vrati online",
            Total = "Ukupno",
            ReceiptNumberLabel = "Račun",
            NextGuest = "Sljedeći gost",
            FolioRoomBadge = "Soba {name}",
        },
        ["hu"] = new()
        {
            FolioSettleTitle = "Fül lezárása",
            FolioClose = "Fül lezárása",
            FolioBalance = "Egyenleg",
            FolioPaidAlready = "Korábban fizetve",
            Received = "Készpénz átvéve",
            Change = "Visszajáró",
            ExactAmount = "Pontosan",
            PayCash = "Készpénz",
            PayCard = "Kártya",
            Saving = "Mentés…",
            ShiftRequired = "Nyisson meg egy pénztári műszakot a fizetéshez",
            InsufficientCash = "A kapott összeg kevesebb, mint a teljes összeg",
            FolioSettled = "Fül lezárva",
            FolioSettleError = "Nem sikerült lezárni a fület. Ellenőrizze a kapcsolatot, és próbálja újra.",
            FolioReceiptFailed = "A nyugtát nem sikerült rögzíteni – a számla nyitva marad. Ellenőrizze a kapcsolatot, és próbálja újra.",
            SavedOffline = "Offline mentve — szinkronizálódik, amikor visszatér online",
            Total = "Összesen",
            ReceiptNumberLabel = "Nyugta",
            NextGuest = "Következő vendég",
            FolioRoomBadge = "Szoba {name}",
        },
        ["hy"] = new()
        {
            FolioSettleTitle = "Փակել ներդիրը",
            FolioClose = "Փակել ներդիրը",
            FolioBalance = "Մնացորդ",
            FolioPaidAlready = "Վճարվել է ավելի վաղ",
            Received = "Ստացված կանխիկ",
            Change = "Մանրադրամ",
            ExactAmount = "Ճշգրիտ գումար",
            PayCash = "Կանխիկ",
            PayCard = "Քարտ",
            Saving = "Պահպանվում է…",
            ShiftRequired = "Վճարումը ընդունելու համար բացեք դրամարկղի հերթափոխ",
            InsufficientCash = "Ստացված գումարը պակաս է ընդհանուրից",
            FolioSettled = "Ներդիրը փակված է",
            FolioSettleError = "Չհաջողվեց փակել ներդիրը։ Ստուգեք կապը և կրկին փորձեք։",
            FolioReceiptFailed = "Կտրոնը չի գրանցվել — հաշիվը մնում է բաց: Ստուգեք կապը և փորձեք կրկին:",
            SavedOffline = "Պահպանված է անցանց — կհամաժամացվի առցանց վերադառնալիս",
            Total = "Ընդհանուր",
            ReceiptNumberLabel = "Հաշիվ",
            NextGuest = "Հաջորդ հյուր",
            FolioRoomBadge = "Սենյակ {name}",
        },
        ["id"] = new()
        {
            FolioSettleTitle = "Tutup tab",
            FolioClose = "Tutup tab",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Sudah dibayar",
            Received = "Tunai diterima",
            Change = "Kembalian",
            ExactAmount = "Jumlah tepat",
            PayCash = "Tunai",
            PayCard = "Kartu",
            Saving = "Menyimpan…",
            ShiftRequired = "Buka shift kas untuk menerima pembayaran",
            InsufficientCash = "Jumlah yang diterima kurang dari total",
            FolioSettled = "Tab ditutup",
            FolioSettleError = "Gagal menutup tab. Periksa koneksi dan coba lagi.",
            FolioReceiptFailed = "Struk tidak dapat dicatat — tagihan tetap terbuka. Periksa koneksi dan coba lagi.",
            SavedOffline = "Disimpan offline — akan disinkronkan saat kembali online",
            ReceiptNumberLabel = "Struk",
            NextGuest = "Tamu berikutnya",
            FolioRoomBadge = "Kamar {name}",
        },
        ["it"] = new()
        {
            FolioSettleTitle = "Chiudi scheda",
            FolioClose = "Chiudi scheda",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Pagato in precedenza",
            Received = "Contanti ricevuti",
            Change = "Resto",
            ExactAmount = "Importo esatto",
            PayCash = "Contanti",
            PayCard = "Carta",
            Saving = "Salvataggio…",
            ShiftRequired = "Apri un turno cassa per accettare pagamenti",
            InsufficientCash = "L'importo ricevuto è inferiore al totale",
            FolioSettled = "Scheda chiusa",
            FolioSettleError = "Impossibile chiudere la scheda. Controlla la connessione e riprova.",
            FolioReceiptFailed = "Impossibile registrare lo scontrino: il conto resta aperto. Controlla la connessione e riprova.",
            SavedOffline = "Salvato offline — si sincronizzerà quando tornerà online",
            Total = "Totale",
            ReceiptNumberLabel = "Ricevuta",
            NextGuest = "Prossimo ospite",
            FolioRoomBadge = "Camera {name}",
        },
        ["ja"] = new()
        {
            FolioSettleTitle = "タブを閉じる",
            FolioClose = "タブを閉じる",
            FolioBalance = "残高",
            FolioPaidAlready = "既に支払済み",
            Received = "受け取った現金",
            Change = "お釣り",
            ExactAmount = "正確な金額",
            PayCash = "現金",
            PayCard = "カード",
            Saving = "保存中…",
            ShiftRequired = "支払いを受けるには現金シフトを開いてください",
            InsufficientCash = "受け取った金額が合計より少ない",
            FolioSettled = "タブが閉じられました",
            FolioSettleError = "タブの閉鎖に失敗しました。接続を確認して再試行してください。",
            FolioReceiptFailed = "レシートを記録できませんでした — 伝票は開いたままです。接続を確認してもう一度お試しください。",
            SavedOffline = "オフラインで保存 — オンラインに戻ったときに同期されます",
            Total = "合計",
            ReceiptNumberLabel = "領収書",
            NextGuest = "次のゲスト",
            FolioRoomBadge = "部屋 {name}",
        },
        ["ka"] = new()
        {
            FolioSettleTitle = "ანგარიშის დახურვა",
            FolioClose = "ანგარიშის დახურვა",
            FolioBalance = "ბალანსი",
            FolioPaidAlready = "ადრე გადახდილი",
            Received = "მიღებული თანხა",
            Change = "ხურდა",
            ExactAmount = "ზუსტი თანხა",
            PayCash = "ნაღდი ფული",
            PayCard = "ბარათი",
            Saving = "ინახება…",
            ShiftRequired = "გადახდის მისაღებად გახსენით სალაროს ცვლა",
            InsufficientCash = "მიღებული თანხა ნაკლებია შეკვეთის ჯამზე",
            FolioSettled = "ანგარიში დაიხურა",
            FolioSettleError = "ანგარიშის დახურვა ვერ მოხერხდა. შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
            FolioReceiptFailed = "ქვითარი არ ჩაიწერა — ანგარიში ღია რჩება. შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
            SavedOffline = "შენახულია ოფლაინ — გაიგზავნება კავშირის აღდგენისას",
            Total = "სულ",
            ReceiptNumberLabel = "ჩეკი",
            NextGuest = "შემდეგი სტუმარი",
            FolioRoomBadge = "ოთახი {name}",
            FolioStayPayTitle = "ანგარიშზე გადახდის მიღება",
            FolioStayPay = "გადახდის მიღება",
            FolioStayPaid = "გადახდა მიღებულია — ანგარიშს გაწერა დახურავს",
            FolioStayHint = "სტუმარი ჯერ კიდევ ცხოვრობს — ანგარიშის დახურვა მხოლოდ გაწერით შეიძლება. გადახდის მიღება ახლავე შეგიძლიათ: ანგარიში ღია დარჩება და გაწერა მას ნულოვანი ნაშთისას დახურავს.",
            FolioStayUnknownHint = "ვერ შემოწმდა, ცხოვრობს თუ არა სტუმარი ოთახში, ამიტომ ხელმისაწვდომია მხოლოდ გადახდის მიღება. ანგარიშის დახურვა გაწერის შემდეგ შეიძლება.",
            SplitPay = "ნაღდი + ბარათი",
            SplitCash = "ნაღდით",
            SplitCard = "ბარათით",
            SplitHint = "შეიყვანეთ ნაღდი ნაწილი — დანარჩენი ბარათით გადაიხდება.",
            OverpaidTitle = "ზედმეტი გადახდა ანგარიშზე: {amount}",
            OverpaidStayHint = "სტუმარმა დარიცხულზე მეტი გადაიხადა. გადახდის მიღება არ არის საჭირო: გამოუყენებელი ავანსი ბრუნდება გასვლის შემდეგ — გააფორმეთ გასვლა, შემდეგ გახსენით ეს ანგარიში სალაროში და დააბრუნეთ ზედმეტი თანხა.",
            OverpaidRefundHint = "სტუმარი გავიდა. აირჩიეთ, როგორ დააბრუნოთ თანხა:",
            RoomChargeSlip = "ფურცელი ხელმოწერისთვის",
        },
        ["kk"] = new()
        {
            FolioSettleTitle = "Қойынды жабу",
            FolioClose = "Қойынды жабу",
            FolioBalance = "Баланс",
            FolioPaidAlready = "Бұрын төленген",
            Received = "Қолма-қол алынды",
            Change = "Қайтарым",
            ExactAmount = "Дәл сома",
            PayCash = "Қолма-қол",
            PayCard = "Карта",
            Saving = "Сақталуда…",
            ShiftRequired = "Төлем алу үшін қолма-қол ауысымды ашыңыз",
            InsufficientCash = "Алынған сома жалпы сомадан аз",
            FolioSettled = "Қойынды жабылды",
            FolioSettleError = "Қойынды жабу сәтсіз аяқталды. Байланысты тексеріп, қайтадан көріңіз.",
            FolioReceiptFailed = "Чек жазылмады — шот ашық күйінде қалады. Байланысты тексеріп, қайталап көріңіз.",
            SavedOffline = "Офлайн сақталды — желіге қосылғанда синхрондалады",
            Total = "Жиынтық",
            ReceiptNumberLabel = "Чек",
            NextGuest = "Келесі қонақ",
            FolioRoomBadge = "Бөлме {name}",
        },
        ["ko"] = new()
        {
            FolioSettleTitle = "탭 닫기",
            FolioClose = "탭 닫기",
            FolioBalance = "잔액",
            FolioPaidAlready = "이미 결제됨",
            Received = "현금 수령",
            Change = "잔돈",
            ExactAmount = "정확한 금액",
            PayCash = "현금",
            PayCard = "카드",
            Saving = "저장 중…",
            ShiftRequired = "결제를 받으려면 현금 교대를 시작하세요",
            InsufficientCash = "받은 금액이 총액보다 적습니다",
            FolioSettled = "탭 닫힘",
            FolioSettleError = "탭을 닫지 못했습니다. 연결을 확인하고 다시 시도하세요.",
            FolioReceiptFailed = "영수증을 기록하지 못했습니다 — 계산서는 열린 상태로 유지됩니다. 연결을 확인하고 다시 시도하세요.",
            SavedOffline = "오프라인으로 저장됨 — 온라인으로 돌아오면 동기화됩니다",
            Total = "합계",
            ReceiptNumberLabel = "영수증",
            NextGuest = "다음 손님",
            FolioRoomBadge = "객실 {name}",
        },
        ["lt"] = new()
        {
            FolioSettleTitle = "Uždaryti skirtuką",
            FolioClose = "Uždaryti skirtuką",
            FolioBalance = "Balansas",
            FolioPaidAlready = "Apmokėta anksčiau",
            Received = "Gauta grynais",
            Change = "Grąža",
            ExactAmount = "Tiksli suma",
            PayCash = "Grynais",
            PayCard = "Kortele",
            Saving = "Išsaugoma…",
            ShiftRequired = "Atidarykite grynųjų pinigų pamainą, kad priimtumėte mokėjimą",
            InsufficientCash = "Gauta suma mažesnė nei bendra suma",
            FolioSettled = "Skirtukas uždarytas",
            FolioSettleError = "Nepavyko uždaryti skirtuko. Patikrinkite ryšį ir bandykite dar kartą.",
            FolioReceiptFailed = "Kvito įrašyti nepavyko — sąskaita lieka atidaryta. Patikrinkite ryšį ir bandykite dar kartą.",
            SavedOffline = "Išsaugota neprisijungus — bus sinchronizuota, kai prisijungsite",
            Total = "Viso",
            ReceiptNumberLabel = "Kvitas",
            NextGuest = "Kitas svečias",
            FolioRoomBadge = "Kambarys {name}",
        },
        ["mk"] = new()
        {
            FolioSettleTitle = "Затвори таб",
            FolioClose = "Затвори таб",
            FolioBalance = "Биланс",
            FolioPaidAlready = "Платено претходно",
            Received = "Примена готовина",
            Change = "Кусур",
            ExactAmount = "Точен износ",
            PayCash = "Готовина",
            PayCard = "Картичка",
            Saving = "Се зачувува…",
            ShiftRequired = "Отворете касовска смена за да примите плаќање",
            InsufficientCash = "Примениот износ е помал од вкупниот",
            FolioSettled = "Табот е затворен",
            FolioSettleError = "Неуспешно затворање на табот. Проверете ја врската и обидете се повторно.",
            FolioReceiptFailed = "Сметката не можеше да се евидентира — сметката останува отворена. Проверете ја врската и обидете се повторно.",
            SavedOffline = "Зачувано офлајн — ќе се синхронизира кога ќе се врати онлајн",
            Total = "Вкупно",
            ReceiptNumberLabel = "Сметка",
            NextGuest = "Следен гостин",
            FolioRoomBadge = "Соба {name}",
        },
        ["ms"] = new()
        {
            FolioSettleTitle = "Tutup tab",
            FolioClose = "Tutup tab",
            FolioBalance = "Baki",
            FolioPaidAlready = "Dibayar lebih awal",
            Received = "Tunai diterima",
            Change = "Baki",
            ExactAmount = "Jumlah tepat",
            PayCash = "Tunai",
            PayCard = "Kad",
            Saving = "Menyimpan…",
            ShiftRequired = "Buka syif tunai untuk menerima pembayaran",
            InsufficientCash = "Jumlah diterima kurang daripada jumlah keseluruhan",
            FolioSettled = "Tab ditutup",
            FolioSettleError = "Gagal menutup tab. Semak sambungan dan cuba lagi.",
            FolioReceiptFailed = "Resit tidak dapat direkodkan — bil kekal terbuka. Semak sambungan dan cuba lagi.",
            SavedOffline = "Disimpan luar talian — akan disegerakkan apabila kembali dalam talian",
            Total = "Jumlah",
            ReceiptNumberLabel = "Resit",
            NextGuest = "Tetamu seterusnya",
            FolioRoomBadge = "Bilik {name}",
        },
        ["mt"] = new()
        {
            FolioSettleTitle = "Agħlaq tab",
            FolioClose = "Agħlaq tab",
            FolioBalance = "Bilanċ",
            FolioPaidAlready = "Imħallas qabel",
            Received = "Flus riċevuti",
            Change = "Bqija",
            ExactAmount = "Ammont eżatt",
            PayCash = "Flus kontanti",
            PayCard = "Karta",
            Saving = "Qed issejvja…",
            ShiftRequired = "Iftaħ xift tal-flus biex tieħu ħlas",
            InsufficientCash = "L-ammont riċevut huwa inqas mit-total",
            FolioSettled = "Tab magħluq",
            FolioSettleError = "Ma setax jingħalaq it-tab. Iċċekkja l-konnessjoni u erġa' pprova.",
            FolioReceiptFailed = "L-irċevuta ma setgħetx tiġi rreġistrata — il-kont jibqa’ miftuħ. Iċċekkja l-konnessjoni u erġa’ pprova.",
            SavedOffline = "Ssejvjat offline — se jissinkronizza meta terġa' lura onlajn",
            ReceiptNumberLabel = "Irċevuta",
            NextGuest = "Mistieden li jmiss",
            FolioRoomBadge = "Kamra {name}",
        },
        ["nl"] = new()
        {
            FolioSettleTitle = "Sluit tabblad",
            FolioClose = "Sluit tabblad",
            FolioBalance = "Balans",
            FolioPaidAlready = "Eerder betaald",
            Received = "Contant ontvangen",
            Change = "Wisselgeld",
            ExactAmount = "Exact bedrag",
            PayCash = "Contant",
            PayCard = "Kaart",
            Saving = "Opslaan…",
            ShiftRequired = "Open een kassadienst om betaling te accepteren",
            InsufficientCash = "Ontvangen bedrag is minder dan het totaal",
            FolioSettled = "Tabblad gesloten",
            FolioSettleError = "Kon het tabblad niet sluiten. Controleer de verbinding en probeer opnieuw.",
            FolioReceiptFailed = "De bon kon niet worden vastgelegd – de rekening blijft open. Controleer de verbinding en probeer het opnieuw.",
            SavedOffline = "Offline opgeslagen — wordt gesynchroniseerd wanneer weer online",
            Total = "Totaal",
            ReceiptNumberLabel = "Bon",
            NextGuest = "Volgende gast",
            FolioRoomBadge = "Kamer {name}",
        },
        ["no"] = new()
        {
            FolioSettleTitle = "Lukk fane",
            FolioClose = "Lukk fane",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Betalt tidligere",
            Received = "Mottatt kontant",
            Change = "Tilbake",
            ExactAmount = "Nøyaktig beløp",
            PayCash = "Kontant",
            PayCard = "Kort",
            Saving = "Lagrer…",
            ShiftRequired = "Åpne et kontantskift for å ta imot betaling",
            InsufficientCash = "Mottatt beløp er mindre enn totalen",
            FolioSettled = "Fane lukket",
            FolioSettleError = "Kunne ikke lukke fanen. Sjekk tilkoblingen og prøv igjen.",
            FolioReceiptFailed = "Kvitteringen kunne ikke registreres – regningen forblir åpen. Sjekk tilkoblingen og prøv igjen.",
            SavedOffline = "Lagret frakoblet – synkroniseres når tilkoblingen kommer tilbake",
            Total = "Totalt",
            ReceiptNumberLabel = "Kvittering",
            NextGuest = "Neste gjest",
            FolioRoomBadge = "Rom {name}",
        },
        ["pl"] = new()
        {
            FolioSettleTitle = "Zamknij zakładkę",
            FolioClose = "Zamknij zakładkę",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Zapłacono wcześniej",
            Received = "Otrzymano gotówkę",
            Change = "Reszta",
            ExactAmount = "Dokładna kwota",
            PayCash = "Gotówka",
            PayCard = "Karta",
            Saving = "Zapisywanie…",
            ShiftRequired = "Otwórz zmianę kasową, aby przyjąć płatność",
            InsufficientCash = "Otrzymana kwota jest mniejsza niż całkowita",
            FolioSettled = "Zakładka zamknięta",
            FolioSettleError = "Nie udało się zamknąć zakładki. Sprawdź połączenie i spróbuj ponownie.",
            FolioReceiptFailed = "Nie udało się zapisać paragonu — rachunek pozostaje otwarty. Sprawdź połączenie i spróbuj ponownie.",
            SavedOffline = "Zapisano offline — zsynchronizuje się po powrocie online",
            Total = "Razem",
            ReceiptNumberLabel = "Paragon",
            NextGuest = "Następny gość",
            FolioRoomBadge = "Pokój {name}",
        },
        ["pt"] = new()
        {
            FolioSettleTitle = "Fechar aba",
            FolioClose = "Fechar aba",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Pago anteriormente",
            Received = "Dinheiro recebido",
            Change = "Troco",
            ExactAmount = "Valor exato",
            PayCash = "Dinheiro",
            PayCard = "Cartão",
            Saving = "Salvando…",
            ShiftRequired = "Abra um turno de caixa para receber pagamento",
            InsufficientCash = "O valor recebido é menor que o total",
            FolioSettled = "Aba fechada",
            FolioSettleError = "Falha ao fechar a aba. Verifique a conexão e tente novamente.",
            FolioReceiptFailed = "Não foi possível registrar o recibo; a conta continua aberta. Verifique a conexão e tente novamente.",
            SavedOffline = "Salvo offline — será sincronizado quando voltar online",
            ReceiptNumberLabel = "Recibo",
            NextGuest = "Próximo cliente",
            FolioRoomBadge = "Quarto {name}",
            FolioStayPayTitle = "Receber pagamento na conta",
            FolioStayPay = "Receber pagamento",
            FolioStayPaid = "Pagamento aceito — o check-out fechará a conta",
            FolioStayHint = "O hóspede ainda está hospedado — a conta só pode ser fechada com o check-out. Você pode receber o pagamento agora: a conta permanece aberta, e o check-out a fecha quando o saldo for zero.",
            FolioStayUnknownHint = "Não foi possível verificar se o hóspede ainda está no quarto, então só é possível receber o pagamento. A conta pode ser fechada após o check-out.",
            SplitPay = "Dinheiro + cartão",
            SplitCash = "Em dinheiro",
            SplitCard = "No cartão",
            SplitHint = "Informe a parte em dinheiro — o restante vai para o cartão.",
            OverpaidTitle = "Pagamento a maior na conta: {amount}",
            OverpaidStayHint = "O hóspede pagou mais do que foi lançado. Não é preciso receber agora: o adiantamento não utilizado é devolvido após o check-out — faça o check-out, depois abra esta conta no caixa e devolva o excedente.",
            OverpaidRefundHint = "O hóspede já fez o check-out. Escolha como devolver o dinheiro:",
        },
        ["ro"] = new()
        {
            FolioSettleTitle = "Închide tab",
            FolioClose = "Închide tab",
            FolioBalance = "Sold",
            FolioPaidAlready = "Plătit anterior",
            Received = "Numerar primit",
            Change = "Schimb",
            ExactAmount = "Sumă exactă",
            PayCash = "Numerar",
            Saving = "Se salvează…",
            ShiftRequired = "Deschide un schimb de numerar pentru a accepta plata",
            InsufficientCash = "Suma primită este mai mică decât totalul",
            FolioSettled = "Tab închis",
            FolioSettleError = "Nu s-a putut închide tab-ul. Verificați conexiunea și încercați din nou.",
            FolioReceiptFailed = "Bonul nu a putut fi înregistrat — nota rămâne deschisă. Verificați conexiunea și încercați din nou.",
            SavedOffline = "Salvat offline — se va sincroniza când revine online",
            ReceiptNumberLabel = "Chitanță",
            NextGuest = "Următorul client",
            FolioRoomBadge = "Camera {name}",
        },
        ["ru"] = new()
        {
            FolioSettleTitle = "Закрыть счёт",
            FolioClose = "Закрыть счёт",
            FolioBalance = "Баланс",
            FolioPaidAlready = "Оплачено ранее",
            Received = "Получено наличными",
            Change = "Сдача",
            ExactAmount = "Без сдачи",
            PayCash = "Наличные",
            PayCard = "Карта",
            Saving = "Сохранение…",
            ShiftRequired = "Откройте кассовую смену, чтобы принять оплату",
            InsufficientCash = "Получено меньше суммы заказа",
            FolioSettled = "Счёт закрыт",
            FolioSettleError = "Не удалось закрыть счёт. Проверьте связь и попробуйте ещё раз.",
            FolioReceiptFailed = "Чек не записан — счёт остаётся открытым. Проверьте связь и попробуйте ещё раз.",
            SavedOffline = "Сохранено офлайн — отправится при появлении связи",
            Total = "Итого",
            ReceiptNumberLabel = "Чек",
            NextGuest = "Следующий гость",
            FolioRoomBadge = "Комната {name}",
            FolioStayPayTitle = "Приём оплаты по счёту",
            FolioStayPay = "Принять оплату",
            FolioStayPaid = "Оплата принята — счёт закроет выезд",
            FolioStayHint = "Гость ещё проживает — закрыть счёт можно только выездом. Оплату можно принять сейчас: счёт останется открытым, выезд закроет его при нулевом остатке.",
            FolioStayUnknownHint = "Не удалось проверить, живёт ли гость в номере, поэтому доступен только приём оплаты. Закрыть счёт можно после выезда.",
            SplitPay = "Наличные + карта",
            SplitCash = "Наличными",
            SplitCard = "Картой",
            SplitHint = "Введите часть наличными — остаток уйдёт на карту.",
            OverpaidTitle = "Переплата по счёту: {amount}",
            OverpaidStayHint = "Гость внёс больше, чем начислено. Принимать оплату не нужно: неизрасходованный аванс возвращается после выезда — оформите выезд, затем откройте этот счёт в кассе и верните переплату.",
            OverpaidRefundHint = "Гость выехал. Выберите, как вернуть деньги:",
            RoomChargeSlip = "Слип на подпись",
        },
        ["sq"] = new()
        {
            FolioSettleTitle = "Mbyll skedën",
            FolioClose = "Mbyll skedën",
            FolioBalance = "Bilanci",
            FolioPaidAlready = "Paguar më parë",
            Received = "Cash i marrë",
            Change = "Ndryshim",
            ExactAmount = "Shuma e saktë",
            PayCard = "Kartë",
            Saving = "Duke ruajtur…",
            ShiftRequired = "Hapni një ndërrim parash për të bërë pagesën",
            InsufficientCash = "Shuma e marrë është më pak se totali",
            FolioSettled = "Skeda e mbyllur",
            FolioSettleError = "Dështoi mbyllja e skedës. Kontrolloni lidhjen dhe provoni përsëri.",
            FolioReceiptFailed = "Fatura nuk u regjistrua — skeda mbetet e hapur. Kontrolloni lidhjen dhe provoni përsëri.",
            SavedOffline = "Ruajtur offline — do të sinkronizohet kur të kthehet online",
            Total = "Totali",
            ReceiptNumberLabel = "Fatura",
            NextGuest = "Mysafiri tjetër",
            FolioRoomBadge = "Dhoma {name}",
        },
        ["sr"] = new()
        {
            FolioSettleTitle = "Zatvori karticu",
            FolioClose = "Zatvori karticu",
            FolioBalance = "Stanje",
            FolioPaidAlready = "Plaćeno ranije",
            Received = "Primljeno u gotovini",
            Change = "Kusur",
            ExactAmount = "Tačan iznos",
            PayCash = "Gotovina",
            PayCard = "Kartica",
            Saving = "Čuvanje…",
            ShiftRequired = "Otvorite smenu gotovine za primanje plaćanja",
            InsufficientCash = "Primljeni iznos je manji od ukupnog",
            FolioSettled = "Kartica zatvorena",
            FolioSettleError = "Neuspešno zatvaranje kartice. Proverite vezu i pokušajte ponovo.",
            FolioReceiptFailed = "Račun nije mogao biti evidentiran — račun ostaje otvoren. Proverite vezu i pokušajte ponovo.",
            SavedOffline = "Sačuvano offline — sinhronizovaće se kada se vrati online",
            Total = "Ukupno",
            ReceiptNumberLabel = "Račun",
            NextGuest = "Sledeći gost",
            FolioRoomBadge = "Soba {name}",
        },
        ["sv"] = new()
        {
            FolioSettleTitle = "Stäng flik",
            FolioClose = "Stäng flik",
            FolioBalance = "Saldo",
            FolioPaidAlready = "Betald tidigare",
            Received = "Mottaget kontant",
            Change = "Växel",
            ExactAmount = "Exakt belopp",
            PayCash = "Kontant",
            PayCard = "Kort",
            Saving = "Sparar…",
            ShiftRequired = "Öppna ett kassaskift för att ta betalning",
            InsufficientCash = "Mottaget belopp är mindre än summan",
            FolioSettled = "Flik stängd",
            FolioSettleError = "Kunde inte stänga fliken. Kontrollera anslutningen och försök igen.",
            FolioReceiptFailed = "Kvittot kunde inte registreras – notan förblir öppen. Kontrollera anslutningen och försök igen.",
            SavedOffline = "Sparad offline — synkroniseras när du är online igen",
            Total = "Totalt",
            ReceiptNumberLabel = "Kvitto",
            NextGuest = "Nästa gäst",
            FolioRoomBadge = "Rum {name}",
        },
        ["th"] = new()
        {
            FolioSettleTitle = "ปิดแท็บ",
            FolioClose = "ปิดแท็บ",
            FolioBalance = "ยอดคงเหลือ",
            FolioPaidAlready = "ชำระเงินแล้ว",
            Received = "รับเงินสด",
            Change = "เงินทอน",
            ExactAmount = "จำนวนพอดี",
            PayCash = "เงินสด",
            PayCard = "บัตร",
            Saving = "กำลังบันทึก…",
            ShiftRequired = "เปิดกะเงินสดเพื่อรับชำระเงิน",
            InsufficientCash = "จำนวนเงินที่ได้รับน้อยกว่ายอดรวม",
            FolioSettled = "แท็บปิดแล้ว",
            FolioSettleError = "ไม่สามารถปิดแท็บได้ ตรวจสอบการเชื่อมต่อและลองอีกครั้ง",
            FolioReceiptFailed = "บันทึกใบเสร็จไม่สำเร็จ — บิลยังคงเปิดอยู่ กรุณาตรวจสอบการเชื่อมต่อแล้วลองอีกครั้ง",
            SavedOffline = "บันทึกออฟไลน์ — จะซิงค์เมื่อกลับมาออนไลน์",
            Total = "ยอดรวม",
            ReceiptNumberLabel = "ใบเสร็จ",
            NextGuest = "แขกถัดไป",
            FolioRoomBadge = "ห้อง {name}",
        },
        ["tr"] = new()
        {
            FolioSettleTitle = "Sekmeyi kapat",
            FolioClose = "Sekmeyi kapat",
            FolioBalance = "Bakiye",
            FolioPaidAlready = "Önceden ödendi",
            Received = "Nakit alındı",
            Change = "Para üstü",
            ExactAmount = "Tam tutar",
            PayCash = "Nakit",
            PayCard = "Kart",
            Saving = "Kaydediliyor…",
            ShiftRequired = "Ödeme almak için nakit vardiyası açın",
            InsufficientCash = "Alınan tutar toplamdan az",
            FolioSettled = "Sekme kapatıldı",
            FolioSettleError = "Sekme kapatılamadı. Bağlantıyı kontrol edip tekrar deneyin.",
            FolioReceiptFailed = "Fiş kaydedilemedi — hesap açık kalıyor. Bağlantıyı kontrol edip yeniden deneyin.",
            SavedOffline = "Çevrimdışı kaydedildi — çevrimiçi olduğunda senkronize edilecek",
            Total = "Toplam",
            ReceiptNumberLabel = "Fiş",
            NextGuest = "Sonraki misafir",
            FolioRoomBadge = "Oda {name}",
            FolioStayPayTitle = "Folyoya ödeme al",
            FolioStayPay = "Ödeme al",
            FolioStayPaid = "Ödeme alındı — folyoyu çıkış işlemi kapatacak",
            FolioStayHint = "Misafir hâlâ konaklıyor — folyo yalnızca çıkış işlemiyle kapatılabilir. Ödemeyi şimdi alabilirsiniz: folyo açık kalır, bakiye sıfır olduğunda çıkış işlemi onu kapatır.",
            FolioStayUnknownHint = "Misafirin hâlâ odada olup olmadığı kontrol edilemedi, bu yüzden yalnızca ödeme alma sunuluyor. Folyo çıkıştan sonra kapatılabilir.",
            SplitPay = "Nakit + kart",
            SplitCash = "Nakit kısmı",
            SplitCard = "Kart kısmı",
            SplitHint = "Nakit kısmı girin — kalanı karttan alınır.",
            OverpaidTitle = "Hesapta fazla ödeme: {amount}",
            OverpaidStayHint = "Misafir, tahakkuk edenden fazla ödedi. Şimdi ödeme almak gerekmez: kullanılmayan avans çıkıştan sonra iade edilir — çıkışı yapın, ardından bu hesabı kasada açıp fazla ödemeyi iade edin.",
            OverpaidRefundHint = "Misafir çıkış yaptı. Parayı nasıl iade edeceğinizi seçin:",
        },
        ["uk"] = new()
        {
            FolioSettleTitle = "Закрити вкладку",
            FolioClose = "Закрити вкладку",
            FolioBalance = "Баланс",
            FolioPaidAlready = "Оплачено раніше",
            Received = "Готівка отримана",
            Change = "Здача",
            ExactAmount = "Точна сума",
            PayCash = "Готівка",
            PayCard = "Картка",
            Saving = "Збереження…",
            ShiftRequired = "Відкрийте касову зміну для прийняття платежу",
            InsufficientCash = "Отримана сума менша за загальну",
            FolioSettled = "Вкладка закрита",
            FolioSettleError = "Не вдалося закрити вкладку. Перевірте з'єднання та спробуйте ще раз.",
            FolioReceiptFailed = "Чек не записано — рахунок залишається відкритим. Перевірте з’єднання та спробуйте ще раз.",
            SavedOffline = "Збережено офлайн — буде синхронізовано при відновленні з'єднання",
            Total = "Разом",
            ReceiptNumberLabel = "Чек",
            NextGuest = "Наступний гість",
            FolioRoomBadge = "Кімната {name}",
        },
        ["ur"] = new()
        {
            FolioSettleTitle = "ٹیب بند کریں",
            FolioClose = "ٹیب بند کریں",
            FolioBalance = "بیلنس",
            FolioPaidAlready = "پہلے ہی ادا کیا گیا",
            Received = "نقد موصول",
            Change = "بقایا",
            ExactAmount = "عین رقم",
            PayCash = "نقد",
            PayCard = "کارڈ",
            Saving = "محفوظ کر رہا ہے…",
            ShiftRequired = "ادائیگی لینے کے لئے نقد شفٹ کھولیں",
            InsufficientCash = "موصولہ رقم کل سے کم ہے",
            FolioSettled = "ٹیب بند کر دیا گیا",
            FolioSettleError = "ٹیب بند کرنے میں ناکام۔ کنکشن چیک کریں اور دوبارہ کوشش کریں۔",
            FolioReceiptFailed = "رسید ریکارڈ نہیں ہو سکی — حساب کھلا رہتا ہے۔ کنکشن چیک کریں اور دوبارہ کوشش کریں۔",
            SavedOffline = "آف لائن محفوظ کیا گیا — آن لائن ہونے پر ہم آہنگ ہو جائے گا",
            Total = "کل",
            ReceiptNumberLabel = "رسید",
            NextGuest = "اگلا مہمان",
            FolioRoomBadge = "کمرہ {name}",
        },
        ["uz"] = new()
        {
            FolioSettleTitle = "Hisobni yopish",
            FolioClose = "Hisobni yopish",
            FolioBalance = "Balans",
            FolioPaidAlready = "Avval toʻlangan",
            Received = "Qabul qilingan naqd",
            Change = "Qaytim",
            ExactAmount = "Aniq summa",
            PayCash = "Naqd",
            PayCard = "Karta",
            Saving = "Saqlanmoqda…",
            ShiftRequired = "Toʻlovni qabul qilish uchun naqd pul smenasini oching",
            InsufficientCash = "Qabul qilingan summa jami summadan kam",
            FolioSettled = "Hisob yopildi",
            FolioSettleError = "Hisobni yopib boʻlmadi. Ulanishni tekshiring va qayta urinib koʻring.",
            FolioReceiptFailed = "Chek yozilmadi — hisob ochiq qoladi. Aloqani tekshirib, qayta urinib koʻring.",
            SavedOffline = "Oflayn saqlandi — onlayn boʻlganda sinxronlanadi",
            Total = "Jami",
            ReceiptNumberLabel = "Chek",
            NextGuest = "Keyingi mehmon",
            FolioRoomBadge = "Xona {name}",
        },
        ["vi"] = new()
        {
            FolioSettleTitle = "Đóng tab",
            FolioClose = "Đóng tab",
            FolioBalance = "Số dư",
            FolioPaidAlready = "Đã thanh toán trước",
            Received = "Đã nhận tiền mặt",
            Change = "Tiền thừa",
            ExactAmount = "Số tiền chính xác",
            PayCash = "Tiền mặt",
            PayCard = "Thẻ",
            Saving = "Đang lưu…",
            ShiftRequired = "Mở ca tiền mặt để nhận thanh toán",
            InsufficientCash = "Số tiền nhận được ít hơn tổng số",
            FolioSettled = "Tab đã đóng",
            FolioSettleError = "Không đóng được tab. Kiểm tra kết nối và thử lại.",
            FolioReceiptFailed = "Không ghi được biên lai — hóa đơn vẫn mở. Kiểm tra kết nối và thử lại.",
            SavedOffline = "Đã lưu ngoại tuyến — sẽ đồng bộ khi trực tuyến trở lại",
            Total = "Tổng cộng",
            ReceiptNumberLabel = "Biên lai",
            NextGuest = "Khách tiếp theo",
            FolioRoomBadge = "Phòng {name}",
        },
        ["zh"] = new()
        {
            FolioSettleTitle = "关闭标签",
            FolioClose = "关闭标签",
            FolioBalance = "余额",
            FolioPaidAlready = "已提前支付",
            Received = "收到现金",
            Change = "找零",
            ExactAmount = "准确金额",
            PayCash = "现金",
            PayCard = "刷卡",
            Saving = "保存中…",
            ShiftRequired = "开启现金班次以接受付款",
            InsufficientCash = "收到金额少于总额",
            FolioSettled = "标签已关闭",
            FolioSettleError = "关闭标签失败。检查连接并重试。",
            FolioReceiptFailed = "收据未能记录 — 账单保持打开。请检查网络连接后重试。",
            SavedOffline = "离线保存 — 恢复在线后将同步",
            Total = "总计",
            ReceiptNumberLabel = "收据",
            NextGuest = "下一位客人",
            FolioRoomBadge = "房间 {name}",
        },
    };
}
