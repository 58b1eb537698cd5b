using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>A weekday the location is open. JSON values are the lowercase
/// English day names (<c>"monday"…"sunday"</c>).</summary>
public enum Weekday { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

public static class Weekdays
{
    /// <summary>
    /// Gives "monday" for Monday; FromWire relies on this same mapping.
    /// </summary>
    public static string Wire(this Weekday w) => w.ToString().ToLowerInvariant();

    /// <summary>
    /// Matching ignores case, so "Monday" and "MONDAY" both parse. Null or an unknown name returns
    /// null because the sequence is cast to Weekday? before FirstOrDefault.
    /// </summary>
    public static Weekday? FromWire(string? s) =>
        Order.Cast<Weekday?>().FirstOrDefault(w => (Wire(w!.Value) == s?.ToLowerInvariant()));

    /// <summary>Calendar order, Monday-first.</summary>
    public static readonly IReadOnlyList<Weekday> Order =
        [Weekday.Monday, Weekday.Tuesday, Weekday.Wednesday, Weekday.Thursday,
         Weekday.Friday, Weekday.Saturday, Weekday.Sunday];
}

/// <summary>One service window on a day. The <c>id</c> is preserved through
/// edit round-trips; <c>overnight</c> flags a window that crosses
/// midnight.</summary>
public sealed record DayPeriod(string Id = "", string Start = "", string End = "", bool Overnight = false)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Empty strings are omitted, and From maps missing keys back to "", so the two methods
        // round-trip.
        if (Id != "") o["id"] = Id;
        if (Start != "") o["start"] = Start;
        if (End != "") o["end"] = End;
        if (Overnight) o["overnight"] = true;
        return o;
    }

    public static DayPeriod From(JsonObject o) => new(
        Wire.Str(o, "id") ?? "",
        Wire.Str(o, "start") ?? "",
        Wire.Str(o, "end") ?? "",
        Wire.Bool(o, "overnight"));
}

/// <summary>One day of the week: open yes/no + its service windows. A closed
/// day keeps its (possibly empty) window list so toggling "open" off/on
/// doesn't lose the configured windows. Equality compares the JSON
/// form.</summary>
public sealed record DaySchedule(string Weekday = "", bool IsOpen = false,
    IReadOnlyList<DayPeriod>? Periods = null)
{
    /// <summary>
    /// Null periods are normalized to an empty list, so ToJson and the callers never see a null
    /// list.
    /// </summary>
    public IReadOnlyList<DayPeriod> Periods { get; init; } = Periods ?? [];

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Weekday != "") o["weekday"] = Weekday;
        // A closed day writes no isOpen key, and From reads a missing key back as false.
        if (IsOpen) o["isOpen"] = true;
        if (Periods.Count > 0) o["periods"] = Wire.ArrOf(Periods, p => p.ToJson());
        return o;
    }

    public static DaySchedule From(JsonObject o) => new(
        Wire.Str(o, "weekday") ?? "",
        Wire.Bool(o, "isOpen"),
        Wire.Objects(o["periods"]).Select(DayPeriod.From).ToList());

    /// <summary>
    /// Equality compares the JSON form, because the default record equality would compare the
    /// Periods list by reference.
    /// </summary>
    public bool Equals(DaySchedule? other) => other is not null && Wire.Same(ToJson(), other.ToJson());

    /// <summary>
    /// The hash is built from the same JSON string, which keeps it consistent with Equals.
    /// </summary>
    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}
