/*
 * Supplies the on-screen texts for the staff-meal and on-the-house flows of the register, one
 * immutable record instance per language. The property initializers hold the English wording, so
 * the shared English instance is just a default-constructed record. Each other language is an
 * object initializer that overrides the properties it sets. ForLocale reduces a locale tag to its
 * language code and picks the matching instance from the static table. Fill then replaces one
 * named placeholder at a time in a chosen string. Static fields initialize in textual order, so En
 * must stay above ByLocale or the "en" entry would be stored as null.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.Comp;

/// <summary>
/// Staff meal and hospitality texts for the POS locales. A locale is matched by its language
/// part (before '-' or '_'); an unknown one falls back to English.
/// No string here carries a currency sign — the caller formats the sum and the count.
/// </summary>
public sealed record PosCompTexts
{
    /// <summary>
    /// These initializers are the English wording and the value of every property a language entry
    /// leaves out. Because the properties are init-only, a shared instance returned by ForLocale
    /// cannot be changed. A caller who needs a variant can make a copy with a with-expression.
    /// </summary>
    public string Comp { get; init; } = "On the house";
    public string CompPickLine { get; init; } = "Select a ticket line first";
    public string StaffMeal { get; init; } = "Staff meal";
    /// <summary>
    /// The English text states the rule that a staff meal closes only an unpaid bill; this record
    /// only holds the message and checks nothing.
    /// </summary>
    public string BlockedPaid { get; init; } = "The bill is already partly paid — a staff meal can only close an unpaid bill.";
    public string BlockedDelivery { get; init; } = "Not available for delivery orders.";
    public string Title { get; init; } = "Staff meal";
    public string Intro { get; init; } = "The bill closes without payment and without revenue. Stock is written off at cost; the kitchen keeps cooking.";
    public string KindStaff { get; init; } = "Employee";
    public string KindGuest { get; init; } = "Hospitality";
    public string KindAria { get; init; } = "Who it is for";
    /// <summary>
    /// The reason strings are plain phrases with no placeholder, so they can be used without Fill.
    /// </summary>
    public string ReasonStaff { get; init; } = "Staff meal";
    public string ReasonGuest { get; init; } = "Hospitality (on the house)";
    public string StaffLabel { get; init; } = "Employee";
    public string StaffSearch { get; init; } = "Search by name";
    public string StaffMe { get; init; } = "Me";
    public string StaffNone { get; init; } = "No employees found";
    public string StaffLoading { get; init; } = "Loading employees…";
    public string NoteLabel { get; init; } = "Note";
    public string NotePlaceholderStaff { get; init; } = "Optional";
    public string NotePlaceholderGuest { get; init; } = "Who and why — required";
    /// <summary>
    /// Template with one placeholder, {sum}; for example Fill(MenuValue, "sum", "12.50") gives "At
    /// menu prices: 12.50".
    /// </summary>
    public string MenuValue { get; init; } = "At menu prices: {sum}";
    /// <summary>
    /// Three placeholders need three Fill calls, one per name. For example, name "Ana", n "2" and
    /// sum "18.00" give "Today Ana has had: 2 · 18.00". Fill also replaces a placeholder that an
    /// earlier value brought in, so a name containing "{sum}" would have that part replaced as
    /// well.
    /// </summary>
    public string UsageToday { get; init; } = "Today {name} has had: {n} · {sum}";
    /// <summary>
    /// {limit} here is a count of meals, while NormAmount below uses the same placeholder name for
    /// a sum the caller has already formatted.
    /// </summary>
    public string NormCount { get; init; } = "Daily limit: {limit} meals";
    public string NormAmount { get; init; } = "Daily limit: {limit}";
    /// <summary>
    /// OverLimit and OverLimitManager are two separate full sentences, not one template with an
    /// optional tail. The caller picks whichever fits.
    /// </summary>
    public string OverLimit { get; init; } = "This goes over the daily limit.";
    public string OverLimitManager { get; init; } = "This goes over the daily limit — a manager must confirm.";
    public string PickStaff { get; init; } = "Choose the employee.";
    public string NoteRequired { get; init; } = "Write who it is for and why.";
    public string Confirm { get; init; } = "Close as staff meal";
    public string Cancel { get; init; } = "Cancel";
    public string Done { get; init; } = "Closed as staff meal";
    public string SaveError { get; init; } = "Could not save. The bill was not closed.";
    public string TodayTitle { get; init; } = "Staff meals today";
    public string TodayEmpty { get; init; } = "None yet today.";
    /// <summary>
    /// The noun after {n} is fixed, so n = 1 still reads "1 orders · …" in English; the string has
    /// no plural handling.
    /// </summary>
    public string TodayTotal { get; init; } = "{n} orders · {sum}";
    public string NormTitle { get; init; } = "Daily limit per employee";
    /// <summary>
    /// Only the wording sits here. The "0 means no limit" rule it describes is not checked by this
    /// record.
    /// </summary>
    public string NormHint { get; init; } = "Counted at menu prices. 0 — no limit. Over the limit only with a manager’s confirmation.";
    public string NormNone { get; init; } = "No limit";
    public string GuestRow { get; init; } = "Hospitality";
    public string NormCountLabel { get; init; } = "Meals per day";
    public string NormAmountLabel { get; init; } = "Amount per day";
    public string NormSave { get; init; } = "Save limit";
    public string NormSaved { get; init; } = "Limit saved";
    public string NormSaveError { get; init; } = "Could not save the limit";
    /// <summary>
    /// Two placeholders, {name} and {sum}, and the template already puts the minus sign (U+2212) in
    /// front of {sum}. For example, name "Soup" and sum "4.00" give "“Soup” becomes free: −4.00.
    /// …". A sum passed in with its own sign would show two signs.
    /// </summary>
    public string CompConfirm { get; init; } = "“{name}” becomes free: −{sum}. The reason goes on the receipt and into reports.";
    public string CompApply { get; init; } = "Make it free";
    public string CompRemove { get; init; } = "Remove “on the house”";
    public string CompReason { get; init; } = "Reason";
    /// <summary>
    /// In the English defaults and in each language entry, CompDone has the same wording as Comp.
    /// They are separate properties, so changing one leaves the other as it is.
    /// </summary>
    public string CompDone { get; init; } = "On the house";
    public string CompRemoved { get; init; } = "The item is paid again";
    public string CompGone { get; init; } = "The item has changed — refresh the bill and try again";
    public string NeedsNetwork { get; init; } = "Needs a connection — try again when the register is online";
    public string UnsentFirst { get; init; } = "Send the new items first";
    /// <summary>
    /// Last property; a new text added after it needs an English initializer here and its own
    /// assignment in each language entry, or those languages show the English default.
    /// </summary>
    public string NormOnSite { get; init; } = "The daily limit is changed by a manager — here or on the website.";

    /// <summary>
    /// Returns the instance for a locale tag, or the English instance when the language code is
    /// unknown. It never returns null while En is set before ByLocale.
    /// </summary>
    public static PosCompTexts ForLocale(string locale)
    {
        // Null becomes "" and surrounding spaces are trimmed. The tag is lower-cased invariantly
        // so it matches the lower-case keys under an ordinal comparer, and only the text before
        // the first '-' or '_' is kept. For example, " PT-br " becomes "pt-br" and then "pt", and
        // "ru_RU" becomes "ru". Split on "" yields one empty element, so index 0 always exists; a
        // tag starting with a separator, such as "-en", also ends up as "".
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Any code not in the table, including "" from null or blank input, falls back to the same
        // En instance that the "en" key holds. So ForLocale("de") and ForLocale("en") return the
        // very same object.
        return ByLocale.TryGetValue(key, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces every ordinal occurrence of "{name}" in s with value, and returns s unchanged when
    /// the placeholder is absent. Because the call is an instance method on s, a null s throws. A
    /// template with several placeholders needs one call per name, chained.
    /// </summary>
    public static string Fill(string s, string name, string value)
        => s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Built with only the property initializers, so it is the complete English set. It is used
    /// both as the "en" entry and as the fallback in ForLocale.
    /// </summary>
    private static readonly PosCompTexts En = new();

    /// <summary>
    /// Keys must be lower-case language codes with no region part, because ForLocale lowercases and
    /// cuts the tag before looking it up. A key such as "pt-BR" or "PT" could never be found. A
    /// duplicate key in this collection initializer throws when the type is first initialized,
    /// since indexer assignment would silently overwrite instead.
    /// </summary>
    private static readonly Dictionary<string, PosCompTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ru"] = new()
        {
            Comp = "За счёт заведения",
            CompPickLine = "Сначала выберите строку чека",
            StaffMeal = "Питание персонала",
            BlockedPaid = "Счёт уже частично оплачен — питанием можно закрыть только неоплаченный счёт.",
            BlockedDelivery = "Недоступно для доставки.",
            Title = "Питание персонала",
            Intro = "Счёт закроется без оплаты и без выручки. Склад спишется по себестоимости, кухня продолжит готовить.",
            KindStaff = "Сотрудник",
            KindGuest = "Представительские",
            KindAria = "Для кого",
            ReasonStaff = "Питание персонала",
            ReasonGuest = "Представительские (за счёт заведения)",
            StaffLabel = "Сотрудник",
            StaffSearch = "Поиск по имени",
            StaffMe = "Я",
            StaffNone = "Сотрудники не найдены",
            StaffLoading = "Загружаем сотрудников…",
            NoteLabel = "Комментарий",
            NotePlaceholderStaff = "Необязательно",
            NotePlaceholderGuest = "Кому и зачем — обязательно",
            MenuValue = "По ценам меню: {sum}",
            UsageToday = "Сегодня у {name}: {n} · {sum}",
            NormCount = "Норма в день: {limit} раз",
            NormAmount = "Норма в день: {limit}",
            OverLimit = "Это сверх дневной нормы.",
            OverLimitManager = "Это сверх дневной нормы — нужно подтверждение менеджера.",
            PickStaff = "Выберите сотрудника.",
            NoteRequired = "Напишите, кому и зачем.",
            Confirm = "Закрыть как питание",
            Cancel = "Отмена",
            Done = "Закрыто как питание персонала",
            SaveError = "Не удалось сохранить. Счёт не закрыт.",
            TodayTitle = "Питание сегодня",
            TodayEmpty = "Сегодня ещё не было.",
            TodayTotal = "{n} заказов · {sum}",
            NormTitle = "Норма на сотрудника в день",
            NormHint = "Считается по ценам меню. 0 — без нормы. Сверх нормы — только с подтверждением менеджера.",
            NormNone = "Без нормы",
            GuestRow = "Представительские",
            NormCountLabel = "Раз в день",
            NormAmountLabel = "Сумма в день",
            NormSave = "Сохранить норму",
            NormSaved = "Норма сохранена",
            NormSaveError = "Не удалось сохранить норму",
            CompConfirm = "«{name}» станет бесплатной: −{sum}. Причина попадёт в чек и в отчёты.",
            CompApply = "Сделать бесплатной",
            CompRemove = "Снять «За счёт заведения»",
            CompReason = "Причина",
            CompDone = "За счёт заведения",
            CompRemoved = "Позиция снова платная",
            CompGone = "Позиция уже изменилась — обновите счёт и повторите",
            NeedsNetwork = "Нужна связь — повторите, когда касса будет в сети",
            UnsentFirst = "Сначала отправьте новые позиции",
            NormOnSite = "Норму меняет менеджер — здесь или на сайте.",
        },
        ["es"] = new()
        {
            Comp = "Cortesía de la casa",
            CompPickLine = "Primero selecciona una línea de la cuenta",
            StaffMeal = "Comida del personal",
            BlockedPaid = "La cuenta ya está parcialmente pagada: solo se puede cerrar como comida del personal una cuenta sin pagos.",
            BlockedDelivery = "No disponible para pedidos con entrega a domicilio.",
            Title = "Comida del personal",
            Intro = "La cuenta se cierra sin pago y sin ingresos. Se da de baja el inventario al costo; la cocina sigue preparando.",
            KindStaff = "Empleado",
            KindGuest = "Cortesía",
            KindAria = "Para quién es",
            ReasonStaff = "Comida del personal",
            ReasonGuest = "Cortesía (por cuenta del local)",
            StaffLabel = "Empleado",
            StaffSearch = "Buscar por nombre",
            StaffMe = "Yo",
            StaffNone = "No se encontraron empleados",
            StaffLoading = "Cargando empleados…",
            NoteLabel = "Nota",
            NotePlaceholderStaff = "Opcional",
            NotePlaceholderGuest = "Para quién y por qué: obligatorio",
            MenuValue = "A precios del menú: {sum}",
            UsageToday = "Hoy {name} ha consumido: {n} · {sum}",
            NormCount = "Límite diario: {limit} comidas",
            NormAmount = "Límite diario: {limit}",
            OverLimit = "Esto supera el límite diario.",
            OverLimitManager = "Esto supera el límite diario: un gerente debe confirmar.",
            PickStaff = "Elige al empleado.",
            NoteRequired = "Escribe para quién es y por qué.",
            Confirm = "Cerrar como comida del personal",
            Cancel = "Cancelar",
            Done = "Cerrada como comida del personal",
            SaveError = "No se pudo guardar. La cuenta no se cerró.",
            TodayTitle = "Comidas del personal hoy",
            TodayEmpty = "Hoy aún no hay ninguna.",
            TodayTotal = "{n} pedidos · {sum}",
            NormTitle = "Límite diario por empleado",
            NormHint = "Se calcula a precios del menú. 0: sin límite. Solo se puede superar el límite con la confirmación de un gerente.",
            NormNone = "Sin límite",
            GuestRow = "Cortesía",
            NormCountLabel = "Comidas por día",
            NormAmountLabel = "Monto por día",
            NormSave = "Guardar límite",
            NormSaved = "Límite guardado",
            NormSaveError = "No se pudo guardar el límite",
            CompConfirm = "«{name}» pasa a ser gratis: −{sum}. El motivo aparece en el ticket y en los informes.",
            CompApply = "Hacerlo gratis",
            CompRemove = "Quitar «cortesía de la casa»",
            CompReason = "Motivo",
            CompDone = "Cortesía de la casa",
            CompRemoved = "El artículo vuelve a cobrarse",
            CompGone = "El artículo ya cambió: actualiza la cuenta e inténtalo de nuevo",
            NeedsNetwork = "Necesita conexión: inténtalo de nuevo cuando la caja esté en línea",
            UnsentFirst = "Primero envía los artículos nuevos",
            NormOnSite = "El límite diario lo cambia un gerente, aquí o en el sitio web.",
        },
        ["pt"] = new()
        {
            Comp = "Por conta da casa",
            CompPickLine = "Selecione primeiro uma linha da comanda",
            StaffMeal = "Refeição da equipe",
            BlockedPaid = "A conta já está parcialmente paga: só é possível fechar como refeição da equipe uma conta sem pagamentos.",
            BlockedDelivery = "Indisponível para pedidos de entrega.",
            Title = "Refeição da equipe",
            Intro = "A conta é fechada sem pagamento e sem receita. A baixa do estoque é feita pelo custo; a cozinha continua preparando.",
            KindStaff = "Funcionário",
            KindGuest = "Cortesia",
            KindAria = "Para quem é",
            ReasonStaff = "Refeição da equipe",
            ReasonGuest = "Cortesia (por conta da casa)",
            StaffLabel = "Funcionário",
            StaffSearch = "Buscar por nome",
            StaffMe = "Eu",
            StaffNone = "Nenhum funcionário encontrado",
            StaffLoading = "Carregando funcionários…",
            NoteLabel = "Nota",
            NotePlaceholderStaff = "Opcional",
            NotePlaceholderGuest = "Para quem e por quê: obrigatório",
            MenuValue = "A preços do cardápio: {sum}",
            UsageToday = "Hoje {name} consumiu: {n} · {sum}",
            NormCount = "Limite diário: {limit} refeições",
            NormAmount = "Limite diário: {limit}",
            OverLimit = "Isso ultrapassa o limite diário.",
            OverLimitManager = "Isso ultrapassa o limite diário: um gerente precisa confirmar.",
            PickStaff = "Escolha o funcionário.",
            NoteRequired = "Escreva para quem é e por quê.",
            Confirm = "Fechar como refeição da equipe",
            Cancel = "Cancelar",
            Done = "Fechada como refeição da equipe",
            SaveError = "Não foi possível salvar. A conta não foi fechada.",
            TodayTitle = "Refeições da equipe hoje",
            TodayEmpty = "Nenhuma hoje ainda.",
            TodayTotal = "{n} pedidos · {sum}",
            NormTitle = "Limite diário por funcionário",
            NormHint = "Calculado a preços do cardápio. 0: sem limite. Só é possível ultrapassar o limite com a confirmação de um gerente.",
            NormNone = "Sem limite",
            GuestRow = "Cortesia",
            NormCountLabel = "Refeições por dia",
            NormAmountLabel = "Valor por dia",
            NormSave = "Salvar limite",
            NormSaved = "Limite salvo",
            NormSaveError = "Não foi possível salvar o limite",
            CompConfirm = "«{name}» passa a ser grátis: −{sum}. O motivo vai para o recibo e para os relatórios.",
            CompApply = "Tornar grátis",
            CompRemove = "Remover «por conta da casa»",
            CompReason = "Motivo",
            CompDone = "Por conta da casa",
            CompRemoved = "O item volta a ser cobrado",
            CompGone = "O item já mudou — atualize a conta e tente de novo",
            NeedsNetwork = "Precisa de conexão — tente de novo quando o caixa estiver online",
            UnsentFirst = "Envie primeiro os itens novos",
            NormOnSite = "O limite diário é alterado por um gerente — aqui ou no site.",
        },
        ["ka"] = new()
        {
            Comp = "დაწესებულების ხარჯზე",
            CompPickLine = "ჯერ აირჩიეთ ჩეკის სტრიქონი",
            StaffMeal = "პერსონალის კვება",
            BlockedPaid = "ანგარიში უკვე ნაწილობრივ გადახდილია — კვებით მხოლოდ გადაუხდელი ანგარიშის დახურვა შეიძლება.",
            BlockedDelivery = "მიტანის შეკვეთისთვის მიუწვდომელია.",
            Title = "პერსონალის კვება",
            Intro = "ანგარიში დაიხურება გადახდისა და შემოსავლის გარეშე. საწყობი ჩამოიწერება თვითღირებულებით, სამზარეულო აგრძელებს მომზადებას.",
            KindStaff = "თანამშრომელი",
            KindGuest = "წარმომადგენლობითი",
            KindAria = "ვისთვის",
            ReasonStaff = "პერსონალის კვება",
            ReasonGuest = "წარმომადგენლობითი (დაწესებულების ხარჯზე)",
            StaffLabel = "თანამშრომელი",
            StaffSearch = "ძებნა სახელით",
            StaffMe = "მე",
            StaffNone = "თანამშრომლები ვერ მოიძებნა",
            StaffLoading = "თანამშრომლების ჩატვირთვა…",
            NoteLabel = "კომენტარი",
            NotePlaceholderStaff = "არასავალდებულო",
            NotePlaceholderGuest = "ვის და რატომ — სავალდებულოა",
            MenuValue = "მენიუს ფასებით: {sum}",
            UsageToday = "დღეს {name}: {n} · {sum}",
            NormCount = "დღიური ნორმა: {limit}-ჯერ",
            NormAmount = "დღიური ნორმა: {limit}",
            OverLimit = "ეს დღიურ ნორმას აღემატება.",
            OverLimitManager = "ეს დღიურ ნორმას აღემატება — საჭიროა მენეჯერის დადასტურება.",
            PickStaff = "აირჩიეთ თანამშრომელი.",
            NoteRequired = "დაწერეთ, ვის და რატომ.",
            Confirm = "დახურვა კვებად",
            Cancel = "გაუქმება",
            Done = "დახურულია, როგორც პერსონალის კვება",
            SaveError = "შენახვა ვერ მოხერხდა. ანგარიში არ დახურულა.",
            TodayTitle = "დღევანდელი კვება",
            TodayEmpty = "დღეს ჯერ არ ყოფილა.",
            TodayTotal = "{n} შეკვეთა · {sum}",
            NormTitle = "ნორმა თანამშრომელზე დღეში",
            NormHint = "ითვლება მენიუს ფასებით. 0 — ნორმის გარეშე. ნორმის ზემოთ — მხოლოდ მენეჯერის დადასტურებით.",
            NormNone = "ნორმის გარეშე",
            GuestRow = "წარმომადგენლობითი",
            NormCountLabel = "ჯერ დღეში",
            NormAmountLabel = "თანხა დღეში",
            NormSave = "ნორმის შენახვა",
            NormSaved = "ნორმა შენახულია",
            NormSaveError = "ნორმის შენახვა ვერ მოხერხდა",
            CompConfirm = "«{name}» გახდება უფასო: −{sum}. მიზეზი ჩეკსა და ანგარიშგებაში მოხვდება.",
            CompApply = "უფასოდ გადაქცევა",
            CompRemove = "«დაწესებულების ხარჯზე» მოხსნა",
            CompReason = "მიზეზი",
            CompDone = "დაწესებულების ხარჯზე",
            CompRemoved = "პოზიცია ისევ ფასიანია",
            CompGone = "პოზიცია უკვე შეიცვალა — განაახლეთ ანგარიში და სცადეთ ხელახლა",
            NeedsNetwork = "საჭიროა კავშირი — სცადეთ, როცა სალარო ქსელში იქნება",
            UnsentFirst = "ჯერ გაგზავნეთ ახალი პოზიციები",
            NormOnSite = "დღიურ ნორმას ცვლის მენეჯერი — აქ ან საიტზე.",
        },
    };
}
