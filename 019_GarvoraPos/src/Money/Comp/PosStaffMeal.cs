using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;
using Garvora.Pos.Money.Staff;

namespace Garvora.Pos.Money.Comp;

/// <summary>
///     One-time 100% comp staff/guest meal. Pure (no store/UI);
///     uses the canonical-order message shape and the existing
///     manager comp-approval dialog.
/// </summary>
public static class PosStaffMeal
{
    public const string CommandId = "staffMealOrder";
    public const string SettingsKey = "staffMeal";
    public const int NoteMax = 200;

    /// <summary>The fixed audit reasonCode per kind.</summary>
    public static string ReasonCode(string kind)
    {
        // Any kind other than "guest", including null, maps to the staff code.
        return kind == "guest" ? "comp.owner" : "staff_meal";
    }

    /// <summary>
    ///     <c>settings.staffMeal</c> policy from the tenant profile
    ///     <c>_map.settings</c> off the bridge wire shape.
    /// </summary>
    public static StaffMealPolicy Normalize(JsonNode? raw)
    {
        // A missing or non-object node gives the zero policy; Breaches treats a zero count or
        // amount as no limit.
        if (raw is not JsonObject o)
            return new StaffMealPolicy(0, 0d);
        return new StaffMealPolicy(
            (int)Math.Floor(Num(o["perDayCount"])),
            Math.Round(Num(o["perDayAmount"]) * 100d, MidpointRounding.AwayFromZero) / 100d);
    }

    /// <summary>Extract the policy from the tenant profile document.</summary>
    public static StaffMealPolicy FromProfile(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new StaffMealPolicy(0, 0d);
        // Malformed profile JSON yields the zero policy instead of throwing.
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            return new StaffMealPolicy(0, 0d);
        }

        // A missing settings or staffMeal key reaches Normalize as null, giving the zero policy.
        return Normalize(node?["settings"]?[SettingsKey]);
    }

    /// <summary>Normalize free manager-form text (both fields).</summary>
    public static StaffMealPolicy ParseNorm(string count, string amount)
    {
        // The comma becomes a dot, so "12,5" reads as 12.5, but "1,234.5" fails to parse and
        // becomes 0.
        var c = Positive(count);
        var a = Positive(amount);
        return new StaffMealPolicy(
            c > 0 ? (int)Math.Min(Math.Floor(c), 99) : 0,
            a > 0 ? Math.Round(a * 100, MidpointRounding.AwayFromZero) / 100d : 0);
    }

    /// <summary>The manager-posted tenant-tier patch shape.</summary>
    public static JsonObject NormPatch(StaffMealPolicy p)
    {
        return new JsonObject
        {
            ["settings"] = new JsonObject
            {
                [SettingsKey] = new JsonObject
                {
                    ["perDayCount"] = Math.Max(0, p.PerDayCount),
                    ["perDayAmount"] = Math.Max(0, p.PerDayAmount)
                }
            }
        };
    }

    /// <summary>
    ///     Normalize the order's <c>staffMeal</c> (bridge canonical shape
    ///     or a fresh create-message echo). Invalid → <c>null</c> (cleared /
    ///     non-meal); unknown <c>kind</c> → <c>null</c> (fail-closed).
    /// </summary>
    public static StaffMealRecord? Parse(JsonElement? raw)
    {
        // Anything but a JSON object, including an absent element, means no meal.
        if (raw is not { ValueKind: JsonValueKind.Object } o)
            return null;
        var kind = Str("kind");
        if (!StaffMealKinds.Is(kind))
            return null;
        // Only a finite positive JSON number counts; a numeric string or zero leaves menuValue at
        // 0.
        var mv = 0d;
        if (o.TryGetProperty("menuValue", out var m) && m.ValueKind == JsonValueKind.Number &&
            m.TryGetDouble(out var d) && double.IsFinite(d) && d > 0)
            mv = d;
        return new StaffMealRecord(kind!, Str("staffSub"), Str("staffName"), mv);

        string? Str(string k)
        {
            string? s = null;
            if (!o.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String)
                return null;

            // Values are trimmed, and a blank one becomes null.
            s = v.GetString()?.Trim();
            return s is { Length: > 0 } ? s : null;
        }
    }

    /// <summary>The calendar day a moment falls on in the location zone.</summary>
    public static string LocalDay(DateTimeOffset at, string? timeZone)
    {
        // A blank zone falls back to UTC, and an unresolved local date falls back to the UTC
        // calendar date.
        var tz = string.IsNullOrWhiteSpace(timeZone) ? "UTC" : timeZone!;
        var day = PointSchedule.LocalNowAt(tz, at.ToUnixTimeMilliseconds()).Date;
        return day ?? at.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both spellings of cancelled are listed because statuses are compared after lower-casing.
    /// </summary>
    private static readonly HashSet<string> VoidStatuses = new(StringComparer.Ordinal)
        { "cancelled", "canceled", "rejected", "superseded" };

    /// <summary>
    ///     This operator's saved staff-meal entries for the current
    ///     location-zone day: one per order (first entry wins), valid
    ///     staff/guest kind, not voided, newest first.
    /// </summary>
    public static IReadOnlyList<StaffMealEntry> OfDay(
        IEnumerable<StaffMealEntry> entries, string? locationId, DateTimeOffset now,
        string? timeZone)
    {
        var day = LocalDay(now, timeZone);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The first entry per OrderId is kept before any filter runs, so a voided first entry also
        // hides later entries of that order.
        return entries.Where(e => seen.Add(e.OrderId))
            .Where(e =>
            {
                if (!StaffMealKinds.Is(e.Meal.Kind))
                    return false;
                // The location filter applies only when both sides name a location; entries
                // without one pass.
                if (!string.IsNullOrEmpty(locationId) && !string.IsNullOrEmpty(e.LocationId) &&
                    e.LocationId != locationId)
                    return false;
                if (VoidStatuses.Contains((e.Status ?? "").ToLowerInvariant()))
                    return false;
                var at = e.At;
                // A timestamp without an offset is read as UTC; a null or unparsable At drops the
                // entry.
                return at != null && DateTimeOffset.TryParse(
                           at, CultureInfo.InvariantCulture,
                           DateTimeStyles.AssumeUniversal, out var when) &&
                       LocalDay(when, timeZone) == day;
            })
            .OrderByDescending(e => e.At ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>Normalized usage charged to one staff member's allowance.</summary>
    public static StaffMealUsage Usage(IEnumerable<StaffMealEntry> dayMeals, string staffSub)
    {
        var count = 0;
        var amount = 0d;
        // A blank staffSub and guest meals never count against anyone's allowance.
        if (!string.IsNullOrWhiteSpace(staffSub))
            foreach (var e in dayMeals)
                if (e.Meal.Kind == "staff" && e.Meal.StaffSub == staffSub)
                {
                    count++;
                    amount += e.Meal.MenuValue;
                }

        return new StaffMealUsage(count,
            Math.Round(amount * 100, MidpointRounding.AwayFromZero) / 100);
    }

    /// <summary>
    ///     Breach of a tenant allowance by one more meal of <paramref name="addAmount"/>;
    ///     the comp always still happens — this sizes the manager approval.
    /// </summary>
    public static IReadOnlyList<string> Breaches(StaffMealPolicy policy, StaffMealUsage usage,
        double addAmount)
    {
        var b = new List<string>();
        // This checks the meal about to be added: with a limit of 2 and 2 used, 3 > 2 is a breach.
        if (policy.PerDayCount > 0 && usage.Count + 1 > policy.PerDayCount)
            b.Add("count");
        // The 1e-9 slack keeps a float sum that equals the limit, such as 0.1 + 0.2 against 0.3,
        // from breaching.
        if (policy.PerDayAmount > 0 && usage.Amount + addAmount > policy.PerDayAmount + 1e-9)
            b.Add("amount");
        return b;
    }

    private static string? NonBlank(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static string? DisplayName(string? n)
    {
        // The "—" placeholder counts as no name.
        return string.IsNullOrWhiteSpace(n) || n.Trim() == "—" ? null : n.Trim();
    }

    /// <summary>The signed-in operator's display name.</summary>
    public static string? MeName(string? operatorName, string? signedInName)
    {
        var a = DisplayName(operatorName);
        if (a != null)
            return a;
        return DisplayName(signedInName);
    }

    /// <summary>
    ///     Şirket Yemeği day dialog. The operator's saved meals for
    ///     one day grouped into one row per person with an aggregate amount
    ///     and a today-total footer, reported through the SAME
    ///     <see cref="StaffMealEntry"/> source + <see cref="OfDay"/> day-key
    ///     rule as the allowance counters (never a second persisted store).
    /// </summary>
    public static StaffMealDaySummary DaySummary(
        IEnumerable<StaffMealEntry> dayMeals, string guestLabel)
    {
        return DaySummary(dayMeals, guestLabel, null);
    }

    /// <summary>
    ///     Day summary with a wire-name resolver: a
    ///     <c>staff</c> meal's persisted <c>staffName</c> may hold the raw
    ///     login wire name (legacy / non-roster attribution). When given,
    ///     <paramref name="nameOf"/> resolves the registry display name the
    ///     staff picker shows, so the report reads the same label as the
    ///     picker instead of the internal username. Without it (or when it
    ///     returns blank) the persisted name is used, then the sub.
    /// </summary>
    public static StaffMealDaySummary DaySummary(
        IEnumerable<StaffMealEntry> dayMeals, string guestLabel, Func<string, string?>? nameOf)
    {
        var bySub = new Dictionary<string, StaffMealDayRow>(StringComparer.Ordinal);
        var count = 0;
        var amount = 0d;
        foreach (var e in dayMeals)
        {
            var m = e.Meal;
            // Staff rows group by sub, then name, then "?"; all guest meals share one row.
            var key = m.Kind == "staff"
                ? "staff:" + (m.StaffSub ?? m.StaffName ?? "?")
                : "guest";
            // The label comes from the first entry seen for a key: resolver, then persisted name,
            // then sub, then "—".
            var r = bySub.GetValueOrDefault(key) ?? new StaffMealDayRow(key,
                m.Kind != "staff"
                    ? guestLabel
                    : NonBlank(m.StaffSub is { Length: > 0 } sub ? nameOf?.Invoke(sub) : null) ??
                      NonBlank(m.StaffName) ??
                      m.StaffSub ?? "—",
                m.Kind, 0, 0d);
            // Each row is re-rounded to cents per meal, while the footer is rounded once from the
            // raw sum.
            bySub[key] = r with
            {
                Count = r.Count + 1,
                Amount = Math.Round((r.Amount + m.MenuValue) * 100d, MidpointRounding.AwayFromZero) / 100d
            };
            count++;
            amount += m.MenuValue;
        }

        var totalAmount = Math.Round(amount * 100d, MidpointRounding.AwayFromZero) / 100d;
        // Rows sort by amount, then count, then name, so the costliest person is listed first.
        var rows = bySub.Values
            .OrderByDescending(r => r.Amount).ThenByDescending(r => r.Count)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();
        return new StaffMealDaySummary(count, totalAmount, rows);
    }

    /// <summary>
    ///     Client-side input problem (bridge still has the final word):
    ///     a staff meal needs the picked person; a guest meal needs a
    ///     non-blank note (the endpoint's note is its verification
    ///     reference). Else <see cref="StaffMealProblem.None"/>.
    /// </summary>
    public static StaffMealProblem Problem(StaffMealDraft d)
    {
        // Kinds other than staff or guest raise no problem here.
        if (d.Kind == "staff" && string.IsNullOrWhiteSpace(d.StaffSub))
            return StaffMealProblem.PickStaff;
        if (d.Kind == "guest" && string.IsNullOrWhiteSpace(d.Note))
            return StaffMealProblem.NoteRequired;
        return StaffMealProblem.None;
    }

    /// <summary>Why the toggle is refused, else <see cref="StaffMealBlock.None"/>.</summary>
    public static StaffMealBlock Block(
        string? orderType, JsonObject? canon, bool savedOrder)
    {
        // Delivery is refused even on unsaved orders; unsaved orders skip the payment-state check.
        if (orderType == "delivery")
            return StaffMealBlock.Delivery;
        if (!savedOrder || canon == null)
            return StaffMealBlock.None;
        var lock_ = LineTransfer.SourceBlock(canon);
        return lock_ is MergeBlock.Terminal or MergeBlock.HasPartials or MergeBlock.HasAdvances
            or MergeBlock.CorporateRedeem or MergeBlock.OnlinePayment
            ? StaffMealBlock.Paid
            : StaffMealBlock.None;
    }

    /// <summary>
    ///     Approval needed: the allowance is exceeded and the operator is not
    ///     a manager, or the role's discount limit does not cover 100%.
    /// </summary>
    public static bool NeedsApproval(StaffMealDraft d, bool manager, RolePermissions? perm)
    {
        // Either reason alone requires approval: over the allowance as a non-manager, or a role
        // that cannot grant 100%.
        return (d.OverLimit && !manager) ||
               (perm != null && PosPermissions.DiscountNeedsApproval(perm, 100));
    }

    /// <summary>Manager-dialog detail line (reason · meal).</summary>
    public static string Detail(StaffMealDraft d, string? reasonLabel)
    {
        // Empty parts are dropped, e.g. "100% · reason · name" or just "100%".
        var who = d.Kind == "staff" ? d.StaffName ?? "" : (d.Note ?? "").Trim();
        return string.Join(" · ", new[] { "100%", reasonLabel, who }
            .Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>
    ///     Canonical order patch: the full %100 check discount (no
    ///     itemDiscount) + the persisted
    ///     <c>staffMeal</c> record. <paramref name="by"/>/<paramref name="approvedBy"/>
    ///     are the cashier (current login) and the manager who authorized.
    /// </summary>
    public static JsonObject OrderPatch(StaffMealDraft d, double subtotal, string? currency,
        string? reasonLabel, Who? by, Who? approvedBy, string? approvalTicket, string nowIso)
    {
        // A negative subtotal becomes 0; this one cent-rounded amount is both menuValue and the
        // discount base.
        var a = Math.Round(Math.Max(0d, subtotal) * 100, MidpointRounding.AwayFromZero) / 100;
        var rule = new PosCheckDiscountRule("pct", 100, reasonLabel,
            ReasonCode(d.Kind), approvedBy?.Sub, approvalTicket, null);
        var settings = new JsonObject
        {
            ["status"] = "completed"
        };
        var rec = new JsonObject
        {
            ["kind"] = d.Kind
        };
        if (d.Kind == "staff" && !string.IsNullOrWhiteSpace(d.StaffSub))
            rec["staffSub"] = d.StaffSub;
        if (d.Kind == "staff" && !string.IsNullOrWhiteSpace(d.StaffName))
            rec["staffName"] = d.StaffName;
        // The note is trimmed and cut to NoteMax characters; a blank note is omitted.
        var note = (d.Note ?? "").Trim();
        if (note.Length > NoteMax)
            note = note[..NoteMax];
        if (note.Length > 0)
            rec["note"] = note;
        // menuValue is what Usage and DaySummary later sum for allowances and reports.
        rec["menuValue"] = a;
        if (!string.IsNullOrWhiteSpace(currency))
            rec["currency"] = currency;
        // by and approvedBy are written only when they carry a non-empty sub.
        if (by is { Sub.Length: > 0 })
        {
            var byNode = new JsonObject
            {
                ["sub"] = by.Sub
            };
            if (!string.IsNullOrWhiteSpace(by.Name))
                byNode["name"] = by.Name;
            rec["by"] = byNode;
        }

        rec["at"] = nowIso;
        if (d.OverLimit)
            rec["overLimit"] = true;
        if (approvedBy is { Sub.Length: > 0 })
        {
            var ab = new JsonObject
            {
                ["sub"] = approvedBy.Sub
            };
            if (!string.IsNullOrWhiteSpace(approvedBy.Name))
                ab["name"] = approvedBy.Name;
            rec["approvedBy"] = ab;
        }

        settings[SettingsKey] = rec;
        // Nodes are cloned because a JsonNode can have only one parent, and attaching one that
        // already has a parent throws.
        foreach (var (k, node) in PosCheckDiscount.OrderFields(rule, a, currency))
            settings[k] = node?.DeepClone();
        // Mixing meal + coupon discounts is out of scope: an active
        // coupon is cleared with the RECORD (not silently over-applied
        // via couponDiscount — the grand total would then exceed the
        // meal 100%).
        settings["couponDiscount"] = 0;
        settings["coupons"] = new JsonArray();
        return settings;
    }

    /// <summary>The persisted record for the working copy after a successful save.</summary>
    public static StaffMealRecord RecordOf(StaffMealDraft d, double subtotal) =>
        new(d.Kind, d.Kind == "staff" ? d.StaffSub : null,
            d.Kind == "staff" ? d.StaffName : null,
            subtotal > 0 ? Math.Round(subtotal * 100d, MidpointRounding.AwayFromZero) / 100d : 0d);

    /// <summary>
    ///     Picker catalog: registry entries with a login and a
    ///     display name, not marked <c>active == false</c>, that serve at
    ///     this location (no or empty <c>locationIds</c> = all), sorted by
    ///     name.
    /// </summary>
    public static IReadOnlyList<EmployeeEntry> Staff(
        IEnumerable<EmployeeEntry> all, string? locationId)
    {
        // Entries without a sub or a name can never be picked.
        return all.Where(e =>
                !string.IsNullOrWhiteSpace(e.Sub) && !string.IsNullOrWhiteSpace(e.Name) &&
                Active(e) && WorksAt(e, locationId))
            .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static bool Active(EmployeeEntry e)
    {
        // Only an explicit JSON false hides an employee; a missing, null or string value keeps
        // them active.
        return e.UnknownFields is not { } u || !u.TryGetValue("active", out var a) ||
               a.ValueKind != JsonValueKind.False;
    }

    private static bool WorksAt(EmployeeEntry e, string? locationId)
    {
        // A blank locationId, or a missing, non-array or empty locationIds, matches every
        // location.
        if (!string.IsNullOrEmpty(locationId) &&
            e.UnknownFields is { } u && u.TryGetValue("locationIds", out var l) &&
            l.ValueKind == JsonValueKind.Array && l.GetArrayLength() > 0)
            return l.EnumerateArray().Any(x =>
                x.ValueKind == JsonValueKind.String && x.GetString() == locationId);
        return true;
    }

    public sealed record Who(string Sub, string? Name = null);

    /// <summary>Case-insensitive name search (empty query = whole list).</summary>
    public static IReadOnlyList<EmployeeEntry> Search(
        IReadOnlyList<EmployeeEntry> staff, string? query)
    {
        // A blank query returns the same list instance, not a copy.
        var q = (query ?? "").Trim();
        return q.Length == 0
            ? staff
            : staff.Where(e => (e.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
    }

    private static double Num(JsonNode? v)
    {
        double x;
        // A JSON number, a numeric string or the raw JSON text are tried in turn; non-finite or
        // non-positive results become 0.
        if (v is JsonValue jv && jv.TryGetValue<double>(out var d))
            x = d;
        else if (v is JsonValue sv && sv.TryGetValue<string>(out var s) &&
                 double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            x = p;
        else if (v is JsonValue sr &&
                 double.TryParse(sr.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                     out var q))
            x = q;
        else
            return 0;
        return double.IsFinite(x) && x > 0 ? x : 0;
    }

    private static double Positive(string? t)
    {
        // The sign is kept here; callers treat values of 0 or below as unset.
        return double.TryParse((t ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? d
            : 0d;
    }

    /// <summary>Subtotal of the lines that are not cancelled or rejected.</summary>
    public static double Subtotal(IEnumerable<TicketLine> lines)
    {
        // Cancelled and rejected lines are excluded so voided items add nothing to the comped
        // amount.
        return Ticket.Subtotal(lines.Where(l =>
            l.WorkflowStatus is not ("cancelled" or "rejected")));
    }
}
