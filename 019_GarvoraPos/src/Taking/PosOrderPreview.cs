using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>
/// A read-only summary of an order's item lines, with names already in the viewer's own
/// language. Shows the first <see cref="VisibleLines"/>, collapsing the rest behind
/// "… N more".
/// </summary>
public sealed record PosOrderPreview(IReadOnlyList<PosOrderPreviewLine> Lines, int Visible, int More)
{
  /// <summary>Rows shown before collapsing the rest.</summary>
  public const int VisibleLines = 3;

  /// <summary>Nothing to show.</summary>
  public static readonly PosOrderPreview Empty =
    new(Array.Empty<PosOrderPreviewLine>(), 0, 0);

  /// <summary>
  /// A void (rejected/cancelled) line must never read as a item still to prepare. An
  /// exact match over lowercased status values.
  /// </summary>
  private static readonly HashSet<string> VoidStatuses =
    new(StringComparer.Ordinal) { "cancelled", "rejected", "voided" };

  /// <summary>Whether a status reads as void.</summary>
  public static bool IsVoid(string? s) =>
    !string.IsNullOrWhiteSpace(s) && VoidStatuses.Contains(s.Trim().ToLowerInvariant());

  /// <summary>
  /// Quantities as placed on the ticket: culture-invariant, rounded to thousandths, no
  /// trailing zeros.
  /// </summary>
  public static string Qty(double qty)
  {
    // Scaling by 1000 before rounding keeps three decimals, with halves going away from zero:
    // 1.2345 becomes 1234.5, then 1235, then 1.235. Quantities near the double limit can overflow
    // to infinity here.
    var r = Math.Round(qty * 1000, MidpointRounding.AwayFromZero) / 1000;
    // The "0.###" format drops trailing zeros, so 2.0 prints "2" and 0.50 prints "0.5". The
    // invariant culture keeps '.' as the separator in every UI language.
    return r.ToString("0.###", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Active items are shown first (in order of first appearance), void ones last — a
  /// ticket is a list of what to make, not a transcript of the basket.
  /// </summary>
  public static PosOrderPreview Of(
    IEnumerable<ItemIdRef>? refs, Func<string, string?> nameOf, int limit = VisibleLines)
  {
    if (refs is null) return Empty;

    var groups = new List<(string Id, double Qty, bool Void)>();
    // (void, item) -> index into groups.
    var index = new Dictionary<(bool Void, string Id), int>();
    foreach (var r in refs)
    {
      // A null ref or a null id becomes "", which is skipped below. Trimming makes "A" and " A"
      // merge into one row.
      var id = r?.Id?.Trim() ?? "";
      // A missing quantity becomes NaN, so the finiteness check rejects it.
      var qty = r?.Qty ?? double.NaN;
      // Rows with no id, a non-finite quantity, or a zero or negative quantity are dropped rather
      // than shown.
      if (id.Length == 0 || !double.IsFinite(qty) || qty <= 0) continue;

      // Voidness is part of the key, so the same item both active and voided gives two rows, one
      // in each section. Here r is non-null, because a null r gives an empty id and is skipped
      // above.
      var voidLine = IsVoid(r!.S);
      // Repeats sum their quantities, so refs "A"×1 and "A"×2 become one "A"×3 at the first one's
      // position.
      if (index.TryGetValue((voidLine, id), out var i))
        groups[i] = (id, groups[i].Qty + qty, voidLine);
      else
      {
        // Store the index before Add, so it equals the new entry's position in groups.
        index[(voidLine, id)] = groups.Count;
        groups.Add((id, qty, voidLine));
      }
    }
    // If every ref was dropped, return the shared Empty rather than a new zero-row preview.
    if (groups.Count == 0) return Empty;

    // The active rows come first, then the void rows. Each part keeps the order in which items
    // first appeared.
    var lines = groups
      .Where(g => !g.Void).Concat(groups.Where(g => g.Void))
      .Select(g =>
      {
        // nameOf runs once per merged row. A blank or whitespace name becomes null, so Text falls
        // back to the caller's unknown label.
        var name = nameOf(g.Id)?.Trim();
        return new PosOrderPreviewLine(
          g.Id, Qty(g.Qty), string.IsNullOrEmpty(name) ? null : name, g.Void);
      })
      .ToList();

    // Clamp limit to the range 0 to Count. With 5 rows and limit 3, Visible is 3 and More is 2. A
    // negative limit shows no rows and hides all of them.
    var visible = Math.Min(Math.Max(0, limit), lines.Count);
    return new PosOrderPreview(lines, visible, lines.Count - visible);
  }

  /// <summary>"2× Widget".</summary>
  public static string Text(PosOrderPreviewLine line, string unknown) =>
    line.Qty + "× " + (line.Name ?? unknown);

  /// <summary>
  /// Fills a translated "… {n} more" template. The placeholder is in the template rather
  /// than assembled in code, so each language keeps its own word order.
  /// </summary>
  public static string MoreText(string template, int n) =>
    template.Replace("{n}", n.ToString(CultureInfo.InvariantCulture));

  /// <summary>Lines to render for the current disclosure state.</summary>
  public IReadOnlyList<PosOrderPreviewLine> Shown(bool expanded) =>
    !expanded && More != 0 ? Lines.Take(Visible).ToList() : Lines;
}

/// <summary>
/// Translated strings for <see cref="PosOrderPreview"/>. English fallback, per-language
/// overrides in <see cref="ByLocale"/>, so a language without a table never surfaces a
/// raw key or another language's text.
/// </summary>
public sealed record PosOrderPreviewTexts
{
  /// <summary>The fallback language.</summary>
  public static readonly PosOrderPreviewTexts En = new();

  /// <summary>
  /// Keys must be lowercase base language codes, since ForLocale lowercases its input and drops any
  /// region before an ordinal lookup.
  /// </summary>
  private static readonly Dictionary<string, PosOrderPreviewTexts> ByLocale =
    new(StringComparer.Ordinal)
    {
      ["en"] = En,
      ["ab"] = new() { More = "… иацу {n}", Less = "Аркра", Unknown = "Апозициа", Aria = "Азаказ аиҿартәыԥ" },
      ["ar"] = new() { More = "… {n} أخرى", Less = "عرض أقل", Unknown = "صنف", Aria = "محتويات الطلب" },
      ["az"] = new() { More = "… daha {n}", Less = "Yığ", Unknown = "Mövqe", Aria = "Sifarişin tərkibi" },
      ["bg"] = new() { More = "… още {n}", Less = "Свий", Unknown = "Артикул", Aria = "Състав на поръчката" },
      ["bn"] = new() { More = "… আরও {n}টি", Less = "কম দেখান", Unknown = "আইটেম", Aria = "অর্ডারের আইটেম" },
      ["cs"] = new() { More = "… další {n}", Less = "Sbalit", Unknown = "Položka", Aria = "Obsah objednávky" },
      ["da"] = new() { More = "… {n} mere", Less = "Vis mindre", Unknown = "Vare", Aria = "Ordrens indhold" },
      ["de"] = new() { More = "… {n} weitere", Less = "Weniger", Unknown = "Artikel", Aria = "Bestellpositionen" },
      ["el"] = new() { More = "… ακόμη {n}", Less = "Λιγότερα", Unknown = "Είδος", Aria = "Είδη παραγγελίας" },
      ["es"] = new() { More = "… {n} más", Less = "Mostrar menos", Unknown = "Artículo", Aria = "Contenido del pedido" },
      ["fa"] = new() { More = "… {n} مورد دیگر", Less = "نمایش کمتر", Unknown = "قلم", Aria = "اقلام سفارش" },
      ["fi"] = new() { More = "… {n} lisää", Less = "Näytä vähemmän", Unknown = "Tuote", Aria = "Tilauksen sisältö" },
      ["fr"] = new() { More = "… {n} de plus", Less = "Réduire", Unknown = "Article", Aria = "Contenu de la commande" },
      ["he"] = new() { More = "… עוד {n}", Less = "הצג פחות", Unknown = "פריט", Aria = "פריטי ההזמנה" },
      ["hi"] = new() { More = "… {n} और", Less = "कम दिखाएँ", Unknown = "आइटम", Aria = "ऑर्डर की चीज़ें" },
      ["hr"] = new() { More = "… još {n}", Less = "Sažmi", Unknown = "Stavka", Aria = "Stavke narudžbe" },
      ["hu"] = new() { More = "… még {n}", Less = "Kevesebb", Unknown = "Tétel", Aria = "A rendelés tételei" },
      ["hy"] = new() { More = "… ևս {n}", Less = "Ծալել", Unknown = "Դիրք", Aria = "Պատվերի կազմը" },
      ["id"] = new() { More = "… {n} lagi", Less = "Ciutkan", Unknown = "Item", Aria = "Isi pesanan" },
      ["it"] = new() { More = "… altri {n}", Less = "Mostra meno", Unknown = "Articolo", Aria = "Contenuto dell’ordine" },
      ["ja"] = new() { More = "… 他 {n} 件", Less = "閉じる", Unknown = "品目", Aria = "注文内容" },
      ["ka"] = new() { More = "… კიდევ {n}", Less = "აკეცვა", Unknown = "პოზიცია", Aria = "შეკვეთის შემადგენლობა" },
      ["kk"] = new() { More = "… тағы {n}", Less = "Жию", Unknown = "Позиция", Aria = "Тапсырыс құрамы" },
      ["ko"] = new() { More = "… {n}개 더", Less = "접기", Unknown = "품목", Aria = "주문 내역" },
      ["lt"] = new() { More = "… dar {n}", Less = "Suskleisti", Unknown = "Prekė", Aria = "Užsakymo turinys" },
      ["mk"] = new() { More = "… уште {n}", Less = "Собери", Unknown = "Ставка", Aria = "Ставки на нарачката" },
      ["ms"] = new() { More = "… {n} lagi", Less = "Tunjuk kurang", Unknown = "Item", Aria = "Kandungan pesanan" },
      ["mt"] = new() { More = "… {n} oħra", Less = "Uri inqas", Unknown = "Oġġett", Aria = "Oġġetti tal-ordni" },
      ["nl"] = new() { More = "… nog {n}", Less = "Minder tonen", Unknown = "Artikel", Aria = "Inhoud van de bestelling" },
      ["no"] = new() { More = "… {n} til", Less = "Vis mindre", Unknown = "Vare", Aria = "Innhold i bestillingen" },
      ["pl"] = new() { More = "… jeszcze {n}", Less = "Zwiń", Unknown = "Pozycja", Aria = "Pozycje zamówienia" },
      ["pt"] = new() { More = "… mais {n}", Less = "Mostrar menos", Unknown = "Artigo", Aria = "Itens do pedido" },
      ["ro"] = new() { More = "… încă {n}", Less = "Restrânge", Unknown = "Articol", Aria = "Conținutul comenzii" },
      ["ru"] = new() { More = "… ещё {n}", Less = "Свернуть", Unknown = "Позиция", Aria = "Состав заказа" },
      ["sq"] = new() { More = "… edhe {n}", Less = "Palos", Unknown = "Artikull", Aria = "Përmbajtja e porosisë" },
      ["sr"] = new() { More = "… још {n}", Less = "Скупи", Unknown = "Ставка", Aria = "Ставке поруџбине" },
      ["sv"] = new() { More = "… {n} till", Less = "Visa mindre", Unknown = "Artikel", Aria = "Beställningens innehåll" },
      ["th"] = new() { More = "… อีก {n} รายการ", Less = "ย่อ", Unknown = "รายการ", Aria = "รายการในออเดอร์" },
      ["tr"] = new() { More = "… {n} tane daha", Less = "Daralt", Unknown = "Ürün", Aria = "Sipariş içeriği" },
      ["uk"] = new() { More = "… ще {n}", Less = "Згорнути", Unknown = "Позиція", Aria = "Склад замовлення" },
      ["ur"] = new() { More = "… مزید {n}", Less = "کم دکھائیں", Unknown = "آئٹم", Aria = "آرڈر کی اشیاء" },
      ["uz"] = new() { More = "… yana {n}", Less = "Yig‘ish", Unknown = "Pozitsiya", Aria = "Buyurtma tarkibi" },
      ["vi"] = new() { More = "… thêm {n}", Less = "Thu gọn", Unknown = "Món", Aria = "Các món trong đơn" },
      ["zh"] = new() { More = "… 还有 {n} 项", Less = "收起", Unknown = "商品", Aria = "订单内容" },
    };

  /// <summary>
  /// The collapsed-rows label, with an <c>{n}</c> placeholder for the hidden count.
  /// </summary>
  public string More { get; init; } = "… {n} more";

  /// <summary>The expand control's collapse state.</summary>
  public string Less { get; init; } = "Show less";

  /// <summary>The nameless-item fallback.</summary>
  public string Unknown { get; init; } = "Item";

  /// <summary>The row list's accessible name.</summary>
  public string Aria { get; init; } = "Order items";

  /// <summary>The texts for a culture, English fallback, skipping a region tag.</summary>
  public static PosOrderPreviewTexts ForLocale(string? locale)
  {
    string Norm(string? t)
    {
      // Only the part before the first '-' or '_' is kept, so "pt-BR" and "zh_Hans" look up "pt"
      // and "zh". Null or blank input gives "", which falls back to English.
      var l = (t ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
      // These alternate codes for the same languages map onto the keys the table uses.
      return l switch { "nb" => "no", "iw" => "he", "in" => "id", _ => l };
    }
    return ByLocale.TryGetValue(Norm(locale), out var t) ? t : En;
  }

  /// <summary>Fills the "N more" wording through the translated template.</summary>
  public string MoreText(int n) =>
    More.Replace("{n}", n.ToString(CultureInfo.InvariantCulture));
}
