/*
 * Works out whether the command line may offer or enable the "comp item" and "staff meal order"
 * commands. WithFacts reads the taking screen, its target order and the selected line, and records
 * them as named facts on the command context. WhyOff checks those facts in a fixed order and
 * returns the first reason the command is off. Each rule hides its command unless On holds, and
 * enables it only when WhyOff returns None. WithFacts never sets the Screen fact, so it has to be
 * present on the context beforehand for either command to show at all.
 */
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Money.Comp;

/// <summary>
/// PosCompCommands: команды «Списать позицию» и «Заказ персоналу» для командной строки.
/// </summary>
public static class PosCompCommands
{
    /// <summary>
    /// Почему команда недоступна. Без связи списание сохранённой строки и заказ персоналу недоступны.
    /// </summary>
    public enum Why
    {
        /// <summary>
        /// None is the only value meaning "available"; with several problems at once, WhyOff
        /// reports only the earliest one its switch checks.
        /// </summary>
        None,
        Busy,
        PickLine,
        /// <summary>
        /// Applies to both commands, but for compItem only when the selected line is already saved,
        /// so a draft line can still be comped offline.
        /// </summary>
        Offline,
        NoLines,
        Paid,
        Delivery,
        Unsent,
        Closed,
    }

    /// <summary>
    /// Gates visibility rather than enablement: when this is false the rules return null, so the
    /// command is hidden instead of greyed out.
    /// </summary>
    private static bool On(PosCommandContext c) => c.Taking && c.Has(Facts.Screen);

    /// <summary>Первая причина, по которой команда недоступна; None — команда доступна.</summary>
    public static Why WhyOff(string id, PosCommandContext c) => id switch
    {
        "compItem" when c.TicketBusy => Why.Busy,
        "compItem" when !c.Has(Facts.Line) => Why.PickLine,
        "compItem" when c.Has(Facts.LineSaved) && !c.Online => Why.Offline,
        "staffMealOrder" when c.TicketBusy => Why.Busy,
        "staffMealOrder" when c.Has(Facts.MealClosed) => Why.Closed,
        "staffMealOrder" when c.Has(Facts.MealPaid) => Why.Paid,
        "staffMealOrder" when c.Has(Facts.MealDelivery) => Why.Delivery,
        "staffMealOrder" when !c.Has(Facts.MealLines) => Why.NoLines,
        "staffMealOrder" when c.UnsentLines => Why.Unsent,
        "staffMealOrder" when !c.Online => Why.Offline,
        _ => Why.None,
    };

    /// <summary>Добавляет в контекст факты о выбранной строке и о счёте.</summary>
    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi t, TicketLine selected)
    {
        // A null selection or one PosLineComp rejects makes both Line and LineSaved false, so
        // compItem reports PickLine.
        var selectedOk = selected is not null && PosLineComp.Eligible(selected);
        // Trimming and lowercasing make " Paid " match "paid"; with no target order or no status
        // this is null and no paid state matches.
        var d = t.TargetOrder?.PaymentStatus?.Trim().ToLowerInvariant();
        // Счёт — сохранённые строки; в черновике — набранные.
        var meal = t.TargetOrder is null ? t.Lines : t.SavedLines;
        // A draft with no target order is never treated as closed.
        var closed = t.TargetOrder is not null && PosOrderLifecycle.IsClosed(t.TargetOrder.Status);
        // MealPaid also counts "pending" as paid. For example, a status of "Partial" makes
        // staffMealOrder return Paid, unless Busy or Closed is found first. MealLines needs a
        // positive subtotal, so a zero total gives NoLines.
        return c.With(Facts.Line, selectedOk)
            .With(Facts.LineSaved, selectedOk && t.TargetOrder is not null && !t.DraftMode)
            .With(Facts.MealPaid, t.TargetOrder is not null && (d == "partial" || d == "paid" || d == "pending"))
            .With(Facts.MealDelivery, t.OrderType == "delivery")
            .With(Facts.MealClosed, closed)
            .With(Facts.MealLines, PosStaffMeal.Subtotal(meal) > 0);
    }

    /// <summary>
    /// The rule list is built once; each rule recomputes WhyOff from the context it is given.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("compItem", c => On(c)
            ? new PosCommandState("compItem", WhyOff("compItem", c) == Why.None)
            : null),
        new("staffMealOrder", c => On(c)
            ? new PosCommandState("staffMealOrder", WhyOff("staffMealOrder", c) == Why.None)
            : null),
    ];

    /// <summary>Имена фактов контекста команд.</summary>
    public static class Facts
    {
        /// <summary>
        /// Only Screen is absent from WithFacts; the other keys are all written there.
        /// </summary>
        public const string Screen = "comp.screen";
        public const string Line = "comp.line";
        public const string LineSaved = "comp.lineSaved";
        public const string MealPaid = "comp.mealPaid";
        public const string MealDelivery = "comp.mealDelivery";
        public const string MealClosed = "comp.mealClosed";
        public const string MealLines = "comp.mealLines";
    }
}
