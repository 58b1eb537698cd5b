/*
 * Supplies the wording for picking a variant before the item it applies to. English defaults sit
 * in the property initializers, and each other language is built as a copy of the English instance
 * with its sentences restated. ForLocale reduces a locale tag to its lowercase language part, maps
 * three alternate codes, looks the result up in a fixed dictionary and falls back to English. Fill
 * then puts a runtime value into the one string that needs it, such as the {v} in CmdArmed or the
 * {name} and {v} in Applied. Every property is init-only, so an instance can be shared by any
 * number of callers once the static fields are built, and nothing can change it afterwards.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

/// <summary>
/// The wording of the sticky variant pick. Words only;
/// behaviour lives in <see cref="PosStickyVariant"/>.
/// </summary>
public sealed record PosStickyVariantTexts
{
    /// <summary>
    /// The English instance built from the property defaults. It is the "en" dictionary entry, the
    /// base that every other locale entry copies with a with expression, and the fallback that
    /// ForLocale returns, so all three are one object. Static field initializers run in the order
    /// they appear in the text, so this field must stay above the dictionary. If it were moved
    /// below, each `En with` would run on a null reference, throw NullReferenceException, and every
    /// later use of the type would fail with TypeInitializationException.
    /// </summary>
    private static readonly PosStickyVariantTexts En = new();

    /// <summary>
    /// Label of the command while no variant is waiting to be applied. Like every property here it
    /// is init-only, so a caller that wants one sentence changed can write `ForLocale("de") with {
    /// Cmd = "..." }` and get a new instance, leaving the shared one untouched. Because this is a
    /// record, two instances are equal exactly when all fourteen string properties match.
    /// </summary>
    public string Cmd { get; init; } = "Variant first";
    /// <summary>
    /// Label of the command once a variant has been picked. The {v} token is meant for Fill:
    /// Fill(CmdArmed, "v", "Medium") finds the exact ordinal text "{v}" and returns "Next: Medium".
    /// Every locale entry below keeps the token spelled exactly as {v}, with ASCII braces and a
    /// Latin v. A translation that changed it, for example to full-width braces, would no longer be
    /// found and would show the raw token.
    /// </summary>
    public string CmdArmed { get; init; } = "Next: {v}";
    /// <summary>
    /// Explanatory hint shown with the unarmed command. It has no placeholder, so it is used as is
    /// without Fill.
    /// </summary>
    public string CmdHint { get; init; } = "Pick a size or variant before the item — in the order the guest says it";
    /// <summary>
    /// Hint that goes with CmdArmed. Unlike CmdArmed it has no {v} token, so it is shown without
    /// Fill even though it refers to the variant that was picked.
    /// </summary>
    public string CmdArmedHint { get; init; } = "Applies to the next item that has it; tap to cancel";
    /// <summary>
    /// Heading of the panel where the variant is chosen. Its wording, like that of Body below,
    /// describes the picked variant as reaching only the next item that has it.
    /// </summary>
    public string Title { get; init; } = "Variant for the next item";
    /// <summary>
    /// Body text of the panel. The curly quotation marks are ordinary characters, not placeholders,
    /// because Fill only matches the literal text "{" + name + "}". Typographic quotes, dashes and
    /// the locale-specific quote styles in the entries below all pass through any Fill call
    /// unchanged.
    /// </summary>
    public string Body { get; init; } = "Pick what the guest said first — “medium”, “iced”. The next item with such a variant gets it without asking.";
    /// <summary>
    /// Heading above the list of variants offered for selection. It is a plain label with no
    /// placeholder.
    /// </summary>
    public string Known { get; init; } = "Variants in the menu";
    /// <summary>
    /// Text whose wording tells the user that variants appear after an item with sizes has been
    /// opened once, and that a variant can be typed below instead. The property name is a plain
    /// string property, not a keyword or enum value.
    /// </summary>
    public string None { get; init; } = "Open an item with sizes once and its variants appear here. Or type your own below.";
    /// <summary>
    /// Label for the field where a variant can be typed in by hand. It pairs with CustomAdd, the
    /// button beside it.
    /// </summary>
    public string Custom { get; init; } = "Own variant";
    /// <summary>
    /// Button text that goes with the Custom field; it is a separate string from Apply, so the two
    /// can be worded differently per locale.
    /// </summary>
    public string CustomAdd { get; init; } = "Add";
    /// <summary>
    /// Button text that confirms the chosen variant. It has no placeholder; the confirmation that
    /// follows uses Applied, which takes the item name and the variant.
    /// </summary>
    public string Apply { get; init; } = "Apply";
    /// <summary>
    /// Button text for removing a variant that is waiting to be applied. It is a separate property
    /// from Cancel, so each locale words the two actions on their own.
    /// </summary>
    public string Clear { get; init; } = "Clear";
    /// <summary>
    /// Button text for leaving the panel. It is the last sentence that every locale entry restates.
    /// Applied, declared next, is not restated in any locale entry, so every language shows its
    /// English pattern "{name}: {v}" and needs two Fill calls, for example Fill(Fill(Applied,
    /// "name", "Latte"), "v", "Medium") giving "Latte: Medium". Fill replaces every occurrence,
    /// including ones brought in by an earlier call, so text put in for {name} that itself
    /// contained "{v}" would be replaced by the second call as well.
    /// </summary>
    public string Cancel { get; init; } = "Cancel";

    /// <summary>
    /// The confirmation toast.
    /// </summary>
    public string Applied { get; init; } = "{name}: {v}";

    /// <summary>
    /// Per-locale wording. A sentence that is not restated for a locale
    /// keeps its English default.
    /// </summary>
    private static readonly Dictionary<string, PosStickyVariantTexts> ByLocale =
        new(System.StringComparer.Ordinal)
        {
            ["en"] = En,
            /// <summary>النوع أولًا</summary>
            ["ar"] = En with
            {
                Cmd = "النوع أولًا",
                CmdArmed = "التالي: {v}",
                CmdHint = "اختر الحجم أو النوع قبل الصنف — بالترتيب الذي يذكره الضيف",
                CmdArmedHint = "يُطبَّق على الصنف التالي الذي يحتويه؛ المس للإلغاء",
                Title = "النوع للصنف التالي",
                Body = "اختر ما ذكره الضيف أولًا — «وسط»، «مثلّج». يحصل الصنف التالي الذي له هذا النوع عليه دون سؤال.",
                Known = "الأنواع في القائمة",
                None = "افتح مرة واحدة صنفًا له أحجام وستظهر أنواعه هنا. أو اكتب نوعك الخاص أدناه.",
                Custom = "نوع خاص",
                CustomAdd = "إضافة",
                Apply = "تطبيق",
                Clear = "مسح",
                Cancel = "إلغاء",
            },
            /// <summary>Əvvəl variant</summary>
            ["az"] = En with
            {
                Cmd = "Əvvəl variant",
                CmdArmed = "Növbəti: {v}",
                CmdHint = "Mövqedən əvvəl ölçü və ya variant seçin — qonağın dediyi ardıcıllıqla",
                CmdArmedHint = "Onu olan növbəti mövqeyə tətbiq olunur; ləğv etmək üçün toxunun",
                Title = "Növbəti mövqe üçün variant",
                Body = "Qonağın əvvəl dediyini seçin — “orta”, “buzlu”. Belə variantı olan növbəti mövqe onu soruşmadan alır.",
                Known = "Menyuda variantlar",
                None = "Ölçüləri olan mövqeni bir dəfə açın — variantları burada görünəcək. Və ya aşağıda özünüzünkünü yazın.",
                Custom = "Fərdi variant",
                CustomAdd = "Əlavə et",
                Apply = "Tətbiq et",
                Clear = "Təmizlə",
                Cancel = "Ləğv et",
            },
            /// <summary>Първо вариант</summary>
            ["bg"] = En with
            {
                Cmd = "Първо вариант",
                CmdArmed = "Следва: {v}",
                CmdHint = "Изберете размер или вариант преди позицията — в реда, в който го казва гостът",
                CmdArmedHint = "Прилага се към следващата позиция, която го има; докоснете за отмяна",
                Title = "Вариант за следващата позиция",
                Body = "Изберете каквото гостът е казал пръв — „среден“, „леден“. Следващата позиция с такъв вариант го получава без въпрос.",
                Known = "Варианти в менюто",
                None = "Отворете веднъж позиция с размери и нейните варианти ще се появят тук. Или напишете свой по-долу.",
                Custom = "Собствен вариант",
                CustomAdd = "Добави",
                Apply = "Приложи",
                Clear = "Изчисти",
                Cancel = "Отказ",
            },
            /// <summary>আগে ভ্যারিয়েন্ট</summary>
            ["bn"] = En with
            {
                Cmd = "আগে ভ্যারিয়েন্ট",
                CmdArmed = "পরেরটি: {v}",
                CmdHint = "আইটেমের আগে সাইজ বা ভ্যারিয়েন্ট বেছে নিন — অতিথি যে ক্রমে বলেন সেই ক্রমে",
                CmdArmedHint = "পরের যে আইটেমে এটি আছে সেটিতে প্রযোজ্য; বাতিল করতে ট্যাপ করুন",
                Title = "পরের আইটেমের ভ্যারিয়েন্ট",
                Body = "অতিথি প্রথমে যা বলেছেন তা বেছে নিন — “মাঝারি”, “আইসড”। এমন ভ্যারিয়েন্টযুক্ত পরের আইটেম না জিজ্ঞেস করেই এটি পায়।",
                Known = "মেনুর ভ্যারিয়েন্ট",
                None = "সাইজসহ একটি আইটেম একবার খুলুন, তার ভ্যারিয়েন্ট এখানে দেখা যাবে। অথবা নিচে নিজের লিখুন।",
                Custom = "নিজের ভ্যারিয়েন্ট",
                CustomAdd = "যোগ করুন",
                Apply = "প্রয়োগ করুন",
                Clear = "সরান",
                Cancel = "বাতিল",
            },
            /// <summary>Nejdřív varianta</summary>
            ["cs"] = En with
            {
                Cmd = "Nejdřív varianta",
                CmdArmed = "Další: {v}",
                CmdHint = "Vyberte velikost nebo variantu před položkou — v pořadí, v jakém ji host řekne",
                CmdArmedHint = "Použije se u další položky, která ji má; klepnutím zrušíte",
                Title = "Varianta pro další položku",
                Body = "Vyberte, co host řekl první — „střední“, „ledové“. Další položka s takovou variantou ji dostane bez ptaní.",
                Known = "Varianty v nabídce",
                None = "Jednou otevřete položku s velikostmi a její varianty se zobrazí tady. Nebo níže napište vlastní.",
                Custom = "Vlastní varianta",
                CustomAdd = "Přidat",
                Apply = "Použít",
                Clear = "Zrušit",
                Cancel = "Zrušit",
            },
            /// <summary>Variant først</summary>
            ["da"] = En with
            {
                Cmd = "Variant først",
                CmdArmed = "Næste: {v}",
                CmdHint = "Vælg en størrelse eller variant før varen — i den rækkefølge gæsten siger det",
                CmdArmedHint = "Gælder den næste vare, der har den; tryk for at annullere",
                Title = "Variant til næste vare",
                Body = "Vælg det, gæsten sagde først — »medium«, »iset«. Den næste vare med en sådan variant får den uden at spørge.",
                Known = "Varianter i menuen",
                None = "Åbn en vare med størrelser én gang, så vises dens varianter her. Eller skriv din egen nedenfor.",
                Custom = "Egen variant",
                CustomAdd = "Tilføj",
                Apply = "Anvend",
                Clear = "Ryd",
                Cancel = "Annuller",
            },
            /// <summary>Variante zuerst</summary>
            ["de"] = En with
            {
                Cmd = "Variante zuerst",
                CmdArmed = "Weiter: {v}",
                CmdHint = "Größe oder Variante vor dem Artikel wählen — in der Reihenfolge, in der der Gast sie nennt",
                CmdArmedHint = "Gilt für den nächsten Artikel, der sie hat; zum Abbrechen tippen",
                Title = "Variante für den nächsten Artikel",
                Body = "Wählen Sie, was der Gast zuerst gesagt hat — „mittel“, „eisgekühlt“. Der nächste Artikel mit einer solchen Variante erhält sie ohne Nachfrage.",
                Known = "Varianten im Menü",
                None = "Öffnen Sie einmal einen Artikel mit Größen, dann erscheinen seine Varianten hier. Oder geben Sie unten eine eigene ein.",
                Custom = "Eigene Variante",
                CustomAdd = "Hinzufügen",
                Apply = "Anwenden",
                Clear = "Zurücksetzen",
                Cancel = "Abbrechen",
            },
            /// <summary>Πρώτα η παραλλαγή</summary>
            ["el"] = En with
            {
                Cmd = "Πρώτα η παραλλαγή",
                CmdArmed = "Επόμενο: {v}",
                CmdHint = "Επιλέξτε μέγεθος ή παραλλαγή πριν από το είδος — με τη σειρά που το λέει ο πελάτης",
                CmdArmedHint = "Ισχύει για το επόμενο είδος που την έχει· πατήστε για ακύρωση",
                Title = "Παραλλαγή για το επόμενο είδος",
                Body = "Επιλέξτε ό,τι είπε πρώτα ο πελάτης — «μεσαίο», «παγωμένο». Το επόμενο είδος με τέτοια παραλλαγή την παίρνει χωρίς ερώτηση.",
                Known = "Παραλλαγές στο μενού",
                None = "Ανοίξτε μία φορά ένα είδος με μεγέθη και οι παραλλαγές του θα εμφανιστούν εδώ. Ή πληκτρολογήστε τη δική σας παρακάτω.",
                Custom = "Προσαρμοσμένη παραλλαγή",
                CustomAdd = "Προσθήκη",
                Apply = "Εφαρμογή",
                Clear = "Εκκαθάριση",
                Cancel = "Ακύρωση",
            },
            /// <summary>Primero la variante</summary>
            ["es"] = En with
            {
                Cmd = "Primero la variante",
                CmdArmed = "Siguiente: {v}",
                CmdHint = "Elija un tamaño o una variante antes del artículo — en el orden en que lo dice el cliente",
                CmdArmedHint = "Se aplica al siguiente artículo que la tenga; toque para cancelar",
                Title = "Variante para el siguiente artículo",
                Body = "Elija lo primero que dijo el cliente — «mediano», «con hielo». El siguiente artículo con esa variante la recibe sin preguntar.",
                Known = "Variantes del menú",
                None = "Abra una vez un artículo con tamaños y sus variantes aparecerán aquí. O escriba la suya abajo.",
                Custom = "Variante propia",
                CustomAdd = "Añadir",
                Apply = "Aplicar",
                Clear = "Borrar",
                Cancel = "Cancelar",
            },
            /// <summary>اول گونه</summary>
            ["fa"] = En with
            {
                Cmd = "اول گونه",
                CmdArmed = "بعدی: {v}",
                CmdHint = "پیش از قلم، اندازه یا گونه را انتخاب کنید — به ترتیبی که مهمان می‌گوید",
                CmdArmedHint = "برای قلم بعدی که آن را دارد اعمال می‌شود؛ برای لغو لمس کنید",
                Title = "گونه برای قلم بعدی",
                Body = "آنچه مهمان اول گفت را انتخاب کنید — «متوسط»، «یخی». قلم بعدی با چنین گونه‌ای آن را بدون پرسش می‌گیرد.",
                Known = "گونه‌ها در منو",
                None = "یک بار قلمی با اندازه‌ها را باز کنید تا گونه‌هایش اینجا بیایند. یا گونه خودتان را پایین بنویسید.",
                Custom = "گونه دلخواه",
                CustomAdd = "افزودن",
                Apply = "اعمال",
                Clear = "پاک کردن",
                Cancel = "لغو",
            },
            /// <summary>Ensin vaihtoehto</summary>
            ["fi"] = En with
            {
                Cmd = "Ensin vaihtoehto",
                CmdArmed = "Seuraava: {v}",
                CmdHint = "Valitse koko tai vaihtoehto ennen tuotetta — siinä järjestyksessä kuin vieras sanoo",
                CmdArmedHint = "Koskee seuraavaa tuotetta, jolla se on; peruuta napauttamalla",
                Title = "Vaihtoehto seuraavalle tuotteelle",
                Body = "Valitse se, minkä vieras sanoi ensin — ”keskikokoinen”, ”jäinen”. Seuraava tuote, jolla on tällainen vaihtoehto, saa sen kysymättä.",
                Known = "Valikon vaihtoehdot",
                None = "Avaa kerran tuote, jolla on kokoja, niin sen vaihtoehdot näkyvät tässä. Tai kirjoita oma alle.",
                Custom = "Oma vaihtoehto",
                CustomAdd = "Lisää",
                Apply = "Käytä",
                Clear = "Tyhjennä",
                Cancel = "Peruuta",
            },
            /// <summary>Variante d’abord</summary>
            ["fr"] = En with
            {
                Cmd = "Variante d’abord",
                CmdArmed = "Suivant : {v}",
                CmdHint = "Choisissez une taille ou une variante avant l’article — dans l’ordre où le client la dit",
                CmdArmedHint = "S’applique à l’article suivant qui en a une ; touchez pour annuler",
                Title = "Variante pour l’article suivant",
                Body = "Choisissez ce que le client a dit en premier — « moyen », « glacé ». L’article suivant ayant cette variante la reçoit sans demander.",
                Known = "Variantes du menu",
                None = "Ouvrez une fois un article avec des tailles et ses variantes apparaîtront ici. Ou saisissez la vôtre ci-dessous.",
                Custom = "Variante personnalisée",
                CustomAdd = "Ajouter",
                Apply = "Appliquer",
                Clear = "Effacer",
                Cancel = "Annuler",
            },
            /// <summary>קודם וריאנט</summary>
            ["he"] = En with
            {
                Cmd = "קודם וריאנט",
                CmdArmed = "הבא: {v}",
                CmdHint = "בחרו גודל או וריאנט לפני הפריט — בסדר שבו האורח אומר אותו",
                CmdArmedHint = "חל על הפריט הבא שיש לו אותו; הקישו לביטול",
                Title = "וריאנט לפריט הבא",
                Body = "בחרו את מה שהאורח אמר ראשון — „בינוני“, „קר“. הפריט הבא עם וריאנט כזה מקבל אותו בלי לשאול.",
                Known = "וריאנטים בתפריט",
                None = "פתחו פעם אחת פריט עם גדלים והווריאנטים שלו יופיעו כאן. או הקלידו וריאנט משלכם למטה.",
                Custom = "וריאנט אישי",
                CustomAdd = "הוספה",
                Apply = "החל",
                Clear = "נקה",
                Cancel = "ביטול",
            },
            /// <summary>पहले वेरिएंट</summary>
            ["hi"] = En with
            {
                Cmd = "पहले वेरिएंट",
                CmdArmed = "आगे: {v}",
                CmdHint = "आइटम से पहले साइज़ या वेरिएंट चुनें — उसी क्रम में जिसमें मेहमान बोलता है",
                CmdArmedHint = "अगले ऐसे आइटम पर लागू होगा जिसमें यह है; रद्द करने के लिए टैप करें",
                Title = "अगले आइटम के लिए वेरिएंट",
                Body = "वह चुनें जो मेहमान ने पहले कहा — “मीडियम”, “आइस्ड”। ऐसे वेरिएंट वाला अगला आइटम इसे बिना पूछे ले लेता है।",
                Known = "मेनू में वेरिएंट",
                None = "साइज़ वाला कोई आइटम एक बार खोलें, उसके वेरिएंट यहाँ दिखेंगे। या नीचे अपना लिखें।",
                Custom = "अपना वेरिएंट",
                CustomAdd = "जोड़ें",
                Apply = "लागू करें",
                Clear = "साफ़ करें",
                Cancel = "रद्द करें",
            },
            /// <summary>Prvo varijanta</summary>
            ["hr"] = En with
            {
                Cmd = "Prvo varijanta",
                CmdArmed = "Sljedeće: {v}",
                CmdHint = "Odaberite veličinu ili varijantu prije stavke — redom kojim je gost kaže",
                CmdArmedHint = "Primjenjuje se na sljedeću stavku koja je ima; dodirnite za otkazivanje",
                Title = "Varijanta za sljedeću stavku",
                Body = "Odaberite što je gost rekao prvo — „srednje“, „ledeno“. Sljedeća stavka s takvom varijantom dobiva je bez pitanja.",
                Known = "Varijante u meniju",
                None = "Jednom otvorite stavku s veličinama i njezine će se varijante pojaviti ovdje. Ili upišite vlastitu ispod.",
                Custom = "Vlastita varijanta",
                CustomAdd = "Dodaj",
                Apply = "Primijeni",
                Clear = "Ukloni",
                Cancel = "Odustani",
            },
            /// <summary>Előbb a változat</summary>
            ["hu"] = En with
            {
                Cmd = "Előbb a változat",
                CmdArmed = "Következő: {v}",
                CmdHint = "Válasszon méretet vagy változatot a tétel előtt — olyan sorrendben, ahogy a vendég mondja",
                CmdArmedHint = "A következő olyan tételre vonatkozik, amelynek van ilyen; koppintson a visszavonáshoz",
                Title = "Változat a következő tételhez",
                Body = "Válassza, amit a vendég először mondott — „közepes”, „jeges”. A következő ilyen változattal rendelkező tétel kérdés nélkül megkapja.",
                Known = "Változatok a menüben",
                None = "Nyisson meg egyszer egy méretekkel rendelkező tételt, és a változatai itt megjelennek. Vagy írja be a sajátját lent.",
                Custom = "Saját változat",
                CustomAdd = "Hozzáadás",
                Apply = "Alkalmaz",
                Clear = "Törlés",
                Cancel = "Mégse",
            },
            /// <summary>Սկզբում տարբերակը</summary>
            ["hy"] = En with
            {
                Cmd = "Սկզբում տարբերակը",
                CmdArmed = "Հաջորդը: {v}",
                CmdHint = "Ընտրեք չափը կամ տարբերակը դիրքից առաջ — այն կարգով, որով ասում է հյուրը",
                CmdArmedHint = "Կիրառվում է հաջորդ դիրքի վրա, որն ունի այն; հպեք՝ չեղարկելու համար",
                Title = "Տարբերակ հաջորդ դիրքի համար",
                Body = "Ընտրեք այն, ինչ հյուրն ասաց առաջինը — «միջին», «սառցե». Այդպիսի տարբերակով հաջորդ դիրքն այն ստանում է առանց հարցնելու.",
                Known = "Տարբերակները մենյուում",
                None = "Մեկ անգամ բացեք չափերով դիրքը, և նրա տարբերակները կհայտնվեն այստեղ. Կամ ներքևում գրեք ձերը.",
                Custom = "Սեփական տարբերակ",
                CustomAdd = "Ավելացնել",
                Apply = "Կիրառել",
                Clear = "Մաքրել",
                Cancel = "Չեղարկել",
            },
            /// <summary>Varian dulu</summary>
            ["id"] = En with
            {
                Cmd = "Varian dulu",
                CmdArmed = "Berikutnya: {v}",
                CmdHint = "Pilih ukuran atau varian sebelum item — sesuai urutan yang disebut tamu",
                CmdArmedHint = "Berlaku untuk item berikutnya yang memilikinya; ketuk untuk membatalkan",
                Title = "Varian untuk item berikutnya",
                Body = "Pilih apa yang pertama disebut tamu — “sedang”, “es”. Item berikutnya dengan varian itu langsung memakainya tanpa bertanya.",
                Known = "Varian di menu",
                None = "Buka sekali item yang punya ukuran, lalu variannya muncul di sini. Atau ketik sendiri di bawah.",
                Custom = "Varian sendiri",
                CustomAdd = "Tambah",
                Apply = "Terapkan",
                Clear = "Hapus",
                Cancel = "Batal",
            },
            /// <summary>Prima la variante</summary>
            ["it"] = En with
            {
                Cmd = "Prima la variante",
                CmdArmed = "Avanti: {v}",
                CmdHint = "Scelga una dimensione o una variante prima dell’articolo — nell’ordine in cui l’ospite la dice",
                CmdArmedHint = "Si applica al prossimo articolo che la prevede; tocchi per annullare",
                Title = "Variante per il prossimo articolo",
                Body = "Scelga ciò che l’ospite ha detto per primo — «medio», «con ghiaccio». Il prossimo articolo con tale variante la riceve senza chiedere.",
                Known = "Varianti nel menu",
                None = "Apra una volta un articolo con dimensioni e le sue varianti compariranno qui. Oppure scriva la sua qui sotto.",
                Custom = "Variante personalizzata",
                CustomAdd = "Aggiungi",
                Apply = "Applica",
                Clear = "Rimuovi",
                Cancel = "Annulla",
            },
            /// <summary>バリエーション優先</summary>
            ["ja"] = En with
            {
                Cmd = "バリエーション優先",
                CmdArmed = "次：{v}",
                CmdHint = "品目の前にサイズやバリエーションを選択 — ゲストが言う順に",
                CmdArmedHint = "それを持つ次の品目に適用。タップで取り消し",
                Title = "次の品目のバリエーション",
                Body = "ゲストが最初に言ったものを選択 — 「ミディアム」「アイス」。このバリエーションを持つ次の品目には確認なしで適用されます。",
                Known = "メニューのバリエーション",
                None = "サイズのある品目を一度開くと、そのバリエーションがここに表示されます。または下に独自のものを入力。",
                Custom = "独自バリエーション",
                CustomAdd = "追加",
                Apply = "適用",
                Clear = "クリア",
                Cancel = "キャンセル",
            },
            /// <summary>ჯერ ვარიანტი</summary>
            ["ka"] = En with
            {
                Cmd = "ჯერ ვარიანტი",
                CmdArmed = "შემდეგი: {v}",
                CmdHint = "აირჩიეთ ზომა ან ვარიანტი პოზიციამდე — იმ რიგით, როგორც სტუმარი ამბობს",
                CmdArmedHint = "ვრცელდება შემდეგ პოზიციაზე, რომელსაც ის აქვს; გასაუქმებლად შეეხეთ",
                Title = "ვარიანტი შემდეგი პოზიციისთვის",
                Body = "აირჩიეთ ის, რაც სტუმარმა პირველად თქვა — „საშუალო“, „ყინულიანი“. შემდეგი პოზიცია ასეთი ვარიანტით მას კითხვის გარეშე მიიღებს.",
                Known = "ვარიანტები მენიუში",
                None = "ერთხელ გახსენით ზომებიანი პოზიცია და მისი ვარიანტები აქ გამოჩნდება. ან ქვემოთ ჩაწერეთ თქვენი.",
                Custom = "საკუთარი ვარიანტი",
                CustomAdd = "დამატება",
                Apply = "გამოყენება",
                Clear = "გასუფთავება",
                Cancel = "გაუქმება",
            },
            /// <summary>Алдымен нұсқа</summary>
            ["kk"] = En with
            {
                Cmd = "Алдымен нұсқа",
                CmdArmed = "Келесі: {v}",
                CmdHint = "Позициядан бұрын өлшемді немесе нұсқаны таңдаңыз — қонақ айтқан ретпен",
                CmdArmedHint = "Ол бар келесі позицияға қолданылады; болдырмау үшін түртіңіз",
                Title = "Келесі позицияға арналған нұсқа",
                Body = "Қонақ бірінші айтқанды таңдаңыз — «орташа», «мұзды». Мұндай нұсқасы бар келесі позиция оны сұрамай-ақ алады.",
                Known = "Мәзірдегі нұсқалар",
                None = "Өлшемдері бар позицияны бір рет ашыңыз — оның нұсқалары осында пайда болады. Немесе төменге өзіңіздікін жазыңыз.",
                Custom = "Жеке нұсқа",
                CustomAdd = "Қосу",
                Apply = "Қолдану",
                Clear = "Алып тастау",
                Cancel = "Бас тарту",
            },
            /// <summary>옵션 먼저</summary>
            ["ko"] = En with
            {
                Cmd = "옵션 먼저",
                CmdArmed = "다음: {v}",
                CmdHint = "항목 전에 크기 또는 옵션을 선택하세요 — 손님이 말하는 순서대로",
                CmdArmedHint = "이를 가진 다음 항목에 적용됩니다. 취소하려면 탭하세요",
                Title = "다음 항목의 옵션",
                Body = "손님이 먼저 말한 것을 선택하세요 — “미디엄”, “아이스”. 해당 옵션이 있는 다음 항목에는 묻지 않고 적용됩니다.",
                Known = "메뉴의 옵션",
                None = "크기가 있는 항목을 한 번 열면 해당 옵션이 여기에 표시됩니다. 또는 아래에 직접 입력하세요.",
                Custom = "직접 옵션",
                CustomAdd = "추가",
                Apply = "적용",
                Clear = "지우기",
                Cancel = "취소",
            },
            /// <summary>Pirmiausia variantas</summary>
            ["lt"] = En with
            {
                Cmd = "Pirmiausia variantas",
                CmdArmed = "Toliau: {v}",
                CmdHint = "Pasirinkite dydį ar variantą prieš poziciją — ta tvarka, kuria jį pasako svečias",
                CmdArmedHint = "Taikoma kitai pozicijai, kuri jį turi; palieskite, kad atšauktumėte",
                Title = "Variantas kitai pozicijai",
                Body = "Pasirinkite, ką svečias pasakė pirmiausia — “vidutinis”, “ledinis”. Kita pozicija su tokiu variantu jį gauna neklausiant.",
                Known = "Variantai meniu",
                None = "Kartą atidarykite poziciją su dydžiais ir jos variantai atsiras čia. Arba apačioje įveskite savo.",
                Custom = "Savas variantas",
                CustomAdd = "Pridėti",
                Apply = "Taikyti",
                Clear = "Išvalyti",
                Cancel = "Atšaukti",
            },
            /// <summary>Прво варијанта</summary>
            ["mk"] = En with
            {
                Cmd = "Прво варијанта",
                CmdArmed = "Следно: {v}",
                CmdHint = "Изберете големина или варијанта пред ставката — по редот по кој ја кажува гостинот",
                CmdArmedHint = "Важи за следната ставка што ја има; допрете за откажување",
                Title = "Варијанта за следната ставка",
                Body = "Изберете го тоа што гостинот го кажа прво — „средно“, „ладно“. Следната ставка со таква варијанта ја добива без прашање.",
                Known = "Варијанти во менито",
                None = "Отворете еднаш ставка со големини и нејзините варијанти ќе се појават овде. Или впишете своја подолу.",
                Custom = "Сопствена варијанта",
                CustomAdd = "Додај",
                Apply = "Примени",
                Clear = "Исчисти",
                Cancel = "Откажи",
            },
            /// <summary>Varian dahulu</summary>
            ["ms"] = En with
            {
                Cmd = "Varian dahulu",
                CmdArmed = "Seterusnya: {v}",
                CmdHint = "Pilih saiz atau varian sebelum item — mengikut susunan yang disebut tetamu",
                CmdArmedHint = "Terpakai pada item seterusnya yang mempunyainya; ketik untuk batal",
                Title = "Varian untuk item seterusnya",
                Body = "Pilih apa yang tetamu sebut dahulu — “sederhana”, “ais”. Item seterusnya dengan varian itu mendapatkannya tanpa bertanya.",
                Known = "Varian dalam menu",
                None = "Buka sekali item yang ada saiz dan variannya muncul di sini. Atau taip sendiri di bawah.",
                Custom = "Varian sendiri",
                CustomAdd = "Tambah",
                Apply = "Guna",
                Clear = "Kosongkan",
                Cancel = "Batal",
            },
            /// <summary>L-ewwel il-varjant</summary>
            ["mt"] = En with
            {
                Cmd = "L-ewwel il-varjant",
                CmdArmed = "Li jmiss: {v}",
                CmdHint = "Agħżel qies jew varjant qabel l-oġġett — bl-ordni li jgħidu l-mistieden",
                CmdArmedHint = "Japplika għall-oġġett li jmiss li għandu; ittokka biex tikkanċella",
                Title = "Varjant għall-oġġett li jmiss",
                Body = "Agħżel dak li qal il-mistieden l-ewwel — “medju”, “bis-silġ”. L-oġġett li jmiss b’varjant bħal dan jiehdu mingħajr ma jistaqsi.",
                Known = "Varjanti fil-menu",
                None = "Iftaħ darba oġġett b’qisien u l-varjanti tiegħu jidhru hawn. Jew ikteb tiegħek hawn taħt.",
                Custom = "Varjant proprju",
                CustomAdd = "Żid",
                Apply = "Applika",
                Clear = "Neħħi",
                Cancel = "Ikkanċella",
            },
            /// <summary>Eerst variant</summary>
            ["nl"] = En with
            {
                Cmd = "Eerst variant",
                CmdArmed = "Volgende: {v}",
                CmdHint = "Kies een maat of variant vóór het artikel — in de volgorde waarin de gast het zegt",
                CmdArmedHint = "Geldt voor het volgende artikel dat het heeft; tik om te annuleren",
                Title = "Variant voor het volgende artikel",
                Body = "Kies wat de gast als eerste zei — „medium”, „ijskoud”. Het volgende artikel met zo’n variant krijgt die zonder te vragen.",
                Known = "Varianten in het menu",
                None = "Open één keer een artikel met maten en de varianten verschijnen hier. Of typ hieronder een eigen variant.",
                Custom = "Eigen variant",
                CustomAdd = "Toevoegen",
                Apply = "Toepassen",
                Clear = "Wissen",
                Cancel = "Annuleren",
            },
            /// <summary>Variant først</summary>
            ["no"] = En with
            {
                Cmd = "Variant først",
                CmdArmed = "Neste: {v}",
                CmdHint = "Velg størrelse eller variant før varen — i den rekkefølgen gjesten sier det",
                CmdArmedHint = "Gjelder neste vare som har den; trykk for å avbryte",
                Title = "Variant for neste vare",
                Body = "Velg det gjesten sa først — «medium», «iset». Neste vare med en slik variant får den uten å spørre.",
                Known = "Varianter i menyen",
                None = "Åpne en vare med størrelser én gang, så vises variantene her. Eller skriv inn din egen nedenfor.",
                Custom = "Egen variant",
                CustomAdd = "Legg til",
                Apply = "Bruk",
                Clear = "Fjern",
                Cancel = "Avbryt",
            },
            /// <summary>Najpierw wariant</summary>
            ["pl"] = En with
            {
                Cmd = "Najpierw wariant",
                CmdArmed = "Dalej: {v}",
                CmdHint = "Wybierz rozmiar lub wariant przed pozycją — w kolejności, w jakiej mówi go gość",
                CmdArmedHint = "Dotyczy następnej pozycji, która go ma; dotknij, aby anulować",
                Title = "Wariant dla następnej pozycji",
                Body = "Wybierz to, co gość powiedział najpierw — „średni”, „z lodem”. Następna pozycja z takim wariantem otrzyma go bez pytania.",
                Known = "Warianty w menu",
                None = "Otwórz raz pozycję z rozmiarami, a jej warianty pojawią się tutaj. Albo wpisz własny poniżej.",
                Custom = "Własny wariant",
                CustomAdd = "Dodaj",
                Apply = "Zastosuj",
                Clear = "Wyczyść",
                Cancel = "Anuluj",
            },
            /// <summary>Variante primeiro</summary>
            ["pt"] = En with
            {
                Cmd = "Variante primeiro",
                CmdArmed = "Próximo: {v}",
                CmdHint = "Escolha um tamanho ou variante antes do item — na ordem em que o cliente fala",
                CmdArmedHint = "Aplica-se ao próximo item que a tiver; toque para cancelar",
                Title = "Variante para o próximo item",
                Body = "Escolha o que o cliente disse primeiro — «médio», «gelado». O próximo item com essa variante a recebe sem perguntar.",
                Known = "Variantes no cardápio",
                None = "Abra uma vez um item com tamanhos e as variantes dele aparecem aqui. Ou digite a sua abaixo.",
                Custom = "Variante própria",
                CustomAdd = "Adicionar",
                Apply = "Aplicar",
                Clear = "Limpar",
                Cancel = "Cancelar",
            },
            /// <summary>Mai întâi varianta</summary>
            ["ro"] = En with
            {
                Cmd = "Mai întâi varianta",
                CmdArmed = "Următorul: {v}",
                CmdHint = "Alegeți o mărime sau o variantă înainte de articol — în ordinea în care o spune oaspetele",
                CmdArmedHint = "Se aplică următorului articol care o are; atingeți pentru a anula",
                Title = "Variantă pentru următorul articol",
                Body = "Alegeți ce a spus oaspetele primul — „mediu”, „cu gheață”. Următorul articol cu o astfel de variantă o primește fără întrebare.",
                Known = "Variante în meniu",
                None = "Deschideți o dată un articol cu mărimi și variantele lui apar aici. Sau scrieți una proprie mai jos.",
                Custom = "Variantă proprie",
                CustomAdd = "Adaugă",
                Apply = "Aplică",
                Clear = "Șterge",
                Cancel = "Anulează",
            },
            /// <summary>Вариант сначала</summary>
            ["ru"] = En with
            {
                Cmd = "Вариант сначала",
                CmdArmed = "Дальше: {v}",
                CmdHint = "Выбрать размер или вариант до позиции — в порядке речи гостя",
                CmdArmedHint = "Применится к следующей позиции, где он есть; коснитесь, чтобы снять",
                Title = "Вариант для следующей позиции",
                Body = "Выберите то, что гость назвал первым, — «средний», «айс». Следующая позиция с таким вариантом получит его без вопроса.",
                Known = "Варианты в меню",
                None = "Откройте один раз позицию с размерами — её варианты появятся здесь. Или впишите свой ниже.",
                Custom = "Свой вариант",
                CustomAdd = "Добавить",
                Apply = "Применить",
                Clear = "Снять",
                Cancel = "Отмена",
            },
            /// <summary>Fillimisht varianti</summary>
            ["sq"] = En with
            {
                Cmd = "Fillimisht varianti",
                CmdArmed = "Tjetri: {v}",
                CmdHint = "Zgjidhni madhësinë ose variantin para artikullit — sipas radhës që e thotë klienti",
                CmdArmedHint = "Zbatohet te artikulli tjetër që e ka; prekni për ta anuluar",
                Title = "Varianti për artikullin tjetër",
                Body = "Zgjidhni atë që tha klienti i pari — “mesatar”, “me akull”. Artikulli tjetër me një variant të tillë e merr pa pyetur.",
                Known = "Variantet në menu",
                None = "Hapni një herë një artikull me madhësi dhe variantet e tij shfaqen këtu. Ose shkruani më poshtë variantin tuaj.",
                Custom = "Variant i veçantë",
                CustomAdd = "Shto",
                Apply = "Apliko",
                Clear = "Pastro",
                Cancel = "Anulo",
            },
            /// <summary>Прво варијанта</summary>
            ["sr"] = En with
            {
                Cmd = "Прво варијанта",
                CmdArmed = "Следеће: {v}",
                CmdHint = "Изаберите величину или варијанту пре ставке — редом којим је гост изговара",
                CmdArmedHint = "Односи се на следећу ставку која је има; додирните да откажете",
                Title = "Варијанта за следећу ставку",
                Body = "Изаберите оно што је гост први рекао — „средње“, „ледено“. Следећа ставка са таквом варијантом добија је без питања.",
                Known = "Варијанте у менију",
                None = "Једном отворите ставку са величинама и њене варијанте појавиће се овде. Или упишите своју испод.",
                Custom = "Сопствена варијанта",
                CustomAdd = "Додај",
                Apply = "Примени",
                Clear = "Уклони",
                Cancel = "Откажи",
            },
            /// <summary>Variant först</summary>
            ["sv"] = En with
            {
                Cmd = "Variant först",
                CmdArmed = "Nästa: {v}",
                CmdHint = "Välj storlek eller variant före artikeln — i den ordning gästen säger det",
                CmdArmedHint = "Gäller nästa artikel som har den; tryck för att avbryta",
                Title = "Variant för nästa artikel",
                Body = "Välj det gästen sa först — ”medium”, ”iskall”. Nästa artikel med en sådan variant får den utan att fråga.",
                Known = "Varianter i menyn",
                None = "Öppna en artikel med storlekar en gång så visas dess varianter här. Eller skriv en egen nedan.",
                Custom = "Egen variant",
                CustomAdd = "Lägg till",
                Apply = "Tillämpa",
                Clear = "Rensa",
                Cancel = "Avbryt",
            },
            /// <summary>เลือกตัวเลือกก่อน</summary>
            ["th"] = En with
            {
                Cmd = "เลือกตัวเลือกก่อน",
                CmdArmed = "ถัดไป: {v}",
                CmdHint = "เลือกขนาดหรือตัวเลือกก่อนรายการ — ตามลำดับที่แขกพูด",
                CmdArmedHint = "ใช้กับรายการถัดไปที่มีตัวเลือกนี้ แตะเพื่อยกเลิก",
                Title = "ตัวเลือกสำหรับรายการถัดไป",
                Body = "เลือกสิ่งที่แขกพูดก่อน — “ปานกลาง”, “เย็น” รายการถัดไปที่มีตัวเลือกนี้จะใช้โดยไม่ถาม",
                Known = "ตัวเลือกในเมนู",
                None = "เปิดรายการที่มีขนาดสักครั้ง ตัวเลือกของรายการจะแสดงที่นี่ หรือพิมพ์ตัวเลือกของตัวเองด้านล่าง",
                Custom = "ตัวเลือกของตัวเอง",
                CustomAdd = "เพิ่ม",
                Apply = "นำไปใช้",
                Clear = "ล้าง",
                Cancel = "ยกเลิก",
            },
            /// <summary>Önce varyant</summary>
            ["tr"] = En with
            {
                Cmd = "Önce varyant",
                CmdArmed = "Sonraki: {v}",
                CmdHint = "Ürün öncesinde boyut veya varyant seçin — misafirin söylediği sırayla",
                CmdArmedHint = "Bunun olduğu sonraki ürüne uygulanır; iptal için dokunun",
                Title = "Sonraki ürün için varyant",
                Body = "Misafirin ilk söylediğini seçin — “orta”, “buzlu”. Böyle bir varyantı olan sonraki ürün bunu sormadan alır.",
                Known = "Menüdeki varyantlar",
                None = "Boyutları olan bir ürünü bir kez açın, varyantları burada görünür. Ya da aşağıya kendinizinkini yazın.",
                Custom = "Özel varyant",
                CustomAdd = "Ekle",
                Apply = "Uygula",
                Clear = "Temizle",
                Cancel = "İptal",
            },
            /// <summary>Спочатку варіант</summary>
            ["uk"] = En with
            {
                Cmd = "Спочатку варіант",
                CmdArmed = "Далі: {v}",
                CmdHint = "Оберіть розмір або варіант до позиції — у тому порядку, в якому його називає гість",
                CmdArmedHint = "Застосується до наступної позиції, де він є; торкніться, щоб зняти",
                Title = "Варіант для наступної позиції",
                Body = "Оберіть те, що гість назвав першим, — «середній», «айс». Наступна позиція з таким варіантом отримає його без запитання.",
                Known = "Варіанти в меню",
                None = "Відкрийте один раз позицію з розмірами — її варіанти з’являться тут. Або впишіть свій нижче.",
                Custom = "Свій варіант",
                CustomAdd = "Додати",
                Apply = "Застосувати",
                Clear = "Зняти",
                Cancel = "Скасувати",
            },
            /// <summary>پہلے ویریئنٹ</summary>
            ["ur"] = En with
            {
                Cmd = "پہلے ویریئنٹ",
                CmdArmed = "آگے: {v}",
                CmdHint = "آئٹم سے پہلے سائز یا ویریئنٹ چنیں — اسی ترتیب میں جس میں مہمان بولتا ہے",
                CmdArmedHint = "اگلے اس آئٹم پر لاگو ہوگا جس میں یہ ہو؛ منسوخ کرنے کے لیے ٹیپ کریں",
                Title = "اگلے آئٹم کے لیے ویریئنٹ",
                Body = "وہ چنیں جو مہمان نے پہلے کہا — “درمیانہ”، “آئسڈ”۔ ایسے ویریئنٹ والا اگلا آئٹم اسے بغیر پوچھے لے لیتا ہے۔",
                Known = "مینو میں ویریئنٹس",
                None = "سائز والا کوئی آئٹم ایک بار کھولیں، اس کے ویریئنٹس یہاں نظر آئیں گے۔ یا نیچے اپنا لکھیں۔",
                Custom = "اپنا ویریئنٹ",
                CustomAdd = "شامل کریں",
                Apply = "لاگو کریں",
                Clear = "صاف کریں",
                Cancel = "منسوخ کریں",
            },
            /// <summary>Avval variant</summary>
            ["uz"] = En with
            {
                Cmd = "Avval variant",
                CmdArmed = "Keyingi: {v}",
                CmdHint = "Pozitsiyadan oldin o‘lcham yoki variantni tanlang — mehmon aytgan tartibda",
                CmdArmedHint = "Variant bor keyingi pozitsiyaga qo‘llanadi; bekor qilish uchun bosing",
                Title = "Keyingi pozitsiya uchun variant",
                Body = "Mehmon birinchi aytganini tanlang — “o‘rtacha”, “muzli”. Bunday variantli keyingi pozitsiya uni so‘ramasdan oladi.",
                Known = "Menyudagi variantlar",
                None = "O‘lchamli pozitsiyani bir marta oching — variantlari shu yerda paydo bo‘ladi. Yoki pastga o‘zingiznikini yozing.",
                Custom = "Shaxsiy variant",
                CustomAdd = "Qo‘shish",
                Apply = "Qo‘llash",
                Clear = "Tozalash",
                Cancel = "Bekor qilish",
            },
            /// <summary>Chọn biến thể trước</summary>
            ["vi"] = En with
            {
                Cmd = "Chọn biến thể trước",
                CmdArmed = "Tiếp theo: {v}",
                CmdHint = "Chọn cỡ hoặc biến thể trước món — theo thứ tự khách nói",
                CmdArmedHint = "Áp dụng cho món tiếp theo có biến thể đó; chạm để hủy",
                Title = "Biến thể cho món tiếp theo",
                Body = "Chọn điều khách nói trước — “vừa”, “đá”. Món tiếp theo có biến thể đó sẽ nhận ngay mà không hỏi.",
                Known = "Biến thể trong thực đơn",
                None = "Mở một lần món có các cỡ, biến thể của món sẽ hiện ở đây. Hoặc nhập biến thể riêng bên dưới.",
                Custom = "Biến thể riêng",
                CustomAdd = "Thêm",
                Apply = "Áp dụng",
                Clear = "Xóa",
                Cancel = "Hủy",
            },
            /// <summary>先选规格</summary>
            ["zh"] = En with
            {
                Cmd = "先选规格",
                CmdArmed = "下一个：{v}",
                CmdHint = "在菜品之前选择规格或款式 — 按客人说的顺序",
                CmdArmedHint = "应用于下一个带有该规格的菜品；点按可取消",
                Title = "下一个菜品的规格",
                Body = "选择客人先说的内容 — “中杯”“冰的”。下一个带有此规格的菜品将直接采用，不再询问。",
                Known = "菜单中的规格",
                None = "打开一次带有规格的菜品，其规格就会出现在这里。也可以在下方输入自定义规格。",
                Custom = "自定义规格",
                CustomAdd = "添加",
                Apply = "应用",
                Clear = "清除",
                Cancel = "取消",
            },
        };

    /// <summary>
    /// The texts for the given locale, matched on its language part;
    /// an unknown locale gets the English texts.
    /// </summary>
    public static PosStickyVariantTexts ForLocale(string? locale)
    {
        // Builds the lookup key. Null becomes the empty string, surrounding spaces are cut,
        // letters are lowercased with invariant rules, and everything from the first '-' or '_' on
        // is dropped. The invariant lowercasing means "ID" becomes "id" even under a culture whose
        // own rules would lower "I" to a different letter. Splitting on both separators accepts
        // "pt-BR" and "zh_CN" alike, giving "pt" and "zh", and "zh-Hant-TW" also reduces to "zh".
        // Split always returns at least one element, so index 0 exists even for empty input; null
        // or "" give the key "", which matches no entry.
        string key = (locale ?? "").Trim().ToLowerInvariant()
            .Split('-', '_')[0];
        // Maps three alternate language codes onto the keys the dictionary uses. "nb" goes to the
        // "no" entry, while "iw" and "in", older codes for Hebrew and Indonesian that some
        // platforms still report, go to "he" and "id". Any other key passes through unchanged, so
        // a code such as "nn" finds no entry and falls back to English. The dictionary compares
        // keys ordinally, so this mapping and the lowercasing before it are what let "NB-no" reach
        // the "no" entry.
        key = key switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => key,
        };
        // Returns the matching entry, or the English instance when the key is not present. The
        // result is never null. A hit and a miss on "en" give back the same object, since the
        // dictionary stores En itself under "en". Example: "de-AT" becomes "de", which is found;
        // "xx-YY" becomes "xx", which is not found, so En is returned.
        return ByLocale.TryGetValue(key, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces the named placeholder <c>{name}</c> in <paramref name="s"/>
    /// with <paramref name="value"/>; there are no positional placeholders.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
}
