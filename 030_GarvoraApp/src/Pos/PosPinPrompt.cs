using System.Windows;
using System.Windows.Controls;

namespace Garvora.App.Pos;

/// <summary>The manager's PIN a sheet asks for when the checkout or a command needs an approval
/// (<see cref="PosCheckoutPorts.AskPin"/>): shown above the sheet until approved or cancelled.</summary>
internal sealed class PosPinPrompt
{
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly Action _draw;
    private TaskCompletionSource<string?>? _asked;
    private string? _detail;

    private readonly PosMode _till;

    public PosPinPrompt(PosMode till, Action draw)
    {
        _till = till;
        _draw = draw;
        till.Ports.AskPin = Ask;
    }

    /// <summary>Asks for a PIN and waits for it; null when cancelled.</summary>
    public Task<string?> Ask(string detail)
    {
        _detail = detail;
        _asked = new TaskCompletionSource<string?>();
        Application.Current.Dispatcher.BeginInvoke(_draw);
        return _asked.Task;
    }

    /// <summary>The PIN, or a manager asked on another device while the till is online; a request waited on can be
    /// cancelled.</summary>
    public UIElement Render() => _asked is not { } asked
        ? _till.RemoteApproval.Flow.Active
            ? PosViews.Row([PosViews.Text(_till.RemoteApproval.Texts.WaitingHint),
                PosViews.Button(_till.RemoteApproval.Texts.CancelRequest, _till.RemoteApproval.Flow.Cancel)])
            : PosViews.Text("")
        : PosViews.Row([PosViews.Text($"A manager's PIN approves: {_detail}"), _pin,
            PosViews.Button("Approve", () => Answer(asked, _pin.Password)),
            PosViews.Button(_till.RemoteApproval.Texts.AskAdmin, () => Answer(asked, PosCheckoutPorts.AskRemote), _till.Network.IsOnline()),
            PosViews.Button("Cancel", () => Answer(asked, null))]);

    private void Answer(TaskCompletionSource<string?> asked, string? pin)
    {
        _asked = null;
        _pin.Clear();
        asked.TrySetResult(pin);
        _draw();
    }
}
