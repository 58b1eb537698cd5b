namespace Garvora.Pos.Design.Look;

/// <summary>State of the automatic switch to the table choice on the first table line
///  of a fresh, empty ticket; MarkFrom holds the value to restore on undo.</summary>
public sealed record PosChoiceAutoTableState(
    string Value, bool Fresh, bool Empty, bool Touched, string? MarkFrom)
{
    /// <summary>
    /// A new ticket starts fresh, empty and untouched, with no mark to undo.
    /// </summary>
    public static PosChoiceAutoTableState New(string value)
        => new(value, true, true, false, null);

    public bool HasMark => MarkFrom is not null;
}

/// <summary>Options for the automatic switch: Target is the choice to switch to,
///  Valid optionally limits the allowed values, Bases maps a value to its base value.</summary>
public sealed record PosChoiceAutoTableOpts(string? Target)
{
    public IReadOnlyCollection<string>? Valid { get; init; }

    public IReadOnlyDictionary<string, string>? Bases { get; init; }

    /// <summary>
    /// When set, the automatic switch never fires, whatever the ticket state.
    /// </summary>
    public bool Locked { get; init; }
}
