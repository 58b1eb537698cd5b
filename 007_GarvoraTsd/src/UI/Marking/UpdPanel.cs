/*
 * Runs the UPD part of receiving: it binds the shared marking controller to the session, shows the
 * chosen UPD, loads a list to choose from, and reconciles the session's net codes against the
 * chosen document. Controller changes, and client changes for this session, both go through Queue,
 * which collapses bursts into one dispatched Render. The client subscription exists only while the
 * panel is loaded. Render rebuilds the body from _list, _picking, _error and the controller's
 * state.
 */
namespace Garvora.Tsd.UI.Marking;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Tsd.Marking;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

/// <summary>Панель УПД в приёмке: выбор УПД и сверка отсканированных кодов с ним.</summary>
public sealed class UpdPanel : UserControl
{
    private readonly TsdOperationContext _ctx;
    /// <summary>
    /// When null, the controller is not rebound and no reconciliation is shown.
    /// </summary>
    private readonly string? _sessionId;
    private readonly MarkingController _c;
    private readonly StackPanel _body = new StackPanel();

    private IReadOnlyList<UpdHeader>? _list;
    private string? _error;
    private bool _picking;
    private bool _queued;

    public UpdPanel(TsdOperationContext ctx, string? sessionId)
    {
        _ctx = ctx;
        _sessionId = sessionId;
        _c = MarkingRuntime.Controller(ctx, MarkingStringsTexts.Instance);
        // Bind is called only when the controller holds a different session, or none.
        if (sessionId is not null && _c.Session != sessionId)
        {
            _c.Bind(sessionId);
        }
        _c.Changed += Queue;
        Content = TsdUx.Group("tsd-marking-upd", _body, MarkingStrings.UpdTitle);

        Loaded += (_, _) => ctx.Client.Changed += OnSession;
        Unloaded += (_, _) => ctx.Client.Changed -= OnSession;
        Render();
    }

    // Изменения строк своей сессии перерисовывают сверку.
    private void OnSession(string id)
    {
        if (id == _sessionId)
        {
            Queue();
        }
    }

    /// <summary>
    /// _queued stays true until the dispatched callback runs, so three change events before the
    /// dispatcher runs produce one Render; the flag is reset before Render, so a change raised
    /// during that Render queues another.
    /// </summary>
    private void Queue()
    {
        if (_queued)
        {
            return;
        }
        _queued = true;
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    private void Render()
    {
        _body.Children.Clear();

        var chosen = _c.Upd is { } doc ? MarkingStrings.UpdChosen(doc.Title) : MarkingStrings.UpdNone;
        _body.Children.Add(TsdUx.Split(
            TsdUx.Group("tsd-marking-upd-title", TsdUx.Text(chosen, "Garvora.Text.Body", null, true, true), chosen),
            TsdUx.Button(MarkingStrings.UpdPick, "tsd-marking-upd-pick", () => _ = PickAsync())));

        if (_error is { } error)
        {
            _body.Children.Add(MarkingScreens.Banner(error, StatusTone.Warning));
        }

        // The list shows only while picking and after a successful load; ChooseAsync clears
        // _picking, so the list closes on a choice even if that choice fails.
        if (_picking && _list is { } list)
        {
            var panel = new StackPanel();
            // Choosing none calls the controller with a null id.
            panel.Children.Add(TsdUx.Button(MarkingStrings.UpdNone, "tsd-marking-upd-none", () => _ = ChooseAsync(null)));
            if (list.Count == 0)
            {
                panel.Children.Add(TsdUx.Muted(MarkingStrings.UpdEmpty));
            }
            foreach (var upd in list)
            {
                var label = MarkingStrings.UpdItem(upd.Title, upd.Codes);
                // The caption joins only the non-empty CreatedAt and SellerInn with " · ", so it
                // is empty when both are missing.
                var row = TsdUx.CardButton(
                    TsdUx.Column(2, TsdUx.Text(label, "Garvora.Text.Body", null, true, true), TsdUx.Caption(string.Join(" · ",
                        new[] { upd.CreatedAt, upd.SellerInn }.Where(x => !string.IsNullOrEmpty(x))))),
                    "tsd-marking-upd-" + upd.UpdId, label, () => _ = ChooseAsync(upd.UpdId));
                row.Margin = new Thickness(0, 4, 0, 4);
                panel.Children.Add(row);
            }
            _body.Children.Add(TsdUx.Group("tsd-marking-upd-dialog", panel, MarkingStrings.UpdPick));
        }

        if (_sessionId is not null)
        {
            // The controller reconciles the net codes of this session's lines for ctx.Who; a null
            // result shows nothing, and each button appears only when its list is non-empty.
            var diff = _c.Reconcile(MarkingRules.NetCodes(_ctx.Client.Lines(_ctx.Who, _sessionId)));
            if (diff is not null)
            {
                var line = MarkingStrings.ReconcileLine(diff.Matched, diff.Expected, diff.Missing.Count, diff.Extra.Count);
                _body.Children.Add(TsdUx.Group("tsd-marking-reconcile", TsdUx.Text(line, "Garvora.Text.Body", null, false, true), line));
                var buttons = TsdUx.Wrap();
                if (diff.Missing.Count > 0)
                {
                    buttons.Children.Add(TsdUx.Button(MarkingStrings.MissingTitle(diff.Missing.Count), "tsd-marking-missing",
                        () => _ = ShowCodesAsync(MarkingStrings.MissingTitle(diff.Missing.Count), diff.Missing)));
                }
                if (diff.Extra.Count > 0)
                {
                    buttons.Children.Add(TsdUx.Button(MarkingStrings.ExtraTitle(diff.Extra.Count), "tsd-marking-extra",
                        () => _ = ShowCodesAsync(MarkingStrings.ExtraTitle(diff.Extra.Count), diff.Extra)));
                }
                _body.Children.Add(buttons);
            }
        }
    }

    private async Task PickAsync()
    {
        _error = null;
        // Ok stores the list and opens the picker; a network failure shows the offline text, and
        // any other result shows the failure reason. On failure, _list and _picking keep their
        // earlier values.
        switch (await _c.LoadUpdsAsync())
        {
            case TsdApiResult<IReadOnlyList<UpdHeader>>.Ok ok:
                _list = ok.Value;
                _picking = true;
                break;
            case TsdApiResult<IReadOnlyList<UpdHeader>>.Network:
                _error = MarkingStrings.UpdOffline;
                break;
            case var fail:
                _error = MarkingStrings.UpdFailed(TsdApiReason.Of(fail));
                break;
        }
        Render();
    }

    private async Task ChooseAsync(string? updId)
    {
        _picking = false;
        var result = await _c.ChooseAsync(updId);
        // Any non-Ok result sets the failure text with its reason, and success clears the error.
        _error = result is TsdApiResult<UpdDoc>.Ok ? null : MarkingStrings.UpdFailed(TsdApiReason.Of(result));
        Render();
    }

    private async Task ShowCodesAsync(string title, IReadOnlyList<string> codes)
    {
        var panel = new StackPanel();
        // At most 200 codes are listed, while the title passed in still carries the full count.
        foreach (var code in codes.Take(200))
        {
            panel.Children.Add(TsdUx.Caption(MarkingRules.Short(code)));
        }
        var dialog = new GarvoraDialog
        {
            Title = title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = TsdShellStrings.Back,
        };
        await GarvoraDialogs.ShowAsync(this, dialog);
    }
}
