/*
 * Closed result type: the private constructor lets only the nested Ok and Rejected records derive
 * from it.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

public abstract record TipAfterPlan
{
    private TipAfterPlan()
    { }

    public sealed record Ok(JsonObject Signal, double Amount) : TipAfterPlan;

    public sealed record Rejected(string Reason) : TipAfterPlan;
}
