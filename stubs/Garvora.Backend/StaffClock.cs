// Stand-in for the staff backend's one staff clock, which can't be had here: each owner's shifts, opened and
// closed by clock events (in, out, break-start, break-end) that refuse what the employee's state does not allow.
// Both clock routes use it, the caller clocking itself (POST /staff/clock, OrdersEndpoints.cs) and the till
// clocking a named employee (POST /admin/staff/shifts/clock, PosServiceEndpoints.cs), so a shift clocked on one
// is the same shift on the other; an employee declares the cash tips of a shift they worked, or the owner's session
// (the venue's till, for the cashier its PIN switched in) does for them (ShiftEndpoints.cs).
// State is kept in memory.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public sealed class StaffClock
{
    private readonly List<(string Owner, JsonObject Shift)> _shifts = [];
    private readonly HashSet<string> _requests = new(StringComparer.Ordinal);

    /// <summary><c>{shifts:[…]}</c>: the owner's shifts dated in <paramref name="month"/> (YYYY-MM), only
    /// <paramref name="sub"/>'s when one is given.</summary>
    public JsonObject Shifts(string owner, string month, string? sub = null)
    {
        lock (_shifts)
            return new JsonObject
            {
                ["shifts"] = new JsonArray(_shifts.Where(s => s.Owner == owner && (sub is null || (string?)s.Shift["employeeSub"] == sub)
                    && ((string)s.Shift["date"]!).StartsWith(month + "-", StringComparison.Ordinal)).Select(s => s.Shift.DeepClone()).ToArray()),
            };
    }

    /// <summary>One clock event <c>{action, date, requestId}</c> of the owner's employee <paramref name="sub"/>: answers
    /// <c>{shift, employee:{sub}}</c> with the shift as it then stands, or refuses it (409 with the shift).</summary>
    public IResult Clock(string owner, string sub, JsonObject body)
    {
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        lock (_shifts)
        {
            var open = _shifts.LastOrDefault(s => s.Owner == owner && (string?)s.Shift["employeeSub"] == sub && s.Shift["actualEnd"] is null).Shift;
            IResult Answer() => Results.Json(new JsonObject { ["shift"] = open?.DeepClone(), ["employee"] = new JsonObject { ["sub"] = sub } });
            // A repeated request id is one event: the shift as it stands is answered again.
            if ((string?)body["requestId"] is { } rid && !_requests.Add(owner + "/" + rid)) return Answer();
            var openBreak = (open?["breaks"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(b => b["end"] is null);
            IResult Refuse(string code) => Results.Json(new JsonObject { ["error"] = code, ["shift"] = open?.DeepClone() }, statusCode: 409);
            switch ((string?)body["action"])
            {
                case "in" when open is not null: return Refuse("already_clocked_in");
                case "in":
                    open = new JsonObject
                    {
                        ["id"] = "sh-" + (_shifts.Count + 1), ["employeeSub"] = sub, ["date"] = (string?)body["date"] ?? now[..10],
                        ["actualStart"] = now, ["breaks"] = new JsonArray(),
                    };
                    _shifts.Add((owner, open));
                    break;
                case "out" or "break-start" or "break-end" when open is null: return Refuse("not_clocked_in");
                case "out":
                    if (openBreak is not null) openBreak["end"] = now;
                    open!["actualEnd"] = now;
                    break;
                case "break-start" when openBreak is not null: return Refuse("already_on_break");
                case "break-start": ((JsonArray)open!["breaks"]!).Add(new JsonObject { ["start"] = now }); break;
                case "break-end" when openBreak is null: return Refuse("not_on_break");
                case "break-end": openBreak["end"] = now; break;
                default: return Results.Json(new JsonObject { ["error"] = "invalid_action" }, statusCode: 400);
            }
            return Answer();
        }
    }

    /// <summary>The cash tips <paramref name="sub"/> declares on their shift <paramref name="id"/>, or the owner on any of
    /// their staff's: answers <c>{shift}</c> with <c>declaredTips.cashMinor</c> set; another's shift is refused (403), one
    /// never clocked in too (409).</summary>
    public IResult DeclareTips(string owner, string sub, string id, long cashMinor)
    {
        lock (_shifts)
        {
            var shift = _shifts.FirstOrDefault(s => s.Owner == owner && (string?)s.Shift["id"] == id).Shift;
            if (shift is null) return Results.Json(new JsonObject { ["error"] = "shift_not_found" }, statusCode: 404);
            if ((string?)shift["employeeSub"] != sub && sub != owner) return Results.Json(new JsonObject { ["error"] = "forbidden" }, statusCode: 403);
            if (shift["actualStart"] is null) return Results.Json(new JsonObject { ["error"] = "shift_not_worked" }, statusCode: 409);
            shift["declaredTips"] = new JsonObject { ["cashMinor"] = cashMinor };
            return Results.Json(new JsonObject { ["shift"] = shift.DeepClone() });
        }
    }

    /// <summary>Whether <paramref name="sub"/> has a shift open now.</summary>
    public bool OnShift(string owner, string sub)
    {
        lock (_shifts)
            return _shifts.Any(s => s.Owner == owner && (string?)s.Shift["employeeSub"] == sub && s.Shift["actualEnd"] is null);
    }
}
