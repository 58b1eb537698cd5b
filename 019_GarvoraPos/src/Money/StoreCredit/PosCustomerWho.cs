/*
 * Turns a locale string and a business type id into a display word for the customer, with the
 * single public method Of as the only entry point. Of reads two static dictionaries that are built
 * once and never changed afterwards. Terms narrows the business types to eight terms: client,
 * customer, guest, patient, reader, recipient, student and visitor. Every language entry in Words
 * carries a word for each of those eight terms. Each lookup is an ordinal, case-sensitive key
 * match, so callers must pass ids and codes in the same form as the table keys, apart from the
 * locale normalization that Of performs.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Money.StoreCredit;

/// <summary>
/// The customer-facing noun for a Store-Credit context: the customer transacting
/// at the till.
///
/// It is picked in two steps:
///
/// * by business type, through the <see cref="Terms"/> table below, which yields a
///   language-neutral term ("client" when the business type is unknown);
/// * by the operator's language, through the <see cref="Words"/> matrix, which
///   renders that term. English is used when the language is not covered.
/// </summary>
public static class PosCustomerWho
{
    /// <summary>business_type → term. Keys are business type ids.</summary>
    static readonly Dictionary<string, string> Terms = new(System.StringComparer.Ordinal)
    {
        ["bar"] = "guest",
        ["beauty"] = "client",
        ["blog"] = "reader",
        ["booking_services"] = "client",
        ["cafe"] = "guest",
        ["canteen"] = "guest",
        ["chat"] = "client",
        ["clinic"] = "patient",
        ["corporate_site"] = "visitor",
        ["ecommerce"] = "customer",
        ["education"] = "student",
        ["fastfood"] = "guest",
        ["hotel"] = "guest",
        ["pickup_point"] = "recipient",
        ["professional_services"] = "client",
        ["restaurant"] = "guest",
        ["retail"] = "customer",
        ["widgets"] = "visitor",
    };

    /// <summary>
    /// The matrix described above, language code → term → word. Languages
    /// that are not listed fall back to English.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Words = new(System.StringComparer.Ordinal)
    {
        ["ar"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "عميل", ["customer"] = "عميل", ["guest"] = "ضيف", ["patient"] = "مريض",
            ["reader"] = "قارئ", ["recipient"] = "مستلم", ["student"] = "طالب", ["visitor"] = "زائر",
        },
        ["az"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Müştəri", ["customer"] = "Müştəri", ["guest"] = "Qonaq", ["patient"] = "Pasiyent",
            ["reader"] = "Oxucu", ["recipient"] = "Alıcı", ["student"] = "Şagird", ["visitor"] = "Ziyarətçi",
        },
        ["bg"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клиент", ["customer"] = "Клиент", ["guest"] = "Гост", ["patient"] = "Пациент",
            ["reader"] = "Читател", ["recipient"] = "Получател", ["student"] = "Ученик", ["visitor"] = "Посетител",
        },
        ["bn"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "ক্লায়েন্ট", ["customer"] = "গ্রাহক", ["guest"] = "অতিথি", ["patient"] = "রোগী",
            ["reader"] = "পাঠক", ["recipient"] = "প্রাপক", ["student"] = "শিক্ষার্থী", ["visitor"] = "দর্শনার্থী",
        },
        ["cs"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Zákazník", ["guest"] = "Host", ["patient"] = "Pacient",
            ["reader"] = "Čtenář", ["recipient"] = "Příjemce", ["student"] = "Žák", ["visitor"] = "Návštěvník",
        },
        ["da"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Kunde", ["guest"] = "Gæst", ["patient"] = "Patient",
            ["reader"] = "Læser", ["recipient"] = "Modtager", ["student"] = "Elev", ["visitor"] = "Besøgende",
        },
        ["de"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Kunde", ["guest"] = "Gast", ["patient"] = "Patient",
            ["reader"] = "Leser", ["recipient"] = "Empfänger", ["student"] = "Schüler", ["visitor"] = "Besucher",
        },
        ["el"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Πελάτης", ["customer"] = "Πελάτης", ["guest"] = "Επισκέπτης", ["patient"] = "Ασθενής",
            ["reader"] = "Αναγνώστης", ["recipient"] = "Παραλήπτης", ["student"] = "Μαθητής", ["visitor"] = "Επισκέπτης",
        },
        ["en"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Client", ["customer"] = "Customer", ["guest"] = "Guest", ["patient"] = "Patient",
            ["reader"] = "Reader", ["recipient"] = "Recipient", ["student"] = "Student", ["visitor"] = "Visitor",
        },
        ["es"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Cliente", ["customer"] = "Cliente", ["guest"] = "Huésped", ["patient"] = "Paciente",
            ["reader"] = "Lector", ["recipient"] = "Destinatario", ["student"] = "Alumno", ["visitor"] = "Visitante",
        },
        ["fa"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "مشتری", ["customer"] = "مشتری", ["guest"] = "مهمان", ["patient"] = "بیمار",
            ["reader"] = "خواننده", ["recipient"] = "گیرنده", ["student"] = "دانش\u200Cآموز", ["visitor"] = "بازدیدکننده",
        },
        ["fi"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Asiakas", ["customer"] = "Asiakas", ["guest"] = "Vieras", ["patient"] = "Potilas",
            ["reader"] = "Lukija", ["recipient"] = "Vastaanottaja", ["student"] = "Oppilas", ["visitor"] = "Vierailija",
        },
        ["fr"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Client", ["customer"] = "Client", ["guest"] = "Invité", ["patient"] = "Patient",
            ["reader"] = "Lecteur", ["recipient"] = "Destinataire", ["student"] = "Élève", ["visitor"] = "Visiteur",
        },
        ["he"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "לקוח", ["customer"] = "לקוח", ["guest"] = "אורח", ["patient"] = "מטופל",
            ["reader"] = "קורא", ["recipient"] = "נמען", ["student"] = "תלמיד", ["visitor"] = "מבקר",
        },
        ["hi"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "क्लाइंट", ["customer"] = "ग्राहक", ["guest"] = "अतिथि", ["patient"] = "रोगी",
            ["reader"] = "पाठक", ["recipient"] = "प्राप्तकर्ता", ["student"] = "विद्यार्थी", ["visitor"] = "आगंतुक",
        },
        ["hr"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klijent", ["customer"] = "Kupac", ["guest"] = "Gost", ["patient"] = "Pacijent",
            ["reader"] = "Čitatelj", ["recipient"] = "Primatelj", ["student"] = "Učenik", ["visitor"] = "Posjetitelj",
        },
        ["hu"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Ügyfél", ["customer"] = "Vásárló", ["guest"] = "Vendég", ["patient"] = "Páciens",
            ["reader"] = "Olvasó", ["recipient"] = "Címzett", ["student"] = "Tanuló", ["visitor"] = "Látogató",
        },
        ["hy"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Հաճախորդ", ["customer"] = "Գնորդ", ["guest"] = "Հյուր", ["patient"] = "Պացիենտ",
            ["reader"] = "Ընթերցող", ["recipient"] = "Ստացող", ["student"] = "Աշակերտ", ["visitor"] = "Այցելու",
        },
        ["id"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klien", ["customer"] = "Pelanggan", ["guest"] = "Tamu", ["patient"] = "Pasien",
            ["reader"] = "Pembaca", ["recipient"] = "Penerima", ["student"] = "Siswa", ["visitor"] = "Pengunjung",
        },
        ["it"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Cliente", ["customer"] = "Cliente", ["guest"] = "Ospite", ["patient"] = "Paziente",
            ["reader"] = "Lettore", ["recipient"] = "Destinatario", ["student"] = "Studente", ["visitor"] = "Visitatore",
        },
        ["ja"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "クライアント", ["customer"] = "顧客", ["guest"] = "ゲスト", ["patient"] = "患者",
            ["reader"] = "読者", ["recipient"] = "受取人", ["student"] = "生徒", ["visitor"] = "訪問者",
        },
        ["ka"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "კლიენტი", ["customer"] = "მყიდველი", ["guest"] = "სტუმარი", ["patient"] = "პაციენტი",
            ["reader"] = "მკითხველი", ["recipient"] = "მიმღები", ["student"] = "მოსწავლე", ["visitor"] = "ვიზიტორი",
        },
        ["kk"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клиент", ["customer"] = "Сатып алушы", ["guest"] = "Қонақ", ["patient"] = "Пациент",
            ["reader"] = "Оқырман", ["recipient"] = "Алушы", ["student"] = "Оқушы", ["visitor"] = "Келуші",
        },
        ["ko"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "클라이언트", ["customer"] = "고객", ["guest"] = "손님", ["patient"] = "환자",
            ["reader"] = "독자", ["recipient"] = "수령인", ["student"] = "학생", ["visitor"] = "방문자",
        },
        ["lt"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klientas", ["customer"] = "Pirkėjas", ["guest"] = "Svečias", ["patient"] = "Pacientas",
            ["reader"] = "Skaitytojas", ["recipient"] = "Gavėjas", ["student"] = "Mokinys", ["visitor"] = "Lankytojas",
        },
        ["mk"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клиент", ["customer"] = "Купувач", ["guest"] = "Гостин", ["patient"] = "Пациент",
            ["reader"] = "Читател", ["recipient"] = "Примач", ["student"] = "Ученик", ["visitor"] = "Посетител",
        },
        ["ms"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klien", ["customer"] = "Pelanggan", ["guest"] = "Tetamu", ["patient"] = "Pesakit",
            ["reader"] = "Pembaca", ["recipient"] = "Penerima", ["student"] = "Pelajar", ["visitor"] = "Pelawat",
        },
        ["mt"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klijent", ["customer"] = "Klijent", ["guest"] = "Mistieden", ["patient"] = "Pazjent",
            ["reader"] = "Qarrej", ["recipient"] = "Riċevitur", ["student"] = "Student", ["visitor"] = "Viżitatur",
        },
        ["nl"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Cliënt", ["customer"] = "Klant", ["guest"] = "Gast", ["patient"] = "Patiënt",
            ["reader"] = "Lezer", ["recipient"] = "Ontvanger", ["student"] = "Leerling", ["visitor"] = "Bezoeker",
        },
        ["no"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Kunde", ["guest"] = "Gjest", ["patient"] = "Pasient",
            ["reader"] = "Leser", ["recipient"] = "Mottaker", ["student"] = "Elev", ["visitor"] = "Besøkende",
        },
        ["pl"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Klient", ["guest"] = "Gość", ["patient"] = "Pacjent",
            ["reader"] = "Czytelnik", ["recipient"] = "Odbiorca", ["student"] = "Uczeń", ["visitor"] = "Odwiedzający",
        },
        ["pt"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Cliente", ["customer"] = "Cliente", ["guest"] = "Hóspede", ["patient"] = "Paciente",
            ["reader"] = "Leitor", ["recipient"] = "Destinatário", ["student"] = "Aluno", ["visitor"] = "Visitante",
        },
        ["ro"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Client", ["customer"] = "Client", ["guest"] = "Oaspete", ["patient"] = "Pacient",
            ["reader"] = "Cititor", ["recipient"] = "Destinatar", ["student"] = "Elev", ["visitor"] = "Vizitator",
        },
        ["ru"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клиент", ["customer"] = "Покупатель", ["guest"] = "Гость", ["patient"] = "Пациент",
            ["reader"] = "Читатель", ["recipient"] = "Получатель", ["student"] = "Ученик", ["visitor"] = "Посетитель",
        },
        ["sq"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Klient", ["guest"] = "Mysafir", ["patient"] = "Pacient",
            ["reader"] = "Lexues", ["recipient"] = "Marrës", ["student"] = "Nxënës", ["visitor"] = "Vizitor",
        },
        ["sr"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клијент", ["customer"] = "Купац", ["guest"] = "Гост", ["patient"] = "Пацијент",
            ["reader"] = "Читалац", ["recipient"] = "Прималац", ["student"] = "Ученик", ["visitor"] = "Посетилац",
        },
        ["sv"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Kund", ["guest"] = "Gäst", ["patient"] = "Patient",
            ["reader"] = "Läsare", ["recipient"] = "Mottagare", ["student"] = "Elev", ["visitor"] = "Besökare",
        },
        ["th"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "ลูกค้า", ["customer"] = "ลูกค้า", ["guest"] = "แขก", ["patient"] = "ผู้ป่วย",
            ["reader"] = "ผู้อ่าน", ["recipient"] = "ผู้รับ", ["student"] = "นักเรียน", ["visitor"] = "ผู้มาเยือน",
        },
        ["tr"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Müşteri", ["customer"] = "Müşteri", ["guest"] = "Misafir", ["patient"] = "Hasta",
            ["reader"] = "Okur", ["recipient"] = "Alıcı", ["student"] = "Öğrenci", ["visitor"] = "Ziyaretçi",
        },
        ["uk"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Клієнт", ["customer"] = "Покупець", ["guest"] = "Гість", ["patient"] = "Пацієнт",
            ["reader"] = "Читач", ["recipient"] = "Одержувач", ["student"] = "Учень", ["visitor"] = "Відвідувач",
        },
        ["ur"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "کلائنٹ", ["customer"] = "گاہک", ["guest"] = "مہمان", ["patient"] = "مریض",
            ["reader"] = "قاری", ["recipient"] = "وصول کنندہ", ["student"] = "طالب علم", ["visitor"] = "ملاقاتی",
        },
        ["uz"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Klient", ["customer"] = "Mijoz", ["guest"] = "Mehmon", ["patient"] = "Bemor",
            ["reader"] = "Kitobxon", ["recipient"] = "Qabul qiluvchi", ["student"] = "O‘quvchi", ["visitor"] = "Tashrif buyuruvchi",
        },
        ["vi"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "Khách hàng", ["customer"] = "Khách hàng", ["guest"] = "Khách", ["patient"] = "Bệnh nhân",
            ["reader"] = "Độc giả", ["recipient"] = "Người nhận", ["student"] = "Học sinh", ["visitor"] = "Khách tham quan",
        },
        ["zh"] = new(System.StringComparer.Ordinal)
        {
            ["client"] = "客户", ["customer"] = "顾客", ["guest"] = "客人", ["patient"] = "患者",
            ["reader"] = "读者", ["recipient"] = "收件人", ["student"] = "学生", ["visitor"] = "访客",
        },
    };

    /// <summary>
    /// The customer word for a context: <paramref name="businessType"/> picks the term
    /// through <see cref="Terms"/>, and the primary subtag of <paramref name="locale"/>
    /// picks the language through <see cref="Words"/>. English stands in for an
    /// unknown language, and "client" for a term the language lacks, so a word is
    /// always present.
    /// </summary>
    public static string Of(string locale, string businessType)
    {
        // Because the match is ordinal and exact, a null, empty, differently cased or unlisted id
        // falls back to the generic "client" term. For example, "clinic" gives "patient", while
        // "Clinic" and "florist" both give "client". Several business types share a term, such as
        // bar, cafe, hotel and restaurant all mapping to "guest". This means adding a business
        // type only needs a Terms entry whenever it reuses one of the eight existing terms.
        string term = businessType is not null && Terms.TryGetValue(businessType, out var t) ? t : "client";
        // Only the primary subtag is kept. A null locale becomes empty, and the value is then
        // trimmed, lowercased with invariant rules and cut at the first hyphen or underscore. For
        // example, " pt-BR " becomes "pt", "zh_Hant_TW" becomes "zh", and "NB-NO" becomes "nb",
        // which the switch then maps to "no". Lowercasing happens before the switch, so the legacy
        // codes iw and in are matched in any case. An empty or blank locale leaves an empty code,
        // which no Words key matches, so English is used.
        string language = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
        {
            "nb" => "no", // https://www.w3.org/International/articles/language-tags/
            "iw" => "he",
            "in" => "id",
            var code => code,
        };
        // When the code has no row in the matrix, the English words are used as a whole instead of
        // mixing languages. For example, "xx-YY" with "retail" yields "Customer". A listed
        // language picks its own row, so "pt-BR" with "hotel" yields "Hóspede", and "ru" with
        // "retail" yields "Покупатель". Adding a language means adding a row keyed by its
        // lowercase primary subtag.
        var words = Words.TryGetValue(language, out var found) ? found : Words["en"];
        if (words.TryGetValue(term, out var word))
            return word;
        // This runs only when the chosen language row has no entry for the term. The lookup then
        // tries that language's "client" word, and after that the English "client" word. The
        // indexer on the last step throws if the "en" row or its "client" entry is removed, so
        // both must stay in the matrix. With the rows as shown, each language defines all eight
        // terms, so the earlier lookup returns first.
        return words.TryGetValue("client", out var client) ? client : Words["en"]["client"];
    }
}
