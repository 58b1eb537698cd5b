using System.Globalization;
using System.Text.RegularExpressions;
using Garvora.Core.Models;

namespace Garvora.Voice;

/// <summary>
/// Выбор заказа по цели <c>read_order</c>: без цели — активный, если он открыт, иначе первый
/// открытый. Словарь цели: <c>current</c>, <c>order:N</c>, <c>table:имя</c>.
/// </summary>
public static class VoiceOrderTargets
{
    public static OrderSummary? Resolve(
        string? target, IReadOnlyList<OrderSummary> orders, OrderSummary? active,
        IReadOnlySet<string> closedStatuses)
    {
        // A blank status counts as "new", so such an order is open unless "new" is listed as
        // closed.
        var open = orders.Where(o => !closedStatuses.Contains(
            string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status)).ToList();
        var current = active is not null && !closedStatuses.Contains(
            string.IsNullOrWhiteSpace(active.Status) ? "new" : active.Status)
            ? active : null;
        if (string.IsNullOrWhiteSpace(target) || target == "current")
            return current ?? open.FirstOrDefault();
        if (target.StartsWith("order:", StringComparison.Ordinal))
        {
            // "order:#12" and "order: 12" both look for order 12. The match is by text, so "012"
            // matches nothing.
            var n = target["order:".Length..].Trim().TrimStart('#');
            return open.FirstOrDefault(o =>
                o.OrderNumber.ToString(CultureInfo.InvariantCulture) == n);
        }
        if (target.StartsWith("table:", StringComparison.Ordinal))
        {
            var t = target["table:".Length..].Trim().ToLowerInvariant();
            // Сначала имя стола с границей цифр, затем точный код: без границы
            // «стол 2» выбирал бы «стол 25».
            return open.FirstOrDefault(o => TableTokenMatches(o.QrCodeName, t))
                ?? open.FirstOrDefault(o => (o.QrCode ?? "").ToLowerInvariant() == t);
        }
        // An unknown prefix falls back to the active or first open order.
        return current ?? open.FirstOrDefault();
    }

    /// <summary>
    /// Совпало ли имя стола с токеном: полное совпадение подходит всегда; буквенный токен
    /// ищется подстрокой, цифровой — только между нецифровыми границами, чтобы <c>2</c>
    /// не цеплял <c>25</c>.
    /// </summary>
    public static bool TableTokenMatches(string? name, string token)
    {
        var n = (name ?? "").ToLowerInvariant().Trim();
        if (n.Length == 0 || token.Length == 0) return false;
        if (n == token) return true;
        // A token containing any non-digit matches as a substring, so "bar" matches "sidebar".
        if (!token.All(char.IsDigit))
            return n.Contains(token, StringComparison.Ordinal);
        // "2" matches "table 2" or "2b" but not "table 25".
        return Regex.IsMatch(n, @"(^|\D)" + Regex.Escape(token) + @"($|\D)");
    }
}
