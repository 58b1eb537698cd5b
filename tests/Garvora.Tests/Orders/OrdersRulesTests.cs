/*
 * Checks pure order rules with no storage or network: billing and settle quotes, the alcohol sale
 * gate, per-variant flags, which waiters an order rings, table bookings and kitchen station
 * routing. Each test builds its inputs in memory and asserts what the rules return, so the numbers
 * and times below are the behaviour being pinned.
 */
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.KitchenPaper;
using Garvora.Orders.Logic;
using Garvora.Orders.RuSale;

namespace Garvora.Tests.Orders;

public sealed class OrdersRulesTests
{
    [Fact]
    public void ABillAndItsSettleQuoteCarryTheStampedAddOnTax()
    {
        var order = GarvoraJson.Deserialize<OrderFile>("""
            {"orderId":"o1","orderNumber":7,"status":"in_progress","currency":"USD","tipAmount":3,
             "tax":{"rate":8.875,"applyTo":"subtotal","label":"NY tax"},
             "items":[{"lineId":"a","itemId":"steak","itemName":"Steak","quantity":1,"itemPrice":20,"totalPrice":20},
                      {"lineId":"b","itemId":"wine","itemName":"Wine","quantity":2,"itemPrice":5,"totalPrice":10},
                      {"lineId":"c","itemId":"cake","itemName":"Cake","quantity":1,"itemPrice":6,"totalPrice":6,"workflowStatus":"cancelled"}]}
            """)!;
        var bill = BillBuilder.Build(order, new BillHeader("Nord", "Table 1", 7, "Ann"), "USD", MenuNames.Empty);
        // 8.875 % of the 30.00 still on the bill is 2.6625, rounded to 2.66; the cancelled cake is not billed.
        Assert.Equal(["Steak", "Wine"], bill.Lines.Select(l => l.Name));
        // 35.66 is the 30.00 subtotal plus the 2.66 tax plus the 3.00 tip from tipAmount. Wine is
        // billed at its totalPrice of 10, which is 2 × 5.
        Assert.Equal((30, 2.66, 3, 35.66), (bill.Subtotal, bill.Tax, bill.Tip, bill.Total));
        Assert.Equal("NY tax 8.875%", bill.TaxCaption);

        // The 10 % cash discount comes out at 3, which is 10 % of the 30.00 subtotal rather than
        // of the 35.66 total. Taking 3 from 35.66 leaves 32.66 charged and due, and since nothing
        // is paid yet the bill is not covered.
        var cash = PayCalc.Quote(order, "USD", "cash", cashDiscountPercent: 10);
        Assert.Equal((35.66, 3, 32.66, 32.66, false), (cash.BillTotal, cash.CashDiscount, cash.ChargedTotal, cash.Due, cash.FullyCovered));
        // Cash collected at exactly the charged total settles the bill.
        order.PaidAmountMinor = 3266;
        // The paid amount is in minor units, so 3266 matches the 32.66 charged total exactly.
        Assert.True(PayCalc.Quote(order, "USD", "cash", cashDiscountPercent: 10).FullyCovered);
    }

    [Fact]
    public void AnAlcoholSaleIsRefusedAtNightByTheEgaisGate()
    {
        // A beer card with one barcode. The gate is asked about a single Lager line at 250 with
        // age confirmed, so only the hour can refuse it.
        var beer = new EgaisCard(true, "beer", false, false, "", "", ["4600000000001"], 500, 5);
        // At builds each check at half past the given hour. 23:30 and 07:30 are refused as banned,
        // while 12:30 passes with no refusals.
        EgaisSaleCheck At(int hour) => EgaisSale.Check([new EgaisGateLine("l1", "beer", "", "Lager", UnitPrice: 250)],
            (_, _) => beer, new EgaisSaleContext(new DateTime(2026, 12, 14, hour, 30, 0), "retail", new EgaisLocationSettings(), AgeConfirmed: true));

        Assert.Contains(At(23).Refusals, r => r.Kind == EgaisRefusalKind.SaleBanned);
        Assert.Contains(At(7).Refusals, r => r.Kind == EgaisRefusalKind.SaleBanned);
        Assert.Empty(At(12).Refusals);
    }

    [Fact]
    public void AVariantIsJudgedByItsOwnRowNotByItsSiblings()
    {
        // Two products point at the same menu item m1 but at different variants, juice and glass,
        // and only the glass row is alcohol.
        var ru = RuSaleIndex.Build([
            new RuProduct("p1", MenuItemId: "m1", VariantId: "juice"),
            new RuProduct("p2", IsAlcohol: true, AlcoholCategory: "wine", MenuItemId: "m1", VariantId: "glass")]);

        // Flags come from the variant's own row. Juice stays non-alcoholic, while glass, a wine,
        // needs EGAIS fixation and has an alcohol card.
        Assert.False(ru.SkuRuFlags("m1", "juice").IsAlcohol);
        Assert.True(ru.SkuRuFlags("m1", "glass").RequiresEgaisFixation);
        Assert.True(ru.EgaisCardOf("m1", "glass")?.IsAlcohol);
    }

    [Fact]
    public void AGuestTableOrderRingsItsTableWaiterFirstAndThenEveryAssignedWaiter()
    {
        // Waiter-app acceptance is enabled for every assigned waiter, and both staff members take
        // orders and are accepting.
        var settings = new OrderAcceptanceSettings(false,
            OrderAcceptanceRule.DefaultWaiterApp() with { Enabled = true, Who = OrderAcceptanceRule.WhoAll });
        var tableWaiter = new AcceptanceStaff { Sub = "w-table", App = "waiter", HasOrders = true, AcceptingNow = true };
        var other = tableWaiter with { Sub = "w-other" };
        var placed = DateTimeOffset.Parse("2026-12-14T19:00:00Z");
        var order = new AcceptanceOrder
        {
            Status = "placed", OrderType = "dine-in", QrCode = "T4", LocationId = "loc-1", PlacedAt = "2026-12-14T19:00:00Z",
            Waiter = new AcceptanceWaiter("w-table", "Ann", "table"), TableWaiter = tableWaiter,
        };

        // At 30 seconds the other waiter sees the order and may accept it but is not rung, because
        // the table waiter is still being waited for; the table waiter is rung for its own table.
        // By 60 seconds the other waiter is rung as an assigned waiter.
        var waiting = OrderAcceptanceRule.Decide(settings, other, order, placed.AddSeconds(30));
        Assert.Equal((true, false, true, OrderAcceptanceRule.ReasonWaitingTableWaiter), (waiting.Sees, waiting.Rings, waiting.CanAccept, waiting.Reason));
        var own = OrderAcceptanceRule.Decide(settings, tableWaiter, order, placed.AddSeconds(30));
        Assert.Equal((true, true, OrderAcceptanceRule.ReasonTableWaiter), (own.Sees, own.Rings, own.Reason));
        var later = OrderAcceptanceRule.Decide(settings, other, order, placed.AddSeconds(60));
        Assert.Equal((true, true, OrderAcceptanceRule.ReasonAssigned), (later.Sees, later.Rings, later.Reason));

        // The waiter's break and accepting flags are resolved per location, leaving the session's own as they are.
        var policy = new OrderAcceptancePolicy(other, OnBreakAt: loc => loc == "loc-2", AcceptingAt: loc => loc != "loc-3");
        Assert.Equal(OrderAcceptanceRule.ReasonOnBreak,
            OrderAcceptanceRule.Decide(settings, policy.MeAt("loc-2"), order with { LocationId = "loc-2" }, placed.AddSeconds(60)).Reason);
        Assert.Equal(OrderAcceptanceRule.ReasonNotAccepting,
            OrderAcceptanceRule.Decide(settings, policy.MeAt("loc-3"), order with { LocationId = "loc-3" }, placed.AddSeconds(60)).Reason);
        // At loc-1 neither resolver matches, so the waiter is not on break and is accepting. Me,
        // the staff the policy was built with, keeps OnBreak false throughout.
        Assert.Equal((false, true), (policy.MeAt("loc-1").OnBreak, policy.MeAt("loc-1").AcceptingNow));
        Assert.False(policy.Me.OnBreak);
    }

    [Fact]
    public void ABookingWithNoChosenLengthHoldsItsTableForTwoHours()
    {
        // The existing confirmed booking holds table t1 from 20:00 to 21:00.
        var later = new Reservation { Id = "r1", TableId = "t1", Start = "2026-12-14T20:00:00Z", DurationMinutes = 60, Status = ReservationStatus.Confirmed };
        // A new 19:00 booking with no length chosen runs to 21:00, so the table is taken at 20:00.
        Assert.True(HallLogic.TableOverlaps([later], "t1", null, "2026-12-14T19:00:00Z", 0));
    }

    [Fact]
    public void AnotherKitchensStationIsNotLiveHereSoTheFallbackTakesItsCategory()
    {
        // The bar station belongs to loc-2, and the fallback has no categories of its own.
        var grill = new KitchenStation("grill", "Grill", ["meat"], "loc-1");
        var farBar = new KitchenStation("bar-2", "Bar", ["drinks"], "loc-2");
        var fallback = new KitchenStation("any", "Pass", [], Fallback: true);
        KitchenStation[] stations = [grill, farBar, fallback];
        // Activity for loc-1 keeps the grill and the fallback, while the loc-2 bar drops out.
        var activity = KitchenStations.Activity(stations, [], "loc-1", new DateTime(2026, 12, 14, 12, 0, 0));
        Assert.Equal(["grill", "any"], activity.Active.Select(s => s.Id));
        // Meat is taken by the active grill, so the fallback prints only drinks, whose own station
        // is not active here.
        Assert.Equal(["drinks"], KitchenStations.PrintLines(fallback, stations, activity, new[] { "meat", "drinks" }, c => c));
    }
}
