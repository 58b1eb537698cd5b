namespace Garvora.Pos.Taking;

/// <summary>The tip chosen on the ticket: a percent chip, or a typed custom amount.</summary>
public sealed record PosTicketTip(int? Percent = null, bool Custom = false, string CustomText = "")
{
    /// <summary>True when a positive percent or the custom field is chosen.</summary>
    public bool Any => Percent is > 0 || Custom;

    /// <summary>No tip.</summary>
    public static PosTicketTip None { get; } = new(null, false, "");
}
