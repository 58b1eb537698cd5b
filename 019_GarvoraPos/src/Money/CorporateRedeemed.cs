using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// What the redeem answered, straight off the endpoint's own response: the redeemed
/// amount and whether the account bills postpaid.
/// </summary>
public sealed record CorporateRedeemed(long RedeemedMinor, bool Postpaid);
