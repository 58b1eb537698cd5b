using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.ManagerAssist;

namespace Garvora.App.Pos;

/// <summary>
/// A manager called to the till (<see cref="ManagerAssistClient"/>): the place named in the location's work chat and the
/// message, the managers on shift (else every manager) tagged, and the call's outcome in <see cref="ManagerAssistTexts"/>' words.
/// </summary>
internal sealed class PosAssistSheet : PosPage
{
    private readonly ManagerAssistTexts _t = ManagerAssistTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private readonly TextBox _place = new() { MinWidth = 160, Margin = new Thickness(4), Text = Environment.MachineName };
    private readonly TextBox _message = new() { MinWidth = 360, Margin = new Thickness(4) };
    private string? _result;

    public PosAssistSheet(PosMode till) : base(till)
    {
        _message.Text = _t.Message;
        Draw();
    }

    protected override UIElement Render() => PosViews.Column(
        PosViews.Text(_t.Assist),
        PosViews.Row([PosViews.Text("Place"), _place]),
        PosViews.Row([PosViews.Text("Message"), _message]),
        PosViews.Button(_t.Assist, CallAsync, Till, !Till.Assist.Busy),
        PosViews.Text(_result ?? (Till.Assist.CoolingDown ? _t.CooldownHint : "")));

    private async Task CallAsync()
    {
        var op = Till.Controller.ActiveOperator.Value;
        var outcome = await Till.Assist.CallAsync(Till.LocationId, _place.Text, op?.Name ?? Till.Me.Name, _message.Text);
        _result = outcome.Kind switch
        {
            AssistOutcomeKind.Sent => ManagerAssistTexts.Fill(_t.Sent, "n", outcome.Called.ToString(CultureInfo.InvariantCulture)),
            AssistOutcomeKind.Nobody => _t.Nobody,
            AssistOutcomeKind.Cooldown or AssistOutcomeKind.Busy => _t.CooldownHint,
            AssistOutcomeKind.Offline => _t.Offline,
            _ => _t.Failed + (outcome.Code is { } code ? $" ({code})" : ""),
        };
        Draw();
    }
}
