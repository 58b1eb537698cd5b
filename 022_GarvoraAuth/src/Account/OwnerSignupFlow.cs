/*
 * Runs the owner's company-signup wizard. The UI binds to this object's properties through
 * PropertyChanged, and the async methods move Step between None, Company, Account, Creating,
 * Continue, Unavailable and Done. Options for a cloud are loaded first. The company form is then
 * validated and saved as a per-product draft, and that draft's idempotency key goes with every
 * start request and retry. Creation polls the server until it reports completion or a failure,
 * which becomes an OwnerSignupProblem. Most public async methods run under one semaphore
 * (PrepareAccountStepAsync does not), and the private *LockedAsync helpers assume the lock is
 * already held.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Garvora.Core.Config;
using Garvora.Auth.Screens;

namespace Garvora.Auth.Account;

/// <summary>Держатель «Создание компании»: мастер сперва (страна · компания · тип),
/// затем вход/регистрация на выбранном облаке, затем создание. Не знает про конкретный
/// экран: UI (<c>CloudSignIn</c> или лист <c>CompleteAsync</c>) читает его состояние. Один
/// мастер на продукт — сам решает, какое облако нужно, и не обязан брать облако из
/// настроек клиента.</summary>
public sealed class OwnerSignupFlow : INotifyPropertyChanged
{
    /// <summary>Автоповторы повторяемых ошибок — без участия пользователя.</summary>
    public const int AutoRetries = 3;

    /// <summary>Потолок опроса.</summary>
    public const int MaxPolls = 45;

    /// <summary>Черновик хранится не дольше месяца.</summary>
    public const long DraftTtlMs = 30L * 24 * 60 * 60 * 1000;

    /// <summary>Наибольшая длина названия компании.</summary>
    public const int CompanyNameMax = 120;

    /// <summary>
    /// Accepts IANA-style zone names such as "Europe/Berlin" or "Etc/GMT+3": a first segment of
    /// letters and underscores, then slash-separated segments that may also hold digits, plus and
    /// minus. A space-separated Windows id fails, and SafeTimezone then substitutes UTC.
    /// </summary>
    private static readonly Regex TimezonePattern = new("^[A-Za-z_]+(/[A-Za-z0-9_+-]+)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a lowercase language of two or three letters followed by dash-separated subtags of 2
    /// to 8 letters or digits, e.g. "pt-BR" or "zh-Hans-CN". Locale lowercases only the first part
    /// before testing.
    /// </summary>
    private static readonly Regex LocalePattern = new("^[a-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.CultureInvariant);

    private readonly IAccountBootstrapApi _api;
    private readonly IOwnerSignupDraftStore _drafts;
    /// <summary>
    /// Gives the cloud to ask for options when no brand is passed explicitly. It is called on each
    /// such load and never cached.
    /// </summary>
    private readonly Func<CancellationToken, Task<BrandInfo>> _preferredBrand;
    /// <summary>
    /// Read fresh before every decision that depends on sign-in, so a sign-in or sign-out between
    /// calls is seen. Null means nobody is signed in.
    /// </summary>
    private readonly Func<CancellationToken, Task<OwnerSession?>> _session;
    /// <summary>
    /// The clock and key generator are injectable. By default they are UTC Unix milliseconds and a
    /// new GUID string, and they drive draft expiry and idempotency keys.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly Func<string> _newKey;
    /// <summary>
    /// A count of 1 makes this a non-reentrant mutex. A *LockedAsync helper that called Locked
    /// again would wait on itself forever, so the helpers call each other directly.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private OwnerSignupStep _step = OwnerSignupStep.None;
    private BootstrapOptions? _options;
    private bool _busy;
    private OwnerSignupProblem? _problem;
    private string _countryQuery = "";
    private string? _country;
    private string _name = "";
    private string? _type;
    private string? _accountBrand;
    private string? _creatingStage;
    private BootstrapReply.Completed? _result;
    /// <summary>
    /// Set by Attach. LoadOptionsLockedAsync pushes every newly loaded options page here, so the
    /// sign-in card sees the same cloud's rules.
    /// </summary>
    private SignInFlow? _signIn;

    public OwnerSignupFlow(
        string product,
        string channel,
        IAccountBootstrapApi api,
        IOwnerSignupDraftStore drafts,
        Func<CancellationToken, Task<BrandInfo>> preferredBrand,
        Func<CancellationToken, Task<OwnerSession?>> session,
        bool internalBuild = false,
        Func<long>? nowMs = null,
        Func<string>? newKey = null)
    {
        // Only owner products other than "phone" are accepted; anything else fails construction
        // with ArgumentException.
        if (!OwnerProducts.IsOwnerProduct(product) || product == "phone")
            throw new ArgumentException("Мастер создаёт компанию только из business или pos (Phone — свой мастер)", nameof(product));
        Product = product;
        Channel = channel;
        _api = api;
        _drafts = drafts;
        _preferredBrand = preferredBrand;
        _session = session;
        InternalBuild = internalBuild;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _newKey = newKey ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>Часовой пояс для страны. По умолчанию — пояс устройства
    /// (<see cref="DeviceTimezone"/>); неверный формат заменяется на UTC.</summary>
    public Func<string, string?> TimezoneFor { get; set; } = static _ => DeviceTimezone();

    /// <summary>Пауза опроса. Внутренний шов для тестов: реальная задержка — секунды,
    /// тест таймауту ждать бы не стал.</summary>
    internal Func<TimeSpan, CancellationToken, Task>? Delay { get; set; } = Task.Delay;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised with the completed reply when creation finishes here. It is also raised when a state
    /// check finds the company already completed, and in that case Step goes to None instead of
    /// Done.
    /// </summary>
    public event Action<BootstrapReply.Completed>? Completed;

    /// <summary>Внутренняя сборка: учитывается при проверке, открыта ли регистрация.</summary>
    public bool InternalBuild { get; }

    /// <summary>`GARVORA_TEST_SIGNUP=1` при запуске включает внутренний режим.</summary>
    public static bool InternalBuildFromEnvironment() =>
        Environment.GetEnvironmentVariable("GARVORA_TEST_SIGNUP") == "1";

    public string Product { get; }
    public string Channel { get; }

    /// <summary>Язык запроса options. <c>null</c> — язык интерфейса ОС.</summary>
    public string? Language { get; set; }

    /// <summary>Версия приложения для запроса options.</summary>
    public string? AppVersion { get; set; }

    public OwnerSignupStep Step
    {
        get => _step;
        // Set raises PropertyChanged only on a real change, so assigning the same step twice
        // notifies nobody.
        private set => Set(ref _step, value);
    }

    public BootstrapOptions? Options
    {
        get => _options;
        private set
        {
            // A new options page changes every list and flag derived from it, so all of them are
            // announced together. Null also counts as a change and empties Countries and
            // BusinessTypes.
            if (Set(ref _options, value)) RaiseLists();
        }
    }

    /// <summary>Регистрация открыта на текущем облаке для этой сборки.</summary>
    public bool SignupVisible => Options?.SignupVisible(InternalBuild) == true;

    public bool Busy
    {
        get => _busy;
        private set
        {
            // CanSubmitCompany depends on Busy, so the submit state refreshes whenever a request
            // starts or ends.
            if (Set(ref _busy, value)) Raise(nameof(CanSubmitCompany));
        }
    }

    public OwnerSignupProblem? Problem
    {
        get => _problem;
        private set => Set(ref _problem, value);
    }

    public string CountryQuery
    {
        get => _countryQuery;
        set
        {
            // Null is stored as the empty string, which shows the full list. The filtered list is
            // recomputed on each read, so only a notification is needed here.
            if (Set(ref _countryQuery, value ?? "")) Raise(nameof(Countries));
        }
    }

    /// <summary>
    /// The query is trimmed and each code is tested with MatchesCountry. For example, " ger "
    /// becomes "ger", which matches "DE" through the name "Germany". Without options the list is
    /// empty.
    /// </summary>
    public IReadOnlyList<SignupCountry> Countries =>
        Options is { } o
            ? (string.IsNullOrWhiteSpace(CountryQuery)
                ? o.Countries
                : o.Countries.Where(c => MatchesCountry(c.Code, CountryQuery.Trim())).ToList())
            : Array.Empty<SignupCountry>();

    public IReadOnlyList<BusinessTypeChoice> BusinessTypes =>
        Options?.BusinessTypes ?? Array.Empty<BusinessTypeChoice>();

    public string? Country
    {
        get => _country;
        set
        {
            // Input is trimmed and upper-cased, so " de " and "DE" are the same value and the
            // second assignment raises nothing. Null stays null.
            if (Set(ref _country, value?.Trim().ToUpperInvariant()))
            {
                // Both the cross-cloud target and form readiness depend on the country.
                Raise(nameof(SwitchCloudTarget));
                Raise(nameof(CanSubmitCompany));
            }
        }
    }

    public string CompanyName
    {
        get => _name;
        set
        {
            if (Set(ref _name, value ?? "")) Raise(nameof(CanSubmitCompany));
        }
    }

    public string? BusinessTypeId
    {
        get => _type;
        set
        {
            if (Set(ref _type, value)) Raise(nameof(CanSubmitCompany));
        }
    }

    /// <summary>Выбранная страна, если она относится к другому облаку; для страны
    /// текущего облака — <c>null</c>.</summary>
    public SignupCountry? SwitchCloudTarget
    {
        get
        {
            // The code is looked up in the loaded page. The result is non-null only when that
            // entry names a brand other than the page's own, compared ignoring case.
            var c = Options?.Country(Country);
            return c is not null && !string.Equals(c.Brand, Options!.Brand, StringComparison.OrdinalIgnoreCase) ? c : null;
        }
    }

    /// <summary>
    /// True only when idle, with a country set, a non-empty trimmed name and a chosen type. The
    /// length limit and list membership are checked later by Validate.
    /// </summary>
    public bool CanSubmitCompany =>
        !Busy && Country is not null && CompanyName.Trim().Length > 0 && BusinessTypeId is not null;

    /// <summary>Облако, на котором предстоит вход или регистрация.</summary>
    public string? AccountBrand
    {
        get => _accountBrand;
        private set => Set(ref _accountBrand, value);
    }

    public string? CreatingStage
    {
        get => _creatingStage;
        private set => Set(ref _creatingStage, value);
    }

    public BootstrapReply.Completed? Result
    {
        get => _result;
        private set => Set(ref _result, value);
    }

    /// <summary>
    /// These derive from Result and are announced explicitly by OnCompleted, because Result's own
    /// setter raises only Result.
    /// </summary>
    public bool Existing => Result?.Existing == true;
    public bool ConfirmEmail => Result?.ConfirmEmail == true;

    /// <summary>После создания тариф приходит в ответе, до него — бесплатный из options.</summary>
    public PlanInfo? Plan => Result?.Plan ?? (Options?.FreePlan is { } f
        ? new PlanInfo(f.Id, false, f.Limits)
        : null);

    public IReadOnlyList<(string Key, long Value)> ShownLimits
    {
        get
        {
            var plan = Plan;
            if (plan is null) return Array.Empty<(string, long)>();
            // The keys come from the free plan's own ShownLimits when that list is non-empty,
            // otherwise from a fixed trio.
            IReadOnlyList<string> keys = Options?.FreePlan?.ShownLimits is { Count: > 0 } shown
                ? shown
                : new[] { "locations", "menuItems", "devices" };
            // Keys the plan lacks are dropped. For example, limits {locations: 3, devices: 1} with
            // the default keys yield [(locations, 3), (devices, 1)].
            return keys.Where(plan.Limits.ContainsKey).Select(x => (x, plan.Limits[x])).ToList();
        }
    }

    /// <summary>Стартовая страница и список стран. Без облака берётся предпочтительное.</summary>
    public Task<BootstrapOptions?> LoadOptionsAsync(
        BrandInfo? brand = null, string? countryHint = null, CancellationToken ct = default) =>
        Locked(() => LoadOptionsLockedAsync(brand, countryHint, ct), ct);

    /// <summary>Привязывает мастер к карточке входа/регистрации и подаёт ей текущую страницу options.</summary>
    public void Attach(SignInFlow signIn)
    {
        // The card gets the current page now and later pages through _signIn, so attaching before
        // or after options load works either way.
        _signIn = signIn;
        signIn.ApplySignupOptions(Options, InternalBuild);
    }

    /// <summary>Открыть мастер: загрузить страницу, если её ещё нет, и показать форму
    /// компании или причину недоступности.</summary>
    public Task OpenAsync(CancellationToken ct = default) => Locked(async () =>
    {
        // Clears any earlier problem so a reopen starts clean. The draft's country is passed as a
        // hint for the server.
        Problem = null;
        if (Options is null) await LoadOptionsLockedAsync(null, Restore()?.Country, ct);

        // A failed load leaves Options null. The user then sees an unavailability screen whose
        // problem can be retried through RetryAsync.
        if (Options is null)
        {
            Step = OwnerSignupStep.Unavailable;
            Problem = new OwnerSignupProblem(OwnerSignupProblemKind.OptionsUnavailable, Retryable: true, Brand: null);
            return true;
        }

        // Options arrived, but signup is closed for this build on this cloud.
        if (!SignupVisible)
        {
            Step = OwnerSignupStep.Unavailable;
            Problem = new OwnerSignupProblem(OwnerSignupProblemKind.RegistrationClosed, Brand: Options.Brand);
            return true;
        }

        // The form is refilled from a live draft, or on first use gets the server's suggested
        // country.
        FillFromDraft(Restore());
        Step = OwnerSignupStep.Company;
        // The lambda returns true only because Locked needs a result type; the caller sees a plain
        // Task.
        return true;
    }, ct);

    /// <summary>Проверить форму компании, при стране другого облака перейти на него,
    /// сохранить черновик и перейти к созданию или ко входу.</summary>
    public Task SubmitCompanyAsync(CancellationToken ct = default) => Locked(async () =>
    {
        // Ignored unless the company form is showing and no request is running, which also absorbs
        // double taps.
        if (Step != OwnerSignupStep.Company || Busy) return true;
        // Problem is replaced by the validation outcome, which clears a stale problem when the
        // form is now valid.
        Problem = Validate();
        if (Problem is not null || Options is null) return true;

        // Validate has just confirmed the country exists in Options, so this lookup is non-null.
        var country = Options.Country(Country)!;
        // The session is read before Busy is set. Whether it exists later decides between creating
        // at once and sending the user to sign in.
        var signed = await _session(ct);

        Busy = true;
        try
        {
            if (!string.Equals(country.Brand, Options.Brand, StringComparison.OrdinalIgnoreCase))
            {
                // A signed-in owner's token belongs to the current cloud, so switching clouds is
                // refused instead of posting elsewhere.
                if (signed is not null)
                {
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.CloudMismatch, Brand: country.Brand);
                    return true;
                }

                var target = Brands.ByDomain(country.Brand);
                // On success, loading the other cloud's page replaces Options and updates the
                // sign-in card. An unknown domain and a failed load both end with a retryable
                // OptionsUnavailable naming that cloud.
                var other = target is null ? null : await LoadOptionsLockedAsync(target, country.Code, ct);
                if (other is null)
                {
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.OptionsUnavailable, Retryable: true, Brand: country.Brand);
                    return true;
                }

                if (!other.SignupVisible(InternalBuild))
                {
                    Step = OwnerSignupStep.Unavailable;
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.RegistrationClosed, Brand: other.Brand);
                    return true;
                }

                // The chosen business type must also be offered by the new cloud. If it is not,
                // the choice is cleared and the user picks again from the new list.
                if (other.BusinessType(BusinessTypeId) is null)
                {
                    BusinessTypeId = null;
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.BusinessTypeRequired);
                    return true;
                }
            }

            // The draft is written only after every check above has passed, with the country's
            // cloud as its brand.
            SaveDraft();
        }
        finally
        {
            // Busy is released before creation because CreateLockedAsync sets and clears it
            // itself.
            Busy = false;
        }

        // If signed in, creation starts right away. Otherwise AccountBrand becomes the loaded
        // page's brand (after a switch, the other cloud's page) and the user is sent to sign in or
        // register there.
        if (signed is not null) await CreateLockedAsync(ct);
        else
        {
            AccountBrand = Options.Brand;
            Step = OwnerSignupStep.Account;
        }

        return true;
    }, ct);

    /// Подать облако карточке входа и регистрации и открыть регистрацию.
    public async Task PrepareAccountStepAsync(SignInFlow signIn, CancellationToken ct = default)
    {
        // Runs without the lock. The card is moved to the account cloud only if it shows a
        // different one. It then receives the page again and opens registration.
        Attach(signIn);
        var brand = AccountBrand;
        if (brand is not null && !string.Equals(signIn.BrandDomain, brand, StringComparison.OrdinalIgnoreCase))
            await signIn.SelectBrandAsync(brand, ct);
        signIn.ApplySignupOptions(Options, InternalBuild);
        signIn.OpenRegister();
    }

    /// <summary>Вход прошёл: с черновиком (пришли из регистрации с заполненной формой) сразу
    /// начать создание — не переспрашивая название; без него (обычный вход) — посмотреть,
    /// не ждёт ли уже компания на этом облаке.</summary>
    public Task OnSignedInAsync(CancellationToken ct = default) => Locked(async () =>
    {
        // A draft with a name means the user came through the form, so creation starts without
        // asking again. A missing or nameless draft falls back to checking the server state.
        var d = Restore();
        if (d is { CompanyName.Length: > 0 })
        {
            FillFromDraft(d);
            await CreateLockedAsync(ct);
            return true;
        }

        await CheckLockedAsync(ct);
        return true;
    }, ct);

    /// <summary>
    /// The same check as after sign-in, returning the server reply, or null when nobody is signed
    /// in.
    /// </summary>
    public Task<BootstrapReply?> CheckAfterSignInAsync(CancellationToken ct = default) =>
        Locked(() => CheckLockedAsync(ct), ct);

    /// <summary>Вернуться к форме компании: при необходимости загрузить страницу облака,
    /// на котором владелец вошёл.</summary>
    public Task ContinueAsync(CancellationToken ct = default) => Locked(async () =>
    {
        // With no page loaded, the signed-in session's cloud is used. Without a session the brand
        // is null, and the preferred cloud is asked instead.
        if (Options is null)
        {
            // Облако за входом — не настройки клиента.
            var session = await _session(ct);
            await LoadOptionsLockedAsync(session?.Brand, Restore()?.Country, ct);
        }

        if (Options is null)
        {
            Problem = new OwnerSignupProblem(OwnerSignupProblemKind.OptionsUnavailable, Retryable: true);
            return true;
        }

        Problem = null;
        FillFromDraft(Restore());
        Step = OwnerSignupStep.Company;
        return true;
    }, ct);

    public Task RetryAsync(CancellationToken ct = default) => Locked(async () =>
    {
        // An options failure is retried against the cloud named in the problem, or the preferred
        // cloud if none is named, with the current country as hint.
        if (Problem?.Kind == OwnerSignupProblemKind.OptionsUnavailable)
        {
            var target = Problem.Brand is { } domain ? Brands.ByDomain(domain) : null;
            await LoadOptionsLockedAsync(target, Country, ct);
            if (Options is not null)
            {
                Problem = null;
                // The unavailability screen gives way to the form when signup is open, otherwise
                // to Continue. Other steps are left as they are.
                if (Step == OwnerSignupStep.Unavailable) Step = SignupVisible ? OwnerSignupStep.Company : OwnerSignupStep.Continue;
            }

            return true;
        }

        // Повтор с тем же ключом идемпотентности из черновика.
        if (Step == OwnerSignupStep.Creating && Restore() is not null) await CreateLockedAsync(ct);
        return true;
    }, ct);

    public void Back()
    {
        // Navigation is blocked while a request runs, so Step cannot change under an in-flight
        // request.
        if (Busy) return;
        Problem = null;
        // Account returns to the form, and so does Creating, but only before any result arrives.
        // Every other step, including Company and Done, closes the wizard with None.
        Step = Step switch
        {
            OwnerSignupStep.Account => OwnerSignupStep.Company,
            // На этапе создания назад возможен только пока нет ответа сервера.
            OwnerSignupStep.Creating when Result is null => OwnerSignupStep.Company,
            _ => OwnerSignupStep.None,
        };
    }

    /// <summary>Экран готовности закрыт (кнопка «Поехали») — мастер отпускает поверхность.</summary>
    public void Finish()
    {
        // Only the Done screen is released here; in other steps the call does nothing.
        if (Step == OwnerSignupStep.Done) Step = OwnerSignupStep.None;
    }

    public void Discard()
    {
        // Clears the stored draft and the form. Options and AccountBrand stay, so a reopen reuses
        // the loaded page; each setter raises its own notifications.
        _drafts.Clear(Product);
        Country = null;
        CompanyName = "";
        BusinessTypeId = null;
        Problem = null;
        Result = null;
        Step = OwnerSignupStep.None;
    }

    // --- внутренности ---

    private async Task<BootstrapOptions?> LoadOptionsLockedAsync(BrandInfo? brand, string? countryHint, CancellationToken ct)
    {
        // An explicit brand wins, otherwise the preferred cloud is asked. The query carries the
        // country hint, the normalized locale and the app version.
        var target = brand ?? await _preferredBrand(ct);
        var q = new BootstrapOptionsQuery(Product, Channel, countryHint, Locale(), AppVersion);
        var options = await _api.OptionsAsync(target, q, ct);
        // Облако могло ответить страницей другого облака: если облако не задано явно,
        // страница перечитывается у того облака, что ответило.
        if (options is not null && !string.Equals(options.Brand, target.Domain, StringComparison.OrdinalIgnoreCase))
        {
            // The answering cloud is asked again only when the brand was implicit. If that second
            // answer is null, the first page is kept. With an explicit brand, a foreign page is
            // accepted as it is.
            var fresh = Brands.ByDomain(options.Brand);
            if (fresh is not null && brand is null)
            {
                options = await _api.OptionsAsync(fresh, q, ct) ?? options;
            }
        }

        // The result is stored even when null, so a failed load clears the previously loaded page.
        Options = options;
        _signIn?.ApplySignupOptions(options, InternalBuild);
        return options;
    }

    private async Task<BootstrapReply?> CheckLockedAsync(CancellationToken ct)
    {
        var s = await _session(ct);
        // Without a session there is nothing to check, so null is returned and Step is left
        // unchanged.
        if (s is null) return null;

        var reply = await _api.StateAsync(s.Brand, s.IdToken, ct);
        switch (reply)
        {
            // An already completed company needs no Done screen: the draft is dropped, the wizard
            // closes and listeners are told.
            case BootstrapReply.Completed c:
                Result = c;
                _drafts.Clear(Product);
                Step = OwnerSignupStep.None;
                Completed?.Invoke(c);
                break;

            // A running creation with a local draft is resumed by reposting that draft under its
            // idempotency key. Without a draft, the existing reply is polled.
            case BootstrapReply.InProgress:
                // Черновик не чужой: это незакрытое создание владельца — продолжить им, не ждать.
                if (Restore() is not null) await CreateLockedAsync(ct);
                else await PollLockedAsync(s, reply, ct);
                break;

            // With no company on the server, the form is refilled from any draft and the Continue
            // step is offered.
            case BootstrapReply.Absent:
                FillFromDraft(Restore());
                Step = OwnerSignupStep.Continue;
                break;
        }

        return reply;
    }

    private async Task CreateLockedAsync(CancellationToken ct)
    {
        // Creation always works from the stored draft, never the form fields, so without a live
        // draft the user is sent back to the form.
        var d = Restore();
        if (d is null)
        {
            Step = OwnerSignupStep.Company;
            return;
        }

        // Облако — черновика, не текущее: с токеном другого облака POST уходил бы не туда.
        var s = await _session(ct);
        // AccountBrand is taken from the draft, so sign-in happens on the cloud the draft was
        // saved for.
        if (s is null)
        {
            AccountBrand = d.Brand;
            Step = OwnerSignupStep.Account;
            Problem = new OwnerSignupProblem(OwnerSignupProblemKind.SignInRequired);
            return;
        }

        // An empty draft brand skips this comparison; otherwise a session on another cloud is
        // refused.
        if (d.Brand.Length > 0 && !string.Equals(d.Brand, s.Brand.Domain, StringComparison.OrdinalIgnoreCase))
        {
            Step = OwnerSignupStep.Company;
            Problem = new OwnerSignupProblem(OwnerSignupProblemKind.CloudMismatch, Brand: d.Brand);
            return;
        }

        // Problem and stage are cleared before the first request, so the Creating screen starts
        // fresh.
        Step = OwnerSignupStep.Creating;
        Problem = null;
        CreatingStage = null;
        Busy = true;
        try
        {
            // The first POST carries the draft's idempotency key, so every repeat refers to the
            // same creation. Its reply, whatever it is, goes straight into polling.
            var first = await _api.StartAsync(s.Brand, s.IdToken, d.ToInput(), d.IdempotencyKey, ct);
            await PollLockedAsync(s, first, ct);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Shared by creation and by the state check. It sets Creating first, so progress shows even
    /// when entered from a check.
    /// </summary>
    private async Task PollLockedAsync(OwnerSession s, BootstrapReply? first, CancellationToken ct)
    {
        Step = OwnerSignupStep.Creating;
        var reply = first;
        // Counts only automatic retries of retryable failures, separately from polling rounds.
        var retries = 0;

        // Each round handles one reply, so rounds 0 through MaxPolls allow at most 46. A null
        // reply matches no case and is never replaced, so it uses up the rounds without waiting.
        for (var round = 0; round <= MaxPolls; round++)
        {
            switch (reply)
            {
                case BootstrapReply.Completed c:
                    OnCompleted(c);
                    return;

                case BootstrapReply.InProgress ip:
                    CreatingStage = ip.Stage;
                    // The server chooses the wait. Afterwards the draft is reposted if the server
                    // asks for a repeated POST and a draft exists; otherwise only the state is
                    // read.
                    await Delay!(TimeSpan.FromSeconds(ip.PollAfterSec), ct);
                    reply = ip.RetryPost && Restore() is { } pending
                        ? await _api.StartAsync(s.Brand, s.IdToken, pending.ToInput(), pending.IdempotencyKey, ct)
                        : await _api.StateAsync(s.Brand, s.IdToken, ct);
                    break;

                // If the server has no record of the creation, the same draft and key are sent
                // again. If no draft is left, Continue is shown.
                case BootstrapReply.Absent:
                    // Повторить POST с тем же ключом из черновика.
                    if (Restore() is not { } draft)
                    {
                        Step = OwnerSignupStep.Continue;
                        return;
                    }

                    reply = await _api.StartAsync(s.Brand, s.IdToken, draft.ToInput(), draft.IdempotencyKey, ct);
                    break;

                case BootstrapReply.Failed f:
                    // An automatic retry needs a retryable failure, fewer than AutoRetries earlier
                    // attempts, and a live draft to repost.
                    if (f.Failure.Retryable && retries < AutoRetries && Restore() is { } d)
                    {
                        retries++;
                        // The fallback wait doubles per attempt: retries 1, 2 and 3 give 4, 8 and
                        // 16 seconds. A server RetryAfterSec overrides it, and either value is
                        // clamped to 1..60, so 0 becomes 1 and 90 becomes 60.
                        var fallback = 2 << retries;
                        await Delay!(TimeSpan.FromSeconds(Math.Clamp(f.Failure.RetryAfterSec ?? fallback, 1, 60)), ct);
                        reply = await _api.StartAsync(s.Brand, s.IdToken, d.ToInput(), d.IdempotencyKey, ct);
                        break;
                    }

                    // Any other failure ends polling. When OnFailed asks for it, options are
                    // reloaded from the session's cloud with the current country, so an updated
                    // business type list appears.
                    if (OnFailed(f.Failure)) await LoadOptionsLockedAsync(s.Brand, Country, ct);
                    return;
            }
        }

        // Reached only when the rounds run out without a terminal reply; Step stays Creating.
        Problem = new OwnerSignupProblem(OwnerSignupProblemKind.Server, "timeout", Retryable: true);
    }

    private void OnCompleted(BootstrapReply.Completed c)
    {
        // The draft is removed first, so a later open or sign-in does not start creation again.
        // Result-dependent properties are announced before Step moves to Done and listeners are
        // told.
        _drafts.Clear(Product);
        Result = c;
        CreatingStage = null;
        Problem = null;
        Raise(nameof(Existing));
        Raise(nameof(ConfirmEmail));
        Raise(nameof(Plan));
        Raise(nameof(ShownLimits));
        Step = OwnerSignupStep.Done;
        Completed?.Invoke(c);
    }

    /// <returns><c>true</c> — вызывающий перечитает options.</returns>
    private bool OnFailed(AccountApiFailure f)
    {
        // Only the validation case asks for an options reload; every other branch returns false.
        var refreshOptions = false;
        switch (f.Code)
        {
            // Регистрация на облаке закрыта — экран недоступности, а не ошибка сервера.
            case "scope_forbidden" when f.Reason is "registration_closed" or "data_intake_closed":
                // Only these two reasons map to the closed-registration screen. Any other
                // scope_forbidden falls to the default branch as a server problem.
                Step = OwnerSignupStep.Unavailable;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.RegistrationClosed, f.Code, Reason: f.Reason,
                    Brand: f.Brand ?? Options?.Brand);
                break;

            case "cloud_mismatch":
                // The form is shown again with the cloud the server named.
                Step = OwnerSignupStep.Company;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.CloudMismatch, f.Code, Brand: f.Brand);
                break;

            case "managed_identity":
                Step = OwnerSignupStep.Unavailable;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.ManagedIdentity, f.Code);
                break;

            case "bootstrap_input_conflict":
                Step = OwnerSignupStep.Company;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.InputConflict, f.Code, Fields: f.Fields);
                break;

            // Ключ уже занят другими данными: новый ключ в черновик и форма заново.
            case "idempotency_conflict":
                var broken = Restore();
                // The draft gets a fresh key and creation time, so the next submit is a new
                // request and the TTL restarts. SaveDraft then keeps this new key.
                if (broken is not null) _drafts.Save(broken with { IdempotencyKey = _newKey(), CreatedAtMs = _nowMs() });
                Step = OwnerSignupStep.Company;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.IdempotencyConflict, f.Code);
                break;

            // Тип бизнеса сервер не знает — сбросить выбор и перечитать options.
            case "validation_failed":
                // Either signal clears the chosen type, forcing a new choice from the reloaded
                // options.
                if (f.Reason == "business_type_unknown" || f.Fields?.Contains("businessType") == true)
                {
                    BusinessTypeId = null;
                    refreshOptions = true;
                }

                Step = OwnerSignupStep.Company;
                Problem = new OwnerSignupProblem(OwnerSignupProblemKind.Validation, f.Code, Fields: f.Fields,
                    Reason: f.Reason);
                break;

            default:
                // auth_required sends the user to sign-in, and offline is always retryable.
                // Anything else is a server problem carrying the failure's own retryable flag,
                // fields and reason. Only auth_required changes Step.
                if (f.Code == "auth_required")
                {
                    Step = OwnerSignupStep.Account;
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.SignInRequired, f.Code);
                }
                else if (f.Code == "offline")
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.Offline, f.Code, Retryable: true);
                else
                    Problem = new OwnerSignupProblem(OwnerSignupProblemKind.Server, f.Code,
                        f.Retryable, f.Fields, f.Reason);
                break;
        }

        return refreshOptions;
    }

    private OwnerSignupProblem? Validate()
    {
        // Checks run in form order and the first failure is returned, so one problem shows at a
        // time. A country absent from the loaded page counts as missing.
        if (Options?.Country(Country) is null)
            return new OwnerSignupProblem(OwnerSignupProblemKind.CountryRequired);
        var name = CompanyName.Trim();
        if (name.Length == 0)
            return new OwnerSignupProblem(OwnerSignupProblemKind.NameRequired);
        // Length is measured after trimming: "  Cafe  " counts as 4 characters against the 120
        // limit.
        if (name.Length > CompanyNameMax)
            return new OwnerSignupProblem(OwnerSignupProblemKind.NameTooLong);
        // Options is non-null here because the country check passed.
        if (Options.BusinessType(BusinessTypeId) is null)
            return new OwnerSignupProblem(OwnerSignupProblemKind.BusinessTypeRequired);
        return null;
    }

    /// <summary>Сохраняет черновик; ключ идемпотентности и время создания берутся из
    /// прежнего черновика, если он был.</summary>
    private void SaveDraft()
    {
        // Callers guarantee Options and a valid country. The timezone comes from TimezoneFor for
        // the country and passes through SafeTimezone. The key and creation time are inherited
        // from a live draft, so resubmitting reuses the key and does not extend the TTL.
        var country = Options!.Country(Country)!;
        var old = Restore();
        var input = new BootstrapInput(CompanyName.Trim(), country.Code, BusinessTypeId,
            Locale(), SafeTimezone(TimezoneFor(country.Code)), Product);
        var key = old?.IdempotencyKey ?? _newKey();
        _drafts.Save(new OwnerSignupDraft(Product, input.CompanyName, input.Country, input.BusinessType,
            input.Locale, input.Timezone, key, country.Brand, country.Cloud,
            old?.CreatedAtMs ?? _nowMs()));
    }

    private OwnerSignupDraft? Restore()
    {
        var d = _drafts.Load(Product);
        // A draft is kept while its age is at most DraftTtlMs (2,592,000,000 ms). For example, a
        // draft created at 0 and read at 2,592,000,001 is deleted from the store and null is
        // returned. Every read goes through here, so expiry is checked on each access.
        if (d is null || _nowMs() - d.CreatedAtMs <= DraftTtlMs) return d;
        _drafts.Clear(Product);
        return null;
    }

    private void FillFromDraft(OwnerSignupDraft? d)
    {
        if (d is not null)
        {
            // Country and name are taken as stored; their setters normalize and announce them.
            Country = d.Country;
            CompanyName = d.CompanyName;
            // Тип из прошлого облака этим облаком может не быть предложен — тогда без него:
            // иначе неотправляемая форма и вечный «тип не выбран».
            BusinessTypeId = Options?.BusinessType(d.BusinessType) is not null || Options is null
                ? d.BusinessType
                : null;
        }
        else if (Country is null &&
                 Options?.Country(Options.SuggestedCountry) is { } s)
        {
            // Первый запуск: страна, предложенная сервером.
            Country = s.Code;
        }
    }

    private string Locale()
    {
        // Language overrides the OS UI culture, and underscores become dashes, e.g. "pt_BR"
        // becomes "pt-BR".
        var raw = (Language ?? CultureInfo.CurrentUICulture.Name).Replace('_', '-').Trim();
        var parts = raw.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // An empty name, such as the invariant culture's, falls back to "en".
        if (parts.Length == 0) return "en";
        parts[0] = parts[0].ToLowerInvariant();
        var joined = string.Join('-', parts);
        // The whole tag is tried first, then the language part alone, then "en". For example,
        // "en-x" fails because "x" is one character, so "en" is returned.
        return LocalePattern.IsMatch(joined)
            ? joined
            : LocalePattern.IsMatch(parts[0]) ? parts[0] : "en";
    }

    /// <summary>Пояс устройства в формате IANA, который принимает сервер. В Windows
    /// системный id может оказаться Windows-форматом — конвертируем; неудача → UTC.</summary>
    public static string DeviceTimezone()
    {
        var tz = TimeZoneInfo.Local;
        // Ids already in IANA form are only checked. Others are converted from the Windows form,
        // and a failed conversion or an invalid result gives UTC.
        if (tz.HasIanaId) return SafeTimezone(tz.Id);
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana)
            ? SafeTimezone(iana)
            : "UTC";
    }

    /// <summary>
    /// Accepts 1 to 64 characters matching TimezonePattern; null, empty, overlong or malformed
    /// values become "UTC".
    /// </summary>
    private static string SafeTimezone(string? tz) =>
        tz is { Length: > 0 and <= 64 } t && TimezonePattern.IsMatch(t) ? t : "UTC";

    private static bool MatchesCountry(string code, string query)
    {
        // The code prefix is tried first, e.g. "d" matches "DE". Otherwise the localized, native
        // and English region names are searched.
        if (code.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            // RegionInfo throws ArgumentException for codes it does not know, which counts as no
            // match.
            var r = new RegionInfo(code);
            return r.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                   r.NativeName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                   r.EnglishName.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The wait honors the token, so a cancelled caller gives up before entering. The finally block
    /// frees the lock even when the action throws.
    /// </summary>
    private async Task<T> Locked<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            return await action();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Announces every property computed from Options; only the Options setter calls it.
    /// </summary>
    private void RaiseLists()
    {
        Raise(nameof(Countries));
        Raise(nameof(BusinessTypes));
        Raise(nameof(SignupVisible));
        Raise(nameof(SwitchCloudTarget));
        Raise(nameof(Plan));
        Raise(nameof(ShownLimits));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false without notifying when the value is unchanged, so callers raise dependent
        // properties only on a real change. The property name comes from the calling setter.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Handlers run synchronously on the thread that changed the property.
    /// </summary>
    private void Raise(string? name) => PropertyChanged?.Invoke(this, new(name));
}
