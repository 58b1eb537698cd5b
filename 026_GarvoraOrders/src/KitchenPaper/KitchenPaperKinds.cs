namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The <c>kind</c> a kitchen chit's print document travels under. Each print type rides under its own
/// kind, carried as a string.
/// <para>
/// These name the document, not the finished print: how a finished chit is rendered is decided at the
/// destination, from what that particular device is.
/// </para>
/// </summary>
public static class KitchenPaperKinds
{
    /// <summary>
    /// Kinds travel as plain strings, so renaming one breaks any receiver that matches on the old
    /// text.
    /// </summary>
    public const string Ticket = "kitchen.ticket";
    public const string Reprint = "kitchen.reprint";
    public const string OrderCopy = "kitchen.order-copy";
    public const string Message = "kitchen.message";
    /// <summary>
    /// Of checks Headline before Reprint, because a changes-only chit also has Reprint set. It
    /// never returns Message or Move.
    /// </summary>
    public const string Move = "kitchen.move";
    /// <summary>The document kind for printing a chit, chosen by its headline: a changes-only chit travels as a plain copy of the order, a reprint as a serve-again reprint, anything else as a ticket.</summary>
    public static string Of(KitchenTicketData d) =>
        d.Headline == "changes" ? OrderCopy :
        d.Reprint ? Reprint : Ticket;
}
