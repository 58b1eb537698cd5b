/*
 * Supplies the on-screen text for checkout that starts from an appointment, with one immutable
 * record instance per language. Each instance is built with an object initializer on top of the
 * English defaults declared as property initializers. A single static table maps a lowercase
 * primary language subtag to its shared instance. ForLocale cuts any incoming tag down to that
 * subtag, rewrites three legacy codes, and looks it up, returning the English instance when
 * nothing matches. Fill is a separate, stateless helper that replaces one named brace placeholder
 * in a line.
 */
namespace Garvora.Pos.Service.Appointments;

/// <summary>
/// User-visible strings for the POS appointment surfaces — the checkout banner, the
/// shown specialist, the online-prepayment line on the folio sheet, and the refusal
/// messages. Resolved from the active base language prefix (e.g. "en-GB" → "en").
/// </summary>
public sealed record PosAppointmentTexts
{
    /// <summary>
    /// The English instance is created with an empty initializer, so every property keeps its
    /// declared default text. It is stored under "en" and is also the fallback at the end of
    /// ForLocale. It must stay declared above ByLocale, because static field initializers run in
    /// textual order and ByLocale's "en" entry reads this field. If the two fields were swapped,
    /// "en" would map to null: ForLocale("en") would return null, while an unknown tag would still
    /// get the later-initialized English instance.
    /// </summary>
    private static readonly PosAppointmentTexts En = new();

    /// <summary>
    /// The keys are lowercase primary subtags, compared with Ordinal, which is an exact,
    /// case-sensitive match. That is why ForLocale lowercases before the lookup: "DE" would miss
    /// here while "de" hits. The entries use indexer-assignment syntax, so a repeated key silently
    /// replaces the earlier value instead of throwing as Add would. Each value is constructed once,
    /// during type initialization, and then shared by every caller. The code here only reads the
    /// table after that, so concurrent lookups never meet a write.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, PosAppointmentTexts> ByLocale =
        new(System.StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ar"] = new()
            {
                VisitBanner = "زيارة",
                Specialist = "أخصائي",
                DepositLine = "دفع مسبق عبر الإنترنت",
                ServiceFallback = "خدمة",
                VisitPrepared = "جُهّزت فاتورة الزيارة",
                VisitNotFound = "الحجز غير موجود",
                VisitNotBillable = "لا يمكن تسوية حجز ملغى أو عدم حضور",
                VisitAlreadyPaid = "هذه الزيارة مدفوعة بالفعل",
                VisitLoadError = "تعذّر فتح فاتورة الزيارة",
                CheckoutHint = "فتح الصندوق بهذه الزيارة: المريض والخدمة والأخصائي والدفع المسبق عبر الإنترنت",
                VisitUnavailable = "الحجوزات غير متاحة دون السحابة — لا يمكن فتح الزيارة الآن. أعد المحاولة عند عودة الاتصال",
                BookVisit = "حجز الزيارة التالية",
                BookVisitNone = "فقط لفاتورة فُتحت من موعد",
                NewTab = "يفتح في علامة تبويب جديدة — تبقى الفاتورة هنا",
            },
            ["az"] = new()
            {
                VisitBanner = "Ziyarət",
                Specialist = "Mütəxəssis",
                DepositLine = "Onlayn əvvəlcədən ödəniş",
                ServiceFallback = "Xidmət",
                VisitPrepared = "Ziyarət çeki hazırlandı",
                VisitNotFound = "Qeyd tapılmadı",
                VisitNotBillable = "Ləğv edilmiş qeyd və gəlməmə hesablaşdırıla bilməz",
                VisitAlreadyPaid = "Bu ziyarət artıq ödənilib",
                VisitLoadError = "Ziyarət çekini açmaq mümkün olmadı",
                CheckoutHint = "Kassanı bu ziyarətlə aç: xəstə, xidmət, mütəxəssis və onlayn əvvəlcədən ödəniş",
                PosAdded = "Vizitdəki əlavə xidmətlər hesaba əlavə edildi",
                PosSupplement = "Hesab artıq ödənilib — əlavə xidmətlər üçün əlavə ödəniş açıldı",
                FallbackName = "Xidmət",
                VisitUnavailable = "Rezervlər bulud olmadan əlçatan deyil — ziyarəti indi açmaq olmur. Əlaqə bərpa olunanda yenidən cəhd edin",
                BookVisit = "Növbəti ziyarət üçün qeydiyyat yaradın",
                BookVisitNone = "Yalnız qəbul qeydindən açılmış çek üçün",
                NewTab = "Yeni vərəqdə açılacaq — çek burada qalacaq",
            },
            ["bg"] = new()
            {
                VisitBanner = "Посещение",
                Specialist = "Специалист",
                DepositLine = "Предплащане онлайн",
                ServiceFallback = "Услуга",
                VisitPrepared = "Сметката за посещението е подготвена",
                VisitNotFound = "Резервацията не е намерена",
                VisitNotBillable = "Отменена резервация или неявяване не може да се приключи с плащане",
                VisitAlreadyPaid = "Това посещение вече е платено",
                VisitLoadError = "Сметката за посещението не можа да се отвори",
                CheckoutHint = "Отвори касата с това посещение: пациент, услуга, специалист и предплащане онлайн",
                VisitUnavailable = "Резервациите са недостъпни без облака — посещението не може да се отвори сега. Опитайте, когато връзката се върне",
                BookVisit = "Запиши следващо посещение",
                BookVisitNone = "Само за сметка, отворена от записан час",
                NewTab = "Отваря се в нов раздел — сметката остава тук",
            },
            ["bn"] = new()
            {
                VisitBanner = "ভিজিট",
                Specialist = "বিশেষজ্ঞ",
                DepositLine = "অনলাইন অগ্রিম পেমেন্ট",
                ServiceFallback = "সেবা",
                VisitPrepared = "ভিজিটের বিল প্রস্তুত",
                VisitNotFound = "বুকিং পাওয়া যায়নি",
                VisitNotBillable = "বাতিল বা অনুপস্থিত বুকিংয়ের হিসাব মেটানো যায় না",
                VisitAlreadyPaid = "এই ভিজিটের টাকা ইতিমধ্যে পরিশোধ হয়েছে",
                VisitLoadError = "ভিজিটের বিল খোলা যায়নি",
                CheckoutHint = "এই ভিজিট নিয়ে ক্যাশ খুলুন: রোগী, সেবা, বিশেষজ্ঞ ও অনলাইন অগ্রিম পেমেন্ট",
                VisitUnavailable = "ক্লাউড ছাড়া বুকিং পাওয়া যাচ্ছে না — এখন ভিজিট খোলা যাবে না। সংযোগ ফিরলে আবার চেষ্টা করুন",
                BookVisit = "পরবর্তী সাক্ষাতের সময় বুক করুন",
                BookVisitNone = "শুধু অ্যাপয়েন্টমেন্ট থেকে খোলা বিলের জন্য",
                NewTab = "নতুন ট্যাবে খুলবে — বিল এখানেই থাকবে",
            },
            ["cs"] = new()
            {
                VisitBanner = "Návštěva",
                Specialist = "Specialista",
                DepositLine = "Online předplatba",
                ServiceFallback = "Služba",
                VisitPrepared = "Účet návštěvy připraven",
                VisitNotFound = "Rezervace nenalezena",
                VisitNotBillable = "Zrušenou rezervaci ani neúčast nelze vyúčtovat",
                VisitAlreadyPaid = "Tato návštěva je již zaplacena",
                VisitLoadError = "Účet návštěvy se nepodařilo otevřít",
                CheckoutHint = "Otevřít pokladnu s touto návštěvou: pacient, služba, specialista a online předplatba",
                VisitUnavailable = "Rezervace nejsou bez cloudu dostupné — návštěvu teď nelze otevřít. Zkuste to, až se spojení vrátí",
                BookVisit = "Objednat další návštěvu",
                BookVisitNone = "Jen pro účet otevřený z rezervace",
                NewTab = "Otevře se na nové kartě — účet zůstane zde",
            },
            ["da"] = new()
            {
                VisitBanner = "Besøg",
                DepositLine = "Forudbetaling online",
                ServiceFallback = "Ydelse",
                VisitPrepared = "Besøgskvittering klargjort",
                VisitNotFound = "Bookingen blev ikke fundet",
                VisitNotBillable = "En aflyst booking eller udeblivelse kan ikke afregnes",
                VisitAlreadyPaid = "Dette besøg er allerede betalt",
                VisitLoadError = "Kunne ikke åbne besøgskvitteringen",
                CheckoutHint = "Åbn kassen med dette besøg: patient, ydelse, specialist og forudbetaling online",
                VisitUnavailable = "Reservationer er ikke tilgængelige uden skyen — besøget kan ikke åbnes nu. Prøv igen, når forbindelsen er tilbage",
                BookVisit = "Book næste besøg",
                BookVisitNone = "Kun for en regning, der er åbnet fra en aftale",
                NewTab = "Åbner i en ny fane — regningen bliver her",
            },
            ["de"] = new()
            {
                VisitBanner = "Besuch",
                Specialist = "Spezialist",
                DepositLine = "Online-Vorauszahlung",
                ServiceFallback = "Leistung",
                VisitPrepared = "Besuchsbeleg vorbereitet",
                VisitNotFound = "Termin nicht gefunden",
                VisitNotBillable = "Ein stornierter Termin oder ein Nichterscheinen kann nicht abgerechnet werden",
                VisitAlreadyPaid = "Dieser Besuch ist bereits bezahlt",
                VisitLoadError = "Besuchsbeleg konnte nicht geöffnet werden",
                CheckoutHint = "Kasse mit diesem Besuch öffnen: Patient, Leistung, Spezialist und Online-Vorauszahlung",
                PosAdded = "Zusatzleistungen aus dem Besuch zur Rechnung hinzugefügt",
                PosSupplement = "Die Rechnung ist bereits bezahlt — eine Nachzahlung für Zusatzleistungen ist geöffnet",
                FallbackName = "Leistung",
                VisitUnavailable = "Reservierungen sind ohne Cloud nicht verfügbar — der Besuch kann jetzt nicht geöffnet werden. Versuchen Sie es, wenn die Verbindung zurück ist",
                BookVisit = "Nächsten Besuch buchen",
                BookVisitNone = "Nur für einen Bon, der aus einem Termin geöffnet wurde",
                NewTab = "Öffnet sich in einem neuen Tab — der Bon bleibt hier",
            },
            ["el"] = new()
            {
                VisitBanner = "Επίσκεψη",
                Specialist = "Ειδικός",
                DepositLine = "Προπληρωμή online",
                ServiceFallback = "Υπηρεσία",
                VisitPrepared = "Ο λογαριασμός της επίσκεψης ετοιμάστηκε",
                VisitNotFound = "Η κράτηση δεν βρέθηκε",
                VisitNotBillable = "Ακυρωμένη κράτηση ή απουσία δεν μπορεί να εξοφληθεί",
                VisitAlreadyPaid = "Αυτή η επίσκεψη έχει ήδη πληρωθεί",
                VisitLoadError = "Δεν ήταν δυνατό να ανοίξει ο λογαριασμός της επίσκεψης",
                CheckoutHint = "Άνοιγμα του ταμείου με αυτή την επίσκεψη: ασθενής, υπηρεσία, ειδικός και προπληρωμή online",
                VisitUnavailable = "Οι κρατήσεις δεν είναι διαθέσιμες χωρίς το cloud — η επίσκεψη δεν ανοίγει τώρα. Δοκιμάστε όταν επανέλθει η σύνδεση",
                BookVisit = "Κλείστε το επόμενο ραντεβού",
                BookVisitNone = "Μόνο για λογαριασμό που ανοίχτηκε από ραντεβού",
                NewTab = "Ανοίγει σε νέα καρτέλα — ο λογαριασμός παραμένει εδώ",
            },
            ["es"] = new()
            {
                VisitBanner = "Visita",
                Specialist = "Especialista",
                DepositLine = "Prepago en línea",
                ServiceFallback = "Servicio",
                VisitPrepared = "Ticket de la visita preparado",
                VisitNotFound = "Cita no encontrada",
                VisitNotBillable = "No se puede cobrar una cita cancelada o con ausencia",
                VisitAlreadyPaid = "Esta visita ya está pagada",
                VisitLoadError = "No se pudo abrir el ticket de la visita",
                CheckoutHint = "Abrir la caja con esta visita: paciente, servicio, especialista y prepago en línea",
                PosAdded = "Servicios adicionales de la visita añadidos a la cuenta",
                PosSupplement = "La cuenta ya está pagada — se abrió un pago adicional por los servicios adicionales",
                FallbackName = "Servicio",
                VisitUnavailable = "Las reservas no están disponibles sin la nube — ahora no se puede abrir la visita. Inténtelo cuando vuelva la conexión",
                BookVisit = "Agendar la próxima visita",
                BookVisitNone = "Solo para una cuenta abierta desde una cita",
                NewTab = "Se abre en una pestaña nueva — la cuenta queda aquí",
            },
            ["fa"] = new()
            {
                VisitBanner = "مراجعه",
                Specialist = "متخصص",
                DepositLine = "پیش\u200Cپرداخت آنلاین",
                ServiceFallback = "خدمت",
                VisitPrepared = "صورت\u200Cحساب مراجعه آماده شد",
                VisitNotFound = "رزرو پیدا نشد",
                VisitNotBillable = "رزرو لغوشده یا عدم حضور قابل تسویه نیست",
                VisitAlreadyPaid = "این مراجعه قبلاً پرداخت شده است",
                VisitLoadError = "باز کردن صورت\u200Cحساب مراجعه ممکن نشد",
                CheckoutHint = "باز کردن صندوق با این مراجعه: بیمار، خدمت، متخصص و پیش\u200Cپرداخت آنلاین",
                VisitUnavailable = "رزروها بدون ابر در دسترس نیستند — اکنون نمی\u200Cتوان مراجعه را باز کرد. پس از برقراری اتصال دوباره تلاش کنید",
                BookVisit = "رزرو نوبت بعدی",
                BookVisitNone = "فقط برای صورتحسابی که از یک نوبت باز شده است",
                NewTab = "در زبانهٔ جدید باز می\u200Cشود — صورتحساب اینجا می\u200Cماند",
            },
            ["fi"] = new()
            {
                VisitBanner = "Käynti",
                Specialist = "Asiantuntija",
                DepositLine = "Ennakkomaksu verkossa",
                ServiceFallback = "Palvelu",
                VisitPrepared = "Käyntikuitti valmisteltu",
                VisitNotFound = "Varausta ei löytynyt",
                VisitNotBillable = "Peruttua varausta tai saapumatta jäänyttä ei voi kuitata",
                VisitAlreadyPaid = "Tämä käynti on jo maksettu",
                VisitLoadError = "Käyntikuittia ei voitu avata",
                CheckoutHint = "Avaa kassa tällä käynnillä: potilas, palvelu, asiantuntija ja ennakkomaksu verkossa",
                VisitUnavailable = "Varaukset eivät ole käytettävissä ilman pilveä — käyntiä ei voi avata nyt. Yritä, kun yhteys palaa",
                BookVisit = "Varaa seuraava käynti",
                BookVisitNone = "Vain ajanvarauksesta avatulle laskulle",
                NewTab = "Avautuu uudessa välilehdessä — lasku jää tänne",
            },
            ["fr"] = new()
            {
                VisitBanner = "Visite",
                Specialist = "Spécialiste",
                DepositLine = "Prépaiement en ligne",
                ServiceFallback = "Prestation",
                VisitPrepared = "Ticket de la visite préparé",
                VisitNotFound = "Rendez-vous introuvable",
                VisitNotBillable = "Un rendez-vous annulé ou manqué ne peut pas être encaissé",
                VisitAlreadyPaid = "Cette visite est déjà payée",
                VisitLoadError = "Impossible d’ouvrir le ticket de la visite",
                CheckoutHint = "Ouvrir la caisse avec cette visite : patient, prestation, spécialiste et prépaiement en ligne",
                PosAdded = "Services supplémentaires de la visite ajoutés à l’addition",
                PosSupplement = "L’addition est déjà payée — un complément pour les services supplémentaires est ouvert",
                VisitUnavailable = "Les réservations sont indisponibles sans le cloud — impossible d’ouvrir la visite pour l’instant. Réessayez quand la connexion reviendra",
                BookVisit = "Prendre le prochain rendez-vous",
                BookVisitNone = "Uniquement pour un ticket ouvert depuis un rendez-vous",
                NewTab = "S’ouvre dans un nouvel onglet — le ticket reste ici",
            },
            ["he"] = new()
            {
                VisitBanner = "ביקור",
                Specialist = "מומחה",
                DepositLine = "תשלום מראש אונליין",
                ServiceFallback = "שירות",
                VisitPrepared = "חשבון הביקור הוכן",
                VisitNotFound = "ההזמנה לא נמצאה",
                VisitNotBillable = "לא ניתן לסגור חשבון של הזמנה שבוטלה או אי-הגעה",
                VisitAlreadyPaid = "ביקור זה כבר שולם",
                VisitLoadError = "לא ניתן היה לפתוח את חשבון הביקור",
                CheckoutHint = "פתיחת הקופה עם הביקור הזה: מטופל, שירות, מומחה ותשלום מראש אונליין",
                VisitUnavailable = "הזמנות המקום אינן זמינות בלי הענן — כרגע אי אפשר לפתוח את הביקור. נסו שוב כשהחיבור יחזור",
                BookVisit = "לקבוע את הביקור הבא",
                BookVisitNone = "רק לחשבון שנפתח מתוך פגישה",
                NewTab = "נפתח בלשונית חדשה — החשבון נשאר כאן",
            },
            ["hi"] = new()
            {
                VisitBanner = "विज़िट",
                Specialist = "विशेषज्ञ",
                DepositLine = "ऑनलाइन अग्रिम भुगतान",
                ServiceFallback = "सेवा",
                VisitPrepared = "विज़िट का बिल तैयार किया गया",
                VisitNotFound = "बुकिंग नहीं मिली",
                VisitNotBillable = "रद्द की गई या न आने वाली बुकिंग का भुगतान नहीं लिया जा सकता",
                VisitAlreadyPaid = "इस विज़िट का भुगतान हो चुका है",
                VisitLoadError = "विज़िट का बिल नहीं खुल सका",
                CheckoutHint = "इस विज़िट के साथ कैश काउंटर खोलें: मरीज़, सेवा, विशेषज्ञ और ऑनलाइन अग्रिम भुगतान",
                VisitUnavailable = "क्लाउड के बिना बुकिंग उपलब्ध नहीं है — विज़िट अभी नहीं खुल सकती। कनेक्शन लौटने पर फिर कोशिश करें",
                BookVisit = "अगली मुलाक़ात बुक करें",
                BookVisitNone = "केवल अपॉइंटमेंट से खोले गए बिल के लिए",
                NewTab = "नए टैब में खुलेगा — बिल यहीं रहेगा",
            },
            ["hr"] = new()
            {
                VisitBanner = "Posjet",
                Specialist = "Stručnjak",
                DepositLine = "Online predujam",
                ServiceFallback = "Usluga",
                VisitPrepared = "Račun posjeta pripremljen",
                VisitNotFound = "Rezervacija nije pronađena",
                VisitNotBillable = "Otkazana rezervacija ili nedolazak ne mogu se naplatiti",
                VisitAlreadyPaid = "Ovaj posjet je već plaćen",
                VisitLoadError = "Nije moguće otvoriti račun posjeta",
                CheckoutHint = "Otvori blagajnu s ovim posjetom: pacijent, usluga, stručnjak i online predujam",
                VisitUnavailable = "Rezervacije nisu dostupne bez oblaka — posjet se sada ne može otvoriti. Pokušajte kad se veza vrati",
                BookVisit = "Rezerviraj sljedeći posjet",
                BookVisitNone = "Samo za račun otvoren iz rezervacije",
                NewTab = "Otvara se u novoj kartici — račun ostaje ovdje",
            },
            ["hu"] = new()
            {
                VisitBanner = "Látogatás",
                Specialist = "Szakember",
                DepositLine = "Online előleg",
                ServiceFallback = "Szolgáltatás",
                VisitPrepared = "A látogatás számlája előkészítve",
                VisitNotFound = "A foglalás nem található",
                VisitNotBillable = "A lemondott foglalás vagy meg nem jelenés nem számolható el",
                VisitAlreadyPaid = "Ez a látogatás már ki van fizetve",
                VisitLoadError = "A látogatás számláját nem sikerült megnyitni",
                CheckoutHint = "Pénztár megnyitása ezzel a látogatással: beteg, szolgáltatás, szakember és online előleg",
                VisitUnavailable = "A foglalások felhő nélkül nem érhetők el — a látogatás most nem nyitható meg. Próbálja újra, ha visszatér a kapcsolat",
                BookVisit = "Következő látogatás foglalása",
                BookVisitNone = "Csak időpontfoglalásból megnyitott számlához",
                NewTab = "Új lapon nyílik meg — a számla itt marad",
            },
            ["hy"] = new()
            {
                VisitBanner = "Այց",
                Specialist = "Մասնագետ",
                DepositLine = "Առցանց կանխավճար",
                ServiceFallback = "Ծառայություն",
                VisitPrepared = "Այցի չեկը պատրաստ է",
                VisitNotFound = "Գրանցումը չի գտնվել",
                VisitNotBillable = "Չեղարկված գրանցումը և չներկայանալը հնարավոր չէ հաշվարկել",
                VisitAlreadyPaid = "Այս այցն արդեն վճարված է",
                VisitLoadError = "Այցի չեկը չհաջողվեց բացել",
                CheckoutHint = "Բացել դրամարկղն այս այցով՝ հիվանդ, ծառայություն, մասնագետ և առցանց կանխավճար",
                PosAdded = "Այցի լրացուցիչ ծառայությունները ավելացվեցին հաշվին",
                PosSupplement = "Հաշիվն արդեն վճարված է — բացվեց հավելավճար լրացուցիչ ծառայությունների համար",
                FallbackName = "Ծառայություն",
                VisitUnavailable = "Ամրագրումներն անհասանելի են առանց ամպի — այցն այժմ չի բացվի։ Կրկնեք, երբ կապը վերականգնվի",
                BookVisit = "Գրանցել հաջորդ այցի համար",
                BookVisitNone = "Միայն այցի գրանցումից բացված կտրոնի համար",
                NewTab = "Կբացվի նոր ներդիրում․ կտրոնը կմնա այստեղ",
            },
            ["id"] = new()
            {
                VisitBanner = "Kunjungan",
                Specialist = "Spesialis",
                DepositLine = "Prabayar online",
                ServiceFallback = "Layanan",
                VisitPrepared = "Tagihan kunjungan disiapkan",
                VisitNotFound = "Reservasi tidak ditemukan",
                VisitNotBillable = "Reservasi yang dibatalkan atau tidak hadir tidak dapat dibayar",
                VisitAlreadyPaid = "Kunjungan ini sudah dibayar",
                VisitLoadError = "Tagihan kunjungan tidak dapat dibuka",
                CheckoutHint = "Buka kasir dengan kunjungan ini: pasien, layanan, spesialis, dan prabayar online",
                VisitUnavailable = "Reservasi tidak tersedia tanpa cloud — kunjungan tidak dapat dibuka sekarang. Coba lagi saat koneksi kembali",
                BookVisit = "Jadwalkan kunjungan berikutnya",
                BookVisitNone = "Hanya untuk tagihan yang dibuka dari janji temu",
                NewTab = "Terbuka di tab baru — tagihan tetap di sini",
            },
            ["it"] = new()
            {
                VisitBanner = "Visita",
                Specialist = "Specialista",
                DepositLine = "Prepagamento online",
                ServiceFallback = "Servizio",
                VisitPrepared = "Conto della visita preparato",
                VisitNotFound = "Prenotazione non trovata",
                VisitNotBillable = "Una prenotazione annullata o con mancata presentazione non può essere saldata",
                VisitAlreadyPaid = "Questa visita è già pagata",
                VisitLoadError = "Impossibile aprire il conto della visita",
                CheckoutHint = "Apri la cassa con questa visita: paziente, servizio, specialista e prepagamento online",
                PosAdded = "Servizi aggiuntivi della visita aggiunti al conto",
                PosSupplement = "Il conto è già pagato — è aperta un’integrazione per i servizi aggiuntivi",
                FallbackName = "Servizio",
                VisitUnavailable = "Le prenotazioni non sono disponibili senza il cloud — ora non si può aprire la visita. Riprova quando torna la connessione",
                BookVisit = "Prenota la prossima visita",
                BookVisitNone = "Solo per un conto aperto da un appuntamento",
                NewTab = "Si apre in una nuova scheda — il conto resta qui",
            },
            ["ja"] = new()
            {
                VisitBanner = "来店",
                Specialist = "スペシャリスト",
                DepositLine = "オンライン前払い",
                ServiceFallback = "サービス",
                VisitPrepared = "来店の伝票を準備しました",
                VisitNotFound = "予約が見つかりません",
                VisitNotBillable = "キャンセルまたは無断欠席の予約は会計できません",
                VisitAlreadyPaid = "この来店はすでに支払い済みです",
                VisitLoadError = "来店の伝票を開けませんでした",
                CheckoutHint = "この来店でレジを開く：患者、サービス、スペシャリスト、オンライン前払い",
                VisitUnavailable = "クラウドなしでは予約を利用できません — 現在この来店を開けません。接続が戻ったら再試行してください",
                BookVisit = "次回の来店を予約",
                BookVisitNone = "予約から開いた会計のみ",
                NewTab = "新しいタブで開きます。会計はここに残ります",
            },
            ["ka"] = new()
            {
                VisitBanner = "ვიზიტი",
                Specialist = "სპეციალისტი",
                DepositLine = "ონლაინ წინასწარი გადახდა",
                ServiceFallback = "მომსახურება",
                VisitPrepared = "ვიზიტის ჩეკი მომზადებულია",
                VisitNotFound = "ჩანაწერი ვერ მოიძებნა",
                VisitNotBillable = "გაუქმებული ჩანაწერის ან გამოუცხადებლობის ანგარიშსწორება შეუძლებელია",
                VisitAlreadyPaid = "ვიზიტი უკვე გადახდილია",
                VisitLoadError = "ვიზიტის ჩეკი ვერ გაიხსნა",
                CheckoutHint = "სალაროს გახსნა ამ ვიზიტით: პაციენტი, მომსახურება, სპეციალისტი და ონლაინ წინასწარი გადახდა",
                PosAdded = "ვიზიტის დამატებითი მომსახურება ანგარიშს დაემატა",
                PosSupplement = "ანგარიში უკვე გადახდილია — გაიხსნა დამატებითი გადახდა დამატებით მომსახურებაზე",
                FallbackName = "მომსახურება",
                VisitUnavailable = "ჯავშნები ღრუბლის გარეშე მიუწვდომელია — ვიზიტს ახლა ვერ გახსნით. სცადეთ კავშირის აღდგენის შემდეგ",
                BookVisit = "შემდეგ ვიზიტზე ჩაწერა",
                BookVisitNone = "მხოლოდ ჯავშნიდან გახსნილი ჩეკისთვის",
                NewTab = "ახალ ჩანართში გაიხსნება — ჩეკი აქ დარჩება",
            },
            ["kk"] = new()
            {
                VisitBanner = "Визит",
                Specialist = "Маман",
                DepositLine = "Онлайн алдын ала төлем",
                ServiceFallback = "Қызмет",
                VisitPrepared = "Визит чегі дайындалды",
                VisitNotFound = "Жазылым табылмады",
                VisitNotBillable = "Бас тартылған жазылым мен келмеуді есептеуге болмайды",
                VisitAlreadyPaid = "Бұл визит бұрыннан төленген",
                VisitLoadError = "Визит чегін ашу мүмкін болмады",
                CheckoutHint = "Кассаны осы визитпен ашу: емделуші, қызмет, маман және онлайн алдын ала төлем",
                PosAdded = "Сапардағы қосымша қызметтер шотқа қосылды",
                PosSupplement = "Шот төленіп қойған — қосымша қызметтерге қосымша төлем ашылды",
                FallbackName = "Қызмет",
                VisitUnavailable = "Броньдар бұлтсыз қолжетімсіз — сапарды қазір ашу мүмкін емес. Байланыс қалпына келгенде қайталаңыз",
                BookVisit = "Келесі қабылдауға жазу",
                BookVisitNone = "Тек қабылдау жазбасынан ашылған чекке арналған",
                NewTab = "Жаңа қойындыда ашылады — чек осында қалады",
            },
            ["ko"] = new()
            {
                VisitBanner = "방문",
                Specialist = "전문가",
                DepositLine = "온라인 선결제",
                ServiceFallback = "서비스",
                VisitPrepared = "방문 계산서가 준비되었습니다",
                VisitNotFound = "예약을 찾을 수 없습니다",
                VisitNotBillable = "취소되었거나 노쇼인 예약은 정산할 수 없습니다",
                VisitAlreadyPaid = "이 방문은 이미 결제되었습니다",
                VisitLoadError = "방문 계산서를 열 수 없습니다",
                CheckoutHint = "이 방문으로 계산대 열기: 환자, 서비스, 전문가, 온라인 선결제",
                VisitUnavailable = "클라우드 없이는 예약을 사용할 수 없습니다 — 지금은 방문을 열 수 없습니다. 연결이 돌아오면 다시 시도하세요",
                BookVisit = "다음 방문 예약",
                BookVisitNone = "예약에서 연 계산 내역에만 해당",
                NewTab = "새 탭에서 열립니다. 현재 계산 내역은 여기에 남습니다",
            },
            ["lt"] = new()
            {
                VisitBanner = "Vizitas",
                Specialist = "Specialistas",
                DepositLine = "Išankstinis apmokėjimas internetu",
                ServiceFallback = "Paslauga",
                VisitPrepared = "Vizito čekis paruoštas",
                VisitNotFound = "Registracija nerasta",
                VisitNotBillable = "Atšauktos registracijos ar neatvykimo atsiskaityti negalima",
                VisitAlreadyPaid = "Šis vizitas jau apmokėtas",
                VisitLoadError = "Nepavyko atidaryti vizito čekio",
                CheckoutHint = "Atidaryti kasą su šiuo vizitu: pacientas, paslauga, specialistas ir išankstinis apmokėjimas internetu",
                VisitUnavailable = "Rezervacijos nepasiekiamos be debesies — vizito dabar atidaryti negalima. Bandykite, kai ryšys grįš",
                BookVisit = "Užregistruoti kitą apsilankymą",
                BookVisitNone = "Tik sąskaitai, atidarytai iš vizito rezervacijos",
                NewTab = "Atsidarys naujame skirtuke — sąskaita liks čia",
            },
            ["mk"] = new()
            {
                VisitBanner = "Посета",
                Specialist = "Специјалист",
                DepositLine = "Онлајн претплата",
                ServiceFallback = "Услуга",
                VisitPrepared = "Сметката за посетата е подготвена",
                VisitNotFound = "Термин не е пронајден",
                VisitNotBillable = "Откажан термин или неприсуство не може да се наплати",
                VisitAlreadyPaid = "Оваа посета е веќе платена",
                VisitLoadError = "Не можеше да се отвори сметката за посетата",
                CheckoutHint = "Отворете ја касата со оваа посета: пациент, услуга, специјалист и онлајн претплата",
                VisitUnavailable = "Резервациите не се достапни без облакот — посетата сега не може да се отвори. Обидете се кога ќе се врати врската",
                BookVisit = "Закажи следна посета",
                BookVisitNone = "Само за сметка отворена од закажан термин",
                NewTab = "Се отвора во ново јазиче — сметката останува тука",
            },
            ["ms"] = new()
            {
                VisitBanner = "Lawatan",
                Specialist = "Pakar",
                DepositLine = "Prabayar dalam talian",
                ServiceFallback = "Perkhidmatan",
                VisitPrepared = "Bil lawatan telah disediakan",
                VisitNotFound = "Tempahan tidak ditemui",
                VisitNotBillable = "Tempahan yang dibatalkan atau tidak hadir tidak boleh dibayar",
                VisitAlreadyPaid = "Lawatan ini sudah dibayar",
                VisitLoadError = "Bil lawatan tidak dapat dibuka",
                CheckoutHint = "Buka kaunter dengan lawatan ini: pesakit, perkhidmatan, pakar dan prabayar dalam talian",
                VisitUnavailable = "Tempahan tidak tersedia tanpa awan — lawatan tidak boleh dibuka sekarang. Cuba lagi apabila sambungan pulih",
                BookVisit = "Tempah lawatan seterusnya",
                BookVisitNone = "Hanya untuk bil yang dibuka daripada janji temu",
                NewTab = "Dibuka dalam tab baharu — bil kekal di sini",
            },
            ["mt"] = new()
            {
                VisitBanner = "Żjara",
                Specialist = "Speċjalista",
                DepositLine = "Ħlas bil-quddiem online",
                ServiceFallback = "Servizz",
                VisitPrepared = "Il-kont taż-żjara ġie ppreparat",
                VisitNotFound = "Mhux misjub",
                VisitNotBillable = "Prenotazzjoni kkanċellata jew nuqqas ta’ dehra ma tistax tiġi saldata",
                VisitAlreadyPaid = "Din iż-żjara diġà thallset",
                VisitLoadError = "Ma setax jinfetaħ il-kont taż-żjara",
                CheckoutHint = "Iftaħ il-kaxxa b’din iż-żjara: pazjent, servizz, speċjalista u ħlas bil-quddiem online",
                VisitUnavailable = "Ir-riżervazzjonijiet mhumiex disponibbli mingħajr il-cloud — iż-żjara ma tistax tinfetaħ issa. Erġa’ pprova meta terġa’ lura l-konnessjoni",
                BookVisit = "Ibbukkja ż-żjara li jmiss",
                BookVisitNone = "Għal kont miftuħ minn appuntament biss",
                NewTab = "Jinfetaħ f’tab ġdida — il-kont jibqa’ hawn",
            },
            ["nl"] = new()
            {
                VisitBanner = "Bezoek",
                DepositLine = "Online vooruitbetaling",
                ServiceFallback = "Dienst",
                VisitPrepared = "Bezoekbon voorbereid",
                VisitNotFound = "Afspraak niet gevonden",
                VisitNotBillable = "Een geannuleerde afspraak of no-show kan niet worden afgerekend",
                VisitAlreadyPaid = "Dit bezoek is al betaald",
                VisitLoadError = "Kon de bezoekbon niet openen",
                CheckoutHint = "Kassa openen met dit bezoek: patiënt, dienst, specialist en online vooruitbetaling",
                VisitUnavailable = "Reserveringen zijn zonder cloud niet beschikbaar — het bezoek kan nu niet worden geopend. Probeer het als de verbinding terug is",
                BookVisit = "Volgend bezoek boeken",
                BookVisitNone = "Alleen voor een bon die vanuit een afspraak is geopend",
                NewTab = "Opent in een nieuw tabblad — de bon blijft hier",
            },
            ["no"] = new()
            {
                VisitBanner = "Besøk",
                Specialist = "Spesialist",
                DepositLine = "Forhåndsbetaling på nett",
                ServiceFallback = "Tjeneste",
                VisitPrepared = "Besøkskvittering klargjort",
                VisitNotFound = "Fant ikke bestillingen av time",
                VisitNotBillable = "En avlyst time eller uteblivelse kan ikke gjøres opp",
                VisitAlreadyPaid = "Dette besøket er allerede betalt",
                VisitLoadError = "Kunne ikke åpne besøkskvitteringen",
                CheckoutHint = "Åpne kassen med dette besøket: pasient, tjeneste, spesialist og forhåndsbetaling på nett",
                VisitUnavailable = "Reservasjoner er ikke tilgjengelige uten skyen — besøket kan ikke åpnes nå. Prøv igjen når tilkoblingen er tilbake",
                BookVisit = "Bestill neste besøk",
                BookVisitNone = "Bare for en regning som er åpnet fra en avtale",
                NewTab = "Åpnes i en ny fane — regningen blir her",
            },
            ["pl"] = new()
            {
                VisitBanner = "Wizyta",
                Specialist = "Specjalista",
                DepositLine = "Przedpłata online",
                ServiceFallback = "Usługa",
                VisitPrepared = "Rachunek wizyty przygotowany",
                VisitNotFound = "Nie znaleziono rezerwacji",
                VisitNotBillable = "Anulowanej rezerwacji lub nieobecności nie można rozliczyć",
                VisitAlreadyPaid = "Ta wizyta jest już opłacona",
                VisitLoadError = "Nie udało się otworzyć rachunku wizyty",
                CheckoutHint = "Otwórz kasę z tą wizytą: pacjent, usługa, specjalista i przedpłata online",
                PosAdded = "Usługi dodatkowe z wizyty dodano do rachunku",
                PosSupplement = "Rachunek jest już opłacony — otwarto dopłatę za usługi dodatkowe",
                FallbackName = "Usługa",
                VisitUnavailable = "Rezerwacje są niedostępne bez chmury — teraz nie można otworzyć wizyty. Spróbuj, gdy wróci połączenie",
                BookVisit = "Umów następną wizytę",
                BookVisitNone = "Tylko dla rachunku otwartego z wizyty",
                NewTab = "Otworzy się w nowej karcie — rachunek pozostanie tutaj",
            },
            ["pt"] = new()
            {
                VisitBanner = "Visita",
                Specialist = "Especialista",
                DepositLine = "Pré-pagamento online",
                ServiceFallback = "Serviço",
                VisitPrepared = "Conta da visita preparada",
                VisitNotFound = "Agendamento não encontrado",
                VisitNotBillable = "Um agendamento cancelado ou com falta não pode ser fechado",
                VisitAlreadyPaid = "Esta visita já foi paga",
                VisitLoadError = "Não foi possível abrir a conta da visita",
                CheckoutHint = "Abrir o caixa com esta visita: paciente, serviço, especialista e pré-pagamento online",
                PosAdded = "Serviços adicionais da visita adicionados à conta",
                PosSupplement = "A conta já está paga — foi aberto um pagamento complementar pelos serviços adicionais",
                FallbackName = "Serviço",
                VisitUnavailable = "As reservas não estão disponíveis sem a nuvem — a visita não pode ser aberta agora. Tente quando a ligação voltar",
                BookVisit = "Agendar a próxima visita",
                BookVisitNone = "Apenas para uma comanda aberta a partir de um agendamento",
                NewTab = "Abre em uma nova aba — a comanda fica aqui",
            },
            ["ro"] = new()
            {
                VisitBanner = "Vizită",
                DepositLine = "Plată în avans online",
                ServiceFallback = "Serviciu",
                VisitPrepared = "Nota vizitei a fost pregătită",
                VisitNotFound = "Programarea nu a fost găsită",
                VisitNotBillable = "O programare anulată sau cu neprezentare nu poate fi încasată",
                VisitAlreadyPaid = "Această vizită este deja plătită",
                VisitLoadError = "Nu s-a putut deschide nota vizitei",
                CheckoutHint = "Deschideți casa cu această vizită: pacient, serviciu, specialist și plata în avans online",
                VisitUnavailable = "Rezervările nu sunt disponibile fără cloud — vizita nu poate fi deschisă acum. Încercați când revine conexiunea",
                BookVisit = "Programează următoarea vizită",
                BookVisitNone = "Doar pentru o notă de plată deschisă dintr-o programare",
                NewTab = "Se deschide într-o filă nouă — nota de plată rămâne aici",
            },
            ["ru"] = new()
            {
                VisitBanner = "Визит",
                Specialist = "Специалист",
                DepositLine = "Предоплата онлайн",
                ServiceFallback = "Услуга",
                VisitPrepared = "Чек визита подготовлен",
                VisitNotFound = "Запись не найдена",
                VisitNotBillable = "Отменённую запись и неявку рассчитать нельзя",
                VisitAlreadyPaid = "Визит уже оплачен",
                VisitLoadError = "Не удалось открыть чек визита",
                CheckoutHint = "Открыть кассу с этим визитом: пациент, услуга, специалист и онлайн-предоплата",
                PosAdded = "Доп. услуги из визита добавлены в счёт",
                PosSupplement = "Счёт уже оплачен — открыта доплата за доп. услуги",
                FallbackName = "Услуга",
                VisitUnavailable = "Брони недоступны без облака — визит сейчас не открыть. Повторите, когда связь вернётся",
                BookVisit = "Записать на следующий визит",
                BookVisitNone = "Только для чека, открытого из записи",
                NewTab = "Откроется в новой вкладке — чек останется здесь",
            },
            ["sq"] = new()
            {
                VisitBanner = "Vizita",
                Specialist = "Specialisti",
                DepositLine = "Parapagim online",
                ServiceFallback = "Shërbimi",
                VisitPrepared = "Fatura e vizitës u përgatit",
                VisitNotFound = "Rezervimi nuk u gjet",
                VisitNotBillable = "Një rezervim i anuluar ose mosardhje nuk mund të mbyllet me pagesë",
                VisitAlreadyPaid = "Kjo vizitë është paguar tashmë",
                VisitLoadError = "Fatura e vizitës nuk u hap dot",
                CheckoutHint = "Hap arkën me këtë vizitë: pacienti, shërbimi, specialisti dhe parapagimi online",
                VisitUnavailable = "Rezervimet nuk janë të disponueshme pa cloud-in — vizita nuk mund të hapet tani. Provoni kur të kthehet lidhja",
                BookVisit = "Rezervo vizitën e radhës",
                BookVisitNone = "Vetëm për një faturë të hapur nga një takim",
                NewTab = "Hapet në një skedë të re — fatura mbetet këtu",
            },
            ["sr"] = new()
            {
                VisitBanner = "Посета",
                Specialist = "Стручњак",
                DepositLine = "Онлајн капара",
                ServiceFallback = "Услуга",
                VisitPrepared = "Рачун посете припремљен",
                VisitNotFound = "Резервација није пронађена",
                VisitNotBillable = "Отказана резервација или недолазак не могу се наплатити",
                VisitAlreadyPaid = "Ова посета је већ плаћена",
                VisitLoadError = "Није могуће отворити рачун посете",
                CheckoutHint = "Отвори касу са овом посетом: пацијент, услуга, стручњак и онлајн капара",
                VisitUnavailable = "Rezervacije nisu dostupne bez oblaka — posetu sada nije moguće otvoriti. Pokušajte kada se veza vrati",
                BookVisit = "Закажи следећу посету",
                BookVisitNone = "Само за рачун отворен из заказаног термина",
                NewTab = "Отвара се у новој картици — рачун остаје овде",
            },
            ["sv"] = new()
            {
                VisitBanner = "Besök",
                DepositLine = "Förskottsbetalning online",
                ServiceFallback = "Tjänst",
                VisitPrepared = "Besökskvitto förberett",
                VisitNotFound = "Bokningen hittades inte",
                VisitNotBillable = "En avbokad bokning eller utebliven kund kan inte betalas",
                VisitAlreadyPaid = "Det här besöket är redan betalt",
                VisitLoadError = "Kunde inte öppna besökskvittot",
                CheckoutHint = "Öppna kassan med det här besöket: patient, tjänst, specialist och förskottsbetalning online",
                VisitUnavailable = "Bokningar är inte tillgängliga utan molnet — besöket kan inte öppnas nu. Försök när anslutningen är tillbaka",
                BookVisit = "Boka nästa besök",
                BookVisitNone = "Endast för en nota som öppnats från en bokning",
                NewTab = "Öppnas i en ny flik — notan stannar här",
            },
            ["th"] = new()
            {
                VisitBanner = "การเข้ารับบริการ",
                Specialist = "ผู้เชี่ยวชาญ",
                DepositLine = "ชำระล่วงหน้าออนไลน์",
                ServiceFallback = "บริการ",
                VisitPrepared = "เตรียมบิลการเข้ารับบริการแล้ว",
                VisitNotFound = "ไม่พบการจอง",
                VisitNotBillable = "การจองที่ยกเลิกหรือไม่มาตามนัดไม่สามารถชำระเงินได้",
                VisitAlreadyPaid = "การเข้ารับบริการนี้ชำระเงินแล้ว",
                VisitLoadError = "เปิดบิลการเข้ารับบริการไม่ได้",
                CheckoutHint = "เปิดเคาน์เตอร์ด้วยการเข้ารับบริการนี้ ได้แก่ ผู้ป่วย บริการ ผู้เชี่ยวชาญ และการชำระล่วงหน้าออนไลน์",
                VisitUnavailable = "การจองใช้ไม่ได้หากไม่มีคลาวด์ — ตอนนี้เปิดการเข้าใช้บริการไม่ได้ ลองใหม่เมื่อการเชื่อมต่อกลับมา",
                BookVisit = "จองนัดครั้งถัดไป",
                BookVisitNone = "ใช้ได้เฉพาะบิลที่เปิดจากนัดหมาย",
                NewTab = "เปิดในแท็บใหม่ — บิลยังอยู่ที่นี่",
            },
            ["tr"] = new()
            {
                VisitBanner = "Ziyaret",
                Specialist = "Uzman",
                DepositLine = "Çevrimiçi ön ödeme",
                ServiceFallback = "Hizmet",
                VisitPrepared = "Ziyaret hesabı hazırlandı",
                VisitNotFound = "Randevu bulunamadı",
                VisitNotBillable = "İptal edilmiş veya gelinmemiş randevu kapatılamaz",
                VisitAlreadyPaid = "Bu ziyaret zaten ödendi",
                VisitLoadError = "Ziyaret hesabı açılamadı",
                CheckoutHint = "Kasayı bu ziyaretle aç: hasta, hizmet, uzman ve çevrimiçi ön ödeme",
                PosAdded = "Ziyaretteki ek hizmetler hesaba eklendi",
                PosSupplement = "Hesap zaten ödendi — ek hizmetler için ek ödeme açıldı",
                FallbackName = "Hizmet",
                VisitUnavailable = "Rezervasyonlar bulut olmadan kullanılamaz — ziyaret şu an açılamaz. Bağlantı gelince tekrar deneyin",
                BookVisit = "Sonraki ziyaret için randevu oluşturun",
                BookVisitNone = "Yalnızca randevudan açılan fişler için",
                NewTab = "Yeni sekmede açılır — fiş burada kalır",
            },
            ["uk"] = new()
            {
                VisitBanner = "Візит",
                Specialist = "Фахівець",
                DepositLine = "Передоплата онлайн",
                ServiceFallback = "Послуга",
                VisitPrepared = "Чек візиту підготовлено",
                VisitNotFound = "Запис не знайдено",
                VisitNotBillable = "Скасований запис і неявку розрахувати не можна",
                VisitAlreadyPaid = "Візит уже сплачено",
                VisitLoadError = "Не вдалося відкрити чек візиту",
                CheckoutHint = "Відкрити касу з цим візитом: пацієнт, послуга, фахівець і передоплата онлайн",
                PosAdded = "Дод. послуги з візиту додано до рахунку",
                PosSupplement = "Рахунок уже оплачено — відкрито доплату за дод. послуги",
                FallbackName = "Послуга",
                VisitUnavailable = "Бронювання недоступні без хмари — візит зараз не відкрити. Повторіть, коли зв’язок повернеться",
                BookVisit = "Записати на наступний візит",
                BookVisitNone = "Лише для чека, відкритого із запису",
                NewTab = "Відкриється в новій вкладці — чек залишиться тут",
            },
            ["ur"] = new()
            {
                VisitBanner = "وزٹ",
                Specialist = "ماہر",
                DepositLine = "آن لائن پیشگی ادائیگی",
                ServiceFallback = "سروس",
                VisitPrepared = "وزٹ کا بل تیار ہو گیا",
                VisitNotFound = "بکنگ نہیں ملی",
                VisitNotBillable = "منسوخ شدہ یا غیر حاضر بکنگ کا حساب نہیں ہو سکتا",
                VisitAlreadyPaid = "اس وزٹ کی ادائیگی ہو چکی ہے",
                VisitLoadError = "وزٹ کا بل نہیں کھل سکا",
                CheckoutHint = "اس وزٹ کے ساتھ کاؤنٹر کھولیں: مریض، سروس، ماہر اور آن لائن پیشگی ادائیگی",
                VisitUnavailable = "کلاؤڈ کے بغیر بکنگز دستیاب نہیں — ابھی وزٹ نہیں کھل سکتا۔ رابطہ بحال ہونے پر دوبارہ کوشش کریں",
                BookVisit = "اگلی ملاقات بک کریں",
                BookVisitNone = "صرف اپائنٹمنٹ سے کھولے گئے بل کے لیے",
                NewTab = "نئے ٹیب میں کھلے گا — بل یہیں رہے گا",
            },
            ["uz"] = new()
            {
                VisitBanner = "Tashrif",
                Specialist = "Mutaxassis",
                DepositLine = "Onlayn oldindan to‘lov",
                ServiceFallback = "Xizmat",
                VisitPrepared = "Tashrif cheki tayyorlandi",
                VisitNotFound = "Yozuv topilmadi",
                VisitNotBillable = "Bekor qilingan yozuv va kelmaslikni hisob-kitob qilib bo‘lmaydi",
                VisitAlreadyPaid = "Bu tashrif allaqachon to‘langan",
                VisitLoadError = "Tashrif chekini ochib bo‘lmadi",
                CheckoutHint = "Kassani shu tashrif bilan ochish: bemor, xizmat, mutaxassis va onlayn oldindan to‘lov",
                VisitUnavailable = "Bronlar bulutsiz mavjud emas — tashrifni hozir ochib boʻlmaydi. Aloqa tiklanganda qayta urining",
                BookVisit = "Keyingi tashrifga yozish",
                BookVisitNone = "Faqat qabul yozuvidan ochilgan chek uchun",
                NewTab = "Yangi varaqda ochiladi — chek shu yerda qoladi",
            },
            ["vi"] = new()
            {
                VisitBanner = "Lượt khám",
                Specialist = "Chuyên viên",
                DepositLine = "Trả trước online",
                ServiceFallback = "Dịch vụ",
                VisitPrepared = "Hóa đơn lượt khám đã được chuẩn bị",
                VisitNotFound = "Không tìm thấy lịch hẹn",
                VisitNotBillable = "Không thể thanh toán lịch hẹn đã hủy hoặc khách không đến",
                VisitAlreadyPaid = "Lượt khám này đã được thanh toán",
                VisitLoadError = "Không mở được hóa đơn lượt khám",
                CheckoutHint = "Mở quầy thu ngân với lượt khám này: bệnh nhân, dịch vụ, chuyên viên và khoản trả trước online",
                VisitUnavailable = "Không thể dùng đặt chỗ khi không có đám mây — hiện không mở được lượt khách. Thử lại khi có kết nối",
                BookVisit = "Đặt lịch hẹn cho lần sau",
                BookVisitNone = "Chỉ dành cho hóa đơn mở từ lịch hẹn",
                NewTab = "Mở trong thẻ mới — hóa đơn vẫn ở đây",
            },
            ["zh"] = new()
            {
                VisitBanner = "到店",
                Specialist = "专员",
                DepositLine = "线上预付款",
                ServiceFallback = "服务",
                VisitPrepared = "到店账单已准备好",
                VisitNotFound = "未找到预约",
                VisitNotBillable = "已取消或未到店的预约无法结算",
                VisitAlreadyPaid = "此次到店已付款",
                VisitLoadError = "无法打开到店账单",
                CheckoutHint = "带着此次到店打开收银台：患者、服务、专员和线上预付款",
                VisitUnavailable = "没有云端无法使用预订 — 目前无法打开该到访。连接恢复后请重试",
                BookVisit = "预约下次到访",
                BookVisitNone = "仅适用于从预约中打开的账单",
                NewTab = "将在新标签页中打开，账单保留在此处",
            },
        };

    /// <summary>
    /// From here on, each property is init-only and carries its English text as the initializer. A
    /// table entry overrides only the properties it names, and every other property keeps the
    /// English text. So adding a new property here shows English in every language until entries
    /// set it, and no property is ever null unless an entry assigns null explicitly. Because of
    /// init, the shared instances cannot be changed after type initialization. A caller wanting a
    /// variant uses a with expression, which yields a new record and leaves the table's instance
    /// unchanged. This property is the label for the checkout banner.
    /// </summary>
    public string VisitBanner { get; init; } = "Visit";
    /// <summary>
    /// This is the label shown next to the specialist on the appointment surfaces. When an entry
    /// leaves it unset, ForLocale still returns a usable string: the English default, as it does
    /// for the "en" entry itself.
    /// </summary>
    public string Specialist { get; init; } = "Specialist";
    /// <summary>
    /// This is the caption for the online-prepayment line on the folio sheet. Record equality
    /// compares this and every other property, so two instances with identical texts in all
    /// properties are Equals even if they were built separately.
    /// </summary>
    public string DepositLine { get; init; } = "Online prepayment";
    /// <summary>
    /// ServiceFallback and FallbackName (further down) are two separate properties that happen to
    /// share the English default "Service". Table entries set them independently, so changing or
    /// removing one never changes the other. Check which one a surface reads before editing either.
    /// </summary>
    public string ServiceFallback { get; init; } = "Service";
    /// <summary>
    /// This is the confirmation line once the visit's check has been prepared. It is a complete
    /// sentence with no placeholder, so it can be shown without calling Fill.
    /// </summary>
    public string VisitPrepared { get; init; } = "Visit check prepared";
    /// <summary>
    /// This is the refusal for when the booking being opened cannot be found. It sits alongside
    /// VisitNotBillable, VisitAlreadyPaid, VisitLoadError and VisitUnavailable; each wording
    /// describes a distinct reason the visit cannot be opened for checkout.
    /// </summary>
    public string VisitNotFound { get; init; } = "Booking not found";
    /// <summary>
    /// This is the refusal for a booking that is cancelled or a no-show, per its own wording. The
    /// value sits on the next line purely for layout: it is one literal, with no concatenation or
    /// formatting.
    /// </summary>
    public string VisitNotBillable { get; init; } =
        "A cancelled or no-show booking cannot be checked out";
    /// <summary>
    /// This is the refusal for a visit whose payment has already been taken, as the text states.
    /// PosSupplement describes a separate situation: a bill already paid with extra services still
    /// to collect.
    /// </summary>
    public string VisitAlreadyPaid { get; init; } = "This visit is already paid";
    /// <summary>
    /// This is the generic failure text for when opening the visit check does not succeed. Unlike
    /// VisitUnavailable, it names no cause and gives no retry advice.
    /// </summary>
    public string VisitLoadError { get; init; } = "Could not open the visit check";
    /// <summary>
    /// This hint lists what the till is opened with: patient, service, specialist and online
    /// prepayment. Translations keep that same four-part list, so a new entry should list the same
    /// four items.
    /// </summary>
    public string CheckoutHint { get; init; } =
        "Open the till with this visit: patient, service, specialist and online prepayment";
    /// <summary>
    /// This reports that extra services from the visit were added to the bill. Like PosSupplement
    /// and FallbackName, it is set in only some table entries, so other languages show this English
    /// line.
    /// </summary>
    public string PosAdded { get; init; } = "Extra services from the visit added to the bill";
    /// <summary>
    /// This says the bill is already paid and a top-up for the extra services has been opened. The
    /// dash is a literal Unicode character inside the string, not a separator that code splits on.
    /// The value is again one literal placed on the next line.
    /// </summary>
    public string PosSupplement { get; init; } =
        "The bill is already paid — a top-up for extra services is open";
    /// <summary>
    /// This is a second fallback label whose English default equals ServiceFallback's. Entries that
    /// set one do not have to set the other, so the two can differ within a single language.
    /// </summary>
    public string FallbackName { get; init; } = "Service";
    /// <summary>
    /// This is the longest default and the only one with two sentences. It states that bookings
    /// need the cloud, that the visit cannot be opened now, and that the user should retry once the
    /// connection returns. It is one literal; a surface that shows it in a narrow space gets the
    /// full text, since nothing here shortens it.
    /// </summary>
    public string VisitUnavailable { get; init; } =
        "Bookings are unavailable without the cloud — the visit cannot be opened now. Try again when the connection is back";
    /// <summary>
    /// This is the label for booking the next visit.
    /// </summary>
    public string BookVisit { get; init; } = "Book the next visit";
    /// <summary>
    /// This is the companion text for when booking the next visit does not apply: the ticket was
    /// not opened from an appointment.
    /// </summary>
    public string BookVisitNone { get; init; } = "Only for a ticket opened from an appointment";
    /// <summary>
    /// This note says that booking opens in a new tab while the current ticket stays in place. It
    /// has no placeholder, so Fill is not needed for it.
    /// </summary>
    public string NewTab { get; init; } = "Opens in a new tab — the ticket stays here";

    /// <summary>Resolves the texts for a language tag ("de-DE" → de); legacy codes are
    /// mapped to current ones, and anything unlisted falls back to English.</summary>
    public static PosAppointmentTexts ForLocale(string? locale)
    {
        // Reduces the tag to its primary subtag. A null tag becomes "", then surrounding
        // whitespace is trimmed, and ToLowerInvariant lowercases without the current culture, so
        // "TR" gives "tr" even under a Turkish culture. Splitting on both '-' and '_' accepts
        // either style, and element 0 always exists because Split returns at least one element.
        // Worked cases: " de-DE " gives "de"; "PT_br" gives "pt"; "zh-Hans-CN" gives "zh"; null or
        // "" gives "". A tag starting with a separator, such as "-de", gives "", which then misses
        // the table.
        var at = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three older primary codes to the keys used in the table: "nb" becomes "no",
        // "iw" becomes "he" and "in" becomes "id". The switch matches only these exact subtags
        // after lowercasing, so "nb-NO" reaches here as "nb" and resolves to the "no" entry. Any
        // other code, including a related one such as "nn", passes through unchanged and then
        // falls back to English if the table has no such key.
        at = at switch { "nb" => "no", "iw" => "he", "in" => "id", _ => at };
        // Returns the shared instance for the key, or the English instance on a miss. A miss
        // covers an empty subtag and any language without an entry, so "xx-YY" gives En. Because
        // the instance is shared rather than copied, every caller resolving the same language
        // receives the same object. Its init-only properties keep one caller from changing
        // another's text.
        return ByLocale.TryGetValue(at, out var hit) ? hit : En;
    }

    /// <summary>Substitutes a named "{name}" placeholder in a localized line.</summary>
    public static string Fill(string s, string name, string value)
    {
        // Replaces every occurrence of "{name}" with value, using ordinal comparison. Matching is
        // exact and case-sensitive: Fill("Paid {amount}", "amount", "12.50") gives "Paid 12.50",
        // while the name "Amount" would leave that string as it was. Repeated placeholders are all
        // replaced: Fill("{n} of {n}", "n", "2") gives "2 of 2". The search text always contains
        // the two braces, so it is never empty even when name is "". A line without the
        // placeholder comes back with the same content. Passing a null s fails with a
        // NullReferenceException, since Replace is called on it.
        return s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
    }
}
