using System.Text.Json.Nodes;
using Garvora.Auth.Account;

namespace Garvora.Business.Account;

/// <summary>
/// Ветвление карточки бесплатного тарифа в «Моей подписке». Лимиты берутся из ответа
/// сервера по порядку <see cref="FreePlanInfo.ShownLimits"/>.
/// </summary>
public static class FreePlanCard
{
    /// <summary>Текущий план — бесплатный, в любом регистре и пробелах.</summary>
    public static bool IsFree(string currentPlan) =>
        string.IsNullOrWhiteSpace(currentPlan) || currentPlan.Trim().Equals("free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Показанные лимиты в порядке сервера — только те, что реально пришли; пустой
    /// или неполный ответ — fallback locations/menuItems/devices.
    /// Нет карточки (<c>null</c>) — пусто.
    /// </summary>
    public static IReadOnlyList<(string Key, long Limit)> Limits(FreePlanInfo? plan)
    {
        // No plan card means no rows, not the fallback keys.
        if (plan == null)
        {
            return Array.Empty<(string, long)>();
        }

        // Явный null и пустой список дают тот же fallback, что и отсутствие свойства.
        IReadOnlyList<string> keys = plan.ShownLimits is { Count: > 0 } shown
            ? shown
            : new[] { "locations", "menuItems", "devices" };

        // Keys missing from Limits are dropped, and order follows the key list. Shown [devices,
        // locations] with Limits {locations: 1} gives [("locations", 1)].
        return keys.Where(plan.Limits.ContainsKey)
                   .Select(x => (x, plan.Limits[x]))
                   .ToList();
    }
}
