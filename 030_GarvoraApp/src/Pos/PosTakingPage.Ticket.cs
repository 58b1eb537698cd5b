/*
 * Adds the ticket-editing share of the taking page's commands. TicketFacts folds facts about the
 * ticket and its newest line into the command context that decides which buttons show and are
 * enabled. RunTicket maps a command id to the action it runs, which is mostly opening a sheet
 * through Show. The page's Commands method chains TicketFacts with the other fact batches, and Run
 * falls through to RunTicket when its own switch has no match. DiscardAsync and RepeatRoundAsync
 * ask for confirmation before changing the ticket through the controller, and both redraw by
 * showing a fresh taking page.
 */
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Host;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.App.Pos;

/// <summary>The till's commands of B: editing the ticket and its items: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    /// <summary>The facts of the ticket's own features: the order type, the item card, the SKU picker, the serial,
    /// sticky variants, the combo, the number pad and the free price, each read from the controller for the ticket's
    /// newest line (the line a sheet offers first). The taking page hosts each of their sheets.</summary>
    private PosCommandContext TicketFacts(PosCommandContext c, TakingUi t)
    {
        var ctl = Till.Controller;
        _ = Till.VoidGate;
        // The newest line backs both the SKU-target and the free-price facts, so a ticket with no
        // lines leaves those facts false.
        var line = PosLinePick.Newest(t);
        // Read once so the armed fact and the count fact added at the end agree.
        var sticky = ctl.Sticky.Value.Count;
        // The combo fact binds the target line in a pattern, so Editable is asked only when
        // TargetLine found one. The quick-menu screen fact takes the layout's explicit
        // showQuickMenu flag and falls back to the shared default when the flag is unset.
        c = c
            .With(PosPcCommands.Facts.DishCard, t.Categories.Count > 0)
            .With(PosSkuPickCommands.Facts.Screen)
            .With(PosSkuPickCommands.Facts.Target, line is not null)
            .With(PosSkuPickCommands.Facts.Matrix, t.Lines.Any(l => ctl.HasSkuMatrix(l.ItemId)))
            .With(PosSkuPickCommands.Facts.Editable, t.Lines.Any(ctl.SkuLineEditable))
            .With(PosSerialCommands.Facts.Screen)
            .With(PosSerialCommands.Facts.Target, ctl.SerialTargetLine(null) is not null)
            .With(PosSerialCommands.Facts.Locked, !ctl.SerialCanEdit)
            .With(PosStickyVariantCommands.Facts.Screen, t.Categories.Count > 0)
            .With(PosStickyVariantCommands.Facts.Armed, sticky > 0)
            .With(PosKitchenCommands.Facts.ComboTarget, PosComboConfigure.TargetLine(t, null, ctl.MenuItem) is { } combo
                && PosComboConfigure.Editable(t, combo))
            .With(PosNumpadCommands.Facts.Screen)
            .With(PosAssignStaffCommand.Facts.On, t.View.Screen.Shows(PosAssignStaffCommand.Id))
            .With(PosHallTimelineCommands.Facts.Merge, t.View.Screen.Shows("merge"))
            .With(PosQuickMenuCommands.Facts.Screen, t.View.ScreenFlags.Explicit("showQuickMenu") ?? PosScreenFlags.Defaults["showQuickMenu"])
            .With(PosQuickMenuCommands.Facts.Shown, Till.QuickMenu is not null)
            .With(PosQuickMenuCommands.Facts.Target, PosQuickTileSave.TargetLine(t.Lines, null) is not null)
            .With(PosQuickMenuCommands.Facts.Weight, PosQuickTileSave.LineBlock(PosQuickTileSave.TargetLine(t.Lines, null)) == PosQuickTileLineBlock.Weight)
            .With(PosFreePriceCommands.Facts.Screen)
            .With(PosFreePriceCommands.Facts.Locked, ctl.FreePriceOrderState().Locked)
            .With(PosFreePriceCommands.Facts.Line, line is not null)
            .With(PosFreePriceCommands.Facts.LineBlocked, line is not null && PosFreePrice.LineRefusal(PosLinePick.PriceState(line)) is not null);
        // The count fact is added only when variants are armed, and it is capped at
        // PosStickyVariant.Max. For example, 7 sticky variants with a Max of 5 would give
        // Count(5), while 0 adds no count fact.
        return sticky > 0 ? c.With(PosStickyVariantCommands.Facts.Count(Math.Min(sticky, PosStickyVariant.Max))) : c;
    }

    /// <summary>
    /// Returns null for ids that are not ticket commands, which lets Run try the next batch. Each
    /// non-null entry is deferred, so nothing here runs until its button is pressed.
    /// </summary>
    private Func<Task>? RunTicket(string id) => id switch
    {
        "clearTicket" => () => Show(new PosConfirmSheet(Till, "Discard the ticket's unsent changes?", DiscardAsync)),
        "code" or "touchNumpad" => () => Show(new PosCodeSheet(Till)),
        "priceCheck" => () => Show(new PosItemSearchSheet(Till, card: false)),
        "itemInfo" => () => Show(new PosItemSearchSheet(Till, card: true)),
        "qtyMultiplier" or "repeat" or "skuPick" or "serialCapture" or "comboConfigure" =>
            () => Show(new PosLineSheet(Till, id)),
        "repeatRound" => RepeatRoundAsync,
        "moveLines" or "reseat" => async () =>
        {
            // The move sheet is on screen before OpenAsync loads the lines; reseat limits the
            // sheet to tables.
            Till.Show(new PosMoveSheet(Till, tablesOnly: id == "reseat"));
            await Till.MoveLines.OpenAsync();
        },
        "merge" => () => Show(new PosMergeSheet(Till)),
        "customerLookup" => () => Show(new PosCustomerSheet(Till)),
        "customerLast" => async () =>
        {
            // The last customer is looked up for the signed-in user's Sub; with none, the till
            // flashes a message and attaches nothing.
            if (Till.Controller.LastCustomer(Till.Me.Sub) is not { } last) { Till.Ports.Flash("No customer yet at this till."); return; }
            // A non-null result is an error text and is flashed; a null result means the customer
            // was attached.
            if (await Till.Controller.AttachCustomerAsync(last, Till.Me.Sub) is { } error) Till.Ports.Flash(error);
        },
        "dineInToGo" => () =>
        {
            // DineInNext gives the order type that follows the current one, or null, in which case
            // the order type stays as it is.
            if (PosPcCommands.DineInNext(Till.Controller.Taking.Value.OrderType) is { } next) Till.Controller.SetOrderType(next);
            return Task.CompletedTask;
        },
        "stickyVariant" => () => Show(new PosStickySheet(Till)),
        "quickTileSave" => () => Show(new PosQuickTileSheet(Till)),
        "assignStaff" => () => Show(new PosStaffSheet(Till)),
        "openAmountItem" or "linePriceOverride" => () => Show(new PosFreePriceSheet(Till, openAmount: id == "openAmountItem")),
        _ => null,
    };

    /// <summary>Discards the ticket's unsent changes; lines already in the kitchen are voided through the void question
    /// first, and a declined question discards nothing.</summary>
    private async Task DiscardAsync()
    {
        var t = Till.Controller.Taking.Value;
        // Only an order already booked and not in draft mode can have lines in work. A new ticket
        // or a draft yields an empty list and skips the void question.
        var inWork = t.TargetOrder is not null && !t.DraftMode ? t.Lines.Where(VoidAfterSend.LineInWork).ToList() : [];
        // The void policy comes from the location's settings, so without a location the ticket is
        // discarded with no question.
        if (inWork.Count > 0 && t.Location is { } loc)
        {
            var policy = Till.Settings.PolicyOf(loc.Id);
            // The question names each in-work line and asks for a PIN when the policy and the till
            // user's rights call for one.
            var ask = new VoidAsk([.. inWork.Select(l => l.Name)], policy, VoidAfterSend.NeedsPin(policy, PosLinePick.Rights(Till)));
            // A null answer from the gate means the question was declined, so nothing is
            // discarded.
            if (await Till.VoidGate.GateAsync(ask) is null) return;
        }
        Till.Controller.DiscardTicket();
        // A new page instance redraws the ticket with empty option selections.
        Till.Show(new PosTakingPage(Till));
    }

    /// <summary>The last round sent, asked to be repeated with the lines it skips named; applied on confirm.</summary>
    private async Task RepeatRoundAsync()
    {
        var state = await Till.Controller.RepeatRoundStateAsync();
        // Anything other than a Round state with a plan is refused with a flash. NothingSent gets
        // its own message, and every other kind gets the generic one.
        if (state is not { Kind: PosRepeatRound.StateKind.Round, Plan: { } plan })
        {
            Till.Ports.Flash(state.Kind == PosRepeatRound.StateKind.NothingSent ? "Nothing has been sent yet." : "Nothing of the last round can be repeated.");
            return;
        }
        // Two copied lines and one skipped line give "Repeat: A, B. Not repeated: C (reason)"; the
        // second sentence is left out when nothing is skipped.
        var text = "Repeat: " + string.Join(", ", plan.Copy.Select(PosRepeatRound.Summary))
            + (plan.Skipped.Count > 0 ? ". Not repeated: " + string.Join(", ", plan.Skipped.Select(s => $"{s.Line.Name} ({s.Reason})")) : "");
        Till.Show(new PosConfirmSheet(Till, text, () =>
        {
            // ApplyRepeatRound returns the number of lines it added, which the flash reports.
            Till.Ports.Flash($"{Till.Controller.ApplyRepeatRound(plan)} lines repeated");
            Till.Show(new PosTakingPage(Till));
            return Task.CompletedTask;
        }));
    }
}
