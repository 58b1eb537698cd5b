/*
 * Holds the number pad's four on-screen texts: title, item-code hint, typing-into line and hide
 * label. The record's defaults are the English words. For picks a set from a lowercase
 * language-code table and falls back to the English defaults. FieldName fills the {field}
 * placeholder in the typing-into template.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Taking;

/// <summary>The number pad's own words, per language; English by default.</summary>
public sealed record PosNumpadTexts(string Title = "Number pad", string CodeHint =
    "Item code · ⏎ adds it to the ticket", string Field = "Typing into: {field}", string Hide = "Hide number pad")
{
    /// <summary>The field template with {field} replaced by the field's name.</summary>
    public string FieldName(string field) => Field.Replace("{field}", field, StringComparison.Ordinal);

    /// <summary>The words for the pad's language: a regional variant resolves to its base language
    /// ("fr-CA" → "fr"), "ge" is read as "ka", and an unknown language falls back to English.</summary>
    public static PosNumpadTexts For(string locale)
    {
        // Lowercases the locale and keeps the part before the first '-' or '_', so "pt_BR" and
        // "fr-CA" become "pt" and "fr"; a null locale becomes "", which matches no entry.
        string code = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // An unmatched code, including "en", which is not in the table, gets a new record with all
        // the English defaults.
        return Locales.TryGetValue(code == "ge" ? "ka" : code, out var texts) ? texts : new();
    }

    /// <summary>
    /// Keys are lowercase and compared ordinally, which matches the lowercased code from For. Each
    /// entry gives the four texts by position in the order Title, CodeHint, Field, Hide. Each Field
    /// text keeps the literal "{field}" so FieldName can replace it.
    /// </summary>
    private static readonly Dictionary<string, PosNumpadTexts> Locales = new(StringComparer.Ordinal)
    {
        ["ru"] = new("Цифровая клавиатура", "Код позиции · ⏎ — в чек", "Ввод в поле: {field}", "Скрыть цифровую клавиатуру"),
        ["ka"] = new("ციფრული კლავიატურა", "პოზიციის კოდი · ⏎ — ჩეკში", "შეყვანა ველში: {field}", "ციფრული კლავიატურის დამალვა"),
        ["tr"] = new("Sayı tuş takımı", "Ürün kodu · ⏎ fişe ekler", "Giriş alanı: {field}", "Sayı tuş takımını gizle"),
        ["es"] = new("Teclado numérico", "Código del artículo · ⏎ lo añade al ticket", "Escribiendo en: {field}", "Ocultar teclado numérico"),
        ["pt"] = new("Teclado numérico", "Código do item · ⏎ adiciona ao talão", "A escrever em: {field}", "Ocultar teclado numérico"),
        ["de"] = new("Ziffernblock", "Artikelcode · ⏎ fügt ihn zum Bon hinzu", "Eingabe in: {field}", "Ziffernblock ausblenden"),
        ["fr"] = new("Pavé numérique", "Code de l'article · ⏎ l'ajoute au ticket", "Saisie dans : {field}", "Masquer le pavé numérique"),
        ["it"] = new("Tastierino numerico", "Codice articolo · ⏎ lo aggiunge allo scontrino", "Inserimento in: {field}", "Nascondi tastierino numerico"),
        ["pl"] = new("Klawiatura numeryczna", "Kod pozycji · ⏎ dodaje do paragonu", "Wpisywanie w: {field}", "Ukryj klawiaturę numeryczną"),
        ["uk"] = new("Цифрова клавіатура", "Код позиції · ⏎ — у чек", "Введення в поле: {field}", "Сховати цифрову клавіатуру"),
        ["hy"] = new("Թվային ստեղնաշար", "Ապրանքի կոդ · ⏎ — կտրոնի մեջ", "Մուտքագրում դաշտում՝ {field}", "Թաքցնել թվային ստեղնաշարը"),
        ["az"] = new("Rəqəm klaviaturası", "Mövqe kodu · ⏎ — çekə", "Sahəyə daxiletmə: {field}", "Rəqəm klaviaturasını gizlət"),
        ["kk"] = new("Сандық пернетақта", "Позиция коды · ⏎ — чекке", "Өріске енгізу: {field}", "Сандық пернетақтаны жасыру"),
        ["zh"] = new("数字键盘", "商品编码 · ⏎ 加入小票", "正在输入：{field}", "隐藏数字键盘"),
        ["ar"] = new("لوحة الأرقام", "رمز الصنف · ⏎ يضيفه إلى الإيصال", "الإدخال في: {field}", "إخفاء لوحة الأرقام"),
    };
}
