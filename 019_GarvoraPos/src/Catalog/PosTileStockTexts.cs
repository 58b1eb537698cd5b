/*
 * Supplies the localized strings a catalog tile shows about stock: a low-stock line, a title with
 * quantity and read time, a stale-data warning, an out-of-stock notice saying the sale is not
 * blocked, and short unit suffixes. Each string is an init-only property whose initializer holds
 * the English text. A translation that leaves a property unset therefore inherits the English
 * value for that property alone. A static dictionary maps locale codes to instances built once at
 * type initialization. ForLocale passes the caller's locale through PosCatalogSearchTexts.Lang,
 * looks the result up in that dictionary, and returns En when nothing matches.
 */
using System;
using System.Collections.Generic;
using Garvora.Pos.Host;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Tile stock line, stale warning and unit suffixes per locale; the locale code is resolved
/// the same way as in <see cref="PosCatalogSearchTexts"/>.
/// </summary>
public sealed record PosTileStockTexts
{
    /// <summary>EN, unknown locale, and source for missing <c>ByLocale</c> entries.</summary>
    public static readonly PosTileStockTexts En = new();

    /// <summary>
    /// Keys are compared ordinally, so a lookup hits only when PosCatalogSearchTexts.Lang returns
    /// exactly one of these lowercase codes; any other result misses, and ForLocale then returns
    /// En. This initializer reads En, which works only because static field initializers run in
    /// textual order and En is declared above; moving ByLocale above En would store null under
    /// "en". The entries use indexer initializers, which assign through the setter, so a repeated
    /// key would silently replace the earlier entry rather than throw. The "ab" entry sets nothing:
    /// it is a separate instance, but record value equality makes it compare equal to En.
    /// </summary>
    private static readonly Dictionary<string, PosTileStockTexts> ByLocale =
        new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ab"] = new PosTileStockTexts(),
            ["ar"] = new PosTileStockTexts
            {
                Low = "قليل: {qty}",
                Title = "في المخزون بهذا الفرع: {qty} (حتى {time})",
                StaleTitle = "قد يكون المخزون قديمًا — آخر قراءة في {time}",
                OutTitle = "غير متوفر حسب سجلات المستودع — لا يُمنع البيع",
                UnitPortion = "حصة",
                UnitPcs = "قطعة",
                UnitKg = "كغ",
                UnitG = "غ",
                UnitL = "ل",
                UnitMl = "مل"
            },
            ["az"] = new PosTileStockTexts
            {
                Low = "Az: {qty}",
                Title = "Bu məkanın anbarında: {qty} ({time} üzrə)",
                StaleTitle = "Qalıq köhnəlmiş ola bilər — son oxunma: {time}",
                OutTitle = "Anbar qeydlərinə görə məhsul yoxdur — satış bloklanmır",
                UnitPortion = "por.",
                UnitPcs = "ədəd",
                UnitKg = "kq",
                UnitG = "q"
            },
            ["bg"] = new PosTileStockTexts
            {
                Low = "Малко: {qty}",
                Title = "В наличност в този обект: {qty} (към {time})",
                StaleTitle = "Наличността може да е остаряла — последно прочетена в {time}",
                OutTitle = "Няма наличност по складовите записи — продажбата не е блокирана",
                UnitPortion = "пор.",
                UnitPcs = "бр.",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["bn"] = new PosTileStockTexts
            {
                Low = "কম: {qty}",
                Title = "এই লোকেশনের মজুতে: {qty} ({time} পর্যন্ত)",
                StaleTitle = "মজুত পুরোনো হতে পারে — শেষবার পড়া হয়েছে {time}-এ",
                OutTitle = "গুদামের রেকর্ড অনুযায়ী মজুত নেই — বিক্রি আটকানো হয় না",
                UnitPortion = "সার্ভ.",
                UnitPcs = "পিস",
                UnitKg = "কেজি",
                UnitG = "গ্রাম",
                UnitL = "লি.",
                UnitMl = "মিলি"
            },
            ["cs"] = new PosTileStockTexts
            {
                Low = "Málo: {qty}",
                Title = "Skladem v této provozovně: {qty} (k {time})",
                StaleTitle = "Stav skladu může být zastaralý — naposledy načteno v {time}",
                OutTitle = "Podle skladové evidence není skladem — prodej není blokován",
                UnitPortion = "por.",
                UnitPcs = "ks"
            },
            ["da"] = new PosTileStockTexts
            {
                Low = "Lavt: {qty}",
                Title = "På lager på dette sted: {qty} (pr. {time})",
                StaleTitle = "Lagerbeholdningen kan være forældet — sidst læst {time}",
                OutTitle = "Udsolgt ifølge lagerregistret — salget blokeres ikke",
                UnitPortion = "port.",
                UnitPcs = "stk"
            },
            ["de"] = new PosTileStockTexts
            {
                Low = "Wenig: {qty}",
                Title = "Auf Lager an diesem Standort: {qty} (Stand {time})",
                StaleTitle = "Der Bestand ist möglicherweise veraltet — zuletzt gelesen um {time}",
                OutTitle = "Laut Lagerbuchung nicht auf Lager — der Verkauf wird nicht blockiert",
                UnitPortion = "Port.",
                UnitPcs = "Stk"
            },
            ["el"] = new PosTileStockTexts
            {
                Low = "Λίγο: {qty}",
                Title = "Σε απόθεμα σε αυτό το κατάστημα: {qty} (από {time})",
                StaleTitle = "Το απόθεμα μπορεί να είναι παλιό — τελευταία ανάγνωση στις {time}",
                OutTitle = "Εκτός αποθέματος σύμφωνα με τα αρχεία της αποθήκης — η πώληση δεν μπλοκάρεται",
                UnitPortion = "μερ.",
                UnitPcs = "τεμ",
                UnitKg = "κιλό",
                UnitG = "γρ",
                UnitL = "λ",
                UnitMl = "μλ"
            },
            ["es"] = new PosTileStockTexts
            {
                Low = "Poco: {qty}",
                Title = "En stock en este local: {qty} (a las {time})",
                StaleTitle = "Es posible que el stock no esté actualizado — última lectura a las {time}",
                OutTitle = "Sin stock según los registros del almacén — la venta no se bloquea",
                UnitPortion = "rac.",
                UnitPcs = "uds"
            },
            ["fa"] = new PosTileStockTexts
            {
                Low = "کم: {qty}",
                Title = "موجودی این شعبه: {qty} (تا {time})",
                StaleTitle = "موجودی ممکن است قدیمی باشد — آخرین خواندن در {time}",
                OutTitle = "طبق ثبت انبار موجود نیست — فروش مسدود نمی\u200Cشود",
                UnitPortion = "پرس",
                UnitPcs = "عدد",
                UnitKg = "کیلوگرم",
                UnitG = "گرم",
                UnitL = "لیتر",
                UnitMl = "میلی\u200Cلیتر"
            },
            ["fi"] = new PosTileStockTexts
            {
                Low = "Vähän: {qty}",
                Title = "Varastossa tässä toimipisteessä: {qty} ({time} mukaan)",
                StaleTitle = "Saldo voi olla vanhentunut — viimeksi luettu {time}",
                OutTitle = "Loppu varastokirjausten mukaan — myyntiä ei estetä",
                UnitPortion = "ann.",
                UnitPcs = "kpl"
            },
            ["fr"] = new PosTileStockTexts
            {
                Low = "Faible : {qty}",
                Title = "En stock dans cet établissement : {qty} (à {time})",
                StaleTitle = "Le stock est peut-être obsolète — dernière lecture à {time}",
                OutTitle = "Rupture de stock d’après les registres de l’entrepôt — la vente n’est pas bloquée",
                UnitPortion = "port."
            },
            ["he"] = new PosTileStockTexts
            {
                Low = "מעט: {qty}",
                Title = "במלאי בסניף זה: {qty} (נכון ל-{time})",
                StaleTitle = "ייתכן שהמלאי לא מעודכן — נקרא לאחרונה ב-{time}",
                OutTitle = "אזל לפי רישומי המחסן — המכירה אינה נחסמת",
                UnitPortion = "מנות",
                UnitPcs = "יח׳",
                UnitKg = "ק\"ג",
                UnitG = "גר׳",
                UnitL = "ל׳",
                UnitMl = "מ\"ל"
            },
            ["hi"] = new PosTileStockTexts
            {
                Low = "कम: {qty}",
                Title = "इस लोकेशन के स्टॉक में: {qty} ({time} तक)",
                StaleTitle = "स्टॉक पुराना हो सकता है — आख़िरी बार {time} पर पढ़ा गया",
                OutTitle = "गोदाम के रिकॉर्ड के अनुसार स्टॉक में नहीं — बिक्री रोकी नहीं जाती",
                UnitPortion = "सर्व.",
                UnitPcs = "नग",
                UnitKg = "किग्रा",
                UnitG = "ग्रा",
                UnitL = "ली.",
                UnitMl = "मिली"
            },
            ["hr"] = new PosTileStockTexts
            {
                Low = "Malo: {qty}",
                Title = "Na zalihi na ovoj lokaciji: {qty} (od {time})",
                StaleTitle = "Zaliha možda nije ažurna — zadnje čitanje u {time}",
                OutTitle = "Nema na zalihi prema skladišnoj evidenciji — prodaja nije blokirana",
                UnitPortion = "por.",
                UnitPcs = "kom"
            },
            ["hu"] = new PosTileStockTexts
            {
                Low = "Kevés: {qty}",
                Title = "Készleten ezen a helyen: {qty} ({time} állapot szerint)",
                StaleTitle = "A készlet elavult lehet — utoljára ekkor olvasva: {time}",
                OutTitle = "A raktári nyilvántartás szerint nincs készleten — az eladás nem tiltott",
                UnitPortion = "adag",
                UnitPcs = "db"
            },
            ["hy"] = new PosTileStockTexts
            {
                Low = "Քիչ: {qty}",
                Title = "Պահեստում այս մասնաճյուղում: {qty} ({time}-ի դրությամբ)",
                StaleTitle = "Մնացորդը կարող է հնացած լինել — վերջին անգամ կարդացվել է {time}-ին",
                OutTitle = "Ըստ պահեստի՝ ապրանք չկա — վաճառքը չի արգելափակվում",
                UnitPortion = "բաժ.",
                UnitPcs = "հատ",
                UnitKg = "կգ",
                UnitG = "գ",
                UnitL = "լ",
                UnitMl = "մլ"
            },
            ["id"] = new PosTileStockTexts
            {
                Low = "Sedikit: {qty}",
                Title = "Stok di lokasi ini: {qty} (per {time})",
                StaleTitle = "Stok mungkin sudah usang — terakhir dibaca pukul {time}",
                OutTitle = "Stok habis menurut catatan gudang — penjualan tidak diblokir",
                UnitPortion = "porsi"
            },
            ["it"] = new PosTileStockTexts
            {
                Low = "Poco: {qty}",
                Title = "Disponibile in questa sede: {qty} (alle {time})",
                StaleTitle = "La giacenza potrebbe non essere aggiornata — ultima lettura alle {time}",
                OutTitle = "Esaurito secondo i registri di magazzino — la vendita non è bloccata",
                UnitPortion = "porz.",
                UnitPcs = "pz"
            },
            ["ja"] = new PosTileStockTexts
            {
                Low = "残りわずか: {qty}",
                Title = "この店舗の在庫: {qty}（{time}時点）",
                StaleTitle = "在庫が古い可能性があります — 最終取得は{time}",
                OutTitle = "倉庫の記録では在庫切れ — 販売はブロックされません",
                UnitPortion = "人前",
                UnitPcs = "個",
                UnitKg = "キログラム",
                UnitG = "グラム",
                UnitL = "リットル",
                UnitMl = "ミリリットル"
            },
            ["ka"] = new PosTileStockTexts
            {
                Low = "ცოტა: {qty}",
                Title = "ობიექტის საწყობში: {qty} ({time}-ის მდგომარეობით)",
                StaleTitle = "ნაშთი შეიძლება მოძველდეს — წაკითხულია {time}-ზე",
                OutTitle = "საწყობის მიხედვით პროდუქტი არ არის — გაყიდვა არ იბლოკება",
                UnitPortion = "ულუფა",
                UnitPcs = "ც.",
                UnitKg = "კგ",
                UnitG = "გ",
                UnitL = "ლ",
                UnitMl = "მლ"
            },
            ["kk"] = new PosTileStockTexts
            {
                Low = "Аз: {qty}",
                Title = "Осы локацияның қоймасында: {qty} ({time} жағдайы бойынша)",
                StaleTitle = "Қалдық ескірген болуы мүмкін — соңғы оқу: {time}",
                OutTitle = "Қойма бойынша тауар жоқ — сатылым бұғатталмайды",
                UnitPortion = "порц.",
                UnitPcs = "дана",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["ko"] = new PosTileStockTexts
            {
                Low = "부족: {qty}",
                Title = "이 매장 재고: {qty} ({time} 기준)",
                StaleTitle = "재고가 오래된 정보일 수 있음 — 마지막 조회 {time}",
                OutTitle = "창고 기록상 재고 없음 — 판매는 차단되지 않음",
                UnitPortion = "인분",
                UnitPcs = "개",
                UnitKg = "킬로그램",
                UnitG = "그램",
                UnitL = "리터",
                UnitMl = "밀리리터"
            },
            ["lt"] = new PosTileStockTexts
            {
                Low = "Mažai: {qty}",
                Title = "Sandėlyje šioje vietoje: {qty} ({time} duomenimis)",
                StaleTitle = "Likutis gali būti pasenęs — paskutinį kartą nuskaitytas {time}",
                OutTitle = "Pagal sandėlio apskaitą prekės nėra — pardavimas neblokuojamas",
                UnitPortion = "por.",
                UnitPcs = "vnt."
            },
            ["mk"] = new PosTileStockTexts
            {
                Low = "Малку: {qty}",
                Title = "На залиха на оваа локација: {qty} (од {time})",
                StaleTitle = "Залихата можеби е застарена — последно читање во {time}",
                OutTitle = "Нема на залиха според магацинот — продажбата не е блокирана",
                UnitPortion = "пор.",
                UnitPcs = "парч.",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["ms"] = new PosTileStockTexts
            {
                Low = "Rendah: {qty}",
                Title = "Dalam stok di lokasi ini: {qty} (setakat {time})",
                StaleTitle = "Stok mungkin sudah lapuk — bacaan terakhir pada {time}",
                OutTitle = "Kehabisan stok menurut rekod gudang — jualan tidak disekat",
                UnitPortion = "hid.",
                UnitPcs = "biji"
            },
            ["mt"] = new PosTileStockTexts
            {
                Low = "Baxx: {qty}",
                Title = "Fl-istokk f’din il-lokazzjoni: {qty} (minn {time})",
                StaleTitle = "L-istokk jista’ jkun skadut — l-aħħar qari fi {time}",
                OutTitle = "Barra mill-istokk skont ir-reġistri tal-maħżen — il-bejgħ mhux imblukkat",
                UnitPortion = "por.",
                UnitPcs = "unità"
            },
            ["nl"] = new PosTileStockTexts
            {
                Low = "Laag: {qty}",
                Title = "Op voorraad op deze locatie: {qty} (per {time})",
                StaleTitle = "De voorraad is mogelijk verouderd — laatst gelezen om {time}",
                OutTitle = "Niet op voorraad volgens de magazijnadministratie — de verkoop wordt niet geblokkeerd",
                UnitPortion = "por.",
                UnitPcs = "st."
            },
            ["no"] = new PosTileStockTexts
            {
                Low = "Lavt: {qty}",
                Title = "På lager på dette stedet: {qty} (per {time})",
                StaleTitle = "Beholdningen kan være utdatert — sist lest {time}",
                OutTitle = "Utsolgt ifølge lagerregistrene — salget blokkeres ikke",
                UnitPortion = "pors.",
                UnitPcs = "stk"
            },
            ["pl"] = new PosTileStockTexts
            {
                Low = "Mało: {qty}",
                Title = "Na stanie w tej placówce: {qty} (na {time})",
                StaleTitle = "Stan może być nieaktualny — ostatni odczyt o {time}",
                OutTitle = "Brak na magazynie według ewidencji — sprzedaż nie jest blokowana",
                UnitPortion = "porc.",
                UnitPcs = "szt."
            },
            ["pt"] = new PosTileStockTexts
            {
                Low = "Pouco: {qty}",
                Title = "Em estoque neste estabelecimento: {qty} (às {time})",
                StaleTitle = "O estoque pode estar desatualizado — última leitura às {time}",
                OutTitle = "Sem estoque segundo os registros do armazém — a venda não é bloqueada",
                UnitPortion = "porç.",
                UnitPcs = "un"
            },
            ["ro"] = new PosTileStockTexts
            {
                Low = "Puțin: {qty}",
                Title = "În stoc la această locație: {qty} (la {time})",
                StaleTitle = "Stocul poate fi depășit — ultima citire la {time}",
                OutTitle = "Fără stoc conform evidențelor depozitului — vânzarea nu este blocată",
                UnitPortion = "porț.",
                UnitPcs = "buc"
            },
            ["ru"] = new PosTileStockTexts
            {
                Low = "Мало: {qty}",
                Title = "На складе точки: {qty} (на {time})",
                StaleTitle = "Остаток мог устареть — прочитан в {time}",
                OutTitle = "По складу товара нет — продажа не блокируется",
                UnitPortion = "порц.",
                UnitPcs = "шт.",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["sq"] = new PosTileStockTexts
            {
                Low = "Pak: {qty}",
                Title = "Në stok në këtë lokal: {qty} (më {time})",
                StaleTitle = "Stoku mund të jetë i vjetruar — leximi i fundit në {time}",
                OutTitle = "Pa stok sipas regjistrave të magazinës — shitja nuk bllokohet",
                UnitPortion = "por.",
                UnitPcs = "copë"
            },
            ["sr"] = new PosTileStockTexts
            {
                Low = "Мало: {qty}",
                Title = "На залихи на овој локацији: {qty} (од {time})",
                StaleTitle = "Залиха је можда застарела — последње читање у {time}",
                OutTitle = "Нема на залихи према магацину — продаја није блокирана",
                UnitPortion = "пор.",
                UnitPcs = "ком",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["sv"] = new PosTileStockTexts
            {
                Low = "Lågt: {qty}",
                Title = "I lager på den här platsen: {qty} (per {time})",
                StaleTitle = "Lagersaldot kan vara föråldrat — senast avläst {time}",
                OutTitle = "Slut i lager enligt lagerjournalen — försäljningen blockeras inte",
                UnitPortion = "port.",
                UnitPcs = "st"
            },
            ["th"] = new PosTileStockTexts
            {
                Low = "เหลือน้อย: {qty}",
                Title = "สต็อกในสาขานี้: {qty} (ณ {time})",
                StaleTitle = "สต็อกอาจล้าสมัย — อ่านล่าสุดเมื่อ {time}",
                OutTitle = "ไม่มีสต็อกตามบันทึกคลัง — ไม่บล็อกการขาย",
                UnitPortion = "ที่",
                UnitPcs = "ชิ้น",
                UnitKg = "กก.",
                UnitG = "ก.",
                UnitL = "ลิตร",
                UnitMl = "มล."
            },
            ["tr"] = new PosTileStockTexts
            {
                Low = "Az: {qty}",
                Title = "Bu şubede stokta: {qty} ({time} itibarıyla)",
                StaleTitle = "Stok güncel olmayabilir — son okuma: {time}",
                OutTitle = "Depo kayıtlarına göre stokta yok — satış engellenmez",
                UnitPortion = "por.",
                UnitPcs = "adet"
            },
            ["uk"] = new PosTileStockTexts
            {
                Low = "Мало: {qty}",
                Title = "На складі локації: {qty} (на {time})",
                StaleTitle = "Залишок міг застаріти — прочитано о {time}",
                OutTitle = "За складом товару немає — продаж не блокується",
                UnitPortion = "порц.",
                UnitPcs = "шт.",
                UnitKg = "кг",
                UnitG = "г",
                UnitL = "л",
                UnitMl = "мл"
            },
            ["ur"] = new PosTileStockTexts
            {
                Low = "کم: {qty}",
                Title = "اس مقام کے اسٹاک میں: {qty} ({time} تک)",
                StaleTitle = "اسٹاک پرانا ہو سکتا ہے — آخری بار {time} پر پڑھا گیا",
                OutTitle = "گودام کے ریکارڈ کے مطابق اسٹاک میں نہیں — فروخت نہیں روکی جاتی",
                UnitPortion = "سرونگ",
                UnitPcs = "عدد",
                UnitKg = "کلوگرام",
                UnitG = "گرام",
                UnitL = "لیٹر",
                UnitMl = "ملی لیٹر"
            },
            ["uz"] = new PosTileStockTexts
            {
                Low = "Kam: {qty}",
                Title = "Shu filialda omborda: {qty} ({time} holatiga)",
                StaleTitle = "Qoldiq eskirgan bo'lishi mumkin — oxirgi o'qish: {time}",
                OutTitle = "Ombor yozuvlariga ko'ra mahsulot yo'q — sotuv bloklanmaydi",
                UnitPortion = "por.",
                UnitPcs = "dona"
            },
            ["vi"] = new PosTileStockTexts
            {
                Low = "Sắp hết: {qty}",
                Title = "Còn trong kho của cơ sở này: {qty} (tính đến {time})",
                StaleTitle = "Tồn kho có thể đã cũ — đọc lần cuối lúc {time}",
                OutTitle = "Hết hàng theo sổ kho — việc bán không bị chặn",
                UnitPortion = "suất",
                UnitPcs = "cái"
            },
            ["zh"] = new PosTileStockTexts
            {
                Low = "不足：{qty}",
                Title = "本门店库存：{qty}（截至 {time}）",
                StaleTitle = "库存可能已过期 —— 上次读取于 {time}",
                OutTitle = "按仓库记录无库存 —— 不会阻止销售",
                UnitPortion = "份",
                UnitPcs = "件",
                UnitKg = "千克",
                UnitG = "克",
                UnitL = "升",
                UnitMl = "毫升"
            }
        };

    /// <summary>{qty} placeholder for the quantity.</summary>
    public string Low { get; init; } =
        "Low: {qty}";
    /// <summary>{qty} and {time} placeholders.</summary>
    public string Title { get; init; } =
        "In stock at this location: {qty} (as of {time})";
    /// <summary>
    /// Carries only the {time} token and no {qty}, so whatever fills these templates must not
    /// expect a quantity here. The translations move the token freely and glue text to it: "hy",
    /// "ka" and "bn" attach a suffix right after {time}, and "he" prefixes it with "ב-". The value
    /// therefore has to be substituted into the string in place, not appended to the end. OutTitle,
    /// below it, carries no token at all and is shown as written.
    /// </summary>
    public string StaleTitle { get; init; } =
        "Stock may be out of date — last read at {time}";

    /// <summary>Out of stock by warehouse records; the sale is not blocked.</summary>
    public string OutTitle { get; init; } =
        "Out of stock by the warehouse records — the sale is not blocked";

    /// <summary>Unit suffixes.</summary>
    public string UnitPortion { get; init; } = "serv.";
    /// <summary>
    /// Falls back to "pcs" in every entry that does not set it, which among the entries here means
    /// "fr", "id" and "ab". Most other entries override both UnitPortion and UnitPcs and stop
    /// there, so the four metric suffixes below are where the English defaults show up most often.
    /// </summary>
    public string UnitPcs { get; init; } = "pcs";
    /// <summary>
    /// Locales that never override this, for example "de", "es", "pl" and "vi", show the English
    /// "kg". "az" overrides it with its own abbreviation. Because each property falls back on its
    /// own, a locale can show translated piece and portion suffixes next to English metric ones.
    /// </summary>
    public string UnitKg { get; init; } = "kg";
    /// <summary>
    /// Suffix length varies widely by locale, from one-letter abbreviations such as "g" or "г" to
    /// full words in "ja" ("グラム") and "ko" ("그램"). Code that places these suffixes next to a
    /// quantity on a tile should not assume a short value.
    /// </summary>
    public string UnitG { get; init; } = "g";
    /// <summary>
    /// "az" sets UnitKg and UnitG but not this property or UnitMl, so an "az" tile pairs its own
    /// kilogram and gram abbreviations with the English "l" and "ml". Adding a translation means
    /// adding the property to that entry; nothing reports an entry that only partly overrides the
    /// units.
    /// </summary>
    public string UnitL { get; init; } = "l";
    public string UnitMl { get; init; } = "ml";

    /// <summary>Languages without a translation fall back to <see cref="En"/>.</summary>
    public static PosTileStockTexts ForLocale(string? locale) =>
        ByLocale.TryGetValue(PosCatalogSearchTexts.Lang(locale), out var texts) ? texts : En;
}
