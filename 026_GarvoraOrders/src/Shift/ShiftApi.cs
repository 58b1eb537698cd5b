using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Orders.Shift;

/// <summary>
/// The staff clock routes of the staff API: the caller's clocking policy, their shifts of a month, and one clock
/// event (in, out, break start or end). Refusals arrive as <see cref="StaffApiException"/>, which
/// <see cref="ShiftLogic.ParseClockError"/> reads.
/// </summary>
public sealed class ShiftApi(StaffApi api)
{
    /// <summary>GET /staff/clock-policy: <c>{clockGate, clockGateRadiusM?, locationId?}</c>.</summary>
    public async Task<ClockPolicy> ClockPolicyAsync(CancellationToken ct = default)
    {
        var o = await api.GetAsync("/staff/clock-policy", ct).ConfigureAwait(false);
        return new ClockPolicy(
            ShiftLogic.NonBlank(o["clockGate"]) ?? "",
            (o["clockGateRadiusM"] as JsonValue)?.TryGetValue<double>(out var r) == true ? r : null,
            ShiftLogic.NonBlank(o["locationId"]));
    }

    /// <summary>GET /staff/shifts?month=YYYY-MM: the caller's shifts of that month, <c>{shifts:[…]}</c>.</summary>
    public async Task<IReadOnlyList<StaffShift>> ListShiftsAsync(string month, CancellationToken ct = default)
    {
        var o = await api.GetAsync("/staff/shifts?month=" + Uri.EscapeDataString(month), ct).ConfigureAwait(false);
        return o["shifts"] is JsonArray a ? a.Select(ShiftLogic.ShiftFrom).OfType<StaffShift>().ToList() : [];
    }

    /// <summary>POST /staff/clock with <see cref="ClockBody"/>, the device position and the terminal proof when
    /// there are any.</summary>
    public async Task ClockAsync(ClockAction action, string date, ClockGeo? geo, TerminalProof? proof,
        bool confirmOpenChecks = false, CancellationToken ct = default)
    {
        var body = ClockBody(action, date, Guid.NewGuid().ToString("N"), confirmOpenChecks);
        if (geo is not null)
        {
            var g = new JsonObject { ["lat"] = geo.Lat, ["lon"] = geo.Lon };
            if (geo.Accuracy is { } acc) g["accuracy"] = acc;
            body["geo"] = g;
        }
        if (proof is not null)
        {
            var t = new JsonObject { ["id"] = proof.Id };
            if (proof.Code is not null) t["code"] = proof.Code;
            if (proof.Nonce is not null) t["nonce"] = proof.Nonce;
            body["terminal"] = t;
        }
        await api.PostAsync("/staff/clock", body, ct).ConfigureAwait(false);
    }

    /// <summary>The clock route's body: <c>{action, date, requestId}</c>, plus <c>confirmOpenChecks</c> when the
    /// caller confirmed clocking out over open checks. The request id makes a repeated send one event.</summary>
    public static JsonObject ClockBody(ClockAction action, string date, string requestId, bool confirmOpenChecks = false)
    {
        var body = new JsonObject { ["action"] = action.Wire(), ["date"] = date, ["requestId"] = requestId };
        if (confirmOpenChecks) body["confirmOpenChecks"] = true;
        return body;
    }
}
