/**
 * Texts for the sheet the POS shows when it scans an unknown barcode.
 *
 * These are translations bundled with the app, by device language,
 * with English always there.
 */

using System;
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/** The sheet's words; {name} marks a value the call fills in. */
public sealed record PosBarcodeUnknownTexts
{
    /// <summary>
    /// The initializers are the English texts. Editing one changes what English devices, and any
    /// language without an entry, display.
    /// </summary>
    public string Choose { get; init; } = "What to do with this barcode?";

    /// <summary>
    /// Label paired with SellByPriceHint. Reword the two together so the option and its hint still
    /// match.
    /// </summary>
    public string SellByPrice { get; init; } = "Sell at a price";

    /** The sheet's hint: adds an amount line; the catalog stays as is. */
    public string SellByPriceHint { get; init; } =
        "An amount line with this barcode; the catalog stays as is";

    /// <summary>
    /// Label paired with NewItemHint. Keep the pair in step in each locale entry.
    /// </summary>
    public string NewItem { get; init; } = "New item";

    /** The sheet's hint: adds an item to this location’s menu. */
    public string NewItemHint { get; init; } =
        "Add an item with this barcode to this location’s menu";

    /// <summary>
    /// Ends with a colon because it introduces what follows on the sheet; each locale entry keeps a
    /// trailing colon too.
    /// </summary>
    public string OrBind { get; init; } = "Or bind the barcode to an existing item:";

    // The create form.

    public string Name { get; init; } = "Name";

    public string Price { get; init; } = "Price";

    /** The menu section picker's label. */
    public string Category { get; init; } = "Menu section";

    /** The picker's option for no section. */
    public string Uncategorized { get; init; } = "Uncategorized";

    /// <summary>
    /// Heading shown over the entries TaxDefault and NoVat.
    /// </summary>
    public string Tax { get; init; } = "Tax";

    /** A tax picker entry. */
    public string TaxDefault { get; init; } = "Location default";

    public string NoVat { get; init; } = "No VAT";

    /** The header's caption; {code} is the barcode. */
    public string CodeLine { get; init; } = "Barcode: {code}";

    public string Create { get; init; } = "Create and add";

    public string Back { get; init; } = "Back";

    /** {name} is the item's name, {code} the barcode. */
    public string Created { get; init; } =
        "“{name}” created with barcode {code} and added to the ticket";

    /// <summary>The ticket line's name; {code} is the barcode.</summary>
    public string SellName { get; init; } = "Item {code}";

    /// <summary>
    /// Carries no marker, so it can be shown as is without Fill.
    /// </summary>
    public string Offline { get; init; } =
        "No connection — a new item can’t be created now. Sell it at a price instead.";

    public string Denied { get; init; } =
        "Only staff allowed to edit the catalog can add items";

    /** {name} is the item that already carries the code. */
    public string Taken { get; init; } = "This barcode already belongs to “{name}”";

    /// <summary>
    /// The wording states a rule: a name plus a price above zero. Each locale entry holds its own
    /// copy, so a change to that rule means editing every one.
    /// </summary>
    public string Invalid { get; init; } = "Enter a name and a price above zero";

    public string BadCode { get; init; } =
        "This code can’t become an item barcode (weight code or marking code)";

    public string CategoryMissing { get; init; } =
        "This menu section no longer exists — pick another one";

    public string Failed { get; init; } = "Couldn’t create the item. Try again.";

    /// <summary>
    /// Every property keeps its English initializer here. It is declared before ByLocale on
    /// purpose: static field initializers run in textual order, so moving it below would store null
    /// under "en" while the fallback in ForLocale still returned the English instance.
    /// </summary>
    private static readonly PosBarcodeUnknownTexts En = new();

    /// <summary>
    /// Keys must be lowercase bare language tags, because ForLocale cuts its input down to that
    /// form; a key with a region or capitals would never match. A locale entry that leaves a
    /// property unset keeps that property's English initializer.
    /// </summary>
    private static readonly Dictionary<string, PosBarcodeUnknownTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ka"] = new PosBarcodeUnknownTexts
        {
            Choose = "რა ვუყოთ ამ შტრიხკოდს?",
            SellByPrice = "ფასით გაყიდვა",
            SellByPriceHint = "თანხის სტრიქონი ამ კოდით; კატალოგი არ იცვლება",
            NewItem = "ახალი პოზიცია",
            NewItemHint = "ამ კოდით პოზიციის დამატება ფილიალის მენიუში",
            OrBind = "ან მიაბით კოდი არსებულ პოზიციას:",
            Name = "სახელი",
            Price = "ფასი",
            Category = "მენიუს განყოფილება",
            Uncategorized = "კატეგორიის გარეშე",
            Tax = "გადასახადი",
            TaxDefault = "ფილიალის ნაგულისხმევი",
            NoVat = "დღგ-ს გარეშე",
            CodeLine = "შტრიხკოდი: {code}",
            Create = "შექმნა და დამატება",
            Back = "უკან",
            Created = "„{name}“ შეიქმნა კოდით {code} და დაემატა ჩეკს",
            SellName = "საქონელი {code}",
            Offline = "კავშირი არ არის — ახალი პოზიციის შექმნა ახლა შეუძლებელია. გაყიდეთ ფასით.",
            Denied = "პოზიციების დამატება შეუძლია კატალოგის რედაქტირების უფლების მქონე თანამშრომელს",
            Taken = "ეს კოდი უკვე ეკუთვნის „{name}“-ს",
            Invalid = "მიუთითეთ სახელი და ნულზე მეტი ფასი",
            BadCode = "ეს კოდი ვერ გახდება საქონლის შტრიხკოდი (წონითი ან მარკირების კოდი)",
            CategoryMissing = "ეს განყოფილება აღარ არსებობს — აირჩიეთ სხვა",
            Failed = "პოზიცია ვერ შეიქმნა. სცადეთ ხელახლა.",
        },
        ["ru"] = new PosBarcodeUnknownTexts
        {
            Choose = "Что сделать с этим кодом?",
            SellByPrice = "Продать по цене",
            SellByPriceHint = "Строка на сумму с этим кодом, каталог не меняется",
            NewItem = "Новая позиция",
            NewItemHint = "Завести позицию с этим кодом в меню точки",
            OrBind = "Или привяжите код к позиции из списка:",
            Name = "Название",
            Price = "Цена",
            Category = "Раздел меню",
            Uncategorized = "Без категории",
            Tax = "Налог",
            TaxDefault = "Налог точки",
            NoVat = "Без НДС",
            CodeLine = "Штрихкод: {code}",
            Create = "Создать и добавить",
            Back = "Назад",
            Created = "Позиция «{name}» создана с кодом {code} и добавлена в чек",
            SellName = "Товар {code}",
            Offline = "Нет связи — новую позицию сейчас не завести. Продайте по цене.",
            Denied = "Заводить позиции может сотрудник с правом изменять каталог",
            Taken = "Этот код уже у позиции «{name}»",
            Invalid = "Укажите название и цену больше нуля",
            BadCode = "Этот код нельзя завести как штрихкод товара (весовой код или код маркировки)",
            CategoryMissing = "Такого раздела больше нет — выберите другой",
            Failed = "Не удалось создать позицию. Попробуйте ещё раз.",
        },
        ["zh"] = new PosBarcodeUnknownTexts
        {
            Choose = "如何处理此条码？",
            SellByPrice = "按价格销售",
            SellByPriceHint = "带此条码的金额行，目录不变",
            NewItem = "新商品",
            NewItemHint = "在本门店菜单中添加带此条码的商品",
            OrBind = "或将条码绑定到现有商品：",
            Name = "名称",
            Price = "价格",
            Category = "菜单分类",
            Uncategorized = "未分类",
            Tax = "税",
            TaxDefault = "门店默认",
            NoVat = "不含增值税",
            CodeLine = "条码：{code}",
            Create = "创建并添加",
            Back = "返回",
            Created = "已创建「{name}」（条码 {code}）并加入小票",
            SellName = "商品 {code}",
            Offline = "无网络连接，暂时无法创建新商品。请按价格销售。",
            Denied = "只有有权编辑目录的员工才能添加商品",
            Taken = "此条码已属于「{name}」",
            Invalid = "请填写名称和大于零的价格",
            BadCode = "此代码不能作为商品条码（称重码或标识码）",
            CategoryMissing = "此分类已不存在，请选择其他分类",
            Failed = "无法创建商品，请重试。",
        },
    };

    /** The texts for a device language: "en" or "en-US" both give English. */
    public static PosBarcodeUnknownTexts ForLocale(string locale)
    {
        // Null becomes empty, then the tag is trimmed, lowercased and cut at the first '-' or '_'.
        // For example, " en_US" gives "en", and "zh-Hant-TW" gives "zh". Split always returns at
        // least one element, so [0] cannot fail; null or blank input gives "" here.
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps legacy language codes to their current forms before the lookup. Any other tag
        // passes through unchanged.
        tag = tag switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => tag,
        };
        // Any tag not in the table falls back to English. The same shared instance is returned on
        // every call; its init-only properties cannot be changed afterwards, and callers needing a
        // variant must copy it with a with expression.
        return ByLocale.TryGetValue(tag, out var texts) ? texts : En;
    }

    /** Replaces one {name} marker, culture-independent. */
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
