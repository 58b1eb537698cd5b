using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Taking;

/// <summary>One line of the losses sheet: a dish, what was made of it, how much went, and
/// the dish's name.</summary>
public sealed record PosWriteoffItem
{
    /// <summary>
    /// Required init properties, so a line cannot be built without the dish id and name.
    /// </summary>
    public required string ItemId { get; init; }
    public required string ItemName { get; init; }
    public double Quantity { get; init; }
    public string? VariantId { get; init; }
    /// <summary>
    /// Empty collections by default, so a plain dish needs none of its option fields set and
    /// readers never see null here.
    /// </summary>
    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Addons { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    public IReadOnlyList<OrderComboSelection> ComboSelections { get; init; } = [];
    /// <summary>
    /// Empty by default when the dish has no options to describe.
    /// </summary>
    public string OptionsText { get; init; } = "";
}

/// <summary>What the cashier picked on the losses sheet: reason, note and whether to print a
/// slip.</summary>
public sealed record PosWriteoffDraft(string Reason, string Note, bool Print);

/// <summary>What the losses endpoint answered: queued with its id and the server's document
/// id, refused, or failed with a code.</summary>
public abstract record PosWriteoffOutcome
{
    /// <summary>
    /// A closed set of outcomes: callers can switch over these three nested cases.
    /// </summary>
    public sealed record Queued(string Id, string DocId) : PosWriteoffOutcome;
    /// <summary>
    /// Carries no code, unlike Failed, so a refusal is kept apart from other errors.
    /// </summary>
    public sealed record Forbidden : PosWriteoffOutcome;
    public sealed record Failed(string Code) : PosWriteoffOutcome;
}
