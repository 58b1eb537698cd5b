/*
 * Edits one line of the current ticket with a single command fixed when the sheet opens: quantity,
 * repeat, SKU change, serial attach or combo picks. The constructor picks a starting line by
 * command (the serial target, the combo target, or else the newest live line), and Pick resets all
 * per-line state and starts whatever the command needs. Render draws the line picker, then the
 * command's body if the picked id is still among the ticket's lines, then the last result. The
 * sheet listens to the taking state, so every ticket change redraws against fresh lines;
 * PosLinePick supplies the picker and small line helpers.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// One ticket line's edits: the line picked from the ticket, then the command's fields — the quantity it is set to
/// (<c>qtyMultiplier</c>: ×2–99 or a typed quantity), repeat (<c>repeat</c>), its SKU (<c>skuPick</c>), its serial
/// (<c>serialCapture</c>) or its combo's picks (<c>comboConfigure</c>); the result or refusal shows on the sheet.
/// </summary>
internal sealed class PosLineSheet : PosPage
{
    private readonly string _command;
    private readonly TextBox _value = new() { MinWidth = 160, Margin = new Thickness(4) };
    /// <summary>
    /// Slot id to chosen item id for the combo command, emptied on every Pick.
    /// </summary>
    private readonly Dictionary<string, string> _combo = [];
    private string? _lineId;
    private string? _result;
    private PosSkuPickData? _sku;
    private string? _skuNote;

    public PosLineSheet(PosMode till, string command) : base(till)
    {
        _command = command;
        _lineId = command switch
        {
            "serialCapture" => till.Controller.SerialTargetLine(null),
            "comboConfigure" => PosComboConfigure.TargetLine(till.Controller.Taking.Value, null, till.Controller.MenuItem)?.LineId,
            _ => PosLinePick.Newest(till.Controller.Taking.Value)?.LineId,
        };
        Listen(till.Controller.Taking);
        Pick(_lineId);
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var sheet = PosViews.Column(PosViews.Text(_command), PosLinePick.Lines(t, _lineId, Pick));
        // When the picked line has left the ticket, only the picker and result show.
        if (t.Lines.FirstOrDefault(l => l.LineId == _lineId) is { } line) sheet.Children.Add(Body(line));
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(PosViews.Button("Back to the order", () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    private void Pick(string? lineId)
    {
        _lineId = lineId;
        // Clearing these keeps the previous line's result, variants and combo picks from showing
        // against the new line.
        _result = null;
        _sku = null;
        _skuNote = null;
        _combo.Clear();
        var line = Till.Controller.Taking.Value.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (_command == "skuPick" && line is not null)
            _ = Task.Run(async () =>
            {
                PosSkuPickData? data = null;
                // This note stays when the load succeeds but offers no choices.
                var note = "This line has no variants.";
                try { data = await Till.Controller.GetSkuPickAsync(line.ItemId); }
                catch (Exception ex) { note = "The variants could not be loaded: " + ex.Message; }
                await Dispatcher.InvokeAsync(() =>
                {
                    // A line picked while the load ran makes this result stale, so it is dropped:
                    // pick A, then B before A's variants arrive, and A's data never draws.
                    if (_lineId != line.LineId) return;
                    // A load with zero choices counts as none, so the note shows instead of an
                    // empty row.
                    _sku = data is { Choices.Count: > 0 } ? data : null;
                    _skuNote = note;
                    Draw();
                });
            });
        if (_command == "comboConfigure" && line is not null)
            foreach (var (slot, item) in PosComboConfigure.Defaults(Till.Controller.MenuItem(line.ItemId)?.ComboSlots, line.ComboSelections))
                _combo[slot] = item;
        Draw();
    }

    private UIElement Body(TicketLine line) => _command switch
    {
        "qtyMultiplier" => PosViews.Column(
            PosViews.Row(PosQtyMultiplier.Presets.Select(n => (UIElement)PosViews.Button($"×{n}", () => SetQty(line, PosQtyMultiplier.Parse($"{n}"))))),
            PosViews.Row([PosViews.Text("Quantity"), _value, PosViews.Button("Set", () => SetQty(line, PosQtyMultiplier.ParseLine(_value.Text)))])),
        "repeat" => PosViews.Button("Repeat", () =>
        {
            // RepeatLine returns a block reason or null; null means the line was repeated.
            _result = Till.Controller.RepeatLine(line.LineId) is { } blocked
                ? PosRepeatLine.BlockText(new PosTemplateCommandTexts(), blocked) : $"{line.Name} repeated";
            Draw();
        }),
        "skuPick" => _sku is null ? PosViews.Text(_skuNote ?? "Loading the variants…") : PosViews.Row(_sku.Choices.Select(c =>
            (UIElement)PosViews.Button($"{c.Label}  {c.Price:0.00}", async () =>
            {
                var r = await Till.Controller.ChangeLineSkuAsync(line.LineId, c);
                // Queued counts as success next to Done; any other outcome shows its detail or its
                // name.
                Show(r.Outcome is LineEditOutcome.Done or LineEditOutcome.Queued ? $"{line.Name}: {c.Label}" : r.Detail ?? r.Outcome.ToString());
            }, Till, Till.Controller.SkuLineEditable(line)))),
        "serialCapture" => PosViews.Row([PosViews.Text("Serial"), _value, PosViews.Button("Attach", SerialAsync, Till, Till.Controller.SerialCanEdit)]),
        "comboConfigure" => Combo(line),
        _ => PosViews.Text(""),
    };

    private void SetQty(TicketLine line, int? target)
    {
        if (target is not { } q) { Show("Give a whole quantity."); return; }
        // The target is capped at LineMax before the change is worked out.
        var delta = PosQtyMultiplier.LineDelta(line.Quantity, Math.Min(q, PosQtyMultiplier.LineMax));
        // A zero change means either the line already holds that whole quantity or it has a
        // fractional one: a line of 2.5 gets the weighed-quantity text.
        if (delta == 0) { Show(line.Quantity == Math.Floor(line.Quantity) ? $"{line.Name} is already {q}" : "A weighed quantity can't be changed here."); return; }
        Till.Controller.ChangeLineQty(line.LineId, delta);
        // An error the controller left on the taking state wins over the confirmation.
        Show(Till.Controller.Taking.Value.Error ?? $"{line.Name}: {q}");
    }

    /// <summary>The serial checked as its item's tracking asks, refused when another line of the ticket holds it or a
    /// sale of it was not returned, then put on the line.</summary>
    private async Task SerialAsync()
    {
        var ctl = Till.Controller;
        // The line is looked up again at click time; if it is gone the click does nothing.
        if (ctl.Taking.Value.Lines.FirstOrDefault(l => l.LineId == _lineId) is not { } line) return;
        // An item without serial tracking is checked with an empty kind.
        var check = PosSerial.Check(_value.Text, ctl.SerialTrackingOf(line.ItemId)?.Kind ?? "");
        // The cheap checks run first, format then duplicates on this ticket, before the
        // sold-not-returned lookup that has to await.
        if (!check.Ok || check.Value is not { } serial) { Show(check.Reason ?? "Not a valid serial."); return; }
        if (ctl.SerialTakenInTicket(line.LineId, serial) is not null) { Show($"{serial} is already on another line."); return; }
        if (await ctl.SerialSoldNotReturnedAsync(serial) is { } sale) { Show($"{serial} was sold on receipt {sale.Receipt.Number} and not returned."); return; }
        var r = await ctl.SetLineSerialAsync(line.LineId, serial);
        Show(r.Outcome is LineEditOutcome.Done or LineEditOutcome.Queued ? $"{line.Name}: {serial}" : r.Detail ?? r.Outcome.ToString());
    }

    private UIElement Combo(TicketLine line)
    {
        var slots = Till.Controller.MenuItem(line.ItemId)?.ComboSlots ?? [];
        var body = PosViews.Column();
        // Slots without an id are skipped; a choice without an item id is stored as an empty
        // string.
        foreach (var slot in slots.Where(s => s.Id is not null))
            body.Children.Add(PosViews.Row([PosViews.Text(slot.Name ?? slot.Id!), .. (slot.Choices ?? []).Select(c =>
                (UIElement)PosViews.Button((_combo.GetValueOrDefault(slot.Id!) == c.ItemId ? "✓ " : "") +
                    (Till.Controller.MenuItem(c.ItemId ?? "")?.Name ?? c.ItemId), () => { _combo[slot.Id!] = c.ItemId ?? ""; Draw(); }))]));
        // Save is enabled only when no slot is missing a pick and the line can still be edited.
        var missing = PosComboConfigure.Missing(slots, _combo);
        body.Children.Add(PosViews.Button("Save", () =>
            Show(Till.Controller.SetComboSelections(line.LineId, _combo) ? $"{line.Name}: saved" : "This line can no longer be changed."),
            missing.Count == 0 && PosComboConfigure.Editable(Till.Controller.Taking.Value, line)));
        return body;
    }

    private void Show(string result)
    {
        _result = result;
        Draw();
    }
}

/// <summary>The ticket's lines as the till's sheets pick them, and what the commands' rules read off a line.</summary>
internal static class PosLinePick
{
    /// <summary>The newest live line of the ticket (not a companion), the one a sheet offers first.</summary>
    public static TicketLine? Newest(TakingUi t) =>
        t.Lines.LastOrDefault(l => !l.IsCompanion && l.WorkflowStatus is not ("cancelled" or "rejected"));

    /// <summary>The ticket's lines, one button each; the picked one is ticked.</summary>
    public static UIElement Lines(TakingUi t, string? picked, Action<string> pick) =>
        PosViews.Row(t.Lines.Where(l => !l.IsCompanion).Select(l =>
            (UIElement)PosViews.Button($"{(l.LineId == picked ? "✓ " : "")}{l.Quantity:0.##} × {l.Name}", () => pick(l.LineId))));

    /// <summary>
    /// Hands the line to the controller's price-line reading.
    /// </summary>
    public static Garvora.Pos.Money.FreePrice.PriceLineState PriceState(TicketLine line) => PosOrderController.PriceLineOf(line);

    /// <summary>The signed-in role's permissions as the void rules read them.</summary>
    public static Garvora.Orders.Taking.RolePermissions? Rights(PosMode till) =>
        Garvora.Pos.Host.TakingApprovals.ToTaking(till.Controller.VoidPermissions());
}
