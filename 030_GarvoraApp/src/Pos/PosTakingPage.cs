/*
 * Draws the till's order-taking screen from the controller's Taking state, or only a lock notice
 * when the register is not active. A menu column sits on the left, and the ticket with its actions
 * sits on the right. The page listens to the values Render reads, namely the taking state, the
 * offline count and the register screen. Tapping an item hands it to the controller; when the
 * controller sets Editing, the options sheet replaces the menu, and its picks live in page fields
 * until Add or Cancel clears them. The command row folds facts from settings and each feature
 * batch into one context, asks PosScreenCommands which commands the layout shows, and keeps only
 * those Run can execute.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.School;
using Garvora.Pos.Taking;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>
/// The order page over <see cref="PosOrderController.Taking"/>: the menu's categories and their items (a tap adds one, or opens the item's options sheet),
/// the ticket's lines with their quantity and void, the ticket's actions (new, send to the kitchen, park, pay), and
/// the feature commands of the screen's layout that <see cref="PosScreenCommands"/> makes visible for the facts now.
/// </summary>
internal sealed partial class PosTakingPage : PosPage
{
    /// <summary>
    /// Id of the category the menu shows; null or an id no longer in the menu falls back to the
    /// first category.
    /// </summary>
    private string? _category;
    /// <summary>
    /// One chosen variant id per variant group id; picking another variant of the same group
    /// overwrites the entry.
    /// </summary>
    private readonly Dictionary<string, string> _variants = [];
    /// <summary>
    /// Addon ids toggled on in the options sheet, in the order they were picked.
    /// </summary>
    private readonly List<string> _addons = [];
    /// <summary>
    /// Chosen option ids per modifier group; a group's list is created the first time the sheet
    /// draws that group.
    /// </summary>
    private readonly Dictionary<string, List<string>> _modifiers = [];

    public PosTakingPage(PosMode till) : base(till)
    {
        Listen(till.Controller.Taking);
        Listen(till.Offline.Count);
        Listen(till.Register.Screen);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var ctl = Till.Controller;
        // Any register state other than Active shows only that state and an Acknowledge button,
        // and no menu or ticket is drawn.
        if (Till.Register.Screen.Value.State != Garvora.Pos.Data.PosRegisterState.Active)
            return PosViews.Column(PosViews.Text($"This till is {Till.Register.Screen.Value.State} by the venue's manager."),
                PosViews.Button("Acknowledge", () => Till.Register.AcknowledgeLockAsync(Till.LocationId), Till));
        if (t.Loading) return PosViews.Text("Loading the menu…");
        // Falls back to the first category when none is picked or the picked one is gone after a
        // reload; with no categories the item row is empty.
        var category = t.Categories.FirstOrDefault(c => c.Id == _category) ?? t.Categories.FirstOrDefault();

        var menu = PosViews.Column(
            PosViews.Row(t.Categories.Select(c => (UIElement)PosViews.Button(c.Name, () => { _category = c.Id; Draw(); }))),
            PosViews.Row((category?.Items ?? []).Select(i =>
                (UIElement)PosViews.Button($"{i.Name}  {i.Price:0.00}", () => ctl.OpenItemOptions(i)))));
        // The failure note goes above the category row.
        if (t.MenuLoadFailed) menu.Children.Insert(0, PosViews.Text("The menu could not be loaded."));
        // While an item is being edited, the options sheet replaces the whole menu column,
        // including any failure note.
        if (t.Editing is { } editing) menu = Options(editing);

        var ticket = PosViews.Column(PosViews.Text(t.TargetOrder is { } o ? $"Order {o.OrderNumber}" : "New ticket"));
        ticket.Children.Add(TicketHeader(t));
        // Sent lines are read-only text; only unsent lines get the +1, −1 and void buttons.
        foreach (var line in t.SentLines)
            ticket.Children.Add(PosViews.Text($"{line.Quantity:0.##} × {line.Name}  {line.LineTotal:0.00}  (sent)"));
        foreach (var line in t.Lines)
            ticket.Children.Add(PosViews.Row([
                PosViews.Text($"{line.Quantity:0.##} × {line.Name}  {line.LineTotal:0.00}"),
                PosViews.Button("+", () => ctl.ChangeLineQty(line.LineId, 1)),
                PosViews.Button("−", () => ctl.ChangeLineQty(line.LineId, -1)),
                PosViews.Button("Void", () => ctl.RemoveLine(line.LineId)),
            ]));
        ticket.Children.Add(PosViews.Text($"Total {t.Subtotal:0.00}"));
        if (t.Error is { } error) ticket.Children.Add(PosViews.Text(error));
        if (Till.Offline.Count.Value > 0) ticket.Children.Add(PosViews.Text($"{Till.Offline.Count.Value} orders wait to be sent"));
        ticket.Children.Add(PosViews.Row([
            PosViews.Button("New", NewTicket),
            PosViews.Button("Send to kitchen", () => Till.SendToKitchenAsync(), Till, TakingScreen.CanSubmit(t) && !t.Submitting),
            PosViews.Button("Park", () => Till.Taking.ParkAsync(), Till, TakingScreen.CanSubmit(t) && !t.Submitting),
            PosViews.Button("Pay", async () =>
            {
                // Checkout is awaited before the pay page is shown. Pay is enabled for unsent
                // lines or for a booked order, so an order with only sent lines can still be paid.
                await Till.Checkout.CheckoutAsync();
                Till.Show(new PosPayPage(Till));
            }, Till, t.Lines.Count > 0 || t.TargetOrder is not null),
        ]));
        ticket.Children.Add(Commands(t));

        // The two star columns split the width 3:2, so 500 px gives the menu 300 and the ticket
        // 200; each side scrolls on its own.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var left = new ScrollViewer { Content = menu };
        var right = new ScrollViewer { Content = ticket };
        // Only the ticket needs SetColumn; the menu stays in the default column 0.
        Grid.SetColumn(right, 1);
        body.Children.Add(left);
        body.Children.Add(right);
        return body;
    }

    /// <summary>The item's options sheet (the controller's <see cref="TakingUi"/> <c>Editing</c>): one variant a group,
    /// addons and modifier options toggled, then Add puts the line on the ticket.</summary>
    private StackPanel Options(CdnMenuItem item)
    {
        var ctl = Till.Controller;
        // Every toggle redraws right after it changes the fields, because the page fields are not
        // observed by anything.
        UIElement Pick(string text, bool on, Action click) => PosViews.Button((on ? "✓ " : "") + text, () => { click(); Draw(); });
        var sheet = PosViews.Column(PosViews.Text(item.Name));
        foreach (var g in item.VariantGroups ?? [])
            sheet.Children.Add(PosViews.Row(g.Variants.Select(v =>
                Pick(v.Name, _variants.GetValueOrDefault(g.Id) == v.Id, () => _variants[g.Id] = v.Id))));
        sheet.Children.Add(PosViews.Row((item.Addons ?? []).Select(a =>
            Pick($"{a.Name}  {a.Price:0.00}", _addons.Contains(a.Id), () => { if (!_addons.Remove(a.Id)) _addons.Add(a.Id); }))));
        foreach (var g in item.Modifiers ?? [])
        {
            // A group seen for the first time gets an empty list stored in the dictionary, so the
            // toggles below change the same list Add later reads.
            var chosen = _modifiers.TryGetValue(g.Id, out var list) ? list : _modifiers[g.Id] = [];
            sheet.Children.Add(PosViews.Row(g.Options.Select(o =>
                Pick(o.Name, chosen.Contains(o.Id), () => { if (!chosen.Remove(o.Id)) chosen.Add(o.Id); }))));
        }
        sheet.Children.Add(PosViews.Row([
            PosViews.Button("Add", () =>
            {
                // Copies are passed because ClearOptions empties the page's collections right
                // after; the quantity is always 1.
                ctl.AddLine(item, new Dictionary<string, string>(_variants), [.. _addons], 1,
                    modifiers: _modifiers.ToDictionary(m => m.Key, m => (IReadOnlyList<string>)[.. m.Value]));
                ClearOptions();
            }),
            PosViews.Button("Cancel", () =>
            {
                // Closing in the controller ends Editing, and clearing the picks lets the next
                // item start blank.
                ctl.CloseItemOptions();
                ClearOptions();
            }),
        ]));
        return sheet;
    }

    private void ClearOptions()
    {
        _variants.Clear();
        _addons.Clear();
        _modifiers.Clear();
    }

    /// <summary>The layout's commands for the facts now, each a button running its command where the till has one.</summary>
    private UIElement Commands(TakingUi t)
    {
        // The layout's service mode wins; without one, a ticket with a table is in Table mode and
        // one without is in Counter mode.
        var mode = t.View.PointServiceMode ?? (t.Table is null ? PosServiceMode.Counter : PosServiceMode.Table);
        var canHallAdmin = HallPanelLogic.CanHallAdmin(Till.Me.Role, Till.Controller.ActiveOperator.Value?.Role);
        var facts = PosScreenCommands.WithTicket(new PosCommandContext
        {
            Taking = true,
            Checkout = true,
            ShiftOpen = Till.OpenShift.Value is not null,
            ShiftBusy = Till.ShiftBusy.Value,
            CanHallAdmin = canHallAdmin,
            Online = Till.Network.IsOnline(),
            CanSubmit = TakingScreen.CanSubmit(t),
            MoveLinesOption = TakingScreenOptions.Pos.MoveLines,
            DiscardOption = TakingScreenOptions.Pos.DiscardTicket,
            FastCheckout = t.View.ScreenFlags.Explicit("fastCheckout") == true,
            HandoffCount = OmniOrders.HandoffQueue(Till.Monitor.Orders.Orders, Till.LocationId).Count,
            TipAfterOpen = Till.Ports.TipAfter.Value is not null,
            OpenBillsCount = Till.Controller.OpenBills(Till.LocationId).Count,
        }, t, mode)
            .WithCount(PrintQueueCommand.Facts.Failed, Till.PrintFailures.Count)
            .WithCount(PrintQueueCommand.Facts.Waiting, Till.PrintJobs.Value.Jobs.Count)
            .WithCount(PosFeatureCommands.FiscalDebtsCount, Till.SaleSagas.All().Count);
        // Settings facts go in first. Then the batches nest as Shift, Ticket, Kitchen, Payments,
        // Service, Hardware, each receiving the context the one before returned.
        facts = SettingsFacts(facts, t, canHallAdmin);
        facts = HardwareFacts(ServiceFacts(PaymentsFacts(KitchenFacts(TicketFacts(ShiftFacts(facts, t), t), t), t), t), t);
        // Commands are gathered zone by zone in the order of Zones. A command that Run does not
        // know yields null and is dropped by OfType, so no dead button is drawn.
        var buttons = PosScreenCommands.Zones
            .SelectMany(zone => PosScreenCommands.Zone(t.View.Screen, zone, facts))
            .Select(c => Run(c.Id) is { } run
                ? (UIElement)PosViews.Button(c.Badge > 0 ? $"{c.Id} ({c.Badge})" : c.Id, Till.SavedFirst(c.Id, facts, run), Till, c.Enabled)
                : null)
            .OfType<UIElement>();
        return PosViews.Row(buttons);
    }

    /// <summary>What a command runs on this till; null for one whose page the till has not.</summary>
    private Func<Task>? Run(string id) => id switch
    {
        "newOrder" => () =>
        {
            NewTicket();
            return Task.CompletedTask;
        },
        "parkTicket" => () => Till.Taking.ParkAsync(),
        "onlineOrdersOpen" or "openOrders" => () => Show(new PosOrdersPage(Till)),
        "reservationsOpen" => () => Show(new PosHallPage(Till)),
        "xReport" => () => Show(new PosShiftPage(Till, xReport: true)),
        "closeCashShift" => () => Show(new PosShiftPage(Till)),
        "mixedTender" or "fastCheckout" => async () =>
        {
            await Till.Checkout.CheckoutAsync();
            Till.Show(new PosPayPage(Till));
        },
        "refreshPosData" => async () =>
        {
            // A failed data refresh is flashed, but the monitor is still refreshed.
            if (!await Till.Controller.RefreshDataAsync()) Till.Ports.Flash("The menu could not be loaded.");
            await Till.Monitor.RefreshAsync();
        },
        "offlineQueueStatus" => () => Show(new PosOfflineQueuePage(Till)),
        _ => RunShift(id) ?? RunTicket(id) ?? RunKitchen(id) ?? RunPayments(id) ?? RunService(id) ?? RunHardware(id),
    };

    /// <summary>The groups' facts the till reads from the location's settings, its business type and country, the
    /// signed-in role, the ticket and the bridge; the features' own state is added by the command batches.</summary>
    private PosCommandContext SettingsFacts(PosCommandContext c, TakingUi t, bool canHallAdmin)
    {
        // Without a loaded location the till's own location id is used, and the location-dependent
        // facts test it against the empty string.
        var loc = t.Location?.Id ?? Till.LocationId;
        var type = t.Location?.BusinessType;
        // Country is compared ignoring case, so "ru" and "RU" both set the Ru facts; a missing
        // country gives false.
        var ru = string.Equals(t.Location?.Country, "RU", StringComparison.OrdinalIgnoreCase);
        var freePrice = Till.Settings.FreePriceOf(loc);
        // An amount is due only for a booked order that is unpaid and has a positive total. The QR
        // and pay-link facts share this value.
        var due = t.TargetOrder is { } booked && !OmniOrders.IsPaid(booked) && booked.TotalAmount > 0;
        return c
            .With(QrPayCommands.Facts.Due, due)
            .With(PosPayLinkCommands.Facts.Due, due)
            .With(PosFeatureCommands.Facts.CouponApplied, t.Coupon is not null)
            .With(PosPcCommands.Facts.OrderType, TakingScreenOptions.Pos.OrderType && t.View.ShowOrderTypeToggle)
            .With(PosPcCommands.Facts.OrderTypeLocked, PosPcCommands.DineInNext(t.OrderType) is null)
            .With(PosLifecycleCommands.Facts.Manager, Till.Me.Role is "owner" or "manager")
            .With(PosTimeClock.Facts.Hall, PosTimeClock.Route(canHallAdmin, Till.Me.Sub != "", Till.Me.Role) == PosClockRoute.HallDay)
            .With(PosTimeClock.Facts.Self, PosTimeClock.Route(false, Till.Me.Sub != "", Till.Me.Role, forBreak: true) == PosClockRoute.Self)
            .With(PosFeatureCommands.Facts.Ru, ru)
            .With(PosAdvanceCommands.Facts.Ru, ru)
            .With(PosFeatureCommands.Facts.Discounts, t.View.ScreenFlags.Explicit("showDiscounts") ?? PosScreenFlags.Defaults["showDiscounts"])
            .With(PosFeatureCommands.Facts.GuestLangs, t.Location is { } l && Till.Controller.GuestLangOptions(l).Count > 1)
            .With(PosNetworkReturn.Facts.Available, loc != "")
            .With(PosNetworkReturn.Facts.Enabled, Till.Settings.NetworkReturnsOf(loc).Enabled)
            .With(PosReturnCreditCommand.Facts.On, Till.Settings.StoreCreditRefundOf(loc))
            .With(PosReturnCreditCommand.Facts.Enabled, c.Online)
            .With(PosPayLinkCommands.Facts.On, Till.Settings.PayLinkOf(loc).Enabled)
            .With(PosPaymentAdjustCommands.Facts.On, Till.Settings.PaymentAdjustOf(loc).Enabled)
            .With(PosFreePriceCommands.Facts.OpenAmountOn, freePrice.OpenAmount)
            .With(PosFreePriceCommands.Facts.PriceOverrideOn, freePrice.PriceOverride)
            .With(PosParcelHandover.Facts.PickupPoint, PosParcelHandover.IsPickupPoint(type ?? ""))
            .With(PosSchoolPay.Facts.School, PosSchoolPay.IsSchool(type))
            .With(PosAppointmentCheckout.Facts.Vertical, PosAppointmentCheckout.IsAppointmentVertical(type))
            .With(LastCallerCommand.Facts.HasLocation, loc != "")
            .With(PrintQueueCommand.Facts.BridgeLinked, Till.PrintJobs.Value.Reachable);
    }

    /// <summary>A new ticket, or why none starts.</summary>
    private void NewTicket()
    {
        // Taking.NewTicket returns false when no new ticket may start, and the till then asks for
        // payment first.
        if (!Till.Taking.NewTicket()) Till.FlashPaymentFirst();
    }

    /// <summary>
    /// Wraps a page switch as a finished Task so it fits the Func&lt;Task&gt; shape of Run's
    /// entries.
    /// </summary>
    private Task Show(FrameworkElement page)
    {
        Till.Show(page);
        return Task.CompletedTask;
    }
}
