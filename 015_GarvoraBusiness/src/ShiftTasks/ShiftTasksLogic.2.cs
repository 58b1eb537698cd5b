using System.Globalization;

namespace Garvora.Business.ShiftTasks;

/// <summary>The shift-tasks board as pure rules: filtering, columns,
/// due dates, tag colors and status moves. A tag is a <b>colored label
/// carrying a name</b>; a due date is a plain calendar day.</summary>
public static class ShiftTasksLogic
{
    /// <summary>The palette the tag editor offers as one-tap swatches.</summary>
    public static readonly IReadOnlyList<string> TagPalette =
    [
        "#e11d48", "#f97316", "#f59e0b", "#eab308", "#22c55e",
        "#10b981", "#0ea5e9", "#6366f1", "#a855f7", "#ec4899", "#64748b",
    ];

    /// <summary>The three work-states, in board order.</summary>
    public static readonly IReadOnlyList<string> Statuses =
        ["open", "doing", "done"];

    /// <summary>The tasks in their given order, filtered by a tag and/or
    /// "hide done".</summary>
    public static IReadOnlyList<ShiftTask> Filter(
        IReadOnlyList<ShiftTask> tasks, string? tagFilter, bool hideDone) =>
        tasks.Where(t => (tagFilter is null || t.Tags.Contains(tagFilter))
            && (!hideDone || !t.IsDone)).ToList();

    /// <summary>One board column, in its user order.</summary>
    public static IReadOnlyList<ShiftTask> Column(
        IReadOnlyList<ShiftTask> tasks, string status) =>
        tasks.Where(t => t.Status == status).OrderBy(t => t.SortOrder).ToList();

    /// <summary>A task is overdue when a due date passed and it is not
    /// done.</summary>
    public static bool IsOverdue(string? dueDate, bool isDone, DateOnly today) =>
        !isDone && ParseDueDate(dueDate) is { } d && d < today;

    /// <summary>A stored due date as a calendar day, or <c>null</c> when
    /// it is blank or not a <c>yyyy-MM-dd</c> date.</summary>
    public static DateOnly? ParseDueDate(string? dueDate) =>
        string.IsNullOrWhiteSpace(dueDate)
        || !DateOnly.TryParseExact(dueDate.Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? null : d;

    /// <summary>A calendar day in the stored <c>yyyy-MM-dd</c> form.</summary>
    public static string FormatDueDate(DateOnly d) =>
        d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A tag's hex to an <c>0xAARRGGBB</c> value; a bare
    /// <c>#RRGGBB</c> reads as opaque — <c>null</c> is the neutral dot.</summary>
    public static uint? TagColor(string? hex)
    {
        // Null reads as empty, and one leading run of '#' is stripped, so "##ff0000" also parses;
        // a blank string fails the parse below and gives null.
        var h = (hex ?? "").Trim().TrimStart('#');
        if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out var argb))
            return null;
        // Length is checked after parsing, because HexNumber accepts any digit count: "f00" parses
        // but yields null here. "22c55e" becomes 0xFF22C55E, and an 8-digit value keeps its own
        // alpha byte.
        return h.Length switch
        {
            6 => 0xFF000000u | argb,
            8 => argb,
            _ => null,
        };
    }

    /// <summary>The task's tags, resolved against the catalogue, in the
    /// task's own order. Ids with no catalogue entry are dropped from
    /// display, never deleted.</summary>
    public static IReadOnlyList<ShiftTag> TagsOf(ShiftTask task,
        IReadOnlyList<ShiftTag> catalogue)
    {
        // TryAdd keeps the first entry for a repeated id, so a duplicate in the catalogue never
        // throws and later copies are ignored.
        var byId = new Dictionary<string, ShiftTag>();
        foreach (var t in catalogue)
            byId.TryAdd(t.Id, t);
        // The lookup gives null for an unknown id, and OfType drops it; a task id listed twice
        // appears twice.
        return task.Tags.Select(id => byId.GetValueOrDefault(id)).OfType<ShiftTag>().ToList();
    }

    /// <summary>The status a done-toggle moves a task to: done tasks
    /// reopen, all others become done.</summary>
    public static string ToggledStatus(ShiftTask task) =>
        task.IsDone ? "open" : "done";

    /// <summary>The status moves a row's quick actions offer: "doing"
    /// unless already doing, then "done" — or "open" for a done task.</summary>
    public static IReadOnlyList<string> RowMoves(ShiftTask task)
    {
        // Every status, including an unknown one, gets at least one move, so the list is never
        // empty.
        var moves = new List<string>();
        // A done task still gets "doing" here, giving "doing" then "open".
        if (task.Status != "doing")
            moves.Add("doing");
        // An open or unknown status gets "doing" then "done", and "doing" gets only "done".
        moves.Add(task.Status != "done" ? "done" : "open");
        return moves;
    }

    /// <summary>The "move to" set a card offers: every other status, in
    /// board order; an unknown or done status offers only "open".</summary>
    public static IReadOnlyList<string> CardMoves(ShiftTask task) =>
        task.Status switch
        {
            "open" => ["doing", "done"],
            "doing" => ["open", "done"],
            _ => ["open"],
        };

    /// <summary>The clean list a save persists: named tags only.</summary>
    public static IReadOnlyList<ShiftTag> TagsToSave(IEnumerable<ShiftTag> draft) =>
        draft.Where(t => !string.IsNullOrWhiteSpace(t.Name)).ToList();

    /// <summary>A blank tag row for "new tag", colored with the first
    /// palette swatch.</summary>
    public static ShiftTag NewTag() => new("", "", TagPalette[0]);
}
