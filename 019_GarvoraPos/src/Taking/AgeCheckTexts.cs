/*
 * Holds the text of the register age-check modal and its toasts as immutable record instances in
 * English, Russian, Spanish, Portuguese and Georgian. For lowercases the locale code, keeps only
 * the part before the first hyphen or underscore and matches it against the four translated
 * prefixes, so "pt-BR" gives Pt while "en_US", null or an empty code give En. The caller then
 * passes the chosen instance's template to Fill with values for its placeholders. Because the
 * instances are shared static records with init-only properties, a variant has to be made with a
 * `with` expression, which leaves the shared instances as they are.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Garvora.Pos.Taking;

/// <summary>
/// Customer-facing strings of the register age verification modal — fully
/// localized like the rest of the cashier UI. Language is picked via <see cref="For"/>
/// from a locale code (<c>ru</c> / <c>ka</c> / <c>es</c> / <c>pt</c> / anything else → English).
/// Strings carry <c>{name}</c> placeholders the caller fills via <see cref="Fill"/>
/// (e.g. <c>{n}</c> = the minimum age n+).
/// </summary>
public sealed record AgeCheckTexts
{
    /// <summary>
    /// Takes {n}, the minimum age: Fill(Title, ("n", 18)) gives "Age check 18+".
    /// </summary>
    public string Title { get; init; } = "Age check {n}+";
    public string Subtitle { get; init; } = "Check the customer’s ID before selling these items.";
    public string ItemsLabel { get; init; } = "Needs an age check";
    public string BirthDate { get; init; } = "Date of birth from the ID";
    public string BirthDatePlaceholder { get; init; } = "DD.MM.YYYY";
    public string BirthDateHint { get; init; } = "Optional: the register works out the age. The date itself is not saved.";
    public string BirthDateInvalid { get; init; } = "Enter the date as DD.MM.YYYY";
    /// <summary>
    /// AgeOk and AgeUnder both take {age}; this type does not choose between them.
    /// </summary>
    public string AgeOk { get; init; } = "Age {age} — OK to sell";
    public string AgeUnder { get; init; } = "Age {age} — sale not allowed";
    /// <summary>
    /// Takes {n} like Title, while ConfirmBirthDate below takes {age}.
    /// </summary>
    public string ConfirmId { get; init; } = "ID checked — {n}+";
    public string ConfirmBirthDate { get; init; } = "Confirm age {age}";
    public string Refuse { get; init; } = "Refuse sale";
    public string Later { get; init; } = "Later";
    public string ConfirmedToast { get; init; } = "Age confirmed";
    public string RefusedToast { get; init; } = "Age-restricted items removed from the ticket";
    public string RefusedLockedToast { get; init; } = "Some items were already sent — void them in the ticket";
    public string RequiredToast { get; init; } = "Confirm the customer’s age first";
    /// <summary>
    /// Takes two placeholders: Fill(RefusedDetail, ("n", 18), ("items", "Beer, Wine")) gives
    /// "Refused 18+: Beer, Wine".
    /// </summary>
    public string RefusedDetail { get; init; } = "Refused {n}+: {items}";

    /// <summary>
    /// A default instance, so its text is exactly the property initialisers above. Each object
    /// initializer below sets only the properties it lists, and any property a translation leaves
    /// out keeps this English text.
    /// </summary>
    public static readonly AgeCheckTexts En = new();

    /// <summary>
    /// The placeholder names must stay the untranslated {n}, {age} and {items}, because Fill
    /// matches the literal key text. A translated name would be left in the output unfilled.
    /// </summary>
    public static readonly AgeCheckTexts Ru = new()
    {
        Title = "Проверка возраста {n}+",
        Subtitle = "Проверьте документ покупателя, прежде чем продать эти позиции.",
        ItemsLabel = "Нужна проверка возраста",
        BirthDate = "Дата рождения из документа",
        BirthDatePlaceholder = "ДД.ММ.ГГГГ",
        BirthDateHint = "Необязательно: касса сама посчитает возраст. Дата не сохраняется.",
        BirthDateInvalid = "Введите дату как ДД.ММ.ГГГГ",
        AgeOk = "Полных лет: {age} — можно продавать",
        AgeUnder = "Полных лет: {age} — продажа запрещена",
        ConfirmId = "Документ проверен — {n}+",
        ConfirmBirthDate = "Подтвердить: {age} лет",
        Refuse = "Отказать в продаже",
        Later = "Позже",
        ConfirmedToast = "Возраст подтверждён",
        RefusedToast = "Позиции 18+ убраны из чека",
        RefusedLockedToast = "Часть позиций уже отправлена — отмените их в чеке",
        RequiredToast = "Сначала подтвердите возраст покупателя",
        RefusedDetail = "Отказ {n}+: {items}",
    };

    /// <summary>
    /// Sets every property, so no English text shows through in Spanish.
    /// </summary>
    public static readonly AgeCheckTexts Es = new()
    {
        Title = "Verificación de edad {n}+",
        Subtitle = "Revisa la identificación del cliente antes de vender estos productos.",
        ItemsLabel = "Requiere verificar la edad",
        BirthDate = "Fecha de nacimiento en la identificación",
        BirthDatePlaceholder = "DD.MM.AAAA",
        BirthDateHint = "Opcional: la caja calcula la edad. La fecha no se guarda.",
        BirthDateInvalid = "Ingresa la fecha como DD.MM.AAAA",
        AgeOk = "Edad: {age} — venta permitida",
        AgeUnder = "Edad: {age} — venta no permitida",
        ConfirmId = "Identificación verificada — {n}+",
        ConfirmBirthDate = "Confirmar edad: {age}",
        Refuse = "Rechazar venta",
        Later = "Más tarde",
        ConfirmedToast = "Edad confirmada",
        RefusedToast = "Productos con restricción de edad retirados de la cuenta",
        RefusedLockedToast = "Algunos productos ya se enviaron — anúlalos en la cuenta",
        RequiredToast = "Primero confirma la edad del cliente",
        RefusedDetail = "Venta rechazada {n}+: {items}",
    };

    /// <summary>
    /// Same property set as Es.
    /// </summary>
    public static readonly AgeCheckTexts Pt = new()
    {
        Title = "Verificação de idade {n}+",
        Subtitle = "Confira o documento de identidade do cliente antes de vender estes produtos.",
        ItemsLabel = "Exige verificação de idade",
        BirthDate = "Data de nascimento no documento",
        BirthDatePlaceholder = "DD.MM.AAAA",
        BirthDateHint = "Opcional: o caixa calcula a idade. A data não é salva.",
        BirthDateInvalid = "Digite a data no formato DD.MM.AAAA",
        AgeOk = "Idade: {age} — venda permitida",
        AgeUnder = "Idade: {age} — venda não permitida",
        ConfirmId = "Documento verificado — {n}+",
        ConfirmBirthDate = "Confirmar idade: {age}",
        Refuse = "Recusar venda",
        Later = "Mais tarde",
        ConfirmedToast = "Idade confirmada",
        RefusedToast = "Produtos com restrição de idade removidos da comanda",
        RefusedLockedToast = "Alguns produtos já foram enviados — cancele-os na comanda",
        RequiredToast = "Confirme a idade do cliente primeiro",
        RefusedDetail = "Venda recusada {n}+: {items}",
    };

    /// <summary>
    /// Also sets every property.
    /// </summary>
    public static readonly AgeCheckTexts Ka = new()
    {
        Title = "ასაკის შემოწმება {n}+",
        Subtitle = "ამ პოზიციების გაყიდვამდე შეამოწმეთ მყიდველის პირადობის დოკუმენტი.",
        ItemsLabel = "საჭიროა ასაკის შემოწმება",
        BirthDate = "დაბადების თარიღი დოკუმენტიდან",
        BirthDatePlaceholder = "დღე.თვე.წელი",
        BirthDateHint = "არასავალდებულოა: ასაკს სალარო გამოთვლის. თავად თარიღი არ ინახება.",
        BirthDateInvalid = "შეიყვანეთ თარიღი ფორმატით DD.MM.YYYY",
        AgeOk = "ასაკი {age} — გაყიდვა ნებადართულია",
        AgeUnder = "ასაკი {age} — გაყიდვა აკრძალულია",
        ConfirmId = "დოკუმენტი შემოწმებულია — {n}+",
        ConfirmBirthDate = "ასაკის დადასტურება: {age}",
        Refuse = "გაყიდვაზე უარი",
        Later = "მოგვიანებით",
        ConfirmedToast = "ასაკი დადასტურებულია",
        RefusedToast = "ასაკობრივი შეზღუდვის მქონე პოზიციები ჩეკიდან მოცილებულია",
        RefusedLockedToast = "ზოგი პოზიცია უკვე გაგზავნილია — გააუქმეთ ჩეკში",
        RequiredToast = "ჯერ დაადასტურეთ მყიდველის ასაკი",
        RefusedDetail = "უარი {n}+: {items}",
    };

    /// <summary>Locale code → strings; English fallback for anything unknown.</summary>
    public static AgeCheckTexts For(string? locale) =>
        (locale ?? "").ToLowerInvariant().Split('-', '_')[0] switch
        {
            "ru" => Ru,
            "es" => Es,
            "pt" => Pt,
            "ka" => Ka,
            _ => En,
        };

    /// <summary>
    /// Applies the pairs in order with Aggregate, and each Replace changes every occurrence of
    /// "{Key}" in the current string. A key the template lacks does nothing, a placeholder with no
    /// pair stays as it is, and an empty vars array returns the template unchanged. Values are
    /// formatted with the invariant culture, so decimals use a dot whatever the UI language, and a
    /// null value becomes an empty string. Since replacement runs one pair after another, a value
    /// that itself contains "{age}" would be replaced by a later ("age", …) pair.
    /// </summary>
    public static string Fill(string template, params (string Key, object Value)[] vars) =>
        vars.Aggregate(template, (s, kv) => s.Replace("{" + kv.Key + "}", Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
}
