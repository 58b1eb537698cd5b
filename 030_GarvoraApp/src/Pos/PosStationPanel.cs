/*
 * Draws the till's offline-mode panel from scratch on every change: Draw reads the station's
 * readiness, operators and session, then adds the caller's outlook lines and a few private fields,
 * and replaces the whole content. Every action changes those fields or the station and then calls
 * Draw again, so the view always follows that state. Below the readiness lines, an unlocked
 * session comes first, then a picked operator's PIN pad, then the operator buttons when the local
 * PIN path is open. Cloud buttons appear only when a cloud record is given. Failures from every
 * step share one error line at the top.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Autonomy;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.App.Pos;

/// <summary>What the offline-mode panel does with the cloud while the owner is signed in: registering this till,
/// the signed-in person's delegation key and the staff passes; <c>Registered</c> hands the journals to the new station.</summary>
internal sealed record PosStationCloud(PosStationProvisioner Provisioner, string Iss, string Brand, Func<string> LocationId,
    string InstallationId, Person Me, Action Registered);

/// <summary>
/// The till's offline mode (POS tile's autonomy dialogs, screens <c>autonomy-setup</c>, <c>autonomy-pick</c> and
/// <c>pin-pad</c>): the station's readiness lines, its registration while signed in, the operator pick and PIN pad
/// that unlock it, and the manage-staff rows where the signed-in operator adds a cashier offline.
/// </summary>
internal sealed class PosStationPanel : ContentControl
{
    private static readonly AutonomyTexts Texts = AutonomyTexts.En;
    private readonly PosStation _station;
    private readonly PosStationCloud? _cloud;
    private readonly Func<IReadOnlyList<AutonomyLine>> _outlook;
    private readonly Action<PosOperatorSession>? _open;
    /// <summary>
    /// These input boxes are fields, so the same controls are put back into each newly built page
    /// and typed text survives every redraw.
    /// </summary>
    private readonly TextBox _name = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _email = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly PasswordBox _newPin = new() { MinWidth = 80, Margin = new Thickness(4) };
    private readonly PasswordBox _newPin2 = new() { MinWidth = 80, Margin = new Thickness(4) };
    /// <summary>
    /// The operator whose PIN pad is showing. Null shows the operator buttons instead.
    /// </summary>
    private PosOperator? _picked;
    /// <summary>
    /// Digits typed so far. Key caps them at four, and Pick and every unlock attempt empty them.
    /// </summary>
    private string _pin = "";
    /// <summary>
    /// The role chosen for the next cashier. It stays chosen after a cashier is added, and the
    /// selected button is found by comparing each role with this value.
    /// </summary>
    private RoleRef? _role;
    /// <summary>
    /// Shows the staff rows under the session. Lock turns it off.
    /// </summary>
    private bool _managing;
    /// <summary>
    /// Shown at the top of the panel. Pick and Run clear it; unlock, add-staff and cloud failures
    /// set it.
    /// </summary>
    private string? _error;

    /// <param name="open">Opens the till for the operator who unlocked it (the station start); null on the till's
    /// own panel.</param>
    public PosStationPanel(PosStation station, PosStationCloud? cloud, Func<IReadOnlyList<AutonomyLine>> outlook,
        Action<PosOperatorSession>? open = null)
    {
        _station = station;
        _cloud = cloud;
        _outlook = outlook;
        _open = open;
        // Draws once here, so the panel has content before it is shown.
        Draw();
    }

    /// <summary>
    /// Time and Date turn Unix seconds into local clock text and are handed to AutonomyLogic as
    /// formatters.
    /// </summary>
    private static string Time(long sec) => DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("HH:mm");
    private static string Date(long sec) => DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime().ToString("d");
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private void Draw()
    {
        // Readiness and operators are read fresh on each draw, so station changes show on the next
        // redraw.
        var ready = _station.Readiness();
        var operators = _station.Operators();
        var page = PosViews.Column();
        if (_error is { } error) page.Children.Add(PosViews.Text(error));
        // A line with tone Warn or above gets a "! " prefix, for example "! Clock uncertain".
        foreach (var line in AutonomyLogic.ReadinessLines(ready, AutonomyLogic.Names(operators), ready.ClockUncertain, Now(), Texts, Date)
                     .Concat(_outlook()))
            page.Children.Add(PosViews.Text((line.Tone >= AutonomyTone.Warn ? "! " : "") + line.Text));
        // The delegation-key and staff-pass buttons are passed ready.Provisioned, so they depend
        // on the till being registered.
        if (_cloud is { } cloud)
            page.Children.Add(PosViews.Row([
                PosViews.Button("Register this till", () => Run(async () =>
                {
                    // LocationId is a function read at click time, so the location current at that
                    // moment is registered. The machine name labels the station.
                    await cloud.Provisioner.RegisterAsync(cloud.Iss, cloud.Brand, cloud.LocationId(), cloud.InstallationId,
                        Environment.MachineName);
                    // Registered runs only if RegisterAsync returned. A throw goes to Run's catch
                    // and skips it.
                    cloud.Registered();
                })),
                PosViews.Button("Register my delegation key", () => Run(() => cloud.Provisioner.RegisterDelegationAsync(cloud.Me.Key)),
                    ready.Provisioned),
                PosViews.Button("Update staff passes", () => Run(async () =>
                {
                    // A refused install becomes panel text here; Run's closing Draw shows it.
                    var installed = await cloud.Provisioner.RefreshBundleAsync();
                    if (!installed.Installed) _error = AutonomyLogic.Refusal(installed.Code, Texts);
                }), ready.Provisioned),
            ]));
        // The session check comes first, so a pick or typed PIN left over is not shown while
        // someone is signed in.
        if (_station.Session is { } session) page.Children.Add(Unlocked(session, operators));
        else if (_picked is { } picked) page.Children.Add(PinPad(picked));
        else if (AutonomyLogic.LocalPinPath(ready))
        {
            page.Children.Add(PosViews.Text("Who is at the till?"));
            // Each button opens that operator's PIN pad through Pick and is passed the operator's
            // PinReady.
            page.Children.Add(PosViews.Row(operators.Select(o => (UIElement)PosViews.Button(o.Name, () => Pick(o), o.PinReady))));
        }
        // A new ScrollViewer replaces the content wholesale, which is why the state lives in
        // fields.
        Content = new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Also serves Back, as Pick(null), returning to the operator list with the PIN and error
    /// cleared.
    /// </summary>
    private void Pick(PosOperator? who)
    {
        _picked = who;
        _pin = "";
        _error = null;
        Draw();
    }

    /// <summary>The PIN pad: four digits, then the station's unlock.</summary>
    private UIElement PinPad(PosOperator who)
    {
        // Fills a three-column grid as 1 2 3 / 4 5 6 / 7 8 9 / Clear 0 OK. OK's condition is
        // evaluated at draw time, and each key redraws, so it follows the PIN length.
        var keys = "123456789".Select(d => (UIElement)PosViews.Button(d.ToString(), () => Key(d.ToString())))
            .Append(PosViews.Button("Clear", () => Key(null)))
            .Append(PosViews.Button("0", () => Key("0")))
            .Append(PosViews.Button("OK", Unlock, _pin.Length == 4));
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var key in keys) grid.Children.Add(key);
        // One dot per typed digit, e.g. "Ann: ••" after two keys.
        return PosViews.Column(PosViews.Text(who.Name + ": " + new string('•', _pin.Length)), grid,
            PosViews.Button("Back", () => Pick(null)));
    }

    private void Key(string? digit)
    {
        // Null clears the PIN. A fifth digit is ignored: "1234" plus "5" stays "1234".
        _pin = digit is null ? "" : _pin.Length < 4 ? _pin + digit : _pin;
        Draw();
    }

    private void Unlock()
    {
        // _picked is set here because OK exists only on the PIN pad, which is drawn only for a
        // picked operator. The PIN is emptied after every attempt, so a retry starts blank.
        var result = _station.Unlock(_picked!.Person, _pin);
        _pin = "";
        _error = AutonomyLogic.UnlockError(result, Now(), Texts, Time);
        if (result is PosUnlockResult.Ok ok)
        {
            // Dropping the pick leaves the station's new session to decide the next draw. The open
            // callback receives that session.
            _picked = null;
            _open?.Invoke(ok.Session);
        }
        Draw();
    }

    /// <summary>The signed-in operator: lock, open the till, and the manage-staff rows.</summary>
    private UIElement Unlocked(PosOperatorSession session, IReadOnlyList<PosOperator> operators)
    {
        var part = PosViews.Column(PosViews.Text("Signed in: " + session.Name + " (" + session.RoleId + ")"));
        var actions = new List<UIElement>
        {
            PosViews.Button("Lock", () =>
            {
                // Locking also hides the staff rows, so the next session starts without them.
                _station.Lock();
                _managing = false;
                Draw();
            }),
            PosViews.Button("Manage staff", () =>
            {
                _managing = !_managing;
                Draw();
            }),
        };
        // Index 1 puts "Open the till" between Lock and Manage staff. It is only present when an
        // open callback was given.
        if (_open is { } open) actions.Insert(1, PosViews.Button("Open the till", () => open(session)));
        part.Children.Add(PosViews.Row(actions));
        if (!_managing) return part;
        // Rows marked Local get the "added offline" suffix.
        foreach (var row in AutonomyLogic.StaffRows(_station.State, operators, session.Person))
            part.Children.Add(PosViews.Text($"{row.Name} · {row.RoleId} · generation {row.Generation}{(row.Local ? " · added offline" : "")}"));
        var roles = AutonomyLogic.AssignableRoles(_station.State, session);
        // Without assignable roles the staff list still shows, but the add form does not.
        if (roles.Count == 0) return part;
        part.Children.Add(PosViews.Row([PosViews.Text("Name"), _name, PosViews.Text("Email"), _email]));
        part.Children.Add(PosViews.Row(roles.Select(r => (UIElement)PosViews.Button((r == _role ? "● " : "") + r.RoleId, () =>
        {
            _role = r;
            Draw();
        }))));
        part.Children.Add(PosViews.Row([PosViews.Text("PIN"), _newPin, PosViews.Text("Again"), _newPin2,
            PosViews.Button("Add cashier", AddStaff)]));
        return part;
    }

    /// <summary>A new cashier, checked, signed by the unlocked operator as a staff create intent; the kit is kept.</summary>
    private void AddStaff()
    {
        // A non-null result stops the add and shows that text.
        _error = AutonomyLogic.ValidateNewStaff(_name.Text, _email.Text, _role, _newPin.Password, _newPin2.Password, Texts);
        if (_error is null)
        {
            try
            {
                // One millisecond timestamp serves as both the command time and the seed of the
                // Uuid7 id.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // If signing or Committed throws, the catch keeps the typed fields so the operator
                // can retry.
                _station.SignCommand(new PosV2Request("staff.create", "localStaff", "",
                    Staff: new PosStaffIntent.Create(_name.Text, _email.Text, _role!, _newPin.Password)), now, Uuid7.Generate(now)).Committed();
                // The form is emptied only after success; the chosen role stays.
                _name.Text = _email.Text = "";
                _newPin.Password = _newPin2.Password = "";
            }
            catch (Exception ex) { _error = AutonomyLogic.ErrorText(ex, Texts); }
        }
        Draw();
    }

    /// <summary>A cloud action of the panel; its failure shows in the panel's words.</summary>
    private async void Run(Func<Task> work)
    {
        // The old error is cleared first, so only this action's failure shows. The final Draw runs
        // on success and failure.
        _error = null;
        try { await work(); }
        catch (Exception ex) { _error = AutonomyLogic.ErrorText(ex, Texts); }
        Draw();
    }
}
