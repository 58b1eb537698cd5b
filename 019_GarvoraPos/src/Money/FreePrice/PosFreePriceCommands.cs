using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.FreePrice;

/// Команды рантайма — комнаты свободной суммы и переписывания цены. Обе — одна позиция в
/// группе позиций меню, правило видит только ставку команд «рантайм активен»; девиз без
/// горячих клавиш: обычные числа строки ввода остаются номерами позиций списка.
public static class PosFreePriceCommands
{
    /// <summary>
    /// Both ids reuse the PosFreePrice constants, so Rules, Label and Hint match on the same
    /// strings.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = new[]
    {
        PosFreePrice.OpenAmountCommand,
        PosFreePrice.PriceOverrideCommand,
    };

    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(PosFreePrice.OpenAmountCommand, c =>
        {
            // There is no state at all unless the runtime is taking input on the free-price screen
            // and the point enables this feature.
            if (!On(c) || !c.Has(Facts.OpenAmountOn)) return null;
            // Open amount needs no selected line. Only a busy ticket or a locked order disables
            // it.
            return new PosCommandState(PosFreePrice.OpenAmountCommand, !c.TicketBusy && !c.Has(Facts.Locked), 0);
        }),
        new PosCommandRule(PosFreePrice.PriceOverrideCommand, c =>
        {
            if (!On(c) || !c.Has(Facts.PriceOverrideOn)) return null;
            // Price override also needs a selected line that is not blocked.
            return new PosCommandState(PosFreePrice.PriceOverrideCommand,
                !c.TicketBusy && !c.Has(Facts.Locked) && c.Has(Facts.Line) && !c.Has(Facts.LineBlocked), 0);
        }),
    };

    static bool On(PosCommandContext c) => c.Taking && c.Has(Facts.Screen);

    /// Название комнаты (надписи — в текстах, SSOT-раздел 2).
    public static string? Label(string id, PosFreePriceTexts t) => id switch
    {
        PosFreePrice.OpenAmountCommand => "✏️ " + t.OpenAmount,
        PosFreePrice.PriceOverrideCommand => "🏷️ " + t.PriceOverride,
        _ => null,
    };

    /// Подсказка состояния: ПЕРВОПРИЧИНА отказа (заказ оплачен важнее строки — отказ общий для
    /// обеих команд), затем причина блокировки выбранной строки.
    public static string? Hint(string id, PosCommandContext c, PosFreePriceTexts t, string? lineRefusal) =>
        id switch
        {
            PosFreePrice.OpenAmountCommand =>
                c.Has(Facts.Locked) ? t.RefusalLinePaid : t.OpenAmountHint,
            PosFreePrice.PriceOverrideCommand =>
                c.Has(Facts.Locked) ? t.RefusalLinePaid :
                !c.Has(Facts.Line) ? t.PickLine :
                c.Has(Facts.LineBlocked) ? t.RefusalText(lineRefusal) ?? t.PickLine : t.PriceOverrideHint,
            _ => null,
        };

    /// Факты для правил команд — без ссылок на чужие слои (замыкаемость плагинов).
    public static class Facts
    {
        /// <summary>
        /// These keys must match the facts published into PosCommandContext. A mismatch hides or
        /// disables the commands without any error.
        /// </summary>
        public const string Screen = "freePrice.screen";
        public const string OpenAmountOn = "freePrice.openAmount";
        public const string PriceOverrideOn = "freePrice.priceOverride";
        public const string Locked = "freePrice.locked";
        public const string Line = "freePrice.line";
        public const string LineBlocked = "freePrice.lineBlocked";
    }
}
