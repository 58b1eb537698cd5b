using Garvora.Core.Models;

namespace Garvora.Voice;

/// <summary>Разбор цели помощника по открытым заказам.
/// Формы цели: <c>current</c> / пусто — текущий заказ (иначе первый открытый); <c>order:7</c> — заказ по номеру;
/// <c>table:стол 7</c> — совпадение по названию QR-стола (иначе — точное совпадение по QrCode).</summary>
public static class VoiceOrderTargets
{
    public static OrderSummary? Resolve(string? target, IReadOnlyList<OrderSummary> orders, OrderSummary? active, IReadOnlySet<string> closedStatuses)
    {
        // An order with a blank status counts as "new", so it is open unless "new" is in the
        // closed set.
        bool IsOpen(OrderSummary o) => !closedStatuses.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status!);
        var open = orders.Where(IsOpen).ToList();
        var fallback = active != null && IsOpen(active) ? active : null;
        if (string.IsNullOrWhiteSpace(target) || target == "current") return fallback ?? open.FirstOrDefault();
        if (target.StartsWith("order:", StringComparison.Ordinal))
        {
            // Example: "order: #7" gives "7", compared with the invariant-culture order number.
            var no = target[6..].Trim().TrimStart('#');
            return open.FirstOrDefault(o => o.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) == no);
        }
        if (target.StartsWith("table:", StringComparison.Ordinal))
        {
            var t = target[6..].Trim().ToLowerInvariant();
            // A QR code is tried only if no table name matched; both sides are lower-cased.
            return open.FirstOrDefault(o => TableTokenMatches(o.QrCodeName, t)) ?? open.FirstOrDefault(o => (o.QrCode ?? "").ToLowerInvariant() == t);
        }
        return fallback ?? open.FirstOrDefault();
    }

    /// <summary>Совпадение названия стола с токеном: точное; для нечислового токена — вхождение подстроки;
    /// для числового — число, не окружённое другими цифрами.</summary>
    public static bool TableTokenMatches(string? name, string token)
    {
        var n = (name ?? "").ToLowerInvariant().Trim();
        if (n.Length == 0 || token.Length == 0) return false;
        if (n == token) return true;
        if (!token.All(char.IsDigit)) return n.Contains(token, StringComparison.Ordinal);
        // Example: token "7" matches "стол 7" but not "стол 17" or "стол 70".
        return System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|\D)" + System.Text.RegularExpressions.Regex.Escape(token) + "($|\\D)");
    }
}
