using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Orders.Courier;

namespace Garvora.Business.Delivery;

/// <summary>Подтверждение реального владельца назначения доставщика: после назначения заказ перечитывается, а не берётся из локальной копии.</summary>
public static class CourierClaimConfirm
{
    public enum Kind
    {
        /// <summary>Назначение за мной.</summary>
        Confirmed,
        /// <summary>Заказ уже у другого доставщика.</summary>
        Lost,
        /// <summary>Заказ перечитывался, но назначение не подтвердилось до конца окна ожидания.</summary>
        Unconfirmed,
        /// <summary>Перечитать заказ не удалось ни разу.</summary>
        Unknown
    }

    public abstract record Resolution
    {
        private Resolution()
        {
        }

        /// <summary>Итога ещё нет — перечитывать дальше.</summary>
        public sealed record Pending : Resolution;

        /// <summary>Доставщик в заказе — я.</summary>
        public sealed record Confirmed : Resolution;

        /// <summary>Заказ подтверждённо у другого доставщика.</summary>
        public sealed record Lost(string HolderSub, string HolderName) : Resolution;
    }

    /// <summary>Итог окна проверки.</summary>
    public sealed record Outcome(Kind Kind, Resolution.Lost Lost = null, OrderFile Fresh = null);

    /// <summary>Срок жизни заявки на назначение.</summary>
    public const long TtlMs = 90000L;

    public const string ExpectedAssignmentKey = "expectedAssignmentId";

    /// <summary>
    /// These are offsets from the start of the window, not gaps between reads.
    /// </summary>
    public static readonly IReadOnlyList<long> VerifyDelaysMs = [5000L, 15000L, 40000L];

    public const long RosterTtlMs = 60000L;


    internal const string LostEn = "Order {order} was already taken by {name} — the assignment was not applied";

    internal const string LostRu = "Заказ {order} уже взял {name} — назначение не применено";

    internal const string LostKa = "შეკვეთა {order} უკვე აიღო {name}-მა — დანიშვნა არ გამოყენებულა";

    /// <summary>Оценка перечитанного заказа: без доставщика — Pending, доставщик я — Confirmed, другой доставщик в статусе delivering без отметки о выдаче — Lost, иначе Pending.</summary>
    public static Resolution Resolve(string claimSub, OrderFile fresh)
    {
        // A blank courier sub means nobody holds the order yet, so checking continues.
        string holderSub = (fresh?.Courier?.Sub ?? "").Trim();
        if (holderSub.Length == 0)
        {
            return new Resolution.Pending();
        }
        // Trimmed, case-sensitive comparison.
        if (holderSub == claimSub.Trim())
        {
            return new Resolution.Confirmed();
        }
        string status = (fresh?.Status ?? "").ToLowerInvariant();
        bool handedOver = !string.IsNullOrWhiteSpace(fresh?.Courier?.DeliveredAt);
        // Another courier counts as Lost only while the order is delivering and not yet handed
        // over. Any other state stays Pending, so the window can end Unconfirmed.
        if (status == "delivering" && !handedOver)
        {
            // A blank holder name becomes null, which LostMessage renders as "—".
            return new Resolution.Lost(holderSub, string.IsNullOrWhiteSpace(fresh?.Courier?.Name) ? null : fresh.Courier.Name.Trim());
        }
        return new Resolution.Pending();
    }

    /// <summary>Окно перечитывания: заказ читается на каждой отметке задержек, пока не будет Confirmed или Lost; ошибка чтения не финал.</summary>
    public static async Task<Outcome> AwaitAsync(string claimSub, Func<CancellationToken, Task<OrderFile>> fetch, Func<long, CancellationToken, Task> sleep = null, IReadOnlyList<long> delaysMs = null, CancellationToken ct = default)
    {
        if (sleep == null)
        {
            sleep = ((long ms, CancellationToken c) => Task.Delay(TimeSpan.FromMilliseconds(ms), c));
        }
        OrderFile last = null;
        long elapsed = 0L;
        foreach (long at in delaysMs ?? VerifyDelaysMs)
        {
            // Offsets are turned into waits: the default 5000, 15000, 40000 sleeps 5000, 10000,
            // 25000 ms, about 40 s in total. A repeated or smaller offset sleeps 0 rather than a
            // negative time.
            long waitMs = Math.Max(0L, at - elapsed);
            await sleep(waitMs, ct).ConfigureAwait(continueOnCapturedContext: false);
            elapsed = at;
            OrderFile orderFile;
            try
            {
                orderFile = await fetch(ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                continue;
            }
            // A null result leaves the last order and the outcome unchanged.
            if (orderFile != null)
            {
                last = orderFile;
                switch (Resolve(claimSub, orderFile))
                {
                    case Resolution.Confirmed:
                        return new Outcome(Kind.Confirmed, null, orderFile);
                    case Resolution.Lost lost:
                        return new Outcome(Kind.Lost, lost, orderFile);
                }
            }
        }
        // Unknown means no read ever returned an order; otherwise the last order read is returned
        // with Unconfirmed.
        return new Outcome((last == null) ? Kind.Unknown : Kind.Unconfirmed, null, last);
    }

    public static bool Expired(long claimAtMs, long nowMs)
    {
        // Strictly greater: a claim exactly 90000 ms old is still live.
        return nowMs - claimAtMs > TtlMs;
    }

    /// <summary>id строки уведомления о проигрыше: по orderId повторные уведомления схлопываются в одну запись.</summary>
    public static string NoticeId(string orderId)
    {
        // The same orderId always yields the same id, so repeat notices replace one row.
        return "courier-claim:" + orderId;
    }

    /// <summary>Текст уведомления о проигрыше: {order} — метка заказа, {name} — подтверждённый холдер.</summary>
    public static string LostMessage(string template, string orderLabel, string holderName)
    {
        return template.Replace("{order}", orderLabel, StringComparison.Ordinal).Replace("{name}", string.IsNullOrWhiteSpace(holderName) ? "—" : holderName.Trim(), StringComparison.Ordinal);
    }

    /// <summary>Имя доставщика для строки реестра: только для заказов доставки и заказов агрегаторов.</summary>
    public static string RowCourierName(OrderSummary o)
    {
        string name = (o.CourierName ?? "").Trim();
        if (name.Length == 0)
        {
            return null;
        }
        // The order type comparison is case-sensitive.
        if (o.OrderType != "delivery" && !CourierAssignment.IsAggregatorOrder(o.Source))
        {
            return null;
        }
        return name;
    }

    /// <summary>Устарел ли ростер: не загружен, старше TTL или время загрузки в будущем.</summary>
    public static bool RosterStale(long? loadedAtMs, long nowMs, long ttlMs = RosterTtlMs)
    {
        if (loadedAtMs.HasValue)
        {
            long loadedAt = loadedAtMs.GetValueOrDefault();
            // A load time in the future gives a negative age, which passes this check; the next
            // line returns stale for it. An age of exactly ttlMs is stale.
            if (nowMs - loadedAt < ttlMs)
            {
                return nowMs < loadedAt;
            }
        }
        return true;
    }

    /// <summary>Текст уведомления по языку системы; неизвестный — английский.</summary>
    public static string LostTemplate(string locale)
    {
        // A prefix match covers tags such as "ru-RU" or "KA"; null or other locales fall back to
        // English.
        string localeLower = (locale ?? "").ToLowerInvariant();
        if (!localeLower.StartsWith("ru", StringComparison.Ordinal))
        {
            if (!localeLower.StartsWith("ka", StringComparison.Ordinal))
            {
                return LostEn;
            }
            return LostKa;
        }
        return LostRu;
    }
}
