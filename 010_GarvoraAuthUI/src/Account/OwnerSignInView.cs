using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI.Strings;
using Garvora.UI.Localization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Garvora.Auth.UI.Account;

/// <summary>
/// The whole sign-in block: switches between sign-in and the owner setup wizard and owns the handoff contract.
/// </summary>
public sealed class OwnerSignInView:UserControl
{
#region Fields

    private readonly SignInFlow _signIn;
    private readonly OwnerSignupFlow _signup;
    private readonly SignInView _signInView;
    private readonly OwnerSignupView _wizard;
    private readonly DockPanel _accountHost=new();
    private readonly TextBlock _accountStep=new()
    {
        Opacity=.7,
        VerticalAlignment=VerticalAlignment.Center,
        Margin=new(8,0,0,0)
    };
    private readonly TextBlock _accountNotice=new()
    {
        TextWrapping=TextWrapping.Wrap,
        Opacity=.8,
        Margin=new(0,4,0,0)
    };
    private readonly Button _accountBack;
    private SignedInEvent? _signedIn;
    private bool _wizardActive;

#endregion

#region Constructors

    /// <summary>
    /// Creates the view with the given sign-in flow, signup flow, and app title
    /// </summary>
    /// <param name="signIn">The sign IN.</param>
    /// <param name="signup">The signup.</param>
    /// <param name="appTitle">The application title.</param>
    public OwnerSignInView(SignInFlow signIn,OwnerSignupFlow signup,string appTitle)
    {
        _signIn=signIn;
        _signup=signup;
        _signup.Attach(signIn);
        _signInView= new(signIn,appTitle)
        {
            CreateAccount=()=>OpenWizardAsync()
        };
        _wizard=new(signup);
        _wizard.Closed+=BackToSignIn;
        // RaiseReady does nothing unless a sign-in is pending.
        _wizard.Started+=()=>RaiseReady();
        _accountBack=AccountUi.Id(AccountUi.Link(
            "",()=>_signup.Back()),"owner-signup-back");
        var wizardNav=new StackPanel
        {
            Margin=new(24,12,24,0),
            MaxWidth=420
        };
        var wizardHeader=new DockPanel { LastChildFill=false };
        wizardHeader.Children.Add(_accountBack);
        wizardHeader.Children.Add(AccountUi.Id(_accountStep,"owner-signup-step"));
        wizardNav.Children.Add(wizardHeader);
        wizardNav.Children.Add(_accountNotice);
        DockPanel.SetDock(wizardNav,Dock.Top);
        _accountHost.Children.Add(wizardNav);
        _accountHost.Children.Add(AccountUi.Detach(_signInView));
        signIn.SignedIn+=OnSignedIn;
        signIn.PropertyChanged+=(_,e)=>
        {
            // The step text depends on whether Page is CreateAccount, so a page change on the
            // Account step refreshes it.
            if(e.PropertyName==nameof(_signIn.Page)&&
                _signup.Step==OwnerSignupStep.Account)
                Dispatcher.BeginInvoke(Show);
        };
        signup.PropertyChanged+=OnSignupChanged;
        signup.Completed+=OnCompanyCompleted;
        Loaded+=async(_,_)=>
        {
            // Subscribe before the options load await completes,
            // so a language switch during network load updates the form instead of being missed
            GarvoraLanguage.Changed-=OnLanguageChanged;
            GarvoraLanguage.Changed+=OnLanguageChanged;

            _signup.Language=GarvoraLanguage.Current;
            // Options load once; later Loaded events reuse them.
            if(_signup.Options is null)
                await _signup.LoadOptionsAsync();
        };
        // Drop the handler when the view leaves the visual tree, so a closed sign-in view
        // stops reacting to later language switches
        Unloaded+=(_,_)=>GarvoraLanguage.Changed-=OnLanguageChanged;
        Show();
    }
#endregion

#region Events

    /// <summary>
    /// Invoked when the sign-in block is finished and ready to hand off, carrying the signed-in
    /// event and the account creation reply
    /// </summary>
    public event Action<SignedInEvent,BootstrapReply.Completed>? Ready;

#endregion

#region Callbacks

    /// <summary>Called after sign-in; true makes the flow check whether the company wizard must be shown</summary>
    public Func<SignedInEvent,Task<bool>>? CheckCompanyAfterSignIn{get;set;}
    /// <summary>Gets the sign-in view for embedding in the host's layout</summary>
    public SignInView SignIn=>_signInView;

    /// <summary>
    /// Gets the owner company wizard for embedding in the host's layout
    /// </summary>
    public OwnerSignupView Wizard=>_wizard;
#endregion

#region Behavior

    private async Task OpenWizardAsync()
    {
        // Set before the await so a sign-in arriving while the wizard opens follows the wizard
        // path in OnSignedIn.
        _wizardActive=true;
        await _signup.OpenAsync();
        Show();
    }

    /// <summary>
    /// Aborts the owner setup and returns to the sign-in screen
    /// </summary>
    private void BackToSignIn()
    {
        _wizardActive=false;
        _signIn.BackToSignIn();
        Show();
    }
    private async void OnSignedIn(SignedInEvent e)
    {
        _signedIn=e;
        // && binds tighter than ||: an Account-step sign-in, or a sign-in while the wizard is open
        // past None, continues the owner setup instead of handing off.
        if(_signup.Step==OwnerSignupStep.Account||_wizardActive&&_signup.Step!=OwnerSignupStep.None)
        {
            _wizardActive=true;
            await _signup.OnSignedInAsync();
            Show();
            return;
        }

        // Cashier path: ask Core whether the company is missing first
        var check=CheckCompanyAfterSignIn;
        // With no callback, the company check is skipped and sign-in goes straight to Ready.
        var needsCheck=check!=null;
        if(needsCheck)
            needsCheck=await check!(e);
        if(needsCheck)
        {
            await _signup.CheckAfterSignInAsync();
            // Only these steps keep the wizard open; any other step hands off.
            if(_signup.Step==OwnerSignupStep.Continue||
                _signup.Step==OwnerSignupStep.Creating||
                _signup.Step==OwnerSignupStep.Unavailable)
            {
                _wizardActive=true;
                Show();
                return;
            }
        }
        RaiseReady();
    }

    /// <summary>When a signup flow ends, carries on to <see cref="Ready"/> if sign-in is waiting
    /// for it.
    /// </summary>
    /// <param name="c">The c.</param>
    private void OnCompanyCompleted(BootstrapReply.Completed c)
    {
        // Only a sign-in still waiting with signup back at None continues to Ready; queued so the
        // completion handler finishes first.
        if(_signedIn!=null&&_signup.Step==OwnerSignupStep.None)
            Dispatcher.BeginInvoke(()=>RaiseReady());
    }

    /// <summary>
    /// Handoff: only when the company wizard is closed or never appeared; cashier-without-company stays on the wizard
    /// </summary>
    private void RaiseReady()
    {
        // _signedIn is cleared before Ready is invoked, so Ready fires at most once per sign-in
        // and later calls return early.
        var e=_signedIn;
        if(e is null)
            return;
        _wizardActive=false;
        _signedIn=null;
        Ready?.Invoke(e,_signup.Result);
    }
    private void OnSignupChanged(object? sender,PropertyChangedEventArgs e)
    {
        if(e.PropertyName is not (nameof(_signup.Step)or nameof(_signup.AccountBrand)))
            return;
        // Signup can raise PropertyChanged off the UI thread; re-post there before touching
        // controls.
        if(!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(()=>OnSignupChanged(sender,e));
            return;
        }
        if(e.PropertyName is nameof(_signup.Step)&&_signup.Step==OwnerSignupStep.Account)
            _signup.PrepareAccountStepAsync(_signIn);
        // None with no pending sign-in means the wizard ended or was abandoned, so Show returns
        // to the sign-in form.
        if(_signup.Step==OwnerSignupStep.None&&_signedIn is null)
            _wizardActive=false;
        Show();
    }
    private void OnLanguageChanged(object? sender,EventArgs e)
    {
        Dispatcher.BeginInvoke(()=>
        {
            _signup.Language=GarvoraLanguage.Current;
            Show();
        });
    }

    /// <summary>
    /// Chooses which child is visible, re-parenting the embedded views between the host's
    /// content and the setup wizard's navigation bar
    /// </summary>
    private void Show()
    {
        var step=_signup.Step;
        // While a sign-in is waiting for handoff and signup is back at None, keep the current
        // content instead of flashing the sign-in form before the queued RaiseReady runs.
        if(step==OwnerSignupStep.None&&_wizardActive&&_signedIn!=null)
            return;
        if(!_wizardActive||step==OwnerSignupStep.None)
        {
            Content=AccountUi.Detach(_signInView);
            return;
        }
        if(step==OwnerSignupStep.Account)
        {
            _accountBack.Content=OwnerSignupStrings.Back;
            AutomationProperties.SetName(_accountBack,OwnerSignupStrings.Back);
            _accountStep.Text=AccountTexts.StepOf(
                step,_signIn.Page==SignInPage.CreateAccount)??"";
            _accountNotice.Text=_signup.AccountBrand is { } brand
                ?OwnerSignupStrings.CloudNotice(brand):"";
            // A WPF element has only one parent, and the sign-in branch makes _signInView this
            // control's Content, so it is put back under the host before the host is shown.
            if(!_accountHost.Children.Contains(_signInView))
                _accountHost.Children.Add(AccountUi.Detach(_signInView));
            Content=AccountUi.Detach(_accountHost);
            return;
        }
        Content=AccountUi.Detach(_wizard);
    }
#endregion
}
