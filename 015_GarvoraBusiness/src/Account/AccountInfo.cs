namespace Garvora.Business.Account;

/// <summary>The business user's account — identity, default tenant settings
/// (currency, country, role), plan, wallet balances.</summary>
public sealed record AccountInfo(
    string Email,
    string Name,
    string? Role,
    string? DefaultCurrency,
    string? DefaultCountry,
    string? CurrentPlan,
    IReadOnlyDictionary<string, double> Balances,
    IReadOnlyList<string> EnabledLanguages,
    bool DishesAreProducts);
