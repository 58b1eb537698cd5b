using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.PayLink;

// Подпись и подсказка кнопки ссылки на оплату; пока ссылка ждёт клиента, в подписи его срок.
public static class PosPayLinkCommands
{
    /// <summary>
    /// Any id other than payLinkSend yields null. With waitingUntil set, the Waiting text is filled
    /// under the key "time" in place of the plain title.
    /// </summary>
    public static string? Label(string id, PosPayLinkTexts t, string? waitingUntil = null) =>
        id == "payLinkSend"
            ? "🔗 " + (waitingUntil is null
                ? t.Title
                : PosPayLinkTexts.Fill(t.Waiting, "time", waitingUntil))
            : null;

    public static string? Hint(string id, PosPayLinkTexts t) =>
        id == "payLinkSend" ? t.CommandHint : null;

    public static IReadOnlyList<string> Ids { get; } = ["payLinkSend"];

    // Когда можно выставить ссылку, по фактам. Без экрана или флага кнопки нет; без точки, без связи
    // или при занятом чеке — не даём.
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule("payLinkSend", c =>
            !c.Taking || !c.Has("payLink.screen") || !c.Has("payLink.on")
                ? null
                : new PosCommandState("payLinkSend",
                    c.HasLocation && c.Online && !c.TicketBusy
                        // Ссылка уже ждёт клиента, или заказ отправлен и к оплате, или чек можно сохранить.
                        && (c.Has("payLink.waiting")
                            || (c.HasOrder && !c.UnsentLines && c.Has("payLink.due"))
                            || PosBillAutoSave.CanSave(c)))),
    ];

    /// <summary>
    /// These values must stay equal to the literal fact names checked in Rules, or setting a fact
    /// has no effect on the button.
    /// </summary>
    public static class Facts
    {
        public const string Screen = "payLink.screen";
        public const string On = "payLink.on";
        public const string Due = "payLink.due";
        public const string Waiting = "payLink.waiting";
    }
}
