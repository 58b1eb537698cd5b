/*
 * Holds the user-facing lines, one set per language, that report how a bill-status command's save
 * or apply went: in progress, failed, queued for later sending, or refused for a reason. For turns
 * a language tag into one of the shared static sets, and English is the fallback. Why then maps a
 * refusal category onto one of the five refusal lines of that set. Saving, SaveFailed and Queued
 * are not reachable through Why and are read directly from the properties. All sets are built once
 * in static fields and handed out as the same instances on every call.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Per-language user-facing lines for the save/apply outcome of a bill-status command.</summary>
public sealed record PosBillAutoSaveTexts(
    string Saving = "Saving the bill…",
    string SaveFailed = "Couldn't save the bill — the ticket is kept, try again",
    string NoLines = "Add items to the ticket first",
    string Offline = "No connection — this works again when the register is back online",
    string Busy = "The ticket is being saved — one moment",
    string Delivery = "A delivery order gets its bill after “Send to courier”",
    string NothingDue = "Nothing to pay: the bill is empty or already paid",
    string Queued = "The server didn't confirm — the order is saved and will be sent automatically; open the bill from “Open bills”")
{
    /// <summary>
    /// Picks the text set for a language tag by its primary subtag only, so region or script parts
    /// never pick a different set. It never returns null: a null, empty or unknown tag yields En.
    /// </summary>
    public static PosBillAutoSaveTexts For(string lang)
    {
        // Null is read as "en". Splitting on both '-' and '_' keeps only the part before the first
        // separator, and lowercasing runs after the split. For example, "pt-BR" becomes "pt",
        // "zh_Hant" becomes "zh" and "RU" becomes "ru". An empty string splits to a single empty
        // element, which no table key matches.
        string key = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
        // Because lowercasing already happened, "GE" and "ge-x" both become "ge", and that key is
        // looked up as "ka". The table has no "en" entry, so English is always reached through the
        // fallback branch, as is any language without an entry.
        return Table.TryGetValue(key == "ge" ? "ka" : key, out PosBillAutoSaveTexts? t) ? t : En;
    }

    /// <summary>One line for a refusal category; null for a category without one.</summary>
    public string Why(PosCommandWhyKind kind) => kind switch
    {
        PosCommandWhyKind.NoLines => NoLines,
        PosCommandWhyKind.Offline => Offline,
        PosCommandWhyKind.Busy => Busy,
        PosCommandWhyKind.Delivery => Delivery,
        PosCommandWhyKind.NothingDue => NothingDue,
        _ => null!,
    };

    /// <summary>
    /// Built from the record's parameter defaults alone, so the English wording lives in the
    /// record's parameter list and not in the table. For returns this instance for every tag
    /// without a table entry. Positional record properties are init-only, so a caller wanting
    /// changed wording gets a copy through a with-expression and leaves this shared set untouched.
    /// </summary>
    public static readonly PosBillAutoSaveTexts En = new();

    /// <summary>
    /// Keys must be lowercase primary subtags, because For lowercases before the lookup and the
    /// comparer is ordinal. An entry keyed "DE" would never be found. Every entry passes all eight
    /// named arguments. An entry that left one out would show that single line in English while the
    /// rest stay translated.
    /// </summary>
    private static readonly Dictionary<string, PosBillAutoSaveTexts> Table =
        new(StringComparer.Ordinal)
        {
            ["ru"] = new(
                Saving: "Сохраняем счёт…",
                SaveFailed: "Не удалось сохранить счёт — чек на месте, попробуйте ещё раз",
                NoLines: "Сначала добавьте позиции в чек",
                Offline: "Нет сети — команда заработает, когда касса снова будет в сети",
                Busy: "Чек сохраняется — секунду",
                Delivery: "У заказа доставки счёт появится после «Отправить курьеру»",
                NothingDue: "Оплачивать нечего: счёт пуст или уже оплачен",
                Queued: "Сервер не ответил — заказ сохранён и уйдёт сам; счёт откройте из «Открытых счетов»"),
            ["ka"] = new(
                Saving: "ანგარიშს ვინახავთ…",
                SaveFailed: "ანგარიში ვერ შეინახა — ჩეკი ადგილზეა, სცადეთ ხელახლა",
                NoLines: "ჯერ ჩეკში პოზიციები დაამატეთ",
                Offline: "კავშირი არ არის — ბრძანება იმუშავებს, როცა სალარო ისევ ქსელში იქნება",
                Busy: "ჩეკი ინახება — ერთი წამით",
                Delivery: "მიტანის შეკვეთას ანგარიში „კურიერთან გაგზავნის“ შემდეგ გაუჩნდება",
                NothingDue: "გადასახდელი არაფერია: ანგარიში ცარიელია ან უკვე გადახდილია",
                Queued: "სერვერმა არ დაადასტურა — შეკვეთა შენახულია და თავად გაიგზავნება; ანგარიში გახსენით „ღია ანგარიშებიდან“"),
            ["tr"] = new(
                Saving: "Hesap kaydediliyor…",
                SaveFailed: "Hesap kaydedilemedi — fiş duruyor, tekrar deneyin",
                NoLines: "Önce fişe ürün ekleyin",
                Offline: "Bağlantı yok — kasa yeniden çevrimiçi olunca bu komut çalışır",
                Busy: "Fiş kaydediliyor — bir saniye",
                Delivery: "Paket siparişinin hesabı “Kuryeye gönder”den sonra oluşur",
                NothingDue: "Ödenecek bir şey yok: hesap boş veya zaten ödendi",
                Queued: "Sunucu onaylamadı — sipariş kaydedildi ve kendiliğinden gönderilecek; hesabı “Açık hesaplar”dan açın"),
            ["es"] = new(
                Saving: "Guardando la cuenta…",
                SaveFailed: "No se pudo guardar la cuenta; el ticket sigue aquí, inténtelo de nuevo",
                NoLines: "Primero añada productos al ticket",
                Offline: "Sin conexión: el comando volverá a funcionar cuando la caja esté en línea",
                Busy: "Se está guardando el ticket, un momento",
                Delivery: "El pedido a domicilio tendrá cuenta después de «Enviar al repartidor»",
                NothingDue: "No hay nada que pagar: la cuenta está vacía o ya pagada",
                Queued: "El servidor no confirmó: el pedido está guardado y se enviará solo; abra la cuenta desde «Cuentas abiertas»"),
            ["pt"] = new(
                Saving: "A guardar a conta…",
                SaveFailed: "Não foi possível guardar a conta — o talão mantém-se, tente novamente",
                NoLines: "Primeiro adicione itens ao talão",
                Offline: "Sem ligação — o comando volta a funcionar quando a caixa estiver online",
                Busy: "O talão está a ser guardado — um momento",
                Delivery: "A encomenda de entrega terá conta depois de «Enviar ao estafeta»",
                NothingDue: "Nada a pagar: a conta está vazia ou já paga",
                Queued: "O servidor não confirmou — a encomenda está guardada e será enviada sozinha; abra a conta em «Contas abertas»"),
            ["de"] = new(
                Saving: "Rechnung wird gespeichert…",
                SaveFailed: "Rechnung konnte nicht gespeichert werden – der Bon bleibt, bitte erneut versuchen",
                NoLines: "Fügen Sie zuerst Artikel zum Bon hinzu",
                Offline: "Keine Verbindung – der Befehl funktioniert wieder, sobald die Kasse online ist",
                Busy: "Der Bon wird gespeichert – einen Moment",
                Delivery: "Eine Lieferbestellung bekommt ihre Rechnung nach „An Kurier senden“",
                NothingDue: "Nichts zu bezahlen: Die Rechnung ist leer oder schon bezahlt",
                Queued: "Der Server hat nicht bestätigt – die Bestellung ist gespeichert und wird automatisch gesendet; Rechnung unter „Offene Rechnungen“ öffnen"),
            ["fr"] = new(
                Saving: "Enregistrement de l’addition…",
                SaveFailed: "Impossible d’enregistrer l’addition — le ticket est conservé, réessayez",
                NoLines: "Ajoutez d’abord des articles au ticket",
                Offline: "Pas de connexion — la commande fonctionnera quand la caisse sera de nouveau en ligne",
                Busy: "Le ticket est en cours d’enregistrement — un instant",
                Delivery: "La commande en livraison aura son addition après « Envoyer au livreur »",
                NothingDue: "Rien à payer : l’addition est vide ou déjà réglée",
                Queued: "Le serveur n’a pas confirmé — la commande est enregistrée et partira d’elle-même ; ouvrez l’addition depuis « Additions ouvertes »"),
            ["it"] = new(
                Saving: "Salvataggio del conto…",
                SaveFailed: "Impossibile salvare il conto: lo scontrino resta, riprova",
                NoLines: "Prima aggiungi articoli allo scontrino",
                Offline: "Nessuna connessione: il comando funzionerà quando la cassa sarà di nuovo online",
                Busy: "Lo scontrino si sta salvando, un attimo",
                Delivery: "L’ordine a domicilio avrà il conto dopo «Invia al corriere»",
                NothingDue: "Niente da pagare: il conto è vuoto o già pagato",
                Queued: "Il server non ha confermato: l’ordine è salvato e partirà da solo; apri il conto da «Conti aperti»"),
            ["pl"] = new(
                Saving: "Zapisywanie rachunku…",
                SaveFailed: "Nie udało się zapisać rachunku — paragon został, spróbuj ponownie",
                NoLines: "Najpierw dodaj pozycje do paragonu",
                Offline: "Brak połączenia — polecenie zadziała, gdy kasa znów będzie online",
                Busy: "Paragon jest zapisywany — chwileczkę",
                Delivery: "Zamówienie z dostawą dostanie rachunek po „Wyślij kurierowi”",
                NothingDue: "Nie ma czego płacić: rachunek jest pusty lub już opłacony",
                Queued: "Serwer nie potwierdził — zamówienie zapisane i wyśle się samo; otwórz rachunek z „Otwartych rachunków”"),
            ["uk"] = new(
                Saving: "Зберігаємо рахунок…",
                SaveFailed: "Не вдалося зберегти рахунок — чек на місці, спробуйте ще раз",
                NoLines: "Спершу додайте позиції в чек",
                Offline: "Немає мережі — команда запрацює, коли каса знову буде в мережі",
                Busy: "Чек зберігається — секунду",
                Delivery: "Замовлення доставки отримає рахунок після «Надіслати кур’єру»",
                NothingDue: "Сплачувати нічого: рахунок порожній або вже сплачений",
                Queued: "Сервер не відповів — замовлення збережено й піде саме; рахунок відкрийте з «Відкритих рахунків»"),
            ["hy"] = new(
                Saving: "Պահպանում ենք հաշիվը…",
                SaveFailed: "Չհաջողվեց պահպանել հաշիվը — կտրոնը տեղում է, փորձեք կրկին",
                NoLines: "Նախ ավելացրեք դիրքեր կտրոնում",
                Offline: "Կապ չկա — հրամանը կաշխատի, երբ դրամարկղը կրկին առցանց լինի",
                Busy: "Կտրոնը պահպանվում է — մի պահ",
                Delivery: "Առաքման պատվերի հաշիվը կհայտնվի «Ուղարկել առաքիչին»-ից հետո",
                NothingDue: "Վճարելու բան չկա. հաշիվը դատարկ է կամ արդեն վճարված",
                Queued: "Սերվերը չհաստատեց — պատվերը պահպանված է և կուղարկվի ինքնաբերաբար. հաշիվը բացեք «Բաց հաշիվներ»-ից"),
            ["az"] = new(
                Saving: "Hesab yadda saxlanılır…",
                SaveFailed: "Hesabı yadda saxlamaq alınmadı — çek yerindədir, yenidən cəhd edin",
                NoLines: "Əvvəlcə çekə məhsul əlavə edin",
                Offline: "Bağlantı yoxdur — kassa yenidən onlayn olanda əmr işləyəcək",
                Busy: "Çek yadda saxlanılır — bir saniyə",
                Delivery: "Çatdırılma sifarişinin hesabı «Kuryerə göndər»dən sonra yaranır",
                NothingDue: "Ödəniləcək bir şey yoxdur: hesab boşdur və ya artıq ödənilib",
                Queued: "Server təsdiqləmədi — sifariş yadda saxlanılıb və özü göndəriləcək; hesabı «Açıq hesablar»dan açın"),
            ["kk"] = new(
                Saving: "Шот сақталуда…",
                SaveFailed: "Шотты сақтау мүмкін болмады — чек орнында, қайталап көріңіз",
                NoLines: "Алдымен чекке позициялар қосыңыз",
                Offline: "Байланыс жоқ — касса қайта желіге қосылғанда команда жұмыс істейді",
                Busy: "Чек сақталуда — бір сәт",
                Delivery: "Жеткізу тапсырысының шоты «Курьерге жіберу»-ден кейін пайда болады",
                NothingDue: "Төлейтін ештеңе жоқ: шот бос немесе төленіп қойған",
                Queued: "Сервер растамады — тапсырыс сақталды және өзі жіберіледі; шотты «Ашық шоттар»-дан ашыңыз"),
            ["zh"] = new(
                Saving: "正在保存账单…",
                SaveFailed: "账单保存失败——小票仍在，请重试",
                NoLines: "请先向小票添加商品",
                Offline: "无网络——收银机恢复联网后此命令即可使用",
                Busy: "小票正在保存——请稍候",
                Delivery: "外送订单在“发送给骑手”后才会有账单",
                NothingDue: "无需支付：账单为空或已付清",
                Queued: "服务器未确认——订单已保存，将自动发送；请从“未结账单”打开账单"),
            ["ar"] = new(
                Saving: "جارٍ حفظ الحساب…",
                SaveFailed: "تعذّر حفظ الحساب — الفاتورة باقية، حاول مرة أخرى",
                NoLines: "أضف أصنافًا إلى الفاتورة أولًا",
                Offline: "لا يوجد اتصال — سيعمل الأمر عندما تعود نقطة البيع إلى الإنترنت",
                Busy: "جارٍ حفظ الفاتورة — لحظة",
                Delivery: "يحصل طلب التوصيل على فاتورته بعد «إرسال إلى المندوب»",
                NothingDue: "لا شيء للدفع: الحساب فارغ أو مدفوع بالفعل",
                Queued: "لم يؤكّد الخادم — الطلب محفوظ وسيُرسل تلقائيًا؛ افتح الحساب من «الحسابات المفتوحة»"),
        };
}
