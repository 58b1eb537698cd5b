/*
 * Holds the customer-attach modal's wording for each UI language and resolves it for one site.
 * ForLocale picks one shared instance from a static table keyed by language code, falling back to
 * the base language and then to the English defaults that every property carries. Who maps the
 * site's term for the person to a capitalised label and a lower-case label from the chosen
 * instance's WhoLabels. Fill adds those two labels to the caller's variables and passes the
 * template to PosCustomer.Fill. The instances are built once and shared by every caller, so no
 * per-ticket state lives here.
 */
namespace Garvora.Pos.Taking;

/// <summary>Every word the customer-attach modal speaks.</summary>
/// <remarks>
/// <para>The person on the other end is named by the location — <i>guest</i>, <i>client</i>,
/// <i>student</i>, <i>reader</i> and so on. These strings lead with <c>{Who}</c> (“{Who} on the ticket”)
/// or carry <c>{who}</c> inside a sentence, and <see cref="Fill"/> binds both to the site's word from
/// <see cref="WhoLabels"/>.</para>
/// <para><c>{n}</c>, <c>{date}</c>, <c>{sum}</c>, <c>{name}</c> and <c>{last4}</c> stay numeral, money
/// and personal holes.</para>
/// </remarks>
public sealed record PosCustomerTexts
{
    /// <summary>
    /// Keys are lower-case language codes compared ordinally, matching ForLocale's lower-casing of
    /// its input, so a key stored with capitals would never be found. Each entry starts from the
    /// English defaults through new(), and its initializers replace them, so any property an entry
    /// leaves out stays English rather than null. The ka and zh Title strings put {who} after the
    /// noun, so those titles get the lower-cased label while the other languages lead with {Who}.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PosCustomerTexts> ByLocale =
        new Dictionary<string, PosCustomerTexts>(StringComparer.Ordinal)
        {
            ["ru"] = new()
            {
                Command = "{Who}", LastCommand = "Последний {who}",
                LastNone = "На этой кассе ещё никого не привязывали.",
                LastConfirmTitle = "Привязать снова?", LastConfirm = "Привязать к чеку: {name}?",
                Title = "{Who} чека", FindTab = "Найти", CardTab = "Карточка",
                Placeholder = "Имя, телефон или код карты",
                TypeMore = "Введите имя, 3+ цифры телефона или код карты.",
                Loading = "Загружаем…", NotFound = "Никого не нашли.",
                DirectoryOff = "Справочник клиентов здесь не подключён — ищем по долгам и абонементам; новый номер можно привязать ниже.",
                CardMatch = "карта ••{last4}", VisitsShort = "заказов: {n}", DebtBadge = "долг {sum}",
                NewTitle = "Нет в списке — привязать номер", NewName = "Имя (необязательно)", Attach = "Привязать",
                Attached = "{name} — на чеке", Detach = "Отвязать от чека", Detached = "Отвязано от чека",
                Close = "Закрыть", NoName = "Без имени",
                Locked = "Чек сейчас нельзя менять — привязать не получится.",
                NoneOnTicket = "К чеку никто не привязан.",
                Visits = "Заказов здесь: {n}", Spent = "на {sum}", LastVisit = "Последний раз: {date}",
                NewCustomer = "Новый — заказов в этой точке ещё не было",
                Debt = "Долг {sum}", DebtNone = "Долга нет",
                DebtUnknown = "Долг не проверен — тетрадь недоступна",
                Memberships = "Абонементы", VisitsLeft = "осталось {n}", BalanceLeft = "остаток {sum}",
                WhoLabels = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["guest"] = "Гость", ["customer"] = "Покупатель", ["client"] = "Клиент",
                    ["recipient"] = "Получатель", ["student"] = "Ученик", ["reader"] = "Читатель",
                    ["visitor"] = "Посетитель", ["patient"] = "Пациент",
                },
            },
            ["es"] = new()
            {
                Command = "{Who}", LastCommand = "Último {who}",
                LastNone = "Aún no se ha vinculado a nadie en esta caja.",
                LastConfirmTitle = "¿Vincular de nuevo?", LastConfirm = "¿Vincular a {name} a esta cuenta?",
                Title = "{Who} de la cuenta", FindTab = "Buscar", CardTab = "Ficha",
                Placeholder = "Nombre, teléfono o código de tarjeta",
                TypeMore = "Escribe un nombre, 3+ dígitos del teléfono o un código de tarjeta.",
                Loading = "Cargando…", NotFound = "No se encontró a nadie.",
                DirectoryOff = "El directorio de clientes no está conectado aquí — la búsqueda usa deudas y pases; puedes vincular un número nuevo abajo.",
                CardMatch = "tarjeta ••{last4}", VisitsShort = "{n} pedidos", DebtBadge = "debe {sum}",
                NewTitle = "No está en la lista — vincular un teléfono", NewName = "Nombre (opcional)",
                Attach = "Vincular",
                Attached = "{name} está en la cuenta", Detach = "Quitar de la cuenta",
                Detached = "Se desvinculó de la cuenta", Close = "Cerrar", NoName = "Sin nombre",
                Locked = "La cuenta no se puede modificar ahora — no es posible vincular.",
                NoneOnTicket = "No hay nadie vinculado a esta cuenta.",
                Visits = "Pedidos aquí: {n}", Spent = "gastó {sum}", LastVisit = "Última vez: {date}",
                NewCustomer = "Nuevo — aún sin pedidos en este local",
                Debt = "debe {sum}", DebtNone = "Sin deuda",
                DebtUnknown = "Deuda sin verificar: el registro de deudas no está disponible",
                Memberships = "Pases", VisitsLeft = "Quedan {n} visitas", BalanceLeft = "Saldo: {sum}",
                WhoLabels = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["guest"] = "Huésped", ["customer"] = "Cliente", ["client"] = "Cliente",
                    ["recipient"] = "Destinatario", ["student"] = "Alumno", ["reader"] = "Lector",
                    ["visitor"] = "Visitante", ["patient"] = "Paciente",
                },
            },
            ["pt"] = new()
            {
                Command = "{Who}", LastCommand = "Último {who}",
                LastNone = "Ninguém foi vinculado neste caixa ainda.",
                LastConfirmTitle = "Vincular novamente?", LastConfirm = "Vincular {name} a esta comanda?",
                Title = "{Who} da comanda", FindTab = "Buscar", CardTab = "Cadastro",
                Placeholder = "Nome, telefone ou código do cartão",
                TypeMore = "Digite um nome, 3+ dígitos do telefone ou um código de cartão.",
                Loading = "Carregando…", NotFound = "Ninguém encontrado.",
                DirectoryOff = "O cadastro de clientes não está conectado aqui — a busca usa dívidas e passes; você pode vincular um novo número abaixo.",
                CardMatch = "cartão ••{last4}", VisitsShort = "{n} pedidos", DebtBadge = "deve {sum}",
                NewTitle = "Não está na lista — vincular um telefone", NewName = "Nome (opcional)",
                Attach = "Vincular",
                Attached = "{name} está na comanda", Detach = "Remover da comanda",
                Detached = "Vínculo com a comanda removido", Close = "Fechar", NoName = "Sem nome",
                Locked = "A comanda não pode ser alterada agora — não é possível vincular.",
                NoneOnTicket = "Ninguém está vinculado a esta comanda.",
                Visits = "Pedidos aqui: {n}", Spent = "gastou {sum}", LastVisit = "Última vez: {date}",
                NewCustomer = "Novo — ainda sem pedidos nesta unidade",
                Debt = "deve {sum}", DebtNone = "Sem dívida",
                DebtUnknown = "Dívida não verificada: o registro de dívidas está indisponível",
                Memberships = "Passes", VisitsLeft = "Restam {n} visitas", BalanceLeft = "Saldo: {sum}",
                WhoLabels = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["guest"] = "Hóspede", ["customer"] = "Cliente", ["client"] = "Cliente",
                    ["recipient"] = "Destinatário", ["student"] = "Aluno", ["reader"] = "Leitor",
                    ["visitor"] = "Visitante", ["patient"] = "Paciente",
                },
            },
            ["ka"] = new()
            {
                Command = "{Who}", LastCommand = "ბოლო {who}",
                LastNone = "ამ სალაროზე ჯერ არავინ მიბმულა.",
                LastConfirmTitle = "ისევ მივაბათ?", LastConfirm = "მივაბათ ჩეკს: {name}?",
                Title = "ჩეკის {who}", FindTab = "ძებნა", CardTab = "ბარათი",
                Placeholder = "სახელი, ტელეფონი ან ბარათის კოდი",
                TypeMore = "შეიყვანეთ სახელი, ტელეფონის 3+ ციფრი ან ბარათის კოდი.",
                Loading = "იტვირთება…", NotFound = "ვერავინ მოიძებნა.",
                DirectoryOff = "კლიენტების ცნობარი აქ არ არის — ვეძებთ ვალებსა და აბონემენტებში; ახალი ნომრის მიბმა ქვემოთ შეიძლება.",
                CardMatch = "ბარათი ••{last4}", VisitsShort = "შეკვეთა: {n}", DebtBadge = "ვალი {sum}",
                NewTitle = "სიაში არ არის — ნომრის მიბმა", NewName = "სახელი (არასავალდებულო)",
                Attach = "მიბმა",
                Attached = "{name} — ჩეკზეა", Detach = "ჩეკიდან მოხსნა", Detached = "ჩეკიდან მოიხსნა",
                Close = "დახურვა", NoName = "უსახელო",
                Locked = "ჩეკის შეცვლა ახლა არ შეიძლება — მიბმა მიუწვდომელია.",
                NoneOnTicket = "ჩეკზე არავინ არის მიბმული.",
                Visits = "შეკვეთები აქ: {n}", Spent = "{sum}", LastVisit = "ბოლოს: {date}",
                NewCustomer = "ახალი — ამ წერტილში შეკვეთები ჯერ არ ყოფილა",
                Debt = "ვალი {sum}", DebtNone = "ვალი არ აქვს",
                DebtUnknown = "ვალი ვერ შემოწმდა — ვალების წიგნი მიუწვდომელია",
                Memberships = "აბონემენტები", VisitsLeft = "დარჩა {n} ვიზიტი", BalanceLeft = "დარჩა {sum}",
                WhoLabels = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["guest"] = "სტუმარი", ["customer"] = "მყიდველი", ["client"] = "კლიენტი",
                    ["recipient"] = "მიმღები", ["student"] = "მოსწავლე", ["reader"] = "მკითხველი",
                    ["visitor"] = "ვიზიტორი", ["patient"] = "პაციენტი",
                },
            },
            ["zh"] = new()
            {
                Command = "{Who}", LastCommand = "上一位{who}", LastNone = "此收银台还没有关联过任何人。",
                LastConfirmTitle = "再次关联？", LastConfirm = "将 {name} 关联到此小票？",
                Title = "小票{who}", FindTab = "查找", CardTab = "卡片",
                Placeholder = "姓名、电话或卡号",
                TypeMore = "请输入姓名、电话的3位以上数字或卡号。",
                Loading = "加载中…", NotFound = "未找到。",
                DirectoryOff = "此处未连接客户名录——在欠款和会员卡中查找；新号码可在下方关联。",
                CardMatch = "卡 ••{last4}", VisitsShort = "{n} 单", DebtBadge = "欠 {sum}",
                NewTitle = "不在列表中——关联电话号码", NewName = "姓名（可选）", Attach = "关联",
                Attached = "{name} 已在小票上", Detach = "从小票移除", Detached = "已从小票移除",
                Close = "关闭", NoName = "无姓名",
                Locked = "小票现在不能修改——无法关联。",
                NoneOnTicket = "此小票未关联任何人。",
                Visits = "在此下单：{n}", Spent = "消费 {sum}", LastVisit = "上次：{date}",
                NewCustomer = "新客户——在此门店还没有订单",
                Debt = "欠款 {sum}", DebtNone = "无欠款", DebtUnknown = "未核对欠款——欠款簿不可用",
                Memberships = "会员卡", VisitsLeft = "剩余 {n} 次", BalanceLeft = "余额 {sum}",
                WhoLabels = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["guest"] = "宾客", ["customer"] = "顾客", ["client"] = "客户",
                    ["recipient"] = "收件人", ["student"] = "学员", ["reader"] = "读者",
                    ["visitor"] = "访客", ["patient"] = "患者",
                },
            },
        };

    /// <summary>The texts used when a site has no translation (or no locale at all).</summary>
    public static PosCustomerTexts En { get; } = new();

    /// <summary>
    /// Consists of the {Who} hole alone, so the command shows only the site's capitalised word, for
    /// example Patient at a site whose term is patient.
    /// </summary>
    public string Command { get; init; } = "{Who}";
    /// <summary>
    /// Uses the lower-case {who} inside the phrase; with the term student this fills to Last
    /// student.
    /// </summary>
    public string LastCommand { get; init; } = "Last {who}";
    public string LastNone { get; init; } = "Nobody has been attached on this till yet.";
    public string LastConfirmTitle { get; init; } = "Attach again?";
    /// <summary>
    /// Fill itself does not bind {name}, so a caller using this template must pass name in vars.
    /// </summary>
    public string LastConfirm { get; init; } = "Attach {name} to this ticket?";
    /// <summary>
    /// With the default labels and a blank term this fills to Client on the ticket, because Who
    /// falls back to the client key.
    /// </summary>
    public string Title { get; init; } = "{Who} on the ticket";
    public string FindTab { get; init; } = "Find";
    public string CardTab { get; init; } = "Card";
    public string Placeholder { get; init; } = "Name, phone or card code";
    /// <summary>
    /// The 3+ digits figure is only wording; nothing in this type checks the length of a query.
    /// </summary>
    public string TypeMore { get; init; } = "Type a name, 3+ digits of the phone or a card code.";
    public string Loading { get; init; } = "Loading…";
    public string NotFound { get; init; } = "Nobody found.";
    public string DirectoryOff { get; init; } =
        "The customer directory is not connected here — searching debts and passes; a new number can be attached below.";
    /// <summary>
    /// {last4} is filled from vars; the two bullet signs before it are literal characters in the
    /// string.
    /// </summary>
    public string CardMatch { get; init; } = "card ••{last4}";
    public string VisitsShort { get; init; } = "{n} orders";
    /// <summary>
    /// DebtBadge is the short lower-case form; Debt further down carries the same {sum} hole in
    /// sentence case.
    /// </summary>
    public string DebtBadge { get; init; } = "owes {sum}";
    public string NewTitle { get; init; } = "Not in the list — attach a phone number";
    public string NewName { get; init; } = "Name (optional)";
    public string Attach { get; init; } = "Attach";
    public string Attached { get; init; } = "{name} is on the ticket";
    public string Detach { get; init; } = "Remove from ticket";
    public string Detached { get; init; } = "Removed from the ticket";
    public string Close { get; init; } = "Close";
    public string NoName { get; init; } = "No name";
    public string Locked { get; init; } = "The ticket can’t be changed now — attaching is not available.";
    public string NoneOnTicket { get; init; } = "Nobody is attached to this ticket.";
    /// <summary>
    /// {n}, and {sum} and {date} on the next lines, arrive through vars as strings, so numbers,
    /// money and dates must be formatted by the caller before Fill.
    /// </summary>
    public string Visits { get; init; } = "Orders here: {n}";
    public string Spent { get; init; } = "spent {sum}";
    public string LastVisit { get; init; } = "Last time: {date}";
    public string NewCustomer { get; init; } = "New — no orders at this location yet";
    public string Debt { get; init; } = "Owes {sum}";
    public string DebtNone { get; init; } = "No debt";
    /// <summary>
    /// With Debt and DebtNone this gives three debt wordings, so a ledger that could not be read is
    /// not shown as having no debt.
    /// </summary>
    public string DebtUnknown { get; init; } = "Debt not checked — the ledger is unavailable";
    public string Memberships { get; init; } = "Passes";
    /// <summary>
    /// Both this and BalanceLeft take their value as text from vars; nothing here formats counts or
    /// amounts.
    /// </summary>
    public string VisitsLeft { get; init; } = "{n} visits left";
    public string BalanceLeft { get; init; } = "{sum} left";

    /// <summary>
    /// The labels the person at this location gets on the till —
    /// <c>guest</c>, <c>client</c>, <c>student</c>, <c>reader</c> and so on.
    /// </summary>
    /// <remarks>
    /// Keys are the location’s own words lower-cased; a word that is not in here falls back to
    /// <c>client</c>, then to the neutral <c>Client</c>.
    /// </remarks>
    public IReadOnlyDictionary<string, string> WhoLabels { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["guest"] = "Guest", ["customer"] = "Customer", ["client"] = "Client",
        ["recipient"] = "Recipient", ["student"] = "Student", ["reader"] = "Reader",
        ["visitor"] = "Visitor", ["patient"] = "Patient",
    };

    /// <summary>The person named by the location's term, capitalised (“Student”, “Patient”…) and lower-cased.</summary>
    public (string Cap, string Low) Who(string? term)
    {
        // A null, empty or whitespace term selects the client label. A non-blank term is used
        // exactly as given, neither trimmed nor lower-cased, and WhoLabels compares ordinally, so
        // Student or student with a trailing space misses and falls back to client.
        var key = string.IsNullOrWhiteSpace(term) ? "client" : term;
        // Fallback has three steps: the term's own label, then the client label, then the literal
        // Client, which is used only if a replacement WhoLabels has no client key. With the
        // default labels, the term reader gives Reader and the term barber gives Client.
        var cap = WhoLabels.TryGetValue(key, out var v)
            ? v
            : WhoLabels.TryGetValue("client", out var fallback) ? fallback : "Client";
        // The lower-case form is derived from the chosen label with invariant rules rather than
        // stored, so each locale needs one spelling per word; in ru, patient gives Пациент and
        // пациент.
        return (cap, cap.ToLowerInvariant());
    }

    /// <summary>
    /// <see cref="PosCustomer.Fill"/> with <c>{Who}</c> and <c>{who}</c> bound to this site’s word. The
    /// site words win over a caller’s vars when they collide — a stray <c>{who}</c> a caller passes cannot
    /// replace the site's word.
    /// </summary>
    public string Fill(string template, string? term, IReadOnlyDictionary<string, string>? vars = null)
    {
        // The labels are resolved first so they can be written over anything vars holds under the
        // same keys.
        var (cap, low) = Who(term);
        // The caller's vars are copied into a new ordinal dictionary, so the caller's map is never
        // changed, and a null vars starts from empty. The initializer assigns Who and who through
        // the indexer after the copy, which overwrites colliding caller keys instead of throwing
        // as Add would.
        var merged = new Dictionary<string, string>(vars ?? new Dictionary<string, string>(), StringComparer.Ordinal)
            { ["Who"] = cap, ["who"] = low };
        // The merged map is the only source of values passed to PosCustomer.Fill here, so {name},
        // {n}, {sum}, {date} and {last4} must come from vars.
        return PosCustomer.Fill(template, merged);
    }

    /// <summary>The texts for a UI culture — falling back to the base language, then to English.</summary>
    public static PosCustomerTexts ForLocale(string? locale)
    {
        // Null becomes an empty key. Trimming and invariant lower-casing let inputs such as EN-us
        // or a padded PT reach the lower-case table keys.
        var key = (locale ?? "").Trim().ToLowerInvariant();
        // The whole normalised tag is tried before its base language.
        if (ByLocale.TryGetValue(key, out var t)) return t;
        // Splitting on hyphen or underscore and keeping the first part turns pt-br and pt_br into
        // pt. An empty key splits into one empty part, which is not in the table.
        var lang = key.Split('-', '_')[0];
        // A language with no table entry, en included, returns the shared En instance. For
        // example, fr-CA becomes fr-ca, then fr, misses both times and yields English.
        return ByLocale.TryGetValue(lang, out var b) ? b : En;
    }
}
