/*
 * Tests StorePauseCodec's request building and DeliveryZoneToggle's planning as pure functions
 * over fixed times and hand-built profiles. PlanFor answers with a Plan case: Write with a patch,
 * Ambiguous, or AlreadySet. Each case is checked here by its type.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Delivery;
using Garvora.Business.Orders;

namespace Garvora.Tests.Business;

/// <summary>The rules under the store pause and delivery-zone jobs.</summary>
public sealed class OrdersRulesTests
{
    [Fact]
    public void A_pause_until_close_becomes_one_minute_in_the_last_minute_of_the_day_and_minutes_are_clamped()
    {
        var none = new HashSet<PauseChannel>();
        var lateEvening = new DateTimeOffset(2030, 5, 1, 23, 58, 30, TimeSpan.Zero);
        // At 23:58:30 UTC, an end-of-day pause becomes a plain one-minute pause with no until
        // time.
        var eod = StorePauseCodec.RequestFor("loc-1", PauseMode.Closed, new PauseTerm.EndOfDayTerm(), none, 0, null, lateEvening, TimeZoneInfo.Utc);
        Assert.Equal(1, eod.Minutes);
        Assert.Null(eod.UntilIso);

        var noon = StorePauseCodec.RequestFor("loc-1", PauseMode.Closed, new PauseTerm.EndOfDayTerm(), none, 0, null,
            lateEvening.AddHours(-12), TimeZoneInfo.Utc);
        // Twelve hours earlier, the pause runs until 23:59 of the same day.
        Assert.StartsWith("2030-05-01T23:59", noon.UntilIso);

        var busy = StorePauseCodec.RequestFor("loc-1", PauseMode.Busy, new PauseTerm.CustomTerm(5000), none, 500, "  ", lateEvening);
        // A request for 5000 minutes is clamped to 1440, a full day, and 500 extra prep minutes
        // are clamped to 240.
        Assert.Equal(1440, busy.Minutes);
        Assert.Equal(240, busy.ExtraPrepMinutes);
        // A blank reason becomes null, and with no channels chosen the body's scope is all.
        Assert.Null(busy.Reason);
        Assert.Equal("all", StorePauseCodec.Body(busy)["scope"]!.GetValue<string>());
    }

    [Fact]
    public void A_zone_is_never_switched_when_it_cannot_be_told_apart_or_is_already_so()
    {
        static JsonObject Profile(params JsonObject[] zones) => new()
        {
            ["settings"] = new JsonObject { ["deliveryConfig"] = new JsonObject { ["delivery"] = new JsonObject { ["zones"] = new JsonArray(zones) } } },
        };
        static JsonObject Zone(string id, bool disabled = false) => new()
        {
            ["id"] = id, ["name"] = "Centre", ["polygon"] = new JsonArray(), ["disabled"] = disabled,
        };

        var twins = Profile(Zone("z1"), Zone("z1"));
        var view = DeliveryConfigCodec.ZonesOf((JsonObject)twins["settings"]!["deliveryConfig"]!["delivery"]!)[0];
        // Two zones sharing id z1 can't be told apart, so the plan is Ambiguous.
        Assert.IsType<DeliveryZoneToggle.Plan.Ambiguous>(DeliveryZoneToggle.PlanFor(twins, view, enabled: false));

        var off = Profile(Zone("z1", disabled: true));
        var offView = DeliveryConfigCodec.ZonesOf((JsonObject)off["settings"]!["deliveryConfig"]!["delivery"]!)[0];
        Assert.IsType<DeliveryZoneToggle.Plan.AlreadySet>(DeliveryZoneToggle.PlanFor(off, offView, enabled: false));
        var on = Assert.IsType<DeliveryZoneToggle.Plan.Write>(DeliveryZoneToggle.PlanFor(off, offView, enabled: true));
        // Turning a zone back on removes its disabled key rather than writing false.
        Assert.False(on.Patch["settings"]!["deliveryConfig"]!["delivery"]!["zones"]![0]!.AsObject().ContainsKey("disabled"));
    }
}
