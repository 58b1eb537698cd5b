using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Courier.Core;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Routing;

namespace Garvora.Tests.Courier;

/// <summary>The rules the courier's jobs rest on: the canon verdicts that confirm a write, the
/// lifecycle resolution of a command, the holder's card line, and the optimized stop order.</summary>
public sealed class CourierRulesTests
{
    private static OrderFile Canon(string status, string? sub, string? deliveredAt = null) => new()
    {
        Status = status,
        Courier = sub is null ? null : new CourierAssignment { Sub = sub, TakenAt = "2026-12-14T10:00:00.000Z", DeliveredAt = deliveredAt },
    };

    [Fact]
    public void ACanonReadConfirmsTheCouriersOwnWriteAndIsSupersededByAnotherHolder()
    {
        Assert.Equal(CanonVerdict.Confirmed, CourierCanon.TakeVerdict(Canon("delivering", "me"), "me"));
        Assert.Equal(CanonVerdict.Pending, CourierCanon.TakeVerdict(Canon("ready", null), "me"));
        Assert.Equal(CanonVerdict.Superseded, CourierCanon.TakeVerdict(Canon("delivering", "other"), "me"));
        Assert.Equal(CanonVerdict.Superseded, CourierCanon.DeliveredVerdict(Canon("delivered", "me"), "me", "2026-12-14T09:00:00.000Z"));
        Assert.Equal(CanonVerdict.Confirmed, CourierCanon.DeliveredVerdict(Canon("delivered", "me"), "me", "2026-12-14T10:00:00.000Z"));
    }

    [Fact]
    public void ALifecycleCommandResolvesFromTheCanonBlockOrIsRefusedWithItsCode()
    {
        var cmd = new CourierLifecycle.Command(CourierLifecycle.TypeCustomerUnavailable, "cmd-0000001", "me", "t1");
        JsonObject Order(string status, string sub, JsonObject? block = null) => new()
        {
            ["status"] = status,
            ["courier"] = new JsonObject { ["sub"] = sub, ["takenAt"] = "t1", ["pickedUpAt"] = "t2" },
            ["courierLifecycle"] = block?.DeepClone(),
        };
        var opened = new JsonObject
        {
            ["holderSub"] = "me", ["takenAt"] = "t1", ["phase"] = "unavailable",
            ["attempts"] = new JsonArray(new JsonObject { ["id"] = "cmd-0000001", ["reason"] = "no_answer" }),
        };

        Assert.IsType<CourierLifecycle.Resolution.Confirmed>(CourierLifecycle.Resolve(cmd, CourierLifecycle.FromJson(Order("delivering", "me", opened))));
        Assert.IsType<CourierLifecycle.Resolution.Pending>(CourierLifecycle.Resolve(cmd, CourierLifecycle.FromJson(Order("delivering", "me"))));
        Assert.Equal("stale_assignment", Assert.IsType<CourierLifecycle.Resolution.Rejected>(
            CourierLifecycle.Resolve(cmd, CourierLifecycle.FromJson(Order("delivering", "other")))).Code);
        Assert.Equal("order_closed", Assert.IsType<CourierLifecycle.Resolution.Rejected>(
            CourierLifecycle.Resolve(cmd, CourierLifecycle.FromJson(Order("delivered", "me")))).Code);
        Assert.Equal("attempt_open", Assert.IsType<CourierLifecycle.Resolution.Rejected>(
            CourierLifecycle.Resolve(cmd with { Id = "cmd-0000002" }, CourierLifecycle.FromJson(Order("delivering", "me", opened)))).Code);
    }

    [Fact]
    public void TheCardLineNamesTheCustomerWaitAndTheReturn()
    {
        var waiting = new CourierLifecycle.HolderView(CourierLifecycle.HolderMode.Unavailable, "2026-12-14T10:05:00.000Z");
        Assert.Equal(CourierLifecycleLine.WaitUntil, OrdersProjection.LifecycleLineOf(waiting));
        Assert.Equal(CourierLifecycleLine.WaitOver, OrdersProjection.LifecycleLineOf(waiting with { Overdue = true }));
        var returning = new CourierLifecycle.HolderView(CourierLifecycle.HolderMode.Returning);
        Assert.Equal(CourierLifecycleLine.Returning, OrdersProjection.LifecycleLineOf(returning));
        Assert.Equal(CourierLifecycleLine.ReturningCancelled, OrdersProjection.LifecycleLineOf(returning with { Cancelled = true }));
        Assert.Equal(CourierLifecycleLine.None, OrdersProjection.LifecycleLineOf(new(CourierLifecycle.HolderMode.InTransit)));
    }
}
