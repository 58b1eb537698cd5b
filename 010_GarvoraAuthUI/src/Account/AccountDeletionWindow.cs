namespace Garvora.Auth.UI.Account;

using Garvora.Auth.Account;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Str = Strings.AccountDeletionStrings;

/// <summary>
/// The account-deletion dialog over <see cref="AccountDeletionFlow"/>: the consequences, the
/// re-authentication (password, then the authenticator code when asked), the request, and the
/// status of an accepted request. A device account gets the disconnect step instead.
/// </summary>
public sealed class AccountDeletionWindow : Window
{
    private readonly AccountDeletionFlow _flow;
    private readonly Func<string?>? _exportUrl;
    private readonly Func<Task>? _signOut;
    private readonly ContentControl _body = new();
    private readonly PasswordBox _password = AccountUi.Id(new PasswordBox { Padding = new(6), FontSize = 15 }, AccountDeletionIds.ReauthPassword);
    private readonly TextBox _code = AccountUi.Id(new TextBox { Padding = new(6), FontSize = 15 }, AccountDeletionIds.ReauthCode);
    private string? _problem;
    private bool _needsCode;
    private bool _busy;

    private AccountDeletionWindow(AccountDeletionFlow flow, Func<string?>? exportUrl, Func<Task>? signOut)
    {
        _flow = flow;
        _exportUrl = exportUrl;
        _signOut = signOut;
        Title = Str.Title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        AccountUi.Id(this, AccountDeletionIds.Sheet);
        Content = new ScrollViewer
        {
            Content = new Border { Padding = new(24), Child = _body },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Closing the dialog mid-way gives back any re-auth tokens; an accepted request stays.
        Closed += (_, _) =>
        {
            if (_flow.Stage is not DeletionStage.Status) _ = _flow.CancelAsync();
        };
        Render();
    }

    /// <summary>Shows the dialog over <paramref name="owner"/> and returns once it is closed.</summary>
    public static void Show(Window? owner, AccountDeletionFlow flow, Func<string?>? exportUrl = null,
        Func<Task>? signOut = null)
    {
        var window = new AccountDeletionWindow(flow, exportUrl, signOut);
        if (owner is not null) window.Owner = owner;
        window.ShowDialog();
    }

    private void Render()
    {
        var stack = new StackPanel();
        var device = _flow.Session?.Kind == AccountKind.Device;
        switch (_flow.Stage)
        {
            case DeletionStage.Consequences or DeletionStage.Device when device:
                DevicePage(stack);
                break;
            case DeletionStage.Consequences:
                ConsequencesPage(stack);
                break;
            case DeletionStage.Reauth:
                ReauthPage(stack);
                break;
            case DeletionStage.Submitting:
                stack.Children.Add(AccountUi.Id(AccountUi.Body(Str.Submitting), AccountDeletionIds.Submitting));
                stack.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new(0, 8, 0, 0) });
                break;
            case DeletionStage.Status:
                StatusPage(stack);
                break;
            default:
                Close();
                return;
        }
        if (_problem is not null)
        {
            var note = AccountUi.Id(AccountUi.Problem(_problem), AccountDeletionIds.Problem);
            AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Assertive);
            stack.Children.Add(note);
        }
        _body.Content = stack;
    }

    private void ConsequencesPage(StackPanel stack)
    {
        var scope = _flow.Session!.Kind.DeletionScope() ?? DeletionScope.SelfIdentity;
        stack.Children.Add(AccountUi.Heading(AccountTexts.ConfirmTitle(scope)));
        foreach (var line in AccountTexts.Consequences(scope))
            stack.Children.Add(AccountUi.Body("• " + line));
        if (scope == DeletionScope.OwnedAccount && _exportUrl?.Invoke() is { } url)
            stack.Children.Add(AccountUi.Id(AccountUi.Link(Str.Export, () => SystemBrowser.Open(url)), AccountDeletionIds.Export));
        stack.Children.Add(AccountUi.Id(AccountUi.Danger(AccountTexts.ConfirmTitle(scope), () =>
        {
            _flow.Acknowledge();
            Render();
        }), AccountDeletionIds.Confirm));
        stack.Children.Add(AccountUi.Id(AccountUi.Secondary(Str.Cancel, Close), AccountDeletionIds.Cancel));
    }

    /// <summary>A device account has nothing to delete here: it is disconnected by signing out.</summary>
    private void DevicePage(StackPanel stack)
    {
        stack.Children.Add(AccountUi.Heading(Str.DeviceTitle));
        stack.Children.Add(AccountUi.Body(Str.DeviceWarn(Str.Employer)));
        var disconnect = AccountUi.Id(AccountUi.Danger(Str.DeviceTitle, async () =>
        {
            try
            {
                if (_signOut is not null) await _signOut();
                Close();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _problem = Str.ErrDisconnectDevice;
                Render();
            }
        }), AccountDeletionIds.DeviceDisconnect);
        disconnect.IsEnabled = _signOut is not null;
        stack.Children.Add(disconnect);
        stack.Children.Add(AccountUi.Id(AccountUi.Secondary(Str.Cancel, Close), AccountDeletionIds.Cancel));
    }

    private void ReauthPage(StackPanel stack)
    {
        stack.Children.Add(AccountUi.Heading(Str.Reauth));
        var field = _needsCode ? (Control)_code : _password;
        var label = _needsCode ? Str.ReauthCode : Str.Password;
        AutomationProperties.SetName(field, label);
        stack.Children.Add(AccountUi.Label(label));
        stack.Children.Add(AccountUi.Detach(field));
        var submit = AccountUi.Id(AccountUi.Danger(AccountTexts.ConfirmTitle(
            _flow.Session!.Kind.DeletionScope() ?? DeletionScope.SelfIdentity), () => _ = ReauthAsync()), AccountDeletionIds.ReauthSubmit);
        submit.IsEnabled = !_busy;
        stack.Children.Add(submit);
        stack.Children.Add(AccountUi.Id(AccountUi.Secondary(Str.Cancel, Close), AccountDeletionIds.Cancel));
    }

    /// <summary>Proves the account again, then sends the request with the fresh token.</summary>
    private async Task ReauthAsync()
    {
        if (_busy) return;
        _busy = true;
        _problem = null;
        Render();
        try
        {
            var result = _needsCode
                ? await _flow.CodeAsync(_code.Text.Trim())
                : await _flow.ReauthAsync(_password.Password);
            switch (result)
            {
                case ReauthResult.NeedsCode:
                    _needsCode = true;
                    break;
                case ReauthResult.Failed f:
                    _problem = AccountTexts.Problem(new DeletionProblem.Reauth(f.Problem));
                    break;
                case ReauthResult.Fresh:
                    _password.Clear();
                    _code.Clear();
                    var submitting = _flow.SubmitAsync();
                    Render();
                    if (!await submitting)
                        _problem = AccountTexts.Problem(_flow.Failure is { } failure
                            ? new DeletionProblem.Server(failure.Code, failure.Retryable, failure.Reason)
                            : new DeletionProblem.Reauth(ReauthProblem.Unknown));
                    break;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _problem = UserErrorText.Text(e);
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    private void StatusPage(StackPanel stack)
    {
        var record = _flow.Record;
        stack.Children.Add(AccountUi.Heading(Str.Title));
        var state = AccountTexts.State(record?.Status?.State ?? DeletionState.Accepted);
        stack.Children.Add(AccountUi.Id(AccountUi.Body(state ?? ""), AccountDeletionIds.Status));
        if (record?.DeletionId is { } id)
            stack.Children.Add(AccountUi.Id(AccountUi.Hint(Str.StatusId(id)), AccountDeletionIds.StatusId));
        if (DateTimeOffset.TryParse(record?.ExpectedCompletionAt, out var expected))
            stack.Children.Add(AccountUi.Hint(AccountTexts.Expected(expected)));
        if (AccountTexts.Refund(record?.Status?.RefundStatus) is { } refund)
            stack.Children.Add(AccountUi.Hint(refund));
        if (record?.LocalWiped == true)
            stack.Children.Add(AccountUi.Hint(Str.SignedOut));
        stack.Children.Add(AccountUi.Id(AccountUi.Primary(Str.Close, Close), AccountDeletionIds.StatusClose));
    }
}
