namespace Garvora.Core.Orders;

using System.Text.Json.Nodes;

/// <summary>
/// What the guest's reported allergy does to the written order.
/// Absent leaves the touched field alone; Clear withdraws a prior report;
/// Set writes a value; Drop marks a malformed value.
/// </summary>
public abstract record GuestAllergyOutcome
{
    /// <summary>
    /// The private constructor keeps the set closed to the four nested records.
    /// </summary>
    private GuestAllergyOutcome()
    {
    }

    /// <summary>
    /// Each override returns its own type through a covariant return and uses the record copy
    /// constructor.
    /// </summary>
    public abstract GuestAllergyOutcome Copy();

    public sealed record Absent : GuestAllergyOutcome
    {
        public override Absent Copy() => new(this);
    }

    public sealed record Clear : GuestAllergyOutcome
    {
        public override Clear Copy() => new(this);
    }

    public sealed record Set(GuestAllergy Value) : GuestAllergyOutcome
    {
        public override Set Copy() => new(this);
    }

    /// <summary>
    /// Kept apart from Absent so a malformed value is not mistaken for a missing one.
    /// </summary>
    public sealed record Drop : GuestAllergyOutcome
    {
        public override Drop Copy() => new(this);
    }
}
