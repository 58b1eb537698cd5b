/*
 * Edits the till's keypad bindings: lists them with remove, learns a new trigger from the
 * keyboard, takes an action and its argument, and saves. Listen creates a PosKeypadCapture and
 * focuses the page, and preview key and text events feed that capture. A trigger comes either
 * straight from a key or from the settle timer once a burst of characters stops. Learned ends
 * capture and records the trigger. Add builds a binding, and Save writes the whole list; the
 * in-memory list is replaced only when the store accepts the write.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Pos.Service.Keypad;

namespace Garvora.App.Pos;

/// <summary>
/// The till's keypad bindings (<see cref="PosKeypadTexts"/>, kept in <see cref="PosKeypadStore"/> under the till's
/// folder): each binding's key and action, removed; a new one learns the key pressed on the POS keyboard
/// (<see cref="PosKeypadCapture"/>: a single key, a combination, or a hardware macro's burst of characters) and takes
/// an action with its argument; a key already bound is replaced only when the operator says so.
/// </summary>
internal sealed class PosKeypadSheet : PosPage
{
    private readonly PosKeypadTexts _t;
    private readonly TextBox _arg = new() { MinWidth = 80, Margin = new Thickness(4) };
    /// <summary>
    /// Ticks BurstSettleMs after the last character, because each character restarts it; a burst
    /// therefore ends only once input pauses.
    /// </summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(PosKeypad.BurstSettleMs) };
    /// <summary>
    /// Holds what the store last loaded or accepted.
    /// </summary>
    private IReadOnlyList<KeypadBinding> _bindings;
    /// <summary>
    /// Non-null means listening; both input handlers return at once without it.
    /// </summary>
    private PosKeypadCapture? _capture;
    private KeypadTrigger? _trigger;
    private KeypadAction? _action;
    private string? _note;

    public PosKeypadSheet(PosMode till) : base(till)
    {
        _t = PosKeypadTexts.ForLocale(till.Locale);
        _bindings = till.Keypad.Load();
        // The page must take keyboard focus itself to receive the preview events.
        Focusable = true;
        PreviewKeyDown += OnKey;
        PreviewTextInput += OnText;
        // On settle the capture is asked for a trigger; Learned ignores null, so capture keeps
        // running then.
        _settle.Tick += (_, _) => Learned(_capture?.Settle());
        // Stops the timer when the page stops, so it does not tick afterwards.
        OnStop(_settle.Stop);
        Draw();
    }

    /// <summary>
    /// Monotonic milliseconds since system start, used as event times for the capture.
    /// </summary>
    private static long Now => Environment.TickCount64;

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey. Keys that
        // PosKeypadCodes cannot name are ignored and pass through.
        if (_capture is null || PosKeypadCodes.FromKeyName((e.Key == Key.System ? e.SystemKey : e.Key).ToString()) is not { } code) return;
        var m = Keyboard.Modifiers;
        // Modifiers are read at key time; for example, Ctrl+Shift+F5 gives code F5 with Control
        // and Shift set.
        var step = _capture.OnKey(new KeypadStroke(code, m.HasFlag(ModifierKeys.Control), m.HasFlag(ModifierKeys.Alt),
            m.HasFlag(ModifierKeys.Shift), m.HasFlag(ModifierKeys.Windows)), Now);
        // The capture decides whether the key is swallowed, keeping it from also acting on the
        // page.
        e.Handled = step.Swallow;
        Learned(step.Trigger);
    }

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        if (_capture is null) return;
        // A character never yields a trigger here; it only restarts the settle timer, and the
        // timer's tick asks for one.
        e.Handled = _capture.OnChar(e.Text, Now).Swallow;
        _settle.Stop();
        _settle.Start();
    }

    private void Learned(KeypadTrigger? trigger)
    {
        if (trigger is null) return;
        _settle.Stop();
        // Clearing _capture ends listening, so later keys reach the page normally.
        _capture = null;
        _trigger = trigger;
        // The {trigger} placeholder is replaced by the trigger's label.
        _note = _t.Detected.Replace("{trigger}", PosKeypad.Label(trigger));
        Draw();
    }

    protected override UIElement Render()
    {
        var sheet = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (_bindings.Count == 0) sheet.Children.Add(PosViews.Text(_t.NoBindings));
        foreach (var b in _bindings)
            sheet.Children.Add(PosViews.Row([
                PosViews.Text($"{PosKeypad.Label(b.Trigger)} → {b.ActionId}{(b.ActionArg is { } arg ? " " + arg : "")}"),
                PosViews.Button(_t.Remove, () => Save([.. _bindings.Where(x => x.Id != b.Id)])),
            ]));

        sheet.Children.Add(PosViews.Text(_t.AddBinding));
        // The button reads Listening while capture runs, Listen with no trigger, and Recapture
        // once a trigger is learned.
        sheet.Children.Add(PosViews.Button(_capture is not null ? _t.Listening : _trigger is null ? _t.Listen : _t.Recapture, () =>
        {
            _capture = new PosKeypadCapture();
            _trigger = null;
            _note = null;
            Draw();
            // Focus moves to the page so the next keys reach its preview handlers.
            Focus();
        }));
        sheet.Children.Add(PosViews.Text(_t.PickAction));
        // Only actions marked OnPc are offered.
        sheet.Children.Add(PosViews.Row(PosKeypad.Actions.Where(a => a.OnPc).Select(a => (UIElement)PosViews.Button(
            (_action == a ? "✓ " : "") + a.Id, () =>
            {
                _action = a;
                Draw();
            }))));
        // The argument row shows only for actions that need one; any argument kind other than dish
        // or category is labelled as a percent.
        if (_action is { Arg: not KeypadArg.None } needs)
            sheet.Children.Add(PosViews.Row([PosViews.Text(needs.Arg switch
            {
                KeypadArg.Dish => _t.ArgDish,
                KeypadArg.Category => _t.ArgCategory,
                _ => _t.ArgPercent,
            }), _arg]));
        // Taken finds a binding already on this trigger. The warning names that binding's action,
        // and the save button then reads Overwrite.
        if (_trigger is { } t && PosKeypad.Taken(_bindings, t) is { } taken)
            sheet.Children.Add(PosViews.Text(_t.DuplicateWarn.Replace("{action}", taken.ActionId)));
        // Save is enabled only with both a trigger and an action, which the null-forgiving uses in
        // Add rely on.
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_trigger is { } tr && PosKeypad.Taken(_bindings, tr) is not null ? _t.Overwrite : _t.Save, () => Add(), _trigger is not null && _action is not null),
            PosViews.Button(_t.Done, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private void Add()
    {
        // Actions without an argument store none, and a blank argument also becomes null.
        var arg = _action!.Arg == KeypadArg.None ? null : _arg.Text.Trim();
        var binding = new KeypadBinding(PosKeypad.NewId(), _trigger!, _action.Id, string.IsNullOrEmpty(arg) ? null : arg);
        // The form is cleared before saving, whatever the save's result.
        _trigger = null;
        _action = null;
        _arg.Text = "";
        // Put merges the new binding into the current list, and Save writes the resulting list as
        // a whole.
        Save(PosKeypad.Put(_bindings, binding));
    }

    private void Save(IReadOnlyList<KeypadBinding> next)
    {
        // A refused write keeps the old list in memory and shows the unavailable note.
        if (Till.Keypad.Save(next)) _bindings = next;
        else _note = _t.Unavailable;
        Draw();
    }
}
