namespace Garvora.Pos.Catalog;

/// <summary>
/// What opening the in-POS item editor resolves.
///
/// <list type="bullet">
/// <item><see cref="NameIsTranslation"/> tells whether the name shown is a localized copy.</item>
/// <item>Price carries three values:
///       <list type="bullet">
///       <item><see cref="BasePrice"/> — the item's base price.</item>
///       <item><see cref="Price"/> — what this Location charges right now.</item>
///       <item><see cref="OverridePrice"/> — the Location's own override, null when it has
///             none.</item>
///       </list></item>
/// </list>
/// </summary>
public sealed record ItemEditForm(
    string Name,
    bool NameIsTranslation,
    bool LocationScope,
    double Price,
    double BasePrice,
    bool HasOwnPrice,
    double? OverridePrice = null);

/// <summary>
/// One edit of the item editor: the typed name and price, or a request to reset the price to
/// the base price.
/// </summary>
public sealed record ItemEditDraft(string Name, string Price, bool ResetToBase = false);

/// <summary>
/// The result of opening the editor or saving an edit.
/// </summary>
public abstract record ItemEditOutcome
{
    /// <summary>True when the outcome asks the operator for a PIN.</summary>
    public bool NeedsPin => this is PinRequired or PinRejected or PinNoRight;

    /// <summary>The editor form — fields to show and the current values.</summary>
    public sealed record Form(ItemEditForm Data) : ItemEditOutcome;

    /// <summary>A save went through, with the values it reports and the changes it made.</summary>
    public sealed record Saved(string Name, double Price, IReadOnlyList<string> Changes) : ItemEditOutcome;

    /// <summary>A PIN is needed before the editor can proceed.</summary>
    public sealed record PinRequired : ItemEditOutcome;

    /// <summary>The PIN entered is not on file.</summary>
    public sealed record PinRejected : ItemEditOutcome;

    /// <summary>The PIN is on file but does not carry the right for this edit.</summary>
    public sealed record PinNoRight : ItemEditOutcome;

    /// <summary>The edit is not permitted; no PIN can change that.</summary>
    public sealed record Forbidden : ItemEditOutcome;

    /// <summary>The item does not exist (a stale screen). Kept apart from <see cref="Forbidden"/>
    /// so a lost record is never shown as a revoked permission.</summary>
    public sealed record NotFound : ItemEditOutcome;

    /// <summary>Refused for a named reason. Nothing was sent.</summary>
    public sealed record Refused(string Reason) : ItemEditOutcome;

    /// <summary>The call failed — try again. Nothing here implies the edit landed.</summary>
    public sealed record Failed : ItemEditOutcome;
}
