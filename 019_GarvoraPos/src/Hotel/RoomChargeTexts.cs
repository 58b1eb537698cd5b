/*
 * Supplies the localized strings of the guest room-account flow and picks one string set for a UI
 * locale. Each language's set is a record instance whose unset properties keep the English
 * initializer values. As a result, a language that overrides only the toast and load-error strings
 * still shows English rejection and access-denied text. ForLocale reduces a locale tag to its
 * lowercase language part, folds three legacy codes, and looks the result up in a static table; a
 * miss yields the English set. Fill replaces every ordinal occurrence of a named {slot}, such as
 * the {reason} slot in Rejected, whose value is a reason string like RejectNoPost.
 */
namespace Garvora.Pos.Hotel;

/// <summary>The strings of the "post to a guest's room account" flow: picking a hotel stay and adding the order to its
/// account. Locale keys are two-letter language codes; an unknown language falls back to English (the defaults).</summary>
public sealed record RoomChargeTexts
{
    /// <summary>The toast confirming the order was added to the picked stay's account.</summary>
    public string FolioSentToTab { get; init; } = "Added to the tab";

    /// <summary>The tabs list could not be loaded.</summary>
    public string FolioLoadError { get; init; } = "Failed to load tabs. Check the connection.";

    /// <summary>The rejection toast; <c>{reason}</c> = the reason, filled via <see cref="Fill"/>.</summary>
    public string Rejected { get; init; } = "Operation rejected: {reason}";

    /// <summary>The reason shown when the front desk set "no charges" on the room account.</summary>
    public string RejectNoPost { get; init; }
        = "the room account is set to “no charges” by the front desk — the order was not added to it; take payment another way";

    /// <summary>The reason shown when the order would exceed the account's charge limit.</summary>
    public string RejectChargeLimit { get; init; }
        = "the order would exceed the room account’s charge limit — it was not added; take payment another way or ask the front desk to raise the limit";

    /// <summary>The role has no access to guest accounts.</summary>
    public string ListDenied { get; init; }
        = "No access to guest bills for this role — the owner grants it in the role settings.";

    /// <summary>Fills one slot: <c>"…{name}…"</c> × value.</summary>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);

    // ———— English (the fallback) ————
    static readonly RoomChargeTexts En = new();

    /// <summary>
    /// Keys are compared ordinally, so the lookup is case-sensitive. Every key here is a lowercase
    /// two-letter code, which is why ForLocale lowercases the tag before the lookup. Each new()
    /// starts from the English defaults and changes only the properties listed in its initializer,
    /// so entries listing just two strings are only partly translated. The "en" key holds the same
    /// En instance that serves as the fallback. All instances are built once with the type and
    /// handed out shared; their init-only properties cannot be reassigned afterwards, so a caller
    /// that needs changed text must make a copy with a with-expression.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, RoomChargeTexts> ByLocale
        = new(System.StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ar" ]= new() { FolioSentToTab= "تمت الإضافة إلى علامة التبويب", FolioLoadError= "فشل في تحميل علامات التبويب. تحقق من الاتصال.", },
            ["az"] = new() { FolioSentToTab= "Taba əlavə edildi", FolioLoadError= "Tabları yükləmək alınmadı. Bağlantını yoxlayın.", },
            ["bg"] = new() { FolioSentToTab= "Добавено към таба", FolioLoadError= "Неуспешно зареждане на табовете. Проверете връзката.", },
            ["bn"] = new() { FolioSentToTab= "ট্যাবে যোগ করা হয়েছে", FolioLoadError= "ট্যাব লোড করতে ব্যর্থ। সংযোগ পরীক্ষা করুন।", },
            ["cs"] = new() { FolioSentToTab= "Přidáno na záložku", FolioLoadError= "Nepodařilo se načíst záložky. Zkontrolujte připojení.", },
            ["da"] = new() { FolioSentToTab= "Tilføjet til fanen", FolioLoadError= "Kunne ikke indlæse faner. Tjek forbindelsen.", },
            ["de"] = new() { FolioSentToTab= "Zum Tab hinzugefügt", FolioLoadError= "Fehler beim Laden der Tabs. Verbindung überprüfen.", },
            ["el"] = new() { FolioSentToTab= "Προστέθηκε στην καρτέλα", FolioLoadError= "Αποτυχία φόρτωσης καρτελών. Ελέγξτε τη σύνδεση.",
                Rejected= "Η ενέργεια απορρίφθηκε: {reason}", RejectNoPost= "η υποδοχή έχει ορίσει τον λογαριασμό δωματίου «χωρίς χρεώσεις» — η παραγγελία δεν προστέθηκε· εισπράξτε με άλλο τρόπο",
                RejectChargeLimit= "η παραγγελία θα ξεπερνούσε το όριο χρεώσεων του λογαριασμού δωματίου — δεν προστέθηκε· εισπράξτε με άλλο τρόπο ή ζητήστε από την υποδοχή να αυξήσει το όριο",
                ListDenied= "Αυτός ο ρόλος δεν έχει πρόσβαση στους λογαριασμούς επισκεπτών — την παραχωρεί ο ιδιοκτήτης στις ρυθμίσεις ρόλου.", },
            ["es"] = new() { FolioSentToTab= "Agregado a la pestaña", FolioLoadError= "Error al cargar pestañas. Verifique la conexión.",
                Rejected= "Operación rechazada: {reason}", RejectNoPost= "recepción marcó la cuenta de la habitación como «sin cargos» — el pedido no se agregó; cobra por otro medio",
                RejectChargeLimit= "el pedido superaría el límite de cargos de la habitación — no se agregó; cobra por otro medio o pide a recepción que aumente el límite",
                ListDenied= "Este rol no tiene acceso a las cuentas de huéspedes — el propietario lo otorga en la configuración del rol.", },
            ["fa"] = new() { FolioSentToTab= "به برگه اضافه شد", FolioLoadError= "بارگذاری برگه\u200Cها ناموفق بود. اتصال را بررسی کنید.", },
            ["fi"] = new() { FolioSentToTab= "Lisätty välilehdelle", FolioLoadError= "Välilehtien lataus epäonnistui. Tarkista yhteys.", },
            ["fr"] = new() { FolioSentToTab= "Ajouté à l'onglet", FolioLoadError= "Échec du chargement des onglets. Vérifiez la connexion.", },
            ["he"] = new() { FolioSentToTab= "נוסף ללשונית", FolioLoadError= "נכשל בטעינת לשוניות. בדוק את החיבור.", },
            ["hi"] = new() { FolioSentToTab= "टैब में जोड़ा गया", FolioLoadError= "टैब लोड करने में विफल। कनेक्शन जांचें।", },
            ["hr"] = new() { FolioSentToTab= "Dodano na karticu", FolioLoadError= "Neuspjelo učitavanje kartica. Provjerite vezu.", },
            ["hu"] = new() { FolioSentToTab= "Hozzáadva a fülhöz", FolioLoadError= "Nem sikerült betölteni a füleket. Ellenőrizze a kapcsolatot.", },
            ["hy"] = new() { FolioSentToTab= "Ավելացվել է ներդիրին", FolioLoadError= "Չհաջողվեց բեռնել ներդիրները։ Ստուգեք կապը։", },
            ["id"] = new() { FolioSentToTab= "Ditambahkan ke tab", FolioLoadError= "Gagal memuat tab. Periksa koneksi.", },
            ["it"] = new() { FolioSentToTab= "Aggiunto alla scheda", FolioLoadError= "Impossibile caricare le schede. Controlla la connessione.", },
            ["ja"] = new() { FolioSentToTab= "タブに追加されました", FolioLoadError= "タブの読み込みに失敗しました。接続を確認してください。", },
            ["ka"] = new() { FolioSentToTab= "დაემატა ანგარიშს", FolioLoadError= "ანგარიშების ჩატვირთვა ვერ მოხერხდა. შეამოწმეთ კავშირი.",
                Rejected= "ოპერაცია უარყოფილია: {reason}", RejectNoPost= "ოთახის ანგარიშზე რეცეფციამ დააყენა „დარიცხვის გარეშე“ — შეკვეთა არ დაემატა; მიიღეთ გადახდა სხვა გზით",
                RejectChargeLimit= "შეკვეთა გადააჭარბებდა ოთახის ანგარიშის დარიცხვის ლიმიტს — არ დაემატა; მიიღეთ გადახდა სხვა გზით ან სთხოვეთ რეცეფციას ლიმიტის გაზრდა",
                ListDenied= "ამ თანამდებობას სტუმრების ანგარიშებზე წვდომა არ აქვს — მას მფლობელი თანამდებობის პარამეტრებში აძლევს.", },
            ["kk"] = new() { FolioSentToTab= "Қойындыға қосылды", FolioLoadError= "Қойындыларды жүктеу сәтсіз аяқталды. Байланысты тексеріңіз.", },
            ["ko"] = new() { FolioSentToTab= "탭에 추가됨", FolioLoadError= "탭을 불러오지 못했습니다. 연결을 확인하세요.", },
            ["lt"] = new() { FolioSentToTab= "Pridėta prie skirtuko", FolioLoadError= "Nepavyko įkelti skirtukų. Patikrinkite ryšį.", },
            ["mk"] = new() { FolioSentToTab= "Додадено на табот", FolioLoadError= "Неуспешно вчитување на табовите. Проверете ја врската.", },
            ["ms"] = new() { FolioSentToTab= "Ditambah ke tab", FolioLoadError= "Gagal memuatkan tab. Semak sambungan.", },
            ["mt"] = new() { FolioSentToTab= "Miżjud mat-tab", FolioLoadError= "Ma setgħux jitgħabbew it-tabs. Iċċekkja l-konnessjoni.", },
            ["nl"] = new() { FolioSentToTab= "Toegevoegd aan het tabblad", FolioLoadError= "Kon tabbladen niet laden. Controleer de verbinding.", },
            ["no"] = new() { FolioSentToTab= "Lagt til på fanen", FolioLoadError= "Kunne ikke laste faner. Sjekk tilkoblingen.", },
            ["pl"] = new() { FolioSentToTab= "Dodano do zakładki", FolioLoadError= "Nie udało się załadować zakładek. Sprawdź połączenie.", },
            ["pt"] = new() { FolioSentToTab= "Adicionado à aba", FolioLoadError= "Falha ao carregar abas. Verifique a conexão.",
                Rejected= "Operação recusada: {reason}", RejectNoPost= "a recepção definiu a conta do quarto como «sem lançamentos» — o pedido não foi adicionado; receba o pagamento de outra forma",
                RejectChargeLimit= "o pedido ultrapassaria o limite de lançamentos da conta do quarto — não foi adicionado; receba de outra forma ou peça à recepção para aumentar o limite",
                ListDenied= "Esta função não tem acesso às contas dos hóspedes — o proprietário concede o acesso nas configurações da função.", },
            ["ro"] = new() { FolioSentToTab= "Adăugat la tab", FolioLoadError= "Nu s-au putut încărca tab-urile. Verificați conexiunea.", },
            ["ru"] = new() { FolioSentToTab= "Добавлено на счёт", FolioLoadError= "Не удалось загрузить счета. Проверьте связь.",
                Rejected= "Операция отклонена: {reason}", RejectNoPost= "у счёта номера стоит «без начислений» (решение стойки) — заказ на него не лёг; возьмите оплату другим способом",
                RejectChargeLimit= "заказ превысил бы лимит начислений счёта номера — он не лёг; возьмите оплату другим способом или попросите стойку поднять лимит",
                ListDenied= "У должности нет доступа к счетам гостей — его даёт владелец в настройках должности.", },
            ["sq"] = new() { FolioSentToTab= "Shtuar në skedë", FolioLoadError= "Dështoi ngarkimi i skedave. Kontrolloni lidhjen.", },
            ["sr"] = new() { FolioSentToTab= "Dodato na karticu", FolioLoadError= "Neuspešno učitavanje kartica. Proverite vezu.", },
            ["sv"] = new() { FolioSentToTab= "Tillagd på fliken", FolioLoadError= "Kunde inte ladda flikar. Kontrollera anslutningen.", },
            ["th"] = new() { FolioSentToTab= "เพิ่มในแท็บแล้ว", FolioLoadError= "ไม่สามารถโหลดแท็บได้ ตรวจสอบการเชื่อมต่อ", },
            ["tr"] = new() { FolioSentToTab= "Sekmeye eklendi", FolioLoadError= "Sekmeler yüklenemedi. Bağlantıyı kontrol edin.",
                Rejected= "İşlem reddedildi: {reason}", RejectNoPost= "oda hesabı resepsiyon tarafından «masraf yazılmaz» olarak ayarlandı — sipariş eklenmedi; ödemeyi başka yolla alın",
                RejectChargeLimit= "sipariş oda hesabının masraf limitini aşacaktı — eklenmedi; ödemeyi başka yolla alın veya resepsiyondan limiti artırmasını isteyin",
                ListDenied= "Bu görevin misafir hesaplarına erişimi yok — erişimi işletme sahibi görev ayarlarından verir.", },
            ["uk"] = new() { FolioSentToTab= "Додано до вкладки", FolioLoadError= "Не вдалося завантажити вкладки. Перевірте з'єднання.", },
            ["ur"] = new() { FolioSentToTab= "ٹیب میں شامل کر دیا گیا", FolioLoadError= "ٹیبز لوڈ کرنے میں ناکام۔ کنکشن چیک کریں۔", },
            ["uz"] = new() { FolioSentToTab= "Hisobga qoʻshildi", FolioLoadError= "Hisoblarni yuklab boʻlmadi. Ulanishni tekshiring.", },
            ["vi"] = new() { FolioSentToTab= "Đã thêm vào tab", FolioLoadError= "Không tải được các tab. Kiểm tra kết nối.", },
            ["zh"] = new() { FolioSentToTab= "已添加到标签", FolioLoadError= "加载标签失败。检查连接。", },
        };

    /// <summary>The strings for <paramref name="locale"/> (e.g. <c>"fr-FR"</c>), looked up by its two-letter language
    /// (legacy codes nb/iw/in mapped to no/he/id); English otherwise.</summary>
    public static RoomChargeTexts ForLocale(string? locale)
    {
        // Null becomes an empty string, and surrounding whitespace is removed. The tag is then
        // lowercased with invariant casing, so the result does not depend on the current culture's
        // case rules. Finally it is split on both hyphen and underscore, so "fr-FR" and "fr_FR"
        // reduce alike. Split always returns at least one element, so index 0 exists even for
        // empty input. Examples: " fr-FR " becomes "fr-fr" and then "fr"; "zh_Hant_TW" gives "zh";
        // "PT-br" gives "pt"; null, "" or "   " give "", which matches no key in the table.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Folds the older ISO 639 codes onto the keys the table uses: "nb-NO" reduces to "nb" and
        // maps to "no", "iw" maps to "he", and "in" maps to "id". Every other tag passes through
        // unchanged. This includes three-letter codes and region-only input, which then miss the
        // table and fall back to English. The checks are exact string matches on the
        // already-lowercased language part, so "NB" also maps.
        var key = tag is "nb" ? "no" : tag is "iw" ? "he" : tag is "in" ? "id" : tag;
        // A successful lookup returns the shared instance for that language. Any miss returns the
        // English instance, including an empty tag, an unlisted language such as "xx", or an
        // unmapped legacy code, so the method never returns null. Because English is also the "en"
        // entry, a caller cannot tell from the result whether its locale was recognized. For
        // example, "xx-YY" reduces to "xx", misses, and shows English text everywhere.
        return ByLocale.TryGetValue(key, out var texts) ? texts : En;
    }
}
