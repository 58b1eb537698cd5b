/*
 * Holds the labels for the work-preferences dialog as an immutable record whose constructor
 * defaults are the English texts, with fifteen other language sets kept in a static table.
 * MinutesOf fills the "{n}" placeholder of Minutes, or returns Off for a non-positive count, and
 * SoundOf maps a PosFeedbackSound value to its label, treating any value other than Errors or Off
 * as all scans. For reduces a locale tag to its primary language code and returns the matching set
 * from the table. If no set matches, it returns a new English instance.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Work-preferences dialog texts, one set per POS locale; English by default.</summary>
public sealed record PosWorkPrefsStrings(
    string Hotkeys = "Keyboard shortcuts", string On = "On", string Off = "Off",
    string Sound = "Scan sound",
    string SoundErrors = "Errors only",
    string SoundScans = "All scans",
    string AutoLock = "Auto-lock when idle",
    string Minutes = "{n} min",
    // Why the website's vibration setting has no effect on this computer.
    string NoVibration = "Vibration from the website: this computer has no vibration motor — only sound is used.",
    // The two states of the site's own "after order" setting.
    string AutoNextOn = "After payment — straight to the next customer (website setting).",
    string AutoNextOff = "After payment the result stays on screen (website setting).")
{
    /// <summary>"N min", or "Off" for zero or less.</summary>
    public string MinutesOf(int n) => n > 0
        ? Minutes.Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
        : Off;

    /// <summary>The sound-mode label.</summary>
    public string SoundOf(PosFeedbackSound s) => s switch
        {
            PosFeedbackSound.Errors => SoundErrors,
            PosFeedbackSound.Off => Off,
            _ => SoundScans
        };

    /// <summary>
    /// Each entry fills all eleven record parameters by position, so the order must stay Hotkeys,
    /// On, Off, Sound, SoundErrors, SoundScans, AutoLock, Minutes, NoVibration, AutoNextOn,
    /// AutoNextOff. Swapping two arguments still compiles but shows the wrong label. Every Minutes
    /// text keeps the literal "{n}" placeholder because MinutesOf replaces it ordinally. Without
    /// it, the count would never appear. The comparer is ordinal and case-sensitive, so keys must
    /// be lowercase to match the key For builds. There is no "en" entry, because English comes from
    /// the defaults through the fallback.
    /// </summary>
    private static readonly Dictionary<string, PosWorkPrefsStrings> Locales = new(StringComparer.Ordinal)
    {
        ["ru"] = new("Горячие клавиши", "Вкл", "Выкл", "Звук скана", "Только ошибки", "Все сканы", "Автоблокировка при простое", "{n} мин", "Вибрация с сайта: у этого компьютера нет вибромотора — работает только звук.", "После оплаты — сразу к следующему клиенту (настройка сайта).", "После оплаты итог остаётся на экране (настройка сайта)."),
        ["ka"] = new("ცხელი კლავიშები", "ჩართ.", "გამორთ.", "სკანირების ხმა", "მხოლოდ შეცდომები", "ყველა სკანირება", "ავტობლოკი უმოქმედობისას", "{n} წთ", "ვიბრაცია საიტიდან: ამ კომპიუტერს ვიბრომოტორი არ აქვს — მუშაობს მხოლოდ ხმა.", "გადახდის შემდეგ — პირდაპირ შემდეგ კლიენტზე (საიტის პარამეტრი).", "გადახდის შემდეგ შედეგი ეკრანზე რჩება (საიტის პარამეტრი)."),
        ["tr"] = new("Kısayol tuşları", "Açık", "Kapalı", "Tarama sesi", "Yalnızca hatalar", "Tüm taramalar", "Boştayken otomatik kilit", "{n} dk", "Siteden titreşim: bu bilgisayarda titreşim motoru yok — yalnızca ses kullanılır.", "Ödemeden sonra doğrudan sonraki müşteriye (site ayarı).", "Ödemeden sonra sonuç ekranda kalır (site ayarı)."),
        ["es"] = new("Atajos de teclado", "Sí", "No", "Sonido de escaneo", "Solo errores", "Todos los escaneos", "Bloqueo por inactividad", "{n} min", "Vibración del sitio: este ordenador no tiene motor de vibración — solo se usa el sonido.", "Tras el pago — directamente al siguiente cliente (ajuste del sitio).", "Tras el pago el resultado queda en pantalla (ajuste del sitio)."),
        ["pt"] = new("Atalhos de teclado", "Ligado", "Desligado", "Som da leitura", "Só erros", "Todas as leituras", "Bloqueio por inatividade", "{n} min", "Vibração do site: este computador não tem motor de vibração — só o som é usado.", "Após o pagamento — direto ao próximo cliente (ajuste do site).", "Após o pagamento o resultado fica na tela (ajuste do site)."),
        ["de"] = new("Tastenkürzel", "An", "Aus", "Scan-Ton", "Nur Fehler", "Alle Scans", "Automatische Sperre bei Inaktivität", "{n} Min.", "Vibration von der Website: dieser Computer hat keinen Vibrationsmotor — nur der Ton wird verwendet.", "Nach der Zahlung direkt zum nächsten Kunden (Website-Einstellung).", "Nach der Zahlung bleibt das Ergebnis sichtbar (Website-Einstellung)."),
        ["fr"] = new("Raccourcis clavier", "Activé", "Désactivé", "Son du scan", "Erreurs seulement", "Tous les scans", "Verrouillage en cas d’inactivité", "{n} min", "Vibration du site : cet ordinateur n’a pas de moteur de vibration — seul le son est utilisé.", "Après le paiement — directement au client suivant (réglage du site).", "Après le paiement, le résultat reste à l’écran (réglage du site)."),
        ["it"] = new("Scorciatoie da tastiera", "Sì", "No", "Suono della scansione", "Solo errori", "Tutte le scansioni", "Blocco per inattività", "{n} min", "Vibrazione dal sito: questo computer non ha un motore di vibrazione — si usa solo il suono.", "Dopo il pagamento — subito al cliente successivo (impostazione del sito).", "Dopo il pagamento l’esito resta sullo schermo (impostazione del sito)."),
        ["pl"] = new("Skróty klawiszowe", "Wł.", "Wył.", "Dźwięk skanu", "Tylko błędy", "Wszystkie skany", "Blokada po bezczynności", "{n} min", "Wibracja ze strony: ten komputer nie ma silnika wibracji — działa tylko dźwięk.", "Po płatności — od razu do następnego klienta (ustawienie strony).", "Po płatności wynik zostaje na ekranie (ustawienie strony)."),
        ["uk"] = new("Гарячі клавіші", "Увімк.", "Вимк.", "Звук сканування", "Лише помилки", "Усі сканування", "Автоблокування під час простою", "{n} хв", "Вібрація з сайту: у цього комп’ютера немає вібромотора — працює лише звук.", "Після оплати — одразу до наступного клієнта (налаштування сайту).", "Після оплати підсумок лишається на екрані (налаштування сайту)."),
        ["hy"] = new("Արագ ստեղներ", "Միաց.", "Անջատ.", "Սկանավորման ձայն", "Միայն սխալներ", "Բոլոր սկանավորումները", "Ավտոարգելափակում անգործության դեպքում", "{n} ր", "Թրթռում կայքից. այս համակարգիչը թրթռման շարժիչ չունի — աշխատում է միայն ձայնը։", "Վճարումից հետո՝ անմիջապես հաջորդ հաճախորդին (կայքի կարգավորում)։", "Վճարումից հետո արդյունքը մնում է էկրանին (կայքի կարգավորում)։"),
        ["az"] = new("Qısayol düymələri", "Açıq", "Bağlı", "Skan səsi", "Yalnız xətalar", "Bütün skanlar", "Boşdayanda avtomatik kilid", "{n} dəq", "Saytdan vibrasiya: bu kompüterdə vibrasiya mühərriki yoxdur — yalnız səs işləyir.", "Ödənişdən sonra birbaşa növbəti müştəriyə (sayt ayarı).", "Ödənişdən sonra nəticə ekranda qalır (sayt ayarı)."),
        ["kk"] = new("Жылдам пернелер", "Қосулы", "Өшірулі", "Сканерлеу дыбысы", "Тек қателер", "Барлық сканерлеу", "Әрекетсіз кезде автобұғат", "{n} мин", "Сайттан діріл: бұл компьютерде діріл моторы жоқ — тек дыбыс жұмыс істейді.", "Төлемнен кейін — бірден келесі клиентке (сайт баптауы).", "Төлемнен кейін нәтиже экранда қалады (сайт баптауы)."),
        ["zh"] = new("键盘快捷键", "开", "关", "扫码提示音", "仅错误", "所有扫码", "闲置自动锁定", "{n} 分钟", "网站设置的振动：这台电脑没有振动马达，只使用声音。", "付款后直接接待下一位顾客（网站设置）。", "付款后结果保留在屏幕上（网站设置）。"),
        ["ar"] = new("اختصارات لوحة المفاتيح", "تشغيل", "إيقاف", "صوت المسح", "الأخطاء فقط", "كل عمليات المسح", "القفل التلقائي عند الخمول", "{n} د", "الاهتزاز من الموقع: لا يوجد محرك اهتزاز في هذا الحاسوب — يُستخدم الصوت فقط.", "بعد الدفع — مباشرة إلى العميل التالي (إعداد الموقع).", "بعد الدفع تبقى النتيجة على الشاشة (إعداد الموقع).")
    };

    /// <summary>Locale strings by POS language; English for anything else.</summary>
    public static PosWorkPrefsStrings For(string locale)
    {
        // Null becomes an empty string, so the method never throws on a missing locale. The tag is
        // lowercased with the invariant culture, and only the part before the first '-' or '_' is
        // kept. For example, "pt-BR" gives "pt", "zh_Hans_CN" gives "zh", and "RU" gives "ru". An
        // empty input splits into one empty element, so index 0 always exists, and the empty key
        // finds no entry.
        string key = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // "ge" is accepted as another key for the Georgian set stored under "ka". The check runs
        // after lowercasing and splitting, so "GE" and "ge-xx" also reach it.
        if (key == "ge")
            key = "ka";
        // A known key returns the same shared instance from the table on every call. Sharing it is
        // harmless because the record is immutable, and with-expressions make copies. Any other
        // key, including "en" or an empty string, gets a fresh instance built from the English
        // defaults.
        return Locales.TryGetValue(key, out PosWorkPrefsStrings strings) ? strings : new PosWorkPrefsStrings();
    }
}
