namespace Garvora.Pos.Money.Layaway;

/// <summary>What is wrong with a layaway draft or payment; None when it may go.</summary>
public enum LayawayError { None, NameRequired, UntilInvalid, UntilPast, UntilTooFar, DepositRequired, DepositTooMuch, EmptyTicket, AmountRequired, AmountTooMuch }

/// <summary>Wire values of a layaway's status.</summary>
public static class LayawayStatus
{
    public const string Active = "active";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
}

/// <summary>Wire values of an order line's effective workflow status that take it off a hold.</summary>
public static class OrderWorkflowStatus
{
    public const string Cancelled = "cancelled";
    public const string Rejected = "rejected";
}
