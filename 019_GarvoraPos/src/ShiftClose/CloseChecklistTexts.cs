/*
 * Holds the texts for the pre-close checklist, the large-discrepancy prompt and the
 * open-fiscal-shift banner, in several languages with English as the fallback. Each property's
 * initializer holds the English text, so a default-constructed instance is entirely English. A
 * language instance overrides only the properties named in its object initializer and inherits the
 * English default for the rest. ForLocale reduces a locale code to a bare lowercase language key
 * and returns the shared instance from the static table, or the English one. Callers then pass a
 * text through Fill to swap its "{name}" placeholders for run-time values such as a count or an
 * amount.
 */
namespace Garvora.Pos.ShiftClose;

/// <summary>Pre-close checklist strings, localized; English fallback.</summary>
public sealed record CloseChecklistTexts
{
    /// <summary>
    /// Shared English instance, returned by ForLocale whenever no key matches. Static field
    /// initializers run in textual order, so this field must stay above ByLocale. If it were
    /// declared below, the "en" entry and the fallback would capture a null reference at type
    /// initialization.
    /// </summary>
    private static readonly CloseChecklistTexts En = new();

    /// <summary>"Before closing the shift".</summary>
    public string Title { get; init; } = "Before closing the shift";
    /// <summary>"You can close the shift anyway, but these loose ends will not get into its Z report."</summary>
    public string Hint { get; init; } = "You can close the shift anyway, but these loose ends will not get into its Z report.";
    /// <summary>"Open bills: {n}".</summary>
    public string OpenBills { get; init; } = "Open bills: {n}";
    /// <summary>"Bills partly paid in this shift and still open: {n}".</summary>
    public string PartialBills { get; init; } = "Bills partly paid in this shift and still open: {n}";
    /// <summary>"Not yet sent from this till: {n}".</summary>
    public string Offline { get; init; } = "Not yet sent from this till: {n}";
    /// <summary>"Not delivered (needs attention): {n}".</summary>
    public string Failed { get; init; } = "Not delivered (needs attention): {n}";
    /// <summary>"Sales without a fiscal receipt: {n}".</summary>
    public string Fiscal { get; init; } = "Sales without a fiscal receipt: {n}";
    /// <summary>"Refunds not written to the shift: {n}".</summary>
    public string Refunds { get; init; } = "Refunds not written to the shift: {n}";
    /// <summary>"Retry".</summary>
    public string Retry { get; init; } = "Retry";
    /// <summary>"Open".</summary>
    public string Open { get; init; } = "Open";

    // ── The discrepancy prompt ──

    /// <summary>"Large discrepancy".</summary>
    public string DiffTitle { get; init; } = "Large discrepancy";
    /// <summary>Counted / expected / kind / amount / tolerance.</summary>
    public string DiffBody { get; init; } =
        "Counted {counted}, expected {expected}. {kind} {diff} is more than the {tolerance} tolerance. Recount the drawer or close the shift with this discrepancy.";
    /// <summary>"Close with discrepancy".</summary>
    public string DiffOk { get; init; } = "Close with discrepancy";
    /// <summary>"Recount".</summary>
    public string DiffBack { get; init; } = "Recount";

    // ── The "shift still open on the fiscal register" banner ──

    /// <summary>"Run Z report on the fiscal register".</summary>
    public string ZKkt { get; init; } = "Run Z report on the fiscal register";
    /// <summary>Explains why they should do it. "Z report" keeps its name.</summary>
    public string ZKktHint { get; init; } = "The fiscal shift on the cash register is still open. Close it now so that sales are not blocked tomorrow.";

    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so every key must be lowercase to match the
    /// output of ForLocale, which lowers the code before the lookup. The table uses indexer syntax,
    /// so a repeated key would silently overwrite the earlier entry instead of throwing. The "ab"
    /// entry is a separate default instance whose every property is the English default. Most
    /// entries set only the ten checklist strings, from Title through Open, so the Diff* prompt and
    /// the ZKkt banner stay in English for them. Only "ka" and "ru" also set those six. The table
    /// is filled once at type initialization and only read afterwards, and ForLocale returns the
    /// same instance on every call for a given key.
    /// </summary>
    private static readonly Dictionary<string, CloseChecklistTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ab"] = new CloseChecklistTexts(),
        ["ar"] = new CloseChecklistTexts
        {
            Title = "قبل إغلاق النوبة", Hint = "يمكنك إغلاق النوبة هكذا أيضًا، لكن هذه الأمور العالقة لن تظهر في تقرير Z الخاص بها.",
            OpenBills = "الفواتير المفتوحة: {n}", PartialBills = "فواتير مدفوعة جزئيًا في هذه النوبة وما زالت مفتوحة: {n}",
            Offline = "لم تُرسل بعد من هذا الصندوق: {n}", Failed = "لم تُسلَّم (تتطلب الانتباه): {n}",
            Fiscal = "مبيعات بدون إيصال ضريبي: {n}", Refunds = "مبالغ مستردة لم تُسجَّل في النوبة: {n}",
            Retry = "إعادة المحاولة", Open = "فتح",
        },
        ["az"] = new CloseChecklistTexts
        {
            Title = "Növbəni bağlamazdan əvvəl", Hint = "Növbəni belə də bağlamaq olar, lakin bu yarımçıq işlər onun Z-hesabatına düşməyəcək.",
            OpenBills = "Açıq hesablar: {n}", PartialBills = "Bu növbədə qismən ödənilmiş və hələ açıq olan hesablar: {n}",
            Offline = "Bu kassadan hələ göndərilməyib: {n}", Failed = "Çatdırılmayıb (diqqət tələb olunur): {n}",
            Fiscal = "Fiskal çeksiz satışlar: {n}", Refunds = "Növbədə qeyd olunmayan geri qaytarmalar: {n}",
            Retry = "Təkrar et", Open = "Aç",
        },
        ["bg"] = new CloseChecklistTexts
        {
            Title = "Преди затваряне на смяната", Hint = "Смяната може да се затвори и така, но тези недовършени неща няма да попаднат в нейния Z-отчет.",
            OpenBills = "Отворени сметки: {n}", PartialBills = "Сметки, частично платени в тази смяна и все още отворени: {n}",
            Offline = "Още неизпратени от тази каса: {n}", Failed = "Недоставени (нужно е внимание): {n}",
            Fiscal = "Продажби без фискален бон: {n}", Refunds = "Връщания, незаписани в смяната: {n}",
            Retry = "Опитай отново", Open = "Отвори",
        },
        ["bn"] = new CloseChecklistTexts
        {
            Title = "শিফট বন্ধ করার আগে", Hint = "আপনি এভাবেও শিফট বন্ধ করতে পারেন, কিন্তু এই অসমাপ্ত কাজগুলো তার Z-রিপোর্টে আসবে না।",
            OpenBills = "খোলা বিল: {n}", PartialBills = "এই শিফটে আংশিক পরিশোধিত এবং এখনও খোলা বিল: {n}",
            Offline = "এই কাউন্টার থেকে এখনও পাঠানো হয়নি: {n}", Failed = "পৌঁছায়নি (মনোযোগ দরকার): {n}",
            Fiscal = "ফিসক্যাল রসিদ ছাড়া বিক্রি: {n}", Refunds = "শিফটে লেখা হয়নি এমন ফেরত: {n}",
            Retry = "আবার চেষ্টা করুন", Open = "খুলুন",
        },
        ["cs"] = new CloseChecklistTexts
        {
            Title = "Před uzavřením směny", Hint = "Směnu můžete uzavřít i tak, ale tyto nedokončené věci se nedostanou do její Z-zprávy.",
            OpenBills = "Otevřené účty: {n}", PartialBills = "Účty částečně zaplacené v této směně a stále otevřené: {n}",
            Offline = "Ještě neodesláno z této pokladny: {n}", Failed = "Nedoručeno (vyžaduje pozornost): {n}",
            Fiscal = "Prodeje bez fiskální účtenky: {n}", Refunds = "Vrácení nezapsaná do směny: {n}",
            Retry = "Zkusit znovu", Open = "Otevřít",
        },
        ["da"] = new CloseChecklistTexts
        {
            Title = "Før skiftet lukkes", Hint = "Du kan lukke skiftet alligevel, men disse løse ender kommer ikke med i dets Z-rapport.",
            OpenBills = "Åbne regninger: {n}", PartialBills = "Regninger delvist betalt i dette skift og stadig åbne: {n}",
            Offline = "Endnu ikke sendt fra denne kasse: {n}", Failed = "Ikke leveret (kræver opmærksomhed): {n}",
            Fiscal = "Salg uden fiskalkvittering: {n}", Refunds = "Refusioner, der ikke er skrevet til skiftet: {n}",
            Retry = "Prøv igen", Open = "Åbn",
        },
        ["de"] = new CloseChecklistTexts
        {
            Title = "Vor dem Schichtabschluss", Hint = "Die Schicht lässt sich trotzdem schließen, aber diese offenen Punkte gelangen nicht in ihren Z-Bericht.",
            OpenBills = "Offene Rechnungen: {n}", PartialBills = "In dieser Schicht teilweise bezahlte und noch offene Rechnungen: {n}",
            Offline = "Von dieser Kasse noch nicht gesendet: {n}", Failed = "Nicht zugestellt (Aufmerksamkeit nötig): {n}",
            Fiscal = "Verkäufe ohne Fiskalbeleg: {n}", Refunds = "Nicht in die Schicht gebuchte Rückerstattungen: {n}",
            Retry = "Wiederholen", Open = "Öffnen",
        },
        ["el"] = new CloseChecklistTexts
        {
            Title = "Πριν κλείσετε τη βάρδια", Hint = "Μπορείτε να κλείσετε τη βάρδια και έτσι, αλλά αυτές οι εκκρεμότητες δεν θα μπουν στην αναφορά Z της.",
            OpenBills = "Ανοιχτοί λογαριασμοί: {n}", PartialBills = "Λογαριασμοί που πληρώθηκαν μερικώς σε αυτή τη βάρδια και είναι ακόμη ανοιχτοί: {n}",
            Offline = "Δεν έχουν σταλεί ακόμη από αυτό το ταμείο: {n}", Failed = "Δεν παραδόθηκαν (απαιτείται προσοχή): {n}",
            Fiscal = "Πωλήσεις χωρίς φορολογική απόδειξη: {n}", Refunds = "Επιστροφές που δεν γράφτηκαν στη βάρδια: {n}",
            Retry = "Επανάληψη", Open = "Άνοιγμα",
        },
        ["es"] = new CloseChecklistTexts
        {
            Title = "Antes de cerrar el turno", Hint = "Puede cerrar el turno así, pero estos pendientes no entrarán en su informe Z.",
            OpenBills = "Cuentas abiertas: {n}", PartialBills = "Cuentas pagadas parcialmente en este turno y aún abiertas: {n}",
            Offline = "Aún sin enviar desde esta caja: {n}", Failed = "No entregado (requiere atención): {n}",
            Fiscal = "Ventas sin ticket fiscal: {n}", Refunds = "Devoluciones no anotadas en el turno: {n}",
            Retry = "Reintentar", Open = "Abrir",
        },
        ["fa"] = new CloseChecklistTexts
        {
            Title = "پیش از بستن شیفت", Hint = "شیفت را می‌توان همین‌طور هم بست، اما این کارهای نیمه‌تمام در گزارش Z آن نخواهند آمد.",
            OpenBills = "صورت‌حساب‌های باز: {n}", PartialBills = "صورت‌حساب‌هایی که در این شیفت بخشی از آن‌ها پرداخت شده و هنوز باز هستند: {n}",
            Offline = "هنوز از این صندوق ارسال نشده: {n}", Failed = "تحویل نشده (نیاز به توجه): {n}",
            Fiscal = "فروش‌های بدون رسید مالیاتی: {n}", Refunds = "بازپرداخت‌هایی که در شیفت ثبت نشده‌اند: {n}",
            Retry = "تلاش دوباره", Open = "باز کردن",
        },
        ["fi"] = new CloseChecklistTexts
        {
            Title = "Ennen vuoron sulkemista", Hint = "Vuoron voi sulkea silti, mutta nämä kesken jääneet asiat eivät tule sen Z-raporttiin.",
            OpenBills = "Avoimet laskut: {n}", PartialBills = "Tässä vuorossa osittain maksetut ja yhä avoimet laskut: {n}",
            Offline = "Ei vielä lähetetty tästä kassasta: {n}", Failed = "Ei toimitettu (vaatii huomiota): {n}",
            Fiscal = "Myynnit ilman verokuittia: {n}", Refunds = "Palautukset, joita ei ole kirjattu vuoroon: {n}",
            Retry = "Yritä uudelleen", Open = "Avaa",
        },
        ["fr"] = new CloseChecklistTexts
        {
            Title = "Avant de fermer le service", Hint = "Vous pouvez quand même fermer le service, mais ces points en suspens n’apparaîtront pas dans son rapport Z.",
            OpenBills = "Notes ouvertes : {n}", PartialBills = "Notes partiellement payées pendant ce service et encore ouvertes : {n}",
            Offline = "Pas encore envoyé depuis cette caisse : {n}", Failed = "Non livré (nécessite votre attention) : {n}",
            Fiscal = "Ventes sans ticket fiscal : {n}", Refunds = "Remboursements non inscrits au service : {n}",
            Retry = "Réessayer", Open = "Ouvrir",
        },
        ["he"] = new CloseChecklistTexts
        {
            Title = "לפני סגירת המשמרת", Hint = "אפשר לסגור את המשמרת גם כך, אבל הנושאים הפתוחים האלה לא ייכנסו לדוח Z שלה.",
            OpenBills = "חשבונות פתוחים: {n}", PartialBills = "חשבונות ששולמו חלקית במשמרת זו ועדיין פתוחים: {n}",
            Offline = "עדיין לא נשלחו מהקופה הזו: {n}", Failed = "לא נמסרו (דורש תשומת לב): {n}",
            Fiscal = "מכירות ללא קבלה פיסקלית: {n}", Refunds = "החזרים שלא נרשמו במשמרת: {n}",
            Retry = "נסה שוב", Open = "פתח",
        },
        ["hi"] = new CloseChecklistTexts
        {
            Title = "शिफ्ट बंद करने से पहले", Hint = "शिफ्ट ऐसे भी बंद की जा सकती है, लेकिन ये अधूरे काम उसकी Z-रिपोर्ट में नहीं आएँगे।",
            OpenBills = "खुले बिल: {n}", PartialBills = "इस शिफ्ट में आंशिक रूप से चुकाए गए और अभी भी खुले बिल: {n}",
            Offline = "इस काउंटर से अभी भेजे नहीं गए: {n}", Failed = "पहुँचे नहीं (ध्यान देने की ज़रूरत): {n}",
            Fiscal = "फ़िस्कल रसीद के बिना बिक्री: {n}", Refunds = "शिफ्ट में दर्ज न हुए रिफ़ंड: {n}",
            Retry = "दोबारा कोशिश करें", Open = "खोलें",
        },
        ["hr"] = new CloseChecklistTexts
        {
            Title = "Prije zatvaranja smjene", Hint = "Smjenu možete zatvoriti i ovako, ali ove nedovršene stvari neće ući u njezin Z-izvještaj.",
            OpenBills = "Otvoreni računi: {n}", PartialBills = "Računi djelomično plaćeni u ovoj smjeni, a još otvoreni: {n}",
            Offline = "Još nije poslano s ove blagajne: {n}", Failed = "Nije dostavljeno (potrebna pažnja): {n}",
            Fiscal = "Prodaje bez fiskalnog računa: {n}", Refunds = "Povrati koji nisu upisani u smjenu: {n}",
            Retry = "Pokušaj ponovno", Open = "Otvori",
        },
        ["hu"] = new CloseChecklistTexts
        {
            Title = "A műszak lezárása előtt", Hint = "A műszakot így is lezárhatja, de ezek a félbemaradt ügyek nem kerülnek bele a Z-jelentésébe.",
            OpenBills = "Nyitott számlák: {n}", PartialBills = "Ebben a műszakban részben kifizetett, még nyitott számlák: {n}",
            Offline = "Erről a pénztárról még nem küldték el: {n}", Failed = "Nem kézbesítve (figyelmet igényel): {n}",
            Fiscal = "Adóügyi nyugta nélküli eladások: {n}", Refunds = "A műszakba be nem írt visszatérítések: {n}",
            Retry = "Újra", Open = "Megnyitás",
        },
        ["hy"] = new CloseChecklistTexts
        {
            Title = "Հերթափոխը փակելուց առաջ", Hint = "Հերթափոխը կարելի է փակել նաև այսպես, բայց այս չավարտված գործերը նրա Z-հաշվետվության մեջ չեն մտնի։",
            OpenBills = "Բաց հաշիվներ՝ {n}", PartialBills = "Այս հերթափոխում մասնակի վճարված և չփակված հաշիվներ՝ {n}",
            Offline = "Այս դրամարկղից դեռ չի ուղարկվել՝ {n}", Failed = "Չի առաքվել (պահանջվում է ուշադրություն)՝ {n}",
            Fiscal = "Վաճառքներ առանց հարկային կտրոնի՝ {n}", Refunds = "Վերադարձներ, որոնք հերթափոխում չեն գրանցվել՝ {n}",
            Retry = "Կրկնել", Open = "Բացել",
        },
        ["id"] = new CloseChecklistTexts
        {
            Title = "Sebelum menutup shift", Hint = "Shift tetap bisa ditutup, tetapi hal-hal yang belum selesai ini tidak akan masuk ke laporan Z-nya.",
            OpenBills = "Tagihan terbuka: {n}", PartialBills = "Tagihan yang dibayar sebagian di shift ini dan masih terbuka: {n}",
            Offline = "Belum terkirim dari kasir ini: {n}", Failed = "Tidak terkirim (perlu perhatian): {n}",
            Fiscal = "Penjualan tanpa struk fiskal: {n}", Refunds = "Pengembalian dana yang belum tercatat di shift: {n}",
            Retry = "Ulangi", Open = "Buka",
        },
        ["it"] = new CloseChecklistTexts
        {
            Title = "Prima di chiudere il turno", Hint = "Puoi chiudere comunque il turno, ma queste pendenze non finiranno nel suo rapporto Z.",
            OpenBills = "Conti aperti: {n}", PartialBills = "Conti pagati in parte in questo turno e ancora aperti: {n}",
            Offline = "Non ancora inviati da questa cassa: {n}", Failed = "Non consegnati (richiede attenzione): {n}",
            Fiscal = "Vendite senza scontrino fiscale: {n}", Refunds = "Rimborsi non scritti nel turno: {n}",
            Retry = "Riprova", Open = "Apri",
        },
        ["ja"] = new CloseChecklistTexts
        {
            Title = "シフトを閉じる前に", Hint = "このままシフトを閉じることもできますが、これらの未処理分はそのZレポートに含まれません。",
            OpenBills = "未決済の会計：{n}", PartialBills = "このシフトで一部支払い済みで未クローズの会計：{n}",
            Offline = "このレジからまだ送信されていません：{n}", Failed = "未送達（要確認）：{n}",
            Fiscal = "フィスカルレシートなしの販売：{n}", Refunds = "シフトに記録されていない返金：{n}",
            Retry = "再試行", Open = "開く",
        },
        ["ka"] = new CloseChecklistTexts
        {
            Title = "ცვლის დახურვამდე", Hint = "ცვლის დახურვა ასეც შეიძლება, მაგრამ ეს დაუსრულებელი საქმეები მის Z-ანგარიშში არ მოხვდება.",
            OpenBills = "ღია ანგარიშები: {n}", PartialBills = "ამ ცვლაში ნაწილობრივ გადახდილი და ღია ანგარიშები: {n}",
            Offline = "ამ სალაროდან ჯერ არ გაგზავნილა: {n}", Failed = "ვერ მიიტანა (საჭიროა ყურადღება): {n}",
            Fiscal = "გაყიდვები ფისკალური ჩეკის გარეშე: {n}", Refunds = "დაბრუნებები ცვლაში არ ჩაწერილა: {n}",
            Retry = "გამეორება", Open = "გახსნა",
            DiffTitle = "დიდი სხვაობა", DiffBody = "დათვლილია {counted}, მოსალოდნელია {expected}. {kind} {diff} დაშვებულ {tolerance}-ზე მეტია. ხელახლა დაითვალეთ სალარო ან დახურეთ ცვლა ამ სხვაობით.", DiffOk = "დახურვა სხვაობით", DiffBack = "ხელახლა დათვლა",
            ZKkt = "Z-ანგარიშის ამოღება ფისკალურ აპარატზე", ZKktHint = "ფისკალურ აპარატზე ცვლა ჯერ კიდევ ღიაა. დახურეთ ახლავე, რომ ხვალ გაყიდვები არ დაიბლოკოს.",
        },
        ["kk"] = new CloseChecklistTexts
        {
            Title = "Ауысымды жабар алдында", Hint = "Ауысымды былай да жабуға болады, бірақ бұл аяқталмаған істер оның Z-есебіне кірмейді.",
            OpenBills = "Ашық шоттар: {n}", PartialBills = "Осы ауысымда ішінара төленген және әлі жабылмаған шоттар: {n}",
            Offline = "Осы кассадан әлі жіберілмеген: {n}", Failed = "Жеткізілмеген (назар аудару керек): {n}",
            Fiscal = "Фискалдық чексіз сатылымдар: {n}", Refunds = "Ауысымға жазылмаған қайтарулар: {n}",
            Retry = "Қайталау", Open = "Ашу",
        },
        ["ko"] = new CloseChecklistTexts
        {
            Title = "교대를 종료하기 전에", Hint = "그래도 교대를 종료할 수 있지만, 이 미처리 항목은 Z-보고서에 포함되지 않습니다.",
            OpenBills = "열린 계산서: {n}", PartialBills = "이번 교대에서 일부 결제되어 아직 열려 있는 계산서: {n}",
            Offline = "이 계산대에서 아직 전송되지 않음: {n}", Failed = "전달되지 않음(확인 필요): {n}",
            Fiscal = "세금 영수증 없는 판매: {n}", Refunds = "교대에 기록되지 않은 환불: {n}",
            Retry = "다시 시도", Open = "열기",
        },
        ["lt"] = new CloseChecklistTexts
        {
            Title = "Prieš uždarant pamainą", Hint = "Pamainą galima uždaryti ir taip, bet šie nebaigti darbai nepateks į jos Z-ataskaitą.",
            OpenBills = "Atviros sąskaitos: {n}", PartialBills = "Šioje pamainoje iš dalies apmokėtos ir vis dar atviros sąskaitos: {n}",
            Offline = "Dar neišsiųsta iš šios kasos: {n}", Failed = "Nepristatyta (reikia dėmesio): {n}",
            Fiscal = "Pardavimai be fiskalinio čekio: {n}", Refunds = "Grąžinimai, neįrašyti į pamainą: {n}",
            Retry = "Bandyti dar kartą", Open = "Atidaryti",
        },
        ["mk"] = new CloseChecklistTexts
        {
            Title = "Пред затворање на смената", Hint = "Смената може да се затвори и така, но овие недовршени работи нема да влезат во нејзиниот Z-извештај.",
            OpenBills = "Отворени сметки: {n}", PartialBills = "Сметки делумно платени во оваа смена и сѐ уште отворени: {n}",
            Offline = "Сѐ уште не е испратено од оваа каса: {n}", Failed = "Не е доставено (потребно е внимание): {n}",
            Fiscal = "Продажби без фискална сметка: {n}", Refunds = "Враќања што не се запишани во смената: {n}",
            Retry = "Повтори", Open = "Отвори",
        },
        ["ms"] = new CloseChecklistTexts
        {
            Title = "Sebelum menutup syif", Hint = "Syif masih boleh ditutup, tetapi urusan yang belum selesai ini tidak akan masuk ke dalam laporan Z-nya.",
            OpenBills = "Bil terbuka: {n}", PartialBills = "Bil yang dibayar sebahagian dalam syif ini dan masih terbuka: {n}",
            Offline = "Belum dihantar dari daftar tunai ini: {n}", Failed = "Tidak sampai (perlu perhatian): {n}",
            Fiscal = "Jualan tanpa resit fiskal: {n}", Refunds = "Bayaran balik yang tidak dicatat dalam syif: {n}",
            Retry = "Cuba semula", Open = "Buka",
        },
        ["mt"] = new CloseChecklistTexts
        {
            Title = "Qabel ma tagħlaq ix-xift", Hint = "Tista’ xorta taġlaq ix-xift, imma dawn l-affarijiet mhux mitmuma mhux se jidħlu fir-rapport Z tiegħu.",
            OpenBills = "Kontijiet miftuħa: {n}", PartialBills = "Kontijiet imħallsa parzjalment f’dan ix-xift u għadhom miftuħa: {n}",
            Offline = "Għadhom ma ntbagħtux minn din il-kaxxa: {n}", Failed = "Ma ġewx kkonsenjati (jeħtieġu attenzjoni): {n}",
            Fiscal = "Bejgħ mingħajr irċevuta fiskali: {n}", Refunds = "Rimborsi li ma ġewx irreġistrati fix-xift: {n}",
            Retry = "Erġa’ pprova", Open = "Iftaħ",
        },
        ["nl"] = new CloseChecklistTexts
        {
            Title = "Voordat je de dienst sluit", Hint = "Je kunt de dienst toch sluiten, maar deze losse eindjes komen niet in het Z-rapport.",
            OpenBills = "Open rekeningen: {n}", PartialBills = "Rekeningen die in deze dienst deels zijn betaald en nog open staan: {n}",
            Offline = "Nog niet verzonden vanaf deze kassa: {n}", Failed = "Niet afgeleverd (aandacht nodig): {n}",
            Fiscal = "Verkopen zonder fiscale bon: {n}", Refunds = "Terugbetalingen die niet in de dienst zijn geboekt: {n}",
            Retry = "Opnieuw proberen", Open = "Openen",
        },
        ["no"] = new CloseChecklistTexts
        {
            Title = "Før skiftet lukkes", Hint = "Du kan lukke skiftet likevel, men disse løse trådene kommer ikke med i Z-rapporten.",
            OpenBills = "Åpne regninger: {n}", PartialBills = "Regninger delvis betalt i dette skiftet og fortsatt åpne: {n}",
            Offline = "Ikke sendt fra denne kassen ennå: {n}", Failed = "Ikke levert (krever oppmerksomhet): {n}",
            Fiscal = "Salg uten fiskalkvittering: {n}", Refunds = "Refusjoner som ikke er skrevet til skiftet: {n}",
            Retry = "Prøv igjen", Open = "Åpne",
        },
        ["pl"] = new CloseChecklistTexts
        {
            Title = "Przed zamknięciem zmiany", Hint = "Zmianę można zamknąć mimo to, ale te nieukończone sprawy nie trafią do jej raportu Z.",
            OpenBills = "Otwarte rachunki: {n}", PartialBills = "Rachunki częściowo opłacone w tej zmianie i wciąż otwarte: {n}",
            Offline = "Jeszcze niewysłane z tej kasy: {n}", Failed = "Niedostarczone (wymaga uwagi): {n}",
            Fiscal = "Sprzedaż bez paragonu fiskalnego: {n}", Refunds = "Zwroty niezapisane w zmianie: {n}",
            Retry = "Ponów", Open = "Otwórz",
        },
        ["pt"] = new CloseChecklistTexts
        {
            Title = "Antes de fechar o turno", Hint = "Pode fechar o turno assim mesmo, mas estas pendências não entrarão no relatório Z.",
            OpenBills = "Contas abertas: {n}", PartialBills = "Contas parcialmente pagas neste turno e ainda abertas: {n}",
            Offline = "Ainda não enviado desta caixa: {n}", Failed = "Não entregue (requer atenção): {n}",
            Fiscal = "Vendas sem recibo fiscal: {n}", Refunds = "Estornos não lançados no turno: {n}",
            Retry = "Tentar novamente", Open = "Abrir",
        },
        ["ro"] = new CloseChecklistTexts
        {
            Title = "Înainte de închiderea schimbului", Hint = "Puteți închide schimbul oricum, dar aceste restanțe nu vor intra în raportul său Z.",
            OpenBills = "Note deschise: {n}", PartialBills = "Note plătite parțial în acest schimb și încă deschise: {n}",
            Offline = "Încă netrimise de la această casă: {n}", Failed = "Nelivrate (necesită atenție): {n}",
            Fiscal = "Vânzări fără bon fiscal: {n}", Refunds = "Rambursări nescrise în schimb: {n}",
            Retry = "Reîncearcă", Open = "Deschide",
        },
        ["ru"] = new CloseChecklistTexts
        {
            Title = "Перед закрытием смены", Hint = "Закрыть смену можно и так, но эти хвосты не попадут в её Z-отчёт.",
            OpenBills = "Открытые счета: {n}", PartialBills = "Счета, частично оплаченные в этой смене и не закрытые: {n}",
            Offline = "Не отправлено с этой кассы: {n}", Failed = "Не доставлено (нужно внимание): {n}",
            Fiscal = "Продажи без фискального чека: {n}", Refunds = "Возвраты не записаны в смену: {n}",
            Retry = "Повторить", Open = "Открыть",
            DiffTitle = "Большое расхождение", DiffBody = "Пересчитано {counted}, ожидается {expected}. {kind} {diff} — больше допуска {tolerance}. Пересчитайте ящик или закройте смену с этим расхождением.", DiffOk = "Закрыть с расхождением", DiffBack = "Пересчитать",
            ZKkt = "Снять Z-отчёт на ККТ", ZKktHint = "Смена на кассовом аппарате (ККТ) ещё открыта. Закройте её сейчас, чтобы завтра продажи не заблокировались.",
        },
        ["sq"] = new CloseChecklistTexts
        {
            Title = "Para mbylljes së ndërrimit", Hint = "Ndërrimin mund ta mbyllni edhe kështu, por këto punë të papërfunduara nuk do të futen në raportin e tij Z.",
            OpenBills = "Faturat e hapura: {n}", PartialBills = "Fatura të paguara pjesërisht në këtë ndërrim dhe ende të hapura: {n}",
            Offline = "Ende të pa dërguara nga kjo arkë: {n}", Failed = "Të padorëzuara (kërkojnë vëmendje): {n}",
            Fiscal = "Shitje pa kupon fiskal: {n}", Refunds = "Kthime që nuk janë regjistruar në ndërrim: {n}",
            Retry = "Provo përsëri", Open = "Hap",
        },
        ["sr"] = new CloseChecklistTexts
        {
            Title = "Пре затварања смене", Hint = "Смену можете затворити и овако, али ове недовршене ствари неће ући у њен Z-извештај.",
            OpenBills = "Отворени рачуни: {n}", PartialBills = "Рачуни делимично плаћени у овој смени, а још отворени: {n}",
            Offline = "Још није послато са ове касе: {n}", Failed = "Није испоручено (потребна пажња): {n}",
            Fiscal = "Продаје без фискалног рачуна: {n}", Refunds = "Повраћаји који нису уписани у смену: {n}",
            Retry = "Покушај поново", Open = "Отвори",
        },
        ["sv"] = new CloseChecklistTexts
        {
            Title = "Innan skiftet stängs", Hint = "Du kan stänga skiftet ändå, men dessa lösa trådar kommer inte med i dess Z-rapport.",
            OpenBills = "Öppna notor: {n}", PartialBills = "Notor som delbetalats under det här skiftet och fortfarande är öppna: {n}",
            Offline = "Ännu inte skickat från den här kassan: {n}", Failed = "Inte levererat (kräver uppmärksamhet): {n}",
            Fiscal = "Försäljning utan fiskalt kvitto: {n}", Refunds = "Återbetalningar som inte skrivits in i skiftet: {n}",
            Retry = "Försök igen", Open = "Öppna",
        },
        ["th"] = new CloseChecklistTexts
        {
            Title = "ก่อนปิดกะ", Hint = "ปิดกะได้เลยโดยไม่ต้องจัดการ แต่รายการค้างเหล่านี้จะไม่อยู่ในรายงาน Z ของกะ",
            OpenBills = "บิลที่เปิดอยู่: {n}", PartialBills = "บิลที่ชำระบางส่วนในกะนี้และยังเปิดอยู่: {n}",
            Offline = "ยังไม่ได้ส่งจากแคชเชียร์เครื่องนี้: {n}", Failed = "ส่งไม่สำเร็จ (ต้องตรวจสอบ): {n}",
            Fiscal = "การขายที่ไม่มีใบเสร็จภาษี: {n}", Refunds = "การคืนเงินที่ไม่ได้บันทึกลงกะ: {n}",
            Retry = "ลองใหม่", Open = "เปิด",
        },
        ["tr"] = new CloseChecklistTexts
        {
            Title = "Vardiyayı kapatmadan önce", Hint = "Vardiyayı yine de kapatabilirsiniz, ancak bu eksikler Z raporuna girmez.",
            OpenBills = "Açık hesaplar: {n}", PartialBills = "Bu vardiyada kısmen ödenen ve hâlâ açık hesaplar: {n}",
            Offline = "Bu kasadan henüz gönderilmedi: {n}", Failed = "Teslim edilmedi (dikkat gerekli): {n}",
            Fiscal = "Mali fişsiz satışlar: {n}", Refunds = "Vardiyaya yazılmayan iadeler: {n}",
            Retry = "Tekrar dene", Open = "Aç",
        },
        ["uk"] = new CloseChecklistTexts
        {
            Title = "Перед закриттям зміни", Hint = "Закрити зміну можна й так, але ці хвости не потраплять у її Z-звіт.",
            OpenBills = "Відкриті рахунки: {n}", PartialBills = "Рахунки, частково оплачені в цій зміні й не закриті: {n}",
            Offline = "Не надіслано з цієї каси: {n}", Failed = "Не доставлено (потрібна увага): {n}",
            Fiscal = "Продажі без фіскального чека: {n}", Refunds = "Повернення не записано в зміну: {n}",
            Retry = "Повторити", Open = "Відкрити",
        },
        ["ur"] = new CloseChecklistTexts
        {
            Title = "شفٹ بند کرنے سے پہلے", Hint = "شفٹ اس طرح بھی بند کی جا سکتی ہے، لیکن یہ ادھورے کام اس کی Z-رپورٹ میں شامل نہیں ہوں گے۔",
            OpenBills = "کھلے بل: {n}", PartialBills = "اس شفٹ میں جزوی طور پر ادا شدہ اور ابھی تک کھلے بل: {n}",
            Offline = "اس کاؤنٹر سے ابھی تک نہیں بھیجا گیا: {n}", Failed = "پہنچایا نہیں گیا (توجہ درکار ہے): {n}",
            Fiscal = "فسکل رسید کے بغیر فروخت: {n}", Refunds = "شفٹ میں درج نہ ہونے والی واپسیاں: {n}",
            Retry = "دوبارہ کوشش کریں", Open = "کھولیں",
        },
        ["uz"] = new CloseChecklistTexts
        {
            Title = "Smenani yopishdan oldin", Hint = "Smenani baribir yopish mumkin, lekin bu tugallanmagan ishlar uning Z-hisobotiga kirmaydi.",
            OpenBills = "Ochiq hisoblar: {n}", PartialBills = "Shu smenada qisman toʻlangan va hali ochiq hisoblar: {n}",
            Offline = "Shu kassadan hali yuborilmagan: {n}", Failed = "Yetkazilmagan (eʼtibor kerak): {n}",
            Fiscal = "Fiskal chekisiz sotuvlar: {n}", Refunds = "Smenaga yozilmagan qaytarishlar: {n}",
            Retry = "Qayta urinish", Open = "Ochish",
        },
        ["vi"] = new CloseChecklistTexts
        {
            Title = "Trước khi đóng ca", Hint = "Bạn vẫn có thể đóng ca, nhưng những việc còn dang dở này sẽ không vào báo cáo Z của ca.",
            OpenBills = "Hóa đơn đang mở: {n}", PartialBills = "Hóa đơn đã thanh toán một phần trong ca này và vẫn đang mở: {n}",
            Offline = "Chưa gửi từ quầy này: {n}", Failed = "Chưa được chuyển đến (cần chú ý): {n}",
            Fiscal = "Giao dịch bán không có hóa đơn thuế: {n}", Refunds = "Khoản hoàn tiền chưa được ghi vào ca: {n}",
            Retry = "Thử lại", Open = "Mở",
        },
        ["zh"] = new CloseChecklistTexts
        {
            Title = "关闭班次之前", Hint = "也可以直接关闭班次，但这些未处理事项不会进入该班次的Z报告。",
            OpenBills = "未结账单：{n}", PartialBills = "本班次内部分支付且仍未结清的账单：{n}",
            Offline = "尚未从此收银机发送：{n}", Failed = "未送达（需要关注）：{n}",
            Fiscal = "无税控小票的销售：{n}", Refunds = "未记入班次的退款：{n}",
            Retry = "重试", Open = "打开",
        },
    };

    /// <summary>Match by the language part of the app's locale code ("nb" of "nb-NO", "zh" of "zh-CN");
    /// English otherwise.</summary>
    public static CloseChecklistTexts ForLocale(string? locale)
    {
        // Normalizes the code in fixed steps: null becomes "", outer whitespace is trimmed, and
        // the text is lowercased with invariant rules so that results do not depend on the current
        // culture's casing. Splitting on '-' or '_' and taking element 0 keeps only the language
        // part. For example, " PT_br " becomes "pt_br" and then "pt", and "zh-CN" becomes "zh".
        // Null or "" gives [""], so lang is "", which matches no key. A leading separator, as in
        // "-en", also gives "". Spaces inside the code survive, so "en -US" yields "en ", which
        // also misses.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps three alternative language codes onto the keys used in the table, so that "nb-NO"
        // finds the "no" entry, "iw" finds "he" and "in" finds "id". Any other value passes
        // through unchanged. Because this runs after lowercasing and splitting, "NB_no" is mapped
        // as well.
        var key = lang switch { "nb" => "no", "iw" => "he", "in" => "id", _ => lang };
        // A miss falls back to the shared English instance rather than throwing or returning null,
        // so callers always get a usable object. For example, "xx-YY" becomes "xx", which is not
        // in the table, so En is returned. The returned instance is shared by every caller, and
        // its init-only properties cannot be reassigned. A changed copy needs a with expression.
        return ByLocale.TryGetValue(key, out var t) ? t : En;
    }

    /// <summary>Replaces "{name}" with the value — the run-time pieces such as "n" in these texts.</summary>
    public static string Fill(string s, params (string Key, string Value)[] pairs)
    {
        // Applies the pairs one after another to the running result, so the output depends on
        // their order. If a value contains the placeholder of a later key, that placeholder is
        // also replaced. Matching is ordinal and case-sensitive, and every occurrence of a
        // placeholder is replaced. A placeholder with no pair stays in the text literally. Values
        // are strings, so callers format numbers and money themselves. For example, Fill("Open
        // bills: {n}", ("n", "3")) gives "Open bills: 3". For DiffBody, the pairs counted,
        // expected, kind, diff and tolerance each replace their own placeholder.
        foreach (var (key, value) in pairs)
            s = s.Replace("{" + key + "}", value, StringComparison.Ordinal);
        // Strings are immutable, so the caller's text, including the shared instance's property,
        // is left as it was, and only the local parameter was rebound. With no pairs the input
        // comes back untouched.
        return s;
    }
}
