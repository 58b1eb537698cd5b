namespace Garvora.Business.Account;

/// <summary>
/// Тариф для обложек экрана «Моя подписка».
/// </summary>
public sealed record Tariff(string Id, string Name, double PriceMonthly, double PriceYearly, IReadOnlyList<string> Features);

/// <summary>Каталог тарифов — четыре обложки.</summary>
public static class Tariffs
{
    /// <summary>Тариф по идентификатору или <c>null</c>, если такого нет.</summary>
    public static Tariff? ById(string id) => Plans.FirstOrDefault(p => p.Id == id);

    /// <summary>Обложки тарифов для показа в «Моей подписке», от бесплатного до энтерпрайза.</summary>
    public static readonly IReadOnlyList<Tariff> Plans = new[]
    {
        new Tariff("free", "Free", 0, 0, new[] { "1 location", "Up to 50 dishes", "QR menu", "Multi-language" }),
        new Tariff("basic", "Basic", 29, 290, new[] { "3 locations", "Unlimited dishes", "Basic analytics", "Email support" }),
        new Tariff("premium", "Premium", 99, 990, new[] { "10 locations", "Advanced analytics", "Custom branding", "Priority support" }),
        new Tariff("enterprise", "Enterprise", 299, 2990, new[] { "Unlimited locations", "Custom domain", "White-label", "Dedicated manager" }),
    };
}
