namespace Garvora.Pos.Taking;

/// <summary>The delivery stage's payment values (distinct from the tender literals kept in orders).</summary>
public static class PosDeliveryPay
{
    public const string Cash = "cash";
    public const string CardOnDelivery = "card-on-delivery";
    public const string Online = "online";

    /// <summary>
    /// Null or any unknown value becomes cash.
    /// </summary>
    public static string Normalize(string? method) => method is CardOnDelivery or Online ? method! : Cash;

    public static IReadOnlyList<string> All { get; } = [Cash, CardOnDelivery, Online];
}
