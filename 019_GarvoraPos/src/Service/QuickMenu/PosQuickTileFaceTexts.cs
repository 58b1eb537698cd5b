/*
 * Supplies the localized strings drawn on a Quick Menu tile (the starting-price line, the sold-out
 * badge and the accessible label) and fills their placeholders. Callers resolve a record once with
 * ForLocale, which normalizes the locale exactly as PosQuickTabTexts.ForLocale does and falls back
 * to the shared English instance. They then pass PriceFrom through Fill with "price" and TileAria
 * through Fill with "name", while StopBadge has no placeholder. Its language set differs from the
 * tab table: "ab" has a tab label but no tile entry, so those cashiers see localized tabs over
 * English tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>
/// Localized text for the Quick Menu TILE face itself: the "from" price line, the sold-out badge
/// and the accessible label of a tile, with <c>{placeholders}</c> filled by <see cref="Fill"/>.
/// Unknown language falls back to English.
/// </summary>
public sealed record PosQuickTileFaceTexts
{
    /// <summary>
    /// This field has to precede ByLocale because static initializers run top to bottom and the
    /// "en" entry reads it. The property defaults declared further down are instance initializers,
    /// so they apply no matter where they sit.
    /// </summary>
    private static readonly PosQuickTileFaceTexts En = new();

    /// <summary>
    /// Each entry sets only the properties it lists, and any property left out keeps its English
    /// default. The az and uz entries therefore show the English StopBadge next to their own price
    /// line and label.
    /// </summary>
    private static readonly Dictionary<string, PosQuickTileFaceTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ar"] = new PosQuickTileFaceTexts { PriceFrom = "من {price}", StopBadge = "نفد", TileAria = "{name}: إضافة إلى الإيصال" },
        ["az"] = new PosQuickTileFaceTexts { PriceFrom = "{price}-dən", TileAria = "{name}: çeke əlavə edin" },
        ["bg"] = new PosQuickTileFaceTexts { PriceFrom = "от {price}", StopBadge = "СТОП", TileAria = "{name}: добави към бележката" },
        ["bn"] = new PosQuickTileFaceTexts { PriceFrom = "{price} থেকে", StopBadge = "শেষ", TileAria = "{name}: রসিদে যোগ করুন" },
        ["cs"] = new PosQuickTileFaceTexts { PriceFrom = "od {price}", StopBadge = "VYPRODÁNO", TileAria = "{name}: přidat na účtenku" },
        ["da"] = new PosQuickTileFaceTexts { PriceFrom = "fra {price}", StopBadge = "UDSOLGT", TileAria = "{name}: føj til bonen" },
        ["de"] = new PosQuickTileFaceTexts { PriceFrom = "ab {price}", StopBadge = "AUSVERKAUFT", TileAria = "{name}: zum Bon hinzufügen" },
        ["el"] = new PosQuickTileFaceTexts { PriceFrom = "από {price}", StopBadge = "ΕΞΑΝΤΛΗΘΗΚΕ", TileAria = "{name}: προσθήκη στην απόδειξη" },
        ["es"] = new PosQuickTileFaceTexts { PriceFrom = "desde {price}", StopBadge = "AGOTADO", TileAria = "{name}: añadir al ticket" },
        ["fa"] = new PosQuickTileFaceTexts { PriceFrom = "از {price}", StopBadge = "تمام شد", TileAria = "{name}: افزودن به فیش" },
        ["fi"] = new PosQuickTileFaceTexts { PriceFrom = "alkaen {price}", StopBadge = "LOPPU", TileAria = "{name}: lisää kuittiin" },
        ["fr"] = new PosQuickTileFaceTexts { PriceFrom = "dès {price}", StopBadge = "ÉPUISÉ", TileAria = "{name} : ajouter au ticket" },
        ["he"] = new PosQuickTileFaceTexts { PriceFrom = "החל מ-{price}", StopBadge = "אזל", TileAria = "{name}: הוספה לקבלה" },
        ["hi"] = new PosQuickTileFaceTexts { PriceFrom = "{price} से", StopBadge = "उपलब्ध नहीं", TileAria = "{name}: बिल में जोड़ें" },
        ["hr"] = new PosQuickTileFaceTexts { PriceFrom = "od {price}", StopBadge = "RASPRODANO", TileAria = "{name}: dodajte na račun" },
        ["hu"] = new PosQuickTileFaceTexts { PriceFrom = "{price}-tól", StopBadge = "ELFOGYOTT", TileAria = "{name}: hozzáadás a blokkhoz" },
        ["hy"] = new PosQuickTileFaceTexts { PriceFrom = "{price}-ից", StopBadge = "ՍՏՈՊ", TileAria = "{name}: ավելացնել չեկին" },
        ["id"] = new PosQuickTileFaceTexts { PriceFrom = "mulai {price}", StopBadge = "HABIS", TileAria = "{name}: tambahkan ke struk" },
        ["it"] = new PosQuickTileFaceTexts { PriceFrom = "da {price}", StopBadge = "ESAURITO", TileAria = "{name}: aggiungi allo scontrino" },
        ["ja"] = new PosQuickTileFaceTexts { PriceFrom = "{price}から", StopBadge = "品切れ", TileAria = "{name}: 伝票に追加" },
        ["ka"] = new PosQuickTileFaceTexts { PriceFrom = "{price}-დან", StopBadge = "სტოპ", TileAria = "{name}: ჩეკში დამატება" },
        ["kk"] = new PosQuickTileFaceTexts { PriceFrom = "{price} бастап", StopBadge = "СТОП", TileAria = "{name}: чекке қосу" },
        ["ko"] = new PosQuickTileFaceTexts { PriceFrom = "{price}부터", StopBadge = "품절", TileAria = "{name}: 영수증에 추가" },
        ["lt"] = new PosQuickTileFaceTexts { PriceFrom = "nuo {price}", StopBadge = "IŠPARDUOTA", TileAria = "{name}: pridėti prie čekio" },
        ["mk"] = new PosQuickTileFaceTexts { PriceFrom = "од {price}", StopBadge = "СТОП", TileAria = "{name}: додајте на сметката" },
        ["ms"] = new PosQuickTileFaceTexts { PriceFrom = "dari {price}", StopBadge = "HABIS", TileAria = "{name}: tambah ke resit" },
        ["mt"] = new PosQuickTileFaceTexts { PriceFrom = "minn {price}", StopBadge = "SPIĊĊA", TileAria = "{name}: żid mal-kont" },
        ["nl"] = new PosQuickTileFaceTexts { PriceFrom = "vanaf {price}", StopBadge = "UITVERKOCHT", TileAria = "{name}: aan de bon toevoegen" },
        ["no"] = new PosQuickTileFaceTexts { PriceFrom = "fra {price}", StopBadge = "UTSOLGT", TileAria = "{name}: legg til på kvitteringen" },
        ["pl"] = new PosQuickTileFaceTexts { PriceFrom = "od {price}", StopBadge = "BRAK", TileAria = "{name}: dodaj do paragonu" },
        ["pt"] = new PosQuickTileFaceTexts { PriceFrom = "a partir de {price}", StopBadge = "ESGOTADO", TileAria = "{name}: adicionar ao ticket" },
        ["ro"] = new PosQuickTileFaceTexts { PriceFrom = "de la {price}", StopBadge = "EPUIZAT", TileAria = "{name}: adăugați în bon" },
        ["ru"] = new PosQuickTileFaceTexts { PriceFrom = "от {price}", StopBadge = "СТОП", TileAria = "{name}: добавить в чек" },
        ["sq"] = new PosQuickTileFaceTexts { PriceFrom = "nga {price}", StopBadge = "MBARUAR", TileAria = "{name}: shtoni në faturë" },
        ["sr"] = new PosQuickTileFaceTexts { PriceFrom = "од {price}", StopBadge = "СТОП", TileAria = "{name}: додајте на рачун" },
        ["sv"] = new PosQuickTileFaceTexts { PriceFrom = "från {price}", StopBadge = "SLUT", TileAria = "{name}: lägg till på kvittot" },
        ["th"] = new PosQuickTileFaceTexts { PriceFrom = "เริ่มต้น {price}", StopBadge = "หมด", TileAria = "{name}: เพิ่มลงในใบเสร็จ" },
        ["tr"] = new PosQuickTileFaceTexts { PriceFrom = "{price} ve üzeri", StopBadge = "TÜKENDİ", TileAria = "{name}: fişe ekle" },
        ["uk"] = new PosQuickTileFaceTexts { PriceFrom = "від {price}", StopBadge = "СТОП", TileAria = "{name}: додати до чека" },
        ["ur"] = new PosQuickTileFaceTexts { PriceFrom = "{price} سے", StopBadge = "ختم", TileAria = "{name}: رسید میں شامل کریں" },
        ["uz"] = new PosQuickTileFaceTexts { PriceFrom = "{price} dan", TileAria = "{name}: chekka qo‘shish" },
        ["vi"] = new PosQuickTileFaceTexts { PriceFrom = "từ {price}", StopBadge = "HẾT", TileAria = "{name}: thêm vào hóa đơn" },
        ["zh"] = new PosQuickTileFaceTexts { PriceFrom = "{price} 起", StopBadge = "停售", TileAria = "{name}：添加到小票" },
    };

    /// <summary>
    /// Word order differs by language, so the placeholder may sit at the start, middle or end of
    /// the text. For example, Fill("{price}から", "price", "¥500") gives "¥500から". Fill only
    /// substitutes text, so the price must arrive already formatted.
    /// </summary>
    public string PriceFrom { get; init; } = "from {price}";
    /// <summary>
    /// This text has no placeholder, so it needs no Fill call and is shown as is. Many entries use
    /// an uppercase form, while scripts such as ja or zh have no case.
    /// </summary>
    public string StopBadge { get; init; } = "STOP";
    /// <summary>
    /// Fill("{name}: add to the ticket", "name", "Latte") gives "Latte: add to the ticket". The
    /// product name is inserted verbatim, and Replace does not rescan inserted text, so braces
    /// inside a name are left alone in that call.
    /// </summary>
    public string TileAria { get; init; } = "{name}: add to the ticket";

    /// <summary>
    /// Same normalization as the menu tab texts: lowercase the tag, strip a BCP47 region, fold the
    /// ISO 639-1 exceptions (nb→no, iw→he, in→id) so a Hebrew/Indonesian-reporting Windows can
    /// still resolve its own UI language; anything else falls back to English.
    /// </summary>
    public static PosQuickTileFaceTexts ForLocale(string locale)
    {
        // Mirrors the tab lookup: " de-AT" trims and lowercases to "de-at" and splits to "de".
        // "iw" folds to "he" and "in" to "id", and an empty or null tag yields "", which matches
        // no key.
        var language = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            var other => other,
        };
        // Any unmatched code returns the shared English record. That includes "ab", which the tab
        // table does resolve.
        return ByLocale.TryGetValue(language, out var texts) ? texts : En;
    }

    /// <summary>
    /// Substitutes every ordinal occurrence of the braced name and returns s unchanged when the
    /// name is absent. A mistyped name such as "Price" therefore leaves "{price}" visible on the
    /// tile, and a null s throws.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
