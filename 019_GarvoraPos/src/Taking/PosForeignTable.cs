using System;

namespace Garvora.Pos.Taking
{
    // Чужой стол в общей зале. Владелец стола — waiterSub его заказа; другой официант
    // работает с ним только с разрешения.
    // Чистые решения — без IO, чтобы тестировать.
    public static class PosForeignTable
    {
        /// <summary>
        /// Stable string that tags this kind of risk event; changing it splits events logged under
        /// the old value from new ones.
        /// </summary>
        public const string RiskType = "foreign_table_edit";

        // Заход на чужой стол касается только официанта; для остальных ролей — null.
        public static string? ApproachWaiter(string? operatorSub, string operatorRole)
        {
            // A blank sub, or any role other than "waiter" (trimmed, case-insensitive), gives
            // null.
            if (string.IsNullOrWhiteSpace(operatorSub) ||
                !string.Equals(operatorRole?.Trim(), "waiter", StringComparison.OrdinalIgnoreCase))
                return null;
            return operatorSub;
        }

        /// <summary>
        /// Own covers a shared terminal that is off, a missing sub on either side, and the waiter's
        /// own order. Any other ForeignTable setting falls to Allow.
        /// </summary>
        public static PosForeignVerdict Verdict(Catalog.PosSharedTerminal cfg, string? orderWaiterSub, string? waiterSub)
        {
            if (!cfg.On || string.IsNullOrEmpty(orderWaiterSub) || string.IsNullOrEmpty(waiterSub) ||
                orderWaiterSub == waiterSub) return PosForeignVerdict.Own;
            return cfg.ForeignTable switch
            {
                Catalog.PosSharedForeignTable.Pin => PosForeignVerdict.Pin,
                Catalog.PosSharedForeignTable.Deny => PosForeignVerdict.Deny,
                _ => PosForeignVerdict.Allow,
            };
        }

        // Право на ход: разблокировано — правка, отказано — просмотр, иначе — спросить.
        public static PosForeignAccess Access(PosForeignVerdict v, bool unlocked, bool refused, bool canApprove)
        {
            if (v is PosForeignVerdict.Own or PosForeignVerdict.Allow) return PosForeignAccess.Edit;
            // The approver check runs before Deny, so someone who can approve edits even a Deny
            // table.
            if (canApprove) return PosForeignAccess.Edit; // сам может разрешать — без спроса
            if (v == PosForeignVerdict.Deny) return PosForeignAccess.View; // правило «не трогать» — Ask не побеждает
            // Only Pin gets here. An unlock gives edit, a refusal gives view, and neither one
            // means ask.
            if (unlocked) return PosForeignAccess.Edit;
            return refused ? PosForeignAccess.View : PosForeignAccess.Ask;
        }

        // Ключ разрешения: одна пара (заказ, обслуживающий).
        public static string Key(string? orderId, string? waiterSub) =>
            string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty(waiterSub) ? "" : orderId + "|" + waiterSub;

        public static string RiskDetail(string? tableName, int? orderNumber, string orderId,
            string? orderWaiter, string? approachWaiter)
        {
            // The label falls back from table name to "#number" (only when positive), then to the
            // first 8 chars of orderId. Example: no name, number 12, waiters w1 and none gives
            // "#12 · w1 → —".
            var detail = string.IsNullOrWhiteSpace(tableName)
                ? (orderNumber > 0 ? "#" + orderNumber : orderId[..Math.Min(8, orderId.Length)])
                : tableName;
            return $"{detail} · {(string.IsNullOrWhiteSpace(orderWaiter) ? "—" : orderWaiter)} → " +
                   $"{(string.IsNullOrWhiteSpace(approachWaiter) ? "—" : approachWaiter)}";
        }

        // {name} и {detail} — имя обслуживающего.
        public static string Fill(string template, string? waiterName)
        {
            // Both placeholders get the same text; a blank name becomes "—".
            var n = string.IsNullOrWhiteSpace(waiterName) ? "—" : waiterName!;
            return template.Replace("{name}", n, StringComparison.Ordinal).Replace("{detail}", n, StringComparison.Ordinal);
        }
    }
}
