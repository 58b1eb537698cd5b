using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Shift;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.TimeClock;

/// <summary>
/// The result of one clock action: the shift the server returned, or the error it refused with.
/// </summary>
public sealed record ClockOutcome(StaffShift? Shift, ClockError? Error, string? Employee = null)
{
    /// <summary>
    /// Ok can be true with a null Shift when the returned shift node is unreadable.
    /// </summary>
    public bool Ok => Error is null;
}

/// <summary>
/// The server calls of the staff clock: the shifts of the months a day needs, and the clock action itself.
///
/// Failures surface as <see cref="StaffApiException"/> from the loads, and as a <see cref="ClockOutcome"/>
/// error from the clock action.
/// </summary>
public sealed class PosTimeClockClient
{
    private MoneyPost _post;
    private Func<string, CancellationToken, Task<JsonObject>> _get;
    private readonly Func<long, CancellationToken, Task> _delay;
    private readonly Func<string> _requestId;

    public PosTimeClockClient(MoneyPost post,
        Func<string, CancellationToken, Task<JsonObject>> get,
        Func<long, CancellationToken, Task>? delay = null,
        Func<string>? requestId = null)
    {
        _post = post;
        _get = get;
        // The default pause honours cancellation, which then throws out of ClockAsync instead of
        // returning an outcome.
        _delay = delay
            ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
        _requestId = requestId ?? (() => Guid.NewGuid().ToString());
    }

    public const string ClockPath = "/admin/staff/shifts/clock";

    /// <summary>
    /// The shifts of every month <see cref="ShiftLogic.ClockMonths"/> names for the day.
    /// </summary>
    public async Task<IReadOnlyList<StaffShift>> ShiftsAsync(string today, CancellationToken ct = default)
    {
        IReadOnlyList<string> months = ShiftLogic.ClockMonths(today);
        // Fail fast on the first month: a refusal there belongs to the caller.
        var all = new List<StaffShift>(await MonthAsync(months[0], ct).ConfigureAwait(false));
        foreach (string month in months.Skip(1))
        {
            // A refusal on a later month doesn't stop the roster.
            try { all.AddRange(await MonthAsync(month, ct).ConfigureAwait(false)); }
            catch (StaffApiException) { }
        }
        return all;
    }

    private async Task<IReadOnlyList<StaffShift>> MonthAsync(string month, CancellationToken ct)
    {
        JsonObject data = await _get(
            "/admin/staff/shifts?month=" + Uri.EscapeDataString(month),
            ct).ConfigureAwait(false);
        // A response without a "shifts" array counts as an empty month.
        return data["shifts"] is JsonArray arr
            ? arr.Select(PosTimeClock.ShiftOf).OfType<StaffShift>().ToList()
            : new List<StaffShift>();
    }

    /// <summary>
    /// One clock action, retried twice with a growing pause when the server says the failure is retryable.
    ///
    /// Any other refusal is returned as the error of a <see cref="ClockOutcome"/>.
    /// </summary>
    public async Task<ClockOutcome> ClockAsync(ClockAction action, string date,
        string? employeeSub = null, string? pin = null, bool confirmOpenChecks = false, CancellationToken ct = default)
    {
        // A refusal here returns before any post, with status 0 and "design_mode".
        if (PosWriteGate.Current.Refuses(PosWritePoint.Staff, nameof(ClockAsync)))
            return new ClockOutcome(null, new ClockError.Unknown(0, "design_mode"));
        // The request id is drawn once, before the loop, so every attempt posts the same body and
        // id.
        JsonObject body = PosTimeClock.ClockBody(action, date, _requestId(), employeeSub, pin, confirmOpenChecks);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                JsonObject d = await _post(ClockPath, body, ct).ConfigureAwait(false);
                // A missing employee object or a non-string name leaves the name null.
                string? who = (d["employee"] as JsonObject)?["name"] is JsonValue v
                    && v.TryGetValue<string>(out var s) ? s : null;
                return new ClockOutcome(PosTimeClock.ShiftOf(d["shift"]), null, who);
            }
            catch (StaffApiException e) when (attempt < 2 && ShiftLogic.IsRetryable(e.Status))
            {
                // The pauses are 400 ms, then 800 ms. A third retryable failure fails the filter
                // and is returned as an error, so there are at most three posts.
                await _delay(400L * (attempt + 1), ct).ConfigureAwait(false);
                continue;
            }
            catch (StaffApiException e)
            {
                return new ClockOutcome(null, ShiftLogic.ParseClockError(e.Status, e.Body));
            }
        }
    }
}
