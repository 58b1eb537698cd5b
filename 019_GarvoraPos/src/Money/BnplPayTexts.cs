/*
 * Supplies the on-screen strings for a pay-in-installments flow in many languages, plus two static
 * helpers for picking and completing them. Each language is one instance of an immutable record
 * whose six init-only properties hold the command label, its hint, the message shown when no
 * installment provider can be used, and the title, body and methods line of the popup shown to the
 * guest. A static table keyed by a short lowercase language code holds these instances, and
 * ForLocale reduces any incoming locale string to such a code before looking it up. Strings that
 * contain a {methods} placeholder are completed with Fill, which does a plain literal
 * substitution.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money;

/// <summary>
/// "Pay in installments" texts. One language at a time (locale); unknown locales fall back to English.
/// {methods} is filled in by the caller.
/// </summary>
public sealed record BnplPayTexts
{
    /// <summary>
    /// English instance built purely from the property initializers below, so it needs no object
    /// initializer. It must stay declared above ByLocale: static field initializers run in textual
    /// order, so if this line came after the table, the "en" entry would capture a null reference
    /// and ForLocale("en") would return null. It is also the fallback ForLocale returns for any
    /// unmatched code, so English is reachable both through the table and directly.
    /// </summary>
    static readonly BnplPayTexts En = new();
    /// <summary>
    /// Keys are matched with the ordinal comparer, so they must be the exact lowercase codes that
    /// ForLocale produces; a key such as "PT" or "pt-BR" here would never be hit. The entries use
    /// indexer assignment rather than Add, so a repeated key would not throw; the later entry would
    /// silently replace the earlier one. Any property left out of an entry keeps its English
    /// default through the initializers below, so a partial translation shows mixed languages
    /// rather than empty text. The table is filled once in the type initializer and only read
    /// afterwards. The same instances are handed to every caller; because the properties are
    /// init-only, callers cannot change them, and a `with` expression yields a separate copy.
    /// </summary>
    static readonly Dictionary<string, BnplPayTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new()
        {
            Command = "الدفع بالتقسيط",
            CommandHint = "يمسح الضيف الرمز ويدفع بالتقسيط: {methods}",
            NoProviders = "لا يوجد تقسيط: اربط Stripe مع تفعيل Klarna أو Afterpay أو Affirm، أو Bank of Georgia مع التقسيط (حقل «التقسيط المفعّل من البنك»).",
            Title = "الدفع بالتقسيط",
            ScanHint = "اطلب من الضيف مسح الرمز. في صفحة المزوّد يختار خطة تقسيط؛ يوافق عليها المزوّد ويدفع للفرع المبلغ كاملًا. إذا رُفضت الخطة، يمكن للضيف الدفع بالطريقة المعتادة.",
            MethodsLine = "التقسيط: {methods}",
        },
        ["az"] = new()
        {
            Command = "Hissə-hissə ödəniş",
            CommandHint = "Qonaq kodu skan edir və hissə-hissə ödəyir: {methods}",
            NoProviders = "Hissə-hissə ödəniş yoxdur: Klarna, Afterpay və ya Affirm aktiv olan Stripe-ı, yaxud hissə-hissə ödənişli Bank of Georgia-nı qoşun (“Bank tərəfindən aktivləşdirilən hissə-hissə ödəniş” sahəsi).",
            Title = "Hissə-hissə ödəniş",
            ScanHint = "Qonaqdan kodu skan etməsini xahiş edin. Provayderin səhifəsində o, hissə-hissə ödəniş planını seçir; provayder təsdiq edir və filiala bütün məbləği ödəyir. Plan rədd edilərsə, qonaq adi qaydada ödəyə bilər.",
            MethodsLine = "Hissə-hissə: {methods}",
        },
        ["bg"] = new()
        {
            Command = "Плащане на вноски",
            CommandHint = "Гостът сканира кода и плаща на вноски: {methods}",
            NoProviders = "Няма вноски: свържете Stripe с включени Klarna, Afterpay или Affirm или Bank of Georgia с вноски (поле „Вноски, включени от банката“).",
            Title = "Плащане на вноски",
            ScanHint = "Помолете госта да сканира кода. На страницата на доставчика той избира план на вноски; доставчикът го одобрява и плаща на обекта цялата сума. Ако планът бъде отказан, гостът може да плати по обичайния начин.",
            MethodsLine = "Вноски: {methods}",
        },
        ["bn"] = new()
        {
            Command = "কিস্তিতে পরিশোধ",
            CommandHint = "অতিথি কোড স্ক্যান করে কিস্তিতে পরিশোধ করেন: {methods}",
            NoProviders = "কিস্তি নেই: Klarna, Afterpay বা Affirm চালু থাকা Stripe, অথবা কিস্তিসহ Bank of Georgia সংযুক্ত করুন (“ব্যাংক-চালু কিস্তি” ঘর).",
            Title = "কিস্তিতে পরিশোধ",
            ScanHint = "অতিথিকে কোড স্ক্যান করতে বলুন. প্রদানকারীর পেজে তিনি কিস্তির পরিকল্পনা বেছে নেন; প্রদানকারী অনুমোদন করে শাখাকে পুরো অঙ্ক পরিশোধ করে. পরিকল্পনা প্রত্যাখ্যাত হলে অতিথি স্বাভাবিক উপায়ে পরিশোধ করতে পারেন.",
            MethodsLine = "কিস্তি: {methods}",
        },
        ["cs"] = new()
        {
            Command = "Platba na splátky",
            CommandHint = "Host naskenuje kód a zaplatí na splátky: {methods}",
            NoProviders = "Žádné splátky: připojte Stripe se zapnutým Klarna, Afterpay nebo Affirm, nebo Bank of Georgia se splátkami (pole „Splátky zapnuté bankou“).",
            Title = "Platba na splátky",
            ScanHint = "Požádejte hosta, aby kód naskenoval. Na stránce poskytovatele si vybere splátkový plán; poskytovatel jej schválí a provozovně zaplatí celou částku. Pokud plán zamítnou, host může zaplatit obvyklým způsobem.",
            MethodsLine = "Splátky: {methods}",
        },
        ["da"] = new()
        {
            Command = "Betal i rater",
            CommandHint = "Gæsten scanner koden og betaler i rater: {methods}",
            NoProviders = "Ingen rater: tilslut Stripe med Klarna, Afterpay eller Affirm aktiveret, eller Bank of Georgia med rater (feltet »Rater aktiveret af banken«).",
            Title = "Betal i rater",
            ScanHint = "Bed gæsten scanne koden. På udbyderens side vælger gæsten en ratebetalingsplan; udbyderen godkender den og betaler hele beløbet til stedet. Hvis planen afvises, kan gæsten betale på den sædvanlige måde.",
            MethodsLine = "Rater: {methods}",
        },
        ["de"] = new()
        {
            Command = "In Raten zahlen",
            CommandHint = "Der Gast scannt den Code und zahlt in Raten: {methods}",
            NoProviders = "Keine Ratenzahlung: Verbinden Sie Stripe mit aktiviertem Klarna, Afterpay oder Affirm oder die Bank of Georgia mit Ratenzahlung (Feld „Ratenzahlung von der Bank aktiviert“).",
            Title = "In Raten zahlen",
            ScanHint = "Bitten Sie den Gast, den Code zu scannen. Auf der Seite des Anbieters wählt er einen Ratenplan; der Anbieter genehmigt ihn und zahlt den gesamten Betrag an den Standort. Wird der Plan abgelehnt, kann der Gast auf die übliche Weise zahlen.",
            MethodsLine = "Ratenzahlung: {methods}",
        },
        ["el"] = new()
        {
            Command = "Πληρωμή σε δόσεις",
            CommandHint = "Ο πελάτης σαρώνει τον κωδικό και πληρώνει σε δόσεις: {methods}",
            NoProviders = "Δεν υπάρχουν δόσεις: συνδέστε το Stripe με ενεργοποιημένα Klarna, Afterpay ή Affirm ή την Bank of Georgia με δόσεις (πεδίο «Δόσεις ενεργοποιημένες από την τράπεζα»).",
            Title = "Πληρωμή σε δόσεις",
            ScanHint = "Ζητήστε από τον πελάτη να σαρώσει τον κωδικό. Στη σελίδα του παρόχου επιλέγει πρόγραμμα δόσεων· ο πάροχος το εγκρίνει και πληρώνει στο σημείο ολόκληρο το ποσό. Αν το πρόγραμμα απορριφθεί, ο πελάτης μπορεί να πληρώσει με τον συνήθη τρόπο.",
            MethodsLine = "Δόσεις: {methods}",
        },
        ["es"] = new()
        {
            Command = "Pago a plazos",
            CommandHint = "El cliente escanea el código y paga a plazos: {methods}",
            NoProviders = "Sin pago a plazos: conecte Stripe con Klarna, Afterpay o Affirm activados, o Bank of Georgia con pago a plazos (campo «Pago a plazos activado por el banco»).",
            Title = "Pago a plazos",
            ScanHint = "Pida al cliente que escanee el código. En la página del proveedor elegirá un plan de pago a plazos; el proveedor lo aprueba y paga al local el importe completo. Si rechazan el plan, el cliente puede pagar de la forma habitual.",
            MethodsLine = "A plazos: {methods}",
        },
        ["fa"] = new()
        {
            Command = "پرداخت اقساطی",
            CommandHint = "مهمان کد را اسکن می\u200Cکند و اقساطی می\u200Cپردازد: {methods}",
            NoProviders = "اقساط وجود ندارد: Stripe با Klarna، Afterpay یا Affirm فعال، یا Bank of Georgia با اقساط را متصل کنید (فیلد «اقساط فعال\u200Cشده توسط بانک»).",
            Title = "پرداخت اقساطی",
            ScanHint = "از مهمان بخواهید کد را اسکن کند. در صفحهٔ ارائه\u200Cدهنده طرح اقساط را انتخاب می\u200Cکند؛ ارائه\u200Cدهنده آن را تأیید می\u200Cکند و کل مبلغ را به شعبه می\u200Cپردازد. اگر طرح رد شود، مهمان می\u200Cتواند به روش معمول پرداخت کند.",
            MethodsLine = "اقساط: {methods}",
        },
        ["fi"] = new()
        {
            Command = "Maksa erissä",
            CommandHint = "Vieras skannaa koodin ja maksaa erissä: {methods}",
            NoProviders = "Ei maksuerää: yhdistä Stripe, jossa Klarna, Afterpay tai Affirm on käytössä, tai Bank of Georgia osamaksulla (kenttä ”Pankin käyttöön ottama osamaksu”).",
            Title = "Maksa erissä",
            ScanHint = "Pyydä vierasta skannaamaan koodi. Tarjoajan sivulla hän valitsee maksuerän; tarjoaja hyväksyy sen ja maksaa toimipisteelle koko summan. Jos suunnitelma hylätään, vieras voi maksaa tavalliseen tapaan.",
            MethodsLine = "Osamaksu: {methods}",
        },
        ["fr"] = new()
        {
            Command = "Paiement en plusieurs fois",
            CommandHint = "Le client scanne le code et paie en plusieurs fois : {methods}",
            NoProviders = "Pas de paiement en plusieurs fois : connectez Stripe avec Klarna, Afterpay ou Affirm activé, ou Bank of Georgia avec paiement échelonné (champ « Paiement en plusieurs fois activé par la banque »).",
            Title = "Paiement en plusieurs fois",
            ScanHint = "Demandez au client de scanner le code. Sur la page du prestataire, il choisit un plan de paiement ; le prestataire l’approuve et verse à l’établissement la totalité du montant. Si le plan est refusé, le client peut payer de la manière habituelle.",
            MethodsLine = "Paiement en plusieurs fois : {methods}",
        },
        ["he"] = new()
        {
            Command = "תשלומים",
            CommandHint = "האורח סורק את הקוד ומשלם בתשלומים: {methods}",
            NoProviders = "אין תשלומים: חברו Stripe עם Klarna, Afterpay או Affirm מופעלים, או Bank of Georgia עם תשלומים (השדה „תשלומים שהופעלו על ידי הבנק“).",
            Title = "תשלומים",
            ScanHint = "בקשו מהאורח לסרוק את הקוד. בדף הספק הוא בוחר תוכנית תשלומים; הספק מאשר ומשלם לסניף את הסכום המלא. אם התוכנית נדחית, האורח יכול לשלם בדרך הרגילה.",
            MethodsLine = "תשלומים: {methods}",
        },
        ["hi"] = new()
        {
            Command = "किश्तों में भुगतान",
            CommandHint = "मेहमान कोड स्कैन करता है और किश्तों में भुगतान करता है: {methods}",
            NoProviders = "किश्तें नहीं हैं: Klarna, Afterpay या Affirm चालू वाला Stripe, या किश्तों वाला Bank of Georgia कनेक्ट करें (फ़ील्ड “बैंक द्वारा चालू की गई किश्तें”).",
            Title = "किश्तों में भुगतान",
            ScanHint = "मेहमान से कोड स्कैन करने को कहें. प्रदाता के पेज पर वह किश्त योजना चुनता है; प्रदाता उसे मंज़ूर करता है और आउटलेट को पूरी राशि चुकाता है. अगर योजना अस्वीकृत हो, तो मेहमान सामान्य तरीके से भुगतान कर सकता है.",
            MethodsLine = "किश्तें: {methods}",
        },
        ["hr"] = new()
        {
            Command = "Plaćanje na rate",
            CommandHint = "Gost skenira kod i plaća na rate: {methods}",
            NoProviders = "Nema rata: povežite Stripe s uključenim Klarna, Afterpay ili Affirm ili Bank of Georgia s ratama (polje „Rate koje je uključila banka“).",
            Title = "Plaćanje na rate",
            ScanHint = "Zamolite gosta da skenira kod. Na stranici davatelja odabire plan rata; davatelj ga odobrava i lokaciji uplaćuje cijeli iznos. Ako plan bude odbijen, gost može platiti na uobičajen način.",
            MethodsLine = "Rate: {methods}",
        },
        ["hu"] = new()
        {
            Command = "Részletfizetés",
            CommandHint = "A vendég beolvassa a kódot és részletekben fizet: {methods}",
            NoProviders = "Nincs részletfizetés: kapcsolja be a Stripe-ot engedélyezett Klarna, Afterpay vagy Affirm mellett, vagy a Bank of Georgiát részletfizetéssel („A bank által engedélyezett részletfizetés” mező).",
            Title = "Részletfizetés",
            ScanHint = "Kérje meg a vendéget, hogy olvassa be a kódot. A szolgáltató oldalán részletfizetési tervet választ; a szolgáltató jóváhagyja, és a teljes összeget kifizeti a helynek. Ha a tervet elutasítják, a vendég a szokásos módon fizethet.",
            MethodsLine = "Részletfizetés: {methods}",
        },
        ["hy"] = new()
        {
            Command = "Վճարում մաս-մաս",
            CommandHint = "Հյուրը սկանավորում է կոդը և վճարում մաս-մաս: {methods}",
            NoProviders = "Մաս-մաս վճարում չկա: միացրեք Stripe՝ Klarna, Afterpay կամ Affirm-ով, կամ Bank of Georgia՝ մաս-մաս վճարմամբ («Բանկի միացրած մաս-մաս վճարում» դաշտ).",
            Title = "Վճարում մաս-մաս",
            ScanHint = "Խնդրեք հյուրին սկանավորել կոդը. Մատակարարի էջում նա կընտրի մաս-մաս վճարման պլան; մատակարարը կհաստատի և կետին կվճարի ամբողջ գումարը. Եթե պլանը մերժվի, հյուրը կարող է վճարել սովորական եղանակով.",
            MethodsLine = "Մաս-մաս: {methods}",
        },
        ["id"] = new()
        {
            Command = "Bayar cicilan",
            CommandHint = "Tamu memindai kode dan membayar dengan cicilan: {methods}",
            NoProviders = "Tidak ada cicilan: hubungkan Stripe dengan Klarna, Afterpay, atau Affirm yang aktif, atau Bank of Georgia dengan cicilan (kolom “Cicilan diaktifkan oleh bank”).",
            Title = "Bayar cicilan",
            ScanHint = "Minta tamu memindai kode. Di halaman penyedia, tamu memilih rencana cicilan; penyedia menyetujuinya dan membayar seluruh jumlah ke lokasi. Jika cicilan ditolak, tamu dapat membayar dengan cara biasa.",
            MethodsLine = "Cicilan: {methods}",
        },
        ["it"] = new()
        {
            Command = "Pagamento a rate",
            CommandHint = "L’ospite inquadra il codice e paga a rate: {methods}",
            NoProviders = "Nessun pagamento a rate: collega Stripe con Klarna, Afterpay o Affirm attivi, oppure Bank of Georgia con pagamento a rate (campo «Rate attivate dalla banca»).",
            Title = "Pagamento a rate",
            ScanHint = "Chiedi all’ospite di inquadrare il codice. Sulla pagina del fornitore sceglie un piano a rate; il fornitore lo approva e paga alla sede l’intero importo. Se il piano viene rifiutato, l’ospite può pagare nel modo consueto.",
            MethodsLine = "A rate: {methods}",
        },
        ["ja"] = new()
        {
            Command = "分割払い",
            CommandHint = "ゲストがコードを読み取り、分割で支払います: {methods}",
            NoProviders = "分割払いはありません: Klarna、Afterpay、Affirmのいずれかを有効にしたStripe、または分割払い対応のBank of Georgiaを接続してください（項目「銀行が有効にした分割払い」）。",
            Title = "分割払い",
            ScanHint = "ゲストにコードを読み取ってもらってください。プロバイダのページで分割プランを選ぶと、プロバイダが承認し、店舗に全額を支払います。プランが否認された場合、ゲストは通常の方法で支払えます。",
            MethodsLine = "分割払い: {methods}",
        },
        ["ka"] = new()
        {
            Command = "განვადებით გადახდა",
            CommandHint = "სტუმარი კოდს ასკანერებს და განვადებით იხდის: {methods}",
            NoProviders = "განვადება არ არის: დააკავშირეთ Stripe ჩართული Klarna-ით, Afterpay-ით ან Affirm-ით, ან Bank of Georgia განვადებით (ველი „ბანკის მიერ ჩართული განვადება“).",
            Title = "განვადებით გადახდა",
            ScanHint = "სთხოვეთ სტუმარს კოდის დასკანერება. პროვაიდერის გვერდზე ის აირჩევს განვადების გეგმას; პროვაიდერი დაამტკიცებს და ობიექტს მთელ თანხას გადაუხდის. თუ განვადებაზე უარს იტყვიან, სტუმარს შეუძლია ჩვეულებრივად გადაიხადოს.",
            MethodsLine = "განვადება: {methods}",
        },
        ["kk"] = new()
        {
            Command = "Бөліп төлеу",
            CommandHint = "Қонақ кодты сканерлеп, бөліп төлейді: {methods}",
            NoProviders = "Бөліп төлеу жоқ: Klarna, Afterpay немесе Affirm қосылған Stripe-ты не бөліп төлеуі бар Bank of Georgia-ны қосыңыз («Банк қосқан бөліп төлеу» өрісі).",
            Title = "Бөліп төлеу",
            ScanHint = "Қонақтан кодты сканерлеуді сұраңыз. Провайдер бетінде ол бөліп төлеу жоспарын таңдайды; провайдер оны мақұлдап, нүктеге бүкіл соманы төлейді. Жоспардан бас тартылса, қонақ әдеттегі тәсілмен төлей алады.",
            MethodsLine = "Бөліп төлеу: {methods}",
        },
        ["ko"] = new()
        {
            Command = "할부 결제",
            CommandHint = "손님이 코드를 스캔하고 할부로 결제합니다: {methods}",
            NoProviders = "할부가 없습니다: Klarna, Afterpay 또는 Affirm이 켜진 Stripe 또는 할부가 있는 Bank of Georgia를 연결하세요(“은행에서 활성화한 할부” 필드).",
            Title = "할부 결제",
            ScanHint = "손님에게 코드를 스캔해 달라고 요청하세요. 제공업체 페이지에서 손님이 할부 플랜을 고르면 제공업체가 승인하고 매장에 전액을 지급합니다. 플랜이 거절되면 손님은 일반 방식으로 결제할 수 있습니다.",
            MethodsLine = "할부: {methods}",
        },
        ["lt"] = new()
        {
            Command = "Mokėjimas dalimis",
            CommandHint = "Svečias nuskaito kodą ir moka dalimis: {methods}",
            NoProviders = "Mokėjimo dalimis nėra: prijunkite Stripe su įjungtu Klarna, Afterpay ar Affirm arba Bank of Georgia su išsimokėtinai (laukas „Banko įjungtas mokėjimas dalimis“).",
            Title = "Mokėjimas dalimis",
            ScanHint = "Paprašykite svečio nuskaityti kodą. Teikėjo puslapyje jis pasirenka mokėjimo dalimis planą; teikėjas jį patvirtina ir sumoka vietai visą sumą. Jei planas atmetamas, svečias gali sumokėti įprastu būdu.",
            MethodsLine = "Dalimis: {methods}",
        },
        ["mk"] = new()
        {
            Command = "Плаќање на рати",
            CommandHint = "Гостинот го скенира кодот и плаќа на рати: {methods}",
            NoProviders = "Нема рати: поврзете Stripe со вклучени Klarna, Afterpay или Affirm или Bank of Georgia со рати (полето „Рати вклучени од банката“).",
            Title = "Плаќање на рати",
            ScanHint = "Замолете го гостинот да го скенира кодот. На страницата на давателот избира план на рати; давателот го одобрува и на локацијата ѝ ја плаќа целата сума. Ако планот е одбиен, гостинот може да плати на вообичаен начин.",
            MethodsLine = "Рати: {methods}",
        },
        ["ms"] = new()
        {
            Command = "Bayar ansuran",
            CommandHint = "Tetamu mengimbas kod dan membayar secara ansuran: {methods}",
            NoProviders = "Tiada ansuran: sambungkan Stripe dengan Klarna, Afterpay atau Affirm didayakan, atau Bank of Georgia dengan ansuran (medan “Ansuran didayakan oleh bank”).",
            Title = "Bayar ansuran",
            ScanHint = "Minta tetamu mengimbas kod. Pada halaman penyedia, tetamu memilih pelan ansuran; penyedia meluluskannya dan membayar jumlah penuh kepada lokasi. Jika pelan ditolak, tetamu boleh membayar dengan cara biasa.",
            MethodsLine = "Ansuran: {methods}",
        },
        ["mt"] = new()
        {
            Command = "Ħallas bir-rati",
            CommandHint = "Il-mistieden jiskennja l-kodiċi u jħallas bir-rati: {methods}",
            NoProviders = "L-ebda rati: qabbad Stripe b’Klarna, Afterpay jew Affirm attivati, jew Bank of Georgia bir-rati (il-qasam “Rati attivati mill-bank”).",
            Title = "Ħallas bir-rati",
            ScanHint = "Itlob lill-mistieden jiskennja l-kodiċi. Fuq il-paġna tal-fornitur jagħżel pjan ta’ rati; il-fornitur japprovah u jħallas lill-post l-ammont sħiħ. Jekk il-pjan jiġi miċħud, il-mistieden jista’ jħallas bil-mod tas-soltu.",
            MethodsLine = "Rati: {methods}",
        },
        ["nl"] = new()
        {
            Command = "In termijnen betalen",
            CommandHint = "De gast scant de code en betaalt in termijnen: {methods}",
            NoProviders = "Geen termijnbetaling: koppel Stripe met Klarna, Afterpay of Affirm ingeschakeld, of Bank of Georgia met termijnbetaling (veld „Door de bank ingeschakelde termijnbetaling”).",
            Title = "In termijnen betalen",
            ScanHint = "Vraag de gast de code te scannen. Op de pagina van de aanbieder kiest die een termijnplan; de aanbieder keurt het goed en betaalt het volledige bedrag aan de vestiging. Wordt het plan geweigerd, dan kan de gast op de gebruikelijke manier betalen.",
            MethodsLine = "Termijnen: {methods}",
        },
        ["no"] = new()
        {
            Command = "Delbetaling",
            CommandHint = "Gjesten skanner koden og betaler i avdrag: {methods}",
            NoProviders = "Ingen delbetaling: koble til Stripe med Klarna, Afterpay eller Affirm aktivert, eller Bank of Georgia med delbetaling (feltet «Delbetaling aktivert av banken»).",
            Title = "Delbetaling",
            ScanHint = "Be gjesten skanne koden. På leverandørens side velger gjesten en delbetalingsplan; leverandøren godkjenner den og betaler hele beløpet til stedet. Hvis planen avslås, kan gjesten betale på vanlig måte.",
            MethodsLine = "Delbetaling: {methods}",
        },
        ["pl"] = new()
        {
            Command = "Płatność ratalna",
            CommandHint = "Gość skanuje kod i płaci w ratach: {methods}",
            NoProviders = "Brak rat: proszę podłączyć Stripe z włączonym Klarna, Afterpay lub Affirm albo Bank of Georgia z ratami (pole „Raty włączone przez bank”).",
            Title = "Płatność ratalna",
            ScanHint = "Proszę poprosić gościa o zeskanowanie kodu. Na stronie dostawcy wybierze plan ratalny; dostawca go zatwierdzi i wpłaci punktowi całą kwotę. Jeśli plan zostanie odrzucony, gość może zapłacić w zwykły sposób.",
            MethodsLine = "Raty: {methods}",
        },
        ["pt"] = new()
        {
            Command = "Pagamento parcelado",
            CommandHint = "O cliente escaneia o código e paga parcelado: {methods}",
            NoProviders = "Sem parcelamento: conecte o Stripe com Klarna, Afterpay ou Affirm ativados, ou o Bank of Georgia com parcelamento (campo «Parcelamento ativado pelo banco»).",
            Title = "Pagamento parcelado",
            ScanHint = "Peça ao cliente para escanear o código. Na página do provedor ele escolhe um plano de parcelamento; o provedor aprova e paga ao estabelecimento o valor total. Se o plano for recusado, o cliente pode pagar da forma habitual.",
            MethodsLine = "Parcelamento: {methods}",
        },
        ["ro"] = new()
        {
            Command = "Plată în rate",
            CommandHint = "Oaspetele scanează codul și plătește în rate: {methods}",
            NoProviders = "Fără rate: conectați Stripe cu Klarna, Afterpay sau Affirm activate ori Bank of Georgia cu plată în rate (câmpul „Rate activate de bancă”).",
            Title = "Plată în rate",
            ScanHint = "Rugați oaspetele să scaneze codul. Pe pagina furnizorului alege un plan de rate; furnizorul îl aprobă și plătește locației suma întreagă. Dacă planul este respins, oaspetele poate plăti în mod obișnuit.",
            MethodsLine = "În rate: {methods}",
        },
        ["ru"] = new()
        {
            Command = "Оплата частями",
            CommandHint = "Гость сканирует код и платит в рассрочку: {methods}",
            NoProviders = "Рассрочки нет: подключите Stripe с включёнными Klarna, Afterpay или Affirm или Банк Грузии с рассрочкой (поле «Рассрочка, включённая банком»).",
            Title = "Оплата частями",
            ScanHint = "Попросите гостя отсканировать код. На странице провайдера он выберет план рассрочки; провайдер его одобрит и заплатит точке всю сумму. Если в рассрочке откажут, гость сможет оплатить обычным способом.",
            MethodsLine = "Рассрочка: {methods}",
        },
        ["sq"] = new()
        {
            Command = "Pagesë me këste",
            CommandHint = "I ftuari skanon kodin dhe paguan me këste: {methods}",
            NoProviders = "Nuk ka këste: lidhni Stripe me Klarna, Afterpay ose Affirm të aktivizuar, ose Bank of Georgia me këste (fusha “Këstet e aktivizuara nga banka”).",
            Title = "Pagesë me këste",
            ScanHint = "Kërkojini të ftuarit të skanojë kodin. Në faqen e ofruesit ai zgjedh një plan këstesh; ofruesi e miraton dhe i paguan pikës shumën e plotë. Nëse plani refuzohet, i ftuari mund të paguajë në mënyrën e zakonshme.",
            MethodsLine = "Këste: {methods}",
        },
        ["sr"] = new()
        {
            Command = "Плаћање на рате",
            CommandHint = "Гост скенира код и плаћа на рате: {methods}",
            NoProviders = "Нема рата: повежите Stripe са укљученим Klarna, Afterpay или Affirm или Bank of Georgia са ратама (поље „Рате које је укључила банка“).",
            Title = "Плаћање на рате",
            ScanHint = "Замолите госта да скенира код. На страници провајдера бира план рата; провајдер га одобрава и локацији уплаћује цео износ. Ако план буде одбијен, гост може да плати на уобичајени начин.",
            MethodsLine = "Рате: {methods}",
        },
        ["sv"] = new()
        {
            Command = "Delbetalning",
            CommandHint = "Gästen skannar koden och betalar i delbetalning: {methods}",
            NoProviders = "Ingen delbetalning: anslut Stripe med Klarna, Afterpay eller Affirm aktiverat, eller Bank of Georgia med delbetalning (fältet ”Delbetalning aktiverad av banken”).",
            Title = "Delbetalning",
            ScanHint = "Be gästen skanna koden. På leverantörens sida väljer gästen en delbetalningsplan; leverantören godkänner den och betalar hela beloppet till platsen. Om planen avslås kan gästen betala på vanligt sätt.",
            MethodsLine = "Delbetalning: {methods}",
        },
        ["th"] = new()
        {
            Command = "ผ่อนชำระ",
            CommandHint = "แขกสแกนรหัสและผ่อนชำระ: {methods}",
            NoProviders = "ไม่มีการผ่อนชำระ: เชื่อมต่อ Stripe ที่เปิด Klarna, Afterpay หรือ Affirm หรือ Bank of Georgia ที่มีการผ่อนชำระ (ช่อง “การผ่อนชำระที่ธนาคารเปิดใช้”)",
            Title = "ผ่อนชำระ",
            ScanHint = "ให้แขกสแกนรหัส ในหน้าของผู้ให้บริการแขกเลือกแผนผ่อนชำระ ผู้ให้บริการอนุมัติและจ่ายเงินเต็มจำนวนให้สาขา หากแผนถูกปฏิเสธ แขกชำระด้วยวิธีปกติได้",
            MethodsLine = "ผ่อนชำระ: {methods}",
        },
        ["tr"] = new()
        {
            Command = "Taksitle öde",
            CommandHint = "Misafir kodu okutur ve taksitle öder: {methods}",
            NoProviders = "Taksit yok: Klarna, Afterpay veya Affirm etkin Stripe’ı ya da taksitli Bank of Georgia’yı bağlayın (“Banka tarafından etkinleştirilen taksit” alanı).",
            Title = "Taksitle öde",
            ScanHint = "Misafirden kodu okutmasını isteyin. Sağlayıcının sayfasında taksit planını seçer; sağlayıcı onaylar ve tutarın tamamını işletmeye öder. Taksit reddedilirse misafir olağan yöntemle ödeyebilir.",
            MethodsLine = "Taksit: {methods}",
        },
        ["uk"] = new()
        {
            Command = "Оплата частинами",
            CommandHint = "Гість сканує код і платить у розстрочку: {methods}",
            NoProviders = "Розстрочки немає: підключіть Stripe з увімкненими Klarna, Afterpay або Affirm чи Bank of Georgia з розстрочкою (поле «Розстрочка, увімкнена банком»).",
            Title = "Оплата частинами",
            ScanHint = "Попросіть гостя відсканувати код. На сторінці провайдера він обере план розстрочки; провайдер його схвалить і заплатить локації всю суму. Якщо в розстрочці відмовлять, гість зможе оплатити звичайним способом.",
            MethodsLine = "Розстрочка: {methods}",
        },
        ["ur"] = new()
        {
            Command = "اقساط میں ادائیگی",
            CommandHint = "مہمان کوڈ اسکین کرتا ہے اور اقساط میں ادائیگی کرتا ہے: {methods}",
            NoProviders = "اقساط نہیں ہیں: Klarna، Afterpay یا Affirm فعال کے ساتھ Stripe، یا اقساط والا Bank of Georgia جوڑیں (فیلڈ “بینک کی فعال کردہ اقساط”).",
            Title = "اقساط میں ادائیگی",
            ScanHint = "مہمان سے کوڈ اسکین کرنے کو کہیں. فراہم کنندہ کے صفحے پر وہ اقساط کا منصوبہ چنتا ہے؛ فراہم کنندہ منظور کرتا ہے اور مقام کو پوری رقم ادا کرتا ہے. اگر منصوبہ مسترد ہو جائے تو مہمان معمول کے طریقے سے ادائیگی کر سکتا ہے.",
            MethodsLine = "اقساط: {methods}",
        },
        ["uz"] = new()
        {
            Command = "Bo‘lib to‘lash",
            CommandHint = "Mehmon kodni skanerlaydi va bo‘lib to‘laydi: {methods}",
            NoProviders = "Bo‘lib to‘lash yo‘q: Klarna, Afterpay yoki Affirm yoqilgan Stripe’ni yoki bo‘lib to‘lashli Bank of Georgia’ni ulang (“Bank yoqqan bo‘lib to‘lash” maydoni).",
            Title = "Bo‘lib to‘lash",
            ScanHint = "Mehmondan kodni skanerlashni so‘rang. Provayder sahifasida u bo‘lib to‘lash rejasini tanlaydi; provayder tasdiqlaydi va filialga to‘liq summani to‘laydi. Reja rad etilsa, mehmon odatiy usulda to‘lashi mumkin.",
            MethodsLine = "Bo‘lib to‘lash: {methods}",
        },
        ["vi"] = new()
        {
            Command = "Trả góp",
            CommandHint = "Khách quét mã và trả góp: {methods}",
            NoProviders = "Không có trả góp: kết nối Stripe đã bật Klarna, Afterpay hoặc Affirm, hoặc Bank of Georgia có trả góp (trường “Trả góp do ngân hàng bật”).",
            Title = "Trả góp",
            ScanHint = "Đề nghị khách quét mã. Trên trang của nhà cung cấp, khách chọn gói trả góp; nhà cung cấp phê duyệt và thanh toán toàn bộ số tiền cho điểm bán. Nếu gói bị từ chối, khách có thể thanh toán theo cách thông thường.",
            MethodsLine = "Trả góp: {methods}",
        },
        ["zh"] = new()
        {
            Command = "分期付款",
            CommandHint = "客人扫码并分期付款：{methods}",
            NoProviders = "无分期：请连接已启用 Klarna、Afterpay 或 Affirm 的 Stripe，或支持分期的 Bank of Georgia（“银行启用的分期”字段）。",
            Title = "分期付款",
            ScanHint = "请客人扫描二维码。在服务商页面上选择分期方案；服务商批准后向门店支付全部金额。若分期被拒，客人可用常规方式付款。",
            MethodsLine = "分期：{methods}",
        },
    };

    /// <summary>"Pay in installments"</summary>
    public string Command { get; init; } = "Pay in installments";

    /// <summary>Hint for the command; {methods} is filled in by the caller.</summary>
    public string CommandHint { get; init; } =
        "The guest scans the code and pays in installments: {methods}";

    /// <summary>What we tell the cashier when no installment provider is connected and usable.</summary>
    public string NoProviders { get; init; } =
        "No installments: connect Stripe with Klarna, Afterpay or Affirm enabled, or Bank of Georgia with installments (field “Installments enabled by the bank”).";

    /// <summary>Title of the "say this to the guest" popup.</summary>
    public string Title { get; init; } = "Pay in installments";

    /// <summary>Body of the popup that asks the guest to scan the code.</summary>
    public string ScanHint { get; init; } =
        "Ask the guest to scan the code. On the provider’s page they choose an installment plan; the provider approves it and pays the full amount to the location. If the plan is declined, the guest can pay the usual way.";

    /// <summary>Line naming the installment methods the guest sees.</summary>
    public string MethodsLine { get; init; } = "Installments: {methods}";

    /// <summary>Texts for a locale; the region part is dropped and legacy codes (nb, iw, in) are mapped.</summary>
    public static BnplPayTexts ForLocale(string locale)
    {
        // Reduces the locale to its language part. A null becomes an empty string, surrounding
        // whitespace is removed, and the text is lowercased with the invariant culture so the
        // result does not depend on the machine's culture. It is then cut at the first hyphen or
        // underscore. Split always returns at least one element, so index 0 cannot go out of
        // range. Examples: "pt-BR" gives "pt", " EN_us " gives "en", "zh-Hant-TW" gives "zh", and
        // both null and "-en" give "", which matches no key.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps older or alternative language codes onto the keys the table uses: "nb" to "no",
        // "iw" to "he" and "in" to "id". Every other code passes through unchanged. The mapping
        // runs after the region is stripped, so "nb-NO" first becomes "nb" and then "no".
        lang = lang switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => lang,
        };
        // A code with no entry, including the empty string, gets the English instance, so this
        // method never returns null as long as En was initialized first. For example, "fr-CA"
        // resolves to the "fr" entry, while "xx" and "en-GB" both return En.
        return ByLocale.TryGetValue(lang, out var t) ? t : En;
    }

    /// <summary>
    /// Replaces every occurrence of the exact token "{" + name + "}" in s with value, using ordinal
    /// character comparison so that culture rules play no part. For example, Fill("Installments:
    /// {methods}", "methods", "A, B") returns "Installments: A, B". If the token is absent, s comes
    /// back unchanged. The inserted value is not scanned again, so a value that itself contains
    /// "{methods}" stays as it is. A null s throws NullReferenceException. A null name builds the
    /// token "{}". A null value removes the token, because string.Replace treats a null replacement
    /// as empty.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
