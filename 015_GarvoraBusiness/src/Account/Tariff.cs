namespace Garvora.Business.Account;

/// <summary>
/// Тариф платформы — id, цены и список плашек раздела «Подписка».
/// </summary>
public sealed record Tariff(string Id, string Name, double PriceMonthly, double PriceYearly, IReadOnlyList<string> Features);

/// <summary>
/// Справочник тарифов платформы.
/// </summary>
public static class Tariffs
{
    /// <summary>Тариф платформы по id тарифа платформы.</summary>
    public static Tariff? ById(string id) => Plans.FirstOrDefault(p => p.Id == id);

    /// <summary>Все тарифы платформы.</summary>
    public static readonly IReadOnlyList<Tariff> Plans =
    [
        new("free", "Free", 0, 0, ["1 location", "Up to 50 dishes", "QR menu", "Multi-language"]),
        new("basic", "Basic", 29, 290, ["3 locations", "Unlimited dishes", "Basic analytics", "Email support"]),
        new("premium", "Premium", 99, 990, ["10 locations", "Advanced analytics", "Custom branding", "Priority support"]),
        new("enterprise", "Enterprise", 299, 2990, ["Unlimited locations", "Custom domain", "White-label", "Dedicated manager"]),
    ];
}
