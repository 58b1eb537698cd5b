/*
 * Turns fixed allergen keys such as "milk" or "tree-nuts" into display names in many languages,
 * and picks one name table for a caller's locale string. The English, Russian and Georgian tables
 * are written out in full. Every entry in Locales is built by Over, which starts from a copy of
 * the English table and overwrites the translated keys. All tables are frozen dictionaries with
 * ordinal keys, created once during static initialization, so lookups are read-only and key
 * matching is case-sensitive. For reduces the requested locale to a lowercase language code and
 * returns the matching table, or English when no table exists.
 */
using System.Collections.Frozen;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Machine allergen key → customer-facing name. English is the always-on
/// fallback; Russian and Georgian are first-class; the rest are the most
/// common display locales.
/// </summary>
public static class AllergenNames
{
    /// <summary>
    /// Every Over-built table copies this one, so it must be initialized before Locales. Static
    /// property initializers run in declaration order; if Locales were moved above this property,
    /// Over would receive a null source and the type initializer would throw. Its fourteen keys
    /// define the allergen key set. A key added here shows up, in English, in every Locales table,
    /// but not in Ru or Ka. Keys compare ordinally, so "Milk" or "tree_nuts" find nothing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> En { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["gluten"]          = "Gluten",
        ["crustaceans"]     = "Crustaceans",
        ["egg"]             = "Eggs",
        ["fish"]            = "Fish",
        ["peanuts"]         = "Peanuts",
        ["soybeans"]        = "Soy",
        ["milk"]            = "Milk",
        ["tree-nuts"]       = "Tree nuts",
        ["celery"]          = "Celery",
        ["mustard"]         = "Mustard",
        ["sesame"]          = "Sesame",
        ["sulphur-dioxide"] = "Sulphites",
        ["lupin"]           = "Lupin",
        ["molluscs"]        = "Molluscs",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// This table is built directly, not through Over, so it holds only the keys written here. It
    /// currently lists the same fourteen keys as En. A key later added to En must also be added
    /// here, or lookups for it will miss in this table.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Ru { get; } = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["gluten"]="Глютен",["crustaceans"]="Ракообразные",["egg"]="Яйца",["fish"]="Рыба",["peanuts"]="Арахис",["soybeans"]="Соя",["milk"]="Молоко",["tree-nuts"]="Орехи",["celery"]="Сельдерей",["mustard"]="Горчица",["sesame"]="Кунжут",["sulphur-dioxide"]="Сульфиты",["lupin"]="Люпин",["molluscs"]="Моллюски",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Like Ru, this table is written out in full without the English copy, so its key list must be
    /// kept in step with En by hand. For returns it for "ka" and also for the bare code "ge".
    /// </summary>
    public static IReadOnlyDictionary<string, string> Ka { get; } = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["gluten"]="გლუტენი",["crustaceans"]="კიბოსნაირები",["egg"]="კვერცხი",["fish"]="თევზი",["peanuts"]="არაქისი",["soybeans"]="სოიო",["milk"]="რძე",["tree-nuts"]="თხილეული",["celery"]="ნიახური",["mustard"]="მდოგვი",["sesame"]="სეზამი",["sulphur-dioxide"]="სულფიტები",["lupin"]="ლუპინი",["molluscs"]="მოლუსკები",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Maps a lowercase language code to a full allergen table. Each value comes from Over, so a
    /// language that translated only some keys still returns English names for the rest. The codes
    /// here must stay lowercase and carry no region suffix, because For lowercases the caller's
    /// locale and keeps only what precedes the first hyphen or underscore before looking it up. An
    /// entry keyed "pt-BR" or "PT" could never be reached. Ru and Ka are kept outside this map, and
    /// For checks for them first.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Locales { get; } = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
    {
        ["ab"] = Over(("gluten","Глютен"),("crustaceans","Ракообразные"),("egg","Яйца"),("fish","Рыба"),("peanuts","Арахис"),("soybeans","Соя"),("milk","Молоко"),("tree-nuts","Орехи"),("celery","Сельдерей"),("mustard","Горчица"),("sesame","Кунжут"),("sulphur-dioxide","Сульфиты"),("lupin","Люпин"),("molluscs","Моллюски")),
        ["ar"] = Over(("gluten","غلوتين"),("crustaceans","قشريات"),("egg","بيض"),("fish","سمك"),("peanuts","فول سوداني"),("soybeans","صويا"),("milk","حليب"),("tree-nuts","مكسرات"),("celery","كرفس"),("mustard","خردل"),("sesame","سمسم"),("sulphur-dioxide","كبريتيت"),("lupin","ترمس"),("molluscs","رخويات")),
        ["az"] = Over(("gluten","Qlüten"),("crustaceans","Xərçəngkimilər"),("egg","Yumurta"),("fish","Balıq"),("peanuts","Yer fındığı"),("soybeans","Soya"),("milk","Süd"),("tree-nuts","Qoz-fındıq"),("celery","Kərəviz"),("mustard","Xardal"),("sesame","Küncüt"),("sulphur-dioxide","Sulfitlər"),("lupin","Lüpin"),("molluscs","Molyusklar")),
        ["bg"] = Over(("gluten","Глутен"),("crustaceans","Ракообразни"),("egg","Яйца"),("fish","Риба"),("peanuts","Фъстъци"),("soybeans","Соя"),("milk","Мляко"),("tree-nuts","Ядки"),("celery","Целина"),("mustard","Горчица"),("sesame","Сусам"),("sulphur-dioxide","Сулфити"),("lupin","Лупина"),("molluscs","Мекотели")),
        ["bn"] = Over(("gluten","গ্লুটেন"),("crustaceans","চিংড়ি-কাঁকড়া"),("egg","ডিম"),("fish","মাছ"),("peanuts","চিনাবাদাম"),("soybeans","সয়া"),("milk","দুধ"),("tree-nuts","বাদাম"),("celery","সেলারি"),("mustard","সরিষা"),("sesame","তিল"),("sulphur-dioxide","সালফাইট"),("lupin","লুপিন"),("molluscs","শামুক-ঝিনুক")),
        ["cs"] = Over(("gluten","Lepek"),("crustaceans","Korýši"),("egg","Vejce"),("fish","Ryby"),("peanuts","Arašídy"),("soybeans","Sója"),("milk","Mléko"),("tree-nuts","Skořápkové plody"),("celery","Celer"),("mustard","Hořčice"),("sesame","Sezam"),("sulphur-dioxide","Siřičitany"),("lupin","Vlčí bob"),("molluscs","Měkkýši")),
        ["da"] = Over(("gluten","Gluten"),("crustaceans","Krebsdyr"),("egg","Æg"),("fish","Fisk"),("peanuts","Jordnødder"),("soybeans","Soja"),("milk","Mælk"),("tree-nuts","Nødder"),("celery","Selleri"),("mustard","Sennep"),("sesame","Sesam"),("sulphur-dioxide","Sulfitter"),("lupin","Lupin"),("molluscs","Bløddyr")),
        ["de"] = Over(("gluten","Gluten"),("crustaceans","Krebstiere"),("egg","Eier"),("fish","Fisch"),("peanuts","Erdnüsse"),("soybeans","Soja"),("milk","Milch"),("tree-nuts","Schalenfrüchte"),("celery","Sellerie"),("mustard","Senf"),("sesame","Sesam"),("sulphur-dioxide","Sulfite"),("lupin","Lupinen"),("molluscs","Weichtiere")),
        ["el"] = Over(("gluten","Γλουτένη"),("crustaceans","Καρκινοειδή"),("egg","Αυγά"),("fish","Ψάρι"),("peanuts","Αράπικα φιστίκια"),("soybeans","Σόγια"),("milk","Γάλα"),("tree-nuts","Ξηροί καρποί"),("celery","Σέλινο"),("mustard","Μουστάρδα"),("sesame","Σουσάμι"),("sulphur-dioxide","Θειώδη"),("lupin","Λούπινο"),("molluscs","Μαλάκια")),
        ["es"] = Over(("gluten","Gluten"),("crustaceans","Crustáceos"),("egg","Huevos"),("fish","Pescado"),("peanuts","Cacahuetes"),("soybeans","Soja"),("milk","Leche"),("tree-nuts","Frutos de cáscara"),("celery","Apio"),("mustard","Mostaza"),("sesame","Sésamo"),("sulphur-dioxide","Sulfitos"),("lupin","Altramuces"),("molluscs","Moluscos")),
        ["fa"] = Over(("gluten","گلوتن"),("crustaceans","سخت\u200Cپوستان"),("egg","تخم\u200Cمرغ"),("fish","ماهی"),("peanuts","بادام\u200Cزمینی"),("soybeans","سویا"),("milk","شیر"),("tree-nuts","مغزها"),("celery","کرفس"),("mustard","خردل"),("sesame","کنجد"),("sulphur-dioxide","سولفیت"),("lupin","لوپین"),("molluscs","نرم\u200Cتنان")),
        ["fi"] = Over(("gluten","Gluteeni"),("crustaceans","Äyriäiset"),("egg","Kananmuna"),("fish","Kala"),("peanuts","Maapähkinä"),("soybeans","Soija"),("milk","Maito"),("tree-nuts","Pähkinät"),("celery","Selleri"),("mustard","Sinappi"),("sesame","Seesami"),("sulphur-dioxide","Sulfiitit"),("lupin","Lupiini"),("molluscs","Nilviäiset")),
        ["fr"] = Over(("gluten","Gluten"),("crustaceans","Crustacés"),("egg","Œufs"),("fish","Poissons"),("peanuts","Arachides"),("soybeans","Soja"),("milk","Lait"),("tree-nuts","Fruits à coque"),("celery","Céleri"),("mustard","Moutarde"),("sesame","Sésame"),("sulphur-dioxide","Sulfites"),("lupin","Lupin"),("molluscs","Mollusques")),
        ["he"] = Over(("gluten","גלוטן"),("crustaceans","סרטנים"),("egg","ביצים"),("fish","דגים"),("peanuts","בוטנים"),("soybeans","סויה"),("milk","חלב"),("tree-nuts","אגוזים"),("celery","סלרי"),("mustard","חרדל"),("sesame","שומשום"),("sulphur-dioxide","סולפיטים"),("lupin","תורמוס"),("molluscs","רכיכות")),
        ["hi"] = Over(("gluten","ग्लूटेन"),("crustaceans","क्रस्टेशियन"),("egg","अंडे"),("fish","मछली"),("peanuts","मूँगफली"),("soybeans","सोया"),("milk","दूध"),("tree-nuts","मेवे"),("celery","सेलरी"),("mustard","सरसों"),("sesame","तिल"),("sulphur-dioxide","सल्फ़ाइट"),("lupin","ल्यूपिन"),("molluscs","मोलस्क")),
        ["hr"] = Over(("gluten","Gluten"),("crustaceans","Rakovi"),("egg","Jaja"),("fish","Riba"),("peanuts","Kikiriki"),("soybeans","Soja"),("milk","Mlijeko"),("tree-nuts","Orašasti plodovi"),("celery","Celer"),("mustard","Gorušica"),("sesame","Sezam"),("sulphur-dioxide","Sulfiti"),("lupin","Lupina"),("molluscs","Mekušci")),
        ["hu"] = Over(("gluten","Glutén"),("crustaceans","Rákfélék"),("egg","Tojás"),("fish","Hal"),("peanuts","Földimogyoró"),("soybeans","Szója"),("milk","Tej"),("tree-nuts","Diófélék"),("celery","Zeller"),("mustard","Mustár"),("sesame","Szezám"),("sulphur-dioxide","Szulfitok"),("lupin","Csillagfürt"),("molluscs","Puhatestűek")),
        ["hy"] = Over(("gluten","Սնձան"),("crustaceans","Խեցգետնանմաններ"),("egg","Ձու"),("fish","Ձուկ"),("peanuts","Գետնանուշ"),("soybeans","Սոյա"),("milk","Կաթ"),("tree-nuts","Ընկույզներ"),("celery","Նեխուր"),("mustard","Մանանեխ"),("sesame","Քնջութ"),("sulphur-dioxide","Սուլֆիտներ"),("lupin","Լուպին"),("molluscs","Փափկամարմիններ")),
        ["id"] = Over(("gluten","Gluten"),("crustaceans","Krustasea"),("egg","Telur"),("fish","Ikan"),("peanuts","Kacang tanah"),("soybeans","Kedelai"),("milk","Susu"),("tree-nuts","Kacang pohon"),("celery","Seledri"),("mustard","Mustard"),("sesame","Wijen"),("sulphur-dioxide","Sulfit"),("lupin","Lupin"),("molluscs","Moluska")),
        ["it"] = Over(("gluten","Glutine"),("crustaceans","Crostacei"),("egg","Uova"),("fish","Pesce"),("peanuts","Arachidi"),("soybeans","Soia"),("milk","Latte"),("tree-nuts","Frutta a guscio"),("celery","Sedano"),("mustard","Senape"),("sesame","Sesamo"),("sulphur-dioxide","Solfiti"),("lupin","Lupini"),("molluscs","Molluschi")),
        ["ja"] = Over(("gluten","小麦(グルテン)"),("crustaceans","甲殻類"),("egg","卵"),("fish","魚"),("peanuts","落花生"),("soybeans","大豆"),("milk","乳"),("tree-nuts","木の実"),("celery","セロリ"),("mustard","マスタード"),("sesame","ごま"),("sulphur-dioxide","亜硫酸塩"),("lupin","ルピナス"),("molluscs","軟体動物")),
        ["kk"] = Over(("gluten","Глютен"),("crustaceans","Шаянтәрізділер"),("egg","Жұмыртқа"),("fish","Балық"),("peanuts","Жержаңғақ"),("soybeans","Соя"),("milk","Сүт"),("tree-nuts","Жаңғақтар"),("celery","Балдыркөк"),("mustard","Қыша"),("sesame","Күнжіт"),("sulphur-dioxide","Сульфиттер"),("lupin","Люпин"),("molluscs","Моллюскалар")),
        ["ko"] = Over(("gluten","글루텐"),("crustaceans","갑각류"),("egg","달걀"),("fish","생선"),("peanuts","땅콩"),("soybeans","대두"),("milk","우유"),("tree-nuts","견과류"),("celery","셀러리"),("mustard","겨자"),("sesame","참깨"),("sulphur-dioxide","아황산염"),("lupin","루핀"),("molluscs","연체동물")),
        ["lt"] = Over(("gluten","Glitimas"),("crustaceans","Vėžiagyviai"),("egg","Kiaušiniai"),("fish","Žuvis"),("peanuts","Žemės riešutai"),("soybeans","Sojos"),("milk","Pienas"),("tree-nuts","Riešutai"),("celery","Salierai"),("mustard","Garstyčios"),("sesame","Sezamas"),("sulphur-dioxide","Sulfitai"),("lupin","Lubinai"),("molluscs","Moliuskai")),
        ["mk"] = Over(("gluten","Глутен"),("crustaceans","Ракови"),("egg","Јајца"),("fish","Риба"),("peanuts","Кикиритки"),("soybeans","Соја"),("milk","Млеко"),("tree-nuts","Јаткасти плодови"),("celery","Целер"),("mustard","Сенф"),("sesame","Сусам"),("sulphur-dioxide","Сулфити"),("lupin","Лупина"),("molluscs","Мекотели")),
        ["ms"] = Over(("gluten","Gluten"),("crustaceans","Krustasea"),("egg","Telur"),("fish","Ikan"),("peanuts","Kacang tanah"),("soybeans","Soya"),("milk","Susu"),("tree-nuts","Kekacang pokok"),("celery","Saderi"),("mustard","Mustard"),("sesame","Bijan"),("sulphur-dioxide","Sulfit"),("lupin","Lupin"),("molluscs","Moluska")),
        ["mt"] = Over(("gluten","Glutina"),("crustaceans","Krostaċji"),("egg","Bajd"),("fish","Ħut"),("peanuts","Karawett"),("soybeans","Soja"),("milk","Ħalib"),("tree-nuts","Ġewż"),("celery","Karfus"),("mustard","Mustarda"),("sesame","Ġulġlien"),("sulphur-dioxide","Sulfiti"),("lupin","Lupini"),("molluscs","Molluski")),
        ["nl"] = Over(("gluten","Gluten"),("crustaceans","Schaaldieren"),("egg","Eieren"),("fish","Vis"),("peanuts","Pinda's"),("soybeans","Soja"),("milk","Melk"),("tree-nuts","Noten"),("celery","Selderij"),("mustard","Mosterd"),("sesame","Sesam"),("sulphur-dioxide","Sulfieten"),("lupin","Lupine"),("molluscs","Weekdieren")),
        ["no"] = Over(("gluten","Gluten"),("crustaceans","Skalldyr"),("egg","Egg"),("fish","Fisk"),("peanuts","Peanøtter"),("soybeans","Soya"),("milk","Melk"),("tree-nuts","Nøtter"),("celery","Selleri"),("mustard","Sennep"),("sesame","Sesam"),("sulphur-dioxide","Sulfitt"),("lupin","Lupin"),("molluscs","Bløtdyr")),
        ["pl"] = Over(("gluten","Gluten"),("crustaceans","Skorupiaki"),("egg","Jaja"),("fish","Ryby"),("peanuts","Orzeszki ziemne"),("soybeans","Soja"),("milk","Mleko"),("tree-nuts","Orzechy"),("celery","Seler"),("mustard","Gorczyca"),("sesame","Sezam"),("sulphur-dioxide","Siarczyny"),("lupin","Łubin"),("molluscs","Mięczaki")),
        ["pt"] = Over(("gluten","Glúten"),("crustaceans","Crustáceos"),("egg","Ovos"),("fish","Peixes"),("peanuts","Amendoim"),("soybeans","Soja"),("milk","Leite"),("tree-nuts","Castanhas"),("celery","Aipo"),("mustard","Mostarda"),("sesame","Gergelim"),("sulphur-dioxide","Sulfitos"),("lupin","Tremoço"),("molluscs","Moluscos")),
        ["ro"] = Over(("gluten","Gluten"),("crustaceans","Crustacee"),("egg","Ouă"),("fish","Pește"),("peanuts","Arahide"),("soybeans","Soia"),("milk","Lapte"),("tree-nuts","Fructe cu coajă"),("celery","Țelină"),("mustard","Muștar"),("sesame","Susan"),("sulphur-dioxide","Sulfiți"),("lupin","Lupin"),("molluscs","Moluște")),
        ["sq"] = Over(("gluten","Gluten"),("crustaceans","Krustace"),("egg","Vezë"),("fish","Peshk"),("peanuts","Kikirikë"),("soybeans","Soje"),("milk","Qumësht"),("tree-nuts","Arra"),("celery","Selino"),("mustard","Mustardë"),("sesame","Susam"),("sulphur-dioxide","Sulfite"),("lupin","Lupinë"),("molluscs","Molusqe")),
        ["sr"] = Over(("gluten","Gluten"),("crustaceans","Rakovi"),("egg","Jaja"),("fish","Riba"),("peanuts","Kikiriki"),("soybeans","Soja"),("milk","Mleko"),("tree-nuts","Orašasti plodovi"),("celery","Celer"),("mustard","Senf"),("sesame","Susam"),("sulphur-dioxide","Sulfiti"),("lupin","Lupina"),("molluscs","Mekušci")),
        ["sv"] = Over(("gluten","Gluten"),("crustaceans","Kräftdjur"),("egg","Ägg"),("fish","Fisk"),("peanuts","Jordnötter"),("soybeans","Soja"),("milk","Mjölk"),("tree-nuts","Nötter"),("celery","Selleri"),("mustard","Senap"),("sesame","Sesam"),("sulphur-dioxide","Sulfiter"),("lupin","Lupin"),("molluscs","Blötdjur")),
        ["th"] = Over(("gluten","กลูเตน"),("crustaceans","สัตว์มีเปลือก"),("egg","ไข่"),("fish","ปลา"),("peanuts","ถั่วลิสง"),("soybeans","ถั่วเหลือง"),("milk","นม"),("tree-nuts","ถั่วเปลือกแข็ง"),("celery","ขึ้นฉ่าย"),("mustard","มัสตาร์ด"),("sesame","งา"),("sulphur-dioxide","ซัลไฟต์"),("lupin","ลูพิน"),("molluscs","หอยและปลาหมึก")),
        ["tr"] = Over(("gluten","Gluten"),("crustaceans","Kabuklular"),("egg","Yumurta"),("fish","Balık"),("peanuts","Yer fıstığı"),("soybeans","Soya"),("milk","Süt"),("tree-nuts","Sert kabuklu yemişler"),("celery","Kereviz"),("mustard","Hardal"),("sesame","Susam"),("sulphur-dioxide","Sülfitler"),("lupin","Acı bakla"),("molluscs","Yumuşakçalar")),
        ["uk"] = Over(("gluten","Глютен"),("crustaceans","Ракоподібні"),("egg","Яйця"),("fish","Риба"),("peanuts","Арахіс"),("soybeans","Соя"),("milk","Молоко"),("tree-nuts","Горіхи"),("celery","Селера"),("mustard","Гірчиця"),("sesame","Кунжут"),("sulphur-dioxide","Сульфіти"),("lupin","Люпин"),("molluscs","Молюски")),
        ["ur"] = Over(("gluten","گلوٹن"),("crustaceans","جھینگا/کیکڑا"),("egg","انڈے"),("fish","مچھلی"),("peanuts","مونگ پھلی"),("soybeans","سویا"),("milk","دودھ"),("tree-nuts","خشک میوے"),("celery","اجوائن کا پتا"),("mustard","رائی"),("sesame","تل"),("sulphur-dioxide","سلفائٹس"),("lupin","لوپن"),("molluscs","گھونگھے/سیپ")),
        ["uz"] = Over(("gluten","Glyuten"),("crustaceans","Qisqichbaqasimonlar"),("egg","Tuxum"),("fish","Baliq"),("peanuts","Yeryong‘oq"),("soybeans","Soya"),("milk","Sut"),("tree-nuts","Yong‘oqlar"),("celery","Selderey"),("mustard","Xantal"),("sesame","Kunjut"),("sulphur-dioxide","Sulfitlar"),("lupin","Lyupin"),("molluscs","Mollyuskalar")),
        ["vi"] = Over(("gluten","Gluten"),("crustaceans","Giáp xác"),("egg","Trứng"),("fish","Cá"),("peanuts","Đậu phộng"),("soybeans","Đậu nành"),("milk","Sữa"),("tree-nuts","Hạt cây"),("celery","Cần tây"),("mustard","Mù tạt"),("sesame","Mè"),("sulphur-dioxide","Sulfit"),("lupin","Đậu lupin"),("molluscs","Nhuyễn thể")),
        ["zh"] = Over(("gluten","麸质"),("crustaceans","甲壳类"),("egg","蛋类"),("fish","鱼类"),("peanuts","花生"),("soybeans","大豆"),("milk","乳制品"),("tree-nuts","坚果"),("celery","芹菜"),("mustard","芥末"),("sesame","芝麻"),("sulphur-dioxide","亚硫酸盐"),("lupin","羽扇豆"),("molluscs","软体动物")),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Builds one locale's table by laying translated pairs over English, so the result always
    /// contains every key in En plus any extra keys passed in.
    /// </summary>
    static IReadOnlyDictionary<string, string> Over(params (string Key, string Name)[] names)
    {
        // Copying En first is what gives untranslated keys their English name. For example,
        // Over(("milk","Lait")) on its own would still map "egg" to "Eggs" and return fourteen
        // entries.
        var d = new Dictionary<string, string>(En, StringComparer.Ordinal);
        // Indexer assignment overwrites instead of throwing. A pair whose key is already in En
        // replaces the English name, and a key absent from En is added. If the same key appears
        // twice in names, the later pair wins.
        foreach (var (key, name) in names) d[key] = name;
        // The mutable copy is used only to build this result and is then discarded. The frozen,
        // read-optimized dictionary is what gets stored as the Locales value. Using the ordinal
        // comparer again keeps key matching identical to En.
        return d.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// This method never returns null: a null, empty or unrecognized locale yields En. Traces:
    /// "pt-BR" becomes "pt-br", then "pt", and returns Locales["pt"]. "zh_Hant_TW" reduces to "zh".
    /// "RU" lowercases to "ru" and returns Ru. "xx-YY" reduces to "xx", which has no table, so it
    /// returns En.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string locale)
    {
        // Null is replaced with an empty string before lowercasing, so the call cannot throw on a
        // null argument. Invariant lowercasing makes the result independent of the current
        // culture. For example, "IT" always becomes "it", whereas a culture-sensitive lowercase
        // under Turkish rules would give a dotless i that matches no table.
        var l = (locale ?? "").ToLowerInvariant();
        // The "ge" check runs on the whole lowercased string before splitting, so only a bare "ge"
        // is redirected to "ka". Input such as "ge-GE" reduces to "ge" after the split and, with
        // no table for that code, resolves to English. Splitting on '-' or '_' and keeping the
        // first piece drops region and script parts. An empty string splits into a single empty
        // piece, so index zero is always valid and the empty code falls through to En.
        l = l == "ge" ? "ka" : l.Split('-', '_')[0];
        // Ru and Ka are matched explicitly because they are not keys in Locales. Any other code is
        // looked up in Locales, where GetValueOrDefault returns null for a missing code and the
        // null-coalescing operator supplies En.
        return l switch
        {
            "ru" => Ru,
            "ka" => Ka,
            _ => Locales.GetValueOrDefault(l) ?? En,
        };
    }
}
