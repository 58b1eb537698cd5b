namespace Garvora.Business.ShiftTasks;

/// <summary>A member as stamped on a task: the member id plus the
/// captured display name.</summary>
public sealed record ShiftUser(string Sub = "", string Name = "")
{
    /// <summary>
    /// The explicit init properties restate the positional ones, so the defaults and names stay the
    /// same when the record is built with an object initializer.
    /// </summary>
    public string Sub { get; init; } = Sub;

    public string Name { get; init; } = Name;
}

/// <summary>A user-defined label a task carries: id, name and accent
/// color. Tasks hold only the ids.</summary>
public sealed record ShiftTag(string Id = "", string Name = "", string Color = "")
{
    /// <summary>
    /// The id is what tasks store and what TagsOf matches on, so it must stay stable when the name
    /// or color changes.
    /// </summary>
    public string Id { get; init; } = Id;

    public string Name { get; init; } = Name;

    /// <summary>
    /// The color is read through TagColor, so a value that is not 6 or 8 hex digits shows as the
    /// neutral dot.
    /// </summary>
    public string Color { get; init; } = Color;
}

/// <summary>A blocker holding a task back: its kind, a reference, a
/// note, and who set it when.</summary>
public sealed record ShiftBlocker(
    string Kind = "", string Ref = "", string Note = "",
    string SetBy = "", string SetAt = "")
{
    public string Kind { get; init; } = Kind;

    public string Ref { get; init; } = Ref;

    public string Note { get; init; } = Note;

    public string SetBy { get; init; } = SetBy;

    /// <summary>
    /// The setter and the time are kept as plain strings, with no format enforced here.
    /// </summary>
    public string SetAt { get; init; } = SetAt;
}

/// <summary>A task's completion requirements: a photo, a note, and/or
/// every subtask done.</summary>
public sealed record ShiftDoneRule(
    bool Photo = false, bool Note = false, bool Subtasks = false)
{
    public bool Photo { get; init; } = Photo;

    public bool Note { get; init; } = Note;

    public bool Subtasks { get; init; } = Subtasks;
}
