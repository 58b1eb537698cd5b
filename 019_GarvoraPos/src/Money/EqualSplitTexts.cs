/*
 * Supplies the equal-split screen's display strings for each language and fills the numbered
 * templates among them. Every property has an english default in its initializer. Each table entry
 * is built with an object initializer that sets only the keys it translates, so any key it leaves
 * unset keeps the english text. ForLocale reduces a locale tag to a lowercase base language code,
 * maps three alternate codes onto the table's keys, and returns the matching entry, or the shared
 * english instance when there is no match. Fill substitutes one token per call, so PartOf needs
 * two calls, in either order: filling n with 4 and total with 12 turns "Part {n} of {total}" into
 * "Part 4 of 12".
 */
namespace Garvora.Pos.Money;

// <summary>The equal-split screen's strings, as a locale table.</summary>
// <remarks>
// <para>Every language is one entry in a hand-typed table. A locale missing from the table falls
// back to the english one, and a key a locale leaves out keeps its english text.</para>
// <para>A {n}/{total} template: the cashier reads "part 4 of 12", not 4 of 12.</para>
// </remarks>
public sealed record EqualSplitTexts
{
    // The action's name, as the picker shows it and the command palette finds it.
    public string Command { get; init; } = "Split equally";
    // The payment dialog's tab.
    public string Tab { get; init; } = "Equally";
    // The screen's title.
    public string Title { get; init; } = "Split bill";
    // The stepper's caption.
    public string Parts { get; init; } = "Guests";
    // The per-guest amount's caption.
    public string PerPart { get; init; } = "Per guest";
    // The mode line: the cashier is entering this guest's part.
    public string PartLine { get; init; } = "This part";
    // The primary button: pay this part.
    public string PayPart { get; init; } = "Pay part";
    // The remainder line: it moves with every recorded part.
    public string Remaining { get; init; } = "Left to pay";
    // The comment the register records on the order.
    public string PartOf { get; init; } = "Part {n} of {total}";
    // The live payment summary's keys.
    public string Paid { get; init; } = "Paid";
    /// <summary>
    /// Like every key here, this english text is what a table entry gets when its initializer does
    /// not name the property, because an object initializer assigns only the properties it lists
    /// and leaves the rest at their declared defaults.
    /// </summary>
    public string Cash { get; init; } = "Cash";
    /// <summary>
    /// Paid, Cash and Card are plain labels with no braces, so none of them goes through Fill;
    /// among the defaults only PartOf carries tokens, and a translated PartOf may put {total}
    /// before {n}, so callers should fill both names rather than rely on token order.
    /// </summary>
    public string Card { get; init; } = "Card";
    // The last part's hint: it closes the bill with the usual payment.
    public string LastPartHint { get; init; } = "This part is the rest of the bill — it closes the bill with the usual payment.";
    // The button that pays the remainder at once and closes the bill.
    public string PayRest { get; init; } = "Pay the rest";
    // What the screen shows when the bill can't be split at the register.
    public string Blocked { get; init; } = "This bill can’t be split equally at the register: it has an online payment, a gift card, a corporate account, packaging or a delivery fee. Take the payment in full.";
    // Shown while the order has unsent lines.
    public string Unsent { get; init; } = "Send the new items first — then split the bill.";
    // Shown when the part can't be recorded on the order for lack of a connection.
    public string Offline { get; init; } = "No connection: the part can’t be recorded on the order now. Try again when the register is online.";

    /// <summary>
    /// The single english instance serves both as the table's "en" entry and as the fallback for
    /// any unknown key, so both paths return the same object. It must stay declared above ByLocale:
    /// static field initializers run in textual order, and if ByLocale came first, En would still
    /// be null when the table was built, and the "en" entry would hold null.
    /// </summary>
    private static readonly EqualSplitTexts En = new();

    /// <summary>
    /// Keys are lowercase base language codes, and the ordinal comparer matches them exactly and
    /// case-sensitively, which is why ForLocale lowercases before it looks up a key. The entries
    /// use index initializers, which call the indexer's setter rather than Add, so a key written
    /// twice would quietly keep the later entry instead of throwing. The table is built once, when
    /// the type initializes, and each value is an init-only record, so callers that receive an
    /// entry cannot change the shared texts. They can only make altered copies with a with
    /// expression.
    /// </summary>
    private static readonly Dictionary<string, EqualSplitTexts> ByLocale =
        new(StringComparer.Ordinal)
        {
            ["en"]=En,
            ["ab"]=new(){Tab="Еибыҭоуп",Title="Аҽеимда",Parts="Аҭаарацәа",PerPart="Аҭаарак ала",PartLine="Ахәҭаҷ",PayPart="Ахәҭаҷ аҭыԥҳаҵара",Remaining="Ианым аҭыԥҳаҵара",PartOf="Ахәҭаҷ {n} {total} аҟынтә",Paid="Аҭыԥҳаҵара",Cash="Аҳақә",Card="Акарта"},
            ["ar"]=new(){Command="تقسيم بالتساوي",Tab="بالتساوي",Title="تقسيم الفاتورة",Parts="الضيوف",PerPart="لكل ضيف",PartLine="هذا الجزء",PayPart="دفع الجزء",Remaining="المتبقي للدفع",PartOf="الجزء {n} من {total}",Paid="مدفوع",Cash="نقداً",Card="بطاقة"},
            ["az"]=new(){Command="Bərabər böl",Tab="Bərabər",Title="Hesabı böl",Parts="Qonaqlar",PerPart="Qonaq başına",PartLine="Bu hissə",PayPart="Hissəni ödə",Remaining="Ödəniləcək qalıq",PartOf="{total} hissədən {n} hissə",Paid="Ödənildi",Cash="Nağd",Card="Kart",LastPartHint="Bu hissə hesabın bütün qalığıdır — hesabı adi ödənişlə bağlayır.",PayRest="Qalığı ödə"},
            ["bg"]=new(){Command="Раздели поравно",Tab="По равно",Title="Раздели сметката",Parts="Гости",PerPart="На гост",PartLine="Тази част",PayPart="Плати част",Remaining="Остава за плащане",PartOf="Част {n} от {total}",Paid="Платено",Cash="В брой",Card="Карта"},
            ["bn"]=new(){Command="সমানভাবে ভাগ করুন",Tab="সমানভাবে",Title="বিল বিভক্ত করুন",Parts="অতিথিরা",PerPart="প্রতি অতিথি",PartLine="এই অংশ",PayPart="অংশ পরিশোধ",Remaining="পরিশোধ বাকি",PartOf="অংশ {n} এর {total}",Paid="পরিশোধিত",Cash="নগদ",Card="কার্ড"},
            ["cs"]=new(){Command="Rozdělit rovným dílem",Tab="Rovnoměrně",Title="Rozdělit účet",Parts="Hosté",PerPart="Na hosta",PartLine="Tato část",PayPart="Zaplatit část",Remaining="Zbývá zaplatit",PartOf="Část {n} z {total}",Paid="Zaplaceno",Cash="Hotovost",Card="Karta"},
            ["da"]=new(){Command="Del ligeligt",Tab="Lige",Title="Opdel regning",Parts="Gæster",PerPart="Per gæst",PartLine="Denne del",PayPart="Betal del",Remaining="Tilbage at betale",PartOf="Del {n} af {total}",Paid="Betalt",Cash="Kontant",Card="Kort"},
            ["de"]=new(){Command="Gleichmäßig aufteilen",Tab="Gleichmäßig",Title="Rechnung aufteilen",Parts="Gäste",PerPart="Pro Gast",PartLine="Dieser Teil",PayPart="Teil bezahlen",Remaining="Zu zahlen",PartOf="Teil {n} von {total}",Paid="Bezahlt",Cash="Bar",Card="Karte",LastPartHint="Dieser Teil ist der Rest der Rechnung — er schließt sie mit der normalen Zahlung ab.",PayRest="Rest bezahlen",Blocked="Diese Rechnung lässt sich an der Kasse nicht gleichmäßig teilen: Sie enthält eine Online-Zahlung, Gutschein, Firmenkonto, Verpackung oder Lieferung. Kassieren Sie den vollen Betrag.",Unsent="Senden Sie zuerst die neuen Positionen — dann teilen Sie die Rechnung.",Offline="Keine Verbindung: Der Teil kann jetzt nicht in der Bestellung erfasst werden. Versuchen Sie es erneut, wenn die Kasse online ist."},
            ["el"]=new(){Command="Ισόποση διαίρεση",Tab="Ισομερώς",Title="Διαχωρισμός λογαριασμού",Parts="Καλεσμένοι",PerPart="Ανά καλεσμένο",PartLine="Αυτό το μέρος",PayPart="Πληρωμή μέρους",Remaining="Υπόλοιπο προς πληρωμή",PartOf="Μέρος {n} από {total}",Paid="Πληρωμένο",Cash="Μετρητά",Card="Κάρτα"},
            ["es"]=new(){Command="Dividir a partes iguales",Tab="Igualmente",Title="Dividir cuenta",Parts="Invitados",PerPart="Por invitado",PartLine="Esta parte",PayPart="Pagar parte",Remaining="Restante por pagar",PartOf="Parte {n} de {total}",Paid="Pagado",Cash="Efectivo",Card="Tarjeta",LastPartHint="Esta parte es el resto de la cuenta: la cierra con el cobro habitual.",PayRest="Cobrar el resto",Blocked="Esta cuenta no se puede dividir a partes iguales en la caja: tiene un pago en línea, tarjeta regalo, cuenta corporativa, envase o envío. Cobra el total.",Unsent="Primero envía los productos nuevos y después divide la cuenta.",Offline="Sin conexión: ahora no se puede registrar la parte en el pedido. Inténtalo cuando la caja esté en línea."},
            ["fa"]=new(){Command="تقسیم مساوی",Tab="به طور مساوی",Title="تقسیم صورت\u200Cحساب",Parts="مهمانان",PerPart="به ازای هر مهمان",PartLine="این بخش",PayPart="پرداخت بخش",Remaining="باقی مانده برای پرداخت",PartOf="بخش {n} از {total}",Paid="پرداخت شده",Cash="نقدی",Card="کارت"},
            ["fi"]=new(){Command="Jaa tasan",Tab="Tasaisesti",Title="Jaa lasku",Parts="Vieraat",PerPart="Per vieras",PartLine="Tämä osa",PayPart="Maksa osa",Remaining="Jäljellä maksettavaa",PartOf="Osa {n} / {total}",Paid="Maksettu",Cash="Käteinen",Card="Kortti"},
            ["fr"]=new(){Command="Diviser à parts égales",Tab="Également",Title="Fractionner la note",Parts="Invités",PerPart="Par invité",PartLine="Cette partie",PayPart="Payer une partie",Remaining="Reste à payer",PartOf="Partie {n} de {total}",Paid="Payé",Cash="Espèces",Card="Carte",LastPartHint="Cette part est le reste de l'addition : elle la clôture avec le paiement habituel.",PayRest="Payer le reste",Blocked="Cette addition ne peut pas être partagée à parts égales à la caisse : elle contient un paiement en ligne, une carte cadeau, un compte entreprise, un emballage ou une livraison. Encaissez la totalité.",Unsent="Envoyez d'abord les nouveaux articles, puis partagez l'addition.",Offline="Pas de connexion : la part ne peut pas être enregistrée sur la commande. Réessayez quand la caisse sera en ligne."},
            ["he"]=new(){Command="חלוקה שווה",Tab="שווה בשווה",Title="פיצול חשבון",Parts="אורחים",PerPart="לפי אורח",PartLine="חלק זה",PayPart="שלם חלק",Remaining="נותר לשלם",PartOf="חלק {n} מתוך {total}",Paid="שולם",Cash="מזומן",Card="כרטיס"},
            ["hi"]=new(){Command="बराबर बाँटें",Tab="समान रूप से",Title="बिल विभाजित करें",Parts="मेहमान",PerPart="प्रति मेहमान",PartLine="यह भाग",PayPart="भाग का भुगतान करें",Remaining="शेष भुगतान",PartOf="भाग {n} का {total}",Paid="भुगतान किया गया",Cash="नकद",Card="कार्ड"},
            ["hr"]=new(){Command="Podijeli ravnomjerno",Tab="Jednako",Title="Podijeli račun",Parts="Gosti",PerPart="Po gostu",PartLine="Ovaj dio",PayPart="Plati dio",Remaining="Preostalo za platiti",PartOf="Dio {n} od {total}",Paid="Plaćeno",Cash="Gotovina",Card="Kartica"},
            ["hu"]=new(){Command="Egyenlő elosztás",Tab="Egyenlően",Title="Számla megosztása",Parts="Vendégek",PerPart="Vendégenként",PartLine="Ez a rész",PayPart="Rész fizetése",Remaining="Fizetendő maradék",PartOf="{n}. rész {total}-ból",Paid="Fizetve",Cash="Készpénz",Card="Kártya"},
            ["hy"]=new(){Command="Բաժանել հավասար",Tab="Հավասարապես",Title="Բաժանել հաշիվը",Parts="Հյուրեր",PerPart="Հյուրի համար",PartLine="Այս մասը",PayPart="Վճարել մասը",Remaining="Մնաց վճարել",PartOf="Մաս {n} {total}-ից",Paid="Վճարված է",Cash="Կանխիկ",Card="Քարտ",LastPartHint="Այս մասը հաշվի ամբողջ մնացորդն է՝ այն փակում է հաշիվը սովորական վճարումով։",PayRest="Վճարել մնացորդը"},
            ["id"]=new(){Command="Bagi rata",Tab="Sama rata",Title="Pisah tagihan",Parts="Tamu",PerPart="Per tamu",PartLine="Bagian ini",PayPart="Bayar bagian",Remaining="Sisa untuk dibayar",PartOf="Bagian {n} dari {total}",Paid="Dibayar",Cash="Tunai",Card="Kartu"},
            ["it"]=new(){Command="Dividi in parti uguali",Tab="Equamente",Title="Dividi conto",Parts="Ospiti",PerPart="Per ospite",PartLine="Questa parte",PayPart="Paga parte",Remaining="Resta da pagare",PartOf="Parte {n} di {total}",Paid="Pagato",Cash="Contanti",Card="Carta"},
            ["ja"]=new(){Command="均等に分割",Tab="均等に",Title="請求書を分割",Parts="ゲスト",PerPart="ゲストごとに",PartLine="この部分",PayPart="部分支払い",Remaining="残りの支払い",PartOf="{total}のうちのパート{n}",Paid="支払い済み",Cash="現金",Card="カード"},
            ["ka"]=new(){Command="თანაბრად გაყოფა",Tab="თანაბრად",Title="ანგარიშის გაყოფა",Parts="სტუმარი",PerPart="თითო სტუმარზე",PartLine="გადასახდელი",PayPart="ნაწილის გადახდა",Remaining="დარჩა გადასახდელი",PartOf="ნაწილი {n} / {total}",Paid="გადახდილი",Cash="ნაღდი",Card="ბარათი",LastPartHint="ეს ნაწილი ანგარიშის მთელი ნაშთია — ის ანგარიშს ჩვეულებრივი გადახდით ხურავს.",PayRest="ნაშთის გადახდა",Blocked="ამ ანგარიშის თანაბრად გაყოფა სალაროში ვერ ხერხდება: მასში არის ონლაინ გადახდა, სასაჩუქრე ბარათი, კორპორატიული ანგარიში, შეფუთვა ან მიტანა. მიიღეთ გადახდა სრულად.",Unsent="ჯერ ახალი პოზიციები გაგზავნეთ — შემდეგ გაყავით ანგარიში.",Offline="კავშირი არ არის: ნაწილი ახლა შეკვეთაში ვერ ჩაიწერება. სცადეთ, როცა სალარო ქსელში იქნება."},
            ["kk"]=new(){Command="Теңдей бөлу",Tab="Теңдей",Title="Шотты бөлу",Parts="Қонақтар",PerPart="Әр қонаққа",PartLine="Бұл бөлік",PayPart="Бөлікті төлеу",Remaining="Төлеуге қалды",PartOf="{total} бөліктің {n} бөлігі",Paid="Төленді",Cash="Қолма-қол",Card="Карта",LastPartHint="Бұл бөлік — шоттың бүкіл қалдығы: ол шотты әдеттегі төлеммен жабады.",PayRest="Қалдықты төлеу"},
            ["ko"]=new(){Command="균등 분할",Tab="동등하게",Title="계산서 분할",Parts="손님",PerPart="손님별",PartLine="이 부분",PayPart="부분 결제",Remaining="남은 결제",PartOf="총 {total} 중 {n} 부분",Paid="결제 완료",Cash="현금",Card="카드"},
            ["lt"]=new(){Command="Padalyti po lygiai",Tab="Po lygiai",Title="Padalinti sąskaitą",Parts="Svečiai",PerPart="Vienam svečiui",PartLine="Ši dalis",PayPart="Apmokėti dalį",Remaining="Liko apmokėti",PartOf="Dalis {n} iš {total}",Paid="Apmokėta",Cash="Grynais",Card="Kortele"},
            ["mk"]=new(){Command="Подели подеднакво",Tab="Еднакво",Title="Подели сметка",Parts="Гости",PerPart="По гостин",PartLine="Овој дел",PayPart="Плати дел",Remaining="Останува за плаќање",PartOf="Дел {n} од {total}",Paid="Платено",Cash="Готовина",Card="Картичка"},
            ["ms"]=new(){Command="Bahagi sama rata",Tab="Sama rata",Title="Buka bil",Parts="Tetamu",PerPart="Setiap tetamu",PartLine="Bahagian ini",PayPart="Bayar bahagian",Remaining="Baki untuk dibayar",PartOf="Bahagian {n} daripada {total}",Paid="Dibayar",Cash="Tunai",Card="Kad"},
            ["mt"]=new(){Command="Aqsam indaqs",Tab="Indaqs",Title="Aqsam il-kont",Parts="Mistednin",PerPart="Għal kull mistieden",PartLine="Din il-parti",PayPart="Ħallas parti",Remaining="Bilanċ biex tħallas",PartOf="Parti {n} minn {total}",Paid="Imħallas",Cash="Flus kontanti",Card="Karta"},
            ["nl"]=new(){Command="Gelijk verdelen",Tab="Gelijk",Title="Rekening splitsen",Parts="Gasten",PerPart="Per gast",PartLine="Dit deel",PayPart="Deel betalen",Remaining="Nog te betalen",PartOf="Deel {n} van {total}",Paid="Betaald",Cash="Contant",Card="Kaart"},
            ["no"]=new(){Command="Del likt",Tab="Likt",Title="Del regning",Parts="Gjester",PerPart="Per gjest",PartLine="Denne delen",PayPart="Betal del",Remaining="Gjenstår å betale",PartOf="Del {n} av {total}",Paid="Betalt",Cash="Kontant",Card="Kort"},
            ["pl"]=new(){Command="Podziel po równo",Tab="Równo",Title="Podziel rachunek",Parts="Goście",PerPart="Na gościa",PartLine="Ta część",PayPart="Zapłać część",Remaining="Pozostało do zapłaty",PartOf="Część {n} z {total}",Paid="Opłacone",Cash="Gotówka",Card="Karta"},
            ["pt"]=new(){Command="Dividir igualmente",Tab="Igualmente",Title="Dividir conta",Parts="Convidados",PerPart="Por convidado",PartLine="Esta parte",PayPart="Pagar parte",Remaining="Restante a pagar",PartOf="Parte {n} de {total}",Paid="Pago",Cash="Dinheiro",Card="Cartão",LastPartHint="Esta parte é o restante da conta — fecha a conta com o pagamento habitual.",PayRest="Pagar o restante",Blocked="Esta conta não pode ser dividida igualmente no caixa: tem pagamento online, cartão-presente, conta corporativa, embalagem ou entrega. Receba o total.",Unsent="Envie primeiro os novos itens — depois divida a conta.",Offline="Sem conexão: a parte não pode ser registrada no pedido agora. Tente quando o caixa estiver online."},
            ["ro"]=new(){Command="Împarte în mod egal",Tab="Egal",Title="Împarte nota",Parts="Oaspeți",PerPart="Pe oaspete",PartLine="Această parte",PayPart="Plătește partea",Remaining="Rămas de plătit",PartOf="Partea {n} din {total}",Paid="Plătit",Cash="Numerar"},
            ["ru"]=new(){Command="Разбить поровну",Tab="Поровну",Title="Разделить счёт",Parts="Гостей",PerPart="С гостя",PartLine="К оплате",PayPart="Оплатить часть",Remaining="Осталось к оплате",PartOf="Часть {n} из {total}",Paid="Оплачено",Cash="Наличные",Card="Карта",LastPartHint="Эта часть — весь остаток счёта: она закрывает счёт обычной оплатой.",PayRest="Оплатить остаток",Blocked="Этот счёт нельзя разделить поровну на кассе: в нём онлайн-оплата, сертификат, корпоративный счёт, упаковка или доставка. Примите оплату целиком.",Unsent="Сначала отправьте новые позиции — потом делите счёт.",Offline="Нет связи: часть сейчас не записать в заказ. Повторите, когда касса будет в сети."},
            ["sq"]=new(){Command="Ndaje në mënyrë të barabartë",Tab="Barabartë",Title="Ndarje fature",Parts="Mysafirë",PerPart="Për mysafir",PartLine="Kjo pjesë",PayPart="Paguaj pjesën",Remaining="Mbetur për të paguar",PartOf="Pjesa {n} e {total}",Paid="E paguar",Card="Kartë",LastPartHint="Kjo pjesë është mbetja e faturës — e mbyll faturën me pagesën e zakonshme.",PayRest="Paguaj mbetjen"},
            ["sr"]=new(){Command="Подели равномерно",Tab="Jednako",Title="Podeli račun",Parts="Gosti",PerPart="Po gostu",PartLine="Ovaj deo",PayPart="Plati deo",Remaining="Preostalo za plaćanje",PartOf="Deo {n} od {total}",Paid="Plaćeno",Cash="Gotovina",Card="Kartica"},
            ["sv"]=new(){Command="Dela lika",Tab="Lika",Title="Dela nota",Parts="Gäster",PerPart="Per gäst",PartLine="Denna del",PayPart="Betala del",Remaining="Kvar att betala",PartOf="Del {n} av {total}",Paid="Betald",Cash="Kontant",Card="Kort"},
            ["th"]=new(){Command="แบ่งเท่า ๆ กัน",Tab="เท่ากัน",Title="แบ่งบิล",Parts="แขก",PerPart="ต่อแขก",PartLine="ส่วนนี้",PayPart="ชำระส่วน",Remaining="เหลือชำระ",PartOf="ส่วนที่ {n} จาก {total}",Paid="ชำระแล้ว",Cash="เงินสด",Card="บัตร"},
            ["tr"]=new(){Command="Eşit böl",Tab="Eşit olarak",Title="Hesabı böl",Parts="Misafirler",PerPart="Kişi başı",PartLine="Bu kısım",PayPart="Kısmi ödeme",Remaining="Ödenecek kalan",PartOf="{total} parçasından {n} parça",Paid="Ödendi",Cash="Nakit",Card="Kart",LastPartHint="Bu pay hesabın kalanının tamamı — hesabı normal ödemeyle kapatır.",PayRest="Kalanı öde",Blocked="Bu hesap kasada eşit bölünemez: çevrimiçi ödeme, hediye kartı, kurumsal hesap, paket ücreti veya teslimat içeriyor. Ödemeyi tam alın.",Unsent="Önce yeni ürünleri gönderin — sonra hesabı bölün.",Offline="Bağlantı yok: pay şu anda siparişe kaydedilemiyor. Kasa çevrimiçi olunca tekrar deneyin."},
            ["uk"]=new(){Command="Розділити порівну",Tab="Порівну",Title="Розділити рахунок",Parts="Гості",PerPart="На гостя",PartLine="Ця частина",PayPart="Оплатити частину",Remaining="Залишок до оплати",PartOf="Частина {n} з {total}",Paid="Оплачено",Cash="Готівка",Card="Картка",LastPartHint="Ця частина — увесь залишок рахунку: вона закриває рахунок звичайною оплатою.",PayRest="Оплатити залишок",Blocked="Цей рахунок не можна поділити порівну на касі: у ньому онлайн-оплата, сертифікат, корпоративний рахунок, упаковка або доставка. Прийміть оплату повністю.",Unsent="Спершу надішліть нові позиції — потім діліть рахунок.",Offline="Немає зв’язку: частину зараз не записати в замовлення. Повторіть, коли каса буде в мережі."},
            ["ur"]=new(){Command="برابر تقسیم کریں",Tab="برابر",Title="بل تقسیم کریں",Parts="مہمان",PerPart="فی مہمان",PartLine="یہ حصہ",PayPart="حصہ ادا کریں",Remaining="ادائیگی باقی",PartOf="حصہ {n} کا {total}",Paid="ادا شدہ",Cash="نقد",Card="کارڈ"},
            ["uz"]=new(){Command="Teng bo‘lish",Tab="Teng",Title="Hisobni boʻlish",Parts="Mehmonlar",PerPart="Har bir mehmon uchun",PartLine="Bu qism",PayPart="Qismni toʻlash",Remaining="Toʻlash qolgan",PartOf="Qism {n} / {total}",Paid="Toʻlandi",Cash="Naqd",Card="Karta"},
            ["vi"]=new(){Command="Chia đều",Tab="Chia đều",Title="Chia hóa đơn",Parts="Khách",PerPart="Theo khách",PartLine="Phần này",PayPart="Thanh toán phần",Remaining="Còn lại để thanh toán",PartOf="Phần {n} của {total}",Paid="Đã thanh toán",Cash="Tiền mặt",Card="Thẻ"},
            ["zh"]=new(){Command="平均分摊",Tab="平均分",Title="拆分账单",Parts="按客人",PerPart="每位客人",PartLine="此部分",PayPart="支付部分",Remaining="剩余支付",PartOf="第 {n} 部分，共 {total} 部分",Paid="已支付",Cash="现金",Card="刷卡"},
        };

    // The locale's table, falling back to english — an unknown locale reads as english.
    public static EqualSplitTexts ForLocale(string locale)
    {
        // The tag is reduced to its base language code: a null tag becomes empty, whitespace is
        // trimmed, and ToLowerInvariant lowercases independently of the current culture, so the
        // key does not depend on the machine's culture settings. Splitting on either '-' or '_'
        // and taking the first piece turns " pt-BR " into "pt" and "zh_Hant_TW" into "zh". Split
        // always returns at least one element, so index 0 is present even for an empty tag. That
        // empty key matches no entry and so falls back to english.
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Three alternate language codes are mapped to the keys the table actually uses: "nb"
        // (Norwegian Bokmål) to "no", and the older ISO codes "iw" and "in" to "he" and "id". So
        // "nb-NO" reduces to "nb" and then becomes "no". This mapping runs after the region is
        // stripped, so it only needs to match bare codes. Any other code passes through unchanged.
        key = key switch { "nb" => "no", "iw" => "he", "in" => "id", _ => key };
        // A key that is not in the table, such as "xx" or an empty string, returns the shared
        // english instance instead of null, so callers never need a null check. A hit returns the
        // shared table entry itself, not a copy, and a locale whose entry leaves out some keys
        // still reads their english text, because of the defaults set in the initializers.
        return ByLocale.TryGetValue(key, out var t) ? t : En;
    }

    // Fills every {name} token of a template with the value.
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
