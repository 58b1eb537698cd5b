/*
 * Manages the venue's table codes and the owner's login codes, and signs in or approves other
 * devices. Every add or remove reports its result to Status and then reloads. LoadAsync rebuilds
 * the list from both repositories and tags each item with its record, so Remove knows which
 * repository to call. Link sign-in starts a session that a dispatcher timer then ticks, and its
 * Changed updates Status. Device approval looks up a typed code, takes the default role from the
 * card and, for a till, needs a venue. Dispose stops the timer and closes the link session.
 */
using Garvora.Business.Codes;
using Garvora.Business.Data;
using Garvora.Business.Devices;

namespace Garvora.App.Business;

/// <summary>
/// The codes tab: the venue's client (table) codes of <see cref="ClientCodesRepository"/> and the owner's login codes
/// of <see cref="LoginCodesRepository"/> (admin and device codes), each added and removed; this PC's sign-in code for
/// another device (<see cref="LinkCodeSession"/>) and a device's code looked up and approved as its card offers
/// (<see cref="DeviceApprovalRules"/>), or denied (<see cref="DeviceApproval"/>).
/// </summary>
internal sealed class CodesTab : TabPage, IDisposable
{
    private readonly BusinessEnv _env;
    private readonly ClientCodesRepository _clientCodes;
    private readonly LoginCodesRepository _loginCodes;
    private readonly LinkCodeSession _link;
    private readonly DeviceApproval _approval;
    /// <summary>
    /// The interval comes from LinkCodeSession.PollEvery; the timer runs only after "Sign in
    /// another device" starts it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = LinkCodeSession.PollEvery };
    /// <summary>
    /// Last loaded lists; the add actions read their counts and id sets from here, so they reflect
    /// the most recent LoadAsync.
    /// </summary>
    private IReadOnlyList<ClientCode> _codes = [];
    private IReadOnlyList<LoginCodeItem> _logins = [];

    public CodesTab(BusinessEnv env)
    {
        _env = env;
        _clientCodes = new ClientCodesRepository(env);
        // AccessAsync is handed to the repository so owner rights are checked when it is called,
        // not once at construction.
        _loginCodes = new LoginCodesRepository(env, _clientCodes, AccessAsync);
        var connect = new ConnectApi(env.Transport, () => env.Brand, env.Sessions.CurrentIdTokenAsync);
        _link = new LinkCodeSession(new LinkCodeApi(connect), code => LinkCodeApi.QrUrl(env.Brand.AdminWebBase, "en", code));
        // BeginInvoke queues the Status update on the UI thread without blocking whoever raised
        // Changed; views other than Showing and Done leave Status as it is.
        _link.Changed += () => Dispatcher.BeginInvoke(() => Status.Text = _link.View switch
        {
            LinkView.Showing s => $"Sign-in code for another device: {s.Code} ({s.QrUrl})",
            LinkView.Done d => $"Code {d.Code}: {d.Status}",
            _ => Status.Text,
        });
        _approval = new DeviceApproval(connect);
        var name = Field();
        var location = Field(90);
        Action("Add table code", async () =>
        {
            // Count and existing ids come from the last load; the remaining arguments are fixed
            // for every table code added here.
            var (id, result) = await _clientCodes.CreateCodeAsync(name.Text.Trim(), location.Text.Trim(), _codes.Count,
                false, 0, "percent", false, _codes.Select(c => c.Id).ToHashSet());
            Report(result);
            await LoadAsync();
        });
        var pin = Field(60);
        Action("Add admin login code", async () =>
        {
            // The pin field is shared by admin and device codes; an admin code is rejected before
            // any call unless ValidAdminPin passes.
            if (!LoginCodesCodec.ValidAdminPin(pin.Text)) { Status.Text = "The PIN is four digits"; return; }
            Report((await _loginCodes.CreateAdminAsync(name.Text.Trim(), pin.Text, _logins.Select(l => l.Id).ToHashSet())).Result);
            await LoadAsync();
        });
        var target = new System.Windows.Controls.ComboBox { ItemsSource = DeviceTarget.All, DisplayMemberPath = nameof(DeviceTarget.Wire),
            SelectedIndex = 0, Margin = new System.Windows.Thickness(2) };
        Actions.Children.Add(target);
        Action("Add device login code", async () =>
        {
            // An empty PIN is allowed for a device code and sent as null; a non-empty one must
            // pass ValidDevicePin, e.g. "123" stops here with the 4-to-10-digits message.
            if (pin.Text.Length > 0 && !LoginCodesCodec.ValidDevicePin(pin.Text)) { Status.Text = "The PIN is 4 to 10 digits"; return; }
            var device = (DeviceTarget)target.SelectedItem;
            // A non-empty location becomes a one-item list and an empty one an empty list; the
            // chosen target's DefaultOn fills the last argument.
            var code = new NewDeviceCode(name.Text.Trim(), device, location.Text.Trim() is { Length: > 0 } l ? [l] : [], null!,
                pin.Text.Length > 0 ? pin.Text : null, device.DefaultOn);
            Report((await _loginCodes.CreateDeviceAsync(code, _logins.Select(c => c.Id).ToHashSet())).Result);
            await LoadAsync();
        });
        Action("Remove", async () =>
        {
            // A selected table code is removed first; otherwise a selected login code; with
            // neither selected the action only reloads.
            if (Selected<ClientCode>() is { } code) Report(await _clientCodes.DeleteCodeAsync(code.Id));
            else if (Selected<LoginCodeItem>() is { } login) Report(await _loginCodes.DeleteAsync(login.Id));
            await LoadAsync();
        });
        // Each tick tells the session whether the tab is hidden, so polling can take visibility
        // into account.
        _tick.Tick += async (_, _) => await Run(() => _link.TickAsync(hidden: !IsVisible));
        Action("Sign in another device", async () =>
        {
            await _link.StartAsync();
            // The timer starts only after StartAsync completes, so the first tick never runs
            // before the session has started.
            _tick.Start();
        });
        var userCode = Field(90);
        Action("Approve device", async () =>
        {
            // Input that CodeFromInput cannot read ends the action without a message.
            if (DeviceApprovalRules.CodeFromInput(userCode.Text) is not { } code) return;
            var card = await _approval.LookupAsync(code);
            // With no default role the card cannot be approved; Status gives the first reason
            // present: self block, then device block, then the card's state.
            if (DeviceApprovalRules.DefaultAs(card) is not { } pick)
            {
                Status.Text = $"{card.DeviceName} can't be approved: {card.SelfBlockedReason ?? card.DeviceBlockedReason ?? card.State}";
                return;
            }
            // A till approval aims at the card's one venue, else at the venue typed in the location field.
            var at = pick == DeviceApproval.AsDevice
                ? DeviceApprovalRules.DefaultLocation(card) ?? card.Locations.FirstOrDefault(l => l.Id == location.Text.Trim())?.Id
                : null;
            if (pick == DeviceApproval.AsDevice && at is null)
            {
                Status.Text = "Type the venue for the till: " + string.Join(", ", card.Locations.Select(l => $"{l.Id} ({l.Name})"));
                return;
            }
            // Status shows the role and location the approval returned, which may differ from what
            // was asked.
            var (@as, loc) = await _approval.ApproveAsync(code, pick, at);
            Status.Text = $"{card.DeviceName} approved as {@as} {loc}";
        });
        Action("Deny device", async () =>
        {
            if (DeviceApprovalRules.CodeFromInput(userCode.Text) is { } code) await _approval.DenyAsync(code);
            Status.Text = "Denied";
        });
    }

    /// <summary>Login codes are the owner's: a staff session may not issue them.</summary>
    private async Task<LoginCodesAccess> AccessAsync(CancellationToken ct) =>
        await _env.Sessions.CurrentOwnerIdAsync(ct) == await _env.Sessions.CurrentUserSubAsync(ct)
            ? LoginCodesAccess.Allowed : LoginCodesAccess.OwnerOnly;

    protected override async Task LoadAsync()
    {
        // Client codes arrive through a snapshot callback. A failing login-code load is caught and
        // shown in Status, so table codes still list with the previous login codes.
        await _clientCodes.LoadAsync(s => _codes = s.Value);
        try { _logins = await _loginCodes.LoadAsync(); }
        catch (Exception e) { Status.Text = e.Message; }
        // The list is rebuilt fully each time; Tag holds the record that Selected<T> reads for
        // Remove.
        List.Items.Clear();
        foreach (var c in _codes) List.Items.Add(new System.Windows.Controls.ListBoxItem { Content = $"Table code {c.Id}: {c.Name} ({c.LocationName ?? c.LocationId})", Tag = c });
        foreach (var l in _logins) List.Items.Add(new System.Windows.Controls.ListBoxItem { Content = $"Login code {l.Kind}: {l.Name}", Tag = l });
    }

    public void Dispose()
    {
        _tick.Stop();
        _ = _link.CloseAsync();
    }
}
