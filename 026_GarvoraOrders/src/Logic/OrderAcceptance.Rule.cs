using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Logic;

/// Guest-order acceptance rules. The waiter-app block chooses the delivery
/// channels, the recipient filter and whether a reception is raised for a
/// guest order.
public sealed record AcceptanceRecipients(
    bool Enabled,
    IReadOnlyList<string> Assigned,
    IReadOnlyList<string> AcceptingNow);

/// Who accepted (the `AcceptedBy` proof).
public sealed record AcceptedBy(string Sub, string? Name = null, string? App = null);

public static class OrderAcceptanceRule
{
  // who (the live recipient filter)
  public const string WhoAll = "all";
  public const string WhoPositions = "positions";
  public const string WhoStaff = "staff";

  // tableFirstSec clamp: off…10 min.
  public const int DefaultTableFirstSec = 60;
  public const int MaxTableFirstSec = 600;

  // channels
  public const string ChannelTable = "table";
  public const string ChannelPickup = "pickup";
  public const string ChannelDelivery = "delivery";
  public const string ChannelSite = "site";
  public const string ChannelKiosk = "kiosk";
  public const string ChannelPhone = "phone";
  public const string ChannelAggregator = "aggregator";
  public const string ChannelOther = "other";
  public static readonly IReadOnlyList<string> AllChannels =
  [
    ChannelTable, ChannelPickup, ChannelDelivery, ChannelSite,
    ChannelKiosk, ChannelPhone, ChannelAggregator, ChannelOther,
  ];
  private static readonly HashSet<string> PhoneSources = new(StringComparer.Ordinal)
  { "phone", "telephony", "call" };

  // pending statuses
  public const string StatusPlaced = "placed";
  public const string StatusNew = "new";

  // receiver apps
  public const string AppWaiter = "waiter";
  public const string AppAdmin = "admin";
  public const string AppMonitor = "monitor";

  // decide verdicts & machine reasons
  public const string ConflictFrame = "order:accept_conflict";
  public const string WaiterSourceAccept = "accept";
  public const string WaiterSourceTable = "table";
  public const string StageTableFirst = "table_first";
  public const string StageAll = "all";
  public const string ReasonNotPending = "not_pending";
  public const string ReasonAutoAcceptMode = "auto_accept_mode";
  public const string ReasonOwnerSurface = "owner_surface";
  public const string ReasonNotReceiverApp = "not_receiver_app";
  public const string ReasonWaiterAppOff = "waiter_app_off";
  public const string ReasonChannelOff = "channel_off";
  public const string ReasonOutOfScope = "out_of_scope";
  public const string ReasonNoOrdersAccess = "no_orders_access";
  public const string ReasonNotAssigned = "not_assigned";
  public const string ReasonOnBreak = "on_break";
  public const string ReasonNotAccepting = "not_accepting";
  public const string ReasonWaitingTableWaiter = "waiting_table_waiter";
  public const string ReasonTableWaiter = "table_waiter";
  public const string ReasonAssigned = "assigned";
  public const string RejectNoCancelRight = "no_cancel_right";

  /// <summary>
  /// Off by default. If enabled with who = positions and empty lists, only owners pass the filter.
  /// </summary>
  public static AcceptanceWaiterApp DefaultWaiterApp() => new(
    Enabled: false,
    Who: WhoPositions,
    PositionIds: Array.Empty<string>(),
    StaffSubs: Array.Empty<string>(),
    TableFirstSec: DefaultTableFirstSec,
    Channels: [.. AllChannels],
    RejectRequiresCancelRight: true);

  public static OrderAcceptanceSettings ParseSettingsText(string? raw)
  {
    if (string.IsNullOrWhiteSpace(raw)) return OrderAcceptanceSettings.None;
    try
    {
      using var doc = JsonDocument.Parse(raw);
      return ParseSettings(doc.RootElement);
    }
    catch (JsonException) { return OrderAcceptanceSettings.None; }
  }

  public static OrderAcceptanceSettings ParseSettings(JsonElement settings)
  {
    if (settings.ValueKind != JsonValueKind.Object) return OrderAcceptanceSettings.None;
    // Only a JSON true enables the mode. "true" as a string or 1 does not.
    var beforeAcceptance = settings.TryGetProperty("guestOrdersBeforeAcceptance", out var b)
                           && b.ValueKind == JsonValueKind.True;
    return new OrderAcceptanceSettings(
      beforeAcceptance,
      settings.TryGetProperty("guestOrderAcceptance", out var g)
        ? WaiterAppOfBlock(g)
        : DefaultWaiterApp());
  }

  public static OrderAcceptanceSettings SettingsOf(bool beforeAcceptance, string? guestOrderAcceptanceJson)
  {
    var waiter = DefaultWaiterApp();
    if (!string.IsNullOrWhiteSpace(guestOrderAcceptanceJson))
    {
      try
      {
        using var doc = JsonDocument.Parse(guestOrderAcceptanceJson);
        waiter = WaiterAppOfBlock(doc.RootElement);
      }
      catch (JsonException) { /* keeps the default */ }
    }
    // If neither before-acceptance nor the waiter app is on, the parsed block is dropped and None
    // is returned.
    return beforeAcceptance || waiter.Enabled
      ? new OrderAcceptanceSettings(beforeAcceptance, waiter)
      : OrderAcceptanceSettings.None;
  }

  /// The whole acceptance block → its waiterApp block; legacy-shaped or
  /// absent falls back to the default (off) block.
  private static AcceptanceWaiterApp WaiterAppOfBlock(JsonElement block) =>
    block.ValueKind == JsonValueKind.Object
    && block.TryGetProperty("waiterApp", out var wa)
    && wa.ValueKind == JsonValueKind.Object
      ? ParseWaiterApp(wa)
      : DefaultWaiterApp();

  /// Server read = normalization: unknown who → positions, scope lists
  /// trimmed + deduped, tableFirstSec clamped 0…600, channels keep canonical
  /// order (absent → all), rejectRequiresCancelRight default on.
  private static AcceptanceWaiterApp ParseWaiterApp(JsonElement wa)
  {
    JsonElement? F(string key) => wa.TryGetProperty(key, out var v) ? v : null;
    // A non-string who reads as empty and so becomes positions.
    var who = F("who") is { ValueKind: JsonValueKind.String } wv ? (wv.GetString() ?? "").Trim().ToLowerInvariant() : "";
    return new AcceptanceWaiterApp(
      RawBool(F("enabled"), false),
      who is WhoAll or WhoPositions or WhoStaff ? who : WhoPositions,
      RawStringList(F("positionIds")),
      RawStringList(F("staffSubs")),
      RawTableFirstSec(F("tableFirstSec")),
      RawChannels(F("channels")) ?? [.. AllChannels],
      RawBool(F("rejectRequiresCancelRight"), true));
  }

  /// Strict JSON booleans;
  /// anything else — absent, "0", 1 — is the default.
  private static bool RawBool(JsonElement? v, bool def) => v?.ValueKind switch
  {
    JsonValueKind.True => true,
    JsonValueKind.False => false,
    _ => def,
  };

  /// Non-empty trimmed distinct strings in file order;
  /// non-arrays read as [].
  private static IReadOnlyList<string> RawStringList(JsonElement? v)
  {
    var out_ = new List<string>();
    if (v is not { ValueKind: JsonValueKind.Array } arr) return out_;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var el in arr.EnumerateArray())
    {
      if (el.ValueKind != JsonValueKind.String) continue;
      var t = (el.GetString() ?? "").Trim();
      // Duplicates are found after trimming, with ordinal comparison, so " a" and "a" count once.
      if (t.Length > 0 && seen.Add(t)) out_.Add(t);
    }
    return out_;
  }

  /// 0 is a real value (no table-first stage).
  private static int RawTableFirstSec(JsonElement? v)
  {
    // A missing value, a non-number such as the string "60", or an infinite number falls back to
    // 60 seconds.
    if (v is not { ValueKind: JsonValueKind.Number } n || !n.TryGetDouble(out var d) || !double.IsFinite(d)) return DefaultTableFirstSec;
    // Zero or negative means no table-first stage at all. It is not read as the default.
    if (d <= 0) return 0;
    if (d >= MaxTableFirstSec) return MaxTableFirstSec;
    // Rounds half up, then clamps to at least 1, so a positive value never turns the stage off:
    // 59.5 gives 60, and 0.3 gives Floor(0.8) = 0, which is raised to 1.
    return (int)Math.Clamp(Math.Floor(d + 0.5), 1, MaxTableFirstSec);
  }

  /// Known channels named in the array, in canonical order;
  /// non-arrays read as null.
  private static IReadOnlyList<string>? RawChannels(JsonElement? v)
  {
    if (v is not { ValueKind: JsonValueKind.Array } arr) return null;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var el in arr.EnumerateArray())
      if (el.ValueKind == JsonValueKind.String) seen.Add(Norm(el.GetString()));
    // The result follows AllChannels order, whatever order the input used.
    return [.. AllChannels.Where(seen.Contains)];
  }

  private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

  /// The sales channel a row belongs to, decided from the row's own facts
  /// (source/created_via/channel, then order_type, then QR/table).
  public static string ChannelOf(AcceptanceOrder o)
  {
    var src = Norm(o.Source);
    var cvia = Norm(o.CreatedVia);
    var chan = Norm(o.Channel);
    // Order matters. Any non-empty source that is not named above falls through to aggregator, so
    // the named sources must be tested first. Source also outranks created_via, channel and order
    // type.
    if (PhoneSources.Contains(src)) return ChannelPhone;
    if (src == "evotor") return ChannelOther;
    if (src == "site-widget") return ChannelSite;
    if (src.Length > 0) return ChannelAggregator;
    if (cvia is "glovo" or "wolt" or "marketplace" || chan == "marketplace") return ChannelAggregator;
    if (cvia == ChannelKiosk) return ChannelKiosk;
    if (chan is "site-widget" or "embed") return ChannelSite;
    switch (Norm(o.OrderType))
    {
      case ChannelDelivery: return ChannelDelivery;
      case ChannelPickup or "takeaway": return ChannelPickup;
      case "dine-in": return ChannelTable;
    }
    // A row with no known order type is a table order only if it carries a QR code or table id.
    // Otherwise it counts as site.
    return !string.IsNullOrWhiteSpace(o.QrCode) || !string.IsNullOrWhiteSpace(o.TableId)
      ? ChannelTable
      : ChannelSite;
  }

  /// Only aggregator rows sit in `new`; every other delivery row stays
  /// `placed`.
  public static string PendingStatus(string channel) =>
    channel == ChannelAggregator ? StatusNew : StatusPlaced;

  /// True while a row awaits reception: un-accepted, status = its pending
  /// status, and — for non-aggregators — only while guest orders are not
  /// taken before acceptance.
  public static bool IsPending(AcceptanceOrder o, OrderAcceptanceSettings s)
  {
    if (!string.IsNullOrWhiteSpace(o.AcceptedAt)) return false;
    var ch = ChannelOf(o);
    if (Norm(o.Status) != PendingStatus(ch)) return false;
    // In before-acceptance mode, non-aggregator rows are taken at once, so they are never pending.
    // Aggregator rows always await reception.
    return ch == ChannelAggregator || !s.BeforeAcceptance;
  }

  // Strict RFC 3339 timestamps.
  private static readonly Regex Rfc3339 = new(
    @"^(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})(?:\.(\d{1,9}))?(Z|[+-]\d{2}:\d{2})$",
    RegexOptions.CultureInvariant);

  /// RFC 3339 timestamp → instant; anything else (including impossible
  /// calendar dates) → null.
  public static DateTimeOffset? ParseTime(string? s)
  {
    var m = Rfc3339.Match((s ?? "").Trim());
    if (!m.Success) return null;
    var frac = m.Groups[2].Success ? m.Groups[2].Value : "";
    // DateTimeOffset holds 100 ns ticks, so the format takes at most seven 'f's. Extra digits are
    // cut, not rounded: ".123456789" becomes ".1234567".
    if (frac.Length > 7) frac = frac[..7]; // at most 7 fraction digits are parsed
    // The "zzz" specifier expects a numeric offset, so Z is rewritten as +00:00 before parsing.
    var off = m.Groups[3].Value == "Z" ? "+00:00" : m.Groups[3].Value;
    var core = m.Groups[1].Value + (frac.Length > 0 ? "." + frac : "") + off;
    // The number of 'f's matches the digits kept exactly, so ".12" is parsed with "ff".
    var fmt = frac.Length > 0 ? "yyyy-MM-dd'T'HH:mm:ss." + new string('f', frac.Length) + "zzz" : "yyyy-MM-dd'T'HH:mm:sszzz";
    // The exact parse still checks the calendar, so a date the regex accepts, such as Feb 30,
    // yields null.
    return DateTimeOffset.TryParseExact(core, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
      ? t : null;
  }

  /// UTC, millisecond precision, trailing Z.
  public static string FormatTime(DateTimeOffset t) =>
    t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

  public static string AppForPushRole(string? role)
  {
    var r = Norm(role);
    // An empty or admin role maps to the monitor app; any other role is its own app.
    return r is "" or AppAdmin ? AppMonitor : r;
  }

  // --- decide() verdict shapes -----------------------------------------------

  private static AcceptanceVerdict Open(string channel, string reason) =>
    new(false, channel, "", true, true, "", true, true, reason, "");

  /// The acceptance verdict of one staff member for one row. Pure; the
  /// caller supplies `now`.
  public static AcceptanceVerdict Decide(OrderAcceptanceSettings s, AcceptanceStaff st,
    AcceptanceOrder o, DateTimeOffset now)
  {
    var ch = ChannelOf(o);
    // A row that is not pending is open to everyone. auto_accept_mode marks a placed, un-accepted
    // non-aggregator row that is skipped only because of before-acceptance mode.
    if (!IsPending(o, s))
      return Open(ch, ch != ChannelAggregator
                      && s.BeforeAcceptance
                      && Norm(o.Status) == StatusPlaced
                      && string.IsNullOrWhiteSpace(o.AcceptedAt)
        ? ReasonAutoAcceptMode
        : ReasonNotPending);

    // The stage is computed before any check, so denied verdicts report it too.
    var (stage, ringAt) = StageAt(o, s, now);

    AcceptanceVerdict Deny(string reason) =>
      new(true, ch, stage, ch == ChannelAggregator, false, "", false, false, reason, "");

    var app = Norm(st.App);
    // Admin and monitor apps bypass the waiter-app, channel and recipient checks. They still get
    // Applies and the stage.
    if (app is AppAdmin or AppMonitor)
      return Open(ch, ReasonOwnerSurface) with { Applies = true, Stage = stage };
    if (app != AppWaiter) return Deny(ReasonNotReceiverApp);

    var waiterApp = s.WaiterApp;
    if (!waiterApp.Enabled) return Deny(ReasonWaiterAppOff);
    if (!waiterApp.ChannelEnabled(ch)) return Deny(ReasonChannelOff);

    var (assigned, assignReason) = Assigned(s, st, o.LocationId);
    if (!assigned) return Deny(assignReason);

    if (st.OnBreak) return Deny(ReasonOnBreak);
    if (!st.AcceptingNow) return Deny(ReasonNotAccepting);

    // Rejecting is open to everyone when the rule is off. Otherwise only owners and staff with the
    // cancel right may reject.
    var canReject = !waiterApp.RejectRequiresCancelRight || st.Owner || st.CanCancel;
    var v = new AcceptanceVerdict(
      Applies: true, Channel: ch, Stage: stage,
      CanAccept: true, Rings: false,
      RingAt: "", Sees: true, CanReject: canReject,
      Reason: "", RejectReason: canReject ? "" : RejectNoCancelRight);

    // Inside a stage-1 table order's window the table's own waiter is alone
    // in front of "assigned".
    var sub = st.Sub ?? "";
    // An empty sub never matches, so a staff member without a sub is never treated as the table's
    // waiter.
    if (stage == StageTableFirst && o.Waiter != null && sub.Length > 0
        && sub == (o.Waiter.Sub ?? ""))
      return v with { Rings = true, Reason = ReasonTableWaiter };
    if (stage == StageTableFirst)
      return v with { RingAt = FormatTime(ringAt!.Value), Reason = ReasonWaitingTableWaiter };

    return v with { Rings = true, Reason = ReasonAssigned };
  }

  /// The recipient filter, applied server-side.
  public static (bool Ok, string Reason) Assigned(OrderAcceptanceSettings s,
    AcceptanceStaff st, string? locationId)
  {
    var wa = s.WaiterApp;
    if (!wa.Enabled) return (false, ReasonWaiterAppOff);
    // Owners skip the location, orders-access and who checks.
    if (st.Owner) return (true, ReasonAssigned);
    // An empty location list means every location. The order's location is trimmed before the
    // lookup.
    if (st.Locations.Count > 0 && !st.Locations.Contains((locationId ?? "").Trim()))
      return (false, ReasonOutOfScope);
    if (!st.HasOrders) return (false, ReasonNoOrdersAccess);

    switch (wa.Who)
    {
      case WhoAll:
        return (true, ReasonAssigned);
      // The staff position is trimmed and matched by ordinal equality. An empty position never
      // matches.
      case WhoPositions when (st.PositionId ?? "").Trim() is { Length: > 0 } pid
                             && wa.PositionIds.Contains(pid):
        return (true, ReasonAssigned);
      case WhoStaff when (st.Sub ?? "").Trim() is { Length: > 0 } sub
                         && wa.StaffSubs.Contains(sub):
        return (true, ReasonAssigned);
      default:
        return (false, ReasonNotAssigned);
    }
  }

  /// A `table` (direct-table) order with a real table waiter who can serve
  /// right now AND passes the recipient filter waits stage 1 for that waiter
  /// until `now >= placed + tableFirstSec`.
  public static (string Stage, DateTimeOffset? RingAt) StageAt(
    AcceptanceOrder o, OrderAcceptanceSettings s, DateTimeOffset now)
  {
    var wa = s.WaiterApp;
    // Every condition must hold, including the table waiter passing the same recipient filter. An
    // unparsable placed time drops the row straight to stage all.
    if (wa.Enabled && wa.TableFirstSec > 0 && ChannelOf(o) == ChannelTable
        && wa.ChannelEnabled(ChannelTable) && o.Waiter != null
        && !string.IsNullOrWhiteSpace(o.Waiter.Sub) && Norm(o.Waiter.Source) == WaiterSourceTable
        && o.TableWaiter != null
        && (o.TableWaiter.Sub ?? "").Trim() == o.Waiter.Sub.Trim()
        && !o.TableWaiter.OnBreak && o.TableWaiter.AcceptingNow
        && Assigned(s, o.TableWaiter, o.LocationId).Ok
        && ParseTime(o.PlacedAt) is { } placedAt)
    {
      var tableEnd = placedAt.AddSeconds(wa.TableFirstSec);
      // Stage all starts exactly at placed + tableFirstSec.
      if (now < tableEnd) return (StageTableFirst, tableEnd);
    }
    return (StageAll, null);
  }

  /// The staff who pass the recipient filter for a location, and those of
  /// them who are accepting right now.
  public static AcceptanceRecipients DescribeRecipients(
    OrderAcceptanceSettings s, IEnumerable<AcceptanceStaff> staff, string? locationId)
  {
    var assigned = new List<string>();
    var accepting = new List<string>();
    foreach (var st in staff)
    {
      if (!Assigned(s, st, locationId).Ok) continue;
      // A staff member without a sub is still listed, as an empty string.
      assigned.Add(st.Sub ?? "");
      if (!st.OnBreak && st.AcceptingNow) accepting.Add(st.Sub ?? "");
    }
    // Enabled is reported even when both lists are empty.
    return new AcceptanceRecipients(s.WaiterApp.Enabled, assigned, accepting);
  }
}
