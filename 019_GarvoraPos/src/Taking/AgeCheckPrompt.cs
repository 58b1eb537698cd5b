namespace Garvora.Pos.Taking;

/// <summary>One row of the age block: a tower (top-level product row) and the minimum age its
/// products require per the CDN's product tags — see <see cref="AgeCheckTicket"/>.</summary>
public sealed record AgeCheckLineView(string LineId, string Label, bool Removable, double Amount = 0);

/// <summary>The age block handed to the UI: the ticket's qualifying tower rows, the server-issued
/// <paramref name="Token"/> to echo back on confirmation, and the durable order it belongs to
/// (<see cref="OrderId"/>/<see cref="OrderNumber"/>; null for a new order).</summary>
public sealed record AgeCheckPrompt(int MinAge, IReadOnlyList<AgeCheckLineView> Lines, long Token = 0,
    string? OrderId = null, string? OrderNumber = null)
{
    /// <summary>
    /// Lines is compared element by element, so two prompts built separately with equal rows are
    /// equal. Default record equality would compare the list reference.
    /// </summary>
    public bool Equals(AgeCheckPrompt? other)
        => other is not null
           && MinAge == other.MinAge
           && Token == other.Token
           && OrderId == other.OrderId
           && OrderNumber == other.OrderNumber
           && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Only the row count is hashed, not the rows, so equal prompts still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(MinAge, Token, OrderId, Lines.Count);
}
