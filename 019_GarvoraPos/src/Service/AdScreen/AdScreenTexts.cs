/*
 * Holds the user-facing strings of the ad screen page for each supported interface language and
 * picks the set that fits a locale. Each language is one AdScreenTexts instance with init-only
 * properties, stored in a static dictionary keyed by lower-case base language code. English comes
 * from the property initializers, so any property a locale entry leaves unset shows its English
 * text. ForLocale cuts a locale string down to its base code, remaps a few legacy codes and
 * returns the matching instance, or the English one if none matches. Strings that contain {time}
 * or {n} are completed with Fill, which does an ordinal replace of every occurrence: for example,
 * Fill(texts.Slides, "n", "5") on the German set gives "5 Karten".
 */
namespace Garvora.Pos.Service.AdScreen;

/// <summary>Тексты страницы рекламного экрана на языках интерфейса; шаблоны {time} и {n}.</summary>
public sealed record AdScreenTexts
{
    /// <summary>
    /// This is the English set, built entirely from the property initializers. It must stay
    /// declared above ByLocale, because static field initializers run in text order and ByLocale
    /// reads En while it is being built. If En came after ByLocale, the "en" entry would hold null
    /// and ForLocale would return null for English. En is also the object ForLocale returns for any
    /// code missing from the table, so English has a single shared instance.
    /// </summary>
    private static readonly AdScreenTexts En = new();

    /// <summary>
    /// Keys are compared ordinally and ForLocale lower-cases its input before lookup, so every key
    /// must be a lower-case base code such as "pt", never "pt-BR" or "PT", or it can never match.
    /// Only the "ka" and "ru" entries set every property. Every other entry sets only the title and
    /// its hint, the on/off pair, the site link and its hint, search, the three connection error
    /// texts, the card count and close. Those entries inherit the English defaults for everything
    /// else, so their pages mix the local language with English.
    /// </summary>
    private static readonly Dictionary<string, AdScreenTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,

        ["ab"] = new AdScreenTexts
        {
            Command = "Арекламатә екран", CommandHint = "Ареклама аанкылара, апозициа аҵәахра ма уажәы аарԥшра — аредактор ада",
            ShowOn = "Аекран аҿакра", ShowOff = "Аекран аҿыхра",
            OpenOnSite = "Асаит аҟны аартра", OpenOnSiteHint = "Апозициа акарточка ала аарԥшра, «Аекран аус ауам» — асаит аҟны ирласу аусқәа рпанель аҟны.",
            Search = "Ахьӡ ала аԥшаара",
            Offline = "Аимадара ыҟам — арекламатә екран онлаин мацара ала инапхгара ауеит.",
            Unavailable = "Арекламатә екран амаҵзура аҭак ҟанаҵом. Еиҭашәҵа мамзаргьы апанель асаит аҟны иаашәырт.",
            ReadFailed = "Аекран апрограмма адәылгара ауам. Аимадара гәашәҭ.",
            Slides = "Акарточкақәа: {n}", Close = "Аркра",
        },
        ["ar"] = new AdScreenTexts
        {
            Command = "شاشة الإعلانات", CommandHint = "إيقاف الإعلانات مؤقتًا أو إخفاء عنصر أو عرضه الآن — دون المحرر",
            ShowOn = "تشغيل الشاشة", ShowOff = "إيقاف الشاشة",
            OpenOnSite = "فتح على الموقع", OpenOnSiteHint = "عرض صنف كبطاقة و«الشاشة لا تعمل» — في لوحة الإجراءات السريعة على الموقع.",
            Search = "البحث بالاسم",
            Offline = "لا يوجد اتصال — تُدار شاشة الإعلانات عبر الإنترنت فقط.",
            Unavailable = "خدمة شاشة الإعلانات لا تستجيب. أعد المحاولة أو افتح اللوحة على الموقع.",
            ReadFailed = "تعذّر تحميل برنامج الشاشة. تحقق من الاتصال.",
            Slides = "البطاقات: {n}", Close = "إغلاق",
        },
        ["az"] = new AdScreenTexts
        {
            Command = "Reklam ekranı", CommandHint = "Reklamı dayandırın, mövqeyi gizlədin və ya indi göstərin — redaktorsuz",
            ShowOn = "Ekranı yandır", ShowOff = "Ekranı söndür",
            OpenOnSite = "Saytda aç", OpenOnSiteHint = "Mövqeyi kart kimi göstərmək və «Ekran işləmir» — saytdakı sürətli əməliyyatlar panelində.",
            Search = "Ada görə axtarış",
            Offline = "Əlaqə yoxdur — reklam ekranı yalnız onlayn idarə olunur.",
            Unavailable = "Reklam ekranı xidməti cavab vermir. Yenidən cəhd edin və ya paneli saytda açın.",
            ReadFailed = "Ekran proqramını yükləmək mümkün olmadı. Əlaqəni yoxlayın.",
            Slides = "Kartlar: {n}", Close = "Bağla",
        },
        ["bg"] = new AdScreenTexts
        {
            Command = "Рекламен екран", CommandHint = "Пауза на рекламата, скриване или показване на позиция веднага — без редактора",
            ShowOn = "Включи екрана", ShowOff = "Изключи екрана",
            OpenOnSite = "Отвори на сайта", OpenOnSiteHint = "Показване на позиция като карта и „Екранът не работи“ — в панела за бързи действия на сайта.",
            Search = "Търсене по име",
            Offline = "Няма интернет — рекламният екран се управлява само онлайн.",
            Unavailable = "Услугата на рекламния екран не отговаря. Опитайте пак или отворете панела на сайта.",
            ReadFailed = "Програмата на екрана не можа да се зареди. Проверете интернета.",
            Slides = "Карти: {n}", Close = "Затвори",
        },
        ["bn"] = new AdScreenTexts
        {
            Command = "বিজ্ঞাপন স্ক্রিন", CommandHint = "বিজ্ঞাপন থামান, কোনো আইটেম লুকান বা এখনই দেখান — এডিটর ছাড়াই",
            ShowOn = "স্ক্রিন চালু করুন", ShowOff = "স্ক্রিন বন্ধ করুন",
            OpenOnSite = "সাইটে খুলুন", OpenOnSiteHint = "কোনো আইটেম কার্ড হিসেবে দেখানো এবং «স্ক্রিন কাজ করছে না» — সাইটের দ্রুত কাজের প্যানেলে।",
            Search = "নাম দিয়ে খুঁজুন",
            Offline = "সংযোগ নেই — বিজ্ঞাপন স্ক্রিন শুধু অনলাইনে নিয়ন্ত্রণ করা যায়।",
            Unavailable = "বিজ্ঞাপন স্ক্রিনের সার্ভিস সাড়া দিচ্ছে না। আবার চেষ্টা করুন বা সাইটে প্যানেল খুলুন।",
            ReadFailed = "স্ক্রিনের প্রোগ্রাম লোড করা যায়নি। সংযোগ পরীক্ষা করুন।",
            Slides = "কার্ড: {n}", Close = "বন্ধ করুন",
        },
        ["cs"] = new AdScreenTexts
        {
            Command = "Reklamní obrazovka", CommandHint = "Pozastavit reklamu, skrýt položku nebo ji hned zobrazit — bez editoru",
            ShowOn = "Zapnout obrazovku", ShowOff = "Vypnout obrazovku",
            OpenOnSite = "Otevřít na webu", OpenOnSiteHint = "Zobrazit položku jako kartu a „Obrazovka nefunguje“ — v panelu rychlých akcí na webu.",
            Search = "Hledat podle názvu",
            Offline = "Bez připojení — reklamní obrazovku lze ovládat jen online.",
            Unavailable = "Služba reklamní obrazovky neodpovídá. Zkuste to znovu nebo otevřete panel na webu.",
            ReadFailed = "Program obrazovky se nepodařilo načíst. Zkontrolujte připojení.",
            Slides = "Karet: {n}", Close = "Zavřít",
        },
        ["da"] = new AdScreenTexts
        {
            Command = "Reklameskærm", CommandHint = "Sæt reklamer på pause, skjul en vare eller vis den nu – uden editoren",
            ShowOn = "Tænd skærmen", ShowOff = "Sluk skærmen",
            OpenOnSite = "Åbn på hjemmesiden", OpenOnSiteHint = "Vis en vare som kort og „Skærmen virker ikke“ — i panelet med hurtige handlinger på hjemmesiden.",
            Search = "Søg efter navn",
            Offline = "Ingen forbindelse — reklameskærmen styres kun online.",
            Unavailable = "Reklameskærmens tjeneste svarer ikke. Prøv igen, eller åbn panelet på hjemmesiden.",
            ReadFailed = "Skærmens program kunne ikke indlæses. Tjek forbindelsen.",
            Slides = "Kort: {n}", Close = "Luk",
        },
        ["de"] = new AdScreenTexts
        {
            Command = "Werbebildschirm", CommandHint = "Werbung pausieren, Artikel ausblenden oder sofort zeigen – ohne Editor",
            ShowOn = "Bildschirm einschalten", ShowOff = "Bildschirm ausschalten",
            OpenOnSite = "Auf der Website öffnen", OpenOnSiteHint = "Artikel als Karte zeigen und „Bildschirm funktioniert nicht“ — im Schnellpanel auf der Website.",
            Search = "Nach Namen suchen",
            Offline = "Keine Verbindung — der Werbebildschirm wird nur online gesteuert.",
            Unavailable = "Der Dienst des Werbebildschirms antwortet nicht. Erneut versuchen oder das Panel auf der Website öffnen.",
            ReadFailed = "Das Bildschirmprogramm konnte nicht geladen werden. Verbindung prüfen.",
            Slides = "{n} Karten", Close = "Schließen",
        },
        ["el"] = new AdScreenTexts
        {
            Command = "Οθόνη διαφημίσεων", CommandHint = "Παύση διαφημίσεων, απόκρυψη ή άμεση προβολή ενός είδους — χωρίς τον επεξεργαστή",
            ShowOn = "Ενεργοποίηση οθόνης", ShowOff = "Απενεργοποίηση οθόνης",
            OpenOnSite = "Άνοιγμα στον ιστότοπο", OpenOnSiteHint = "Εμφάνιση είδους ως κάρτας και «Η οθόνη δεν λειτουργεί» — στον πίνακα γρήγορων ενεργειών του ιστότοπου.",
            Search = "Αναζήτηση με όνομα",
            Offline = "Χωρίς σύνδεση — η οθόνη διαφημίσεων ελέγχεται μόνο online.",
            Unavailable = "Η υπηρεσία της οθόνης διαφημίσεων δεν απαντά. Δοκιμάστε ξανά ή ανοίξτε τον πίνακα στον ιστότοπο.",
            ReadFailed = "Δεν ήταν δυνατή η φόρτωση του προγράμματος της οθόνης. Ελέγξτε τη σύνδεση.",
            Slides = "Κάρτες: {n}", Close = "Κλείσιμο",
        },
        ["es"] = new AdScreenTexts
        {
            Command = "Pantalla de anuncios", CommandHint = "Pausa los anuncios, oculta un artículo o muéstralo ya, sin el editor",
            ShowOn = "Encender la pantalla", ShowOff = "Apagar la pantalla",
            OpenOnSite = "Abrir en el sitio web", OpenOnSiteHint = "Mostrar un artículo como tarjeta y «La pantalla no funciona»: en el panel rápido del sitio web.",
            Search = "Buscar por nombre",
            Offline = "Sin conexión: la pantalla de anuncios solo se controla en línea.",
            Unavailable = "El servicio de la pantalla no responde. Inténtalo de nuevo o abre el panel en el sitio web.",
            ReadFailed = "No se pudo cargar el programa de la pantalla. Revisa la conexión.",
            Slides = "{n} tarjetas", Close = "Cerrar",
        },
        ["fa"] = new AdScreenTexts
        {
            Command = "نمایشگر تبلیغات", CommandHint = "توقف تبلیغات، پنهان کردن یک مورد یا نمایش فوری آن — بدون ویرایشگر",
            ShowOn = "روشن کردن نمایشگر", ShowOff = "خاموش کردن نمایشگر",
            OpenOnSite = "باز کردن در سایت", OpenOnSiteHint = "نمایش یک مورد به‌صورت کارت و «نمایشگر کار نمی‌کند» — در پنل اقدامات سریع سایت.",
            Search = "جستجو بر اساس نام",
            Offline = "اتصال برقرار نیست — نمایشگر تبلیغات فقط آنلاین مدیریت می‌شود.",
            Unavailable = "سرویس نمایشگر تبلیغات پاسخ نمی‌دهد. دوباره تلاش کنید یا پنل را در سایت باز کنید.",
            ReadFailed = "برنامهٔ نمایشگر بارگذاری نشد. اتصال را بررسی کنید.",
            Slides = "کارت‌ها: {n}", Close = "بستن",
        },
        ["fi"] = new AdScreenTexts
        {
            Command = "Mainosnäyttö", CommandHint = "Keskeytä mainokset, piilota tuote tai näytä se heti — ilman editoria",
            ShowOn = "Kytke näyttö päälle", ShowOff = "Kytke näyttö pois",
            OpenOnSite = "Avaa verkkosivustolla", OpenOnSiteHint = "Tuotteen näyttäminen korttina ja ”Näyttö ei toimi” — verkkosivuston pikatoimintojen paneelissa.",
            Search = "Hae nimellä",
            Offline = "Ei yhteyttä — mainosnäyttöä ohjataan vain verkossa.",
            Unavailable = "Mainosnäytön palvelu ei vastaa. Yritä uudelleen tai avaa paneeli verkkosivustolla.",
            ReadFailed = "Näytön ohjelmaa ei voitu ladata. Tarkista yhteys.",
            Slides = "Kortteja: {n}", Close = "Sulje",
        },
        ["fr"] = new AdScreenTexts
        {
            Command = "Écran publicitaire", CommandHint = "Mettre la pub en pause, masquer un article ou l’afficher tout de suite — sans l’éditeur",
            ShowOn = "Allumer l’écran", ShowOff = "Éteindre l’écran",
            OpenOnSite = "Ouvrir sur le site", OpenOnSiteHint = "Afficher un article en carte et « L’écran ne marche pas » — dans le panneau rapide du site.",
            Search = "Rechercher par nom",
            Offline = "Pas de connexion — l’écran publicitaire se pilote uniquement en ligne.",
            Unavailable = "Le service de l’écran ne répond pas. Réessayez ou ouvrez le panneau sur le site.",
            ReadFailed = "Impossible de charger le programme de l’écran. Vérifiez la connexion.",
            Slides = "{n} cartes", Close = "Fermer",
        },
        ["he"] = new AdScreenTexts
        {
            Command = "מסך פרסום", CommandHint = "השהיית פרסומות, הסתרת פריט או הצגתו עכשיו — בלי העורך",
            ShowOn = "הפעלת המסך", ShowOff = "כיבוי המסך",
            OpenOnSite = "פתיחה באתר", OpenOnSiteHint = "הצגת פריט ככרטיס ו„המסך לא עובד” — בלוח הפעולות המהירות באתר.",
            Search = "חיפוש לפי שם",
            Offline = "אין חיבור — מסך הפרסום נשלט רק באונליין.",
            Unavailable = "שירות מסך הפרסום לא מגיב. נסו שוב או פתחו את הלוח באתר.",
            ReadFailed = "לא ניתן לטעון את תוכנית המסך. בדקו את החיבור.",
            Slides = "כרטיסים: {n}", Close = "סגור",
        },
        ["hi"] = new AdScreenTexts
        {
            Command = "विज्ञापन स्क्रीन", CommandHint = "विज्ञापन रोकें, कोई आइटम छिपाएँ या अभी दिखाएँ — संपादक के बिना",
            ShowOn = "स्क्रीन चालू करें", ShowOff = "स्क्रीन बंद करें",
            OpenOnSite = "साइट पर खोलें", OpenOnSiteHint = "किसी आइटम को कार्ड के रूप में दिखाना और «स्क्रीन काम नहीं कर रही» — साइट के त्वरित कार्य पैनल में।",
            Search = "नाम से खोजें",
            Offline = "कनेक्शन नहीं है — विज्ञापन स्क्रीन केवल ऑनलाइन नियंत्रित होती है।",
            Unavailable = "विज्ञापन स्क्रीन की सेवा जवाब नहीं दे रही। फिर कोशिश करें या साइट पर पैनल खोलें।",
            ReadFailed = "स्क्रीन का प्रोग्राम लोड नहीं हो सका। कनेक्शन जाँचें।",
            Slides = "कार्ड: {n}", Close = "बंद करें",
        },
        ["hr"] = new AdScreenTexts
        {
            Command = "Ekran za oglase", CommandHint = "Pauzirajte oglase, sakrijte stavku ili je odmah prikažite — bez uređivača",
            ShowOn = "Uključi ekran", ShowOff = "Isključi ekran",
            OpenOnSite = "Otvori na webu", OpenOnSiteHint = "Prikaz stavke kao kartice i „Ekran ne radi” — u ploči brzih radnji na webu.",
            Search = "Traži po nazivu",
            Offline = "Nema veze — ekranom za oglase upravlja se samo online.",
            Unavailable = "Usluga ekrana za oglase ne odgovara. Pokušajte ponovno ili otvorite ploču na webu.",
            ReadFailed = "Program ekrana nije se mogao učitati. Provjerite vezu.",
            Slides = "Kartica: {n}", Close = "Zatvori",
        },
        ["hu"] = new AdScreenTexts
        {
            Command = "Reklámképernyő", CommandHint = "Reklám szüneteltetése, tétel elrejtése vagy azonnali megjelenítése — szerkesztő nélkül",
            ShowOn = "Képernyő bekapcsolása", ShowOff = "Képernyő kikapcsolása",
            OpenOnSite = "Megnyitás a weboldalon", OpenOnSiteHint = "Tétel megjelenítése kártyaként és „A képernyő nem működik” — a weboldal gyorsműveleti paneljén.",
            Search = "Keresés név szerint",
            Offline = "Nincs kapcsolat — a reklámképernyő csak online vezérelhető.",
            Unavailable = "A reklámképernyő szolgáltatása nem válaszol. Próbálja újra, vagy nyissa meg a panelt a weboldalon.",
            ReadFailed = "Nem sikerült betölteni a képernyő programját. Ellenőrizze a kapcsolatot.",
            Slides = "Kártyák: {n}", Close = "Bezárás",
        },
        ["hy"] = new AdScreenTexts
        {
            Command = "Գովազդային էկրան", CommandHint = "Դադարեցնել գովազդը, թաքցնել դիրքը կամ ցույց տալ հիմա — առանց խմբագրիչի",
            ShowOn = "Միացնել էկրանը", ShowOff = "Անջատել էկրանը",
            OpenOnSite = "Բացել կայքում", OpenOnSiteHint = "Դիրքը քարտով ցույց տալ և «Էկրանը չի աշխատում» — կայքի արագ գործողությունների վահանակում։",
            Search = "Որոնել անունով",
            Offline = "Կապ չկա — գովազդային էկրանը կառավարվում է միայն առցանց։",
            Unavailable = "Գովազդային էկրանի ծառայությունը չի պատասխանում։ Կրկին փորձեք կամ բացեք վահանակը կայքում։",
            ReadFailed = "Չհաջողվեց բեռնել էկրանի ծրագիրը։ Ստուգեք կապը։",
            Slides = "Քարտեր՝ {n}", Close = "Փակել",
        },
        ["id"] = new AdScreenTexts
        {
            Command = "Layar iklan", CommandHint = "Jeda iklan, sembunyikan item, atau tampilkan sekarang — tanpa editor",
            ShowOn = "Nyalakan layar", ShowOff = "Matikan layar",
            OpenOnSite = "Buka di situs web", OpenOnSiteHint = "Tampilkan item sebagai kartu dan “Layar tidak berfungsi” — di panel aksi cepat situs web.",
            Search = "Cari berdasarkan nama",
            Offline = "Tidak ada koneksi — layar iklan hanya dapat dikendalikan secara online.",
            Unavailable = "Layanan layar iklan tidak merespons. Coba lagi atau buka panel di situs web.",
            ReadFailed = "Program layar tidak dapat dimuat. Periksa koneksi.",
            Slides = "Kartu: {n}", Close = "Tutup",
        },
        ["it"] = new AdScreenTexts
        {
            Command = "Schermo pubblicitario", CommandHint = "Metti in pausa la pubblicità, nascondi un articolo o mostralo subito — senza editor",
            ShowOn = "Accendi lo schermo", ShowOff = "Spegni lo schermo",
            OpenOnSite = "Apri sul sito", OpenOnSiteHint = "Mostra un articolo come scheda e «Lo schermo non funziona» — nel pannello rapido del sito.",
            Search = "Cerca per nome",
            Offline = "Nessuna connessione — lo schermo pubblicitario si gestisce solo online.",
            Unavailable = "Il servizio dello schermo non risponde. Riprova o apri il pannello sul sito.",
            ReadFailed = "Impossibile caricare il programma dello schermo. Controlla la connessione.",
            Slides = "{n} schede", Close = "Chiudi",
        },
        ["ja"] = new AdScreenTexts
        {
            Command = "広告画面", CommandHint = "広告の一時停止、品目の非表示・今すぐ表示 — エディター不要",
            ShowOn = "画面をオンにする", ShowOff = "画面をオフにする",
            OpenOnSite = "サイトで開く", OpenOnSiteHint = "品目をカードで表示、「画面が動かない」 — サイトのクイック操作パネルで行えます。",
            Search = "名前で検索",
            Offline = "接続がありません — 広告画面はオンラインでのみ操作できます。",
            Unavailable = "広告画面のサービスが応答しません。再試行するか、サイトでパネルを開いてください。",
            ReadFailed = "画面の番組を読み込めませんでした。接続を確認してください。",
            Slides = "カード：{n}", Close = "閉じる",
        },
        ["ka"] = new AdScreenTexts
        {
            Command = "სარეკლამო ეკრანი", CommandHint = "რეკლამის პაუზა, პოზიციის მოხსნა ან ჩვენება — რედაქტორის გარეშე",
            ScreenLabel = "ეკრანი", LocationLabel = "ობიექტი", NoScreens = "ამ ობიექტს ჯერ ეკრანები არ აქვს.",
            StatusPlaying = "რეკლამა მიმდინარეობს", StatusPaused = "რეკლამა შეჩერებულია",
            StatusPausedUntil = "რეკლამა შეჩერებულია {time}-მდე", StatusOff = "ჩვენება გამორთულია",
            LocationPaused = "რეკლამა შეჩერებულია ობიექტის ყველა ეკრანზე",
            LocationPausedUntil = "რეკლამა შეჩერებულია ობიექტის ყველა ეკრანზე {time}-მდე",
            Pause = "რეკლამის შეჩერება", Resume = "რეკლამის დაბრუნება", ResumeAll = "ყველა ეკრანზე დაბრუნება",
            RemoveItem = "ეკრანიდან მოხსნა", TakenOff = "მოხსნილი ეკრანიდან ({n})",
            ProgramNow = "განრიგით ახლა", ProgramEmpty = "განრიგით ახლა საჩვენებელი არაფერია — ეკრანზე ნეიტრალური ფონია.",
            Back = "უკან", Scope = "სად", ScopeScreen = "მხოლოდ ეს ეკრანი", ScopeAll = "ობიექტის ყველა ეკრანი",
            Duration = "რამდენი ხნით", DurManual = "სანამ არ დავაბრუნებ", DurHour = "1 საათით", DurDay = "დღის ბოლომდე",
            PauseHint = "ეკრანზე იქნება ნეიტრალური ფონი ფასების გარეშე. ტელევიზორი არ გამოირთვება.",
            PauseConfirm = "შეჩერება", Reason = "მიზეზი", ReasonSoldOut = "დამთავრდა", ReasonInspection = "შემოწმება", ReasonOther = "სხვა",
            ExcludeHint = "დააჭირეთ, რა მოიხსნას რეკლამიდან. საწყობი და სალაროს სტოპ-ლისტი არ იცვლება.",
            SearchEmpty = "ვერაფერი მოიძებნა", Cancel = "გაუქმება", IncludeEmpty = "ეკრანიდან არაფერია მოხსნილი.",
            IncludeOne = "დაბრუნება", UntilTime = "{time}-მდე", UntilManual = "დაბრუნებამდე", AllScreens = "ყველა ეკრანი",
            Delivery = "ცვლილებები ეკრანამდე 1–6 წუთში მიაღწევს. როცა ეკრანი მათ აჩვენებს, ეკრანების სიაში მის გვერდით გამოჩნდება „ვერსია N გამოყენებულია“.",
            Done = "მზადაა. ეკრანი 1–6 წუთში განახლდება.",
            SaveFailed = "შენახვა ვერ მოხერხდა. შეამოწმეთ კავშირი და გაიმეორეთ.",
            ReadOnly = "მხოლოდ ნახვა: თქვენს როლს ეკრანის შეცვლა არ შეუძლია.",
            DeletedItem = "კატალოგიდან წაშლილია",
            UrgentHint = "სურათის ახლავე მოსაშორებლად გადართეთ ტელევიზორი სხვა შესასვლელზე ან გამორთეთ პულტით.",
            ShowOn = "ჩვენების ჩართვა", ShowOff = "ჩვენების გამორთვა",
            OpenOnSite = "საიტზე გახსნა", OpenOnSiteHint = "პოზიციის ბარათად ჩვენება და „ეკრანი არ მუშაობს“ — საიტის სწრაფი მოქმედებების პანელში.",
            Search = "ძებნა სახელით",
            Offline = "კავშირი არ არის — სარეკლამო ეკრანს მხოლოდ ონლაინ მართავენ.",
            Unavailable = "სარეკლამო ეკრანის სერვისი არ პასუხობს. სცადეთ ხელახლა ან გახსენით პანელი საიტზე.",
            ReadFailed = "ეკრანის პროგრამა ვერ ჩაიტვირთა. შეამოწმეთ კავშირი.",
            Slides = "ბარათები: {n}", Close = "დახურვა",
        },
        ["kk"] = new AdScreenTexts
        {
            Command = "Жарнама экраны", CommandHint = "Жарнаманы тоқтату, позицияны жасыру не дәл қазір көрсету — редакторсыз",
            ShowOn = "Экранды қосу", ShowOff = "Экранды өшіру",
            OpenOnSite = "Сайтта ашу", OpenOnSiteHint = "Позицияны карточкамен көрсету және «Экран жұмыс істемейді» — сайттағы жылдам әрекеттер панелінде.",
            Search = "Атауы бойынша іздеу",
            Offline = "Байланыс жоқ — жарнама экраны тек онлайн басқарылады.",
            Unavailable = "Жарнама экранының қызметі жауап бермейді. Қайталап көріңіз немесе панельді сайтта ашыңыз.",
            ReadFailed = "Экран бағдарламасын жүктеу мүмкін болмады. Байланысты тексеріңіз.",
            Slides = "Карточкалар: {n}", Close = "Жабу",
        },
        ["ko"] = new AdScreenTexts
        {
            Command = "광고 화면", CommandHint = "광고 일시정지, 항목 숨기기 또는 지금 표시 — 편집기 없이",
            ShowOn = "화면 켜기", ShowOff = "화면 끄기",
            OpenOnSite = "사이트에서 열기", OpenOnSiteHint = "항목을 카드로 표시, «화면이 작동하지 않음» — 사이트의 빠른 작업 패널에서 할 수 있습니다.",
            Search = "이름으로 검색",
            Offline = "연결 없음 — 광고 화면은 온라인에서만 제어할 수 있습니다.",
            Unavailable = "광고 화면 서비스가 응답하지 않습니다. 다시 시도하거나 사이트에서 패널을 여세요.",
            ReadFailed = "화면 프로그램을 불러올 수 없습니다. 연결을 확인하세요.",
            Slides = "카드: {n}", Close = "닫기",
        },
        ["lt"] = new AdScreenTexts
        {
            Command = "Reklamos ekranas", CommandHint = "Pristabdyti reklamą, paslėpti prekę arba rodyti ją dabar — be redaktoriaus",
            ShowOn = "Įjungti ekraną", ShowOff = "Išjungti ekraną",
            OpenOnSite = "Atidaryti svetainėje", OpenOnSiteHint = "Rodyti prekę kortele ir „Ekranas neveikia“ — svetainės greitųjų veiksmų skydelyje.",
            Search = "Ieškoti pagal pavadinimą",
            Offline = "Nėra ryšio — reklamos ekranas valdomas tik internetu.",
            Unavailable = "Reklamos ekrano paslauga neatsako. Bandykite dar kartą arba atidarykite skydelį svetainėje.",
            ReadFailed = "Nepavyko įkelti ekrano programos. Patikrinkite ryšį.",
            Slides = "Kortelių: {n}", Close = "Uždaryti",
        },
        ["mk"] = new AdScreenTexts
        {
            Command = "Екран за реклами", CommandHint = "Паузирај ги рекламите, скриј ставка или прикажи ја веднаш — без уредувачот",
            ShowOn = "Вклучи го екранот", ShowOff = "Исклучи го екранот",
            OpenOnSite = "Отвори на сајтот", OpenOnSiteHint = "Прикажи ставка како картичка и „Екранот не работи“ — во панелот за брзи дејства на сајтот.",
            Search = "Пребарај по име",
            Offline = "Нема интернет — екранот за реклами се управува само онлајн.",
            Unavailable = "Услугата на екранот за реклами не одговара. Обидете се повторно или отворете го панелот на сајтот.",
            ReadFailed = "Програмата на екранот не можеше да се вчита. Проверете го интернетот.",
            Slides = "Картички: {n}", Close = "Затвори",
        },
        ["ms"] = new AdScreenTexts
        {
            Command = "Skrin iklan", CommandHint = "Jeda iklan, sorok item atau tunjukkan sekarang — tanpa penyunting",
            ShowOn = "Hidupkan skrin", ShowOff = "Matikan skrin",
            OpenOnSite = "Buka di laman web", OpenOnSiteHint = "Tunjukkan item sebagai kad dan “Skrin tidak berfungsi” — dalam panel tindakan pantas di laman web.",
            Search = "Cari mengikut nama",
            Offline = "Tiada sambungan — skrin iklan hanya dikawal dalam talian.",
            Unavailable = "Perkhidmatan skrin iklan tidak menjawab. Cuba lagi atau buka panel di laman web.",
            ReadFailed = "Program skrin tidak dapat dimuatkan. Semak sambungan.",
            Slides = "Kad: {n}", Close = "Tutup",
        },
        ["mt"] = new AdScreenTexts
        {
            Command = "Skrin tar-reklami", CommandHint = "Waqqaf ir-reklami, aħbi oġġett jew urih issa — mingħajr l-editur",
            ShowOn = "Ixgħel l-iskrin", ShowOff = "Itfi l-iskrin",
            OpenOnSite = "Iftaħ fuq is-sit", OpenOnSiteHint = "Uri oġġett bħala karta u “L-iskrin mhux jaħdem” — fil-pannell tal-azzjonijiet rapidi fuq is-sit.",
            Search = "Fittex bl-isem",
            Offline = "M’hemmx konnessjoni — l-iskrin tar-reklami jiġi kkontrollat online biss.",
            Unavailable = "Is-servizz tal-iskrin tar-reklami mhux qed iwieġeb. Erġa’ pprova jew iftaħ il-pannell fuq is-sit.",
            ReadFailed = "Il-programm tal-iskrin ma setax jitgħabba. Iċċekkja l-konnessjoni.",
            Slides = "Karti: {n}", Close = "Agħlaq",
        },
        ["nl"] = new AdScreenTexts
        {
            Command = "Reclamescherm", CommandHint = "Pauzeer reclame, verberg een item of toon het nu — zonder de editor",
            ShowOn = "Scherm aanzetten", ShowOff = "Scherm uitzetten",
            OpenOnSite = "Openen op de website", OpenOnSiteHint = "Een item als kaart tonen en „Scherm werkt niet” — in het paneel met snelle acties op de website.",
            Search = "Zoeken op naam",
            Offline = "Geen verbinding — het reclamescherm wordt alleen online bediend.",
            Unavailable = "De dienst van het reclamescherm reageert niet. Probeer het opnieuw of open het paneel op de website.",
            ReadFailed = "Het schermprogramma kon niet worden geladen. Controleer de verbinding.",
            Slides = "Kaarten: {n}", Close = "Sluiten",
        },
        ["no"] = new AdScreenTexts
        {
            Command = "Reklameskjerm", CommandHint = "Sett reklame på pause, skjul en vare eller vis den nå – uten redigeringsverktøyet",
            ShowOn = "Slå på skjermen", ShowOff = "Slå av skjermen",
            OpenOnSite = "Åpne på nettstedet", OpenOnSiteHint = "Vis en vare som kort og «Skjermen virker ikke» — i panelet for hurtighandlinger på nettstedet.",
            Search = "Søk etter navn",
            Offline = "Ingen tilkobling — reklameskjermen styres bare på nett.",
            Unavailable = "Tjenesten for reklameskjermen svarer ikke. Prøv igjen, eller åpne panelet på nettstedet.",
            ReadFailed = "Kunne ikke laste skjermprogrammet. Sjekk tilkoblingen.",
            Slides = "Kort: {n}", Close = "Lukk",
        },
        ["pl"] = new AdScreenTexts
        {
            Command = "Ekran reklamowy", CommandHint = "Wstrzymaj reklamy, ukryj pozycję lub pokaż ją teraz — bez edytora",
            ShowOn = "Włącz ekran", ShowOff = "Wyłącz ekran",
            OpenOnSite = "Otwórz na stronie", OpenOnSiteHint = "Pokaż pozycję jako kartę i „Ekran nie działa” — w panelu szybkich akcji na stronie.",
            Search = "Szukaj po nazwie",
            Offline = "Brak połączenia — ekranem reklamowym steruje się tylko online.",
            Unavailable = "Usługa ekranu reklamowego nie odpowiada. Spróbuj ponownie lub otwórz panel na stronie.",
            ReadFailed = "Nie udało się wczytać programu ekranu. Sprawdź połączenie.",
            Slides = "karty: {n}", Close = "Zamknij",
        },
        ["pt"] = new AdScreenTexts
        {
            Command = "Tela de anúncios", CommandHint = "Pausar anúncios, ocultar um item ou mostrá-lo agora — sem o editor",
            ShowOn = "Ligar a tela", ShowOff = "Desligar a tela",
            OpenOnSite = "Abrir no site", OpenOnSiteHint = "Mostrar um item como cartão e “Tela não funciona” — no painel rápido do site.",
            Search = "Buscar pelo nome",
            Offline = "Sem conexão — a tela de anúncios só é controlada online.",
            Unavailable = "O serviço da tela não responde. Tente de novo ou abra o painel no site.",
            ReadFailed = "Não foi possível carregar a programação da tela. Verifique a conexão.",
            Slides = "{n} cartões", Close = "Fechar",
        },
        ["ro"] = new AdScreenTexts
        {
            Command = "Ecran publicitar", CommandHint = "Pune reclamele pe pauză, ascunde un articol sau afișează-l acum — fără editor",
            ShowOn = "Pornește ecranul", ShowOff = "Oprește ecranul",
            OpenOnSite = "Deschide pe site", OpenOnSiteHint = "Afișarea unui articol ca fișă și „Ecranul nu funcționează” — în panoul de acțiuni rapide de pe site.",
            Search = "Caută după nume",
            Offline = "Fără conexiune — ecranul publicitar se controlează doar online.",
            Unavailable = "Serviciul ecranului publicitar nu răspunde. Reîncercați sau deschideți panoul pe site.",
            ReadFailed = "Programul ecranului nu a putut fi încărcat. Verificați conexiunea.",
            Slides = "Fișe: {n}", Close = "Închide",
        },
        ["ru"] = new AdScreenTexts
        {
            Command = "Реклама на экране", CommandHint = "Пауза рекламы, убрать или показать позицию — без редактора",
            ScreenLabel = "Экран", LocationLabel = "Точка", NoScreens = "У этой точки пока нет экранов.",
            StatusPlaying = "Реклама идёт", StatusPaused = "Реклама на паузе",
            StatusPausedUntil = "Реклама на паузе до {time}", StatusOff = "Показ выключен",
            LocationPaused = "Реклама на паузе на всех экранах точки",
            LocationPausedUntil = "Реклама на паузе на всех экранах точки до {time}",
            Pause = "Приостановить рекламу", Resume = "Вернуть рекламу", ResumeAll = "Вернуть на всех экранах",
            RemoveItem = "Убрать с экрана", TakenOff = "Снятые с экрана ({n})",
            ProgramNow = "Сейчас по расписанию",
            ProgramEmpty = "Сейчас по расписанию показывать нечего — на экране заставка.",
            Back = "Назад", Scope = "Где", ScopeScreen = "Только этот экран", ScopeAll = "Все экраны точки",
            Duration = "На сколько", DurManual = "Пока не верну", DurHour = "На 1 час", DurDay = "До конца дня",
            PauseHint = "На экране будет нейтральная заставка без цен. Телевизор не выключается.",
            PauseConfirm = "Приостановить", Reason = "Причина", ReasonSoldOut = "Закончилось",
            ReasonInspection = "Проверка", ReasonOther = "Другое",
            ExcludeHint = "Нажмите, что убрать с рекламы. Склад и стоп-лист кассы не меняются.",
            SearchEmpty = "Ничего не найдено", Cancel = "Отмена", IncludeEmpty = "С экрана ничего не снято.",
            IncludeOne = "Вернуть", UntilTime = "до {time}", UntilManual = "пока не вернут", AllScreens = "все экраны",
            Delivery = "Изменения доедут до экрана за 1–6 минут. Когда экран их покажет, в списке экранов рядом с ним появится «Версия N применена».",
            Done = "Готово. Экран обновится за 1–6 минут.",
            SaveFailed = "Не удалось сохранить. Проверьте связь и повторите.",
            ReadOnly = "Только просмотр: ваша роль не может менять экран.",
            DeletedItem = "Удалено из каталога",
            UrgentHint = "Чтобы убрать картинку прямо сейчас, переключите телевизор на другой вход или выключите его пультом.",
            ShowOn = "Включить показ", ShowOff = "Выключить показ",
            OpenOnSite = "Открыть на сайте", OpenOnSiteHint = "Показать позицию карточкой и «Экран не работает» — в панели быстрых действий на сайте.",
            Search = "Поиск по названию",
            Offline = "Нет связи — рекламным экраном управляют только онлайн.",
            Unavailable = "Сервис рекламного экрана не отвечает. Повторите или откройте панель на сайте.",
            ReadFailed = "Не удалось загрузить программу экрана. Проверьте связь.",
            Slides = "карточек: {n}", Close = "Закрыть",
        },
        ["sq"] = new AdScreenTexts
        {
            Command = "Ekrani i reklamave", CommandHint = "Ndalo reklamat, fshih një artikull ose shfaqe tani — pa redaktorin",
            ShowOn = "Ndize ekranin", ShowOff = "Fike ekranin",
            OpenOnSite = "Hap në faqe", OpenOnSiteHint = "Shfaqja e një artikulli si kartë dhe «Ekrani nuk punon» — te paneli i veprimeve të shpejta në faqe.",
            Search = "Kërko sipas emrit",
            Offline = "Nuk ka lidhje — ekrani i reklamave drejtohet vetëm online.",
            Unavailable = "Shërbimi i ekranit të reklamave nuk përgjigjet. Provoni përsëri ose hapni panelin në faqe.",
            ReadFailed = "Programi i ekranit nuk u ngarkua dot. Kontrolloni lidhjen me internetin.",
            Slides = "Karta: {n}", Close = "Mbyll",
        },
        ["sr"] = new AdScreenTexts
        {
            Command = "Ekran za reklame", CommandHint = "Pauziraj reklame, sakrij stavku ili je odmah prikaži — bez uređivača",
            ShowOn = "Uključi ekran", ShowOff = "Isključi ekran",
            OpenOnSite = "Otvori na sajtu", OpenOnSiteHint = "Prikaz stavke kao kartice i „Ekran ne radi” — u panelu brzih radnji na sajtu.",
            Search = "Pretraga po nazivu",
            Offline = "Nema veze — ekranom za reklame upravlja se samo onlajn.",
            Unavailable = "Usluga ekrana za reklame ne odgovara. Pokušajte ponovo ili otvorite panel na sajtu.",
            ReadFailed = "Program ekrana nije mogao da se učita. Proverite vezu.",
            Slides = "Kartica: {n}", Close = "Zatvori",
        },
        ["sv"] = new AdScreenTexts
        {
            Command = "Reklamskärm", CommandHint = "Pausa reklam, dölj en artikel eller visa den nu – utan redigeraren",
            ShowOn = "Slå på skärmen", ShowOff = "Stäng av skärmen",
            OpenOnSite = "Öppna på webbplatsen", OpenOnSiteHint = "Visa en artikel som kort och ”Skärmen fungerar inte” — i panelen för snabbåtgärder på webbplatsen.",
            Search = "Sök på namn",
            Offline = "Ingen anslutning — reklamskärmen styrs bara online.",
            Unavailable = "Reklamskärmens tjänst svarar inte. Försök igen eller öppna panelen på webbplatsen.",
            ReadFailed = "Skärmens program kunde inte laddas. Kontrollera anslutningen.",
            Slides = "Kort: {n}", Close = "Stäng",
        },
        ["th"] = new AdScreenTexts
        {
            Command = "จอโฆษณา", CommandHint = "หยุดโฆษณาชั่วคราว ซ่อนรายการ หรือแสดงทันที — ไม่ต้องเปิดตัวแก้ไข",
            ShowOn = "เปิดหน้าจอ", ShowOff = "ปิดหน้าจอ",
            OpenOnSite = "เปิดบนเว็บไซต์", OpenOnSiteHint = "แสดงรายการเป็นการ์ด และ «หน้าจอไม่ทำงาน» — อยู่ในแผงการทำงานด่วนบนเว็บไซต์",
            Search = "ค้นหาตามชื่อ",
            Offline = "ไม่มีการเชื่อมต่อ — ควบคุมจอโฆษณาได้เฉพาะออนไลน์",
            Unavailable = "บริการจอโฆษณาไม่ตอบสนอง ลองใหม่หรือเปิดแผงบนเว็บไซต์",
            ReadFailed = "โหลดโปรแกรมของจอไม่ได้ ตรวจสอบการเชื่อมต่อ",
            Slides = "การ์ด: {n}", Close = "ปิด",
        },
        ["tr"] = new AdScreenTexts
        {
            Command = "Reklam ekranı", CommandHint = "Reklamları duraklatın, bir ürünü gizleyin veya hemen gösterin — düzenleyici olmadan",
            ShowOn = "Ekranı aç", ShowOff = "Ekranı kapat",
            OpenOnSite = "Sitede aç", OpenOnSiteHint = "Bir ürünü kart olarak göster ve “Ekran çalışmıyor” — sitedeki hızlı işlemler panelinde.",
            Search = "Ada göre ara",
            Offline = "Bağlantı yok — reklam ekranı yalnızca çevrimiçi yönetilir.",
            Unavailable = "Reklam ekranı hizmeti yanıt vermiyor. Tekrar deneyin veya paneli sitede açın.",
            ReadFailed = "Ekran programı yüklenemedi. Bağlantıyı kontrol edin.",
            Slides = "{n} kart", Close = "Kapat",
        },
        ["uk"] = new AdScreenTexts
        {
            Command = "Реклама на екрані", CommandHint = "Пауза реклами, прибрати чи показати позицію — без редактора",
            ShowOn = "Увімкнути показ", ShowOff = "Вимкнути показ",
            OpenOnSite = "Відкрити на сайті", OpenOnSiteHint = "Показати позицію карткою та «Екран не працює» — у панелі швидких дій на сайті.",
            Search = "Пошук за назвою",
            Offline = "Немає зв’язку — рекламним екраном керують лише онлайн.",
            Unavailable = "Сервіс рекламного екрана не відповідає. Повторіть або відкрийте панель на сайті.",
            ReadFailed = "Не вдалося завантажити програму екрана. Перевірте зв’язок.",
            Slides = "карток: {n}", Close = "Закрити",
        },
        ["ur"] = new AdScreenTexts
        {
            Command = "اشتہاری اسکرین", CommandHint = "اشتہار روکیں، کوئی آئٹم چھپائیں یا ابھی دکھائیں — ایڈیٹر کے بغیر",
            ShowOn = "اسکرین آن کریں", ShowOff = "اسکرین آف کریں",
            OpenOnSite = "سائٹ پر کھولیں", OpenOnSiteHint = "کسی آئٹم کو کارڈ کی صورت میں دکھانا اور «اسکرین کام نہیں کر رہی» — سائٹ کے فوری کارروائی پینل میں۔",
            Search = "نام سے تلاش کریں",
            Offline = "کنکشن نہیں ہے — اشتہاری اسکرین صرف آن لائن کنٹرول ہوتی ہے۔",
            Unavailable = "اشتہاری اسکرین کی سروس جواب نہیں دے رہی۔ دوبارہ کوشش کریں یا سائٹ پر پینل کھولیں۔",
            ReadFailed = "اسکرین کا پروگرام لوڈ نہیں ہو سکا۔ کنکشن چیک کریں۔",
            Slides = "کارڈز: {n}", Close = "بند کریں",
        },
        ["uz"] = new AdScreenTexts
        {
            Command = "Reklama ekrani", CommandHint = "Reklamani to‘xtatish, mahsulotni yashirish yoki hozir ko‘rsatish — muharrirsiz",
            ShowOn = "Ekranni yoqish", ShowOff = "Ekranni oʻchirish",
            OpenOnSite = "Saytda ochish", OpenOnSiteHint = "Mahsulotni karta sifatida koʻrsatish va «Ekran ishlamayapti» — saytdagi tezkor amallar panelida.",
            Search = "Nomi boʻyicha qidirish",
            Offline = "Aloqa yoʻq — reklama ekrani faqat onlayn boshqariladi.",
            Unavailable = "Reklama ekrani xizmati javob bermayapti. Qayta urining yoki panelni saytda oching.",
            ReadFailed = "Ekran dasturini yuklab boʻlmadi. Aloqani tekshiring.",
            Slides = "Kartalar: {n}", Close = "Yopish",
        },
        ["vi"] = new AdScreenTexts
        {
            Command = "Màn hình quảng cáo", CommandHint = "Tạm dừng quảng cáo, ẩn một mục hoặc hiện ngay — không cần trình chỉnh sửa",
            ShowOn = "Bật màn hình", ShowOff = "Tắt màn hình",
            OpenOnSite = "Mở trên trang web", OpenOnSiteHint = "Hiển thị một món dưới dạng thẻ và «Màn hình không hoạt động» — trong bảng thao tác nhanh trên trang web.",
            Search = "Tìm theo tên",
            Offline = "Không có kết nối — màn hình quảng cáo chỉ điều khiển được khi trực tuyến.",
            Unavailable = "Dịch vụ màn hình quảng cáo không phản hồi. Hãy thử lại hoặc mở bảng điều khiển trên trang web.",
            ReadFailed = "Không tải được chương trình màn hình. Hãy kiểm tra kết nối.",
            Slides = "Thẻ: {n}", Close = "Đóng",
        },
        ["zh"] = new AdScreenTexts
        {
            Command = "广告屏", CommandHint = "暂停广告、隐藏某项或立即展示 — 无需编辑器",
            ShowOn = "打开屏幕", ShowOff = "关闭屏幕",
            OpenOnSite = "在网站上打开", OpenOnSiteHint = "将商品以卡片展示以及“屏幕不工作”——在网站的快捷操作面板中。",
            Search = "按名称搜索",
            Offline = "无网络连接——广告屏只能在线控制。",
            Unavailable = "广告屏服务无响应。请重试或在网站上打开面板。",
            ReadFailed = "无法加载屏幕节目。请检查网络连接。",
            Slides = "卡片：{n}", Close = "关闭",
        },
    };

    /// <summary>Заголовок страницы.</summary>
    public string Command { get; init; } = "Ad screen";

    /// <summary>Пояснение рядом с заголовком.</summary>
    public string CommandHint { get; init; } = "Pause ads, hide an item or show it now — without the editor";

    /// <summary>
    /// These two labels, like every property from here through UrgentHint, are set only in the "ka"
    /// and "ru" entries. All other languages, "en" included, show these English defaults.
    /// </summary>
    public string ScreenLabel { get; init; } = "Screen";
    public string LocationLabel { get; init; } = "Location";

    /// <summary>
    /// This is a plain sentence with no placeholder, so it can be shown as is without Fill.
    /// </summary>
    public string NoScreens { get; init; } = "This location has no screens yet.";

    /// <summary>
    /// StatusPlaying has no placeholder. Of the status strings, only StatusPausedUntil carries
    /// {time}, and it has to pass through Fill before display. Otherwise the literal braces would
    /// appear on screen.
    /// </summary>
    public string StatusPlaying { get; init; } = "Ads are running";
    /// <summary>
    /// StatusPaused and StatusPausedUntil are two separate strings rather than one template with an
    /// optional time, so a pause with no end shows no dangling "until". This type does not choose
    /// between them. The caller picks one according to whether an end time exists.
    /// </summary>
    public string StatusPaused { get; init; } = "Ads paused";

    /// <summary>"{time}" — момент, до которого стоит пауза.</summary>
    public string StatusPausedUntil { get; init; } = "Ads paused until {time}";
    /// <summary>
    /// StatusOff has no placeholder. With the English set, Fill(StatusPausedUntil, "time", "18:00")
    /// yields "Ads paused until 18:00". In the Georgian entry a suffix follows {time} directly, so
    /// the template, not the caller, decides what comes right after the inserted value.
    /// </summary>
    public string StatusOff { get; init; } = "Screen is switched off";

    /// <summary>
    /// This is the location-wide counterpart of StatusPaused. Its Until twin below takes {time}
    /// through Fill in the same way, and both fall back to English outside "ka" and "ru".
    /// </summary>
    public string LocationPaused { get; init; } = "Ads are paused on all screens of this location";

    /// <summary>"{time}" — момент, до которого стоит пауза всей точки.</summary>
    public string LocationPausedUntil { get; init; } = "Ads are paused on all screens of this location until {time}";

    /// <summary>
    /// Pause and Resume are separate keys from PauseConfirm and ResumeAll. The "ru" and "ka"
    /// entries word each of these four differently, so reusing one key in place of another would
    /// change the text users see.
    /// </summary>
    public string Pause { get; init; } = "Pause ads";
    /// <summary>
    /// Resume is the single-screen wording. ResumeAll below is the all-screens form and has its own
    /// string in "ka" and "ru".
    /// </summary>
    public string Resume { get; init; } = "Resume ads";

    /// <summary>Возвращает рекламу на всех экранах точки.</summary>
    public string ResumeAll { get; init; } = "Resume on all screens";
    /// <summary>
    /// RemoveItem is the action label for one item. The running count of removed items comes from
    /// TakenOff below, whose {n} sits inside parentheses in the English, "ru" and "ka" texts. Fill
    /// therefore needs only the bare number: "3" gives "Taken off (3)".
    /// </summary>
    public string RemoveItem { get; init; } = "Take off screen";

    /// <summary>"({n})" — количество снятых с экрана позиций.</summary>
    public string TakenOff { get; init; } = "Taken off ({n})";
    /// <summary>
    /// ProgramNow is a heading. ProgramEmpty is its empty-case sentence, a plain string with no
    /// placeholder.
    /// </summary>
    public string ProgramNow { get; init; } = "Scheduled now";
    public string ProgramEmpty { get; init; } = "Nothing scheduled right now — the screen shows the idle screen.";

    /// <summary>
    /// Back and the pause options follow: Scope with two choices, then Duration with three. All are
    /// plain strings. The "1" in DurHour is literal text, not a template, so Fill never touches it.
    /// </summary>
    public string Back { get; init; } = "Back";
    public string Scope { get; init; } = "Where";
    public string ScopeScreen { get; init; } = "This screen only";
    public string ScopeAll { get; init; } = "All screens of the location";
    public string Duration { get; init; } = "For how long";
    /// <summary>
    /// These three duration labels are only text. No time arithmetic happens in this type, so any
    /// end time shown elsewhere has to be computed outside it and inserted with Fill into
    /// StatusPausedUntil, LocationPausedUntil or UntilTime.
    /// </summary>
    public string DurManual { get; init; } = "Until I turn it back";
    public string DurHour { get; init; } = "1 hour";
    public string DurDay { get; init; } = "Until end of day";
    public string PauseHint { get; init; } = "The screen will show a neutral idle screen without prices. The TV itself stays on.";
    /// <summary>
    /// PauseConfirm is a shorter wording than Pause in "ru" and "ka", while both default to close
    /// English forms. Keep them as two keys even though the English texts look alike.
    /// </summary>
    public string PauseConfirm { get; init; } = "Pause";
    /// <summary>
    /// Reason heads three fixed choices. ReasonOther is the catch-all, and none of the three takes
    /// a placeholder.
    /// </summary>
    public string Reason { get; init; } = "Why";
    public string ReasonSoldOut { get; init; } = "Sold out";
    public string ReasonInspection { get; init; } = "Inspection";
    public string ReasonOther { get; init; } = "Other";
    /// <summary>
    /// ExcludeHint is a full instruction sentence. SearchEmpty covers a search with no hits, and
    /// IncludeEmpty below covers having nothing taken off. These are two different empty cases,
    /// each with its own string.
    /// </summary>
    public string ExcludeHint { get; init; } = "Tap what to take off the ads. Stock and the POS stop list stay unchanged.";
    public string SearchEmpty { get; init; } = "Nothing found";
    /// <summary>
    /// Cancel is a separate label from Back above. Both exist as distinct words in "ka" and "ru",
    /// so one should not stand in for the other.
    /// </summary>
    public string Cancel { get; init; } = "Cancel";
    /// <summary>
    /// This is the empty-case text for taken-off items, the counterpart of TakenOff with its {n}.
    /// It has no placeholder.
    /// </summary>
    public string IncludeEmpty { get; init; } = "Nothing is taken off the screen.";

    /// <summary>"Вернуть".</summary>
    public string IncludeOne { get; init; } = "Return";

    /// <summary>"{time}" — снятие до указанного момента.</summary>
    public string UntilTime { get; init; } = "until {time}";
    /// <summary>
    /// UntilManual is the no-end-time counterpart of UntilTime above. UntilTime needs Fill with
    /// "time" (for example "until 18:00"), while this one is shown unchanged. AllScreens is
    /// lower-case in the English and "ru" texts, unlike ScopeAll.
    /// </summary>
    public string UntilManual { get; init; } = "until returned";
    public string AllScreens { get; init; } = "all screens";
    /// <summary>
    /// The "N" in "Version N applied" has no braces, so Fill with the name "n" leaves it alone,
    /// because Fill replaces only the exact text "{n}". The 1–6 minute span is fixed text that Done
    /// below repeats. Changing one without the other makes the two messages disagree, and "ka" and
    /// "ru" carry the same span.
    /// </summary>
    public string Delivery { get; init; } = "Changes reach the screen within 1–6 minutes. When the screen shows them, the screen list says “Version N applied” next to it.";
    /// <summary>
    /// Done restates the delivery span in short form and has no placeholder.
    /// </summary>
    public string Done { get; init; } = "Done. The screen updates within 1–6 minutes.";
    /// <summary>
    /// SaveFailed is the message for a failed write, distinct from ReadFailed further down for a
    /// failed load. Neither takes a placeholder.
    /// </summary>
    public string SaveFailed { get; init; } = "Could not save. Check the connection and try again.";
    /// <summary>
    /// ReadOnly is a full sentence with no placeholder, English outside "ka" and "ru".
    /// </summary>
    public string ReadOnly { get; init; } = "View only: your role cannot change the screen.";
    /// <summary>
    /// DeletedItem is a plain label, English outside "ka" and "ru".
    /// </summary>
    public string DeletedItem { get; init; } = "Removed from the catalog";
    /// <summary>
    /// This is the last of the properties that only "ka" and "ru" translate. From ShowOn down,
    /// every locale entry sets its own text, as it also does for Command and CommandHint at the
    /// top.
    /// </summary>
    public string UrgentHint { get; init; } = "To remove the picture right now, switch the TV to another input or turn it off with the remote.";
    /// <summary>
    /// Because every locale entry sets ShowOn and ShowOff, these English defaults are reached only
    /// through En, either for "en" or for a code that is not in the table.
    /// </summary>
    public string ShowOn { get; init; } = "Switch the screen on";
    public string ShowOff { get; init; } = "Switch the screen off";
    /// <summary>
    /// OpenOnSite and OpenOnSiteHint are set in every entry. The hint names the website panel as
    /// the place for the actions this page does not offer.
    /// </summary>
    public string OpenOnSite { get; init; } = "Open on the website";

    /// <summary>Пояснение к ссылке на панель быстрых действий сайта.</summary>
    public string OpenOnSiteHint { get; init; } = "Show an item as a card and “Screen not working” — in the quick panel on the website.";
    public string Search { get; init; } = "Search by name";
    /// <summary>
    /// Offline, Unavailable and ReadFailed are three separate failure texts with no placeholders.
    /// Every locale entry provides all three, so none of them falls back to English for a listed
    /// language.
    /// </summary>
    public string Offline { get; init; } = "No connection — the ad screen is controlled online only.";
    /// <summary>
    /// Unavailable points the user to the website panel, the same place OpenOnSite leads to. When
    /// editing one, keep the wording of both consistent across languages.
    /// </summary>
    public string Unavailable { get; init; } = "The ad screen service is not answering. Try again or open the panel on the website.";
    public string ReadFailed { get; init; } = "Could not load the screen program. Check the connection.";

    /// <summary>"{n}" — сколько карточек в программе.</summary>
    public string Slides { get; init; } = "{n} cards";
    /// <summary>
    /// Slides above takes {n}, and its word order differs by language. The English default and the
    /// "de", "es", "fr", "it", "pt" and "tr" texts put the number first, while the other entries
    /// end with it after a colon. That is why it is a template filled by Fill rather than text
    /// joined to a number. Close is a plain label set in every entry.
    /// </summary>
    public string Close { get; init; } = "Close";

    /// <summary>Возвращает тексты для языка локали, для неизвестного языка — английские.
    /// Берётся только первая часть кода ("zh-Hans" → "zh").</summary>
    public static AdScreenTexts ForLocale(string locale)
    {
        // This normalizes the tag to its base language code. Null becomes "", surrounding spaces
        // are trimmed, case is folded with invariant rules, and everything from the first '-' or
        // '_' onward is cut. For example, "zh-Hans" gives "zh", " PT_br " gives "pt" and
        // "sr-Latn-RS" gives "sr". Split always returns at least one element, so [0] is in range
        // even for null or empty input, which yields "" and ends at English.
        var code = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];

        // Устаревшие и альтернативные коды языков: "nb" → "no", "iw" → "he", "in" → "id".
        code = code switch { "nb" => "no", "iw" => "he", "in" => "id", _ => code };

        // The remapping above runs after the base code is extracted, so "nb-NO" becomes "no" and
        // "iw" becomes "he" before lookup. A code with no entry, such as "" or an unlisted
        // language, gets En, and "en" itself reaches En through its table entry. Callers receive
        // the shared instance itself, and its init-only properties cannot be reassigned after
        // construction.
        return ByLocale.TryGetValue(code, out var texts) ? texts : En;
    }

    /// <summary>Подставляет значение вместо "{name}" в строке.</summary>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
