/*
 * Picks the wording for the manager-call action in the user's language, holding one immutable
 * record per language with seven strings each. A private static table maps lowercase language
 * codes to prebuilt records. ForLocale reduces a locale string to its language part, folds a few
 * legacy codes onto current ones, and looks the result up, returning the English record when
 * nothing matches. Property initializers carry the English text, so a record built without some
 * property still shows English for it. Some strings hold brace placeholders that callers
 * substitute with Fill after choosing a record.
 */
using System.Collections.Generic;

namespace Garvora.Pos.ManagerAssist;

/// <summary>
/// The manager-call actions' own text. English is the fallback: a locale without a set of its
/// own gets the English set, and any text a set leaves out keeps its English default.
/// </summary>
public sealed record ManagerAssistTexts
{
    /// <summary>
    /// Built with no initializers, so all seven properties take their English defaults. It must
    /// stay declared above ByLocale: static field initializers run in textual order, and the "en"
    /// entry below reads En. If the two were swapped, that entry would hold null, and
    /// ForLocale("en") would return null even though an unknown locale still gets a usable English
    /// record.
    /// </summary>
    static readonly ManagerAssistTexts En = new();

    /// <summary>
    /// Keys are lowercase language codes and the comparer is ordinal, so matching is exact and
    /// case-sensitive. Lookups work only because ForLocale lowercases its input first, and a key
    /// written as "PT" here would never be found. Every entry shown sets all seven properties; an
    /// entry that skipped one would fall back to that property's English default. The records are
    /// shared between all callers, but their properties are init-only, so nobody can alter them in
    /// place, and a with expression gives a changed copy instead. To add a language, add its code
    /// here; if devices report it under an older code, also add that code to the switch in
    /// ForLocale.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ManagerAssistTexts> ByLocale =
        new(System.StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ar"] = new() { Assist = "استدعاء المدير", Message = "🙋 مطلوب مدير عند الصندوق “{place}” — {name} يستدعي", Sent = "تم الاستدعاء: {n}", Nobody = "لا يوجد من يُستدعى: لا مالك ولا مدير في دردشة العمل", Failed = "لم يُرسل الاستدعاء — حاول مرة أخرى أو اتصل هاتفيًا", CooldownHint = "تم الاستدعاء قبل قليل", Offline = "لا يوجد اتصال — لا يمكن إرسال الاستدعاء" },
            ["az"] = new() { Assist = "Menecer çağır", Message = "🙋 “{place}” kassasında menecer lazımdır — {name} çağırır", Sent = "Çağırıldı: {n}", Nobody = "Çağırılacaq kimsə yoxdur: iş çatında sahib və ya menecer yoxdur", Failed = "Çağırış getmədi — yenidən cəhd edin və ya zəng edin", CooldownHint = "Bir az əvvəl çağırıldı", Offline = "Bağlantı yoxdur — çağırış göndərilə bilməz" },
            ["bg"] = new() { Assist = "Повикай управител", Message = "🙋 Нужен е управител на касата „{place}“ — вика {name}", Sent = "Повикани: {n}", Nobody = "Няма кого да се повика: в работния чат няма собственик или управител", Failed = "Повикването не тръгна — опитайте отново или се обадете", CooldownHint = "Току-що повикано", Offline = "Няма връзка — повикването не може да се изпрати" },
            ["bn"] = new() { Assist = "ম্যানেজারকে ডাকুন", Message = "🙋 “{place}” কাউন্টারে ম্যানেজার দরকার — {name} ডাকছেন", Sent = "ডাকা হয়েছে: {n}", Nobody = "ডাকার কেউ নেই: ওয়ার্ক চ্যাটে কোনো মালিক বা ম্যানেজার নেই", Failed = "ডাক যায়নি — আবার চেষ্টা করুন বা ফোন করুন", CooldownHint = "এইমাত্র ডাকা হয়েছে", Offline = "সংযোগ নেই — ডাক পাঠানো যাবে না" },
            ["cs"] = new() { Assist = "Zavolat vedoucího", Message = "🙋 U pokladny „{place}“ je potřeba vedoucí — volá {name}", Sent = "Zavoláno: {n}", Nobody = "Není koho zavolat: v pracovním chatu není majitel ani vedoucí", Failed = "Volání neodešlo — zkuste to znovu nebo zavolejte telefonem", CooldownHint = "Právě voláno", Offline = "Bez připojení — volání nelze odeslat" },
            ["da"] = new() { Assist = "Tilkald leder", Message = "🙋 Der er brug for en leder ved kassen “{place}” — {name} tilkalder", Sent = "Tilkaldt: {n}", Nobody = "Ingen at tilkalde: ingen ejer eller leder i arbejdschatten", Failed = "Opkaldet gik ikke igennem — prøv igen eller ring", CooldownHint = "Tilkaldte lige", Offline = "Ingen forbindelse — opkaldet kan ikke sendes" },
            ["de"] = new() { Assist = "Manager rufen", Message = "🙋 An der Kasse „{place}“ wird ein Manager gebraucht — {name} ruft", Sent = "Gerufen: {n}", Nobody = "Niemand zu rufen: kein Inhaber oder Manager im Team-Chat", Failed = "Der Ruf ist nicht rausgegangen — erneut versuchen oder anrufen", CooldownHint = "Gerade erst gerufen", Offline = "Keine Verbindung — der Ruf kann nicht gesendet werden" },
            ["el"] = new() { Assist = "Κλήση υπεύθυνου", Message = "🙋 Χρειάζεται υπεύθυνος στο ταμείο «{place}» — καλεί ο/η {name}", Sent = "Κλήθηκαν: {n}", Nobody = "Δεν υπάρχει κανείς για κλήση: δεν υπάρχει ιδιοκτήτης ή υπεύθυνος στη συνομιλία εργασίας", Failed = "Η κλήση δεν στάλθηκε — δοκιμάστε ξανά ή τηλεφωνήστε", CooldownHint = "Κλήθηκε μόλις τώρα", Offline = "Χωρίς σύνδεση — η κλήση δεν μπορεί να σταλεί" },
            ["es"] = new() { Assist = "Llamar a un gerente", Message = "🙋 Se necesita un gerente en la caja “{place}” — {name} está llamando", Sent = "Personas avisadas: {n}", Nobody = "No hay a quién llamar: no hay propietario ni gerente en el chat de trabajo", Failed = "No se pudo enviar el aviso — inténtalo de nuevo o llama por teléfono", CooldownHint = "Aviso enviado hace un momento", Offline = "Sin conexión — la llamada no puede salir" },
            ["fa"] = new() { Assist = "صدا زدن مدیر", Message = "🙋 در صندوق «{place}» به مدیر نیاز است — {name} صدا می\u200Cزند", Sent = "صدا زده شد: {n}", Nobody = "کسی برای صدا زدن نیست: در گفتگوی کاری مالک یا مدیری نیست", Failed = "درخواست ارسال نشد — دوباره تلاش کنید یا تماس بگیرید", CooldownHint = "همین حالا صدا زده شد", Offline = "اتصال برقرار نیست — درخواست ارسال نمی\u200Cشود" },
            ["fi"] = new() { Assist = "Kutsu esihenkilö", Message = "🙋 Kassalle ”{place}” tarvitaan esihenkilöä — {name} kutsuu", Sent = "Kutsuttu: {n}", Nobody = "Ketään ei voi kutsua: työchatissa ei ole omistajaa eikä esihenkilöä", Failed = "Kutsu ei lähtenyt — yritä uudelleen tai soita", CooldownHint = "Kutsuttiin juuri", Offline = "Ei yhteyttä — kutsua ei voi lähettää" },
            ["fr"] = new() { Assist = "Appeler un responsable", Message = "🙋 Un responsable est demandé à la caisse « {place} » — {name} appelle", Sent = "Appelés : {n}", Nobody = "Personne à appeler : aucun propriétaire ni responsable dans le chat d’équipe", Failed = "L’appel n’est pas parti — réessayez ou appelez par téléphone", CooldownHint = "Appel envoyé à l’instant", Offline = "Pas de connexion — l’appel ne peut pas partir" },
            ["he"] = new() { Assist = "קריאה למנהל", Message = "🙋 נדרש מנהל בקופה „{place}” — {name} קורא/ת", Sent = "נקראו: {n}", Nobody = "אין את מי לקרוא: אין בעלים או מנהל בצ׳אט העבודה", Failed = "הקריאה לא נשלחה — נסו שוב או התקשרו", CooldownHint = "נקרא זה עתה", Offline = "אין חיבור — אי אפשר לשלוח את הקריאה" },
            ["hi"] = new() { Assist = "मैनेजर को बुलाएँ", Message = "🙋 काउंटर “{place}” पर मैनेजर की ज़रूरत है — {name} बुला रहे हैं", Sent = "बुलाए गए: {n}", Nobody = "बुलाने के लिए कोई नहीं: वर्क चैट में कोई मालिक या मैनेजर नहीं है", Failed = "बुलावा नहीं गया — फिर से कोशिश करें या फ़ोन करें", CooldownHint = "अभी-अभी बुलाया गया", Offline = "कनेक्शन नहीं है — बुलावा नहीं भेजा जा सकता" },
            ["hr"] = new() { Assist = "Pozovi voditelja", Message = "🙋 Na blagajni „{place}” potreban je voditelj — zove {name}", Sent = "Pozvano: {n}", Nobody = "Nema koga pozvati: u radnom chatu nema vlasnika ni voditelja", Failed = "Poziv nije otišao — pokušajte ponovno ili nazovite", CooldownHint = "Upravo pozvano", Offline = "Nema veze — poziv se ne može poslati" },
            ["hu"] = new() { Assist = "Vezető hívása", Message = "🙋 Vezető kell a(z) „{place}” kasszához — {name} hív", Sent = "Hívva: {n}", Nobody = "Nincs kit hívni: a munkahelyi csevegőben nincs tulajdonos vagy vezető", Failed = "A hívás nem ment el — próbálja újra, vagy telefonáljon", CooldownHint = "Az imént hívták", Offline = "Nincs kapcsolat — a hívás nem küldhető el" },
            ["hy"] = new() { Assist = "Կանչել ադմինիստրատորին", Message = "🙋 «{place}» դրամարկղում ադմինիստրատոր է պետք — կանչում է {name}", Sent = "Կանչվել է՝ {n}", Nobody = "Կանչելու ոչ ոք չկա. աշխատանքային զրուցարանում սեփականատեր կամ մենեջեր չկա", Failed = "Կանչը չուղարկվեց — փորձեք կրկին կամ զանգահարեք", CooldownHint = "Հենց նոր կանչել են", Offline = "Կապ չկա — կանչը չի ուղարկվի" },
            ["id"] = new() { Assist = "Panggil manajer", Message = "🙋 Manajer dibutuhkan di kasir “{place}” — {name} memanggil", Sent = "Dipanggil: {n}", Nobody = "Tidak ada yang bisa dipanggil: tidak ada pemilik atau manajer di obrolan kerja", Failed = "Panggilan gagal terkirim — coba lagi atau telepon", CooldownHint = "Baru saja dipanggil", Offline = "Tidak ada koneksi — panggilan tidak bisa dikirim" },
            ["it"] = new() { Assist = "Chiama un responsabile", Message = "🙋 Serve un responsabile alla cassa “{place}” — chiama {name}", Sent = "Chiamati: {n}", Nobody = "Nessuno da chiamare: nessun titolare o responsabile nella chat di lavoro", Failed = "La chiamata non è partita — riprova o telefona", CooldownHint = "Chiamato poco fa", Offline = "Nessuna connessione — la chiamata non può partire" },
            ["ja"] = new() { Assist = "マネージャーを呼ぶ", Message = "🙋 レジ「{place}」でマネージャーが必要です — {name} が呼んでいます", Sent = "呼び出し: {n} 人", Nobody = "呼べる人がいません：ワークチャットにオーナーもマネージャーもいません", Failed = "呼び出しを送れませんでした — もう一度試すか電話してください", CooldownHint = "たった今呼びました", Offline = "接続がありません — 呼び出しを送れません" },
            ["ka"] = new() { Assist = "ადმინისტრატორის გამოძახება", Message = "🙋 სალაროსთან „{place}“ საჭიროა ადმინისტრატორი — იძახებს {name}", Sent = "გამოძახებულია: {n}", Nobody = "გამოსაძახებელი არავინაა: სამუშაო ჩატში არ არის მფლობელი ან მენეჯერი", Failed = "გამოძახება ვერ გაიგზავნა — სცადეთ ხელახლა ან დარეკეთ", CooldownHint = "ახლახან გამოიძახეს", Offline = "კავშირი არ არის — გამოძახება ვერ გაიგზავნება" },
            ["kk"] = new() { Assist = "Әкімшіні шақыру", Message = "🙋 «{place}» кассасына әкімші керек — {name} шақырып тұр", Sent = "Шақырылды: {n}", Nobody = "Шақыратын ешкім жоқ: жұмыс чатында иесі де, менеджер де жоқ", Failed = "Шақыру жіберілмеді — қайталап көріңіз немесе қоңырау шалыңыз", CooldownHint = "Жаңа ғана шақырылды", Offline = "Байланыс жоқ — шақыру жіберілмейді" },
            ["ko"] = new() { Assist = "매니저 호출", Message = "🙋 계산대 “{place}”에 매니저가 필요합니다 — {name} 님이 호출합니다", Sent = "호출함: {n}", Nobody = "호출할 사람이 없습니다: 업무 채팅에 소유자나 매니저가 없습니다", Failed = "호출이 전송되지 않았습니다 — 다시 시도하거나 전화하세요", CooldownHint = "방금 호출했습니다", Offline = "연결 없음 — 호출을 보낼 수 없습니다" },
            ["lt"] = new() { Assist = "Iškviesti vadovą", Message = "🙋 Prie kasos „{place}“ reikia vadovo — kviečia {name}", Sent = "Iškviesta: {n}", Nobody = "Nėra ką kviesti: darbo pokalbyje nėra savininko ar vadovo", Failed = "Kvietimas neišsiųstas — bandykite dar kartą arba paskambinkite", CooldownHint = "Ką tik kviesta", Offline = "Nėra ryšio — kvietimo išsiųsti negalima" },
            ["mk"] = new() { Assist = "Повикај менаџер", Message = "🙋 Потребен е менаџер на касата „{place}“ — повикува {name}", Sent = "Повикани: {n}", Nobody = "Нема кого да се повика: во работниот разговор нема сопственик ни менаџер", Failed = "Повикот не замина — обидете се повторно или телефонирајте", CooldownHint = "Штотуку повикано", Offline = "Нема врска — повикот не може да се испрати" },
            ["ms"] = new() { Assist = "Panggil pengurus", Message = "🙋 Pengurus diperlukan di kaunter “{place}” — {name} memanggil", Sent = "Dipanggil: {n}", Nobody = "Tiada sesiapa untuk dipanggil: tiada pemilik atau pengurus dalam sembang kerja", Failed = "Panggilan tidak dihantar — cuba lagi atau telefon", CooldownHint = "Baru sahaja dipanggil", Offline = "Tiada sambungan — panggilan tidak dapat dihantar" },
            ["mt"] = new() { Assist = "Ċempel lill-maniġer", Message = "🙋 Hemm bżonn maniġer fil-kaxxa “{place}” — qed iċempel {name}", Sent = "Ċempilt lil: {n}", Nobody = "M’hemm lil ħadd x’tiċempel: l-ebda sid jew maniġer fiċ-chat tax-xogħol", Failed = "Is-sejħa ma telqitx — erġa’ pprova jew ċempel bit-telefon", CooldownHint = "Għadu kif ċempel", Offline = "M’hemmx konnessjoni — is-sejħa ma tistax tintbagħat" },
            ["nl"] = new() { Assist = "Manager roepen", Message = "🙋 Er is een manager nodig bij kassa “{place}” — {name} roept", Sent = "Geroepen: {n}", Nobody = "Niemand om te roepen: geen eigenaar of manager in de werkchat", Failed = "De oproep is niet verstuurd — probeer opnieuw of bel", CooldownHint = "Zojuist geroepen", Offline = "Geen verbinding — de oproep kan niet worden verstuurd" },
            ["no"] = new() { Assist = "Tilkall leder", Message = "🙋 Det trengs en leder ved kassen «{place}» — {name} tilkaller", Sent = "Tilkalt: {n}", Nobody = "Ingen å tilkalle: ingen eier eller leder i arbeidschatten", Failed = "Tilkallingen gikk ikke — prøv igjen eller ring", CooldownHint = "Tilkalte nettopp", Offline = "Ingen tilkobling — tilkallingen kan ikke sendes" },
            ["pl"] = new() { Assist = "Wezwij kierownika", Message = "🙋 Potrzebny kierownik przy kasie „{place}” — wzywa {name}", Sent = "Wezwano: {n}", Nobody = "Nie ma kogo wezwać: w czacie zespołu nie ma właściciela ani kierownika", Failed = "Wezwanie nie poszło — spróbuj ponownie lub zadzwoń", CooldownHint = "Dopiero co wezwano", Offline = "Brak połączenia — wezwanie nie zostanie wysłane" },
            ["pt"] = new() { Assist = "Chamar um gerente", Message = "🙋 É necessário um gerente no caixa “{place}” — {name} está chamando", Sent = "Pessoas chamadas: {n}", Nobody = "Ninguém para chamar: não há proprietário nem gerente no chat de trabalho", Failed = "O chamado não foi enviado — tente novamente ou ligue por telefone", CooldownHint = "Chamado enviado há pouco", Offline = "Sem conexão — o chamado não pode ser enviado" },
            ["ro"] = new() { Assist = "Cheamă un manager", Message = "🙋 E nevoie de un manager la casa „{place}” — cheamă {name}", Sent = "Chemați: {n}", Nobody = "Nu are cine fi chemat: niciun proprietar sau manager în chatul de lucru", Failed = "Apelul nu a plecat — încercați din nou sau sunați", CooldownHint = "Chemat adineauri", Offline = "Fără conexiune — apelul nu poate fi trimis" },
            ["ru"] = new() { Assist = "Позвать администратора", Message = "🙋 Нужен администратор на кассе «{place}» — зовёт {name}", Sent = "Позвали: {n}", Nobody = "Звать некого: в рабочем чате нет владельца и менеджеров", Failed = "Зов не ушёл — попробуйте ещё раз или позвоните", CooldownHint = "Только что звали", Offline = "Нет связи — зов не уйдёт" },
            ["sq"] = new() { Assist = "Thirr menaxherin", Message = "🙋 Nevojitet menaxher në arkën “{place}” — thërret {name}", Sent = "U thirrën: {n}", Nobody = "Nuk ka kë të thirret: nuk ka pronar apo menaxher në bisedën e punës", Failed = "Thirrja nuk shkoi — provo sërish ose telefono", CooldownHint = "U thirr pak më parë", Offline = "Nuk ka lidhje — thirrja nuk mund të dërgohet" },
            ["sr"] = new() { Assist = "Позови менаџера", Message = "🙋 На каси „{place}” потребан је менаџер — зове {name}", Sent = "Позвано: {n}", Nobody = "Нема кога позвати: у радном чату нема власника ни менаџера", Failed = "Позив није отишао — покушајте поново или назовите", CooldownHint = "Управо позвано", Offline = "Нема везе — позив не може да се пошаље" },
            ["sv"] = new() { Assist = "Kalla på chef", Message = "🙋 En chef behövs vid kassan ”{place}” — {name} kallar", Sent = "Kallade: {n}", Nobody = "Ingen att kalla på: ingen ägare eller chef i arbetschatten", Failed = "Anropet gick inte iväg — försök igen eller ring", CooldownHint = "Kallade nyss", Offline = "Ingen anslutning — anropet kan inte skickas" },
            ["th"] = new() { Assist = "เรียกผู้จัดการ", Message = "🙋 ต้องการผู้จัดการที่เคาน์เตอร์ “{place}” — {name} กำลังเรียก", Sent = "เรียกแล้ว: {n}", Nobody = "ไม่มีใครให้เรียก: ไม่มีเจ้าของหรือผู้จัดการในแชตงาน", Failed = "ส่งการเรียกไม่สำเร็จ — ลองอีกครั้งหรือโทร", CooldownHint = "เพิ่งเรียกไป", Offline = "ไม่มีการเชื่อมต่อ — ส่งการเรียกไม่ได้" },
            ["tr"] = new() { Assist = "Yönetici çağır", Message = "🙋 “{place}” kasasında yönetici gerekiyor — {name} çağırıyor", Sent = "Çağrılan: {n}", Nobody = "Çağrılacak kimse yok: iş sohbetinde sahip veya yönetici yok", Failed = "Çağrı gitmedi — tekrar deneyin ya da telefonla arayın", CooldownHint = "Az önce çağrıldı", Offline = "Bağlantı yok — çağrı gönderilemez" },
            ["uk"] = new() { Assist = "Покликати адміністратора", Message = "🙋 Потрібен адміністратор на касі «{place}» — кличе {name}", Sent = "Покликали: {n}", Nobody = "Нікого кликати: у робочому чаті немає власника й менеджерів", Failed = "Виклик не пішов — спробуйте ще раз або зателефонуйте", CooldownHint = "Щойно кликали", Offline = "Немає зв’язку — виклик не піде" },
            ["ur"] = new() { Assist = "مینیجر کو بلائیں", Message = "🙋 کاؤنٹر “{place}” پر مینیجر کی ضرورت ہے — {name} بلا رہے ہیں", Sent = "بلائے گئے: {n}", Nobody = "بلانے کے لیے کوئی نہیں: ورک چیٹ میں کوئی مالک یا مینیجر نہیں", Failed = "بلاوا نہیں گیا — دوبارہ کوشش کریں یا فون کریں", CooldownHint = "ابھی ابھی بلایا گیا", Offline = "کنکشن نہیں — بلاوا نہیں بھیجا جا سکتا" },
            ["uz"] = new() { Assist = "Menejerni chaqirish", Message = "🙋 “{place}” kassasida menejer kerak — {name} chaqiryapti", Sent = "Chaqirildi: {n}", Nobody = "Chaqiradigan hech kim yo‘q: ish chatida egasi yoki menejer yo‘q", Failed = "Chaqiruv ketmadi — qayta urinib ko‘ring yoki qo‘ng‘iroq qiling", CooldownHint = "Hozirgina chaqirildi", Offline = "Aloqa yo‘q — chaqiruv yuborilmaydi" },
            ["vi"] = new() { Assist = "Gọi quản lý", Message = "🙋 Cần quản lý tại quầy “{place}” — {name} đang gọi", Sent = "Đã gọi: {n}", Nobody = "Không có ai để gọi: không có chủ hoặc quản lý trong chat công việc", Failed = "Lời gọi chưa gửi được — thử lại hoặc gọi điện", CooldownHint = "Vừa mới gọi", Offline = "Không có kết nối — không gửi được lời gọi" },
            ["zh"] = new() { Assist = "呼叫经理", Message = "🙋 收银台“{place}”需要经理 — {name} 正在呼叫", Sent = "已呼叫：{n}", Nobody = "无人可呼叫：工作聊天中没有店主或经理", Failed = "呼叫未发出 — 请重试或打电话", CooldownHint = "刚刚呼叫过", Offline = "无网络连接 — 无法发出呼叫" }
        };

    /// <summary>
    /// The label of the action itself. It has no placeholders, so it is used as it stands.
    /// </summary>
    public string Assist { get; init; } = "Call a manager";
    /// <summary>
    /// A template with two placeholders, {place} and {name}. Fill replaces every occurrence by
    /// exact ordinal match, so the braces and spelling must be identical in every translation, and
    /// a placeholder that is never filled stays in the text literally. For example,
    /// Fill(Fill(Message, "place", "Front"), "name", "Sam") gives "🙋 A manager is needed at the
    /// register “Front” — Sam is calling". Translations put the two placeholders in different
    /// orders, so callers must fill them by name and not by position.
    /// </summary>
    public string Message { get; init; } = "🙋 A manager is needed at the register “{place}” — {name} is calling";
    /// <summary>
    /// Holds one placeholder, {n}. Fill takes a string, so the caller formats the number itself:
    /// Fill(Sent, "n", "3") gives "Called: 3". Some translations put words after the placeholder,
    /// so callers should not append anything after the filled value.
    /// </summary>
    public string Sent { get; init; } = "Called: {n}";
    /// <summary>
    /// Plain text with no placeholders. It covers the case where the work chat has no owner or
    /// manager to call. Adding a placeholder here would require every caller that shows this text
    /// to start calling Fill on it.
    /// </summary>
    public string Nobody { get; init; } = "Nobody to call: no owner or manager in the work chat";
    /// <summary>
    /// Plain text with no placeholders, for a call that was attempted but did not go out. Each
    /// translation also points the user to a phone call as an alternative.
    /// </summary>
    public string Failed { get; init; } = "The call did not go through — try again or call by phone";
    /// <summary>
    /// Plain text with no placeholders. The English default and every translation give no time
    /// span, so the length of the cooldown is set wherever this hint is used, not here.
    /// </summary>
    public string CooldownHint { get; init; } = "Called a moment ago";
    /// <summary>
    /// Plain text with no placeholders, for when no connection is available to send the call. It is
    /// separate from Failed, which covers a send attempt that went wrong.
    /// </summary>
    public string Offline { get; init; } = "No connection — the call cannot go out";

    /// <summary>The set for a locale, falling back to English one key at a time.</summary>
    /// <remarks>
    /// Matched on the language part alone, so <c>fr-CA</c> and <c>ar-EG</c> are still French
    /// and Arabic; the older codes <c>nb</c>, <c>iw</c> and <c>in</c> map to the sets' own.
    /// </remarks>
    public static ManagerAssistTexts ForLocale(string locale)
    {
        // Normalizes the input to a bare language code. A null locale becomes an empty string, so
        // the steps that follow never see null. Trim and ToLowerInvariant make " FR-ca " into
        // "fr-ca" regardless of the device culture; a culture-sensitive ToLower would turn "IN"
        // into a dotless-i form under Turkish rules, and the lookup would then miss. Splitting on
        // both '-' and '_' handles "pt-BR" and "zh_Hant_TW" alike, giving "pt" and "zh". Split
        // always returns at least one element, so [0] exists even for "", which stays "".
        var c = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Folds three legacy codes onto the keys the table uses: "nb" becomes "no", "iw" becomes
        // "he", and "in" becomes "id". It runs after normalization, so "NB_no" first becomes "nb"
        // and then "no". No other code is remapped, so a code such as "nn" finds no entry and
        // falls through to English.
        c = c switch { "nb" => "no", "iw" => "he", "in" => "id", _ => c };
        // A failed lookup returns the English record. An empty, null or unknown locale such as
        // "xx-YY" therefore gets English text and not null. Regional variants share one record, so
        // "zh-TW" and "zh-CN" both get the single "zh" entry. The same instance is returned on
        // every call for a given language, and nothing is allocated per call.
        return ByLocale.TryGetValue(c, out var set) ? set : En;
    }

    /// <summary>Replaces the <c>{name}</c> placeholder in <paramref name="s"/> with <paramref name="value"/>.</summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
}
