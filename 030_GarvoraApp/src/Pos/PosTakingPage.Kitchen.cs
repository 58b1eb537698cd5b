using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Service.OrderReady;

namespace Garvora.App.Pos;

/// <summary>The till's commands of C: kitchen, hall and the order's lifecycle: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    private bool _kitchenHeard;

    /// <summary>The kitchen, comp and lifecycle groups on this taking screen with their own facts (the owner's kitchen
    /// setup, a line that may go on the house, the orders that may be reopened); the kitchen pause where the location is
    /// known and the staff backend joined; the waitlist, the table timeline, the order-ready call and the last caller
    /// (refused where the call journal refused the session) wherever the layout places them.</summary>
    private PosCommandContext KitchenFacts(PosCommandContext c, TakingUi t)
    {
        if (!_kitchenHeard)
        {
            _kitchenHeard = true;
            Listen(Till.KitchenSetup);
            Listen(Till.Controller.PendingDraft);
            Listen(Till.CallerJournalRefused);
            _ = Till.Controller.CheckPendingDraftAsync();
        }
        c = PosKitchenCommands.WithFacts(c.With(PosKitchenCommands.Facts.Screen), t, Till.KitchenSetup.Value,
            c.Has(PosKitchenCommands.Facts.ComboTarget));
        c = PosCompCommands.WithFacts(c.With(PosCompCommands.Facts.Screen), t,
            t.Lines.Concat(t.SavedLines).FirstOrDefault(PosLineComp.Eligible)!);
        c = PosLifecycleCommands.WithFacts(c.With(PosLifecycleCommands.Facts.Screen), t, Till.Controller.ReopenCandidates().Count,
            PosLifecycleCommands.IsManagerRole(Till.Me.Role));
        return c.With(KitchenPauseCommand.Facts.On, Till.LocationId != "" && Till.KitchenPause is not null)
            .With(WaitlistCommands.Facts.Window).With(PosHallTimelineCommands.Facts.Timeline).With(PosOrderReadyCommand.Facts.On)
            .With(LastCallerCommand.Facts.On, Till.LastCaller is not null).With(LastCallerCommand.Facts.NoJournal, Till.CallerJournalRefused.Value);
    }

    private Func<Task>? RunKitchen(string id) => id switch
    {
        "fireCourse" => async () =>
        {
            if (PosFireCourse.Next(PosFireCourse.OrderLines(Till.Controller.Taking.Value)) is { } next
                && await Till.Controller.FireCourseAsync(next) is { Success: false } r)
                Till.Ports.Flash(r.Error ?? "The course was not fired.");
        },
        "rush" => () =>
        {
            Till.Controller.ToggleKitchenRush();
            return Task.CompletedTask;
        },
        "kitchenReprint" => () => PosKitchenReprint.NeedsPin(Till.Rights.ReprintNeedsApproval)
            ? Show(new PosReprintSheet(Till)) : Till.RepeatToKitchenAsync(),
        "kitchenMsg" => () => Show(new PosKitchenMsgSheet(Till)),
        "kitchenPause" => () => Show(new PosKitchenPauseSheet(Till)),
        "posWriteoff" => () => Show(new PosWriteoffSheet(Till)),
        "stopList" => () => Show(new PosStopListSheet(Till)),
        "precheck" or "precheckLang" => () => Show(new PosPrecheckSheet(Till)),
        "billQr" => async () =>
        {
            if (await Till.PrintBillAsync(qr: true, lang: null) is { } error) Till.Ports.Flash(error);
        },
        "cancelOrder" or "reopen" => () => Show(new PosLifecycleSheet(Till, id)),
        "completeNoPayment" => () => Show(new PosConfirmSheet(Till, PosLifecycleTexts.ForLocale("en").CompleteNoPayment + "?", async () =>
        {
            var texts = PosLifecycleTexts.ForLocale("en");
            var r = await Till.Controller.CompleteNoPaymentAsync();
            Till.Ports.Flash(r.Ok ? texts.Completed : r.Outcome == LifecycleOutcome.Offline ? texts.NeedsNetwork : r.Detail ?? texts.SaveError);
            Till.Show(new PosTakingPage(Till));
        })),
        "staffMealOrder" => () => Show(new PosCompSheet(Till)),
        "compItem" => () => Show(new PosLineCompSheet(Till)),
        "readyQueue" => () => Show(new PosReadyQueueSheet(Till)),
        "orderReadyCall" => () => Show(new PosOrderReadySheet(Till)),
        "waitlistOpen" => () => Show(new PosWaitlistSheet(Till)),
        "tableTimeline" => () => Show(new PosTimelineSheet(Till)),
        "lastCaller" => () => Show(new PosLastCallerSheet(Till)),
        _ => null,
    };

    /// <summary>The ticket's header: the saved ticket offered back (<see cref="PosOrderController.PendingDraft"/>), the
    /// ticket's table, and the slots the layout shows — the guest count, the order's note and each line's note.</summary>
    private UIElement TicketHeader(TakingUi t)
    {
        var ctl = Till.Controller;
        var header = PosViews.Column();
        if (ctl.PendingDraft.Value is { } draft)
            header.Children.Add(PosViews.Row([
                PosViews.Text($"A ticket was left open{(draft.TableName is { } table ? " at " + table : "")}."),
                PosViews.Button("Resume", ctl.ResumeDraft),
                PosViews.Button("Discard", ctl.DiscardDraft),
            ]));
        if (t.Table is { } at) header.Children.Add(PosViews.Text("Table " + at.Name));
        var screen = t.View.Screen;
        if (screen.Shows("guestCount"))
            header.Children.Add(PosViews.Row([
                PosViews.Text($"Guests {t.Guests}"),
                PosViews.Button("−", () => ctl.SetGuests((t.Guests ?? 0) - 1)),
                PosViews.Button("+", () => ctl.SetGuests((t.Guests ?? 0) + 1)),
            ]));
        if (screen.Shows("orderNote"))
            header.Children.Add(PosViews.Row([PosViews.Text("Note"), Note(t.OrderNotes, ctl.SetOrderNotes)]));
        if (screen.Shows("lineNotes"))
            foreach (var line in t.Lines)
                header.Children.Add(PosViews.Row([PosViews.Text(line.Name), Note(line.Note, note => ctl.SetLineNote(line.LineId, note))]));
        return header;
    }

    private static TextBox Note(string? text, Action<string> set)
    {
        var box = new TextBox { Text = text ?? "", MinWidth = 200, Margin = new Thickness(4) };
        box.LostFocus += (_, _) => { if (box.Text != (text ?? "")) set(box.Text); };
        return box;
    }
}
