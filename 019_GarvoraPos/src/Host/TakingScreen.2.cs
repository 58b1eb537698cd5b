using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>Малые чистые правила экрана приема заказа: заголовок, лимиты заметок, видимость
/// переключателей шапки, гостей и курсов.</summary>
public static partial class TakingScreen
{
    public const int LineNoteMax = 140;
    public const int OrderNotesMax = 500;

    /// <summary>Заголовок экрана приема.</summary>
    public static string Title(TakingUi ui, string newOrder, string addItems, Func<int, string> draftAppendTitle)
    {
        OrderSummary? order = ui.TargetOrder;
        // Draft-append title applies only when there is an order to append to. Draft mode without
        // a target order falls through to the table name or the new-order title.
        if (ui.DraftMode && order is not null)
        {
            string title = draftAppendTitle(order.OrderNumber);
            // With a table the title reads as "<table> · <draft title>". Without one, only the
            // draft title is shown.
            return ui.Table?.Name is { } table ? $"{table} · {title}" : title;
        }

        // The table name wins over both fallbacks. Without a table, no order gives the new-order
        // label and an existing order gives the add-items label.
        return ui.Table?.Name ?? (order is null ? newOrder : addItems);
    }

    /// <summary>
    /// The indicator is hidden only when online with nothing queued. A negative queue is clamped,
    /// so offline with -3 queued shows 0.
    /// </summary>
    public static OfflineIndicatorState? OfflineIndicator(bool online, int queued) =>
        online && queued <= 0 ? null : new OfflineIndicatorState(!online, Math.Max(0, queued));

    /// <summary>Цена при оплате наличными: <c>null</c> без скидки, иначе итог минус скидка,
    /// округленный до копеек.</summary>
    public static double? CashPrice(double total, double cashDiscountPercent)
    {
        double discount = DualPricing.CashDiscount(total, cashDiscountPercent);
        // A zero or negative discount yields null, so a cash price appears only when it is lower.
        // Example: total 10.00 with discount 0.35 gives 9.65.
        return discount > 0 ? DualPricing.Round2(total - discount) : null;
    }

    /// <summary>Показывать ввод числа гостей: опция экрана, флаг вида, режим зала и заказ в зале.</summary>
    public static bool GuestCountOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) =>
        o.Guests && ui.View.ShowGuestCount && mode == PosServiceMode.Dine && ui.OrderType == "dine-in";

    /// <summary>Переключатель типа заказа в шапке: опция экрана, флаг вида и регион экрана.</summary>
    public static bool OrderTypeOn(TakingUi ui, TakingScreenOptions o) => o.OrderType && ui.View.ShowOrderTypeToggle && ui.View.Screen.Shows("orderType");

    public static IReadOnlyList<PosCustomOrderType> OrderTypeChoices(TakingUi ui) => PosOrderTypes.NativeCustomChoices(ui.Location?.OrderTypes, ui.CustomOrderType);

    public static string OrderTypeValue(TakingUi ui) => PosOrderTypes.ChoiceValue(ui.OrderType, ui.CustomOrderType);

    /// <summary>
    /// The custom name is appended only when it is non-empty. A null or "" name leaves just the
    /// delivery label.
    /// </summary>
    public static string LockedOrderTypeLabel(TakingUi ui, string delivery) => $"🚚 {delivery}" + (ui.CustomOrderType?.Name is { Length: > 0 } name ? $" · {name}" : "");

    /// <summary>Полоса гостей: опция экрана, режим зала и видимость по числу гостей.</summary>
    public static bool GuestBarOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) =>
        o.Guests && mode == PosServiceMode.Dine && TicketService.GuestBarVisible(ui.View.ShowGuestAssign, ui.GuestBarCount);

    /// <summary>Гость на строке: опция экрана, флаг вида и непустая полоса гостей.</summary>
    public static bool LineGuestOn(TakingUi ui, TakingScreenOptions o) => o.Guests && ui.View.ShowGuestAssign && ui.GuestBarCount > 0;

    /// <summary>Курс на строке: опция экрана и включенная подача по курсам.</summary>
    public static bool LineCourseOn(TakingUi ui, TakingScreenOptions o) => o.Courses && ui.View.Coursing.Enabled;

    /// <summary>Показывать гостя в отправленных строках: флаг вида или у какой-то строки уже есть гость.</summary>
    public static bool ShowSentGuest(TakingUi ui) => ui.View.ShowGuestAssign || ui.SentLines.Any(l => l.GuestNo.GetValueOrDefault() > 0);

    /// <summary>Степпер гостей: «−1»; с одного — сброс выбора.</summary>
    public static int? GuestsMinus(int? guests) => guests.GetValueOrDefault(1) - 1 is var next and > 0 ? next : null;

    /// <summary>Степпер гостей: «+1» (первый тап из сброса → 1).</summary>
    public static int GuestsPlus(int? guests) => guests.GetValueOrDefault() + 1;

    /// <summary>Название курса: свое имя из настроек ИЛИ подпись по номеру.</summary>
    public static string CourseName(CoursingSettings coursing, int course, Func<int, string> courseLabel) => coursing.CustomName(course) ?? courseLabel(course);
}

/// <summary>Заглушки плиток без фото: цвет выводится из <i>ключа позиции</i> (id),
/// не из названия — переименование не перекрашивает плитку.</summary>
public static partial class TakingScreen
{
    /// <summary>Задержка поиска (debounce).</summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(120);

    /// <summary>Окно отмены.</summary>
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);

    /// <summary>Палитра заглушек: фиксированный порядок цветов (ARGB-инты) — вывод строго из
    /// <see cref="PlaceholderArgb"/>, разброс по позиции меню.</summary>
    public static readonly IReadOnlyList<uint> PlaceholderPalette =
    [
        0xFF7E57C2, // deep purple 400
        0xFF5C6BC0, // indigo 400
        0xFF26A69A, // teal 400
        0xFFEF6C00, // orange 800
        0xFF8D6E63, // brown 400
        0xFF546E7A, // blue grey 600
    ];

    /// <summary>ARGB-цвет заглушки по ключу позиции (стабилен между запусками:
    /// свой хэш, не <c>GetHashCode</c> рантайма).</summary>
    public static uint PlaceholderArgb(string itemId)
    {
        // The hash can be negative, and the double modulo maps it into 0..size-1. Example: hash
        // -7, size 6 gives -7 % 6 = -1, then +6 = 5, then % 6 = 5.
        int hash = JavaHash(itemId), size = PlaceholderPalette.Count;
        return PlaceholderPalette[((hash % size) + size) % size];
    }

    /// <summary>Монограмма заглушки: первый символ названия, заглавный; пустое название — пусто.</summary>
    public static string Monogram(string name)
    {
        // A whitespace-only name counts as empty and gives "".
        string s = name.Trim();
        return s.Length == 0 ? "" : s[..1].ToUpperInvariant();
    }

    private static int JavaHash(string s)
    {
        // Starting from 0 means an empty id hashes to 0 and takes the first palette colour.
        int h = 0;
        foreach (char c in s)
        {
            // unchecked lets overflow wrap, so long ids keep a deterministic 32-bit result even in
            // checked builds. Example: "ab" gives 31*97+98 = 3105.
            unchecked { h = (31 * h) + c; }
        }

        return h;
    }
}
