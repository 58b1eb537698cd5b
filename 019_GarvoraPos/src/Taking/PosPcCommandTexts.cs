/*
 * Holds the register's command bar and dialog wording as one immutable record per language, and
 * picks the table for a locale tag. Every property has its English text as an initializer. En is
 * therefore simply the default instance. Each entry in ByLocale is built with new() plus only the
 * phrases it translates, and any phrase it leaves out keeps the English initializer. ForLocale
 * reduces a tag such as "pt-BR" to its primary subtag, maps three legacy codes, and returns the
 * matching shared table or En. Phrases with braces, such as {q}, {n} or {debt}, are templates that
 * callers complete with Fill, one placeholder per call.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

/// <summary>
/// The copy of the command bar buttons and their dialogs — a <b>record on purpose</b>: every new phrase
/// that is added lands in all languages, or it does not compile (the <c>PosPcTexts</c> starter rule —
/// «this will not compile, add it» instead of a quiet English phrase that never gets translated).
///
/// <c>en</c> is the reserve. The rest live in <c>ByLocale</c>; a phrase missing there falls back to
/// <c>En</c> per phrase, so no menu can come up empty once any translation exists.
/// </summary>
public sealed record PosPcCommandTexts
{
    /// <summary>
    /// English default for the takeaway chip. Only the es, pt and ru tables set ToGo, DineIn and
    /// DeliveryHint. A register opened in de or ka therefore still shows "Takeaway" here, because
    /// those tables are created with new() and keep this initializer. The property is init-only, so
    /// it can be set only inside an object initializer or a with expression. Nobody can overwrite
    /// it on the shared instance that ForLocale hands out; a with expression produces a separate
    /// copy instead.
    /// </summary>
    public string ToGo { get; init; } = "Takeaway";
    /// <summary>
    /// Paired with ToGo as the two order types this bar names directly. Both fall back to English
    /// together, since the same three tables (es, pt, ru) set both. Record equality compares these
    /// strings by value, so two tables holding identical phrases compare equal even though they are
    /// distinct instances built by separate new() calls.
    /// </summary>
    public string DineIn { get; init; } = "Dine-in";

    /// <summary>That one stays where the order type is changed — right next to this chip.</summary>
    public string DeliveryHint { get; init; } = "Delivery: change the type in the order type chip";

    // ---- item info ----------------------------------------------------------

    public string ItemInfo { get; init; } = "Item info";

    /// <summary>Top of the allergen picker — «allergen» is the word the guest already knows.</summary>
    public string ItemInfoPickHint { get; init; }
        = "Tap an item to see its ingredients and allergens";

    /// <summary>
    /// The item info picker has its own Cancel, separate from the drawer dialog's Cancel further
    /// down. The translated tables set this one next to ItemInfo and ItemInfoPickHint, while only
    /// es, pt, ru and ka set the drawer's Cancel. In a table such as fr, the picker therefore reads
    /// "Annuler" but the drawer dialog's button stays "Cancel". Merging the two properties would
    /// change which language that second button shows.
    /// </summary>
    public string ItemInfoCancel { get; init; } = "Cancel";

    // ---- cash drawer (PC) ---------------------------------------------------

    public string DrawerOpen { get; init; } = "Open cash drawer";

    /// <summary>No drawer behind the PC — the hardware story stays on the PC, not in the store settings.</summary>
    public string NeedBridge { get; init; } = "Needs Garvora Bridge with a cash drawer connected.";

    /// <summary>
    /// Heading of the no-sale drawer dialog, distinct from DrawerOpen (the command bar label) and
    /// DrawerConfirm (the action button). In ka the button and the confirm action share one short
    /// phrase while the heading is longer. Keeping three properties lets each language word them
    /// differently. Tables other than es, pt, ru and ka set none of the drawer phrases, so they
    /// show this whole block in English.
    /// </summary>
    public string DrawerTitle { get; init; } = "Open the cash drawer";

    /// <summary>Says what happens — «without a sale», because the same button of a retail-common ECR rings up nothing.</summary>
    public string DrawerHint { get; init; }
        = "The drawer opens without a sale. The reason and who opened it go to the sensitive operations log.";

    /// <summary>
    /// Label over the reason picker whose choices are ReasonChange, ReasonCashCheck, ReasonMistake
    /// and ReasonOther. The label and its four choices come from one table and are set as a group
    /// by the same four locales (es, pt, ru, ka). So no locale here ends up with a translated label
    /// above English choices, or the other way round.
    /// </summary>
    public string DrawerReason { get; init; } = "Reason";

    /// <summary>
    /// First reason choice; the slash joins two cash-handling cases into a single entry. The ru
    /// table puts the two cases in the opposite order. That works because each table supplies the
    /// whole phrase as one string rather than two parts. It holds no placeholder, so it is shown
    /// without a Fill call.
    /// </summary>
    public string ReasonChange { get; init; } = "Give change / break a note";

    /// <summary>
    /// Reason for opening the drawer to look at or count the cash rather than to hand any out. Like
    /// the other Reason* phrases it has no braces, so it is displayed as stored. It falls back to
    /// English in every table that does not set the drawer block.
    /// </summary>
    public string ReasonCashCheck { get; init; } = "Check the cash";

    /// <summary>
    /// Reason for correcting an earlier mistake at the drawer. It is plain text with no
    /// placeholder. It is translated only where a table sets it explicitly; here those are es, pt,
    /// ru and ka, which set it together with the rest of the drawer phrases.
    /// </summary>
    public string ReasonMistake { get; init; } = "Fix a mistake";

    /// <summary>«Other» is not a reason — the note must say which.</summary>
    public string ReasonOther { get; init; } = "Other";

    /// <summary>
    /// Label of the free-text box under the reason picker. The next property is only the message
    /// shown when the comment is judged insufficient. This record holds wording only and enforces
    /// no length or content itself.
    /// </summary>
    public string DrawerComment { get; init; } = "Comment";

    /// <summary>The same rule the controller holds the comment to — a short «ok» is not enough.</summary>
    public string DrawerCommentRequired { get; init; } = "Describe the reason.";

    /// <summary>
    /// Confirm button of the drawer dialog. In en it differs from DrawerOpen ("Open drawer" versus
    /// "Open cash drawer"), while ka and ru give both the same text. Two separate properties let
    /// each language decide whether the bar label and the confirm button match.
    /// </summary>
    public string DrawerConfirm { get; init; } = "Open drawer";

    /// <summary>
    /// Success message after the drawer opened. It sits next to DrawerFailed so both outcomes of
    /// one attempt are worded in the same table. A locale without the drawer block shows both
    /// outcomes in English, never one translated and one not.
    /// </summary>
    public string DrawerOpened { get; init; } = "Cash drawer opened";

    /// <summary>
    /// Failure message naming what to check: the bridge and the printer. Each table stores the
    /// whole sentence, so a language can restructure it. The es and pt tables, for example, use two
    /// sentences where en uses a dash.
    /// </summary>
    public string DrawerFailed { get; init; }
        = "The drawer did not open — check Garvora Bridge and the printer.";

    /// <summary>
    /// General Cancel of the drawer dialog, separate from ItemInfoCancel. Only es, pt, ru and ka
    /// set it. Everywhere else it stays "Cancel", even in tables where ItemInfoCancel is
    /// translated.
    /// </summary>
    public string Cancel { get; init; } = "Cancel";

    // ---- price check (MENU / CART) -----------------------------------------

    /// <summary>
    /// On both panels. Checking what something costs is not the same act as looking it up — and it must
    /// never be the cash drawer button, so the command is its own and offers no drawer at all.
    /// </summary>
    public string PriceCheck { get; init; } = "Price check";

    /// <summary>
    /// The cashier's own wording — never «PLU»: the menu code is the code on the label, and that is
    /// what this box asks for. A PLU scanner sends the same digits, so nothing is lost by saying so.
    /// </summary>
    public string PriceTitle { get; init; } = "Price check";

    /// <summary>States once that <b>nothing is added</b> — a price check that could clear the cart would be feared, not used.</summary>
    public string PriceIntro { get; init; }
        = "Scan an item or type its name or code — nothing is added to the ticket.";

    /// <summary>
    /// Hint text inside the price search box. The translations keep "PLU" in Latin letters, ar, ja,
    /// th and zh included, and translate only the barcode and name words around it. The string has
    /// no placeholder and is shown as is.
    /// </summary>
    public string PricePlaceholder { get; init; } = "Barcode, PLU or name";

    /// <summary>
    /// Search button label of the price box. The da table sets no PriceFind, so its price box shows
    /// the English "Find" next to Danish text. That fallback comes from the property initializer on
    /// this line, not from any lookup in ForLocale, which returns the da table unchanged.
    /// </summary>
    public string PriceFind { get; init; } = "Find";

    /// <summary>{q} — what was asked for.</summary>
    public string PriceNotFound { get; init; } = "Nothing found for “{q}”.";

    /// <summary>If the search reaches the cap the waiter must see that it is more than those rows.</summary>
    public string PriceMore { get; init; } = "Showing the first {n} — refine the search.";

    /// <summary>
    /// Label placed before a result's price. It carries no number or currency placeholder; the
    /// formatted amount is not part of this record and is not inserted through Fill.
    /// </summary>
    public string PriceLabel { get; init; } = "Price";

    /// <summary>A result on the stop list says so — «out of stock» reads as a counting problem to a cashier.</summary>
    public string PriceStopped { get; init; } = "On the stop list — not for sale now";

    /// <summary>The promise that makes the box safe to open while a ticket is running.</summary>
    public string PriceNotAdded { get; init; } = "Nothing was added to the ticket.";

    /// <summary>
    /// Close button of the price box. The translated tables set it together with the other Price*
    /// phrases, so the whole price dialog switches language as one block. It is a separate property
    /// from Cancel and ItemInfoCancel, so it can be worded as closing rather than cancelling.
    /// </summary>
    public string PriceClose { get; init; } = "Close";

    // ---- customer credit ----------------------------------------------------

    /// <summary>The resting chip on a customer row — names the limit left, so the waiter knows before tapping through.</summary>
    public string CreditLimit { get; init; } = "Credit {left}";

    /// <summary>A debt book that holds <b>no</b> limit — selling on credit is the tenant's call there, not denied.</summary>
    public string CreditNone { get; init; } = "Credit: no limit";

    /// <summary>
    /// Credit switched off for this customer (card → Debts). Short, because it rides a crowded row — the
    /// full sentence, with the debt, is the row's own <c>ToolTip</c>.
    /// </summary>
    public string CreditBlocked { get; init; } = "No credit";

    /// <summary>The debt lookup has not come back yet — the chip says so instead of going quiet.</summary>
    public string CreditLoading { get; init; } = "Credit…";

    /// <summary>
    /// The debt book could not be read. Same rule as a print that did not come out: a waiter tapping
    /// through must never sell on credit without knowing the limit, so <b>unknown is not allowed</b>.
    /// </summary>
    public string CreditUnavailable { get; init; } = "Credit: not checked";

    /// <summary>
    /// Template with four placeholders, each filled by its own Fill call. Example with debt
    /// "12.00", limit "50.00", left "38.00" and source CreditSourceCustomer: the chain gives "Owes
    /// 12.00 · limit 50.00 · 38.00 left (customer limit).". The result does not depend on the order
    /// of the calls unless a value itself contains brace text such as "{left}", which a later Fill
    /// would then replace. A name that is never filled stays in the text as literal braces.
    /// </summary>
    public string CreditTitle { get; init; }
        = "Owes {debt} · limit {limit} · {left} left ({source}).";

    /// <summary>
    /// Variant of CreditTitle for a debt book without a limit; its only placeholder is {debt}.
    /// Running the same four Fill calls over it changes nothing extra: string.Replace returns the
    /// text unchanged when {limit}, {left} or {source} does not occur. Example:
    /// Fill(t.CreditTitleNone, "debt", "12.00") gives "Owes 12.00, no credit limit.".
    /// </summary>
    public string CreditTitleNone { get; init; } = "Owes {debt}, no credit limit.";

    /// <summary>When the platform answered — a limit is a number the waiter sees days later, so it is dated.</summary>
    public string CreditCheckedAt { get; init; } = "Checked at {date}.";

    /// <summary>
    /// Tooltip when selling on credit is switched off for this customer; {debt} is its only
    /// placeholder. The screen path in parentheses is plain text translated per table. Renaming
    /// that screen therefore means editing this phrase in each table that sets it, currently es,
    /// pt, ru and ka, as well as this English default.
    /// </summary>
    public string CreditTitleBlocked { get; init; }
        = "Selling on credit to this customer is turned off (customer card → Debts). Owes {debt}.";

    /// <summary>
    /// Tooltip when the debt book could not be read. It has no placeholder at all, because neither
    /// the debt nor the limit is known in that state. Fill calls on it return it unchanged. Along
    /// with CreditUnavailable, it is the wording for the unknown case.
    /// </summary>
    public string CreditTitleUnavailable { get; init; }
        = "The debt book could not be read — the limit is unknown, do not sell on credit by memory.";

    /// <summary>The source names inside a CreditTitle — the customer's own limit beats the location default.</summary>
    public string CreditSourceCustomer { get; init; } = "customer limit";

    /// <summary>
    /// Source name for a limit taken from the location default, inserted into CreditTitle's
    /// {source} with Fill. Example: in pt, Fill(t.CreditTitle, "source", t.CreditSourceLocation)
    /// puts "limite da unidade" inside the parentheses. The title and both source names live in the
    /// same table, so the parenthesis matches the title's language as long as the caller takes all
    /// of them from one ForLocale result.
    /// </summary>
    public string CreditSourceLocation { get; init; } = "location limit";

    // ---- lock register (changing cashier) -----------------------------------

    /// <summary>The command bar button — locks the screen and keeps the shift; the sale goes to whoever unlocks.</summary>
    public string Lock { get; init; } = "Lock register";

    /// <summary>The lock overlay heading — short, so it reads at a glance across the counter.</summary>
    public string LockTitle { get; init; } = "Register locked";

    /// <summary>Names the cashier holding the open shift. {name} = cashier name.</summary>
    public string LockedBy { get; init; } = "Locked by {name}";

    /// <summary>Explains plainly what the overlay is and how the next waiter takes it over.</summary>
    public string LockHint { get; init; }
        = "Enter a staff PIN to continue. Whoever unlocks becomes the active cashier.";

    /// <summary>The escape for a till without a pass point — signs out instead of relocking.</summary>
    public string LockSignOut { get; init; } = "Sign out";

    /// <summary>Explains why the locked overlay has no button on a PIN-less till.</summary>
    public string LockSignOutHint { get; init; }
        = "No PIN? Sign out — the register opens again after signing in with the account password.";

    // ---- locales ------------------------------------------------------------

    private static readonly PosPcCommandTexts En = new();

    /// <summary>
    /// Keys are lowercase primary subtags compared ordinally. ForLocale lowercases and strips
    /// region before the lookup, so a key written with uppercase letters or a region part would
    /// never match. This field is declared after En, and static initializers run in textual order,
    /// so En is already built when the "en" entry reads it. If the order were swapped, "en" would
    /// map to null. Each value is built with new() plus a partial initializer, which is how a
    /// missing phrase stays English. The dictionary is filled once here and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, PosPcCommandTexts> ByLocale
        = new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ar"] = new()
            {
                ItemInfo = "معلومات العنصر",
                ItemInfoPickHint = "المس عنصرًا لعرض مكوناته ومسببات الحساسية فيه",
                ItemInfoCancel = "إلغاء",
                PriceCheck = "التحقق من السعر",
                PriceTitle = "التحقق من السعر",
                PriceIntro = "امسح صنفًا ضوئيًا أو اكتب اسمه أو رمزه — لن يُضاف شيء إلى الإيصال.",
                PricePlaceholder = "باركود أو PLU أو الاسم",
                PriceFind = "بحث",
                PriceNotFound = "لا نتائج لـ «{q}».",
                PriceMore = "يُعرض أول {n} — حسّن البحث.",
                PriceLabel = "السعر",
                PriceStopped = "في قائمة الإيقاف — غير معروض للبيع حاليًا",
                PriceNotAdded = "لم تتم إضافة أي شيء إلى الإيصال.",
                PriceClose = "إغلاق",
            },

            ["az"] = new()
            {
                ItemInfo = "Mövqe haqqında",
                ItemInfoPickHint = "İnqrediyentləri və allergenləri görmək üçün mövqeyə toxunun",
                ItemInfoCancel = "Ləğv et",
                PriceCheck = "Qiymətə bax",
                PriceTitle = "Qiymətə bax",
                PriceIntro = "Məhsulu skan edin və ya adını yaxud kodunu yazın — çeka heç nə əlavə olunmur.",
                PricePlaceholder = "Ştrix-kod, PLU və ya ad",
                PriceFind = "Tap",
                PriceNotFound = "“{q}” üzrə heç nə tapılmadı.",
                PriceMore = "İlk {n} göstərilir — axtarışı dəqiqləşdirin.",
                PriceLabel = "Qiymət",
                PriceStopped = "Stop-listdədir — hazırda satışda deyil",
                PriceNotAdded = "Çeke heç nə əlavə edilmədi.",
                PriceClose = "Bağla",
            },

            ["bg"] = new()
            {
                ItemInfo = "Информация за позицията",
                ItemInfoPickHint = "Докоснете позиция, за да видите съставките и алергените",
                ItemInfoCancel = "Отказ",
                PriceCheck = "Проверка на цена",
                PriceTitle = "Проверка на цена",
                PriceIntro = "Сканирайте артикул или въведете името или кода му — към бележката нищо не се добавя.",
                PricePlaceholder = "Баркод, PLU или име",
                PriceFind = "Намери",
                PriceNotFound = "Няма резултати за „{q}“.",
                PriceMore = "Показани са първите {n} — уточнете търсенето.",
                PriceLabel = "Цена",
                PriceStopped = "В стоп листа — в момента не се продава",
                PriceNotAdded = "В бележката нищо не е добавено.",
                PriceClose = "Затвори",
            },

            ["bn"] = new()
            {
                ItemInfo = "আইটেমের তথ্য",
                ItemInfoPickHint = "উপাদান ও অ্যালার্জেন দেখতে একটি আইটেমে ট্যাপ করুন",
                ItemInfoCancel = "বাতিল",
                PriceCheck = "দাম যাচাই",
                PriceTitle = "দাম যাচাই",
                PriceIntro = "আইটেম স্ক্যান করুন বা তার নাম বা কোড লিখুন — টিকিটে কিছু যোগ হয় না.",
                PricePlaceholder = "বারকোড, PLU বা নাম",
                PriceFind = "খুঁজুন",
                PriceNotFound = "“{q}” এর জন্য কিছু পাওয়া যায়নি.",
                PriceMore = "প্রথম {n}টি দেখানো হচ্ছে — অনুসন্ধান সংকীর্ণ করুন.",
                PriceLabel = "মূল্য",
                PriceStopped = "স্টপ-লিস্টে — এখন বিক্রির জন্য নেই",
                PriceNotAdded = "বিলে কিছু যোগ করা হয়নি।",
                PriceClose = "বন্ধ করুন",
            },

            ["cs"] = new()
            {
                ItemInfo = "Info o položce",
                ItemInfoPickHint = "Klepněte na položku a zobrazí se složení a alergeny",
                ItemInfoCancel = "Zrušit",
                PriceCheck = "Kontrola ceny",
                PriceTitle = "Kontrola ceny",
                PriceIntro = "Naskenujte zboží nebo zadejte jeho název či kód — na účtenku se nic nepřidá.",
                PricePlaceholder = "Čárový kód, PLU nebo název",
                PriceFind = "Najít",
                PriceNotFound = "Pro „{q}“ nic nenalezeno.",
                PriceMore = "Zobrazeno prvních {n} — upřesněte hledání.",
                PriceLabel = "Cena",
                PriceStopped = "Na stop listu — momentálně není v prodeji",
                PriceNotAdded = "Do účtenky nebylo nic přidáno.",
                PriceClose = "Zavřít",
            },

            ["da"] = new()
            {
                ItemInfo = "Info om varen",
                ItemInfoPickHint = "Tryk på en vare for at se ingredienser og allergener",
                ItemInfoCancel = "Annuller",
                PriceCheck = "Pristjek",
                PriceTitle = "Pristjek",
                PriceIntro = "Scan en vare, eller skriv navn eller kode — intet føjes til bonen.",
                PricePlaceholder = "Stregkode, PLU eller navn",
                PriceNotFound = "Intet fundet for »{q}«.",
                PriceMore = "Viser de første {n} — indsnævr søgningen.",
                PriceLabel = "Pris",
                PriceStopped = "På stoplisten — ikke til salg nu",
                PriceNotAdded = "Intet blev føjet til bonen.",
                PriceClose = "Luk",
            },

            ["de"] = new()
            {
                ItemInfo = "Artikelinfo",
                ItemInfoPickHint = "Tippen Sie auf einen Artikel, um Zutaten und Allergene zu sehen",
                ItemInfoCancel = "Abbrechen",
                PriceCheck = "Preis prüfen",
                PriceTitle = "Preis prüfen",
                PriceIntro = "Scannen Sie einen Artikel oder geben Sie Namen oder Code ein — dem Bon wird nichts hinzugefügt.",
                PricePlaceholder = "Barcode, PLU oder Name",
                PriceFind = "Suchen",
                PriceNotFound = "Nichts gefunden für „{q}“.",
                PriceMore = "Die ersten {n} werden angezeigt — grenzen Sie die Suche ein.",
                PriceLabel = "Preis",
                PriceStopped = "Auf der Stoppliste — derzeit nicht im Verkauf",
                PriceNotAdded = "Dem Bon wurde nichts hinzugefügt.",
                PriceClose = "Schließen",
            },

            ["el"] = new()
            {
                ItemInfo = "Πληροφορίες είδους",
                ItemInfoPickHint = "Πατήστε ένα είδος για να δείτε τα συστατικά και τα αλλεργιογόνα",
                ItemInfoCancel = "Ακύρωση",
                PriceCheck = "Έλεγχος τιμής",
                PriceTitle = "Έλεγχος τιμής",
                PriceIntro = "Σαρώστε ένα προϊόν ή πληκτρολογήστε το όνομα ή τον κωδικό του — τίποτα δεν προστίθεται στην απόδειξη.",
                PricePlaceholder = "Γραμμωτός κώδικας, PLU ή όνομα",
                PriceFind = "Εύρεση",
                PriceNotFound = "Δεν βρέθηκε τίποτα για «{q}».",
                PriceMore = "Εμφανίζονται τα πρώτα {n} — περιορίστε την αναζήτηση.",
                PriceLabel = "Τιμή",
                PriceStopped = "Στη λίστα διακοπής — δεν πωλείται αυτή τη στιγμή",
                PriceNotAdded = "Δεν προστέθηκε τίποτα στην απόδειξη.",
                PriceClose = "Κλείσιμο",
            },

            ["es"] = new()
            {
                ToGo = "Para llevar",
                DineIn = "En el local",
                DeliveryHint = "Entrega a domicilio: cambia el tipo en el selector de tipo de pedido",
                ItemInfo = "Info del plato",
                ItemInfoPickHint = "Toque un plato para ver sus ingredientes y alérgenos",
                ItemInfoCancel = "Cancelar",
                DrawerOpen = "Abrir cajón de dinero",
                NeedBridge = "Requiere Garvora Bridge con un cajón de dinero conectado.",
                DrawerTitle = "Abrir el cajón de dinero",
                DrawerHint = "El cajón se abrirá sin una venta. El motivo y quién lo abrió quedarán en el registro de operaciones sensibles.",
                DrawerReason = "Motivo",
                ReasonChange = "Dar cambio / cambiar un billete",
                ReasonCashCheck = "Revisar el efectivo",
                ReasonMistake = "Corregir un error",
                ReasonOther = "Otro",
                DrawerComment = "Comentario",
                DrawerCommentRequired = "Describe el motivo.",
                DrawerConfirm = "Abrir cajón",
                DrawerOpened = "Cajón de dinero abierto",
                DrawerFailed = "El cajón no se abrió. Revisa Garvora Bridge y la impresora.",
                Cancel = "Cancelar",
                PriceCheck = "Consultar precio",
                PriceTitle = "Consultar precio",
                PriceIntro = "Escanee un artículo o escriba su nombre o código — no se añade nada al ticket.",
                PricePlaceholder = "Código de barras, PLU o nombre",
                PriceFind = "Buscar",
                PriceNotFound = "No se encontró nada para «{q}».",
                PriceMore = "Se muestran los primeros {n} — afine la búsqueda.",
                PriceLabel = "Precio",
                PriceStopped = "En la lista de parada — ahora no se vende",
                PriceNotAdded = "No se añadió nada al ticket.",
                PriceClose = "Cerrar",
                CreditLimit = "Crédito {left}",
                CreditNone = "Crédito: sin límite",
                CreditBlocked = "Sin crédito",
                CreditLoading = "Crédito…",
                CreditUnavailable = "Crédito: sin verificar",
                CreditTitle = "Debe {debt} · límite {limit} · quedan {left} ({source}).",
                CreditTitleNone = "Debe {debt}, sin límite de crédito.",
                CreditCheckedAt = "Verificado: {date}.",
                CreditTitleBlocked = "La venta a crédito a este cliente está desactivada (ficha del cliente → Deudas). Debe {debt}.",
                CreditTitleUnavailable = "No se pudo leer el registro de deudas — se desconoce el límite; no vendas a crédito de memoria.",
                CreditSourceCustomer = "límite del cliente",
                CreditSourceLocation = "límite del local",
                Lock = "Bloquear caja",
                LockTitle = "Caja bloqueada",
                LockedBy = "Bloqueada por {name}",
                LockHint = "Ingresa un PIN del personal para continuar. Quien desbloquee la caja será el cajero activo.",
                LockSignOut = "Cerrar sesión",
                LockSignOutHint = "¿No tienes PIN? Cierra sesión: la caja volverá a abrirse al entrar con la contraseña de la cuenta.",
            },

            ["fa"] = new()
            {
                ItemInfo = "اطلاعات مورد",
                ItemInfoPickHint = "برای دیدن مواد تشکیل\u200Cدهنده و آلرژن\u200Cها روی یک مورد بزنید",
                ItemInfoCancel = "لغو",
                PriceCheck = "بررسی قیمت",
                PriceTitle = "بررسی قیمت",
                PriceIntro = "کالایی را اسکن کنید یا نام یا کد آن را بنویسید — چیزی به رسید اضافه نمی\u200Cشود.",
                PricePlaceholder = "بارکد، PLU یا نام",
                PriceFind = "یافتن",
                PriceNotFound = "برای «{q}» چیزی پیدا نشد.",
                PriceMore = "{n} مورد اول نمایش داده شد — جست\u200Cوجو را دقیق\u200Cتر کنید.",
                PriceLabel = "قیمت",
                PriceStopped = "در فهرست توقف — اکنون برای فروش نیست",
                PriceNotAdded = "در رسید چیزی اضافه نشد.",
                PriceClose = "بستن",
            },

            ["fi"] = new()
            {
                ItemInfo = "Tuotetiedot",
                ItemInfoPickHint = "Napauta tuotetta nähdäksesi ainesosat ja allergeenit",
                ItemInfoCancel = "Peruuta",
                PriceCheck = "Hintatarkistus",
                PriceTitle = "Hintatarkistus",
                PriceIntro = "Skannaa tuote tai kirjoita sen nimi tai koodi — kuittiin ei lisätä mitään.",
                PricePlaceholder = "Viivakoodi, PLU tai nimi",
                PriceFind = "Hae",
                PriceNotFound = "Haulla ”{q}” ei löytynyt mitään.",
                PriceMore = "Näytetään ensimmäiset {n} — tarkenna hakua.",
                PriceLabel = "Hinta",
                PriceStopped = "Pysäytyslistalla — ei tällä hetkellä myynnissä",
                PriceNotAdded = "Kuittiin ei lisätty mitään.",
                PriceClose = "Sulje",
            },

            ["fr"] = new()
            {
                ItemInfo = "Infos de l’article",
                ItemInfoPickHint = "Touchez un article pour voir ses ingrédients et allergènes",
                ItemInfoCancel = "Annuler",
                PriceCheck = "Vérifier le prix",
                PriceTitle = "Vérifier le prix",
                PriceIntro = "Scannez un article ou saisissez son nom ou son code — rien n’est ajouté au ticket.",
                PricePlaceholder = "Code-barres, PLU ou nom",
                PriceFind = "Rechercher",
                PriceNotFound = "Aucun résultat pour « {q} ».",
                PriceMore = "Les {n} premiers sont affichés — affinez la recherche.",
                PriceLabel = "Prix",
                PriceStopped = "Sur la liste d’arrêt — non vendu actuellement",
                PriceNotAdded = "Rien n’a été ajouté au ticket.",
                PriceClose = "Fermer",
            },

            ["he"] = new()
            {
                ItemInfo = "פרטי הפריט",
                ItemInfoPickHint = "הקישו על פריט כדי לראות את הרכיבים והאלרגנים שלו",
                ItemInfoCancel = "ביטול",
                PriceCheck = "בדיקת מחיר",
                PriceTitle = "בדיקת מחיר",
                PriceIntro = "סרקו פריט או הקלידו את שמו או הקוד שלו — שום דבר לא יתווסף לחשבון.",
                PricePlaceholder = "ברקוד, PLU או שם",
                PriceFind = "חיפוש",
                PriceNotFound = "לא נמצא דבר עבור „{q}“.",
                PriceMore = "מוצגים {n} הראשונים — דייקו את החיפוש.",
                PriceLabel = "מחיר",
                PriceStopped = "ברשימת העצירה — כרגע לא נמכר",
                PriceNotAdded = "לא נוסף דבר לקבלה.",
                PriceClose = "סגירה",
            },

            ["hi"] = new()
            {
                ItemInfo = "आइटम की जानकारी",
                ItemInfoPickHint = "सामग्री और एलर्जी कारक देखने के लिए किसी आइटम पर टैप करें",
                ItemInfoCancel = "रद्द करें",
                PriceCheck = "कीमत जांचें",
                PriceTitle = "कीमत जांचें",
                PriceIntro = "आइटम स्कैन करें या उसका नाम या कोड लिखें — टिकट में कुछ नहीं जुड़ता.",
                PricePlaceholder = "बारकोड, PLU या नाम",
                PriceFind = "खोजें",
                PriceNotFound = "“{q}” के लिए कुछ नहीं मिला.",
                PriceMore = "पहले {n} दिखाए गए हैं — खोज को सीमित करें.",
                PriceLabel = "कीमत",
                PriceStopped = "स्टॉप-लिस्ट में — अभी बिक्री पर नहीं",
                PriceNotAdded = "बिल में कुछ नहीं जोड़ा गया।",
                PriceClose = "बंद करें",
            },

            ["hr"] = new()
            {
                ItemInfo = "Informacije o stavci",
                ItemInfoPickHint = "Dodirnite stavku da vidite sastojke i alergene",
                ItemInfoCancel = "Odustani",
                PriceCheck = "Provjera cijene",
                PriceTitle = "Provjera cijene",
                PriceIntro = "Skenirajte artikl ili upišite njegov naziv ili šifru — ništa se ne dodaje na račun.",
                PricePlaceholder = "Crtični kod, PLU ili naziv",
                PriceFind = "Pronađi",
                PriceNotFound = "Ništa nije pronađeno za „{q}“.",
                PriceMore = "Prikazano je prvih {n} — suzite pretragu.",
                PriceLabel = "Cijena",
                PriceStopped = "Na stop-listi — trenutačno nije u prodaji",
                PriceNotAdded = "Na račun ništa nije dodano.",
                PriceClose = "Zatvori",
            },

            ["hu"] = new()
            {
                ItemInfo = "Tétel adatai",
                ItemInfoPickHint = "Érintsen meg egy tételt az összetevők és az allergének megtekintéséhez",
                ItemInfoCancel = "Mégse",
                PriceCheck = "Ár ellenőrzése",
                PriceTitle = "Ár ellenőrzése",
                PriceIntro = "Olvasson be egy terméket, vagy írja be a nevét vagy kódját — a nyugtához nem kerül semmi.",
                PricePlaceholder = "Vonalkód, PLU vagy név",
                PriceFind = "Keresés",
                PriceNotFound = "Nincs találat erre: „{q}”.",
                PriceMore = "Az első {n} látható — szűkítse a keresést.",
                PriceLabel = "Ár",
                PriceStopped = "A stoplistán — jelenleg nem kapható",
                PriceNotAdded = "Semmi nem került a bizonylatra.",
                PriceClose = "Bezárás",
            },

            ["hy"] = new()
            {
                ItemInfo = "Դիրքի մասին",
                ItemInfoPickHint = "Հպեք դիրքին՝ բաղադրությունն ու ալերգենները տեսնելու համար",
                ItemInfoCancel = "Չեղարկել",
                PriceCheck = "Ստուգել գինը",
                PriceTitle = "Ստուգել գինը",
                PriceIntro = "Սկանավորեք ապրանքը կամ մուտքագրեք անունը կամ կոդը — կտրոնին ոչինչ չի ավելանում.",
                PricePlaceholder = "Շտրիխկոդ, PLU կամ անուն",
                PriceFind = "Գտնել",
                PriceNotFound = "«{q}» հարցմամբ ոչինչ չի գտնվել.",
                PriceMore = "Ցուցադրված են առաջին {n}-ը — ճշտեք որոնումը.",
                PriceLabel = "Գին",
                PriceStopped = "Ստոպ-ցուցակում — այժմ վաճառքում չէ",
                PriceNotAdded = "Չեկին ոչինչ չի ավելացվել.",
                PriceClose = "Փակել",
            },

            ["id"] = new()
            {
                ItemInfo = "Info item",
                ItemInfoPickHint = "Ketuk item untuk melihat bahan dan alergennya",
                ItemInfoCancel = "Batal",
                PriceCheck = "Cek harga",
                PriceTitle = "Cek harga",
                PriceIntro = "Pindai item atau ketik nama atau kodenya — tidak ada yang ditambahkan ke tagihan.",
                PricePlaceholder = "Barcode, PLU, atau nama",
                PriceFind = "Cari",
                PriceNotFound = "Tidak ada hasil untuk “{q}”.",
                PriceMore = "Menampilkan {n} pertama — persempit pencarian.",
                PriceLabel = "Harga",
                PriceStopped = "Ada di daftar stop — saat ini tidak dijual",
                PriceNotAdded = "Tidak ada yang ditambahkan ke struk.",
                PriceClose = "Tutup",
            },

            ["it"] = new()
            {
                ItemInfo = "Info sul piatto",
                ItemInfoPickHint = "Toccare un piatto per vedere ingredienti e allergeni",
                ItemInfoCancel = "Annulla",
                PriceCheck = "Controlla prezzo",
                PriceTitle = "Controlla prezzo",
                PriceIntro = "Scansioni un articolo o digiti il nome o il codice — nulla viene aggiunto allo scontrino.",
                PricePlaceholder = "Codice a barre, PLU o nome",
                PriceFind = "Cerca",
                PriceNotFound = "Nessun risultato per “{q}”.",
                PriceMore = "Mostrati i primi {n} — affini la ricerca.",
                PriceLabel = "Prezzo",
                PriceStopped = "In lista stop — al momento non in vendita",
                PriceNotAdded = "Nulla è stato aggiunto allo scontrino.",
                PriceClose = "Chiudi",
            },

            ["ja"] = new()
            {
                ItemInfo = "アイテム情報",
                ItemInfoPickHint = "アイテムをタップすると、原材料とアレルゲンが表示されます",
                ItemInfoCancel = "キャンセル",
                PriceCheck = "価格確認",
                PriceTitle = "価格確認",
                PriceIntro = "商品をスキャンするか、名前またはコードを入力してください—伝票には何も追加されません。",
                PricePlaceholder = "バーコード、PLU、または名前",
                PriceFind = "検索",
                PriceNotFound = "「{q}」に該当するものはありません。",
                PriceMore = "先頭の{n}件を表示中—検索条件を絞り込んでください。",
                PriceLabel = "価格",
                PriceStopped = "ストップリスト入り—現在販売していません",
                PriceNotAdded = "伝票には何も追加されていません。",
                PriceClose = "閉じる",
            },

            ["ka"] = new()
            {
                ItemInfo = "პოზიციის ინფორმაცია",
                ItemInfoPickHint = "შეეხეთ პოზიციას შემადგენლობისა და ალერგენების სანახავად",
                ItemInfoCancel = "გაუქმება",
                DrawerOpen = "ყუთის გახსნა",
                NeedBridge = "საჭიროა Garvora Bridge მიერთებული ფულის ყუთით.",
                DrawerTitle = "ფულის ყუთის გახსნა",
                DrawerHint = "ყუთი იხსნება გაყიდვის გარეშე. მიზეზი და ვინ გახსნა, იწერება სახიფათო ოპერაციების ჟურნალში.",
                DrawerReason = "მიზეზი",
                ReasonChange = "ხურდის მიცემა / კუპიურის დახურდავება",
                ReasonCashCheck = "ნაღდი ფულის შემოწმება",
                ReasonMistake = "შეცდომის გასწორება",
                ReasonOther = "სხვა",
                DrawerComment = "კომენტარი",
                DrawerCommentRequired = "აღწერეთ მიზეზი.",
                DrawerConfirm = "ყუთის გახსნა",
                DrawerOpened = "ფულის ყუთი გაიხსნა",
                DrawerFailed = "ყუთი არ გაიხსნა — შეამოწმეთ Garvora Bridge და პრინტერი.",
                Cancel = "გაუქმება",
                PriceCheck = "ფასის შემოწმება",
                PriceTitle = "ფასის შემოწმება",
                PriceIntro = "დაასკანერეთ პროდუქტი ან შეიყვანეთ მისი სახელი ან კოდი — ჩეკში არაფერი დაემატება.",
                PricePlaceholder = "შტრიხკოდი, PLU ან სახელი",
                PriceFind = "ძებნა",
                PriceNotFound = "„{q}“-ზე ვერაფერი მოიძებნა.",
                PriceMore = "ნაჩვენებია პირველი {n} — დააზუსტეთ ძებნა.",
                PriceLabel = "ფასი",
                PriceStopped = "სტოპ-სიაშია — ამჟამად არ იყიდება",
                PriceNotAdded = "ჩეკში არაფერი დაემატა.",
                PriceClose = "დახურვა",
                CreditLimit = "ნისიად {left}",
                CreditNone = "ნისიად: ლიმიტის გარეშე",
                CreditBlocked = "ნისიად არა",
                CreditLoading = "ნისია…",
                CreditUnavailable = "ნისია: არ შემოწმდა",
                CreditTitle = "ვალი {debt} · ლიმიტი {limit} · დარჩა {left} ({source}).",
                CreditTitleNone = "ვალი {debt}, ლიმიტი არ არის.",
                CreditCheckedAt = "შემოწმდა {date}-ზე.",
                CreditTitleBlocked = "ამ კლიენტზე ნისიად გაყიდვა გამორთულია (კლიენტის ბარათი → ვალები). ვალი {debt}.",
                CreditTitleUnavailable = "ვალების წიგნი ვერ წაიკითხა — ლიმიტი უცნობია, ნისიად „მეხსიერებით“ ნუ გაყიდით.",
                CreditSourceCustomer = "კლიენტის ლიმიტი",
                CreditSourceLocation = "წერტილის ლიმიტი",
                Lock = "სალაროს დაბლოკვა",
                LockTitle = "სალარო დაბლოკილია",
                LockedBy = "დაბლოკა: {name}",
                LockHint = "გასაგრძელებლად შეიყვანეთ თანამშრომლის PIN. ვინც განბლოკავს, ის გახდება მოლარე.",
                LockSignOut = "გასვლა",
                LockSignOutHint = "PIN არ გაქვთ? გადით ანგარიშიდან — სალარო ისევ გაიხსნება ანგარიშის პაროლით შესვლის შემდეგ.",
            },

            ["kk"] = new()
            {
                ItemInfo = "Позиция туралы",
                ItemInfoPickHint = "Құрамы мен аллергендерін көру үшін позицияны түртіңіз",
                ItemInfoCancel = "Бас тарту",
                PriceCheck = "Бағаны тексеру",
                PriceTitle = "Бағаны тексеру",
                PriceIntro = "Тауарды сканерлеңіз немесе атауын не кодын енгізіңіз — чекке ештеңе қосылмайды.",
                PricePlaceholder = "Штрихкод, PLU немесе атауы",
                PriceFind = "Табу",
                PriceNotFound = "«{q}» сұрауы бойынша ештеңе табылмады.",
                PriceMore = "Алғашқы {n} көрсетілді — іздеуді нақтылаңыз.",
                PriceLabel = "Бағасы",
                PriceStopped = "Стоп-тізімде — қазір сатылмайды",
                PriceNotAdded = "Чекке ештеңе қосылмады.",
                PriceClose = "Жабу",
            },

            ["ko"] = new()
            {
                ItemInfo = "항목 정보",
                ItemInfoPickHint = "항목을 탭하면 재료와 알레르기 유발 물질을 볼 수 있습니다",
                ItemInfoCancel = "취소",
                PriceCheck = "가격 확인",
                PriceTitle = "가격 확인",
                PriceIntro = "상품을 스캔하거나 이름 또는 코드를 입력하세요 — 주문서에는 아무것도 추가되지 않습니다.",
                PricePlaceholder = "바코드, PLU 또는 이름",
                PriceFind = "찾기",
                PriceNotFound = "“{q}”에 대한 결과가 없습니다.",
                PriceMore = "처음 {n}개를 표시 중입니다 — 검색 범위를 좁혀 주세요.",
                PriceLabel = "가격",
                PriceStopped = "스톱리스트 — 현재 판매 중이 아님",
                PriceNotAdded = "영수증에 아무것도 추가되지 않았습니다.",
                PriceClose = "닫기",
            },

            ["lt"] = new()
            {
                ItemInfo = "Pozicijos informacija",
                ItemInfoPickHint = "Palieskite poziciją, kad pamatytumėte sudėtį ir alergenus",
                ItemInfoCancel = "Atšaukti",
                PriceCheck = "Kainos patikra",
                PriceTitle = "Kainos patikra",
                PriceIntro = "Nuskaitykite prekę arba įveskite jos pavadinimą ar kodą — į čekį nieko nepridedama.",
                PricePlaceholder = "Brūkšninis kodas, PLU arba pavadinimas",
                PriceFind = "Rasti",
                PriceNotFound = "Pagal „{q}“ nieko nerasta.",
                PriceMore = "Rodomi pirmi {n} — patikslinkite paiešką.",
                PriceLabel = "Kaina",
                PriceStopped = "Stop sąraše — šiuo metu neparduodama",
                PriceNotAdded = "Į kvitą nieko nepridėta.",
                PriceClose = "Uždaryti",
            },

            ["mk"] = new()
            {
                ItemInfo = "Информации за ставката",
                ItemInfoPickHint = "Допрете ставка за да ги видите состојките и алергените",
                ItemInfoCancel = "Откажи",
                PriceCheck = "Проверка на цена",
                PriceTitle = "Проверка на цена",
                PriceIntro = "Скенирајте артикл или внесете име или шифра — ништо не се додава на сметката.",
                PricePlaceholder = "Баркод, PLU или име",
                PriceFind = "Најди",
                PriceNotFound = "Ништо не е пронајдено за „{q}“.",
                PriceMore = "Прикажани се првите {n} — прецизирајте го пребарувањето.",
                PriceLabel = "Цена",
                PriceStopped = "На стоп-листата — моментално не се продава",
                PriceNotAdded = "На сметката ништо не е додадено.",
                PriceClose = "Затвори",
            },

            ["ms"] = new()
            {
                ItemInfo = "Maklumat item",
                ItemInfoPickHint = "Ketik item untuk melihat bahan dan alergen",
                ItemInfoCancel = "Batal",
                PriceCheck = "Semak harga",
                PriceTitle = "Semak harga",
                PriceIntro = "Imbas item atau taip nama atau kodnya — tiada apa ditambah pada bil.",
                PricePlaceholder = "Kod bar, PLU atau nama",
                PriceFind = "Cari",
                PriceNotFound = "Tiada hasil untuk “{q}”.",
                PriceMore = "Memaparkan {n} pertama — perincikan carian.",
                PriceLabel = "Harga",
                PriceStopped = "Dalam senarai henti — tidak dijual sekarang",
                PriceNotAdded = "Tiada apa-apa ditambah pada resit.",
                PriceClose = "Tutup",
            },

            ["mt"] = new()
            {
                ItemInfo = "Info dwar l-oġġett",
                ItemInfoPickHint = "Messu oġġett biex tara l-ingredjenti u l-allerġeni",
                ItemInfoCancel = "Ikkanċella",
                PriceCheck = "Iċċekkja l-prezz",
                PriceTitle = "Iċċekkja l-prezz",
                PriceIntro = "Skennja oġġett jew ittajpja ismu jew il-kodiċi — xejn ma jiżdied mal-kont.",
                PricePlaceholder = "Barcode, PLU jew isem",
                PriceFind = "Fittex",
                PriceNotFound = "Ma nstab xejn għal “{q}”.",
                PriceMore = "Qed jintwerew l-ewwel {n} — irfina t-tfittxija.",
                PriceLabel = "Prezz",
                PriceStopped = "Fil-lista tal-waqfien — mhux fil-bejgħ bħalissa",
                PriceNotAdded = "Ma ġie miżjud xejn mal-irċevuta.",
                PriceClose = "Agħlaq",
            },

            ["nl"] = new()
            {
                ItemInfo = "Iteminfo",
                ItemInfoPickHint = "Tik op een item om de ingrediënten en allergenen te zien",
                ItemInfoCancel = "Annuleren",
                PriceCheck = "Prijscontrole",
                PriceTitle = "Prijscontrole",
                PriceIntro = "Scan een artikel of typ de naam of code — er wordt niets aan de bon toegevoegd.",
                PricePlaceholder = "Barcode, PLU of naam",
                PriceFind = "Zoeken",
                PriceNotFound = "Niets gevonden voor „{q}”.",
                PriceMore = "De eerste {n} worden getoond — verfijn de zoekopdracht.",
                PriceLabel = "Prijs",
                PriceStopped = "Op de stoplijst — nu niet in de verkoop",
                PriceNotAdded = "Er is niets aan de bon toegevoegd.",
                PriceClose = "Sluiten",
            },

            ["no"] = new()
            {
                ItemInfo = "Produktinfo",
                ItemInfoPickHint = "Trykk på et produkt for å se ingredienser og allergener",
                ItemInfoCancel = "Avbryt",
                PriceCheck = "Prissjekk",
                PriceTitle = "Prissjekk",
                PriceIntro = "Skann en vare eller skriv navn eller kode — ingenting legges til på bongen.",
                PricePlaceholder = "Strekkode, PLU eller navn",
                PriceFind = "Finn",
                PriceNotFound = "Fant ingenting for «{q}».",
                PriceMore = "Viser de første {n} — begrens søket.",
                PriceLabel = "Pris",
                PriceStopped = "På stopplisten — ikke til salgs nå",
                PriceNotAdded = "Ingenting ble lagt til på kvitteringen.",
                PriceClose = "Lukk",
            },

            ["pl"] = new()
            {
                ItemInfo = "Info o pozycji",
                ItemInfoPickHint = "Dotknij pozycji, aby zobaczyć skład i alergeny",
                ItemInfoCancel = "Anuluj",
                PriceCheck = "Sprawdź cenę",
                PriceTitle = "Sprawdź cenę",
                PriceIntro = "Proszę zeskanować towar albo wpisać jego nazwę lub kod — nic nie zostanie dodane do paragonu.",
                PricePlaceholder = "Kod kreskowy, PLU lub nazwa",
                PriceFind = "Znajdź",
                PriceNotFound = "Brak wyników dla „{q}”.",
                PriceMore = "Pokazano pierwsze {n} — proszę doprecyzować wyszukiwanie.",
                PriceLabel = "Cena",
                PriceStopped = "Na stop-liście — obecnie niedostępne w sprzedaży",
                PriceNotAdded = "Do paragonu nic nie dodano.",
                PriceClose = "Zamknij",
            },

            ["pt"] = new()
            {
                ToGo = "Para viagem",
                DineIn = "No local",
                DeliveryHint = "Delivery: altere o tipo no seletor de tipo de pedido",
                ItemInfo = "Info do item",
                ItemInfoPickHint = "Toque em um item para ver os ingredientes e alérgenos",
                ItemInfoCancel = "Cancelar",
                DrawerOpen = "Abrir gaveta de dinheiro",
                NeedBridge = "Requer Garvora Bridge com uma gaveta de dinheiro conectada.",
                DrawerTitle = "Abrir a gaveta de dinheiro",
                DrawerHint = "A gaveta será aberta sem uma venda. O motivo e quem abriu ficarão no histórico de operações sensíveis.",
                DrawerReason = "Motivo",
                ReasonChange = "Dar troco / trocar uma cédula",
                ReasonCashCheck = "Conferir o dinheiro",
                ReasonMistake = "Corrigir um erro",
                ReasonOther = "Outro",
                DrawerComment = "Comentário",
                DrawerCommentRequired = "Descreva o motivo.",
                DrawerConfirm = "Abrir gaveta",
                DrawerOpened = "Gaveta de dinheiro aberta",
                DrawerFailed = "A gaveta não abriu. Verifique o Garvora Bridge e a impressora.",
                Cancel = "Cancelar",
                PriceCheck = "Verificar preço",
                PriceTitle = "Verificar preço",
                PriceIntro = "Escaneie um item ou digite o nome ou o código — nada é adicionado à conta.",
                PricePlaceholder = "Código de barras, PLU ou nome",
                PriceFind = "Buscar",
                PriceNotFound = "Nada encontrado para “{q}”.",
                PriceMore = "Exibindo os primeiros {n} — refine a busca.",
                PriceLabel = "Preço",
                PriceStopped = "Na lista de parada — não está à venda agora",
                PriceNotAdded = "Nada foi adicionado ao cupom.",
                PriceClose = "Fechar",
                CreditLimit = "Crédito {left}",
                CreditNone = "Crédito: sem limite",
                CreditBlocked = "Sem crédito",
                CreditLoading = "Crédito…",
                CreditUnavailable = "Crédito: não verificado",
                CreditTitle = "Deve {debt} · limite {limit} · restam {left} ({source}).",
                CreditTitleNone = "Deve {debt}, sem limite de crédito.",
                CreditCheckedAt = "Verificado em {date}.",
                CreditTitleBlocked = "A venda a crédito para este cliente está desativada (cadastro do cliente → Dívidas). Deve {debt}.",
                CreditTitleUnavailable = "Não foi possível ler o registro de dívidas — o limite é desconhecido; não venda a crédito de memória.",
                CreditSourceCustomer = "limite do cliente",
                CreditSourceLocation = "limite da unidade",
                Lock = "Bloquear caixa",
                LockTitle = "Caixa bloqueado",
                LockedBy = "Bloqueado por {name}",
                LockHint = "Digite um PIN da equipe para continuar. Quem desbloquear será o operador de caixa ativo.",
                LockSignOut = "Sair",
                LockSignOutHint = "Não tem PIN? Saia: o caixa será aberto novamente ao entrar com a senha da conta.",
            },

            ["ro"] = new()
            {
                ItemInfo = "Info produs",
                ItemInfoPickHint = "Atingeți un produs pentru a vedea ingredientele și alergenii",
                ItemInfoCancel = "Anulează",
                PriceCheck = "Verifică prețul",
                PriceTitle = "Verifică prețul",
                PriceIntro = "Scanați un articol sau introduceți numele ori codul — nu se adaugă nimic pe bon.",
                PricePlaceholder = "Cod de bare, PLU sau nume",
                PriceFind = "Caută",
                PriceNotFound = "Nimic găsit pentru „{q}”.",
                PriceMore = "Se afișează primele {n} — rafinați căutarea.",
                PriceLabel = "Preț",
                PriceStopped = "Pe lista de oprire — momentan nu se vinde",
                PriceNotAdded = "Nimic nu a fost adăugat pe bon.",
                PriceClose = "Închide",
            },

            ["ru"] = new()
            {
                ToGo = "С собой",
                DineIn = "В зале",
                DeliveryHint = "Доставка: тип меняется в чипе типа заказа",
                ItemInfo = "Состав и аллергены",
                ItemInfoPickHint = "Коснитесь позиции — покажем состав и аллергены",
                ItemInfoCancel = "Отмена",
                DrawerOpen = "Открыть ящик",
                NeedBridge = "Нужен Garvora Bridge с подключённым денежным ящиком.",
                DrawerTitle = "Открыть денежный ящик",
                DrawerHint = "Ящик откроется без продажи. Причина и кто открыл попадут в журнал опасных операций.",
                DrawerReason = "Причина",
                ReasonChange = "Размен / выдать сдачу",
                ReasonCashCheck = "Проверить наличные",
                ReasonMistake = "Исправить ошибку",
                ReasonOther = "Другое",
                DrawerComment = "Комментарий",
                DrawerCommentRequired = "Опишите причину.",
                DrawerConfirm = "Открыть ящик",
                DrawerOpened = "Денежный ящик открыт",
                DrawerFailed = "Ящик не открылся — проверьте Garvora Bridge и принтер.",
                Cancel = "Отмена",
                PriceCheck = "Проверить цену",
                PriceTitle = "Проверка цены",
                PriceIntro = "Отсканируйте товар или введите название или код — в чек ничего не добавится.",
                PricePlaceholder = "Штрихкод, PLU или название",
                PriceFind = "Найти",
                PriceNotFound = "По запросу «{q}» ничего не найдено.",
                PriceMore = "Показаны первые {n} — уточните запрос.",
                PriceLabel = "Цена",
                PriceStopped = "В стоп-листе — сейчас не продаётся",
                PriceNotAdded = "В чек ничего не добавлено.",
                PriceClose = "Закрыть",
                CreditLimit = "В долг {left}",
                CreditNone = "В долг: без лимита",
                CreditBlocked = "В долг нельзя",
                CreditLoading = "В долг…",
                CreditUnavailable = "В долг: не проверено",
                CreditTitle = "Должен {debt} · лимит {limit} · осталось {left} ({source}).",
                CreditTitleNone = "Должен {debt}, лимита нет.",
                CreditCheckedAt = "Проверено в {date}.",
                CreditTitleBlocked = "Продажа в долг этому клиенту выключена (карточка клиента → Долги). Должен {debt}.",
                CreditTitleUnavailable = "Тетрадь долгов не прочиталась — лимит неизвестен, в долг «на память» не продавайте.",
                CreditSourceCustomer = "лимит клиента",
                CreditSourceLocation = "лимит точки",
                Lock = "Заблокировать кассу",
                LockTitle = "Касса заблокирована",
                LockedBy = "Заблокировал(а): {name}",
                LockHint = "Введите PIN сотрудника, чтобы продолжить. Кто разблокирует, тот и станет кассиром.",
                LockSignOut = "Выйти",
                LockSignOutHint = "Нет PIN? Выйдите — касса откроется снова после входа по паролю учётной записи.",
            },

            ["sq"] = new()
            {
                ItemInfo = "Info e artikullit",
                ItemInfoPickHint = "Prekni një artikull për të parë përbërësit dhe alergjenët",
                ItemInfoCancel = "Anulo",
                PriceCheck = "Kontrollo çmimin",
                PriceTitle = "Kontrollo çmimin",
                PriceIntro = "Skanoni një artikull ose shkruani emrin apo kodin — asgjë nuk shtohet në kupon.",
                PricePlaceholder = "Barkod, PLU ose emër",
                PriceFind = "Gjej",
                PriceNotFound = "Asgjë e gjetur për “{q}”.",
                PriceMore = "Po shfaqen {n} të parët — saktësoni kërkimin.",
                PriceLabel = "Çmimi",
                PriceStopped = "Në listën e ndalimit — tani nuk shitet",
                PriceNotAdded = "Në faturë nuk u shtua asgjë.",
                PriceClose = "Mbyll",
            },

            ["sr"] = new()
            {
                ItemInfo = "Информације о ставци",
                ItemInfoPickHint = "Додирните ставку да видите састојке и алергене",
                ItemInfoCancel = "Откажи",
                PriceCheck = "Провера цене",
                PriceTitle = "Провера цене",
                PriceIntro = "Скенирајте артикал или унесите његов назив или шифру — ништа се не додаје на рачун.",
                PricePlaceholder = "Бар-код, PLU или назив",
                PriceFind = "Пронађи",
                PriceNotFound = "Ништа није пронађено за „{q}“.",
                PriceMore = "Приказано је првих {n} — сузите претрагу.",
                PriceLabel = "Цена",
                PriceStopped = "На стоп-листи — тренутно није у продаји",
                PriceNotAdded = "На рачун ништа није додато.",
                PriceClose = "Затвори",
            },

            ["sv"] = new()
            {
                ItemInfo = "Artikelinfo",
                ItemInfoPickHint = "Tryck på en artikel för att se ingredienser och allergener",
                ItemInfoCancel = "Avbryt",
                PriceCheck = "Prischeck",
                PriceTitle = "Prischeck",
                PriceIntro = "Skanna en artikel eller skriv namn eller kod — inget läggs till på notan.",
                PricePlaceholder = "Streckkod, PLU eller namn",
                PriceFind = "Sök",
                PriceNotFound = "Inget hittades för ”{q}”.",
                PriceMore = "Visar de första {n} — förfina sökningen.",
                PriceLabel = "Pris",
                PriceStopped = "På stopplistan — säljs inte just nu",
                PriceNotAdded = "Inget lades till på kvittot.",
                PriceClose = "Stäng",
            },

            ["th"] = new()
            {
                ItemInfo = "ข้อมูลรายการ",
                ItemInfoPickHint = "แตะรายการเพื่อดูส่วนประกอบและสารก่อภูมิแพ้",
                ItemInfoCancel = "ยกเลิก",
                PriceCheck = "ตรวจสอบราคา",
                PriceTitle = "ตรวจสอบราคา",
                PriceIntro = "สแกนสินค้าหรือพิมพ์ชื่อหรือรหัส—จะไม่มีการเพิ่มลงในใบเสร็จ",
                PricePlaceholder = "บาร์โค้ด, PLU หรือชื่อ",
                PriceFind = "ค้นหา",
                PriceNotFound = "ไม่พบผลลัพธ์สำหรับ “{q}”",
                PriceMore = "แสดง{n}รายการแรก—ปรับการค้นหาให้แคบลง",
                PriceLabel = "ราคา",
                PriceStopped = "อยู่ในรายการหยุดขาย—ขณะนี้ไม่ได้จำหน่าย",
                PriceNotAdded = "ไม่มีการเพิ่มสิ่งใดในใบเสร็จ",
                PriceClose = "ปิด",
            },

            ["tr"] = new()
            {
                ItemInfo = "Ürün bilgisi",
                ItemInfoPickHint = "İçindekileri ve alerjenleri görmek için bir ürüne dokunun",
                ItemInfoCancel = "İptal",
                PriceCheck = "Fiyat kontrolü",
                PriceTitle = "Fiyat kontrolü",
                PriceIntro = "Bir ürünü tarayın veya adını ya da kodunu yazın — fişe hiçbir şey eklenmez.",
                PricePlaceholder = "Barkod, PLU veya ad",
                PriceFind = "Bul",
                PriceNotFound = "“{q}” için sonuç bulunamadı.",
                PriceMore = "İlk {n} gösteriliyor — aramayı daraltın.",
                PriceLabel = "Fiyat",
                PriceStopped = "Stop listede — şu an satışta değil",
                PriceNotAdded = "Fişe hiçbir şey eklenmedi.",
                PriceClose = "Kapat",
            },

            ["uk"] = new()
            {
                ItemInfo = "Інфо про позицію",
                ItemInfoPickHint = "Торкніться позиції — покажемо склад і алергени",
                ItemInfoCancel = "Скасувати",
                PriceCheck = "Перевірити ціну",
                PriceTitle = "Перевірити ціну",
                PriceIntro = "Відскануйте товар або введіть назву чи код — до чека нічого не додасться.",
                PricePlaceholder = "Штрихкод, PLU або назва",
                PriceFind = "Знайти",
                PriceNotFound = "За запитом «{q}» нічого не знайдено.",
                PriceMore = "Показано перші {n} — уточніть запит.",
                PriceLabel = "Ціна",
                PriceStopped = "У стоп-листі — зараз не продається",
                PriceNotAdded = "До чека нічого не додано.",
                PriceClose = "Закрити",
            },

            ["ur"] = new()
            {
                ItemInfo = "آئٹم کی معلومات",
                ItemInfoPickHint = "اجزاء اور الرجن دیکھنے کے لیے کسی آئٹم پر ٹیپ کریں",
                ItemInfoCancel = "منسوخ کریں",
                PriceCheck = "قیمت چیک کریں",
                PriceTitle = "قیمت چیک کریں",
                PriceIntro = "آئٹم اسکین کریں یا اس کا نام یا کوڈ لکھیں — ٹکٹ میں کچھ شامل نہیں ہوتا۔",
                PricePlaceholder = "بار کوڈ، PLU یا نام",
                PriceFind = "تلاش کریں",
                PriceNotFound = "“{q}” کے لیے کچھ نہیں ملا۔",
                PriceMore = "پہلے {n} دکھائے گئے ہیں — تلاش کو محدود کریں۔",
                PriceLabel = "قیمت",
                PriceStopped = "اسٹاپ لسٹ میں — ابھی فروخت کے لیے نہیں",
                PriceNotAdded = "بل میں کچھ شامل نہیں کیا گیا۔",
                PriceClose = "بند کریں",
            },

            ["uz"] = new()
            {
                ItemInfo = "Pozitsiya haqida",
                ItemInfoPickHint = "Tarkibi va allergenlarini ko‘rish uchun pozitsiyani bosing",
                ItemInfoCancel = "Bekor qilish",
                PriceCheck = "Narxni tekshirish",
                PriceTitle = "Narxni tekshirish",
                PriceIntro = "Tovarni skanerlang yoki nomi yoki kodini kiriting — chekka hech narsa qo‘shilmaydi.",
                PricePlaceholder = "Shtrix-kod, PLU yoki nom",
                PriceFind = "Topish",
                PriceNotFound = "“{q}” bo‘yicha hech narsa topilmadi.",
                PriceMore = "Dastlabki {n} ta ko‘rsatilgan — qidiruvni aniqlashtiring.",
                PriceLabel = "Narx",
                PriceStopped = "Stop-ro‘yxatda — hozir sotilmaydi",
                PriceNotAdded = "Chekka hech narsa qo'shilmadi.",
                PriceClose = "Yopish",
            },

            ["vi"] = new()
            {
                ItemInfo = "Thông tin món",
                ItemInfoPickHint = "Chạm vào một món để xem thành phần và chất gây dị ứng",
                ItemInfoCancel = "Hủy",
                PriceCheck = "Kiểm tra giá",
                PriceTitle = "Kiểm tra giá",
                PriceIntro = "Quét món hàng hoặc nhập tên hay mã — không có gì được thêm vào hóa đơn.",
                PricePlaceholder = "Mã vạch, PLU hoặc tên",
                PriceFind = "Tìm",
                PriceNotFound = "Không tìm thấy kết quả cho “{q}”.",
                PriceMore = "Hiển thị {n} kết quả đầu — hãy thu hẹp tìm kiếm.",
                PriceLabel = "Giá",
                PriceStopped = "Trong danh sách dừng — hiện không bán",
                PriceNotAdded = "Chưa có gì được thêm vào phiếu.",
                PriceClose = "Đóng",
            },

            ["zh"] = new()
            {
                ItemInfo = "菜品信息",
                ItemInfoPickHint = "点按菜品即可查看其配料和过敏原",
                ItemInfoCancel = "取消",
                PriceCheck = "查价",
                PriceTitle = "查价",
                PriceIntro = "扫描商品或输入名称或代码——不会添加到小票。",
                PricePlaceholder = "条码、PLU或名称",
                PriceFind = "查找",
                PriceNotFound = "未找到“{q}”的相关结果。",
                PriceMore = "显示前{n}条——请缩小搜索范围。",
                PriceLabel = "价格",
                PriceStopped = "在停售名单中——目前不在售",
                PriceNotAdded = "小票中未添加任何内容。",
                PriceClose = "关闭",
            },
        };

    /// <summary>
    /// The table of a locale, falling back to <see cref="En"/> for any phrase a language has not been
    /// given yet — a table that was not translated does not empty the button's menu.
    /// </summary>
    public static PosPcCommandTexts ForLocale(string locale)
    {
        // Normalises the tag before lookup. Null becomes an empty string, surrounding spaces go,
        // letters are lowered invariantly, and only the part before the first '-' or '_' is kept.
        // Examples: " PT-br " gives "pt"; "zh_Hant_TW" gives "zh"; "sr-Latn" gives "sr". Split on
        // a string with neither separator returns the whole string as element 0, so an empty or
        // null input yields "", which matches no key and ends at En rather than throwing.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];

        // iOS/Android have returned the old ISO 639 codes since nb-NO / he-IL / in-ID existed; a .NET
        // culture name would miss every table below and this register would open in English.
        tag = tag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => tag };

        // An unknown or empty tag returns En instead of failing, so a caller always gets a
        // complete table. Lookups for "en" and for unknown tags both return the same En instance.
        // Callers share these instances and cannot change them, because every property is
        // init-only. Fill, below, replaces each ordinal occurrence of "{name}" with the value and
        // returns the text unchanged when the placeholder is absent.
        return ByLocale.TryGetValue(tag, out var t) ? t : En;
    }

    /// <summary>{name} → <paramref name="value"/>. Ordinal, one name per phrase.</summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
