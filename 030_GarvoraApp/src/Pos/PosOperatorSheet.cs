using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The till's operator: a staff PIN (or badge) checked by the staff backend (<see cref="Garvora.Pos.Controller.PosOrderController.VerifyPinAsync"/>)
/// makes its holder the active cashier (<see cref="Garvora.Pos.Controller.PosOrderController.SetActiveOperator"/>). Locked, it
/// covers the whole till until a PIN unlocks it (<see cref="PosPcCommands.LockedByLine"/>); who unlocks becomes the cashier.
/// </summary>
internal sealed class PosOperatorSheet : PosPage
{
    private readonly bool _locked;
    private readonly Action? _unlocked;
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _badge = new() { MinWidth = 140, Margin = new Thickness(4) };
    private readonly PosPcCommandTexts _t = PosPcCommandTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private string? _result;

    /// <summary>The cashier switch; with <paramref name="unlocked"/>, the lock that calls it once a PIN opens the till.</summary>
    public PosOperatorSheet(PosMode till, Action? unlocked = null) : base(till)
    {
        _locked = unlocked is not null;
        _unlocked = unlocked;
        Listen(till.Controller.ActiveOperator);
        Draw();
    }

    protected override UIElement Render()
    {
        var op = Till.Controller.ActiveOperator.Value;
        var page = PosViews.Column();
        if (_locked)
        {
            page.Children.Add(PosViews.Text(_t.LockTitle));
            if (PosPcCommands.LockedByLine(_t, PosPcCommands.LockOwner(op?.Name, Till.Me.Name)) is { } by) page.Children.Add(PosViews.Text(by));
            page.Children.Add(PosViews.Text(_t.LockHint));
        }
        else page.Children.Add(PosViews.Text($"Cashier: {op?.Name ?? Till.Me.Name}"));
        page.Children.Add(PosViews.Row([PosViews.Text("PIN"), _pin, PosViews.Button("OK", () => VerifyAsync(false), Till)]));
        if (!_locked) page.Children.Add(PosViews.Row([PosViews.Text("Badge"), _badge, PosViews.Button("OK", () => VerifyAsync(true), Till)]));
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }

    private async Task VerifyAsync(bool badge)
    {
        var op = badge ? await Till.Controller.VerifyBadgeAsync(_badge.Text.Trim()) : await Till.Controller.VerifyPinAsync(_pin.Password);
        _pin.Clear();
        _badge.Clear();
        if (op is null)
        {
            _result = badge ? "The badge is not known." : "The PIN is not known.";
            Draw();
            return;
        }
        Till.Controller.SetActiveOperator(op);
        _result = null;
        _unlocked?.Invoke();
        Draw();
    }
}
