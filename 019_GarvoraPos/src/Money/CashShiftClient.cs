/*
 * Runs cash-shift operations (listing, current shift, movements, X report, open and close) by
 * sending a JSON body through the injected `post` delegate to one path, with an "action" field
 * naming the operation, then decoding "shift", "shifts" or "report" from the answer. Write calls
 * throw when no shift comes back, while reads may return null or an empty list. Open and close
 * call the optional fiscal-day mirror only after the shift has decoded, and swallow any mirror
 * error except cancellation. The static body builders and `ParseShiftResponse` need no client
 * instance, so other code can build the same requests or read a stored answer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Pos.Money;

/// <summary>
/// Shift / movement / report / open-close client over `/cash-shift`.
/// </summary>
public sealed class CashShiftClient(MoneyPost post,
    Func<bool, string, CancellationToken, Task>? fiscalDayMirror = null)
{
    /// Optional fiscal-day mirror for shift open / close. Non-fatal: a mirror failure
    /// never breaks the shift round trip.
    private Func<bool, string, CancellationToken, Task>? fiscalDayMirror = fiscalDayMirror;

    /// <summary>
    /// Every request in this client goes to this single path; the body's "action" value selects the
    /// operation.
    /// </summary>
    public const string Path = "/cash-shift";

    /// <summary>
    /// A response without a "shifts" array gives an empty list rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<CashShiftRecord>> ListOpenShiftsAsync(string locationId, CancellationToken ct = default)
        => Shifts(await post(Path, new JsonObject { ["action"] = "open_shifts", ["locationId"] = locationId }, ct).ConfigureAwait(false));

    public async Task<CashShiftRecord?> GetCurrentShiftAsync(string locationId, CancellationToken ct = default)
    {
        var data = await post(Path, new JsonObject { ["action"] = "current", ["locationId"] = locationId }, ct).ConfigureAwait(false);
        // Unlike the write calls, a shift that does not decode is handed back as null instead of
        // thrown.
        return MoneyApi.Decode<CashShiftRecord>(data["shift"]);
    }

    /// <summary>The shift plus the raw record's optional nested close envelope through <see cref="CloseLostAnswer.AttemptOf"/>.</summary>
    public async Task<CurrentShiftRead?> GetCurrentShiftReadAsync(string locationId, CancellationToken ct = default)
    {
        // This sends the same request as `GetCurrentShiftAsync`, so the shift and its close
        // envelope are both read from one answer.
        var data = await post(Path, new JsonObject { ["action"] = "current", ["locationId"] = locationId }, ct).ConfigureAwait(false);
        var shift = MoneyApi.Decode<CashShiftRecord>(data["shift"]);
        // `AttemptOf` is reached only when a shift decoded; with no shift the whole read is null.
        return shift is null ? null : new CurrentShiftRead(shift, CloseLostAnswer.AttemptOf(data["shift"]));
    }

    public async Task<CashShiftRecord> AddMovementAsync(string locationId, string shiftId, CashMovementType type,
        double amount, string? reason = null, string? opId = null, CancellationToken ct = default,
        SupplierPayout? payout = null)
    {
        // The body comes from the public static builder, so anything else that calls
        // `MovementBody` produces exactly what is posted here.
        var body = MovementBody(locationId, shiftId, type, amount, reason, opId, payout);
        var data = await post(Path, body, ct).ConfigureAwait(false);
        return MoneyApi.Decode<CashShiftRecord>(data["shift"])
               ?? throw new InvalidOperationException("no shift in /cash-shift movement response");
    }

    /// Builds the movement request body; the payout is written only when given.
    public static JsonObject MovementBody(string locationId, string shiftId, CashMovementType type,
        double amount, string? reason = null, string? opId = null, SupplierPayout? payout = null)
    {
        var body = new JsonObject
        {
            ["action"] = "movement",
            ["locationId"] = locationId,
            ["shiftId"] = shiftId,
            ["type"] = CashMovementTypes.Wire(type),
            ["amount"] = amount,
        };
        // Blank or whitespace-only reason and opId values are left out of the body rather than
        // sent as empty strings.
        if (!string.IsNullOrWhiteSpace(reason)) body["reason"] = reason;
        if (!string.IsNullOrWhiteSpace(opId)) body["opId"] = opId;
        // When a payout is given, it adds its own fields to this same body object.
        payout?.WriteTo(body);
        return body;
    }

    /// X report of the open shift.
    public async Task<ShiftWithReport> GetXReportAsync(string locationId, CancellationToken ct = default)
    {
        var data = await post(Path, new JsonObject { ["action"] = "x_report", ["locationId"] = locationId }, ct).ConfigureAwait(false);
        var shift = MoneyApi.Decode<CashShiftRecord>(data["shift"])
                    ?? throw new InvalidOperationException("no shift in /cash-shift x_report response");
        var report = MoneyApi.Decode<CashReport>(data["report"])
                     ?? throw new InvalidOperationException("no report in /cash-shift x_report response");
        return new ShiftWithReport(shift, report, false);
    }

    public async Task<IReadOnlyList<CashShiftRecord>> ListShiftsAsync(string locationId, int limit = 0, string? from = null, string? to = null, CancellationToken ct = default, string? cashierSub = null)
    {
        var body = ListBody(locationId, limit, from, to, cashierSub);
        return Shifts(await post(Path, body, ct).ConfigureAwait(false));
    }

    /// Builds the list request body; optional filters are written only when set.
    public static JsonObject ListBody(string locationId, int limit, string? from, string? to, string? cashierSub)
    {
        var body = new JsonObject { ["action"] = "list", ["locationId"] = locationId };
        // A limit of 0 or below is not written, so the default call sends no limit field at all.
        if (limit > 0) body["limit"] = limit;
        if (!string.IsNullOrWhiteSpace(from)) body["from"] = from;
        if (!string.IsNullOrWhiteSpace(to)) body["to"] = to;
        if (!string.IsNullOrWhiteSpace(cashierSub)) body["cashierSub"] = cashierSub;
        return body;
    }

    /// Opening count omitted when the count is empty.
    public async Task<CashShiftRecord> OpenShiftAsync(string locationId, double openingFloat, string? note = null, string cashierLabel = "", CancellationToken ct = default, CashCount? count = null)
    {
        // If the answer has no shift, the exception below is thrown before the mirror runs, so a
        // failed open never opens the fiscal day.
        var data = await post(Path, OpenBody(locationId, openingFloat, note, count), ct).ConfigureAwait(false);
        var shift = MoneyApi.Decode<CashShiftRecord>(data["shift"])
                    ?? throw new InvalidOperationException("no shift in /cash-shift open response");
        // Mirror errors are swallowed, so the opened shift is still returned; cancellation still
        // propagates, and the caller can then see a cancellation even though the server already
        // opened the shift.
        await MirrorOpenDayAsync(cashierLabel, ct).ConfigureAwait(false);
        return shift;
    }

    /// Builds the open request body.
    public static JsonObject OpenBody(string locationId, double openingFloat, string? note, CashCount? count = null)
    {
        var body = new JsonObject { ["action"] = "open", ["locationId"] = locationId, ["openingFloat"] = openingFloat };
        if (!string.IsNullOrWhiteSpace(note)) body["note"] = note;
        // `ToJson` is called only when `IsEmpty` says there is a count, and the null-forgiving `!`
        // relies on that check.
        if (!CashCounting.IsEmpty(count)) body["openingCount"] = count!.ToJson();
        return body;
    }

    /// Close extras are written into the request body when given.
    public async Task<CashShiftRecord> CloseShiftAsync(string locationId, string shiftId, double countedCash, string? note = null, string cashierLabel = "", CancellationToken ct = default, CloseExtras? close = null)
    {
        var data = await post(Path, CloseBody(locationId, shiftId, countedCash, note, close), ct).ConfigureAwait(false);
        var shift = MoneyApi.Decode<CashShiftRecord>(data["shift"])
                    ?? throw new InvalidOperationException("no shift in /cash-shift close response");
        // The close answers the shift's Z report beside it, kept as ParseShiftResponse keeps it.
        if (shift.Report is null && MoneyApi.Decode<CashReport>(data["report"]) is { } report) shift = shift with { Report = report };
        // The mirror runs only after the shift decoded and any top-level report has been merged
        // into it.
        await MirrorCloseDayAsync(cashierLabel, ct).ConfigureAwait(false);
        return shift;
    }

    /// Builds the close request body.
    public static JsonObject CloseBody(string locationId, string shiftId, double countedCash, string? note,
        CloseExtras? close = null)
    {
        // `countedCash` is always sent, even when it is 0; only note and the close extras are
        // optional.
        var body = new JsonObject { ["action"] = "close", ["locationId"] = locationId, ["shiftId"] = shiftId, ["countedCash"] = countedCash };
        if (!string.IsNullOrWhiteSpace(note)) body["note"] = note;
        close?.WriteTo(body);
        return body;
    }

    /// Decode an open/close response body into the stamped shift (+ nested report); null on bad JSON / missing shift.
    public static CashShiftRecord? ParseShiftResponse(string? body)
    {
        // A null body returns null without any parse attempt.
        if (body is null) return null;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, also gives
            // null.
            if (JsonNode.Parse(body) is not JsonObject data) return null;
            var shift = MoneyApi.Decode<CashShiftRecord>(data["shift"]);
            if (shift is null) return null;
            // The shift object can carry its own nested `report`; the top-level one (close responses) is the
            // fallback.
            var report = MoneyApi.Decode<CashReport>(data["report"]);
            // A report nested in the shift wins. If the shift has none and the top level has one,
            // a copy carrying the top-level report is returned. If neither has one, the shift is
            // returned unchanged.
            return shift.Report is not null || report is null ? shift : shift with { Report = report };
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON syntax errors become null; any other exception from decoding propagates to
            // the caller.
            return null;
        }
    }

    /// Fires the open-day mirror iff wired.
    public Task MirrorOpenDayAsync(string cashierLabel, CancellationToken ct = default) => MirrorAsync(true, cashierLabel, ct);
    /// Fires the close-day mirror iff wired.
    public Task MirrorCloseDayAsync(string cashierLabel, CancellationToken ct = default) => MirrorAsync(false, cashierLabel, ct);

    private async Task MirrorAsync(bool open, string cashierLabel, CancellationToken ct)
    {
        // With no mirror wired, both mirror calls finish at once and do nothing.
        if (fiscalDayMirror is null) return;
        try
        {
            // Cancellation is rethrown so the caller's token is respected; every other exception
            // from the mirror is dropped.
            await fiscalDayMirror(open, cashierLabel, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { /* best-effort only */ }
    }

    /// <summary>
    /// A "shifts" value that is missing, not an array, or deserializes to null gives an empty list.
    /// </summary>
    private static IReadOnlyList<CashShiftRecord> Shifts(JsonObject data)
        => data["shifts"] is JsonArray arr ? arr.Deserialize<List<CashShiftRecord>>(GarvoraJson.Options) ?? []
           : [];
}
