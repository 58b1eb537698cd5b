using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>Split-bill helpers for the cashier UI — which guests the table's lines name,
/// so each one can settle ITS part.</summary>
public static class PosSplitBill
{
    /// <summary>The guests that own at least one line on the live ticket OR one already SENT
    /// to the kitchen, ascending by guest number.
    /// Each one's own part — lines + total — via <see cref="GuestBill.Of"/>.</summary>
    public static IReadOnlyList<GuestBillView> Guests(TakingUi t) => t.Lines.Concat(t.SentLines)
        .Select(l => l.GuestNo ?? 0).Where(n => n > 0).Distinct().Order()
        .Select(n => GuestBill.Of(t.Lines, t.SentLines, n))
        .Where(g => g.Lines.Count > 0).ToList();
}

/// <summary>Cashier-visible split-bill strings: the message shown while no guest has lines
/// yet, and the note that shared lines are paid with the table bill. Default = English.</summary>
public sealed record PosSplitBillTexts(
    string NoGuests = "No guest has items yet. Turn on guest seats (the guest strip of the ticket), " +
        "assign items to guests and send them to the order — then each guest can pay their part here.",
    string Shared = "Shared items are not split — they are paid with the table bill.")
{
    /// <summary>The strings for the locale's language: Russian, Georgian, Chinese, else English.</summary>
    public static PosSplitBillTexts ForLocale(string? locale) => (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
    {
        "ru" => new("Позиций у гостей пока нет. Включите места гостей (полоса гостей в чеке), " +
            "назначьте позиции гостям и отправьте их в заказ — тогда каждый гость оплатит свою часть здесь.",
            "Общие позиции не делятся — они оплачиваются со счётом стола."),
        "ka" => new("სტუმრებს ჯერ პოზიციები არ აქვთ. ჩართეთ სტუმრების ადგილები (სტუმრების ზოლი ჩეკში), " +
            "მიანიჭეთ პოზიციები სტუმრებს და გაგზავნეთ შეკვეთაში — მაშინ თითოეული სტუმარი აქ " +
            "გადაიხდის თავის წილს.",
            "საერთო პოზიციები არ იყოფა — ისინი მაგიდის ანგარიშთან ერთად იხდება."),
        "zh" => new("还没有分配给客人的商品。请开启客人座位（小票中的客人栏），" +
            "把商品分配给客人并发送到订单——之后每位客人都可以在这里支付自己的部分。",
            "共享商品不拆分——随整桌账单一起支付。"),
        var _ => new("No guest has items yet. Turn on guest seats (the guest strip of the ticket), " +
            "assign items to guests and send them to the order — then each guest can pay their part here.",
            "Shared items are not split — they are paid with the table bill."),
    };
}
