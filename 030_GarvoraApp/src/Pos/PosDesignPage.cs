using System.Text.Json.Nodes;
using System.Windows;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Design.Write;

namespace Garvora.App.Pos;

/// <summary>
/// The till's screen setup (<see cref="PosDesignModeTexts"/>): the location's settings file opened as a design session
/// (<see cref="PosDesignSession"/> on this register's workspace); each element of the layout moved up or down in its
/// zone or hidden, with undo and redo, while the order page draws its commands from the session's preview; Save
/// writes the ops through <see cref="PosDesignWriter"/>, Cancel puts the live layout back.
/// </summary>
internal sealed class PosDesignPage : PosPage
{
    private readonly PosDesignModeTexts _t = new();
    private PosDesignSession? _session;
    private PosDesignPreview? _open;
    private string? _note;
    private bool _left;

    public PosDesignPage(PosMode till) : base(till)
    {
        // The till's page bar may replace the page: leaving it ends the session as Cancel does.
        OnStop(() =>
        {
            _left = true;
            Leave();
        });
        Draw();
        _ = OpenAsync();
    }

    private async Task OpenAsync()
    {
        try
        {
            var t = Till.Controller.Taking.Value;
            var entry = new PosDesignEntryState(t.Lines.Count > 0 && t.TargetOrder is null ? PosDesignTicketState.Unsaved
                : PosDesignTicketState.Empty, Till.Checkout.IsPaying, false, CanPublish: true);
            (_session, _open) = await Till.OpenDesignAsync(entry);
            if (_left)
            {
                Leave();
                return;
            }
            if (_session is null) _note = _open?.Refusal switch
            {
                PosDesignEntryBlock.PaymentOpen => _t.EntryBlockedPayment,
                PosDesignEntryBlock.UnsavedTicket => _t.EntryUnsavedTitle,
                PosDesignEntryBlock.DeviceBusy => _t.EntryBlockedDevice,
                PosDesignEntryBlock.NeedsApproval => _t.EntryManagerOnly,
                _ => _t.SaveNoFile,
            };
            else Preview();
        }
        catch (Exception ex) { _note = _t.SaveError + ": " + ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.EntryTitle));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_session is { Closed: false } s)
        {
            var elements = s.Selectable();
            foreach (var zone in elements.GroupBy(e => e.Zone))
            {
                page.Children.Add(PosViews.Text(zone.Key));
                var ids = zone.Select(e => e.Id).ToList();
                foreach (var (id, i) in ids.Select((id, i) => (id, i)))
                    page.Children.Add(PosViews.Row([
                        PosViews.Text(id),
                        PosViews.Button(_t.ActUp, () => Apply(new JsonObject { ["op"] = "move", ["id"] = id, ["zone"] = zone.Key, ["index"] = i - 1 }), i > 0),
                        PosViews.Button(_t.ActDown, () => Apply(new JsonObject { ["op"] = "move", ["id"] = id, ["zone"] = zone.Key, ["index"] = i + 1 }), i < ids.Count - 1),
                        PosViews.Button(_t.ActHide, () => Apply(new JsonObject { ["op"] = "hide", ["id"] = id })),
                    ]));
            }
            page.Children.Add(PosViews.Row([
                PosViews.Button(_t.Undo, () => Step(s.Undo), s.CanUndo),
                PosViews.Button(_t.Redo, () => Step(s.Redo), s.CanRedo),
                PosViews.Button(_t.Save, SaveAsync, Till, s.Dirty),
                PosViews.Button(_t.Cancel, Cancel),
            ]));
        }
        else page.Children.Add(PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private void Apply(JsonObject op)
    {
        _note = _session!.Apply(op) is { } refused ? refused.ToString() : null;
        Preview();
        Draw();
    }

    private void Step(Func<bool> move)
    {
        move();
        Preview();
        Draw();
    }

    /// <summary>The order page's layout follows the session while it is open.</summary>
    private void Preview() => Till.Controller.ApplyLiveViewSettings(Till.LocationId, _session!.PreviewSettings(_open!.Live));

    private void Cancel()
    {
        Leave();
        Till.Show(new PosTakingPage(Till));
    }

    /// <summary>The open session ended as Cancel ends it: its freeze of the till's writes released, the live layout back.</summary>
    private void Leave()
    {
        if (_session is not { Closed: false } s) return;
        s.Exit(PosDesignExitKind.Cancel);
        Till.Controller.ApplyLiveViewSettings(Till.LocationId, _open!.Live);
    }

    private async Task SaveAsync()
    {
        // The session's freeze is released by its exit, before the write; the workspace the till draws from is saved.
        var exit = _session!.Exit(PosDesignExitKind.Save, "workspace");
        // The closed session's buttons go while the save runs, as Cancel's do.
        Draw();
        var saved = await Till.SaveDesignAsync(_open!, exit.Save!);
        _note = saved.Kind switch
        {
            PosDesignSaveKind.Saved => _t.SavedCloud,
            PosDesignSaveKind.Denied => _t.SaveDenied,
            PosDesignSaveKind.NoFile => _t.SaveNoFile,
            PosDesignSaveKind.Conflict => _t.PendingConflict,
            _ => _t.SaveError + (saved.Reason is { } why ? ": " + why : ""),
        };
        if (saved.Kind != PosDesignSaveKind.Saved) Till.Controller.ApplyLiveViewSettings(Till.LocationId, _open.Live);
        Draw();
    }
}
