/*
 * Draws each step of the owner signup held by an OwnerSignupFlow and hands clicks and keys back to
 * it. The flow is also the DataContext, so the two text boxes bind two-way to its CountryQuery and
 * CompanyName. Every PropertyChanged from the flow is moved onto the UI thread, then either
 * ignored (company name), used to refill only the open country list (query or countries), or
 * answered with a full Render that rebuilds the back link, step label, title, problem panel and
 * the page for the current step. Language changes also trigger Render, with the subscription added
 * on Loaded and removed on Unloaded. Closed and Started tell the host that the user backed out or
 * finished.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Auth.Account;
using Garvora.Auth.UI.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Input;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Account;

/// <summary>
/// The owner signup form. It draws the current step of
/// <see cref="OwnerSignupFlow"/> and forwards clicks and keys to it; the flow
/// makes the decisions.
/// </summary>
public sealed class OwnerSignupView : UserControl
{
    /// <summary>How much of the country list is shown.</summary>
    private const int MaxCountriesShown = 60;

    /// <summary>
    /// Owns every decision; the view only reads its Step, Busy, Problem and options, and calls its
    /// actions.
    /// </summary>
    private readonly OwnerSignupFlow _flow;
    /// <summary>
    /// Holds the page for the current step; Render replaces its content each time.
    /// </summary>
    private readonly ContentControl _body = new();
    private readonly Button _back;
    private readonly TextBlock _step = new() { Opacity = 0.7, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new(8.0, 0.0, 0.0, 0.0) };
    private readonly TextBlock _title = AccountUi.Heading("", 24);
    /// <summary>
    /// Cleared and refilled by RenderProblem on every render, and collapsed when there is no
    /// problem text.
    /// </summary>
    private readonly StackPanel _problem = new();
    /// <summary>
    /// Both text boxes are created once and reused by every rebuilt page, so the binding and the
    /// typed text survive a re-render.
    /// </summary>
    private readonly TextBox _countryQuery = new() { Padding = new(6.0), FontSize = 15 };
    private readonly TextBox _companyName = new() { Padding = new(6.0), FontSize = 15 };

    /// <summary>
    /// True while the country list is open although a country is already chosen. It lives only in
    /// the view, so each change to it must be followed by an explicit Render.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// The list panel of the page now shown, or null when the list is closed; RefreshCountryList
    /// does nothing while it is null.
    /// </summary>
    private StackPanel? _countryList;

    /// <summary>Raised when the user backs out of the signup.</summary>
    public event Action? Closed;

    /// <summary>Raised once signup is finished and the app should start.</summary>
    public event Action? Started;

    public OwnerSignupView(OwnerSignupFlow flow, Func<string>? language = null)
    {
        _flow = flow;
        // Unless a language source is passed in, this reads GarvoraLanguage.Current on every call,
        // so website links follow a language change.
        Language = language ?? (() => GarvoraLanguage.Current);
        // The bindings below set no Source, so they resolve their paths against this DataContext.
        DataContext = flow;
        AccountUi.Id(this, "owner-signup-screen");
        // Created with empty text; Render sets the text so it follows the current language.
        _back = AccountUi.Id(AccountUi.Link("", OnBack), "owner-signup-back");
        AccountUi.Id(_step, "owner-signup-step");
        AccountUi.Id(_countryQuery, "owner-signup-country-query");
        TouchKeyboard.SetScope(_countryQuery, TextEntryKind.Search);
        // Each keystroke writes CountryQuery at once, and the flow's change notice comes back
        // through OnFlowChanged to refill the list.
        _countryQuery.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(OwnerSignupFlow.CountryQuery))
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        });
        AccountUi.Id(_companyName, "owner-signup-company-name");
        _companyName.MaxLength = 140;
        // Each keystroke writes CompanyName; OnFlowChanged ignores that property so the page is
        // not rebuilt under the caret.
        _companyName.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(OwnerSignupFlow.CompanyName))
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        });
        var topRow = new DockPanel { LastChildFill = false };
        topRow.Children.Add(_back);
        topRow.Children.Add(_step);
        var stack = new StackPanel { MaxWidth = 480, Margin = new(24.0) };
        stack.Children.Add(topRow);
        stack.Children.Add(_title);
        stack.Children.Add(AccountUi.Group("owner-signup-problem", _problem));
        stack.Children.Add(_body);
        Content = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        };
        _flow.PropertyChanged += OnFlowChanged;
        // Removing before adding keeps one handler even when Loaded fires more than once. The
        // Render picks up any language change missed while unloaded.
        Loaded += (_, _) =>
        {
            GarvoraLanguage.Changed -= OnLanguageChanged;
            GarvoraLanguage.Changed += OnLanguageChanged;
            Render();
        };
        // A language change while the view is off screen then causes no render.
        Unloaded += (_, _) => GarvoraLanguage.Changed -= OnLanguageChanged;
        PreviewKeyDown += OnKey;
        // Builds the content once so the view is complete before its first Loaded.
        Render();
    }

    public OwnerSignupFlow Flow => _flow;

    /// <summary>The current language; resolved live.</summary>
    public Func<string> Language { get; }

    /// <summary>Typing in the company name does not re-render; other changes do.</summary>
    private void OnFlowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The flow may raise changes off the UI thread; the same arguments are re-posted to the
        // dispatcher and handled there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)(() => OnFlowChanged(sender, e)));
            return;
        }
        switch (e.PropertyName)
        {
            case nameof(OwnerSignupFlow.CompanyName):
                return;
            // Typing narrows the list in place; it does not rebuild the page.
            case nameof(OwnerSignupFlow.CountryQuery) or nameof(OwnerSignupFlow.Countries):
                RefreshCountryList();
                return;
            // Any other property, such as Step, Busy, Problem or Options, rebuilds the whole
            // screen.
            default:
                Render();
                return;
        }
    }

    /// <summary>
    /// Always queued on the dispatcher, whatever thread raised the change.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke((Action)Render);

    private async void OnKey(object sender, KeyEventArgs e)
    {
        // A focused button already carries Enter itself.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            OnBack();
            return;
        }
        // Enter on a button is left to that button. Any other key but Escape and Enter passes
        // through untouched.
        if (e.Key != Key.Return || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }
        // Enter submits only on the Company step, and the Busy check stops a second submit while
        // one is running.
        if (_flow.Step == OwnerSignupStep.Company && !_flow.Busy)
        {
            // Marked handled before the await, because routing of the key event finishes when the
            // handler first yields.
            e.Handled = true;
            await _flow.SubmitCompanyAsync();
        }
    }

    private void OnBack()
    {
        // Back is ignored while busy; Render also disables the link then.
        if (_flow.Busy)
        {
            return;
        }
        var step = _flow.Step;
        // Captured before Back() because Back() changes Step.
        var fromFirstPage = step == OwnerSignupStep.Company || step == OwnerSignupStep.Continue;
        // Back() runs even from the first page so the flow can step back before Closed is raised.
        // From Company, Closed is raised whatever step Back() leads to.
        _flow.Back();
        if (fromFirstPage || _flow.Step == OwnerSignupStep.None)
        {
            Closed?.Invoke();
        }
    }

    /// <summary>
    /// Rebuilds everything from the flow's current state; anything held only in page controls is
    /// lost, which is why the text boxes and _picking are fields.
    /// </summary>
    private void Render()
    {
        _back.Content = OwnerSignupStrings.Back;
        AutomationProperties.SetName(_back, OwnerSignupStrings.Back);
        // The Done step has no way back; only Start is offered there.
        _back.Visibility = _flow.Step == OwnerSignupStep.Done ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _back.IsEnabled = !_flow.Busy;
        var stepText = AccountTexts.StepOf(_flow.Step, false);
        // StepOf may return null; the label is then emptied and collapsed.
        _step.Text = stepText ?? "";
        _step.Visibility = stepText == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _title.Text = _flow.Step == OwnerSignupStep.Continue ? OwnerSignupStrings.ContinueSetup : OwnerSignupStrings.Title;
        RenderProblem();
        // Steps with no page here, such as None, leave the body empty.
        _body.Content = _flow.Step switch
        {
            OwnerSignupStep.Company => CompanyPage(),
            OwnerSignupStep.Creating => CreatingPage(),
            OwnerSignupStep.Done => DonePage(),
            OwnerSignupStep.Continue => ContinuePage(),
            _ => null,
        };
    }

    /// <summary>
    /// Shows the flow's current problem, with the website and retry actions
    /// where they apply.
    /// </summary>
    private void RenderProblem()
    {
        // Cleared first so repeated renders do not pile up notes and buttons.
        _problem.Children.Clear();
        var problem = _flow.Problem;
        var text = AccountTexts.Problem(problem);
        if (text == null)
        {
            _problem.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        _problem.Visibility = System.Windows.Visibility.Visible;
        var note = AccountUi.Problem(text);
        // Announced, not merely displayed.
        AutomationProperties.SetLiveSetting(note, System.Windows.Automation.AutomationLiveSetting.Polite);
        _problem.Children.Add(note);
        if (AccountTexts.ProblemOpensWebsite(problem))
        {
            // The problem's brand wins over the options' brand; both may be null, and the result
            // is passed on as it is.
            var brand = problem?.Brand ?? _flow.Options?.Brand;
            // Language() is read at render time, so the link follows the language of the last
            // render.
            var url = AccountUi.WebsiteRegisterUrl(brand, Language());
            _problem.Children.Add(AccountUi.Secondary(OwnerSignupStrings.OpenWebsite, () => SystemBrowser.Open(url)));
        }
        // Left out on the Creating step, where CreatingPage shows its own retry button once the
        // flow is no longer busy.
        if (AccountTexts.ProblemRetryable(problem) && _flow.Step != OwnerSignupStep.Creating)
        {
            _problem.Children.Add(AccountUi.Secondary(OwnerSignupStrings.Retry, () => _flow.RetryAsync()));
        }
    }

    private FrameworkElement CompanyPage()
    {
        var stack = new StackPanel();
        stack.Children.Add(AccountUi.Heading(OwnerSignupStrings.CompanyTitle, 18));
        var options = _flow.Options;
        // Without options only a progress bar is shown; when Options later changes, the default
        // branch of OnFlowChanged re-renders this page with the form.
        if (options == null)
        {
            stack.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new(0.0, 8.0, 0.0, 0.0) });
            return stack;
        }
        stack.Children.Add(AccountUi.Label(OwnerSignupStrings.Country));
        var current = _flow.Country;
        // With no country chosen the button shows the search prompt instead of a name.
        var display = current != null ? AccountTexts.CountryName(current) : OwnerSignupStrings.CountrySearch;
        var picker = AccountUi.Id(AccountUi.Secondary(display, () =>
        {
            // Opens or closes the list; Render is needed because _picking is view state that the
            // flow does not report.
            _picking = !_picking;
            Render();
            if (_picking)
            {
                // Focus is queued at Input priority so it runs after the rebuilt page holding the
                // query box has been attached.
                Dispatcher.BeginInvoke((Func<bool>)_countryQuery.Focus, System.Windows.Threading.DispatcherPriority.Input);
            }
        }), "owner-signup-country");
        picker.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        picker.Padding = new(10.0, 0.0, 10.0, 0.0);
        AutomationProperties.SetName(picker, OwnerSignupStrings.Country + ": " + display);
        stack.Children.Add(picker);
        stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.CountryHint));
        // With no country chosen the list is always open; with one chosen it opens only while
        // picking.
        if (_picking || _flow.Country == null)
        {
            var search = new StackPanel();
            search.Children.Add(AccountUi.Label(OwnerSignupStrings.CountrySearch));
            AutomationProperties.SetName(_countryQuery, OwnerSignupStrings.CountrySearch);
            search.Children.Add(AccountUi.Detach(_countryQuery));
            stack.Children.Add(search);
            // A new panel each render; the field is updated so later query changes fill the
            // visible list.
            _countryList = new StackPanel { Margin = new(0.0, 4.0, 0.0, 4.0) };
            stack.Children.Add(new ScrollViewer { Content = _countryList, MaxHeight = 260, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            RefreshCountryList();
        }
        else
        {
            // Cleared so query changes do not fill a panel that is no longer shown.
            _countryList = null;
        }
        var moving = _flow.SwitchCloudTarget;
        if (moving != null)
        {
            var note = AccountUi.Body(OwnerSignupStrings.CloudSeparate(moving.Brand));
            stack.Children.Add(AccountUi.Card(note, "owner-signup-switch-cloud"));
        }
        stack.Children.Add(AccountUi.Label(OwnerSignupStrings.CompanyName));
        AutomationProperties.SetName(_companyName, OwnerSignupStrings.CompanyName);
        stack.Children.Add(AccountUi.Detach(_companyName));
        stack.Children.Add(AccountUi.Label(OwnerSignupStrings.BusinessType));
        stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.BusinessTypeHint));
        // A group whose caption is null gets no heading, but its types are still listed.
        foreach (var (groupKey, types) in AccountTexts.Grouped(options.BusinessTypes))
        {
            var caption = AccountTexts.BusinessGroup(groupKey);
            if (caption != null)
            {
                var heading = new TextBlock { Text = caption, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new(0.0, 8.0, 0.0, 2.0) };
                AutomationProperties.SetHeadingLevel(heading, System.Windows.Automation.AutomationHeadingLevel.Level3);
                stack.Children.Add(heading);
            }
            foreach (var type in types)
            {
                var label = AccountTexts.Label(type.LabelKey, type.Id);
                // The shared GroupName lets checking one radio uncheck the others.
                var radio = new RadioButton
                {
                    Content = label,
                    GroupName = "owner-signup-type",
                    IsChecked = _flow.BusinessTypeId == type.Id,
                    Margin = new(0.0, 4.0, 0.0, 0.0),
                    MinHeight = 32,
                };
                AccountUi.Id(radio, OwnerSignupIds.TypeOption(type.Id));
                AutomationProperties.SetName(radio, label);
                var id = type.Id;
                // IsChecked is set in the initializer before this handler is added, so building
                // the page does not write back to the flow.
                radio.Checked += (_, _) =>
                {
                    // Writes only a different id; the flow's change notice then re-renders the
                    // page.
                    if (_flow.BusinessTypeId != id)
                    {
                        _flow.BusinessTypeId = id;
                    }
                };
                stack.Children.Add(radio);
            }
        }
        // The cloud notice appears only when the chosen code matches one of the options'
        // countries.
        var picked = options.Country(_flow.Country);
        if (picked != null)
        {
            stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.CloudNotice(picked.Brand)));
        }
        // The compact card leaves out the hint that the Done page shows.
        var free = FreePlanCard(true);
        if (free != null)
        {
            stack.Children.Add(free);
        }
        // While busy, Next is disabled and a progress bar is shown below it.
        var next = AccountUi.Id(AccountUi.Primary(OwnerSignupStrings.Next, () => _flow.SubmitCompanyAsync()), "owner-signup-company-next");
        next.IsEnabled = !_flow.Busy;
        stack.Children.Add(next);
        if (_flow.Busy)
        {
            stack.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new(0.0, 8.0, 0.0, 0.0) });
        }
        return stack;
    }

    /// <summary>
    /// Rebuilds the open country list from the flow's countries, sorted by
    /// name and cut at <see cref="MaxCountriesShown"/>.
    /// </summary>
    private void RefreshCountryList()
    {
        if (_countryList == null)
        {
            return;
        }
        _countryList.Children.Clear();
        // Each code is paired with its localized name, sorted by name ignoring case in the current
        // culture, and cut to the first 60. With 75 countries, the 15 that sort last are not
        // shown. The list shows whatever Countries holds when it is rebuilt.
        foreach (var (Code, Name) in _flow.Countries.Select(c => (c.Code, Name: AccountTexts.CountryName(c.Code))).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Take(MaxCountriesShown))
        {
            var option = new Button
            {
                Content = Name,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new(10.0, 8.0, 10.0, 8.0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new(0.0),
                MinHeight = 40,
                FontWeight = Code == _flow.Country ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            AccountUi.Id(option, OwnerSignupIds.CountryOption(Code));
            AutomationProperties.SetName(option, Name);
            var chosen = Code;
            option.Click += (_, _) =>
            {
                // _picking is cleared first because the Render caused by the Country change reads
                // it. Clearing the query refills the old list, and setting Country then re-renders
                // with the list closed.
                _picking = false;
                _flow.CountryQuery = "";
                _flow.Country = chosen;
            };
            _countryList.Children.Add(option);
        }
    }

    private FrameworkElement CreatingPage()
    {
        var stack = new StackPanel();
        var card = new StackPanel();
        card.Children.Add(AccountUi.Heading(OwnerSignupStrings.CreatingTitle, 18));
        // Polite live setting, so screen readers announce the stage text when it changes.
        var stage = AccountUi.Body(AccountTexts.CreatingStage(_flow.CreatingStage));
        AutomationProperties.SetLiveSetting(stage, System.Windows.Automation.AutomationLiveSetting.Polite);
        card.Children.Add(stage);
        if (_flow.Busy)
        {
            card.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new(0.0, 8.0, 0.0, 0.0) });
        }
        stack.Children.Add(AccountUi.Group("owner-signup-creating", card));
        // Retry appears only when the flow is idle and its problem is retryable.
        if (!_flow.Busy && AccountTexts.ProblemRetryable(_flow.Problem))
        {
            stack.Children.Add(AccountUi.Id(AccountUi.Primary(OwnerSignupStrings.Retry, () => _flow.RetryAsync()), "owner-signup-creating-retry"));
        }
        return stack;
    }

    private FrameworkElement DonePage()
    {
        var stack = new StackPanel();
        // An existing account gets a note card instead of the done heading.
        if (_flow.Existing)
        {
            // The account already exists; nothing was created.
            var note = new StackPanel();
            note.Children.Add(AccountUi.Heading(OwnerSignupStrings.ExistingTitle, 16));
            note.Children.Add(AccountUi.Hint(OwnerSignupStrings.ExistingHint));
            stack.Children.Add(AccountUi.Card(note, "owner-signup-existing"));
        }
        else
        {
            stack.Children.Add(AccountUi.Heading(OwnerSignupStrings.DoneTitle, 18));
        }
        var free = FreePlanCard(false);
        if (free != null)
        {
            stack.Children.Add(free);
        }
        if (_flow.ConfirmEmail)
        {
            stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.ConfirmEmailHint));
        }
        stack.Children.Add(AccountUi.Id(AccountUi.Primary(OwnerSignupStrings.Start, () =>
        {
            // Finish runs before Started, so the flow is done before the host starts the app.
            _flow.Finish();
            Started?.Invoke();
        }), "owner-signup-start"));
        return AccountUi.Group("owner-signup-done", stack);
    }

    /// <summary>
    /// Only a free plan is shown, and only limits with a label. Without a free
    /// plan or without limits there is no card.
    /// </summary>
    private FrameworkElement? FreePlanCard(bool compact)
    {
        // A null plan or a paid plan yields no card.
        if (_flow.Plan is not { Paid: false })
        {
            return null;
        }
        var shown = _flow.ShownLimits;
        if (shown.Count == 0)
        {
            return null;
        }
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = OwnerSignupStrings.FreePlanTitle, FontWeight = System.Windows.FontWeights.SemiBold });
        if (!compact)
        {
            stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.FreePlanHint));
        }
        foreach (var (limit, value) in shown)
        {
            var text = AccountTexts.Limit(limit, value);
            // Limits without text are skipped; if every limit is skipped, the card holds only its
            // title.
            if (text == null)
            {
                continue;
            }
            var label = new TextBlock { Text = "• " + text, Margin = new(0.0, 2.0, 0.0, 0.0) };
            AccountUi.Id(label, OwnerSignupIds.FreePlanLimit(limit));
            AutomationProperties.SetName(label, text);
            stack.Children.Add(label);
        }
        return AccountUi.Card(stack, "owner-signup-free-plan");
    }

    private FrameworkElement ContinuePage()
    {
        var stack = new StackPanel();
        // The Continue page reuses the company title string as its hint text.
        stack.Children.Add(AccountUi.Hint(OwnerSignupStrings.CompanyTitle));
        stack.Children.Add(AccountUi.Id(AccountUi.Primary(OwnerSignupStrings.ContinueSetup, () => _flow.ContinueAsync()), "owner-signup-continue"));
        return stack;
    }
}
