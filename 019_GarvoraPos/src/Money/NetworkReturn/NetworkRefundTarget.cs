using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>Where a network refund goes: the origin location, its currency and the seller identity.</summary>
public sealed record NetworkRefundTarget(string OriginLocationId, string? Currency, JsonObject? Seller);
