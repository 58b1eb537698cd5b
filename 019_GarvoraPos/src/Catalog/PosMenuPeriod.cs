using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.Catalog;

/// <summary>What the TSD's owner gets back from a menu-period find.
///
///   A day gate is the manager's call, so his PIN carries it past the
///   closed door. That is
///   the same three-outcome shape the terminal limit uses: <c>PinRequired</c>
///   opens the keypad, <c>PinRejected</c> redraws it as a retry,
///   <c>Forbidden</c> settles it as a refusal. <c>Failed</c> is Melrozo
///   being unreachable, which the seating surface treats like any
///   other reload failure.</summary>
public abstract record MenuPeriodOutcome
{
    /// <summary>
    /// Carries the parsed choices and the active override so the host can draw the period form.
    /// </summary>
    public sealed record Form(MenuPeriodForm Data) : MenuPeriodOutcome;

    /// <summary>
    /// Active is null when no override stands or the one returned has lapsed, which reads as "back
    /// on the regular schedule".
    /// </summary>
    public sealed record Saved(MenuPeriodOverride? Active) : MenuPeriodOutcome;

    public sealed record PinRequired : MenuPeriodOutcome;
    public sealed record PinRejected : MenuPeriodOutcome;
    public sealed record PinNoRight : MenuPeriodOutcome;
    public sealed record Forbidden : MenuPeriodOutcome;

    /// <summary>The window lapsed before this arm committed; the host
    /// re-fetches the form so the switch acts on what the site holds
    /// now (answer 670). A normal answer, not a failure.</summary>
    public sealed record Stale : MenuPeriodOutcome;
    public sealed record Failed : MenuPeriodOutcome;

    /// <summary>
    /// Forbidden is left out on purpose: it settles as a refusal instead of reopening the keypad.
    /// </summary>
    public bool NeedsPin =>
        this is PinRequired or PinRejected or PinNoRight;
}

/// <summary>Reading Melrozo's answer. The badge is the one Melrozo
/// already gave <c>pointHall.ts</c>, so the Back Office and the TSD
/// produce the same wording from the same record, and
/// <c>ReadOverride</c> drops any record that has lapsed.</summary>
public static class PosMenuPeriod
{
    public static MenuPeriodOutcome ParseForm(JsonObject root)
    {
        // A body without a choices array is unreadable as a form, so it counts as a failure rather
        // than an empty list.
        if (root["choices"] is not JsonArray choices)
        {
            return new MenuPeriodOutcome.Failed();
        }

        var made = new List<MenuPeriodChoice>();
        foreach (var n in choices)
        {
            // Malformed entries are skipped one by one, so one bad choice does not cost the
            // manager the rest of the form.
            if (n is not JsonObject v)
            {
                continue;
            }
            var sourceId = Str(v["sourceId"]);
            var at = Str(v["at"]);
            var weekday = Str(v["weekday"]);
            // These three are echoed back verbatim by PickAsync, so a choice missing any of them
            // could never be sent.
            if (sourceId is null || at is null || weekday is null)
            {
                continue;
            }
            // A missing or non-integer minutesAhead reads as 0 instead of dropping the choice.
            var ahead = v["minutesAhead"] is JsonValue av
                && av.TryGetValue<int>(out var n2) ? n2 : 0;
            made.Add(new MenuPeriodChoice(
                sourceId, Str(v["label"]) ?? "", at, weekday, ahead));
        }
        return new MenuPeriodOutcome.Form(new MenuPeriodForm(
            made, PointSchedule.ReadOverride(root["active"])));
    }

    public static MenuPeriodOutcome ParseSaved(JsonObject root) =>
        new MenuPeriodOutcome.Saved(PointSchedule.ReadOverride(root["active"]));

    /// <summary>Melrozo's refusal codes, the same five
    /// <c>pointHallSettings.ts</c> maps. An unknown code is a Failed.</summary>
    public static MenuPeriodOutcome RefusalOf(string error) => error switch
    {
        "pin_required" => new MenuPeriodOutcome.PinRequired(),
        "pin_rejected" => new MenuPeriodOutcome.PinRejected(),
        "pin_no_right" => new MenuPeriodOutcome.PinNoRight(),
        "forbidden" => new MenuPeriodOutcome.Forbidden(),
        "stale" => new MenuPeriodOutcome.Stale(),
        _ => new MenuPeriodOutcome.Failed(),
    };

    /// <summary>A discount in words: 15 says "15", 12.5 says "12.5",
    /// whole or part, never a fixed decimal.</summary>
    public static string PercentLabel(double p) =>
        p.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The override's end as HH:mm in the running site's clock.
    /// A window here is today only, so the clock is the whole answer;
    /// <c>Until</c> is an instant, and the badge reads it in the
    /// location's timezone the way the Back Office does. Empty when the
    /// instant does not parse, so the badge falls back to the bare label.</summary>
    public static string UntilLabel(MenuPeriodOverride o, string? timezone)
    {
        // AssumeUniversal reads an instant with no offset as UTC; AdjustToUniversal keeps the
        // result in UTC before the timezone shift.
        if (!DateTimeOffset.TryParse(
            o.Until,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var at))
        {
            return "";
        }
        // A null timezone falls back to UTC. Minutes is minutes since local midnight, so 605 gives
        // "10:05".
        var now = PointSchedule.LocalNowAt(timezone ?? "UTC", at.ToUnixTimeMilliseconds());
        return $"{now.Minutes / 60:00}:{now.Minutes % 60:00}";
    }

    /// <summary>
    /// Only a JSON string counts; a number or boolean in a text field yields null.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

/// <summary>The pickup TSD's two menu-period calls. They leave the
/// device through <see cref="MoneyPost"/>, the same signed, canonical,
/// bounded path the limit uses, which is why the command answers ride
/// across. A thrown <see cref="StaffApiException"/> is Melrozo's own
/// refusal and becomes an outcome; anything else is the network and
/// propagates so the offline queue catches it.</summary>
public sealed class PosMenuPeriodClient
{
    private readonly MoneyPost post;

    public PosMenuPeriodClient(MoneyPost post) { this.post = post; }

    private const string Path = "/admin/tsd/catalog/menu-period";

    public Task<MenuPeriodOutcome> PreviewAsync(
        string ownerId, string locationId,
        string locale, string? ticket,
        CancellationToken ct = default)
    {
        // Every call carries the same identity fields, and the ticket is added only when present.
        var body = Base(ownerId, locationId, locale, ticket);
        body["preview"] = true;
        return CallAsync(body, PosMenuPeriod.ParseForm, ct);
    }

    public Task<MenuPeriodOutcome> PickAsync(
        string ownerId, string locationId,
        string locale, MenuPeriodChoice choice,
        string? ticket, string? byName, CancellationToken ct = default)
    {
        var body = Base(ownerId, locationId, locale, ticket);
        body["choice"] = new JsonObject
        {
            ["sourceId"] = choice.SourceId,
            ["at"] = choice.At,
            ["weekday"] = choice.Weekday,
        };
        // A blank name is left out rather than sent as an empty string.
        if (!string.IsNullOrWhiteSpace(byName))
        {
            body["byName"] = byName;
        }
        return CallAsync(body, PosMenuPeriod.ParseSaved, ct);
    }

    public Task<MenuPeriodOutcome> RevertAsync(
        string ownerId, string locationId,
        string locale, string? ticket,
        CancellationToken ct = default)
    {
        var body = Base(ownerId, locationId, locale, ticket);
        body["revert"] = true;
        return CallAsync(body, PosMenuPeriod.ParseSaved, ct);
    }

    private static JsonObject Base(
        string ownerId, string locationId,
        string locale, string? ticket)
    {
        var body = new JsonObject
        {
            ["userId"] = ownerId,
            ["locationId"] = locationId,
            ["locale"] = locale,
        };
        if (!string.IsNullOrWhiteSpace(ticket))
        {
            body["operatorTicket"] = ticket;
        }
        return body;
    }

    /// <summary>
    /// Only StaffApiException is caught. Network and parse exceptions propagate so the offline
    /// queue sees them.
    /// </summary>
    private async Task<MenuPeriodOutcome> CallAsync(
        JsonObject body, Func<JsonObject, MenuPeriodOutcome> parse,
        CancellationToken ct)
    {
        try
        {
            return parse(await post(Path, body, ct).ConfigureAwait(false));
        }
        catch (StaffApiException e)
        {
            return PosMenuPeriod.RefusalOf(e.ErrorCode);
        }
    }
}
