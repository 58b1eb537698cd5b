using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Auth.UI.Account;
using Garvora.Auth.UI.Strings;
using Garvora.Core.Config;
using Garvora.UI.Controls;
using Garvora.UI.Input;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI;

/// <summary>
/// The sign-in screen. It draws the current page of <see cref="SignInFlow"/> (password, authenticator
/// code, login code, registration, reset, device code) with the flow's message and notice, and
/// forwards every gesture to the flow; the flow makes the decisions and raises
/// <see cref="SignInFlow.SignedIn"/>.
/// </summary>
public sealed class SignInView : UserControl
{
    private readonly SignInFlow _flow;
    private readonly string _appTitle;
    private readonly ContentControl _body = new();
    private readonly TextBlock _title = AccountUi.Heading("", 24);
    private readonly StackPanel _problem = new();
    private readonly TextBox _email = Field("signin-email", TextEntryKind.Email);
    private readonly PasswordBox _password = Secret("signin-password");
    private readonly PasswordBox _repeat = Secret("signin-password-repeat");
    private readonly TextBox _code = Field("signin-code", TextEntryKind.Digits);
    private readonly PasswordBox _pin = Secret("signin-pin");
    private readonly CheckBox _agree = new() { Margin = new(0, 10, 0, 0) };
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    private IReadOnlyList<SocialMethod> _social = [];

    public SignInView(SignInFlow flow, string appTitle)
    {
        _flow = flow;
        _appTitle = appTitle;
        AccountUi.Id(this, "signin-screen");
        AccountUi.Id(_agree, "signin-agree");
        var stack = new StackPanel { MaxWidth = 420, Margin = new(24) };
        stack.Children.Add(_title);
        stack.Children.Add(AccountUi.Group("signin-problem", _problem));
        stack.Children.Add(_body);
        Content = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _countdown.Tick += (_, _) => Render();
        _flow.PropertyChanged += OnFlowChanged;
        Loaded += async (_, _) =>
        {
            GarvoraLanguage.Changed -= OnLanguageChanged;
            GarvoraLanguage.Changed += OnLanguageChanged;
            Render();
            // A password-less screen opens on the pairing itself.
            if (_flow.Page == SignInPage.DeviceCode && _flow.DeviceCode == DeviceCodeState.Idle)
                await _flow.StartDeviceCodeAsync(GarvoraLanguage.Current);
        };
        Unloaded += (_, _) =>
        {
            GarvoraLanguage.Changed -= OnLanguageChanged;
            _countdown.Stop();
        };
        PreviewKeyDown += OnKey;
        Render();
    }

    public SignInFlow Flow => _flow;

    /// <summary>Opens the owner's account wizard from the "create account" link; without it the
    /// link opens the flow's own registration page.</summary>
    public Func<Task>? CreateAccount { get; set; }

    /// <summary>The social sign-in buttons the brand offers (from its <c>/auth/methods</c>).</summary>
    public IReadOnlyList<SocialMethod> Social
    {
        get => _social;
        set { _social = value; Render(); }
    }

    private void OnFlowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The flow continues on pool threads after its awaits; controls are touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnFlowChanged(sender, e));
            return;
        }
        Render();
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Render);

    private async void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase || _flow.Busy)
            return;
        e.Handled = true;
        await SubmitAsync();
    }

    /// <summary>The page's primary action, shared by its button and Enter.</summary>
    private Task SubmitAsync() => _flow.Page switch
    {
        SignInPage.Password => _flow.SignInAsync(_email.Text.Trim(), _password.Password),
        SignInPage.Totp => _flow.ConfirmMfaAsync(_code.Text.Trim()),
        SignInPage.Code => _flow.LoginWithCodeAsync(_code.Text.Trim(), _pin.Password),
        SignInPage.CreateAccount => _flow.RegisterAsync(_email.Text, _password.Password, _repeat.Password,
            _agree.IsChecked == true),
        SignInPage.RegisterVerify => _flow.ConfirmRegisterAsync(_code.Text),
        SignInPage.ResetRequest => _flow.RequestResetAsync(_email.Text, GarvoraLanguage.Current),
        SignInPage.ResetConfirm => _flow.ConfirmResetAsync(_code.Text, _password.Password),
        _ => Task.CompletedTask,
    };

    private void Render()
    {
        _title.Text = _flow.Page switch
        {
            SignInPage.CreateAccount => SignInStrings.RegisterCreateAccount,
            SignInPage.RegisterVerify => SignInStrings.RegisterVerifyEmailTitle,
            SignInPage.ResetRequest => SignInStrings.ResetRequestTitle,
            SignInPage.ResetConfirm => SignInStrings.ResetResetTitle,
            SignInPage.Code => SignInStrings.CodeTitle,
            SignInPage.DeviceCode => SignInStrings.DeviceCodeTitle,
            _ => string.IsNullOrEmpty(_appTitle) ? SignInStrings.SignIn : _appTitle,
        };
        RenderProblem();
        if (_flow.Page == SignInPage.DeviceCode && _flow.DeviceCode == DeviceCodeState.WaitingForApproval)
            _countdown.Start();
        else
            _countdown.Stop();
        _body.Content = _flow.Page switch
        {
            SignInPage.Totp => CodePage(SignInStrings.CodeLabel, SignInStrings.SignIn, pin: false),
            SignInPage.Code => CodePage(SignInStrings.CodeLabel, SignInStrings.SignIn, pin: true),
            SignInPage.CreateAccount => RegisterPage(),
            SignInPage.RegisterVerify => CodePage(SignInStrings.RegisterVerificationCode, SignInStrings.RegisterVerify, pin: false,
                hint: SignInStrings.RegisterVerifyEmailHint),
            SignInPage.ResetRequest => ResetRequestPage(),
            SignInPage.ResetConfirm => ResetConfirmPage(),
            SignInPage.DeviceCode => DeviceCodePage(),
            _ => PasswordPage(),
        };
    }

    private void RenderProblem()
    {
        _problem.Children.Clear();
        if (SignInTexts.Of(_flow.Message) is { } text)
        {
            var note = AccountUi.Problem(text);
            AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Assertive);
            _problem.Children.Add(note);
        }
        if (SignInTexts.Of(_flow.Notice, _flow.NoticeProvider) is { } notice)
        {
            var note = AccountUi.Body(notice);
            AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
            _problem.Children.Add(note);
        }
    }

    private FrameworkElement PasswordPage()
    {
        var stack = new StackPanel();
        AddField(stack, SignInStrings.Email, _email);
        AddField(stack, SignInStrings.Password, _password);
        stack.Children.Add(Submit(SignInStrings.SignIn, "signin-submit"));
        if (_flow.Options.AllowReset)
            stack.Children.Add(Link(SignInStrings.ResetForgotPassword, "signin-forgot", _flow.OpenReset));
        if (_flow.Options.AllowRegister)
            stack.Children.Add(Link(SignInStrings.RegisterCreateAccountCta, "signin-create-account",
                () => _ = CreateAccount is { } open ? open() : OpenRegister()));
        if (_flow.Options.AllowCode)
            stack.Children.Add(Link(SignInStrings.CodeTitle, "signin-code", _flow.OpenCode));
        if (_flow.Options.DeviceCodeAs is not null || _flow.Options.DeviceCodeHome)
            stack.Children.Add(Link(SignInStrings.DeviceCodeTitle, "signin-device-code",
                () => _ = _flow.StartDeviceCodeAsync(GarvoraLanguage.Current)));
        if (_flow.Options.AllowSocial && _social.Count > 0)
        {
            stack.Children.Add(AccountUi.Hint(SignInStrings.Or));
            foreach (var method in _social)
                stack.Children.Add(AccountUi.Id(AccountUi.Secondary(SignInTexts.ButtonOf(method.Provider),
                    () => _ = _flow.StartSocialAsync(method)), "signin-social-" + method.Provider.Wire()));
        }
        stack.Children.Add(BrandPicker());
        return stack;
    }

    private Task OpenRegister()
    {
        _flow.OpenRegister();
        return Task.CompletedTask;
    }

    /// <summary>The circuit the sign-in goes to: automatic, or one brand picked by hand.</summary>
    private FrameworkElement BrandPicker()
    {
        var picker = AccountUi.Id(new ComboBox { Margin = new(0, 4, 0, 0) }, "signin-brand");
        AutomationProperties.SetName(picker, SignInStrings.BrandTitle);
        picker.Items.Add(new ComboBoxItem { Content = SignInStrings.BrandAuto, Tag = null });
        foreach (var brand in Brands.All)
            picker.Items.Add(new ComboBoxItem { Content = $"{brand.Domain} — {SignInTexts.BrandCircuitOf(brand)}", Tag = brand.Domain });
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
            string.Equals(i.Tag as string, _flow.BrandDomain, StringComparison.OrdinalIgnoreCase)) ?? picker.Items[0];
        picker.SelectionChanged += (_, _) =>
        {
            var domain = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
            if (!string.Equals(domain, _flow.BrandDomain, StringComparison.OrdinalIgnoreCase))
                _ = _flow.SelectBrandAsync(domain);
        };
        var stack = new StackPanel { Margin = new(0, 16, 0, 0) };
        stack.Children.Add(AccountUi.Label(SignInStrings.BrandTitle));
        stack.Children.Add(AccountUi.Hint(SignInStrings.BrandHint));
        stack.Children.Add(picker);
        return stack;
    }

    private FrameworkElement CodePage(string label, string action, bool pin, string? hint = null)
    {
        var stack = new StackPanel();
        if (hint is not null) stack.Children.Add(AccountUi.Hint(hint));
        AddField(stack, label, _code);
        if (pin) AddField(stack, SignInStrings.PinLabel, _pin);
        stack.Children.Add(Submit(action, "signin-code-submit"));
        stack.Children.Add(Back());
        return stack;
    }

    private FrameworkElement RegisterPage()
    {
        var stack = new StackPanel();
        AddField(stack, SignInStrings.Email, _email);
        AddField(stack, SignInStrings.Password, _password);
        AddField(stack, SignInStrings.RegisterConfirmPassword, _repeat);
        _agree.Content = SignInStrings.RegisterAgreeToTerms;
        AutomationProperties.SetName(_agree, SignInStrings.RegisterAgreeToTerms);
        stack.Children.Add(AccountUi.Detach(_agree));
        stack.Children.Add(Submit(SignInStrings.RegisterSignUp, "signin-register-submit"));
        stack.Children.Add(Link(SignInStrings.RegisterAlreadyHaveAccount, "signin-have-account", _flow.BackToSignIn));
        return stack;
    }

    private FrameworkElement ResetRequestPage()
    {
        var stack = new StackPanel();
        stack.Children.Add(AccountUi.Hint(SignInStrings.ResetRequestSubtitle));
        AddField(stack, SignInStrings.Email, _email);
        stack.Children.Add(Submit(SignInStrings.ResetSendCode, "signin-reset-send"));
        stack.Children.Add(Back());
        return stack;
    }

    private FrameworkElement ResetConfirmPage()
    {
        var stack = new StackPanel();
        stack.Children.Add(AccountUi.Hint(SignInStrings.ResetResetSubtitle));
        AddField(stack, SignInStrings.ResetCode, _code);
        AddField(stack, SignInStrings.ResetNewPassword, _password);
        stack.Children.Add(AccountUi.Hint(SignInStrings.ResetPasswordRequirements));
        stack.Children.Add(Submit(SignInStrings.ResetSubmit, "signin-reset-submit"));
        stack.Children.Add(Link(SignInStrings.ResetBackToSignIn, "signin-back", _flow.BackToSignIn));
        return stack;
    }

    private FrameworkElement DeviceCodePage()
    {
        var stack = new StackPanel();
        var state = _flow.DeviceCode;
        if (_flow.Pairing is { } pairing)
        {
            stack.Children.Add(AccountUi.Hint(SignInStrings.DeviceCodeHint(pairing.VerificationUri)));
            var code = AccountUi.Heading(pairing.UserCodeDisplay, 32);
            stack.Children.Add(AccountUi.Id(code, "signin-device-code-value"));
            var secondsLeft = (int)Math.Ceiling((pairing.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            if (SignInTexts.Of(state, secondsLeft) is { } status)
                stack.Children.Add(AccountUi.Id(AccountUi.Body(status), "signin-device-code-status"));
        }
        else if (state is DeviceCodeState.Starting)
        {
            stack.Children.Add(AccountUi.Hint(SignInStrings.DeviceCodeWaiting));
        }
        if (state is DeviceCodeState.Expired or DeviceCodeState.Denied or DeviceCodeState.Failed)
            stack.Children.Add(AccountUi.Id(AccountUi.Primary(SignInTexts.DeviceCodeAction(state),
                () => _ = _flow.StartDeviceCodeAsync(GarvoraLanguage.Current)), "signin-device-code-retry"));
        if (_flow.Options.AllowPassword)
            stack.Children.Add(Link(SignInStrings.CodeSignInWithPassword, "signin-back", () =>
            {
                _flow.CancelDeviceCode();
                _flow.BackToSignIn();
            }));
        return stack;
    }

    private Button Submit(string text, string id)
    {
        var button = AccountUi.Id(AccountUi.Primary(_flow.Busy ? SignInStrings.SigningIn : text, () => _ = SubmitAsync()), id);
        button.IsEnabled = !_flow.Busy;
        return button;
    }

    private Button Back() => Link(SignInStrings.Back, "signin-back", _flow.BackToSignIn);

    private static Button Link(string text, string id, Action onClick) => AccountUi.Id(AccountUi.Link(text, onClick), id);

    private static void AddField(Panel stack, string label, Control field)
    {
        AutomationProperties.SetName(field, label);
        stack.Children.Add(AccountUi.Label(label));
        stack.Children.Add(AccountUi.Detach(field));
    }

    private static TextBox Field(string id, TextEntryKind kind)
    {
        var box = AccountUi.Id(new TextBox { Padding = new(6), FontSize = 15 }, id);
        TouchKeyboard.SetScope(box, kind);
        return box;
    }

    private static PasswordBox Secret(string id)
    {
        var box = AccountUi.Id(new PasswordBox { Padding = new(6), FontSize = 15 }, id);
        TouchKeyboard.SetScope(box, TextEntryKind.Password);
        return box;
    }
}
