/*
 * Builds the localized alert texts for a quick tile that no longer matches the menu: one for an
 * item that is gone, one for a menu change the cashier should check, and one for a change that
 * needs the tile saved again. Each record instance holds one language's templates plus the words
 * for each kind of drift, and the text methods fill the {name} and {what} slots by plain string
 * replacement. ForLocale picks an instance from the static table by normalized locale, trying the
 * full tag and then its language part. If neither matches, it falls back to a record built from
 * the constructor defaults.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Catalog;

/// <summary>The alert shown when a tile no longer fits the menu. The changed parts are
/// named from this list — never a run of ids.</summary>
public sealed record PosQuickTileTexts(
    string Gone = "“{name}” is no longer on the menu",
    string Drift = "The menu changed ({what}) — check the options",
    string DriftVariant = "variant",
    string DriftAddon = "add-on",
    string DriftModifier = "options",
    string DriftCombo = "combo choice",
    string DriftSku = "size / colour",
    string Cannot = "“{name}” changed in the menu ({what}) — save the tile again on the web register")
{
    /// <summary>
    /// Turns a sequence of drift kinds into the comma-joined words of this record's language,
    /// keeping the input's order and repeating duplicates, since nothing here sorts or
    /// de-duplicates. Variant, Addon, Modifier and Combo each get their own word, and every other
    /// value falls to the last arm and reads as DriftSku. For example, [Variant, Combo] in the
    /// default English record gives "variant, combo choice". An empty sequence gives an empty
    /// string, which the callers below drop into the {what} slot as is.
    /// </summary>
    public string What(IEnumerable<PosQuickTileDrift> d) =>
        string.Join(", ", d.Select(x => x switch {
            PosQuickTileDrift.Variant => DriftVariant,
            PosQuickTileDrift.Addon => DriftAddon,
            PosQuickTileDrift.Modifier => DriftModifier,
            PosQuickTileDrift.Combo => DriftCombo,
            _ => DriftSku,
        }));
    /// <summary>
    /// Fills every {what} in the Drift template with the joined drift words. For example, [Addon,
    /// Sku] in English yields "The menu changed (add-on, size / colour) — check the options". An
    /// empty sequence leaves "()" in that text. The sequence is enumerated once, inside What.
    /// </summary>
    public string DriftText(IEnumerable<PosQuickTileDrift> d) => Drift.Replace("{what}", What(d));
    /// <summary>
    /// Substitutes the tile's display name into every {name} slot of the Gone template. For
    /// example, "Latte" gives "“Latte” is no longer on the menu" in English. The name is inserted
    /// as given, with no trimming or escaping.
    /// </summary>
    public string GoneText(string name) => Gone.Replace("{name}", name);
    /// <summary>
    /// Fills {name} first and {what} second, so the drift words are joined exactly once for the
    /// message. Because the replacements run in that order, a name that itself contains the text
    /// {what} is also filled by the second pass. For example, "Latte" with [Modifier] in English
    /// gives "“Latte” changed in the menu (options) — save the tile again on the web register".
    /// </summary>
    public string CannotText(string name, IEnumerable<PosQuickTileDrift> d) =>
        Cannot.Replace("{name}", name).Replace("{what}", What(d));

    /// <summary>The languages this table carries a translation for, English included.</summary>
    public static IReadOnlyCollection<string> Locales => [.. Table.Keys];

    /// <summary>
    /// Chooses the text set for a locale tag. It tries an exact match on the normalized tag, then
    /// the part before the first '-' or '_', then falls back to a new default record. The default
    /// record carries the same English words as the "en" entry. For example, "pt-BR" becomes
    /// "pt-br", which has no entry, so the lookup falls back to "pt" and finds it. A tag such as
    /// "xx-YY" misses both lookups and gets English.
    /// </summary>
    public static PosQuickTileTexts ForLocale(string locale)
    {
        // Null is treated as an empty string, and the tag is trimmed and lowercased with the
        // invariant culture. Both steps matter because the table uses an ordinal, case-sensitive
        // comparer and its keys are all lowercase. Without them, "EN" or " de " would miss their
        // entries. An empty or all-space tag stays empty, matches no key, and ends in the English
        // fallback.
        var l = (locale ?? "").Trim().ToLowerInvariant();
        // GetValueOrDefault returns null for a missing key, which lets the ?? chain move on to the
        // next attempt. The second lookup splits on both '-' and '_' so that tags like "zh_Hant"
        // and "zh-Hant" both reduce to "zh". On an empty string, Split returns a single empty
        // element, so indexing [0] does not throw and that lookup just misses. Each call to the
        // fallback constructs a fresh record rather than reusing a shared instance.
        return Table.GetValueOrDefault(l)
            ?? Table.GetValueOrDefault(l.Split('-', '_')[0])
            ?? new PosQuickTileTexts();
    }

    /// <summary>This app's own words, per supported locale. Every translation keeps
    /// its {name} and {what} slots.</summary>
    private static readonly IReadOnlyDictionary<string, PosQuickTileTexts> Table =
        new Dictionary<string, PosQuickTileTexts>(System.StringComparer.Ordinal)
        {
            ["en"] = new(
                "“{name}” is no longer on the menu", "The menu changed ({what}) — check the options",
                "variant", "add-on", "options", "combo choice", "size / colour",
                "“{name}” changed in the menu ({what}) — save the tile again on the web register"),
            ["ru"] = new(
                "«{name}» больше нет в меню", "В меню изменилось: {what} — проверьте опции",
                "вариант", "добавка", "опции", "состав комбо", "размер / цвет",
                "«{name}» изменилось в меню ({what}) — сохраните плитку заново в веб-кассе"),
            ["tr"] = new(
                "“{name}” artık menüde yok", "Menü değişti ({what}) — seçenekleri kontrol edin",
                "Varyant", "ek", "Seçenekler", "Kombo seçimi", "Beden / renk",
                "“{name}” menüde değişti ({what}) — kutucuğu web kasada yeniden kaydedin"),
            ["es"] = new(
                "«{name}» ya no está en el menú", "El menú cambió ({what}) — revise las opciones",
                "Variante", "complemento", "opciones", "Composición del combo", "Talla / color",
                "«{name}» cambió en el menú ({what}) — guarde el botón de nuevo en la caja web"),
            ["fr"] = new(
                "« {name} » n’est plus dans le menu", "Le menu a changé ({what}) — vérifiez les options",
                "Variante", "supplément", "options", "Composition du combo", "Taille / couleur",
                "« {name} » a changé dans le menu ({what}) — réenregistrez la tuile dans la caisse web"),
            ["pt"] = new(
                "«{name}» não está mais no menu", "O menu mudou ({what}) — verifique as opções",
                "Variante", "adicional", "opções", "Composição do combo", "Tamanho / cor",
                "“{name}” mudou no menu ({what}) — salve o botão novamente no caixa web"),
            ["id"] = new(
                "“{name}” tidak lagi ada di menu", "Menu berubah ({what}) — periksa opsinya",
                "Varian", "tambahan", "opsi", "Pilihan combo", "Ukuran / warna",
                "“{name}” berubah di menu ({what}) — simpan ulang tombolnya di kasir web"),
            ["de"] = new(
                "„{name}“ ist nicht mehr im Menü", "Das Menü hat sich geändert ({what}) — prüfen Sie die Optionen",
                "Variante", "Extra", "Optionen", "Combo-Auswahl", "Größe / Farbe",
                "„{name}“ hat sich im Menü geändert ({what}) — Kachel in der Web-Kasse neu speichern"),
            ["vi"] = new(
                "“{name}” không còn trong menu", "Menu đã thay đổi ({what}) — hãy kiểm tra các tùy chọn",
                "Biến thể", "món thêm", "tùy chọn", "Thành phần combo", "Kích cỡ / màu sắc",
                "“{name}” đã thay đổi trong menu ({what}) — hãy lưu lại ô này trên quầy thu ngân web"),
            ["it"] = new(
                "«{name}» non è più nel menu", "Il menu è cambiato ({what}) — controlli le opzioni",
                "Variante", "aggiunta", "opzioni", "Composizione del combo", "Taglia / colore",
                "«{name}» è cambiato nel menu ({what}) — salva di nuovo il pulsante nella cassa web"),
            ["pl"] = new(
                "„{name}” nie ma już w menu", "Menu się zmieniło ({what}) — sprawdź opcje",
                "Wariant", "dodatek", "opcje", "Skład combo", "Rozmiar / kolor",
                "„{name}” zmienił się w menu ({what}) — zapisz kafelek ponownie w kasie internetowej"),
            ["az"] = new(
                "“{name}” artıq menyuda yoxdur", "Menyu dəyişdi ({what}) — seçimləri yoxlayın",
                "Variant", "əlavə", "seçimlər", "Kombonun tərkibi", "Ölçü / rəng",
                "“{name}” menyuda dəyişib ({what}) — düyməni veb kassada yenidən saxlayın"),
            ["uz"] = new(
                "“{name}” endi menyuda yo‘q", "Menyu o‘zgardi ({what}) — parametrlarni tekshiring",
                "Variant", "qo‘shimcha", "Variantlar", "Kombo tarkibi", "O‘lcham / rang",
                "“{name}” menyuda o‘zgardi ({what}) — tugmani veb-kassada qaytadan saqlang"),
            ["sq"] = new(
                "“{name}” nuk është më në meny", "Menyja ndryshoi ({what}) — kontrolloni opsionet",
                "Varianti", "shtesë", "opsione", "Përbërja e kombos", "Madhësia / ngjyra",
                "“{name}” ndryshoi në menu ({what}) — ruajeni sërish butonin në arkën web"),
            ["ro"] = new(
                "„{name}” nu mai este în meniu", "Meniul s-a schimbat ({what}) — verificați opțiunile",
                "Variantă", "supliment", "opțiuni", "Componența combo", "Mărime / culoare",
                "„{name}” s-a schimbat în meniu ({what}) — salvați din nou butonul în casa web"),
            ["nl"] = new(
                "„{name}” staat niet meer op het menu", "Het menu is gewijzigd ({what}) — controleer de opties",
                "Variant", "extra", "opties", "Samenstelling combo", "Maat / kleur",
                "‘{name}’ is gewijzigd in het menu ({what}) — sla de tegel opnieuw op in de webkassa"),
            ["mt"] = new(
                "“{name}” m’għadux fil-menu", "Il-menu nbidel ({what}) — iċċekkja l-għażliet",
                "Varjant", "żieda", "għażliet", "Għażla tal-kombo", "Daqs / kulur",
                "“{name}” inbidel fil-menu ({what}) — erġa’ ssejvja l-buttuna fil-cash register tal-web"),
            ["sv"] = new(
                "”{name}” finns inte längre på menyn", "Menyn har ändrats ({what}) — kontrollera alternativen",
                "Variant", "tillägg", "alternativ", "Comboval", "Storlek / färg",
                "”{name}” har ändrats i menyn ({what}) — spara knappen igen i webbkassan"),
            ["no"] = new(
                "«{name}» er ikke lenger på menyen", "Menyen er endret ({what}) — sjekk valgene",
                "Variant", "tillegg", "valg", "Combovalg", "Størrelse / farge",
                "«{name}» er endret i menyen ({what}) — lagre knappen på nytt i nettkassen"),
            ["da"] = new(
                "»{name}« er ikke længere i menuen", "Menuen er ændret ({what}) — tjek valgmulighederne",
                "Variant", "tilvalg", "valgmuligheder", "Combovalg", "Størrelse / farve",
                "“{name}” er ændret i menuen ({what}) — gem knappen igen i webkassen"),
            ["fi"] = new(
                "”{name}” ei ole enää valikossa", "Valikko on muuttunut ({what}) — tarkista valinnat",
                "Vaihtoehto", "lisä", "valinnat", "Combon sisältö", "Koko / väri",
                "”{name}” muuttui valikossa ({what}) — tallenna painike uudelleen verkkokassassa"),
            ["cs"] = new(
                "„{name}“ už není v menu", "Menu se změnilo ({what}) — zkontrolujte volby",
                "Varianta", "doplněk", "volby", "Složení kombo", "Velikost / barva",
                "„{name}“ se v menu změnilo ({what}) — uložte dlaždici znovu ve webové pokladně"),
            ["hu"] = new(
                "„{name}” már nincs a menüben", "A menü megváltozott ({what}) — ellenőrizze az opciókat",
                "Változat", "kiegészítő", "opciók", "Kombó összetétele", "Méret / szín",
                "„{name}” megváltozott a menüben ({what}) — mentse újra a gombot a webes kasszában"),
            ["hr"] = new(
                "„{name}“ više nije u izborniku", "Izbornik se promijenio ({what}) — provjerite opcije",
                "Varijanta", "dodatak", "opcije", "Sastav comba", "Veličina / boja",
                "„{name}” se promijenio u izborniku ({what}) — ponovno spremite gumb u web blagajni"),
            ["lt"] = new(
                "„{name}“ meniu nebėra", "Meniu pasikeitė ({what}) — patikrinkite parinktis",
                "Variantas", "priedas", "parinktys", "Combo sudėtis", "Dydis / spalva",
                "„{name}“ meniu pasikeitė ({what}) — iš naujo išsaugokite mygtuką žiniatinklio kasoje"),
            ["ms"] = new(
                "“{name}” tidak lagi ada dalam menu", "Menu berubah ({what}) — semak pilihan",
                "Varian", "tambahan", "pilihan", "Pilihan kombo", "Saiz / warna",
                "“{name}” telah berubah dalam menu ({what}) — simpan semula butang di kaunter web"),
            ["uk"] = new(
                "«{name}» більше немає в меню", "У меню змінилося: {what} — перевірте опції",
                "варіант", "добавка", "опції", "Склад комбо", "Розмір / колір",
                "«{name}» змінилося в меню ({what}) — збережіть плитку заново у веб-касі"),
            ["kk"] = new(
                "«{name}» мәзірде енді жоқ", "Мәзір өзгерді ({what}) — опцияларды тексеріңіз",
                "нұсқа", "қосымша", "опциялар", "Комбо құрамы", "Өлшем / түс",
                "«{name}» мәзірде өзгерді ({what}) — батырманы веб-кассада қайта сақтаңыз"),
            ["sr"] = new(
                "„{name}“ више није у менију", "Мени се променио ({what}) — проверите опције",
                "варијанта", "додатак", "опције", "Састав комбоа", "Величина / боја",
                "„{name}” се променило у менију ({what}) — поново сачувајте дугме у веб каси"),
            ["mk"] = new(
                "„{name}“ повеќе не е во менито", "Менито се промени ({what}) — проверете ги опциите",
                "варијанта", "додаток", "опции", "Состав на комбо", "Големина / боја",
                "„{name}“ се промени во менито ({what}) — повторно зачувајте го копчето во веб-касата"),
            ["bg"] = new(
                "„{name}“ вече го няма в менюто", "Менюто се промени ({what}) — проверете опциите",
                "вариант", "добавка", "опции", "Състав на комбото", "Размер / цвят",
                "„{name}“ се промени в менюто ({what}) — запазете бутона отново в уеб касата"),
            ["ka"] = new(
                "„{name}“ მენიუში აღარ არის", "მენიუ შეიცვალა ({what}) — შეამოწმეთ პარამეტრები",
                "ვარიანტი", "დამატება", "პარამეტრები", "კომბოს შემადგენლობა", "ზომა / ფერი",
                "„{name}“ მენიუში შეიცვალა ({what}) — ღილაკი ხელახლა შეინახეთ ვებ-სალაროში"),
            ["hy"] = new(
                "«{name}»-ն այլևս մենյուում չէ", "Մենյուն փոխվել է ({what}) — ստուգեք ընտրանքները",
                "տարբերակ", "հավելում", "ընտրանքներ", "Կոմբոյի կազմը", "Չափս / գույն",
                "«{name}»-ը փոխվել է ճաշացանկում ({what}) — կոճակը նորից պահպանեք վեբ դրամարկղում"),
            ["zh"] = new(
                "“{name}”已不在菜单中", "菜单已更改（{what}）——请检查选项",
                "规格", "加单", "选项", "套餐组成", "尺码 / 颜色",
                "“{name}”在菜单中已更改（{what}）— 请在网页收银台重新保存该按钮"),
            ["hi"] = new(
                "“{name}” अब मेनू में नहीं है", "मेनू बदल गया है ({what}) — विकल्प जांचें",
                "वेरिएंट", "अतिरिक्त ऑर्डर", "विकल्प", "कॉम्बो की संरचना", "साइज़ / रंग",
                "मेन्यू में “{name}” बदल गया है ({what}) — वेब कैश रजिस्टर में टाइल फिर से सहेजें"),
            ["ar"] = new(
                "«{name}» لم يعد في القائمة", "تغيّرت القائمة ({what}) — تحقق من الخيارات",
                "صيغة", "إضافة", "خيارات", "محتوى الكومبو", "المقاس / اللون",
                "تغيّر «{name}» في القائمة ({what}) — احفظ الزر مجددًا في نقطة البيع على الويب"),
            ["bn"] = new(
                "“{name}” আর মেনুতে নেই", "মেনু বদলেছে ({what}) — অপশনগুলো পরীক্ষা করুন",
                "ভ্যারিয়েন্ট", "অ্যাড-অন", "অপশন", "কম্বোর গঠন", "সাইজ / রঙ",
                "মেনুতে “{name}” বদলে গেছে ({what}) — ওয়েব ক্যাশ রেজিস্টারে টাইলটি আবার সংরক্ষণ করুন"),
            ["ur"] = new(
                "“{name}” اب مینو میں نہیں ہے", "مینو بدل گیا ہے ({what}) — اختیارات چیک کریں",
                "ویریئنٹ", "ایڈ آن", "اختیارات", "کومبو کی ترکیب", "سائز / رنگ",
                "مینو میں “{name}” بدل گیا ہے ({what}) — ویب کیش رجسٹر میں ٹائل دوبارہ محفوظ کریں"),
            ["ja"] = new(
                "「{name}」はメニューにありません", "メニューが変更されました（{what}）— オプションを確認してください",
                "バリエーション", "追加", "オプション", "コンボの内容", "サイズ / 色",
                "メニューで「{name}」が変更されました（{what}）— Webレジでボタンを保存し直してください"),
            ["ko"] = new(
                "“{name}”은(는) 더 이상 메뉴에 없습니다", "메뉴가 변경되었습니다({what}) — 옵션을 확인하세요",
                "변형", "추가 항목", "옵션", "콤보 구성", "사이즈 / 색상",
                "메뉴에서 “{name}”이(가) 바뀌었습니다({what}) — 웹 POS에서 버튼을 다시 저장하세요"),
            ["fa"] = new(
                "«{name}» دیگر در منو نیست", "منو تغییر کرد ({what}) — گزینه\u200Cها را بررسی کنید",
                "گونه", "افزودنی", "گزینه\u200Cها", "ترکیب کامبو", "اندازه / رنگ",
                "«{name}» در منو تغییر کرده است ({what}) — دکمه را دوباره در صندوق وب ذخیره کنید"),
            ["he"] = new(
                "„{name}“ כבר לא בתפריט", "התפריט השתנה ({what}) — בדקו את האפשרויות",
                "וריאנט", "תוספת", "אפשרויות", "הרכב הקומבו", "מידה / צבע",
                "„{name}” השתנה בתפריט ({what}) — שמרו שוב את הכפתור בקופת הרשת"),
            ["el"] = new(
                "Το «{name}» δεν υπάρχει πια στο μενού", "Το μενού άλλαξε ({what}) — ελέγξτε τις επιλογές",
                "παραλλαγή", "πρόσθετο", "επιλογές", "Σύνθεση combo", "Μέγεθος / χρώμα",
                "Το «{name}» άλλαξε στο μενού ({what}) — αποθηκεύστε ξανά το κουμπί στο ταμείο web"),
            ["th"] = new(
                "“{name}” ไม่อยู่ในเมนูแล้ว", "เมนูมีการเปลี่ยนแปลง ({what}) — ตรวจสอบตัวเลือก",
                "แบบ", "ส่วนเสริม", "ตัวเลือก", "ส่วนประกอบของคอมโบ", "ขนาด / สี",
                "“{name}” เปลี่ยนแปลงในเมนู ({what}) — บันทึกปุ่มใหม่อีกครั้งที่จุดขายบนเว็บ"),
        };
}
