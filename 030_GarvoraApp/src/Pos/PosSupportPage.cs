using System.Windows;
using Garvora.Core.SupportDiag;

namespace Garvora.App.Pos;

/// <summary>
/// Support diagnostics over <see cref="DiagController"/>: a request from support to collect the till's diagnostics,
/// answered with send or decline, and a report the cashier sends on their own with a note.
/// </summary>
internal sealed class PosSupportPage : PosPage
{
    private readonly System.Windows.Controls.TextBox _note = new() { MinWidth = 240, Margin = new Thickness(4) };
    private string? _result;

    public PosSupportPage(PosMode till) : base(till)
    {
        Action changed = () => Dispatcher.BeginInvoke(Draw);
        Action<DiagResult> result = r => { _result = r.ToString(); Dispatcher.BeginInvoke(Draw); };
        till.Diag.Changed += changed;
        till.Diag.Result += result;
        OnStop(() => till.Diag.Changed -= changed);
        OnStop(() => till.Diag.Result -= result);
        _ = till.Diag.RefreshAsync();
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column();
        if (Till.Diag.Prompt is { } prompt)
        {
            page.Children.Add(PosViews.Text("Support asks for this till's diagnostics."));
            page.Children.Add(PosViews.Row([PosViews.Button("Send", () => Till.Diag.SendAsync(), Till, !prompt.Sending),
                PosViews.Button("Decline", () => Till.Diag.DeclineAsync(), Till, !prompt.Sending)]));
        }
        page.Children.Add(PosViews.Row([PosViews.Text("Note"), _note,
            PosViews.Button("Send diagnostics", () => Till.Diag.SendSelfAsync(_note.Text), Till, !Till.Diag.SelfSending)]));
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }
}
