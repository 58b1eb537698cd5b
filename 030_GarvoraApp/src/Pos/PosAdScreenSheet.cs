/*
 * Shows the location's ad screens and lets the operator pause, resume or switch each one, or pause
 * the whole location. The constructor draws an empty sheet and starts LoadAsync, which reads the
 * state and redraws. Until a state arrives, only a Back button is shown. Each tap sends one op
 * through RunAsync, which replaces the held state with the one returned and sets a note from the
 * outcome before redrawing.
 */
using System.Text.Json.Nodes;
using System.Windows;
using Garvora.Pos.Service.AdScreen;

namespace Garvora.App.Pos;

/// <summary>
/// The location's ad screens (<see cref="AdScreenClient"/>, <see cref="AdScreenTexts"/>): each screen's status, and a
/// pause for a screen or for all of them (for how long, why) or its resume, sent as ops (<c>/signage/ops</c>); the
/// state shown is the one the ops made, or the refusal.
/// </summary>
internal sealed class PosAdScreenSheet : PosPage
{
    private readonly AdScreenTexts _t;
    /// <summary>
    /// Null until the first read succeeds; Render treats null as nothing to show but Back.
    /// </summary>
    private AdScreenState? _state;
    private AdDuration _duration = AdDuration.Hour;
    /// <summary>
    /// Starts on the first pause reason, so AdReasons.Pause must hold at least one entry.
    /// </summary>
    private string _reason = AdReasons.Pause[0];
    private string? _note;

    public PosAdScreenSheet(PosMode till) : base(till)
    {
        _t = AdScreenTexts.ForLocale(till.Locale);
        Draw();
        // Not awaited: the load redraws on its own when done, and a failure becomes the note
        // instead of an exception.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try { _state = await Till.AdScreen.ReadAsync(Till.LocationId); }
        catch (Exception ex) { _note = _t.SaveFailed + " " + ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        // One instant is used for every pause check and for the pause end, so all rows of a draw
        // agree.
        var now = DateTimeOffset.Now;
        var sheet = PosViews.Column(PosViews.Text(_t.Command));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (_state is not { } s)
        {
            sheet.Children.Add(PosViews.Button(_t.Back, () => Till.Show(new PosTakingPage(Till))));
            return sheet;
        }
        if (s.Monitors.Count == 0) sheet.Children.Add(PosViews.Text(_t.NoScreens));
        sheet.Children.Add(PosViews.Row([PosViews.Text(_t.Duration), .. Choices(
            [(AdDuration.Manual, _t.DurManual), (AdDuration.Hour, _t.DurHour), (AdDuration.Day, _t.DurDay)], _duration, d => _duration = d)]));
        sheet.Children.Add(PosViews.Row([PosViews.Text(_t.Reason), .. Choices(
            AdReasons.Pause.Select(r => (r, r == "inspection" ? _t.ReasonInspection : _t.ReasonOther)),
            _reason, r => _reason = r)]));
        // Computed once per draw from the current duration choice; the buttons capture it, so a
        // pause carries the end computed when the sheet was drawn.
        var until = AdScreenLogic.UntilFor(_duration, now);
        sheet.Children.Add(PosViews.Row([
            PosViews.Text(s.LocationPaused(now) ? _t.LocationPaused : _t.LocationLabel),
            s.LocationPaused(now)
                ? PosViews.Button(_t.ResumeAll, () => RunAsync(s, AdScreenLogic.ResumeLocationOp()), Till)
                : PosViews.Button(_t.Pause, () => RunAsync(s, AdScreenLogic.PauseLocationOp(until, _reason)), Till),
        ]));
        foreach (var m in s.Monitors)
        {
            var status = s.StatusOf(m, now);
            sheet.Children.Add(PosViews.Row([
                PosViews.Text($"{_t.ScreenLabel} {m.Name}: " + status switch
                {
                    AdMonitorStatus.Playing => _t.StatusPlaying,
                    AdMonitorStatus.Paused => _t.StatusPaused,
                    _ => _t.StatusOff,
                }),
                status == AdMonitorStatus.Paused && AdScreenState.Active(m.Pause, now)
                    ? PosViews.Button(_t.Resume, () => RunAsync(s, AdScreenLogic.ResumeOp(m.Id)), Till)
                    : PosViews.Button(_t.Pause, () => RunAsync(s, AdScreenLogic.PauseOp(m.Id, until, _reason)), Till, status == AdMonitorStatus.Playing),
                PosViews.Button(m.Enabled ? _t.ShowOff : _t.ShowOn, () => RunAsync(s, AdScreenLogic.SetEnabledOp(m.Id, !m.Enabled)), Till),
            ]));
        }
        sheet.Children.Add(PosViews.Text(_t.Delivery));
        sheet.Children.Add(PosViews.Button(_t.Back, () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    /// <summary>
    /// One button per option, with the chosen one ticked by Equals; a tap stores the value through
    /// pick and redraws, so the ticks and the pause end are rebuilt.
    /// </summary>
    private IEnumerable<UIElement> Choices<T>(IEnumerable<(T Value, string Text)> options, T chosen, Action<T> pick) =>
        options.Select(o => (UIElement)PosViews.Button((Equals(o.Value, chosen) ? "✓ " : "") + o.Text, () =>
        {
            pick(o.Value);
            Draw();
        }));

    private async Task RunAsync(AdScreenState current, JsonObject op)
    {
        // The returned state replaces the held one whatever the outcome, so the sheet shows what
        // the call hands back even after a refusal.
        var (outcome, next) = await Till.AdScreen.RunAsync(Till.LocationId, current, [op]);
        _state = next;
        // A rejection coded forbidden reads as read-only access; every other failure shows the
        // save-failed text.
        _note = outcome switch
        {
            AdOpsOutcome.Done => _t.Done,
            AdOpsOutcome.Rejected { Code: "forbidden" } => _t.ReadOnly,
            _ => _t.SaveFailed,
        };
        Draw();
    }
}
