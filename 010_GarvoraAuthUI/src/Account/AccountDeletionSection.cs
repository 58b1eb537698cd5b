namespace Garvora.Auth.UI.Account;

using Garvora.Auth.Account;
using Garvora.UI.Localization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Str = Strings.AccountDeletionStrings;

/// <summary>
/// The settings-page entry into account deletion. <see cref="RefreshAsync"/> asks the identity
/// which kind of account it is, so the wording matches it.
/// </summary>
public sealed class AccountDeletionSection : UserControl
{
    private readonly AccountDeletionFlow _flow;
    private readonly Func<CancellationToken, Task<AccountKind?>> _kind;
    private readonly Func<string?>? _exportUrl;
    private readonly Func<Task>? _signOut;
    private readonly Button _open;
    private readonly TextBlock _title = AccountUi.Heading("", 16);
    private readonly TextBlock _hint = AccountUi.Hint("");
    private AccountKind? _current;
    private bool _opening;

    /// <summary>
    /// Asks the identity what kind of account this is.
    /// </summary>
    public AccountDeletionSection(AccountLifecycle lifecycle, string app,
        Func<Task>? signOut = null) : this(lifecycle.CreateDeletion(app),
        async ct => (await lifecycle.DeletionSessionAsync(ct))?.Kind,
        () => lifecycle.ExportUrl(GarvoraLanguage.Current), signOut)
    { }

    public AccountDeletionSection(AccountDeletionFlow flow, Func<CancellationToken, Task<AccountKind?>> kind,
        Func<string?>? exportUrl = null, Func<Task>? signOut = null)
    {
        _flow = flow;
        _kind = kind;
        _exportUrl = exportUrl;
        _signOut = signOut;

        // The returned task is discarded. Re-entry is blocked by _opening inside OpenAsync, not by
        // the button.
        _open = AccountUi.Secondary("", () => _ = OpenAsync());
        _open.HorizontalAlignment = HorizontalAlignment.Left;
        _open.Padding = new Thickness(16, 0, 16, 0);
        _open.Foreground = AccountUi.DangerBrush;

        var panel = new StackPanel();
        panel.Children.Add(_title);
        panel.Children.Add(_hint);
        panel.Children.Add(_open);
        Content = AccountUi.Card(panel);
        AccountUi.Id(this, "account_delete_section");

        Loaded += async (_, _) =>
        {
            // Removing the handler before adding it keeps a repeated Loaded from subscribing
            // twice. Unloaded removes it so the static event does not keep this control alive.
            GarvoraLanguage.Changed -= OnLanguageChanged;
            GarvoraLanguage.Changed += OnLanguageChanged;
            await RefreshAsync();
        };
        Unloaded += (_, _) => GarvoraLanguage.Changed -= OnLanguageChanged;
        // The first Render runs while _current is still null, so the card stays collapsed until
        // RefreshAsync runs, unless an accepted record exists.
        Render();
    }

    /// <summary>The flow, for a host that renders its own surface from the same state.</summary>
    public AccountDeletionFlow Flow => _flow;

    /// <summary>
    /// Asks the identity which kind of account this is and re-renders the card.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        _current = await _kind(ct).ConfigureAwait(true);
        Render();
    }

    /// <summary>
    /// Resumes what survived a restart: a pending intent reopens the flow, otherwise a restored
    /// request comes back as its window.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        // A pending intent takes precedence over a restored request. Only one of them is resumed.
        if (await _flow.TakeIntentAsync(ct).ConfigureAwait(true))
        {
            await OpenAsync().ConfigureAwait(true);
            return true;
        }
        if (await _flow.RestoreAsync(ct).ConfigureAwait(true))
        {
            await ShowWindowAsync().ConfigureAwait(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// BeginInvoke queues Render on this control's dispatcher, so Render runs on the UI thread
    /// whatever thread raises Changed.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(Render);

    private void Render()
    {
        _title.Text = Str.Title;
        var accepted = _flow.HasAcceptedRecord;
        // The card is hidden only when the kind is unknown and no request has been accepted.
        Visibility = _current is null && !accepted ? Visibility.Collapsed : Visibility.Visible;

        // An accepted record overrides the kind-specific wording, and the button turns into a
        // status check.
        if (_current is { } kind && !accepted)
        {
            _hint.Text = kind switch
            {
                AccountKind.Owner => Str.CompanyWarn,
                AccountKind.Staff => Str.LoginWarn,
                _ => Str.DeviceWarn(Str.Employer),
            };
            SetEntry(AccountTexts.EntryTitle(kind), AccountTexts.EntryId(kind));
            return;
        }

        _hint.Text = Str.Accepted;
        SetEntry(Str.CheckStatus, "account_delete_refresh");
    }

    private void SetEntry(string text, string id)
    {
        _open.Content = text;
        AutomationProperties.SetName(_open, text);
        AutomationProperties.SetAutomationId(_open, id);
    }

    private async Task OpenAsync()
    {
        // Guards against a second open, such as a double click, while BeginAsync is still running.
        if (_opening)
        {
            return;
        }
        _opening = true;
        try
        {
            await _flow.BeginAsync().ConfigureAwait(true);
            // If the stage is still None after BeginAsync, nothing was started, so no window is
            // shown.
            if (_flow.Stage != DeletionStage.None)
            {
                await ShowWindowAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            // Reset in finally so a failing BeginAsync cannot leave the button dead. Render then
            // reflects any record the flow now holds.
            _opening = false;
            Render();
        }
    }

    private Task ShowWindowAsync()
    {
        var owner = Window.GetWindow(this);
        AccountDeletionWindow.Show(owner, _flow, _exportUrl, _signOut);
        // The account kind is fetched again after the window call, so the card matches the state
        // deletion left behind.
        return RefreshAsync();
    }
}
