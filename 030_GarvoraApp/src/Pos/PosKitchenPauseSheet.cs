/*
 * Reads and sets the location's order-intake pause. The constructor draws and reads the current
 * state. Each preset button builds a request body from the preset, the current time and the chosen
 * busy extra, and sends it. Reads and writes both report through Show, which turns the outcome
 * into the single result line. The busy extra is chosen locally and goes out only with a preset
 * request.
 */
using System.Windows;
using Garvora.Pos.Service.KitchenPause;

namespace Garvora.App.Pos;

/// <summary>The location's order-intake pause (<see cref="KitchenPauseClient"/>): its state now, and a preset —
/// busy with the prep time added, a pause of 30 or 60 minutes or to the end of the day, or resume — set on the staff
/// backend; the backend's refusal or absence is shown.</summary>
internal sealed class PosKitchenPauseSheet : PosPage
{
    private readonly KitchenPauseTexts _t = KitchenPauseTexts.ForLocale("en");
    /// <summary>
    /// Starts at the default extra prep minutes and changes only through the option buttons.
    /// </summary>
    private int _busyExtra = KitchenPauseLogic.BusyExtraDefault;
    private string? _result;

    public PosKitchenPauseSheet(PosMode till) : base(till)
    {
        Draw();
        _ = ReadAsync();
    }

    private async Task ReadAsync()
    {
        // A read passes no done text, so a successful read shows the state itself.
        Show(await Till.KitchenPause!.ReadAsync(Till.LocationId, DateTimeOffset.Now), null);
    }

    private void Show(PauseOutcome outcome, string? done)
    {
        // Done shows the done text after a write, or the state after a read. A 403 rejection shows
        // forbidden, and other rejections show a save failure. Any other outcome reads as a read
        // failure after a read, or offline after a write.
        _result = outcome switch
        {
            PauseOutcome.Done d => done ?? StateText(d.State),
            PauseOutcome.Rejected { Status: 403 } => _t.Forbidden,
            PauseOutcome.Rejected => _t.SaveFailed,
            _ => done is null ? _t.ReadFailed : _t.Offline,
        };
        Draw();
    }

    /// <summary>
    /// The look depends on the current time as well as the state; busy shows its extra prep
    /// minutes.
    /// </summary>
    private string StateText(PauseState s) => KitchenPauseLogic.LookOf(s, DateTimeOffset.Now) switch
    {
        KitchenPauseLogic.Look.Busy => KitchenPauseTexts.Fill(_t.StateBusy, "m", s.ExtraPrepMinutes.ToString()),
        KitchenPauseLogic.Look.Paused => _t.StatePaused,
        _ => _t.StateOpen,
    };

    /// <summary>
    /// Preset buttons are enabled only when the network is online at draw time.
    /// </summary>
    private UIElement Preset(string text, KitchenPauseLogic.Preset preset) => PosViews.Button(text, async () =>
    {
        // The chosen busy extra is passed with every preset, not only Busy.
        var body = KitchenPauseLogic.Body(Till.LocationId, preset, DateTimeOffset.Now, _busyExtra);
        Show(await Till.KitchenPause!.SetAsync(body, DateTimeOffset.Now),
            preset == KitchenPauseLogic.Preset.Resume ? _t.Resumed : _t.Applied);
    }, Till, Till.Network.IsOnline());

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.Hint));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        page.Children.Add(PosViews.Text(_t.BusyExtra));
        page.Children.Add(PosViews.Row(KitchenPauseLogic.BusyExtraOptions.Select(m =>
            (UIElement)PosViews.Button((m == _busyExtra ? "✓ " : "") + m, () => { _busyExtra = m; Draw(); }))));
        page.Children.Add(PosViews.Row([
            Preset(KitchenPauseTexts.Fill(_t.BusyPlus, "n", _busyExtra.ToString()), KitchenPauseLogic.Preset.Busy),
            Preset(_t.P30, KitchenPauseLogic.Preset.Pause30),
            Preset(_t.P60, KitchenPauseLogic.Preset.Pause60),
            Preset(_t.EndOfDay, KitchenPauseLogic.Preset.EndOfDay),
            Preset(_t.Resume, KitchenPauseLogic.Preset.Resume),
            PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return page;
    }
}
